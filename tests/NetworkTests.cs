/*
 * Tests the race as it runs over Unity Netcode through the Host harness: sign-up at a pad, the
 * countdown that holds the car on its grid slot, laps, finishes, results and the return to idle.
 * Peer traffic is injected with RaceMessage, Progress and FromPeer. What the host sends back is
 * taken from SentTo and parsed by State, which walks the state message field by field in the order
 * it is written. Time moves only through Frames or Engine.Frame, so every asserted phase rests on
 * a frame count such as 60 * 20.
 */
using System.Linq;
using Pigeon.Movement;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace HubRaceway.Tests;

public class NetworkTests
{
    // A race state as the host sends it: phase, seconds left, seconds racing, laps and entrants.
    static (Phase phase, byte laps, ulong[] ids) State(FastBufferReader r)
    {
        // Tag 4 marks a state message, so any other kind of message fails the test here before its
        // fields are misread.
        r.ReadValueSafe(out byte tag);
        Assert.Equal(4, tag);
        // The two floats are read and thrown away, but they must still be consumed in order, or
        // every later read falls out of step.
        r.ReadValueSafe(out byte phase); r.ReadValueSafe(out float _); r.ReadValueSafe(out float _);
        r.ReadValueSafe(out byte laps); r.ReadValueSafe(out byte count);
        var ids = new ulong[count];
        for (int i = 0; i < count; i++)
        {
            // Each entrant record is read whole, as an id, a string, a byte, a short, an int, a
            // bool and a float, and only the id is kept.
            r.ReadValueSafe(out ids[i]); r.ReadValueSafe(out string _); r.ReadValueSafe(out byte _); r.ReadValueSafe(out short _);
            r.ReadValueSafe(out int _); r.ReadValueSafe(out bool _); r.ReadValueSafe(out float _);
        }
        return ((Phase)phase, laps, ids);
    }

    /// <summary>
    /// First throws when no active text contains RACE CONTROL, so a board that is hidden or missing
    /// fails the test at this call.
    /// </summary>
    static string Board(Host host) => host.Raceway.gameObject.GetComponentsInChildren<TextMeshPro>(false).First(t => t.text.Contains("RACE CONTROL")).text;

