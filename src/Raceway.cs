/*
 * Lays out the race course in the hub once, then runs it every frame. Create builds a root object,
 * and Build has Track, Builder and Items lay out the road, the pads, the control board and two
 * portals. Each portal shows the other side through a camera that only renders on demand. Each
 * Update finds the nearest track sample and decides whether the player is on the road, then
 * handles portal crossings, pad steps, race laps, practice laps, falling off, items, lights, the
 * board and the HUD, in that order. FixedUpdate passes the same sample and on-road flag to Car.
 * Network messages are routed by their first byte, and the best practice lap is kept in a text
 * file in the config folder.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using Pigeon.Movement;
using Unity.Netcode;
using UnityEngine;

namespace HubRaceway;

// Everything the race adds to the hub: the track itself, a portal each way
// between the hub and the paddock, the pads and the race control board.
internal sealed class Raceway : MonoBehaviour
{
    /// <summary>
    /// Set by Create before Build runs, and never changed after.
    /// </summary>
    public LevelData? Level { get; private set; }

    /// <summary>
    /// Every null! field here is assigned in Build, which Create calls straight after adding the
    /// component.
    /// </summary>
    Track track = null!;
    Builder builder = null!;
    Car car = null!;
    Items items = null!;
    Fx fx = null!;
    Builder.PadParts carPadParts = null!;
    Builder.PadParts racePadParts = null!;
    Hud hud = null!;

    /// <summary>
    /// Floor points of the two portals and the top centres of the two pads. hubPortal and its
    /// facing can change later through MoveHubPortal.
    /// </summary>
    Vector3 hubPortal, paddockPortal, carPad, racePad;
    Quaternion hubPortalFacing, paddockPortalFacing;
    /// <summary>
    /// The hub portal has a status text that Animate keeps in step with the race phase.
    /// </summary>
    Builder.PortalParts hubParts = null!, paddockParts = null!;

    /// <summary>
    /// trackView renders into the hub portal's surface, showing the road. hubView renders into the
    /// paddock portal's surface, showing the hub.
    /// </summary>
    Camera trackView = null!, hubView = null!;
    /// <summary>
    /// Both faces of the kiosk always get the same text together in UpdateBoard.
    /// </summary>
    TMPro.TextMeshPro board = null!, boardBack = null!;

    public Race Race { get; } = new();

    /// <summary>
    /// Index of the track sample nearest the player, or -1 before the first Update. Each frame's
    /// result is passed back into Track.Nearest.
    /// </summary>
    int sample = -1;
    bool onRoad;
    /// <summary>
    /// Starting far in the past keeps FellOff's six-second window shut until the player has
    /// actually been on the road.
    /// </summary>
    float lastOnRoad = -100f;
    /// <summary>
    /// Practice keeps a lap counter separate from raceLaps. FellOff picks one of the two by whether
    /// a race is live.
    /// </summary>
    readonly LapCounter practice = new();
    bool practising;
    /// <summary>
    /// Taken from Time.timeAsDouble, so practice timing keeps its precision over a long session.
    /// </summary>
    double lapStart;
    int lap;
    /// <summary>
    /// A negative value means no lap yet. bestLap is loaded from disk in Build.
    /// </summary>
    float lastLap = -1f, bestLap = -1f;

    readonly LapCounter raceLaps = new();

    // Portal and pad sizes, and where the hub portal stands when there is no
    // gate to take it from.
    const float PortalHalfWidth = 4.6f, PortalHeight = 12f, PortalDepth = 1.8f;
    /// <summary>
    /// OnPad uses PadHalfSize as the radius of the pad trigger. PortalScale is the largest ring
    /// scale, and FitUnderCeiling also subtracts it.
    /// </summary>
    const float PadHalfSize = 3f, PortalScale = 0.6f;
    /// <summary>
    /// NearTrack holds within this horizontal distance of the nearest sample, as long as the player
    /// is also within 150 m of it vertically.
    /// </summary>
    const float AreaRadius = 260f;
    /// <summary>
    /// DefaultPortalYaw and DefaultPortal are used only when Plugin.TryGetGate finds no gate.
    /// </summary>
    const float DefaultPortalYaw = 95f;

    static readonly Vector3 DefaultPortal = new(10.20f, 26.20f, -134.50f);

    /// <summary>
    /// Last frame's pad state, so a pad fires once on stepping on and not on every frame spent
    /// standing there.
    /// </summary>
    bool onCarPad, onRacePad;
    /// <summary>
    /// Until this time, portal crossings and the fell-off test are both ignored. Every move through
    /// Arrived sets it.
    /// </summary>
    float teleportCooldownUntil;
    /// <summary>
    /// Cleared by Arrived, so the jump from the old spot to the new one is never tested as a portal
    /// crossing.
    /// </summary>
    bool hasLastPos;
    Vector3 lastPos;

    /// <summary>
    /// Per-race state. RaceTick clears these flags whenever there is no race the player is in, or
    /// the race has not reached its countdown.
    /// </summary>
    bool placedOnGrid, raceStarted, raceFinished;
    int lapsDone;
    /// <summary>
    /// finishTime is counted in seconds from Race.GoTime. nextProgress limits progress messages to
    /// one every 0.2 s.
    /// </summary>
    float finishTime, nextProgress;
    /// <summary>
    /// When the grid spawn is retried during the countdown if the player has no car yet.
    /// </summary>
    float placeOnGridAt;

    /// <summary>
    /// Limits board rebuilds to four a second.
    /// </summary>
    float nextBoard;
    /// <summary>
    /// Which countdown light last beeped. It is -1 outside the countdown, so the first light beeps
    /// again in the next race.
    /// </summary>
    int lastLightBeep = -1;
    /// <summary>
    /// A short message on the HUD. Flash sets it together with flashUntil.
    /// </summary>
    string? flash;
    float flashUntil;

    internal Track Track => track;
    public bool NearTrack { get; private set; }

    /// <summary>
    /// Build either finishes or throws. On a throw, the root is destroyed so no half-built course
    /// stays in the scene, and the exception goes on to the caller.
    /// </summary>
    public static Raceway Create(LevelData level)
    {
        var root = new GameObject("QuadsHubRaceway");
        var raceway = root.AddComponent<Raceway>();
        raceway.Level = level;
        try { raceway.Build(); }
        catch (Exception) { Destroy(root); throw; }
        return raceway;
    }

    /// <summary>
    /// Order matters. The builder needs the track, and Items needs the builder, car and fx, so it
    /// comes after them. The pads stand on stations -1 and +1, and the middle station 0 holds the
    /// paddock portal.
    /// </summary>
    void Build()
    {
        track = new Track();
        builder = new Builder(transform, track);
        builder.MakeMaterials();
        builder.BuildTrack();
        car = new Car();
        fx = new Fx(builder, transform);
        items = new Items(this, track, builder, car, fx);
        items.Build();

        // The paddock's sideways direction. It is the paddock portal's facing and the way players
        // face on arrival.
        Vector3 across = builder.PaddockAcross;

        carPad = builder.StationTop(-1);
        racePad = builder.StationTop(+1);
        carPadParts = builder.Pad(carPad, PadHalfSize, "STEP ON FOR", "YOUR CAR", Builder.Orange);
        racePadParts = builder.Pad(racePad, PadHalfSize, "STEP ON TO", "RACE!", Builder.Cyan);

        // Each station gets a sign of its own, so you can tell them apart
        // from a distance.
        builder.StationSign(-1, "YOUR CAR", builder.Glow);
        builder.StationSign(0, "BACK TO THE HUB", builder.HubGlow);
        builder.StationSign(1, "RACE!", builder.EdgeGlow);

        // The height difference is dropped before LookRotation, so the board stands upright
        // whatever the heights of its spot and the arrival point.
        Vector3 toward = builder.BoardSpot - builder.Arrival;  // kiosk faces the arrival point
        board = builder.Board(builder.BoardSpot,
                              Quaternion.LookRotation(new Vector3(toward.x, 0, toward.z)),
                              14f, 7f, out boardBack);

        // The paddock end stands on the middle station; the hub end is
        // wherever the gate is, or a default spot when there is none.
        paddockPortal = builder.StationTop(0);
        paddockPortalFacing = Quaternion.LookRotation(across);

        // TryGetGate returns both the gate's position and its yaw, and the default spot comes with
        // its own yaw.
        if (!Plugin.TryGetGate(out hubPortal, out float gateYaw))
        {
            hubPortal = DefaultPortal;
            gateYaw = DefaultPortalYaw;
        }

        // Only the yaw is used, so the portal always stands upright.
        hubPortalFacing = Quaternion.Euler(0f, gateYaw, 0f);

        // Keep it off walls and standing on the floor.
        hubPortal = OnFloor(ClearOfWall(hubPortal, hubPortalFacing));

        // The hub portal's view is taken from the sample Wrap(-45) gives. It sits 7 m up and looks
        // along the road, tipped slightly down by 0.12 of the local up.
        int arch = track.Wrap(-45);
        // NewView hands back the texture the portal surface shows, and the camera that fills it.
        var trackRT = NewView(out trackView,
            track.At(arch, 0f, 7f),
            Quaternion.LookRotation(track.Fwd[arch] - track.Up[arch] * 0.12f, Vector3.up));
        // The camera's 180° turn makes it look back out of the portal, and the 8° tilts it down a
        // little.
        var hubRT = NewView(out hubView,
            // Just behind the hub portal, looking back out of it.
            hubPortal + Vector3.up * 3.5f + hubPortalFacing * Vector3.back * 1.5f,
            hubPortalFacing * Quaternion.Euler(8f, 180f, 0f));

        // The hub portal shrinks to fit under a low ceiling.
        hubParts = builder.Portal("HubPortal", hubPortal, hubPortalFacing,
            "HUB RACEWAY", "STEP THROUGH TO RACE", trackRT,
            Mathf.Min(PortalScale, FitUnderCeiling(hubPortal)));

        // The paddock portal has no texts, and it always uses the full PortalScale.
        paddockParts = builder.Portal("PaddockPortal", paddockPortal, paddockPortalFacing,
            "", "", hubRT, PortalScale);

        // Everything above has been collecting into batches instead of onto
        // the scene one mesh at a time. Flush now, before anyone can see the
        // world half built.
        builder.FlushBatches();

        // A car already on the grid counts as just driven off, so the fell-off
        // test doesn't fire before you've even moved.
        if (Car.Mine() != null) lastOnRoad = Time.time;

        // The HUD uses the builder's font, so it is made after the builder.
        hud = new Hud(builder.Font);
        // LoadBest returns -1 when there is no saved lap, which matches the "no lap yet" value.
        bestLap = LoadBest();
        // Also called at the start of every Update.
        Net.Ensure();

        // InvariantCulture keeps the logged numbers in the same format whatever the machine's
        // locale.
        Plugin.Log.LogInfo(string.Format(CultureInfo.InvariantCulture,
            "Hub Raceway: track built, {0:0} m a lap ({1} samples), tunnel {2}-{3}, hub portal at {4:0.0},{5:0.0},{6:0.0} facing {7:0}",
            track.Length, track.Count, builder.TunnelFrom, builder.TunnelTo, hubPortal.x, hubPortal.y, hubPortal.z, gateYaw));
    }

    // Back the portal off a wall in front of it.
    static Vector3 ClearOfWall(Vector3 floor, Quaternion facing)
    {
        // The ray starts 2 m above the floor point and runs 6 m along the facing's forward. Only
        // hits closer than 3 m move the portal. Example: a wall 1.2 m ahead pushes the portal 1.8
        // m back, leaving the wall 3 m away.
        Vector3 through = facing * Vector3.forward;
        if (Physics.Raycast(floor + Vector3.up * 2f, through, out var hit, 6f,
            8193, QueryTriggerInteraction.Ignore) && hit.distance < 3f)
            floor -= through * (3f - hit.distance);

        return floor;
    }

    // Drop the portal onto the floor under it.
    static Vector3 OnFloor(Vector3 at)
    {
        // The ray starts 2 m up and reaches 6 m down, so it finds a floor between 2 m above and 4
        // m below. With no hit, the point is left as it was.
        if (Physics.Raycast(at + Vector3.up * 2f, Vector3.down, out var floor, 6f,
            8193, QueryTriggerInteraction.Ignore))
            at.y = floor.point.y;

        return at;
    }

    // Scale the ring to fit between the floor and any ceiling above it.
    static float FitUnderCeiling(Vector3 floor)
    {
        const float ringSpan = 17f, floorSpan = 1f, minScale = 0.4f;

        // The ray rises from 1 m above the floor. With no ceiling within 40 m, the result is 1,
        // and Build's Mathf.Min then holds it to PortalScale.
        if (!Physics.Raycast(floor + Vector3.up * floorSpan, Vector3.up,
            out var ceiling, 40f, 8193,
            QueryTriggerInteraction.Ignore))
            return 1f;

        // Example: a ceiling hit 8 m up gives room 8 + 1 - 0.6 = 8.4, and 8.4 / 17 ≈ 0.49. A
        // ceiling hit 5 m up gives 5.4 / 17 ≈ 0.32, which is clamped up to 0.4.
        float room = ceiling.distance + floorSpan - PortalScale;
        return Mathf.Clamp(room / ringSpan, minScale, 1f);
    }

    // Each portal shows its destination through a small camera of its own.
    RenderTexture NewView(out Camera cam, Vector3 at, Quaternion rotation)
    {
        // The texture is 512×512 with a 24-bit depth buffer. Adding it to builder.Owned means
        // OnDestroy destroys it with the rest.
        var rt = new RenderTexture(512, 512, 24) { name = "HubRacewayView" };
        builder.Owned.Add(rt);

        var go = new GameObject("PortalView");
        go.transform.SetParent(transform, false);
        go.transform.SetPositionAndRotation(at, rotation);

        cam = go.AddComponent<Camera>();
        cam.targetTexture = rt;
        cam.fieldOfView = 70f;
        cam.nearClipPlane = 0.3f;
        cam.farClipPlane = 3000f;
        // AnimatePortal renders these cameras on its own schedule through Probe.RenderWithout.
        cam.enabled = false;        // rendered on demand, below

        return rt;
    }

    /// <summary>
    /// Every step checks for null or catches exceptions, because this also runs when Build failed
    /// partway and Create destroyed the root.
    /// </summary>
    void OnDestroy()
    {
        try { car?.ReleaseAll(); } catch (Exception) { }
        // The cameras are detached from their textures before the loop below destroys those
        // textures.
        if (trackView) trackView.targetTexture = null;
        if (hubView) hubView.targetTexture = null;
        items?.Clear();
        fx?.Clear();
        hud?.Destroy();

        // The player leaves only a race that is under way (sign-ups, countdown or racing), not one
        // that is idle or showing results.
        if (Race.IAmIn && Race.Phase != Phase.Idle && Race.Phase != Phase.Results)
            try { Race.Leave(); } catch (Exception) { }

        // Destroys everything the builder recorded as its own, including the portal view textures.
        if (builder != null) foreach (var o in builder.Owned) if (o != null) Destroy(o);
    }

    // ------------------------------------------------------------------
    // Networking
    // ------------------------------------------------------------------

    // Messages are tagged: race messages go to the race, the rest to the items.
    public void OnHostMessage(ulong sender, ref FastBufferReader r)
    {
        // The first byte of every message is a tag. Race.IsRaceMessage decides which side reads
        // the rest of the buffer.
        r.ReadValueSafe(out byte tag);

        if (Race.IsRaceMessage(tag))
            Race.OnHostMessage(sender, tag, ref r);
        else
            items.OnHostMessage(sender, tag, ref r);
    }

    public void OnMessage(ref FastBufferReader r)
    {
        // Here Race.OnMessage reports whether it handled the tag. Only tags it refuses are passed
        // to items.
        r.ReadValueSafe(out byte tag);

        if (!Race.OnMessage(tag, ref r))
            items.OnMessage(tag, ref r);
    }

    // ------------------------------------------------------------------
    // Per frame
    // ------------------------------------------------------------------

    void Update()
    {
        // Without a local player the whole frame is skipped, including the board and the HUD.
        var player = Player.LocalPlayer;
        if (player == null) return;

        Net.Ensure();

        // Called every frame with the configured lap count.
        Race.HostTick(Plugin.Laps);

        var driving = player.CurrentVehicle;
        var car = Car.Mine();
        // mounted means the player is in a vehicle that Car.Mine does not return. Portals are
        // ignored while mounted.
        bool mounted = driving != null && car == null;

        // The car's rigidbody position when the player drives their own car, otherwise the
        // player's physics position.
        var pos = Pos(player, car);

        // Local returns the position in the sample's frame: x is across the road and y is up from
        // it, as the tests below use them.
        sample = track.Nearest(pos, sample, out float alongSq);
        var local = track.Local(sample, pos);

        // Inside the tunnel the road allows more room overhead.
        onRoad = track.InTunnel(sample)
            ? Mathf.Abs(local.x) < 16f && local.y > -2.5f && local.y < 20f
            : Mathf.Abs(local.x) < 15.5f && local.y > -2.5f && local.y < 7f;

        // FellOff only acts within 6 s of this time.
        if (onRoad) lastOnRoad = Time.time;

        var back = pos - track.Pos[sample];
        // Example: 200 m away sideways and 40 m above still counts as near, since 200 < 260 and 40
        // < 150.
        NearTrack = new Vector2(back.x, back.z).sqrMagnitude < AreaRadius * AreaRadius && Mathf.Abs(back.y) < 150f;

        // On foot you walk through; in your own car you drive through.
        if (!mounted && Time.time >= teleportCooldownUntil && hasLastPos && player.IsAlive)
        {
            // The paddock test is an else-if, so at most one teleport happens per frame. pos is
            // read again, so lastPos becomes the arrival point.
            if (Through(hubPortal, hubPortalFacing, lastPos, pos)) { ToTrack(player, car); pos = Pos(player, car); }
            else if (Through(paddockPortal, paddockPortalFacing, lastPos, pos)) { ToHub(player, car); pos = Pos(player, car); }
        }

        // This runs even after a teleport, so the next frame's crossing test starts from the new
        // spot.
        lastPos = pos;
        hasLastPos = true;

        // Pads act on stepping on, not on standing there.
        bool padCar = driving == null && OnPad(pos, carPad);
        // Both pads work only on foot. The car pad also needs the player alive, but the race pad
        // does not.
        bool padRace = driving == null && OnPad(pos, racePad);

        // Fires on the first frame the player is on the pad. Staying on it does nothing more until
        // they step off and back on.
        if (padCar && !onCarPad && player.IsAlive)
        {
            PadFx(carPad, Builder.Orange);
            Guard(() => BringCar(player, -1));
        }

        if (padRace && !onRacePad)
        {
            PadFx(racePad, Builder.Cyan);
            JoinRace();
        }

        // Updated after the edge tests, so next frame compares against this frame.
        onCarPad = padCar;
        onRacePad = padRace;

        // RaceTick runs before Practice, so the race state is settled before the practice clock is
        // checked.
        RaceTick(player, car);

        // The practice clock doesn't run while you're in a countdown or a race.
        if (!Race.IAmIn || (Race.Phase != Phase.Countdown && !Race.Live))
            Practice();

        // Runs after the portal and pad moves. If one of those set the cooldown this frame, the
        // fell-off test stays off.
        FellOff(player, car, pos);

        // Items gets the on-road flag worked out above.
        items.Tick(car, onRoad);

        fx.Tick();
        Animate();
        UpdateBoard();
        UpdateHud(car);
    }

    /// <summary>
    /// Car physics gets the sample and on-road flag from the latest Update.
    /// </summary>
    void FixedUpdate() { if (track != null) car.FixedTick(track, sample, onRoad); }

    static Vector3 Pos(Player player, Vehicle? car)
        => car != null ? car.Rigidbody.position : player.PhysicsPosition;

    // Runs an action, logging instead of throwing.
    static void Guard(Action a)
    {
        // Exceptions are logged with the full exception text and the frame goes on.
        try { a(); }
        catch (Exception e) { Plugin.Log.LogError($"Hub Raceway: {e}"); }
    }

    static bool OnPad(Vector3 p, Vector3 pad)
    {
        // The test is a circle of PadHalfSize radius around the pad, from 1 m below its top to 3 m
        // above.
        var d = p - pad;
        return new Vector2(d.x, d.z).sqrMagnitude < PadHalfSize * PadHalfSize && d.y > -1f && d.y < 3f;
    }

    // A burst under the player, and a disc spreading over the pad under them.
    void PadFx(Vector3 pad, Color c)
    {
        fx.Burst(pad + Vector3.up, Quaternion.identity, 0.5f);
        // Cyan picks the edge glow material. Any other colour picks the plain glow.
        fx.Wave(pad + Vector3.up * 0.15f, Vector3.up,
            c == Builder.Cyan ? builder.EdgeGlow : builder.Glow, 1f, 9f, 0.5f);
        Sound.Play("UI_Directive_Active");
    }

    // Inside the portal, or crossed its plane within the arch since last frame.
    static bool Through(Vector3 floor, Quaternion facing, Vector3 a, Vector3 b)
    {
        // Both positions are turned into the portal's own frame: x across, y up and z through the
        // portal.
        var inv = Quaternion.Inverse(facing);
        var la = inv * (a - floor);
        var lb = inv * (b - floor);

        // Standing inside the portal box counts on its own. That catches slow walkers who never
        // cross the plane in one frame.
        if (InPortal(lb)) return true;
        // Both points on the same side of the plane means no crossing. A step of more than 30 m
        // along z is also refused. A z of exactly zero counts as the front side.
        if (la.z < 0 == lb.z < 0 || Mathf.Abs(la.z - lb.z) > 30f) return false;

        // Finds where the segment meets the plane. Example: la.z = 2 and lb.z = -1 give a fraction
        // of 2/3, and that point must lie within the arch's width and height.
        var at = Vector3.Lerp(la, lb, la.z / (la.z - lb.z));
        return Mathf.Abs(at.x) < PortalHalfWidth && at.y > -1.5f && at.y < PortalHeight;
    }

    /// <summary>
    /// The box is 9.2 m wide and 3.6 m deep, and runs from 1.5 m below the floor point to 12 m
    /// above it.
    /// </summary>
    static bool InPortal(Vector3 l)
        => Mathf.Abs(l.x) < PortalHalfWidth
        && l.y > -1.5f && l.y < PortalHeight
        && Mathf.Abs(l.z) < PortalDepth;

    // ------------------------------------------------------------------
    // Portals
    // ------------------------------------------------------------------

    public void ToTrack(Player player, Vehicle? driving)
    {
        // A car lands on the road at Wrap(-70), up to 7 m to either side and 1.2 m above it. A
        // player on foot lands at the paddock arrival point.
        if (driving != null)
        {
            int s = track.Wrap(-70);
            MoveVehicle(driving, track.At(s, UnityEngine.Random.Range(-7f, 7f), 1.2f), track.Facing(s));
        }
        else
        {
            MovePlayer(player, builder.Arrival + Vector3.up * 0.3f, builder.PaddockAcross);
            fx.Wave(builder.Arrival + Vector3.up * 0.2f, Vector3.up, builder.HubGlow, 0.5f, 6f, 0.6f);
        }
        // Practice starts over on arrival, so the trip isn't timed as part of a lap. A race the
        // player is in is left alone.
        practice.Reset();
        practising = false;
        Sound.Play("Play_Teleport_Outro");
        Plugin.Log.LogInfo("Hub Raceway: to the track" + (driving != null ? " in your car" : ""));
    }

    public void ToHub(Player player, Vehicle? driving)
    {
        // Out the front of the hub portal.
        var out_ = hubPortalFacing * Vector3.back;
        // Lands 6 m out from the hub portal, along the facing's back, so the player doesn't stand
        // inside it.
        var dropAt = hubPortal + out_ * 6f;

        if (driving != null)
            MoveVehicle(driving, dropAt + Vector3.up * 1.2f, Quaternion.LookRotation(out_));
        else
            MovePlayer(player, dropAt + Vector3.up * 0.3f, out_);

        practice.Reset();
        practising = false;
        // ToHub resets lastOnRoad this way, so FellOff can't fire in the hub.
        lastOnRoad = -100f;     // don't count the hub as falling off the road

        // Going back to the hub leaves the race, so nobody stays timed on a
        // race they have left.
        if (Race.IAmIn && Race.Phase != Phase.Results)
        {
            Race.Leave();
            Flash("YOU LEFT THE RACE");
        }

        Sound.Play("Play_Teleport_Outro");
        Plugin.Log.LogInfo("Hub Raceway: back to the hub" + (driving != null ? " in your car" : ""));
    }

    void MovePlayer(Player player, Vector3 at, Vector3 look)
    {
        // The look is turned by the difference between the player's current yaw and the target
        // yaw, so the player ends up facing along look.
        player.MovePosition(at, false);
        var yaw = Quaternion.LookRotation(new Vector3(look.x, 0, look.z)).eulerAngles.y;
        PlayerLook.Instance?.RotateY(Mathf.DeltaAngle(player.transform.localEulerAngles.y, yaw));
        Arrived();
    }

    void MoveVehicle(Vehicle vehicle, Vector3 at, Quaternion rotation)
    {
        var body = vehicle.Rigidbody;
        // Both velocities are zeroed, so the car doesn't carry its speed to the new spot.
        body.linearVelocity = Vector3.zero;
        body.angularVelocity = Vector3.zero;
        // The rigidbody and the transform are both set, and SyncTransforms makes physics queries
        // this frame see the new pose.
        body.position = at;
        body.rotation = rotation;
        vehicle.transform.SetPositionAndRotation(at, rotation);
        Physics.SyncTransforms();
        vehicle.OnWarpIn();
        Arrived();
    }

    void Arrived()
    {
        // Blocks portals and the fell-off test for 1.5 s. Forgetting lastPos stops the jump itself
        // from counting as a crossing.
        teleportCooldownUntil = Time.time + 1.5f;
        hasLastPos = false;
        // A failure in the reveal effect is ignored, so it can't stop the move.
        try { Menu.PlayRevealEffect(); } catch (Exception) { }
    }

    // ------------------------------------------------------------------
    // The player's car
    // ------------------------------------------------------------------

    // Brings the player's own car over to the grid slot, or onto the track
    // when there's no slot.
    void BringCar(Player player, int slot)
    {
        // With a slot, the car goes to that grid slot, 1.2 m along the up of the slot's sample.
        // With -1, it goes to the same road spot ToTrack uses.
        Vector3 at; Quaternion rotation; int i;

        if (slot >= 0)
        {
            at = builder.GridSlot(slot, out rotation, out i) + track.Up[i] * 1.2f;
        }
        else
        {
            int s = track.Wrap(-70);
            at = track.At(s, UnityEngine.Random.Range(-7f, 7f), 1.2f);
            rotation = track.Facing(s);
        }

        var mine = Player.PersonalVehicle;
        // The player's own car is reused only if this client owns it and its driver's seat is
        // empty. The player is then seated in it.
        if (mine != null && mine.IsOwner && mine.DefaultSeat.sittingPlayer == null)
        {
            MoveVehicle(mine, at, rotation);
            mine.DefaultSeat.Interact(player);
            Plugin.Log.LogInfo("Hub Raceway: your car brought to the grid");
            return;
        }

        // No car of your own here: spawn the one you've picked, or the default.
        Vehicle? kind = null;
        // Falls back to the default vehicle when the picked gear is missing or isn't a vehicle.
        var gear = PlayerData.GetGearData(PlayerData.Instance.personalVehicleID);
        if (gear != null) kind = gear.Gear as Vehicle;
        if (kind == null) kind = Global.Instance.DefaultVehicle;

        var prefab = kind.GetComponent<NetworkObject>().PrefabIdHash;
        // The server spawns the car. Arrived is called now, before the car exists on this client.
        GameManager.Instance.SpawnPersonalVehicle_ServerRpc(prefab, player.OwnerClientId, at, rotation);
        Arrived();
        Plugin.Log.LogInfo($"Hub Raceway: a new car on the grid ({kind.name})");
    }

    // ------------------------------------------------------------------
    // Races
    // ------------------------------------------------------------------

    void JoinRace()
    {
        // Net.Ready must hold before the player can join.
        if (!Net.Ready) { Flash("RACES NEED AN ONLINE GAME"); return; }

        // Only during sign-ups and before them.
        if (Race.Phase is Phase.Idle or Phase.SignUp)
        {
            if (Race.IAmIn) { Flash("YOU'RE ALREADY SIGNED UP"); return; }
            // Read before Join, because joining from Idle changes the phase.
            bool opens = Race.Phase == Phase.Idle;
            Race.Join();
            Flash(opens ? "RACE SIGN-UPS OPEN!" : "SIGNED UP!");
            Sound.Play("UI_Directive_Active");
        }
        else Flash("A RACE IS ON: WAIT FOR THE NEXT ONE");
    }

    void RaceTick(Player player, Vehicle? mine)
    {
        // Me is null when this client isn't an entrant.
        var me = Race.Me;
        var phase = Race.Phase;

        // With no race to run here, the car is let go and the per-race flags are cleared, ready
        // for the next countdown.
        if (me == null || phase is Phase.Idle or Phase.SignUp)
        {
            if (car.Frozen) car.Frozen = false;
            placedOnGrid = raceStarted = raceFinished = false;
            return;
        }

        if (phase == Phase.Countdown && !Race.Live)
        {
            // The grid slot knows its own sample.
            var spot = builder.GridSlot(me.Slot, out var rotation, out int at) + track.Up[at] * 1.2f;

            // The car is moved to the grid once, and then held there every frame by Freeze.
            if (mine != null)
            {
                if (!placedOnGrid)
                {
                    MoveVehicle(mine, spot, rotation);
                    placedOnGrid = true;
                }

                car.Freeze(spot, rotation);
            }
            else if (Time.time >= placeOnGridAt && player.IsAlive)
            {
                // Without a car, a spawn is tried at most every 3 s while the countdown lasts.
                placeOnGridAt = Time.time + 3f;     // try again later if it didn't work
                Guard(() => BringCar(player, me.Slot));
                placedOnGrid = true;
            }

            raceStarted = raceFinished = false;
            return;
        }

        if (!Race.Live)
        {
            if (car.Frozen) car.Frozen = false;     // cancelled after the countdown: let go
            return;
        }

        // On the first live frame the car is let go and lap counting starts from zero.
        if (!raceStarted)
        {
            raceStarted = true;
            car.Frozen = false;
            raceLaps.Reset();
            lapsDone = 0;
            Sound.Play("UI_Directive_Complete");
        }

        // A finished driver keeps the last progress sent with the finish flag.
        if (raceFinished) return;

        // A lap counts only when the line is crossed on the road with all thirds done. Driving
        // back and forth over the line adds nothing. Example: with 3 laps, the second lap shows
        // "FINAL LAP!" and the third crossing finishes the race.
        if (onRoad && raceLaps.Step(track, sample) == LapCounter.Event.Crossed && raceLaps.ThirdsDone)
        {
            lapsDone++;
            raceLaps.ResetThirds();

            if (lapsDone >= Race.Laps)
            {
                raceFinished = true;
                finishTime = Time.time - Race.GoTime;
                // A finished driver's progress is whole laps in samples, with the finish time
                // attached.
                Race.SendProgress((short)lapsDone, lapsDone * track.Count, true, finishTime);
                Flash($"FINISHED  {Clock(finishTime)}");
                Sound.Play("UI_Directive_Complete");
                Plugin.Log.LogInfo($"Hub Raceway: finished the race in {Clock(finishTime)}");
                return;
            }
            else
            {
                Flash(lapsDone == Race.Laps - 1 ? "FINAL LAP!" : $"LAP {lapsDone + 1}/{Race.Laps}");
                Sound.Play("UI_Directive_Active");
            }
        }

        if (Time.time >= nextProgress)
        {
            // Progress is sent at most every 0.2 s.
            nextProgress = Time.time + 0.2f;
            // Progress is laps in samples plus the sample on this lap. Near
            // the end of the loop before the first third is done, it still
            // counts as the end of the previous lap.
            int s = raceLaps.Index < 0 ? track.Count - 1 : raceLaps.Index;
            // Example: with 1000 samples, one lap done and index 950 before the first third, s
            // becomes -50. The progress sent is 1000 - 50 = 950, just short of the completed lap.
            if (!raceLaps.FirstThird && s > track.Count * 0.8f) s -= track.Count;

            Race.SendProgress((short)lapsDone, lapsDone * track.Count + s, false, 0f);
        }
    }

    // A practice lap is timed from one crossing of the line to the next;
    // leave the track and the clock stops.
    void Practice()
    {
        // Going far from the track drops any lap in progress. Leaving the road only pauses the
        // counting.
        if (!NearTrack) { practice.Reset(); practising = false; return; }
        if (!onRoad) return;

        var ev = practice.Step(track, sample);

        // Crossing the line backwards stops the lap.
        if (ev == LapCounter.Event.Back) { practising = false; return; }
        if (ev != LapCounter.Event.Crossed) return;

        double now = Time.timeAsDouble;

        // The first crossing starts timing lap 1. Later crossings with all thirds done close a
        // lap. A crossing without them restarts at lap 1.
        if (practising && practice.ThirdsDone)
        {
            lastLap = (float)(now - lapStart);
            if (bestLap < 0 || lastLap < bestLap)
            {
                bestLap = lastLap;
                // The file is written on every new best, and only then.
                SaveBest(bestLap);
                Flash($"NEW BEST  {Clock(bestLap)}");
            }
            else Flash($"LAP  {Clock(lastLap)}");

            Plugin.Log.LogInfo($"Hub Raceway: practice lap in {Clock(lastLap)}");
            lap++;
        }
        else lap = 1;

        // Every crossing that gets this far starts the next lap from now.
        practising = true;
        lapStart = now;
        practice.ResetThirds();
    }

    void FellOff(Player player, Vehicle? mine, Vector3 pos)
    {
        // A vehicle in the way means the player isn't the one driving.
        if (mine == null && player.CurrentVehicle != null) return;
        // Nothing is tested far from the track, or just after a teleport.
        if (!NearTrack || Time.time < teleportCooldownUntil) return;
        if (Time.time - lastOnRoad > 6f) return;    // not on the road lately

        var local = track.Local(sample, pos);

        // In the tunnel, the player is off when outside a box around the road. Elsewhere, only
        // falling well below the road counts: 30 m below the sample, or 25 m down in its frame.
        bool off = track.InTunnel(sample)
            ? local.y < -6f || local.y > 24f || Mathf.Abs(local.x) > 21f
            : pos.y < track.Pos[sample].y - 30f || local.y < -25f;

        if (!off) return;

        // The counter of whichever clock is running gives the last good spot.
        var active = Race.IAmIn && Race.Live ? raceLaps : practice;
        // The player returns four samples behind the last good sample. With none, they go to
        // Wrap(-70).
        int s = active.LastGood >= 0 ? track.Wrap(active.LastGood - 4) : track.Wrap(-70);
        // The player is never put back inside the tunnel. Such a spot moves to six samples before
        // the tunnel's start.
        if (builder.InTunnel(s)) s = track.Wrap(builder.TunnelFrom - 6);

        if (mine != null) MoveVehicle(mine, track.At(s, 0f, 1.2f), track.Facing(s));
        else MovePlayer(player, track.At(s, 0f, 0.5f), track.Fwd[s]);

        // The counter continues from the new spot, so the return doesn't upset lap counting.
        active.Index = s;
        Flash("BACK ON TRACK");
        Plugin.Log.LogInfo("Hub Raceway: fell off, back on the road");
    }

    // ------------------------------------------------------------------
    // Lights and lamps
    // ------------------------------------------------------------------

    void Animate()
    {
        float t = Time.time;

        // The three chaser lights pulse in turn.
        var colors = new[] { Builder.Cyan, Builder.Magenta, Builder.Orange };

        for (int i = 0; i < 3; i++)
        {
            // The lights are offset by 2.094 rad, a third of a turn. Cubing the clipped sine gives
            // short peaks, so brightness runs from 0.25 to 2.45.
            float flicker = 0.25f + 2.2f * Mathf.Pow(Mathf.Max(0f, Mathf.Sin(t * 7f - i * 2.094f)), 3f);
            Builder.SetEmission(builder.Chase[i], colors[i] * flicker);
        }

        // The four start lights: red, orange and yellow over the countdown,
        // then all green at the go.
        var lamps = new[] { Color.black, Color.black, Color.black, Color.black };
        // Seconds left in the countdown.
        float countdown = Race.PhaseEnds - t;

        if (Race.Phase == Phase.Countdown && !Race.Live)
        {
            // Lights come on at 3, 2 and 1 s left, and the fourth stays dark until the go.
            if (countdown <= 3f) lamps[0] = new Color(1f, 0.05f, 0.05f) * 3f;
            if (countdown <= 2f) lamps[1] = new Color(1f, 0.45f, 0f) * 3f;
            if (countdown <= 1f) lamps[2] = new Color(1f, 0.9f, 0f) * 3f;

            // One beep per light, and only for someone near the track or in
            // the race.
            int beep = countdown <= 1f ? 3 : countdown <= 2f ? 2 : countdown <= 3f ? 1 : 0;

            // A beep plays only when the lit count changes.
            if (beep > 0 && beep != lastLightBeep && (NearTrack || Race.IAmIn))
                Sound.Play("Play_Satellite_Alignment_Beep");

            // The count is kept even when no beep played, so walking up mid-countdown doesn't
            // replay an earlier light's beep.
            lastLightBeep = beep;
        }
        else
        {
            // All four lights show green for 4 s after the go.
            if (Race.Live && t - Race.GoTime < 4f)
                for (int i = 0; i < 4; i++)
                    lamps[i] = new Color(0.1f, 1f, 0.2f) * 3f;

            lastLightBeep = -1;
        }

        // Every frame, all four lights get a colour, black included, so lights from the last race
        // go dark.
        for (int i = 0; i < 4; i++)
            Builder.SetEmission(builder.StartLights[i], lamps[i]);

        // Portal views render often only when someone is near.
        var me = Player.LocalPlayer.transform.position;

        // Near means within 90 m of that portal.
        AnimatePortal(hubParts, t, (me - hubPortal).sqrMagnitude < 90f * 90f, trackView);
        AnimatePortal(paddockParts, t, (me - paddockPortal).sqrMagnitude < 90f * 90f, hubView);

        var status = PortalStatus();

        // The text is written only when it changes, and both faces get it together.
        if (hubParts.Status != null && hubParts.Status.text != status)
        {
            hubParts.Status.text = status;
            hubParts.StatusBack.text = status;
        }

        // The holograms turn on their own axis to face you.
        foreach (var holo in new[] { carPadParts, racePadParts })
        {
            // The edge glow pulses between 0.8 and 1.6 times the pad colour.
            Builder.SetEmission(holo.Edge, holo.Color * (0.8f + 0.8f * (0.5f + 0.5f * Mathf.Sin(t * 3f))));

            // Falls back to the player's position when there is no main camera.
            var toward = holo.Holo.position - (Camera.main != null ? Camera.main.transform.position : me);
            toward.y = 0f;
            // Turning is skipped when the viewer is almost straight overhead, where the direction
            // has no clear heading.
            if (toward.sqrMagnitude > 0.01f) holo.Holo.rotation = Quaternion.LookRotation(-toward);

            // A slow breathing scale of ±4%.
            holo.Holo.localScale = Vector3.one * (1f + 0.04f * Mathf.Sin(t * 2f));
        }
    }

    static void AnimatePortal(Builder.PortalParts p, float t, bool near, Camera view)
    {
        // The two rings turn opposite ways, at 35°/s and 55°/s.
        p.RingA.localRotation = Quaternion.Euler(0, 0, t * 35f);
        p.RingB.localRotation = Quaternion.Euler(0, 0, -t * 55f);
        Builder.SetEmission(p.Surface, Color.white * (0.85f + 0.15f * Mathf.Sin(t * 3f)));

        // A camera that is missing or destroyed is skipped.
        if (view != null)
            // Every other frame when near, every 180 frames otherwise.
            if (near ? Time.frameCount % 2 == 0 : Time.frameCount % 180 == 0)
                Probe.RenderWithout(view, HudPasses);
    }

    // Passes left out of the portal views.
    static readonly string[] HudPasses = { "BlitRenderTexture" };

    /// <summary>
    /// The sign-ups line shows the seconds left, rounded up.
    /// </summary>
    string PortalStatus() => Race.Phase switch
    {
        Phase.SignUp => $"RACE SIGN-UPS OPEN: {Mathf.CeilToInt(Race.PhaseEnds - Time.time)}s",
        Phase.Countdown => "RACE STARTING!",
        Phase.Racing => "RACE IN PROGRESS",
        Phase.Results => "RACE RESULTS ON THE PADDOCK",
        _ => "STEP THROUGH TO RACE",
    };

    // ------------------------------------------------------------------
    // The control screen
    // ------------------------------------------------------------------

    void UpdateBoard()
    {
        // Limits the board to four rebuilds a second.
        if (Time.time < nextBoard) return;
        nextBoard = Time.time + 0.25f;

        var sb = new StringBuilder();
        sb.Append("<size=150%><color=#FF7A3D>RACE CONTROL</color></size>\n");

        // Sign-ups and countdown list entrants by grid slot. The default branch covers the race
        // itself and its results.
        switch (Race.Phase)
        {
            case Phase.Idle:
                sb.Append("Step on the <color=#35D8FF>RACE!</color> pad to open sign-ups\n");
                sb.Append($"for everyone. {Plugin.Laps} laps.\n\n");
                sb.Append("Item boxes give power-ups: fire them with <color=#35D8FF>Q</color>.\n\n");
                sb.Append($"Your best lap: {(bestLap > 0 ? Clock(bestLap) : "none yet")}");
                break;

            case Phase.SignUp:
                sb.Append($"SIGN-UPS CLOSE IN <color=#35D8FF>{Mathf.CeilToInt(Race.PhaseEnds - Time.time)}</color>\n\n");
                foreach (var e in Race.Entrants)
                    sb.Append($"Grid {e.Slot + 1}:  {e.Name}\n");
                break;

            case Phase.Countdown:
                sb.Append("<size=130%>GET READY!</size>\n\n");
                foreach (var e in Race.Entrants)
                    sb.Append($"Grid {e.Slot + 1}:  {e.Name}\n");
                break;

            default:
                sb.Append(Race.Phase == Phase.Results ? "<size=130%>RESULTS</size>\n\n" : "<size=130%>RACE ON</size>\n\n");
                sb.Append(StandingsText(times: true));
                break;
        }

        string text = sb.ToString();

        // The text is written only when it changes, and both faces get it together.
        if (board.text != text)
        {
            board.text = text;
            boardBack.text = text;
        }
    }

    string StandingsText(bool times)
    {
        var sb = new StringBuilder();
        // Rows are printed in the order Race.Standings returns them, and a row's position gives
        // its place.
        var list = Race.Standings();
        // This client's own row is drawn in gold.
        ulong me = Net.Me;

        for (int i = 0; i < list.Count; i++)
        {
            var e = list[i];
            // Names are cut to 14 characters to fit the board.
            string name = e.Name.Length > 14 ? e.Name.Substring(0, 14) : e.Name;

            if (e.Id == me) sb.Append("<color=#FFD24A>");
            sb.Append($"{Ordinal(i + 1)}  {name}");

            // Finished entrants get their time when times is true, and FIN otherwise.
            if (e.Finished && times) sb.Append($"  {Clock(e.FinishTime)}");
            else if (e.Finished) sb.Append("  <color=#9AFF9A>FIN</color>");
            else sb.Append($"  <size=80%>LAP {Mathf.Clamp(e.Laps + 1, 1, Race.Laps)}</size>");

            if (e.Id == me) sb.Append("</color>");
            sb.Append('\n');
        }

        return sb.ToString();
    }

    void UpdateHud(Vehicle? mine)
    {
        float t = Time.time;
        // Every HUD part starts empty, and the branches below fill only those that apply.
        string race = "", standings = "", lights = "", callout = "", note = "", held = "", flashText = "";

        var me = Race.Me;

        if (me != null && Race.Live)
        {
            int place = Race.PlaceOf(Net.Me);
            string time = raceFinished ? Clock(finishTime) : Clock(t - Race.GoTime);
            // Place over field size, the current lap and the race clock. After finishing, the
            // clock stops at the finish time.
            race = $"<size=170%><color=#FFD24A>{Ordinal(place)}</color></size><size=90%> / {Race.Entrants.Count}</size>      "
                 + $"LAP {Mathf.Min(lapsDone + 1, Race.Laps)}/{Race.Laps}      {time}";

            standings = StandingsText(false);

            // finishTime is measured from GoTime, so this is the time since finishing. The place
            // callout stays up for 5 s.
            if (raceFinished)
                callout = t - Race.GoTime - finishTime < 5f ? $"<color=#FFD24A>{Ordinal(place)}!</color>" : "";
            else if (t - Race.GoTime < 1.2f) callout = "<color=#3CFF5A>GO!</color>";
        }
        else if (me != null && Race.Phase == Phase.Countdown)
        {
            race = $"GRID SLOT {me.Slot + 1}      {Race.Laps} LAPS";
            standings = StandingsText(false);
            // "GET READY" clears for the last 3 s, when the lights take over.
            callout = Race.PhaseEnds - t > 3f ? "GET READY" : "";
        }
        else if (NearTrack && practising)
        {
            // The running lap time is read from the double clock, the same as lapStart.
            race = $"<size=130%>PRACTICE  LAP {lap}   {Clock((float)(Time.timeAsDouble - lapStart))}</size>\n"
                 + $"BEST {(bestLap > 0 ? Clock(bestLap) : "--:--.--")}"
                 + (lastLap > 0 ? $"     LAST {Clock(lastLap)}" : "");
        }
        else if (NearTrack && onRoad)
            race = $"<size=110%>Cross the line to start a practice lap</size>\nBEST {(bestLap > 0 ? Clock(bestLap) : "--:--.--")}";

        if (NearTrack || me != null)
        {
            if (Race.Phase == Phase.Countdown && !Race.Live)
            {
                float c = Race.PhaseEnds - t;
                // The HUD lights follow the same 3, 2 and 1 s thresholds as the track lamps, with
                // the fourth kept dark.
                lights = Light(c <= 3 ? "#FF2020" : "#3A3A3A") + Light(c <= 2 ? "#FF7A00" : "#3A3A3A")
                       + Light(c <= 1 ? "#FFE600" : "#3A3A3A") + Light("#3A3A3A");
            }
            else if (Race.Live && t - Race.GoTime < 1.5f)
                lights = Light("#3CFF5A") + Light("#3CFF5A") + Light("#3CFF5A") + Light("#3CFF5A");
        }

        // During sign-ups everyone gets a note: entrants see their slot, others see how to join.
        if (Race.Phase == Phase.SignUp)
        {
            int c = Mathf.CeilToInt(Race.PhaseEnds - t);
            note = me != null
                ? $"<color=#3CFF5A>YOU'RE IN THE RACE!</color>  Grid slot {me.Slot + 1}.  Starts in {c}s"
                : $"<color=#35D8FF>RACE SIGN-UPS OPEN: {c}s</color>\n<size=80%>Go through the HUB RACEWAY portal and step on the RACE! pad on the paddock</size>";
        }
        else if (Race.Phase == Phase.Results && (NearTrack || me != null))
            note = $"<size=130%><color=#FFD24A>RACE RESULTS</color></size>\n{StandingsText(true)}";

        // Held items show only while the player drives their own car.
        if (mine != null)
        {
            if (items.RollingUntil > 0f) held = $"<color=#FF7A3D>{items.RollingName()}</color>";
            else if (items.Held != Item.None) held = $"<size=70%><color=#35D8FF>[Q]</color></size>  {Items.Name(items.Held)}{(items.Charges > 1 ? "  x" + items.Charges : "")}";
        }

        // Shown until flashUntil.
        if (flash != null && t < flashUntil) flashText = $"<color=#FF7A3D>{flash}</color>";

        // Show is called every frame with all seven parts, empty ones included.
        hud.Show(race, standings, lights, callout, note, held, flashText);
    }

    static string Light(string color) => $"<color={color}>●</color> ";

    /// <summary>
    /// A new flash replaces the current one and restarts the 2.5 s.
    /// </summary>
    public void Flash(string text) { flash = text; flashUntil = Time.time + 2.5f; }

    static string Ordinal(int n)
    {
        // Zero or a negative place shows as "-".
        if (n <= 0) return "-";
        // 11 to 13 of each hundred take "th". Examples: 112 gives 112th, 22 gives 22nd and 3 gives
        // 3rd.
        int x = n % 100;
        string sfx = x is >= 11 and <= 13 ? "th"
                   : n % 10 == 1 ? "st" : n % 10 == 2 ? "nd" : n % 10 == 3 ? "rd" : "th";
        return n + sfx;
    }

    static string Clock(float seconds)
    {
        // Negative times show as zero.
        if (seconds < 0) seconds = 0;
        int m = (int)(seconds / 60f);
        // Example: 75.5 s gives 1 minute and "15.50", so "1:15.50". The invariant culture keeps
        // the dot as the decimal mark.
        return $"{m}:{(seconds - m * 60f).ToString("00.00", CultureInfo.InvariantCulture)}";
    }

    // ------------------------------------------------------------------
    // Best practice lap
    // ------------------------------------------------------------------

    static string BestFile => Path.Combine(Paths.ConfigPath, "galrezo.mycopunk.hubraceway.times.txt");

    static float LoadBest()
    {
        try
        {
            // With no file there is no best lap, the same as -1.
            if (!File.Exists(BestFile)) return -1f;

            // Returns the first line that has exactly two space-separated parts, the expected key
            // and a number. Any other line is skipped.
            foreach (var line in File.ReadAllLines(BestFile))
            {
                var parts = line.Split(' ');
                if (parts.Length == 2 && parts[0] == "hub5" && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float t))
                    return t;
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Hub Raceway: couldn't read your best lap: {e.Message}"); }

        // An unreadable file or a missing key both give -1.
        return -1f;
    }

    static void SaveBest(float seconds)
    {
        // The whole file is replaced with one line, the time written to three decimals.
        try { File.WriteAllText(BestFile, "hub5 " + seconds.ToString("0.000", CultureInfo.InvariantCulture) + "\n"); }
        catch (Exception e) { Plugin.Log.LogWarning($"Hub Raceway: couldn't save your best lap: {e.Message}"); }
    }

    /// <summary>Moves the hub portal to a new spot and facing.</summary>
    public void MoveHubPortal(Vector3 floor, float yaw)
    {
        // Only ClearOfWall is applied here. The point is not dropped onto the floor, and the ring
        // keeps the scale Build gave it.
        hubPortalFacing = Quaternion.Euler(0f, yaw, 0f);
        hubPortal = ClearOfWall(floor, hubPortalFacing);

        // The portal is moved only if Build got as far as making it.
        if (hubParts != null)
        {
            hubParts.Root.SetPositionAndRotation(hubPortal, hubPortalFacing);
        }
        // The paddock portal's view follows, just behind the hub portal as Build places it.
        if (hubView)
            hubView.transform.SetPositionAndRotation(hubPortal + Vector3.up * 3.5f + hubPortalFacing * Vector3.back * 1.5f,
                hubPortalFacing * Quaternion.Euler(8f, 180f, 0f));

        // Hold off teleporting for a moment after the move.
        teleportCooldownUntil = Time.time + 2f;
    }

    /// <summary>Brings the player's own car onto the track.</summary>
    public void BringCarForTest(Player player)
        => Guard(() => BringCar(player, -1));
}
