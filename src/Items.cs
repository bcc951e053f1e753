/*
 * Places item boxes, floor boost pads and ceiling pads along the track, then each frame animates
 * them and checks the local vehicle against boxes, pads and oil slicks. It rolls a random item
 * weighted by race place and fires it when Throw is pressed. Every use goes through Send: online
 * it goes to the host, OnHostMessage rebroadcasts it with the sender id added, and OnMessage
 * passes it to Apply; offline Send calls Apply directly. Apply draws the effect on each client,
 * and only the affected player's client applies a spin or slow. Build must run before Tick, which
 * walks the lists Build fills, while hazards, slicksHit and shots persist across frames until
 * Clear.
 */
using System.Collections.Generic;
using Pigeon.Movement;
using TMPro;
using Unity.Netcode;
using UnityEngine;

namespace HubRaceway;

/// <summary>
/// Boost pads, item boxes, rolling and using items. Every use is relayed through the host
/// and then shown by everyone.
/// </summary>
internal sealed class Items
{
    /// <summary>
    /// One pickup box; Tick bobs it around Base and hides it until HiddenUntil.
    /// </summary>
    private sealed class Box
    {
        public Transform T;
        public Vector3 Base;
        /// <summary>
        /// HiddenUntil starts at 0, so every box is visible from the first frame.
        /// </summary>
        public float HiddenUntil;
    }

    /// <summary>
    /// A zap in flight, animated on every client; Target is ulong.MaxValue when it has no one to
    /// chase, and Until is its expiry time.
    /// </summary>
    private sealed class Shot
    {
        public GameObject Go;
        public ulong Target;
        public float Until;
    }

    /// <summary>
    /// MsgItem is the first byte of every item message; both handlers return false for any other
    /// type. The Fx values are the kind byte written after it.
    /// </summary>
    private const byte MsgItem = 20;
    private const byte FxOil = 1, FxOilGone = 2, FxZap = 3, FxShock = 4, FxShield = 5, FxTurbo = 6, FxHit = 7;
    private const float BoxRespawn = 4f;
    private const float RollTime = 1.1f;
    private const float ZapSpeed = 85f;
    /// <summary>
    /// Each fraction of the track's length gets a row of four boxes; pad spots that fall inside the
    /// tunnel are dropped in Build.
    /// </summary>
    private static readonly float[] BoxRows = { 0.11f, 0.25f, 0.735f };
    private static readonly float[] PadSpots = { 0.17f, 0.45f, 0.80f };

    private readonly Raceway raceway;
    private readonly Track track;
    private readonly Builder builder;
    private readonly Car car;
    private readonly Fx fx;

    private readonly List<Box> boxes = new();
    private readonly List<int> pads = new();          // track indices that boost forward
    private readonly List<int> ceilingPads = new();   // track indices with a pad on the ceiling
    /// <summary>
    /// Slick id to its object; an entry can outlive its object, which is destroyed after 60 s,
    /// until FxOilGone or Clear removes it.
    /// </summary>
    private readonly Dictionary<int, GameObject> hazards = new();
    /// <summary>
    /// Slicks this car has already hit, so it is spun and sends FxOilGone once while the echo is
    /// on its way.
    /// </summary>
    private readonly HashSet<int> slicksHit = new();
    private readonly List<Shot> shots = new();
    /// <summary>
    /// Shared by floor and ceiling pads, so after any pad fires no pad fires again for 1.2 s.
    /// </summary>
    private float padCooldown;

    /// <summary>
    /// Held and Charges are the ready item and its remaining uses; while RollingUntil is above
    /// zero, the result waits hidden in rolled.
    /// </summary>
    public Item Held { get; private set; }
    public int Charges { get; private set; }
    public float RollingUntil { get; private set; }
    private Item rolled;

    public Items(Raceway raceway, Track track, Builder builder, Car car, Fx fx)
    {
        this.raceway = raceway; this.track = track; this.builder = builder; this.car = car; this.fx = fx;
    }

    /// <summary>
    /// Item.None and any unlisted value give an empty string.
    /// </summary>
    public static string Name(Item i) => i switch
    {
        Item.Turbo => "TURBO", Item.TripleTurbo => "TRIPLE TURBO", Item.Oil => "OIL SLICK",
        Item.Zap => "HOMING ZAP", Item.Shock => "SHOCKWAVE", Item.Shield => "STAR SHIELD",
        _ => "",
    };

