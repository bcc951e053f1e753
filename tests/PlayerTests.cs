/*
 * Tests what the player meets on foot and in a car: where the hub portal is placed, crossing
 * between the hub and paddock portals, the car pad, timed practice laps kept on disk, the respawn
 * after falling, and boost pads and the tunnel. Each test builds a Host, runs a few frames for the
 * raceway to build, then moves the player or the car directly. It checks the counted log lines,
 * the HUD text, positions taken in track space through Track.Local, and files under host.Root.
 */
using System.IO;
using System.Linq;
using Pigeon.Movement;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace HubRaceway.Tests;

public class PlayerTests
{
    /// <summary>
    /// Near compares two points by distance, 1 cm by default, and reports both of them when it
    /// fails.
    /// </summary>
    static void Near(Vector3 want, Vector3 got, float within = 0.01f)
        => Assert.True((want - got).magnitude < within, $"wanted {want}, got {got}");

    /// <summary>
    /// Config builds a raceway section whose PortalPosition holds x, y, z and a facing in degrees.
    /// </summary>
    static string Config(string portal) => $"[Raceway]\nPortalPosition = {portal}\n";

    [Fact]
    public void HubPortalStandsWhereSetOnTheFloorOffWallsAndUnderCeilings()
    {
        // A y of 28 is logged as 26.2, so the portal is set down onto the surface beneath it.
        using (var host = new Host(Config("20, 28, -120, 180")))
        {
            host.Frames(1);
            Assert.Equal(1, host.Count("hub portal at 20.0,26.2,-120.0 facing 180"));
        }
        using (var host = new Host(Config("20, 26.2, -120, 180")))
        {
            // A wall 1 m ahead, and a ceiling 8 m over the ray's start 1 m up.
            var wall = new GameObject("Wall") { transform = { position = new Vector3(20f, 28f, -121.5f), localScale = new Vector3(10f, 6f, 1f) } };
            wall.AddComponent<BoxCollider>();
            var roof = new GameObject("Roof") { transform = { position = new Vector3(20f, 35.7f, -118f), localScale = new Vector3(20f, 1f, 20f) } };
            roof.AddComponent<BoxCollider>();
            host.Frames(1);
            Assert.Equal(1, host.Count("hub portal at 20.0,26.2,-118.0 facing 180"));
            float scale = host.Part("Frame").GetComponent<MeshFilter>().sharedMesh.bounds.size.x / 13.2f;
            // The frame's scale is its mesh width over 13.2, and it must equal (8 + 1 - 0.6) / 17,
            // that is 8.4 / 17, about 0.494.
            Assert.Equal((8f + 1f - 0.6f) / 17f, scale, 3);
        }
        // A setting with only three values, or with a word among its numbers, falls back to the
        // default position and facing and to a scale of 0.6.
        foreach (var bad in new[] { "1, 2, 3", "1, 2, three, 4" })
        {
            using var host = new Host(Config(bad));
            host.Frames(1);
            Assert.Equal(1, host.Count("hub portal at 10.2,26.2,-134.5 facing 95"));
            Assert.Equal(0.6f, host.Part("Frame").GetComponent<MeshFilter>().sharedMesh.bounds.size.x / 13.2f, 3);
        }
    }

