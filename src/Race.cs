/*
 * Runs one hub race in which the host owns the entrant list and the phase clock, and every client
 * mirrors them. Clients send join, leave and progress messages; OnHostMessage applies them to
 * hostEntrants. HostTick, which must be called repeatedly on the server, moves the race through
 * SignUp, Countdown, Racing, Results and back to Idle. Broadcast sends the host state to everyone,
 * and OnMessage rebuilds Entrants from it and turns the host's remaining and elapsed times into
 * local clock values. Standings and PlaceOf rank the mirrored list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pigeon.Movement;
using UnityEngine;
using Unity.Netcode;

namespace HubRaceway;

// One race shared by everyone in the hub.
//
// The first join opens sign-up for 20 seconds; anyone who joins in that
// window is on the list. Every client simulates its own run and reports
// where it's got to. The host only keeps the list and the clock.
internal sealed class Race
{
    /// <summary>
    /// Set only from host broadcasts in OnMessage.
    /// </summary>
    public Phase Phase { get; private set; } = Phase.Idle;
    /// <summary>
    /// Local Time.time when the current phase ends; it is kept unless a broadcast disagrees by more
    /// than 0.4 seconds.
    /// </summary>
    public float PhaseEnds { get; private set; }
    /// <summary>
    /// The host sets this at the start of the countdown; clients copy it from each broadcast.
    /// </summary>
    public byte Laps { get; private set; } = 3;
    // local clock at go, worked out from how long the host says it's been going
    public float GoTime { get; private set; }

    public const float SignUpSeconds = 20f;
    public const float CountdownSeconds = 7f;
    public const float ResultsSeconds = 15f;
    // Racing ends 45 seconds after the first finish, or 900 past the start so
    // a crashed client can't hold the table forever.
    const float AfterFirstFinish = 45f;
    const float LongestRace = 900f;
    /// <summary>
    /// Becomes true after the first state message is read.
    /// </summary>
    public bool HeardFromHost { get; private set; }

    /// <summary>
    /// Client mirror, rebuilt on every state message; hostEntrants is only filled on the server.
    /// </summary>
    public readonly List<Entrant> Entrants = new();
    readonly List<Entrant> hostEntrants = new();
    /// <summary>
    /// Host-side phase and timers, read against the host's Time.time.
    /// </summary>
    Phase hostPhase = Phase.Idle;
    float hostEnds;
    float hostStart;
    // when the first entrant finished
    float hostFirstFinish;
    /// <summary>
    /// Next periodic broadcast time: 0.25 seconds ahead while racing, otherwise 1 second.
    /// </summary>
    float nextBroadcast;

    // ---- clients ------------------------------------------------------
    public Entrant Me
    {
        // Linear search by network id; returns null when this client isn't in the latest list.
        get { ulong id = Net.Me; foreach (Entrant e in Entrants) if (e.Id == id) return e; return null; }
    }
    public bool IAmIn => Me != null;

    // A countdown that has run out counts as racing before the host's state arrives.
    public bool Live => Phase == Phase.Racing || (Phase == Phase.Countdown && Time.time >= PhaseEnds);

    /// <summary>
    /// Only the message type is sent; the host decides whether the join or leave takes effect.
    /// </summary>
    public void Join()  => Net.ToServer((ref FastBufferWriter w) => w.WriteValueSafe(MsgJoin));
    public void Leave() => Net.ToServer((ref FastBufferWriter w) => w.WriteValueSafe(MsgLeave));

    // send laps+progress
    public void SendProgress(short laps, int progress, bool finished, float time)
    {
        // Field order must match the reads in OnHostMessage.
        Net.ToServer((ref FastBufferWriter w) =>
        {
            w.WriteValueSafe(MsgProgress);
            w.WriteValueSafe(laps);
            w.WriteValueSafe(progress);
            w.WriteValueSafe(finished);
            w.WriteValueSafe(time);
        });
    }

    // Best first: a finisher who took longer beats anyone still out there.
    public List<Entrant> Standings()
    {
        // Sorts a copy so Entrants keeps host order. Example: A finished in 95, B finished in 90,
        // C at progress 500, D at 800 gives B, A, D, C. Ties have no defined order.
        List<Entrant> order = new(Entrants);
        order.Sort((a, b) =>
        {
            if (a.Finished != b.Finished) return a.Finished ? -1 : 1;
            return a.Finished ? a.FinishTime.CompareTo(b.FinishTime) : b.Progress.CompareTo(a.Progress);
        });
        return order;
    }

    // 1-based, 0 if not racing
    public int PlaceOf(ulong id)
    {
        List<Entrant> order = Standings();
        // Returns 0 for any id not in the list.
        for (int i = 0; i < order.Count; i++) if (order[i].Id == id) return i + 1;
        return 0;
    }
    
    public void HostTick(int lapsSetting)
    {
        // Clients return here, so only the server advances phases.
        if (!Net.IsServer) return;
        float now = Time.time;

        // drop entrants who have disconnected, except while the results are up
        for (int i = hostEntrants.Count - 1; i >= 0; i--)
            if (!Net.Manager.ConnectedClientsIds.Contains(hostEntrants[i].Id) && hostPhase != Phase.Results)
                hostEntrants.RemoveAt(i);

        // Saved so that any phase change is broadcast at once.
        Phase last = hostPhase;
        switch (hostPhase)
        {
            case Phase.SignUp:
                // If everyone has left or disconnected, the race drops to Idle.
                if (hostEntrants.Count == 0) { hostPhase = Phase.Idle; break; }
                if (now >= hostEnds)
                {
                    hostPhase = Phase.Countdown;
                    hostEnds = now + CountdownSeconds;
                    // Example: a setting of 0 becomes 1 lap and 25 becomes 20.
                    Laps = (byte)Mathf.Clamp(lapsSetting, 1, 20);
                }
                break;
            case Phase.Countdown:
                if (hostEntrants.Count == 0) { hostPhase = Phase.Idle; break; }
                if (now >= hostEnds) { hostPhase = Phase.Racing; hostStart = now; hostFirstFinish = 0f; }
                break;
            case Phase.Racing:
            {
                // allIn is true for an empty list, so the empty check that follows sends the race
                // to Idle, not Results.
                bool allIn = true;
                foreach (Entrant e in hostEntrants) if (!e.Finished) allIn = false;
                if (hostEntrants.Count == 0) { hostPhase = Phase.Idle; break; }
                // Example: first finish at 100 ends racing once now passes 145; a start at 10 ends
                // it once now passes 910.
                if (allIn || (hostFirstFinish > 0f && now > hostFirstFinish + AfterFirstFinish)
                          || now > hostStart + LongestRace)
                {
                    hostPhase = Phase.Results;
                    hostEnds = now + ResultsSeconds;
                }
                break;
            }
            case Phase.Results:
                if (now >= hostEnds)
                {
                    hostPhase = Phase.Idle;
                    // The list is cleared only after results time out, so the next join starts
                    // fresh.
                    hostEntrants.Clear();
                }
                break;
        }

        // Broadcasts on a phase change or when the periodic timer is due.
        if (last != hostPhase || now >= nextBroadcast) Broadcast();
    }

    public void OnHostMessage(ulong sender, byte type, ref FastBufferReader r)
    {
        // Null when the sender isn't an entrant.
        Entrant who = hostEntrants.Find(e => e.Id == sender);
        switch (type)
        {
            case MsgJoin:
                // The first join opens sign-up; joins are taken only while it's open.
                if (hostPhase == Phase.Idle)
                {
                    hostPhase = Phase.SignUp;
                    hostEnds = Time.time + SignUpSeconds;
                    // Clears any leftovers before the new sign-up.
                    hostEntrants.Clear();
                }
                // Repeat joins are ignored, and the cap of Builder.GridSlots means FreeSlot always
                // finds an unused slot.
                if (hostPhase == Phase.SignUp && who == null && hostEntrants.Count < Builder.GridSlots)
                {
                    Player p = GameManager.GetPlayer(sender);
                    hostEntrants.Add(new Entrant
                    {
                        Id = sender, Name = p != null ? p.Name : "Player", Slot = FreeSlot(),
                        Progress = -(1 << 30),
                    });
                }
                break;
            case MsgLeave:
                // Leaving during Results is ignored so the table stays whole.
                if (who != null && (hostPhase == Phase.SignUp || hostPhase == Phase.Countdown || hostPhase == Phase.Racing))
                    hostEntrants.Remove(who);
                break;
            case MsgProgress:
                // The fields are read in the order SendProgress writes them.
                r.ReadValueSafe(out short laps); r.ReadValueSafe(out int progress);
                r.ReadValueSafe(out bool finished); r.ReadValueSafe(out float time);
                // After a finish is accepted, later reports from that entrant are ignored.
                if (who != null && hostPhase == Phase.Racing && !who.Finished)
                {
                    who.Laps = laps; who.Progress = progress;
                    // FinishTime is the client's reported time, while hostFirstFinish uses the
                    // host clock.
                    if (finished) { who.Finished = true; who.FinishTime = time; if (hostFirstFinish <= 0f) hostFirstFinish = Time.time; }
                }
                break;
        }
        // Broadcasts after every message, including ones that changed nothing.
        Broadcast();
    }

    byte FreeSlot()
    {
        // Gives the lowest slot number no entrant holds.
        for (byte s = 0; s < Builder.GridSlots; s++) if (!hostEntrants.Exists(e => e.Slot == s)) return s;
        return 0;
    }

    void Broadcast()
    {
        nextBroadcast = Time.time + (hostPhase == Phase.Racing ? 0.25f : 1f);
        float now = Time.time;
        Phase phase = hostPhase;
        // While racing, hostEnds is the countdown end and has passed, so left is 0.
        float left = Mathf.Max(0f, hostEnds - now);
        // Elapsed is sent only while racing and lets clients work out their go time.
        float elapsed = phase == Phase.Racing ? now - hostStart : 0f;
        byte laps = Laps;
        // Phase, times and laps are copied into locals before the writer is built.
        var w = new Net.Write((ref FastBufferWriter ww) =>
        {
            ww.WriteValueSafe(MsgState);
            ww.WriteValueSafe((byte)phase);
            ww.WriteValueSafe(left);
            ww.WriteValueSafe(elapsed);
            ww.WriteValueSafe(laps);
            ww.WriteValueSafe((byte)hostEntrants.Count);
            foreach (Entrant e in hostEntrants)
            {
                // A null name is sent as an empty string.
                ww.WriteValueSafe(e.Id); ww.WriteValueSafe(e.Name ?? "");
                ww.WriteValueSafe(e.Slot); ww.WriteValueSafe(e.Laps);
                ww.WriteValueSafe(e.Progress); ww.WriteValueSafe(e.Finished);
                ww.WriteValueSafe(e.FinishTime);
            }
        });
        Net.ToAll(w);
    }

    public bool OnMessage(byte type, ref FastBufferReader r)
    {
        // Returns false for other types so the caller can route them elsewhere.
        if (type != MsgState) return false;
        r.ReadValueSafe(out byte phase); r.ReadValueSafe(out float left);
        r.ReadValueSafe(out float elapsed); r.ReadValueSafe(out byte laps);
        r.ReadValueSafe(out byte count);
        // The whole list is replaced by each message.
        Entrants.Clear();
        for (int i = 0; i < count; i++)
        {
            Entrant e = new();
            r.ReadValueSafe(out e.Id); r.ReadValueSafe(out e.Name);
            r.ReadValueSafe(out e.Slot); r.ReadValueSafe(out e.Laps);
            r.ReadValueSafe(out e.Progress); r.ReadValueSafe(out e.Finished);
            r.ReadValueSafe(out e.FinishTime);
            Entrants.Add(e);
        }
        HeardFromHost = true;
        Laps = laps;
        var next = (Phase)phase;
        float now = Time.time;
        // Example: PhaseEnds 50, now 45, left 4.8 gives 49.8; this is within 0.4 seconds, so 50 is
        // kept.
        if (next != Phase || Mathf.Abs(now + left - PhaseEnds) > 0.4f) PhaseEnds = now + left;
        // During the countdown, go time is the countdown's end.
        if (next == Phase.Countdown) GoTime = PhaseEnds;
        // A go time already set during countdown or racing is kept if it is within 0.4 seconds.
        // Otherwise, for example for a client who hears a race at now 200 with 30 elapsed, GoTime
        // becomes 170.
        if (next == Phase.Racing &&
            !((Phase == Phase.Racing || Phase == Phase.Countdown) && Mathf.Abs(now - elapsed - GoTime) <= 0.4f))
            GoTime = now - elapsed;
        Phase = next;
        return true;
    }

    /// <summary>
    /// Relies on the four message ids being the contiguous values 1 to 4.
    /// </summary>
    public static bool IsRaceMessage(byte type) => type >= MsgJoin && type <= MsgState;

    const byte MsgJoin = 1, MsgLeave = 2, MsgProgress = 3, MsgState = 4;
}