    // BUILD

    public void Build()
    {
        foreach (float f in BoxRows)
        {
            int idx = track.AtFraction(f);
            // Lanes sit at (lane - 1.5) * 6 across, i.e. -9, -3, 3 and 9, at height 1.8.
            for (int lane = 0; lane < 4; lane++)
            {
                Vector3 p = track.At(idx, (lane - 1.5f) * 6f, 1.8f);
                GameObject box = builder.Copy(PrimitiveType.Cube, "ItemBox");
                box.transform.position = p;
                box.transform.localScale = Vector3.one * 2.2f;
                box.GetComponent<MeshRenderer>().sharedMaterial = builder.ItemBox;
                // Four "?" labels, one per side at 90° steps, 1.12 out from the centre, just past
                // the cube's half size of 1.1; worldPositionStays keeps them in place as they
                // become children.
                for (int k = 0; k < 4; k++)
                {
                    var rot = Quaternion.Euler(0f, k * 90f, 0f);
                    var q = builder.Text("?", p + rot * Vector3.forward * 1.12f, rot, 1.6f);
                    q.transform.SetParent(box.transform, true);
                    q.GetComponent<TextMeshPro>().fontStyle = FontStyles.Bold;
                }
                // Base is kept so the bob in Tick is computed from a fixed point each frame
                // instead of drifting.
                boxes.Add(new Box { T = box.transform, Base = p });
            }
        }
        foreach (float f in PadSpots)
        {
            int idx = track.AtFraction(f);
            if (builder.InTunnel(idx)) continue;     // that stretch of track is ceiling now
            pads.Add(idx);
            // The floor pad is batched into a 10 by 12 quad lifted 0.04 above the road.
            builder.Batch(builder.BoostPad).Quad(track.At(idx, 0f, 0.04f), track.Right[idx], track.Fwd[idx], 10f, 12f, false);
        }
        // A negative TunnelFrom means no tunnel. Otherwise pads go 36% and 66% of the way through,
        // e.g. TunnelFrom 100, TunnelTo 200 gives indices 136 and 166.
        if (track.TunnelFrom >= 0)
        {
            foreach (float f in new[] { 0.36f, 0.66f })
            {
                int idx = track.TunnelFrom + Mathf.RoundToInt((track.TunnelTo - track.TunnelFrom) * f);
                ceilingPads.Add(idx);
                // upside down on the ceiling, pads staring back down — that's the only hint
                builder.Batch(builder.BoostPad).Quad(track.At(idx, 0f, Track.TubeHeight - 0.04f), -track.Right[idx], track.Fwd[idx], 10f, 16f, false);
            }
        }
        // Quads are only queued above; this builds them.
        builder.FlushBatches();
    }

    // TICK (locally, for everyone)