    [Fact]
    public void PortalsTakeYouBetweenHubAndPaddockOnFootAndByCar()
    {
        using var host = new Host();
        host.Frames(2);
        Transform hub = host.Part("HubPortal"), paddock = host.Part("PaddockPortal");
        var player = host.Player.transform;
        // Walk sets the player at a point in the hub portal's own frame and runs one frame, so
        // each call is one step of a crossing.
        void Walk(Vector3 local) { player.position = hub.position + hub.rotation * local; host.Frames(1); }

        // A jump of over 30 m across the plane, or a crossing outside the arch, is no walk through.
        Walk(new Vector3(0f, 0f, -20f));
        Walk(new Vector3(0f, 0f, 20f));
        Walk(new Vector3(6f, 0f, 3f));
        Walk(new Vector3(6f, 0f, -3f));
        Assert.Equal(0, host.Count("to the track"));

        Walk(new Vector3(0f, 0f, -3f));
        Walk(new Vector3(0f, 0f, 3f));
        Assert.Equal(1, host.Count("Hub Raceway: to the track"));
        // The player arrives 15 m behind the paddock portal along its forward and 0.3 m up, turned
        // to the portal's yaw.
        Near(paddock.position - paddock.forward * 15f + Vector3.up * 0.3f, player.position);
        Assert.Equal(paddock.eulerAngles.y, player.eulerAngles.y, 1);

        // Standing in the paddock portal: nothing for 1.5 s, then out of the front of the hub portal.
        player.position = paddock.position + Vector3.up * 0.1f;
        // 80 frames falls short of the 1.5 s wait, and 15 more pass it.
        host.Frames(80);
        Assert.Equal(0, host.Count("back to the hub"));
        host.Frames(15);
        Assert.Equal(1, host.Count("Hub Raceway: back to the hub"));
        Near(hub.position + hub.rotation * Vector3.back * 6f + Vector3.up * 0.3f, player.position);

        // Your own car through the hub portal: onto the road 70 samples before the line.
        host.Frames(95);
        var car = host.Drive();
        // The car crosses the hub portal from local z -3 to 3, 1 m up, which is the crossing that
        // sends a car to the track.
        car.Rigidbody.position = hub.position + hub.rotation * new Vector3(0f, 1f, -3f);
        host.Frames(1);
        car.Rigidbody.position = hub.position + hub.rotation * new Vector3(0f, 1f, 3f);
        host.Frames(1);
        Assert.Equal(1, host.Count("to the track in your car"));
        // In the frame of the sample 70 before the line, the car must sit within 7 m across, 1.2 m
        // up, exactly on the sample's cross-section and at rest.
        var local = host.Track.Local(host.Track.Wrap(-70), car.Rigidbody.position);
        Assert.InRange(local.x, -7f, 7f);
        Assert.Equal(1.2f, local.y, 3);
        Assert.Equal(0f, local.z, 3);
        Assert.Equal(Vector3.zero, car.Rigidbody.linearVelocity);
    }

    [Fact]
    public void CarPadBringsYourFreeCarOrHasTheHostSpawnOne()
    {
        using (var host = new Host())
        {
            host.Frames(2);
            // The pad lies 3.6 m below its sign.
            var pad = host.Part("PadSign").position - Vector3.up * 3.6f;
            // A free car with no other owner, set as the personal vehicle, is moved to the grid
            // and the player is seated in it.
            var car = Object.Instantiate(host.Hub.Kart, null);
            car.gameObject.SetActive(true);
            Player.PersonalVehicle = car;
            host.Player.transform.position = pad + Vector3.up * 0.1f;
            host.Frames(1);
            Assert.Equal(1, host.Count("Hub Raceway: your car brought to the grid"));
            Assert.Same(car, host.Player.CurrentVehicle);
            Assert.Equal(1.2f, host.Track.Local(host.Track.Wrap(-70), car.Rigidbody.position).y, 3);
        }
        // GearById and personalVehicleID are static and outlive this test, so finally clears them
        // even when an assertion fails.
        try
        {
            using var host = new Host();
            host.Frames(2);
            var pad = host.Part("PadSign").position - Vector3.up * 3.6f;
            // Someone else's car is not yours to take; the car you chose is spawned.
            var theirs = Object.Instantiate(host.Hub.Kart, null);
            // Owner 7 is not the local player, so the pad does not take this car.
            theirs.OwnerClientId = 7;
            Player.PersonalVehicle = theirs;
            // An inactive prefab with a Rigidbody and a NetworkObject is registered as gear 5 and
            // chosen as the personal vehicle, and the pad spawns an owned clone of it.
            var buggy = new GameObject("Buggy");
            buggy.SetActive(false);
            buggy.AddComponent<Rigidbody>();
            buggy.AddComponent<NetworkObject>().PrefabIdHash = 2;
            PlayerData.GearById[5] = new GearData { Gear = buggy.AddComponent<Vehicle>() };
            PlayerData.Instance.personalVehicleID = 5;
            host.Player.transform.position = pad + Vector3.up * 0.1f;
            host.Frames(1);
            Assert.Equal(1, host.Count("Hub Raceway: a new car on the grid (Buggy)"));
            var spawned = Player.PersonalVehicle;
            Assert.Equal("Buggy(Clone)", spawned.name);
            Assert.True(spawned.IsOwner);
            Assert.Equal(1.2f, host.Track.Local(host.Track.Wrap(-70), spawned.Rigidbody.position).y, 3);
        }
        finally
        {
            PlayerData.GearById.Clear();
            PlayerData.Instance.personalVehicleID = -1;
        }
    }

