/*
 * Drives the host's own car into the raceway's item boxes and feeds in other peers' item uses
 * through the host's transport, then checks the HUD's Item and Flash lines, the car's speed and
 * spin, and the item messages the host sends on. FromRival builds the bytes a peer sends, Relayed
 * reads back what the host forwards, Roll seeds Random and fetches one item from a chosen box, and
 * Use presses the throw control and runs a frame. Each test opens its own Host, so no scene, log
 * or network state carries from one test to the next.
 */
using System.Collections.Generic;
using System.Linq;
using Pigeon.Movement;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace HubRaceway.Tests;

public class ItemTests
{
    /// <summary>
    /// Fractions of the track's length where the three rows of boxes stand; Roll pairs each row
    /// with four sideways offsets, for twelve boxes.
    /// </summary>
    static readonly float[] Rows = { 0.11f, 0.25f, 0.735f };

    // Another peer's item use, as it reaches the host.
    static void FromRival(Host host, byte kind, int id, ulong target, Vector3 pos, Vector3 dir)
        => host.FromPeer(2, (ref FastBufferWriter w) =>
        {
            // The leading 1 is the kind byte that SentTo skips. Tag 20 marks an item use, followed
            // by the effect kind, an id, the target's client id, a position and a direction.
            // Relayed reads the forwarded copy, which has a sender id after the kind.
            w.WriteValueSafe((byte)1); w.WriteValueSafe((byte)20); w.WriteValueSafe(kind); w.WriteValueSafe(id);
            w.WriteValueSafe(target); w.WriteValueSafe(pos); w.WriteValueSafe(dir);
        });

    // The item uses relayed to a peer since a point: effect kind, sender and target.
    static List<(byte kind, ulong from, ulong target)> Relayed(Host host, ulong peer, int since)
    {
        var uses = new List<(byte, ulong, ulong)>();
        foreach (var r in host.SentTo(peer).Skip(since))
        {
            r.ReadValueSafe(out byte tag);
            // Other tags share the channel, so only item uses are kept; the int after the sender
            // is the use's id, read only to get past it to the target.
            if (tag != 20) continue;
            r.ReadValueSafe(out byte kind); r.ReadValueSafe(out ulong from); r.ReadValueSafe(out int _); r.ReadValueSafe(out ulong target);
            uses.Add((kind, from, target));
        }
        return uses;
    }

    // Drives into box `attempt` of the twelve and waits out the roll; what was got.
    static string Roll(Host host, Vehicle car, int attempt, float wait)
    {
        // Seeding by attempt makes each attempt's roll the same on every run.
        Random.InitState(attempt);
        // attempt % 3 picks the row and attempt / 3 % 4 the lane, giving -9, -3, 3 or 9 across.
        // Attempt 7, for example, gives row 0.25 and (2 - 1.5) * 6 = 3 across.
        host.Put(car, host.Track.AtFraction(Rows[attempt % 3]), (attempt / 3 % 4 - 1.5f) * 6f);
        // One frame as long as the wait carries the roll through to its end.
        Engine.Frame(wait);
        string item = host.Hud("Item");
        // The item name is the text after the nine characters of "</size>  " and before any "  x"
        // count, so "TRIPLE TURBO  x3" gives "TRIPLE TURBO".
        return item.Substring(item.IndexOf("</size>  ") + 9).Split("  x")[0];
    }

    static void Use(Host host)
    {
        PlayerInput.Controls.Player.Throw.Press();
        host.Frames(1);
    }