    public void Tick(Vehicle mine, bool onRoad)
    {
        float t = Time.time;

        // Rainbow boxes and arrows flowing forward.
        Color rainbow = Color.HSVToRGB(Mathf.Repeat(t * 0.25f, 1f), 0.75f, 1f);
        // The materials are shared, so one change recolours every box and pad; hue cycles every 4
        // s and the arrows scroll 1.5 units a second.
        Builder.SetEmission(builder.ItemBox, rainbow * 1.2f);
        builder.ItemBox.SetColor("_BaseColor", rainbow);
        builder.BoostPad.SetTextureOffset("_BaseMap", new Vector2(0f, -t * 1.5f));
        builder.BoostPad.SetTextureOffset("_EmissionMap", new Vector2(0f, -t * 1.5f));

        Vector3 mp = mine != null ? mine.Rigidbody.position : Vector3.zero;

        foreach (Box box in boxes)
        {
            // Active state is only toggled when it changes.
            bool shown = t >= box.HiddenUntil;
            if (box.T.gameObject.activeSelf != shown) box.T.gameObject.SetActive(shown);
            if (!shown) continue;
            // A respawned box grows from nothing over a third of a second, e.g. 0.1 s after
            // reappearing k is 0.3 and the scale 0.66.
            float k = Mathf.Clamp01((t - box.HiddenUntil) * 3f);
            box.T.localScale = Vector3.one * 2.2f * k;
            // Phase from Base.x keeps neighbouring boxes from bobbing in step.
            box.T.SetPositionAndRotation(box.Base + Vector3.up * Mathf.Sin(t * 2f + box.Base.x) * 0.3f,
                Quaternion.Euler(20f + 0f, t * 90f, 10f));
            // Pickup radius is 3.6 m, compared squared; the box breaks even when the player cannot
            // take a new item.
            if (mine == null || (box.T.position - mp).sqrMagnitude > 3.6f * 3.6f) continue;
            box.HiddenUntil = t + BoxRespawn;
            fx.Burst(box.T.position, Quaternion.identity, 0.45f);
            fx.Debris(box.T.position, builder.ItemBox, 12, 14f, 0.7f);
            // A roll only starts empty-handed and when no roll is running.
            if (Held == Item.None && RollingUntil <= 0f) StartRoll();
        }

        // Rolling ends: the hidden result becomes Held, with three charges for TripleTurbo and one
        // otherwise.
        if (RollingUntil > 0f && t >= RollingUntil)
        {
            RollingUntil = 0f;
            Held = rolled;
            Charges = rolled == Item.TripleTurbo ? 3 : 1;
            Sound.Play("UI_Directive_Claim");
            raceway.Flash("GOT " + Name(Held) + "!  PRESS Q");
        }

        // With no own vehicle, only shots keep moving; pads, slicks and using items need one.
        if (mine == null) { TickShots(t); return; }

        foreach (int idx in pads)
        {
            // Once cooldown is set by a hit, break stops the scan for this frame.
            if (t < padCooldown) break;
            if (!onRoad) break;
            Vector3 d = track.Local(idx, mp);
            if (Mathf.Abs(d.x) < 5.5f && Mathf.Abs(d.z) < 7f && d.y < 4f)
            {
                Boost(mine, 1.4f);
                padCooldown = t + 1.2f;
            }
        }
        foreach (int idx in ceilingPads)
        {
            if (t < padCooldown) break;
            if (!onRoad) break;
            Vector3 d = track.Local(idx, mp);
            // Ceiling pads only count when the vehicle is more than 13 above in track.Local terms,
            // and give a longer 2.5 s boost.
            if (Mathf.Abs(d.x) < 6f && Mathf.Abs(d.z) < 9f && d.y > 13f)
            {
                Boost(mine, 2.5f);
                raceway.Flash("CEILING BOOST!");
                padCooldown = t + 1.2f;
            }
        }

        // Ids are sent after the loop because offline Send calls Apply at once, which removes from
        // hazards while it is being enumerated.
        var dead = new List<int>();
        foreach (var h in hazards)
        {
            // Slicks whose object was already destroyed are skipped.
            if (!h.Value || slicksHit.Contains(h.Key)) continue;
            if ((h.Value.transform.position - mp).sqrMagnitude > 3.4f * 3.4f) continue;
            dead.Add(h.Key);
            slicksHit.Add(h.Key);
            // A shield still uses the slick up; only the spin is avoided.
            if (car.Shielded) raceway.Flash("BLOCKED!");
            else { Hit(mine, "SPUN OUT!"); Sound.Play("Play_Disc_Impact"); }
        }
        foreach (int id in dead) Send(FxOilGone, id, 0ul, Vector3.zero, Vector3.zero);

        // Held items cannot be fired while a roll is showing.
        if (Held != Item.None && RollingUntil <= 0f
            && PlayerInput.Controls.Player.Throw.WasPressedThisFrame())
            Use(mine);

        TickShots(t);
    }

    /// <summary>
    /// Applies the boost locally, then broadcasts it for visuals only; the duration rides in dir.x.
    /// </summary>
    private void Boost(Vehicle mine, float seconds)
    {
        car.Turbo(seconds);
        Send(FxTurbo, 0, 0ul, mine.Rigidbody.position, new Vector3(seconds, 0f, 0f));
    }

