using UnityEngine;
using Xunit;

namespace HubRaceway.Tests;

// The rules that the jobs rest on, part by part.
public class RuleTests
{
    [Fact]
    public void CarCapsDragSpinShieldFreezeAndCarChangesFollowTheirRules()
    {
        using var host = new Host();
        var first = host.Drive();
        var body = first.Rigidbody;
        var car = new Car();
        var track = new Track();

        // Turbo and slow together: half of base plus turbo, a push along the chassis and drag against the speed.
        car.Turbo(5f);
        car.Slow(5f);
        car.FixedTick(track, -1, false);
        Assert.Equal(28f, first.maxSpeed);
        Assert.Equal((12f + 22f * Time.fixedDeltaTime) * (1f - 1.2f * Time.fixedDeltaTime), body.linearVelocity.z, 3);

        car.Spin();
        car.FixedTick(track, -1, false);
        Assert.Equal(first.transform.up * 9f, body.angularVelocity);

        // A shield ends slow and spin, and keeps new ones off.
        car.Shield(6f);
        car.Slow(3f);
        car.Spin();
        Assert.Equal(0f, car.SlowUntil);
        Assert.Equal(0f, car.SpinUntil);
        car.FixedTick(track, -1, false);
        Assert.Equal(56f, first.maxSpeed);

        var at = new Vector3(1f, 2f, 3f);
        car.Freeze(at, Quaternion.identity);
        car.FixedTick(track, -1, false);
        Assert.Equal(at, body.position);
        Assert.Equal(Vector3.zero, body.linearVelocity);

        // Into another car: the first gets its own cap back.
        var second = host.Drive();
        second.maxSpeed = 40f;
        car.Frozen = false;
        car.FixedTick(track, -1, false);
        Assert.Equal(30f, first.maxSpeed);
        Assert.Equal(66f, second.maxSpeed);
    }

    [Fact]
    public void LapCounterNeedsBothThirdsInOrderAndClearsThemGoingBack()
    {
        var track = new Track();
        int n = track.Count;
        var lap = new LapCounter();
        Assert.Equal(LapCounter.Event.None, lap.Step(track, n - 5));
        Assert.Equal(LapCounter.Event.Crossed, lap.Step(track, 2));
        lap.Step(track, 2 * (n / 3));
        Assert.False(lap.ThirdsDone);
        lap.Step(track, n / 3);
        lap.Step(track, 2 * (n / 3));
        Assert.True(lap.ThirdsDone);
        lap.Step(track, 5);
        Assert.Equal(LapCounter.Event.Back, lap.Step(track, n - 5));
        Assert.False(lap.ThirdsDone);
    }
}