    [Fact]
    public void BoxesRollItemsThatQUsesAndTheHostRelaysToEveryone()
    {
        using var host = new Host();
        host.Online();
        var rival = host.Join(2, "Rival");
        // The rival's car is owned by client 2 and has the rival in its seat, so a zap has someone
        // to home in on.
        var theirs = Object.Instantiate(host.Hub.Kart, null);
        theirs.gameObject.SetActive(true);
        theirs.OwnerClientId = 2;
        theirs.DefaultSeat.Interact(rival);
        host.Frames(2);
        var car = host.Drive();

        // The box goes for 4 s; the roll takes 1.1 s.
        host.Put(car, host.Track.AtFraction(Rows[0]), -9f);
        host.Frames(1);
        var box = host.Parts("ItemBox").First();
        // Driving through the box takes it away at once.
        Assert.False(box.gameObject.activeSelf);
        host.Frames(60);
        // After 60 frames, one second, the 1.1 s roll has not finished, so no item shows; seven
        // frames later, at about 1.117 s, it has.
        Assert.DoesNotContain("[Q]", host.Hud("Item"));
        host.Frames(7);
        Assert.Matches("^<color=#FF7A3D>GOT .+!  PRESS Q</color>$", host.Hud("Flash"));
        // Moved 20 samples on and to the middle of the road, so the 4 s wait can show the box
        // coming back.
        host.Put(car, host.Track.AtFraction(Rows[0]) + 20);
        host.Frames(4 * 60);
        Assert.True(box.gameObject.activeSelf);
        while (host.Hud("Item") != "") Use(host);

        var seen = new HashSet<string>();
        // Rolls continue until all six items have come up, with 80 attempts as the limit.
        for (int attempt = 0; seen.Count < 6 && attempt < 80; attempt++)
        {
            // 70/60 s covers the 1.1 s roll.
            string item = Roll(host, car, attempt, 70 / 60f);
            // The rival is put 20 units ahead of the car before each use.
            theirs.Rigidbody.position = car.Rigidbody.position + car.transform.forward * 20f;
            // Only messages sent after this count are read, so earlier uses don't enter this
            // attempt's checks.
            int since = host.SentTo(2).Count;
            Use(host);
            var relayed = Relayed(host, 2, since);
            // Every relayed use names the host, client 0, as its sender.
            Assert.All(relayed, u => Assert.Equal(0ul, u.from));
            string flash = host.Hud("Flash");
            switch (item)
            {
                case "TURBO":
                    Assert.Equal("<color=#FF7A3D>TURBO!</color>", flash);
                    Assert.Equal(6, relayed.Single().kind);
                    host.Frames(2);
                    // Two frames after the kind-6 relay, the top speed reads 56.
                    Assert.Equal(56f, car.maxSpeed);
                    break;
                case "TRIPLE TURBO":
                    // The first use spends one charge and leaves two, which the next two uses
                    // spend.
                    Assert.EndsWith("TRIPLE TURBO  x2", host.Hud("Item"));
                    Use(host);
                    Use(host);
                    Assert.Equal("", host.Hud("Item"));
                    break;
                case "OIL SLICK":
                    Assert.Equal("<color=#FF7A3D>OIL DROPPED</color>", flash);
                    Assert.Equal(1, relayed.Single().kind);
                    var oil = Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Last(t => t.name == "Oil");
                    // The slick lands within one unit of the point six units behind the car.
                    Assert.InRange(Vector3.Distance(oil.position, car.Rigidbody.position - car.transform.forward * 6f), 0f, 1f);
                    break;
                case "HOMING ZAP":
                    Assert.Equal("<color=#FF7A3D>ZAP FIRED!</color>", flash);
                    // The zap is aimed at the rival's client, 2.
                    Assert.Equal((3, 0ul, 2ul), relayed.Single());
                    break;
                case "SHOCKWAVE":
                    Assert.Equal("<color=#FF7A3D>SHOCKWAVE!</color>", flash);
                    Assert.Equal(4, relayed.Single().kind);
                    host.Frames(2);
                    Assert.True(car.maxSpeed >= 30f);
                    break;
                case "STAR SHIELD":
                    Assert.Equal("<color=#FF7A3D>STAR SHIELD!</color>", flash);
                    Assert.Equal(5, relayed.Single().kind);
                    // A rival's shockwave that arrives while the shield is up is reported as
                    // blocked.
                    FromRival(host, 4, 0, 0, theirs.Rigidbody.position, Vector3.zero);
                    host.Frames(1);
                    Assert.Equal("<color=#FF7A3D>SHOCKWAVE BLOCKED!</color>", host.Hud("Flash"));
                    break;
            }
            // Each item is used up by the time its case ends, so the slot is empty before the next
            // roll.
            Assert.Equal("", host.Hud("Item"));
            seen.Add(item);
        }
        Assert.Equal(6, seen.Count);

        // The pads on the tube's ceiling.
        var track = host.Track;
        // The car is placed at the sample 36% of the way through the tunnel, 17 units above the
        // road.
        int ceiling = track.TunnelFrom + Mathf.RoundToInt((track.TunnelTo - track.TunnelFrom) * 0.36f);
        host.Frames(6 * 60);
        host.Put(car, ceiling, 0f, 17f);
        Assert.Equal("<color=#FF7A3D>CEILING BOOST!</color>", host.Hud("Flash"));
        // No exception reached the engine during the whole run.
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void OthersSlicksShocksAndZapsHitYourCar()
    {
        using var host = new Host();
        host.Online();
        host.Join(2, "Rival");
        host.Frames(2);
        var car = host.Drive();
        host.Put(car, 200);
        host.Put(car, 200);

        // A slick under you spins you, and is taken off every client.
        FromRival(host, 1, 77, 0, car.Rigidbody.position, Vector3.up);
        // The slick exists as soon as the message arrives, before any frame runs.
        Assert.Contains(Object.FindObjectsByType<Transform>(FindObjectsSortMode.None), t => t.name == "Oil");
        int since = host.SentTo(2).Count;
        host.Frames(2);
        Assert.Equal("<color=#FF7A3D>SPUN OUT!</color>", host.Hud("Flash"));
        // The spin is checked as 9 to three decimal places.
        Assert.Equal(9f, car.Rigidbody.angularVelocity.magnitude, 3);
        // The hit is reported to peer 2 as kind 2, and the slick is removed here as well.
        Assert.Contains((byte)2, Relayed(host, 2, since).Select(u => u.kind));
        Assert.DoesNotContain(Object.FindObjectsByType<Transform>(FindObjectsSortMode.None), t => t.name == "Oil");

        FromRival(host, 4, 0, 0, car.Rigidbody.position, Vector3.zero);
        host.Frames(2);
        Assert.Equal("<color=#FF7A3D>SHOCKED BY RIVAL!</color>", host.Hud("Flash"));
        // A rival's shockwave cuts the car's top speed to 15.
        Assert.Equal(15f, car.maxSpeed);

        // A zap fired at you from behind homes in.
        host.Frames(4 * 60);
        // Target 0 is the host's own client; the zap starts 30 units behind the car and points
        // forward.
        FromRival(host, 3, 0, 0, car.Rigidbody.position - car.transform.forward * 30f, car.transform.forward);
        int frames = 0;
        while (host.Hud("Flash") != "<color=#FF7A3D>ZAPPED!</color>" && frames++ < 60) host.Frames(1);
        // The hit must take at least 10 frames, which shows the zap travelling, and must arrive
        // within the 60-frame limit.
        Assert.InRange(frames, 10, 59);

        // A zap with no one to home in on flies the way it was fired.
        Vector3 from = car.Rigidbody.position + Vector3.up * 40f;
        // ulong.MaxValue matches no client.
        FromRival(host, 3, 0, ulong.MaxValue, from, Vector3.right);
        host.Frames(10);
        var zap = Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Single(t => t.name == "Zap");
        // Measured from one unit above the firing point, the zap's path must stay within about 8
        // degrees of right (acos 0.99).
        Assert.True(Vector3.Dot((zap.position - from - Vector3.up).normalized, Vector3.right) > 0.99f);

        // As a client, a slick stays until the host's echo: it spins you and is reported once.
        Object.DestroyImmediate(host.Network.gameObject);
        // A new manager started as client 3 puts this machine in a client's place. The player and
        // car move to that id, so the incoming slick counts as theirs.
        host.Network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        host.Network.StartClient(3);
        host.Player.OwnerClientId = car.OwnerClientId = 3;
        host.Frames(1);
        // Peer 0 is the host; its item message carries the sender id, here 2, after the kind, in
        // the layout Relayed reads.
        host.FromPeer(0, (ref FastBufferWriter w) =>
        {
            w.WriteValueSafe((byte)0); w.WriteValueSafe((byte)20); w.WriteValueSafe((byte)1); w.WriteValueSafe(2ul);
            w.WriteValueSafe(78); w.WriteValueSafe(0ul); w.WriteValueSafe(car.Rigidbody.position); w.WriteValueSafe(Vector3.up);
        });
        host.Frames(5);
        var kinds = host.SentTo(0).Select(r => { r.ReadValueSafe(out byte tag); r.ReadValueSafe(out byte kind); return kind; });
        // Over five frames, exactly two reports go to the host: kinds 2 and 7, one of each.
        Assert.Equal(new byte[] { 2, 7 }, kinds.OrderBy(k => k));
    }

    [Fact]
    public void RollOddsFavourWhoeverIsBehind()
    {
        using var host = new Host();
        host.Online();
        host.Join(2, "Rival");
        host.Frames(2);
        // Standing on the RACE! pad, and then the rival's join message, put both players in the
        // race.
        host.Player.transform.position = host.Pad(1);
        host.Frames(1);
        host.RaceMessage(2, 1);
        var car = host.Drive();
        // Twenty-eight one-second frames run until the race is live.
        for (int s = 0; s < 28; s++) Engine.Frame(1f);
        Assert.True(host.Raceway.Race.Live);

        var got = new Dictionary<int, List<string>> { [1] = new(), [2] = new() };
        for (int attempt = 0; attempt < 120; attempt++)
        {
            // Even attempts test first place and odd attempts last place.
            int place = attempt % 2 + 1;
            // -(1 << 30) + 1, which is -1073741823, puts the rival far behind; 1 << 20, which is
            // 1048576, puts the rival far ahead.
            host.Progress(2, 0, place == 1 ? -(1 << 30) + 1 : 1 << 20, false, 0f);
            host.Frames(1);
            // The host's place is confirmed before each roll, so the odds are drawn for the
            // intended place.
            Assert.Equal(place, host.Raceway.Race.PlaceOf(0));
            // 1.2 s covers the roll.
            got[place].Add(Roll(host, car, attempt, 1.2f));
            while (host.Hud("Item") != "") Use(host);
        }
        int Count(int place, string item) => got[place].Count(i => i == item);
        // Leader 5 in 82 triple turbos and 30 slicks; last place 30 in 124 and 10.
        Assert.True(Count(1, "TRIPLE TURBO") * 2 < Count(2, "TRIPLE TURBO"));
        // The leader must get more than twice as many slicks as last place.
        Assert.True(Count(1, "OIL SLICK") > Count(2, "OIL SLICK") * 2);
    }
}