    /// <summary>
    /// Spins this car and tells everyone to draw the hit at its position, using its up vector as
    /// the wave direction.
    /// </summary>
    private void Hit(Vehicle mine, string text)
    {
        car.Spin();
        raceway.Flash(text);
        PlayerLook.Instance?.ShakeRotationMin(3f);
        Send(FxHit, 0, 0ul, mine.Rigidbody.position, mine.transform.up);
    }

    // ROLLING, USING

    private void StartRoll()
    {
        // The result is fixed now and revealed by Tick when RollingUntil passes.
        RollingUntil = Time.time + RollTime;
        // Better odds for worse places.
        float grade = 0.5f;
        Race r = raceway.Race;
        // grade runs 0 for first to 1 for last, e.g. third of four gives 2/3; outside a live race
        // it stays 0.5.
        if (r.IAmIn && r.Live && r.Entrants.Count > 1)
            grade = (r.PlaceOf(Net.Me) - 1f) / (r.Entrants.Count - 1f);
        // Weight i belongs to (Item)i, and None gets 0. For grade 0 the weights are 0, 30, 5, 30,
        // 10, 2, 5 (total 82); for grade 1 they are 0, 30, 30, 10, 25, 12, 17 (total 124).
        float[] w = { 0f, 30f, 5f + 25f * grade, 30f - 20f * grade, 10f + 15f * grade, 2f + 10f * grade, 5f + 12f * grade };
        float total = 0f;
        foreach (float x in w) total += x;
        float roll = Random.value * total;
        rolled = Item.Turbo;
        // Walks the weights, subtracting each one passed, e.g. grade 0 with roll 40: 40 ≥ 30
        // leaves 10, 10 ≥ 5 leaves 5, 5 < 30 picks index 3. Turbo stays if rounding leaves roll
        // past every weight.
        for (int i = 1; i < w.Length; i++) { if (roll < w[i]) { rolled = (Item)i; break; } roll -= w[i]; }
        Sound.Play("UI_Favorite");
    }

    /// <summary>
    /// Cycles values 1 to 6 fourteen times a second for display only; it does not show the rolled
    /// result.
    /// </summary>
    public string RollingName() => Name((Item)(1 + (int)(Time.time * 14f) % 6));

    private void Use(Vehicle mine)
    {
        Item it = Held;
        // The charge is spent before the effect, so the last use already clears Held.
        if (--Charges <= 0) { Held = Item.None; Charges = 0; }
        Vector3 p = mine.Rigidbody.position;
        switch (it)
        {
            case Item.Turbo:
            case Item.TripleTurbo:
                Boost(mine, 1.6f);
                raceway.Flash("TURBO!");
                break;
            case Item.Oil:
                // A few meters behind, and under the floor if that's where you are.
                int near = track.Nearest(p, -1, out _);
                Vector3 behind = p - mine.transform.forward * 6f;
                int idx = track.Nearest(behind, near, out _);
                // Sideways offset is clamped to ±12 so the slick stays within that width.
                float x = Mathf.Clamp(track.Local(idx, behind).x, -12f, 12f);
                // In the tunnel the slick is laid 1.2 below the car along the car's own up,
                // matching the ceiling or wall it drives on.
                Vector3 at = track.InTunnel(idx) ? behind - mine.transform.up * 1.2f : track.At(idx, x, 0.05f);
                Vector3 up = track.InTunnel(idx) ? mine.transform.up : track.Up[idx];
                // A random positive id names the slick on every client; Apply ignores a repeat of
                // the same id.
                Send(FxOil, Random.Range(1, int.MaxValue), 0ul, at, up);
                raceway.Flash("OIL DROPPED");
                break;
            case Item.Zap:
                // ulong.MaxValue means no target, and the shot then flies straight.
                ulong target = TargetAhead(mine);
                Send(FxZap, 0, target, p, mine.transform.forward);
                raceway.Flash(target == ulong.MaxValue ? "ZAP FIRED (NO ONE AHEAD)" : "ZAP FIRED!");
                break;
            case Item.Shock:
                Send(FxShock, 0, 0ul, p, Vector3.zero);
                raceway.Flash("SHOCKWAVE!");
                break;
            case Item.Shield:
                // The 6 s duration also goes in dir.x for the remote visuals.
                car.Shield(6f);
                Send(FxShield, 0, 0ul, p, new Vector3(6f, 0f, 0f));
                raceway.Flash("STAR SHIELD!");
                break;
        }
    }