    [Fact]
    public void RaceRunsFromSignUpThroughCountdownAndLapsToResultsOverTheHost()
    {
        // RaceLaps = 1 keeps the race to a single lap, so the sample loop further down can finish
        // it.
        using var host = new Host("[Raceway]\nRaceLaps = 1\n");
        host.Online();
        host.Join(2, "Rival");
        host.Frames(2);
        var race = host.Raceway.Race;
        var player = host.Player.transform;

        player.position = host.Pad(1);
        host.Frames(1);
        Assert.Equal("<color=#FF7A3D>RACE SIGN-UPS OPEN!</color>", host.Hud("Flash"));
        Assert.Equal(Phase.SignUp, race.Phase);
        // Stepping 8 m off the pad and back counts as a new arrival on it, which brings up the
        // already-signed-up flash instead of a second entry.
        player.position = host.Pad(1) + Vector3.right * 8f;
        host.Frames(1);
        player.position = host.Pad(1);
        host.Frames(1);
        Assert.Equal("<color=#FF7A3D>YOU'RE ALREADY SIGNED UP</color>", host.Hud("Flash"));

        // The rival's join comes in through the transport, and the host's state goes back out to them.
        host.RaceMessage(2, 1);
        var sent = State(host.SentTo(2).Last());
        Assert.Equal(Phase.SignUp, sent.phase);
        Assert.Equal(new ulong[] { 0, 2 }, sent.ids);
        host.Frames(16);
        Assert.Contains("Grid 2:  Rival", Board(host));

        // Countdown: your car on its grid slot, held there, and the lamps coming on.
        var car = host.Drive();
        // 60 * 20 frames run out the sign-up time, after which the phase must be Countdown.
        host.Frames(60 * 20);
        Assert.Equal(Phase.Countdown, race.Phase);
        var track = host.Track;
        // The grid slot lies 12 m behind the line, measured in samples. With a Step of 2 that is
        // RoundToInt(6), so sample -6 wraps to Count - 6. The grid point is then 5.5 m to the side
        // and 1.2 m along that sample's Up.
        int slot = track.Wrap(-Mathf.RoundToInt(12f / track.Step));
        var grid = track.At(slot, -5.5f, 0f) + track.Up[slot] * 1.2f;
        // A 3 m sideways shove tests that the countdown puts the car back exactly on the grid
        // point rather than only nearer to it.
        car.Rigidbody.position += Vector3.right * 3f;
        host.Frames(5 * 60 - 10);
        Assert.Equal(grid, car.Rigidbody.position);
        var lamp = host.Part("StartLight").GetComponent<MeshRenderer>().sharedMaterial;
        // The lamp's emission is expected to be this red multiplied by 3 while the countdown is
        // still running.
        Assert.Equal(new Color(1f, 0.05f, 0.05f) * 3f, lamp.GetColor("_EmissionColor"));

        // Racing: the first crossing from the grid is no lap; a whole lap and the line again finish it.
        host.Frames(2 * 60 + 12);
        Assert.True(race.Live);
        // The loop puts the car on each sample from the grid slot onward, with Wrap folding k past
        // Count back to the start. Leaving the grid crosses the line once without a lap, and the
        // second crossing ends the single lap, so one finish line is logged.
        for (int k = slot; k < 2 * track.Count + 30; k++) host.Put(car, track.Wrap(k));
        Assert.Equal(1, host.Count("Hub Raceway: finished the race in"));
        Assert.StartsWith("<color=#FF7A3D>FINISHED", host.Hud("Flash"));
        // Id 0 is the host's own player, and PlaceOf gives the 1-based place.
        Assert.Equal(1, race.PlaceOf(0));
        Assert.Contains("<color=#FFD24A>1st</color>", host.Hud("Top"));

        // The rival's finish ends the race: results for 15 s, then idle.
        host.Progress(2, 1, track.Count, true, 99f);
        host.Frames(16);
        Assert.Equal(Phase.Results, race.Phase);
        Assert.Equal(Phase.Results, State(host.SentTo(2).Last()).phase);
        Assert.Contains("RESULTS", Board(host));
        // 15 * 60 + 2 frames run just past the 15 s results period.
        host.Frames(15 * 60 + 2);
        Assert.Equal(Phase.Idle, race.Phase);
        // Engine.Exceptions gathers what was thrown during the frames, and the whole race must
        // leave it empty.
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void ChannelIsRegisteredOnEachManagerAndBadMessagesAreWarnedOf()
    {
        // With no online session, the pad refuses a sign-up.
        using var host = new Host();
        host.Frames(2);
        host.Player.transform.position = host.Pad(1);
        host.Frames(1);
        Assert.Equal("<color=#FF7A3D>RACES NEED AN ONLINE GAME</color>", host.Hud("Flash"));
        // The player is moved well off the pads so that the later return to pad 1 counts as a
        // fresh arrival.
        host.Player.transform.position = host.Pad(0) + Vector3.right * 12f;

        host.Online();
        host.Frames(1);
        // A lone tag byte 1 with nothing after it cannot be read as a whole message, and exactly
        // one warning is logged for it.
        host.FromPeer(2, (ref FastBufferWriter w) => w.WriteValueSafe((byte)1));
        Assert.Equal(1, host.Count("[Warning:Quad's Hub Raceway] Hub Raceway: a message didn't read"));

        // The game raises its network again: the channel goes with the new manager, and with the
        // same manager started again.
        Object.DestroyImmediate(host.Network.gameObject);
        host.Online();
        host.Frames(1);
        // Starting the same manager again must also keep the channel working.
        host.Network.StartHost();
        host.Network.ConnectClient(2);
        host.Frames(1);
        host.RaceMessage(2, 1);
        Assert.Equal(Phase.SignUp, host.Raceway.Race.Phase);
        // Nothing sent during this run may be addressed to peer 0, the host's own id.
        Assert.All(host.Network.Transport.Sent, m => Assert.NotEqual(0ul, m.Peer));

        // As a client: the join goes to the server, and the server's state comes back.
        Object.DestroyImmediate(host.Network.gameObject);
        // A fresh manager is started as client 3, and the player is given owner id 3 to match.
        host.Network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        host.Network.StartClient(3);
        host.Player.OwnerClientId = 3;
        host.Frames(1);
        host.Player.transform.position = host.Pad(1);
        host.Frames(1);
        // Single requires exactly one message to the server, and its leading tag 1 shows it is the
        // join.
        var join = host.SentTo(NetworkManager.ServerClientId).Single();
        join.ReadValueSafe(out byte tag);
        Assert.Equal(1, tag);
        // The reply is written by hand after a leading 0, in the layout State reads: phase SignUp,
        // 20 s left, 0 s racing, 3 laps, one entrant with id 3 named Me, then that entrant's
        // remaining fields at zero.
        host.FromPeer(0, (ref FastBufferWriter w) =>
        {
            w.WriteValueSafe((byte)0); w.WriteValueSafe((byte)4); w.WriteValueSafe((byte)Phase.SignUp);
            w.WriteValueSafe(20f); w.WriteValueSafe(0f); w.WriteValueSafe((byte)3); w.WriteValueSafe((byte)1);
            w.WriteValueSafe(3ul); w.WriteValueSafe("Me"); w.WriteValueSafe((byte)0); w.WriteValueSafe((short)0);
            w.WriteValueSafe(0); w.WriteValueSafe(false); w.WriteValueSafe(0f);
        });
        host.Frames(16);
        Assert.Contains("Grid 1:  Me", Board(host));
        Assert.Contains("YOU'RE IN THE RACE!", host.Hud("Banner"));
    }

    [Fact]
    public void HostDropsLeaversAndEndsRacesAfterTheFirstFinishOrTheLongestTime()
    {
        using var host = new Host();
        host.Online();
        host.Join(2, "Rival");
        host.Frames(2);
        var race = host.Raceway.Race;
        var player = host.Player.transform;
        // Seconds advances the engine by whole steps of each seconds, so that timers lasting
        // minutes pass without running thousands of frames.
        void Seconds(int count, float each = 1f) { for (int i = 0; i < count; i++) Engine.Frame(each); }
        // SignUpBoth takes the player out of any car, brings them freshly onto pad 1, and has peer
        // 2 join as well.
        void SignUpBoth()
        {
            // Out of any car, onto the pad.
            if (host.Player.CurrentVehicle != null)
            {
                // Both the seat and CurrentVehicle are cleared, so the player counts as on foot.
                host.Player.CurrentVehicle.DefaultSeat.sittingPlayer = null;
                host.Player.CurrentVehicle = null;
            }
            player.position = host.Pad(1) + Vector3.right * 8f;
            host.Frames(1);
            player.position = host.Pad(1);
            host.RaceMessage(2, 1);
            host.Frames(1);
        }

        // A sign-up that everyone leaves closes; a disconnect drops you from a countdown.
        host.RaceMessage(2, 1);
        host.Frames(1);
        Assert.Equal(Phase.SignUp, race.Phase);
        // Tag 2 from the only entrant is a leave, and a sign-up left empty goes back to Idle.
        host.RaceMessage(2, 2);
        host.Frames(1);
        Assert.Equal(Phase.Idle, race.Phase);
        host.RaceMessage(2, 1);
        // 21 s runs past the 20 s sign-up into the countdown.
        Seconds(21);
        Assert.Equal(Phase.Countdown, race.Phase);
        player.position = host.Pad(1);
        host.Frames(1);
        Assert.Equal("<color=#FF7A3D>A RACE IS ON: WAIT FOR THE NEXT ONE</color>", host.Hud("Flash"));
        // Dropping the last entrant's connection empties the countdown, and it returns to Idle.
        host.Network.DisconnectClient(2);
        host.Frames(1);
        Assert.Equal(Phase.Idle, race.Phase);

        // The rival finishes and you don't: results 45 s later, then idle 15 s after.
        host.Network.ConnectClient(2);
        SignUpBoth();
        Assert.Equal("<color=#FF7A3D>SIGNED UP!</color>", host.Hud("Flash"));
        Seconds(28);
        Assert.Equal(Phase.Racing, race.Phase);
        host.Progress(2, 3, 9000, true, 30f);
        // 44 s after the rival's finish the race is still on, and 46 s after it the race has moved
        // to Results, so the limit lies between the two at 45 s.
        Seconds(44);
        Assert.Equal(Phase.Racing, race.Phase);
        Seconds(2);
        Assert.Equal(Phase.Results, race.Phase);
        Seconds(16);
        Assert.Equal(Phase.Idle, race.Phase);

        // Back to the hub in a race leaves it; the rest race on for 900 s at most.
        SignUpBoth();
        Seconds(28);
        var car = Player.PersonalVehicle;
        Assert.Same(car, host.Player.CurrentVehicle);
        // Driving into the paddock portal means going back to the hub, which removes the player
        // from the entrants sent to peer 2.
        car.Rigidbody.position = host.Part("PaddockPortal").position + Vector3.up;
        host.Frames(1);
        Assert.Equal("<color=#FF7A3D>YOU LEFT THE RACE</color>", host.Hud("Flash"));
        Assert.Equal(new ulong[] { 2 }, State(host.SentTo(2).Last()).ids);
        // 89 steps of 10 s reach 890 s and the race is still running; 2 more reach 910 s, past the
        // 900 s cap.
        Seconds(89, 10f);
        Assert.Equal(Phase.Racing, race.Phase);
        Seconds(2, 10f);
        Assert.Equal(Phase.Results, race.Phase);
    }

    [Fact]
    public void StandingsPutFinishersFirstByTimeThenTheRestByProgress()
    {
        // Standings lists finishers first by ascending time, with 3 at 40 before 1 at 50, and then
        // the rest by descending progress, with 4 at 300 before 2 at 100. PlaceOf is 1-based and
        // gives 0 for an id that is not entered.
        var race = new Race();
        race.Entrants.Add(new Entrant { Id = 1, Finished = true, FinishTime = 50f });
        race.Entrants.Add(new Entrant { Id = 2, Progress = 100 });
        race.Entrants.Add(new Entrant { Id = 3, Finished = true, FinishTime = 40f });
        race.Entrants.Add(new Entrant { Id = 4, Progress = 300 });
        Assert.Equal(new ulong[] { 3, 1, 4, 2 }, race.Standings().Select(e => e.Id));
        Assert.Equal(4, race.PlaceOf(2));
        Assert.Equal(0, race.PlaceOf(9));
    }
}