    [Fact]
    public void PracticeLapIsTimedSavedAndReadBack()
    {
        using var host = new Host();
        host.Frames(2);
        var car = host.Drive();
        int n = host.Track.Count;
        // Driving from 20 samples before the line to 5 after it, wrapped, crosses the line forward
        // and starts lap 1.
        for (int k = n - 20; k < n + 5; k++) host.Put(car, host.Track.Wrap(k));
        Assert.StartsWith("<size=130%>PRACTICE  LAP 1", host.Hud("Top"));
        // The rest of the lap and then sample 0 close it, and the time is flashed, logged and
        // saved with three decimals in the times file under config.
        for (int k = 5; k < n; k++) host.Put(car, k);
        host.Put(car, 0);
        Assert.Equal("<color=#FF7A3D>NEW BEST  0:25.25</color>", host.Hud("Flash"));
        Assert.Equal(1, host.Count("Hub Raceway: practice lap in 0:25.25"));
        Assert.Equal("hub5 25.250\n", File.ReadAllText(Path.Combine(host.Root, "config", Plugin.Guid + ".times.txt")));

        // Backwards over the line stops the lap.
        for (int k = 5; k > -5; k--) host.Put(car, host.Track.Wrap(k));
        Assert.StartsWith("<size=110%>Cross the line to start a practice lap</size>\nBEST 0:25.25", host.Hud("Top"));

        // After NewLevel rebuilds the raceway, the best lap is read back from the file and shown
        // on a board.
        host.Hub.NewLevel();
        host.Frames(3);
        Assert.Contains(host.Raceway.gameObject.GetComponentsInChildren<TMPro.TextMeshPro>(false), t => t.text.Contains("Your best lap: 0:25.25"));
    }

    [Fact]
    public void FallingBelowTheRoadPutsYouBackBehindTheLastGoodSample()
    {
        using var host = new Host();
        host.Frames(2);
        var car = host.Drive();
        var track = host.Track;
        for (int k = 90; k <= 100; k++) host.Put(car, k);
        car.Rigidbody.position = track.Pos[100] + Vector3.down * 35f;
        host.Frames(1);
        Near(track.At(96, 0f, 1.2f), car.Rigidbody.position);
        Assert.Equal("<color=#FF7A3D>BACK ON TRACK</color>", host.Hud("Flash"));

        // Out of the tube's box in the tunnel: back to 6 samples before its mouth.
        host.Frames(100);
        for (int k = track.TunnelFrom + 10; k <= track.TunnelFrom + 20; k++) host.Put(car, k);
        // 25 m across and 2 m up at a tunnel sample is outside the tube's box, which counts as off
        // the road even though it is not below it.
        car.Rigidbody.position = track.At(track.TunnelFrom + 20, 25f, 2f);
        host.Frames(1);
        Near(track.At(track.TunnelFrom - 6, 0f, 1.2f), car.Rigidbody.position);
        Assert.Equal(2, host.Count("fell off, back on the road"));
    }

    [Fact]
    public void BoostPadsAndTheTunnelWorkOnYourCarAndItIsGivenBackWhenTheRacewayGoes()
    {
        using var host = new Host();
        host.Frames(2);
        var car = host.Drive();
        var track = host.Track;
        // The boost pad sits 17% of the way round the track. Crossing it raises the cap to 56 and
        // pushes the car forward faster than 11 along the track.
        int pad = track.AtFraction(0.17f);
        host.Put(car, pad);
        host.Put(car, pad + 10);
        Assert.Equal(56f, car.maxSpeed);
        Assert.True(Vector3.Dot(car.Rigidbody.linearVelocity, track.Fwd[pad]) > 11f);
        // After 90 more Puts the turbo has run out, and the cap is back to the car's own 30.
        for (int k = 0; k < 90; k++) host.Put(car, pad + 10);
        Assert.Equal(30f, car.maxSpeed);

        // In the tube, a pull toward its floor stands in for gravity; out of it, gravity is back.
        car.Rigidbody.linearVelocity = Vector3.zero;
        int inTube = track.TunnelFrom + 30;
        // Three Puts, 30 samples into the tunnel, turn gravity off and pull the car toward -Up of
        // that sample.
        for (int k = 0; k < 3; k++) host.Put(car, inTube);
        Assert.False(car.Rigidbody.useGravity);
        Assert.True(Vector3.Dot(car.Rigidbody.linearVelocity, -track.Up[inTube]) > 0.5f);
        // Two Puts 20 samples past the tunnel's end turn gravity back on.
        host.Put(car, track.TunnelTo + 20);
        host.Put(car, track.TunnelTo + 20);
        Assert.True(car.Rigidbody.useGravity);

        // Leaving with a turbo on gives the car its own cap back.
        host.Put(car, pad);
        host.Put(car, pad);
        Assert.Equal(56f, car.maxSpeed);
        // Leave removes the raceway while the turbo is on, and the car's own cap of 30 is still
        // put back.
        host.Hub.Leave();
        host.Frames(3);
        Assert.Null(host.Raceway);
        Assert.Equal(30f, car.maxSpeed);
    }
}