    /// <summary>Whoever is ahead — honestly ahead, in the race — else the nearest live player.</summary>
    private ulong TargetAhead(Vehicle mine)
    {
        // In a live race, walks standings from the place just ahead of us toward the leader and
        // takes the first unfinished player with a vehicle. Leading, or being missing from the
        // standings (index -1), returns ulong.MaxValue. Otherwise the nearest player in front
        // within 300 m is picked.
        Race r = raceway.Race;
        if (r.IAmIn && r.Live)
        {
            var order = r.Standings();
            int mi = order.FindIndex(e => e.Id == Net.Me);
            for (int i = mi - 1; i >= 0; i--)
                if (!order[i].Finished && VehicleOf(order[i].Id) != null) return order[i].Id;
            return ulong.MaxValue;
        }
        ulong best = ulong.MaxValue;
        float bd = 300f;
        foreach (Player pl in GameManager.players)
        {
            if (pl == null || pl.IsLocalPlayer || pl.CurrentVehicle == null) continue;
            Vector3 d = pl.CurrentVehicle.transform.position - mine.transform.position;
            // A negative dot product means the player is behind.
            if (Vector3.Dot(d, mine.transform.forward) < 0f || d.magnitude >= bd) continue;
            bd = d.magnitude;
            best = pl.OwnerClientId;
        }
        return best;
    }

    private static Vehicle VehicleOf(ulong id)
    {
        // The "no target" marker never resolves to a vehicle.
        if (id == ulong.MaxValue) return null;
        Player pl = GameManager.GetPlayer(id);
        return pl != null ? pl.CurrentVehicle : null;
    }

    private void Send(byte kind, int id, ulong target, Vector3 pos, Vector3 dir)
    {
        // Offline, the effect applies here with this client named as the sender.
        if (!Net.Ready) { Apply(kind, Net.Me, id, target, pos, dir); return; }
        // Field order must match what OnHostMessage reads.
        Net.ToServer((ref FastBufferWriter w) => { w.WriteValueSafe(MsgItem); w.WriteValueSafe(kind); w.WriteValueSafe(id); w.WriteValueSafe(target); w.WriteValueSafe(pos); w.WriteValueSafe(dir); });
    }

    public bool OnHostMessage(ulong sender, byte type, ref FastBufferReader r)
    {
        if (type != MsgItem) return false;
        // The host relays without checking, inserting the sender id after kind; OnMessage reads
        // that order.
        r.ReadValueSafe(out byte kind); r.ReadValueSafe(out int id); r.ReadValueSafe(out ulong target);
        r.ReadValueSafe(out Vector3 pos); r.ReadValueSafe(out Vector3 dir);
        Net.ToAll((ref FastBufferWriter w) => { w.WriteValueSafe(MsgItem); w.WriteValueSafe(kind); w.WriteValueSafe(sender); w.WriteValueSafe(id); w.WriteValueSafe(target); w.WriteValueSafe(pos); w.WriteValueSafe(dir); });
        return true;
    }

    public bool OnMessage(byte type, ref FastBufferReader r)
    {
        if (type != MsgItem) return false;
        r.ReadValueSafe(out byte kind); r.ReadValueSafe(out ulong from); r.ReadValueSafe(out int id);
        r.ReadValueSafe(out ulong target); r.ReadValueSafe(out Vector3 pos); r.ReadValueSafe(out Vector3 dir);
        Apply(kind, from, id, target, pos, dir);
        return true;
    }

    private void Apply(byte kind, ulong from, int id, ulong target, Vector3 pos, Vector3 dir)
    {
        // v is null when the sender has no vehicle; the cases that use it check first.
        Vehicle v = VehicleOf(from);
        switch (kind)
        {
            case FxOil:
                // Repeated ids are ignored so a slick is never built twice.
                if (hazards.ContainsKey(id)) break;
                GameObject oil = builder.Copy(PrimitiveType.Cylinder, "Oil");
                oil.transform.SetPositionAndRotation(pos, Quaternion.FromToRotation(Vector3.up, dir));
                oil.transform.localScale = new Vector3(5f, 0.03f, 5f);
                oil.GetComponent<MeshRenderer>().sharedMaterial = builder.Oil;
                var rim = new GameObject("OilRim");
                rim.transform.SetParent(oil.transform, false);
                rim.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                rim.transform.localScale = new Vector3(0.5f, 0.5f, 3f);
                rim.AddComponent<MeshFilter>().sharedMesh = builder.Torus(1f, 0.05f, 48, 6, 0, 1f);
                rim.AddComponent<MeshRenderer>().sharedMaterial = builder.ItemBox;
                hazards[id] = oil;
                fx.Debris(pos + dir, builder.Oil, 14, 9f, 0.6f);
                fx.Wave(pos + dir * 0.1f, dir, builder.ItemBox, 0.5f, 5f, 0.4f);
                // After 60 s the object goes, but its hazards entry remains until FxOilGone or
                // Clear.
                Object.Destroy(oil, 60f);
                break;

            case FxOilGone:
                // slicksHit is cleared even when the slick is unknown here, ending the wait
                // started in Tick.
                if (hazards.TryGetValue(id, out GameObject gone))
                {
                    if (gone != null) { fx.Debris(gone.transform.position, builder.Oil, 8, 8f, 0.5f); Object.Destroy(gone); }
                    hazards.Remove(id);
                }
                slicksHit.Remove(id);
                break;

            case FxZap:
                GameObject shot = builder.Copy(PrimitiveType.Sphere, "Zap");
                // Spawns 4 m ahead along the fire direction and 1 m up.
                shot.transform.position = pos + dir * 4f + Vector3.up;
                // Faces the fire direction, which a shot with no target keeps flying along.
                shot.transform.rotation = Quaternion.LookRotation(dir);
                shot.transform.localScale = Vector3.one * 2f;
                shot.GetComponent<MeshRenderer>().sharedMaterial = builder.Chase[1];
                var trail = shot.AddComponent<TrailRenderer>();
                trail.time = 0.6f;
                trail.startWidth = 1.8f;
                trail.endWidth = 0f;
                trail.sharedMaterial = builder.Chase[1];
                // Orbiting rings like a photon disc at the cannon.
                var halo = new GameObject("ZapHalo");
                halo.transform.SetParent(shot.transform, false);
                halo.transform.localScale = Vector3.one * 1.1f;
                halo.AddComponent<MeshFilter>().sharedMesh = builder.Torus(1f, 0.08f, 32, 6, 3, 0.6f);
                halo.AddComponent<MeshRenderer>().sharedMaterial = builder.EdgeGlow;
                // Every client moves the shot locally for up to 8 s.
                shots.Add(new Shot { Go = shot, Target = target, Until = Time.time + 8f });
                fx.Burst(shot.transform.position, Quaternion.identity, 0.4f);
                Sound.Play("Play_Photon_Disc_Shoot");
                break;

            case FxShock:
                // Centred on the sender's vehicle when it is found, else on the sent position.
                Vector3 at = v != null ? v.transform.position : pos;
                fx.Wave(at, Vector3.up, builder.EdgeGlow, 2f, 220f, 1.4f);
                fx.Wave(at, Vector3.up, builder.Chase[0], 2f, 140f, 1.0f);
                fx.Burst(at, Quaternion.identity, 1f);
                // Everyone but the sender who is driving near the track gets slowed.
                if (from != Net.Me)
                {
                    Vehicle mine = Car.Mine();
                    if (mine != null && raceway.NearTrack)
                    {
                        // A shield blocks it, and break leaves the switch.
                        if (car.Shielded) { raceway.Flash("SHOCKWAVE BLOCKED!"); break; }
                        car.Slow(3f);
                        fx.Bubble(mine.transform, builder.EdgeGlow, 3f, 3.2f);
                        raceway.Flash("SHOCKED BY " + NameOf(from) + "!");
                        PlayerLook.Instance?.ShakeRotationMin(2.5f);
                        Sound.Play("Play_Lightning_Charge");
                    }
                }
                break;

            case FxShield:
                if (v != null)
                {
                    // Duration comes from dir.x with a floor of 1 s.
                    fx.Bubble(v.transform, builder.ItemBox, Mathf.Max(1f, dir.x), 3.8f);
                    fx.Trails(v.transform, builder.ItemBox, Mathf.Max(1f, dir.x), 1.2f);
                    fx.Burst(v.transform.position, Quaternion.identity, 0.7f);
                }
                break;

            case FxTurbo:
                if (v != null)
                {
                    // Trail length comes from dir.x with a floor of 0.5 s.
                    fx.Trails(v.transform, builder.Glow, Mathf.Max(0.5f, dir.x), 1.1f);
                    fx.Burst(v.transform.position - v.transform.forward * 2f, v.transform.rotation, 0.5f);
                    fx.Wave(v.transform.position - v.transform.forward * 2.5f + v.transform.up,
                        v.transform.forward, builder.Glow, 1f, 9f, 0.45f);
                }
                break;

            case FxHit:
                // Visual only; the spin was already applied by the sender's own client.
                fx.Burst(pos, Quaternion.identity, 0.6f);
                fx.Wave(pos, dir, builder.Chase[1], 1f, 12f, 0.5f);
                fx.Debris(pos, builder.Glow, 10, 10f, 0.5f);
                break;
        }
    }

    /// <summary>
    /// Walks backward so RemoveAt does not skip the next shot.
    /// </summary>
    private void TickShots(float now)
    {
        if (shots.Count == 0) { return; }
        for (int i = shots.Count - 1; i >= 0; i--)
        {
            Shot s = shots[i];
            Vehicle target = VehicleOf(s.Target);
            // Shots whose object is gone or whose time is up are dropped.
            if (s.Go == null || now > s.Until)
            {
                if (s.Go != null) UnityEngine.Object.Destroy(s.Go);
                shots.RemoveAt(i);
                continue;
            }
            Transform halo = s.Go.transform.childCount > 0 ? s.Go.transform.GetChild(0) : null;
            if (halo != null) halo.localRotation = Quaternion.Euler(now * 400f, now * 250f, 0f);
            Vector3 at = s.Go.transform.position;
            // Targeted shots aim 1 above the target; untargeted ones chase a point 10 m along
            // their own heading, so they fly straight.
            Vector3 hitAt = target != null ? target.transform.position + target.transform.up : at + s.Go.transform.forward * 10f;
            Vector3 d = hitAt - at;
            float speed = ZapSpeed * Time.deltaTime;
            // The hit radius is the larger of this frame's step and 2.5, so a long frame cannot
            // step past the target; at 60 fps the step is about 1.42, so 2.5 applies.
            if (target != null && d.magnitude <= Mathf.Max(speed, 2.5f))
            {
                // Only the target's own client applies the hit, and Hit then tells everyone to
                // draw it.
                if (s.Target == Net.Me)
                {
                    Vehicle mine = Car.Mine();
                    if (car.Shielded) raceway.Flash("ZAP BLOCKED!");
                    else if (mine != null) Hit(mine, "ZAPPED!");
                }
                fx.Burst(hitAt, Quaternion.identity, 0.6f);
                fx.Wave(hitAt, Vector3.up, builder.Chase[1], 1f, 14f, 0.5f);
                UnityEngine.Object.Destroy(s.Go);
                shots.RemoveAt(i);
                continue;
            }
            // The guard keeps LookRotation from a near-zero vector.
            if (d.sqrMagnitude > 0.01f) s.Go.transform.rotation = Quaternion.LookRotation(d);
            s.Go.transform.position = at + d.normalized * speed;
        }
    }

    private static string NameOf(ulong id)
    {
        Player pl = GameManager.GetPlayer(id);
        // Unknown ids read as "SOMEONE".
        return pl != null ? pl.Name.ToUpperInvariant() : "SOMEONE";
    }

    /// <summary>
    /// Destroys any live slicks and shots and empties their lists.
    /// </summary>
    public void Clear()
    {
        // Never leave the hazards behind for whoever races next.
        foreach (var h in hazards) if (h.Value != null) UnityEngine.Object.Destroy(h.Value);
        hazards.Clear();
        // Emptying slicksHit lets a later slick with a reused id hit again.
        slicksHit.Clear();
        foreach (Shot s in shots) if (s.Go != null) UnityEngine.Object.Destroy(s.Go);
        // Shots are destroyed before the list is emptied so none are left flying.
        shots.Clear();
    }
}
