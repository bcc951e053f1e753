/*
 * Builds a racing circuit out of generated meshes, textures and materials, all hung under one root
 * transform. MakeMaterials has to run first: it sets the shader that MakeMaterial uses and fills
 * the material fields that every later step draws with. BuildTrack then sweeps cross-sections
 * along the track's samples into MeshData buffers, one per material. FlushBatches turns each
 * non-empty buffer into a single GameObject and empties the buffers. BuildPaddock sets the paddock
 * frame that Station, Arrival, BoardSpot, StationSign, Pad and Board rely on, so those calls
 * belong after BuildTrack. Every material, texture and mesh created here is collected in Owned.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;

namespace HubRaceway;

/// <summary>
/// Constructs the raceway: an extruded racing surface, walls, glow strips, a start gantry and a
/// paddock.
/// </summary>
sealed class Builder
{
    /// <summary>
    /// Height of the trackside walls above the road surface; the invisible fence starts at this
    /// height.
    /// </summary>
    public const float WallHeight = 1.6f;
    public const float WallThickness = 0.8f;
    /// <summary>
    /// How far the road slab reaches below the surface; the paddock floor box uses the same
    /// thickness.
    /// </summary>
    public const float SlabDepth = 1.5f;

    /// <summary>
    /// Parent of every GameObject this builder makes, including the hidden primitive templates.
    /// </summary>
    readonly Transform root;
    readonly Track track;
    /// <summary>
    /// Stays null until MakeMaterials runs, so any MakeMaterial call made before then gets no
    /// shader.
    /// </summary>
    Shader shader;

    /// <summary>
    /// Filled by MakeMaterials; WallFace, Concrete and Dark may then be replaced by materials
    /// borrowed from the scene.
    /// </summary>
    public Material Road, Concrete, WallFace, Dark, Metal, Glow, EdgeGlow, Lamp, Checker, Paint, Chevron, BoostPad, ItemBox, Oil;
    /// <summary>
    /// Three chase colours, cycled by the tunnel lights; Chase[1] also tints a portal's inner ring.
    /// </summary>
    public readonly Material[] Chase = new Material[3];
    /// <summary>
    /// Each start light has its own material instance, so changing one bulb's emission leaves the
    /// other three as they are.
    /// </summary>
    public readonly Material[] StartLights = new Material[4];
    public Material Pipe, Rust, Tiles, HubGlow;
    /// <summary>
    /// Sample range of the paddock stretch, where the left wall is left out. The constructor sets
    /// it.
    /// </summary>
    public int PaddockFrom, PaddockTo;
    /// <summary>
    /// Metres per repeat of the road texture, set in BuildTrack. BuildTunnel reads it for the tube
    /// floor, so it has to be set first.
    /// </summary>
    float roadTile;
    /// <summary>
    /// Horizontal frame of the paddock, set by BuildPaddock; Station and the other paddock
    /// positions are measured from it.
    /// </summary>
    public Vector3 PaddockCenter, PaddockAcross, PaddockForward;
    /// <summary>
    /// DaisHeight matches the dais built in BuildPaddock: a cylinder scaled 0.2 is 0.4 m tall, and
    /// it is centred 0.2 m up.
    /// </summary>
    public const float DaisHeight = 0.4f, FenceHeight = 6f, PaddockDepth = 44f;
    public const int GridSlots = 8;

    public static readonly Color Orange = new Color(1f, 0.36f, 0.12f);
    public static readonly Color Cyan = new Color(0.15f, 0.85f, 1f);
    public static readonly Color Magenta = new Color(1f, 0.2f, 0.75f);

    /// <summary>
    /// Paddock length in metres, set by BuildPaddock and read by BoardSpot.
    /// </summary>
    float paddockLength;

    /// <summary>
    /// First font found on any TMP_Text in the scene. It stays null if there is none, and Text then
    /// keeps TextMeshPro's default.
    /// </summary>
    public TMP_FontAsset Font { get; private set; }
    public bool InTunnel(int i) => track.InTunnel(i);
    public int TunnelFrom => track.TunnelFrom;
    public int TunnelTo => track.TunnelTo;
    /// <summary>
    /// Collects every material, texture and mesh made here. GameObjects are not listed; they live
    /// under root instead.
    /// </summary>
    public readonly List<Object> Owned = new();

    /// <summary>
    /// One vertex buffer per material for renderer-only geometry, merged into a single object on
    /// flush.
    /// </summary>
    readonly Dictionary<Material, MeshData> batches = new();
    /// <summary>
    /// Same as batches, but these buffers also get a MeshCollider when flushed.
    /// </summary>
    readonly Dictionary<Material, MeshData> solidBatches = new();
    /// <summary>
    /// Hidden template per primitive type, kept so Copy can clone it instead of creating a
    /// primitive each time.
    /// </summary>
    readonly Dictionary<PrimitiveType, GameObject> primitives = new();

    /// <summary>
    /// Takes the track whose samples every sweep and placement below reads.
    /// </summary>
    public Builder(Transform root, Track track)
    {
        this.root = root;
        this.track = track;
        // The paddock ends 10 samples before the lap's end and reaches back about 80 m. With Step
        // 2, PaddockTo = Count − 10 and PaddockFrom = PaddockTo − 40.
        PaddockTo = track.Count - 10;
        PaddockFrom = PaddockTo - Mathf.RoundToInt(80f / track.Step);
    }

    /// <summary>
    /// Must run before any Build method or MakeMaterial call, since it sets the shader and every
    /// material field.
    /// </summary>
    public void MakeMaterials()
    {
        // URP's Lit shader is tried first. If it is not found, the shader of the first
        // MeshRenderer in the scene is borrowed instead.
        shader = Shader.Find("Universal Render Pipeline/Lit");
        if (shader == null)
        {
            var borrowed = Object.FindFirstObjectByType<MeshRenderer>();
            if (borrowed != null && borrowed.sharedMaterial != null) shader = borrowed.sharedMaterial.shader;
        }
        // Takes the first text component, including inactive ones, that has a font, so labels
        // match the scene's lettering.
        foreach (var text in Object.FindObjectsByType<TMP_Text>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            if (text.font != null) { Font = text.font; break; }

        Road = MakeMaterial(Color.white, RoadTexture(), 0.35f);
        Concrete = MakeMaterial(new Color(0.8f, 0.8f, 0.78f), null, 0.15f);
        WallFace = MakeMaterial(Color.white, WallTexture(), 0.2f);
        Dark = MakeMaterial(new Color(0.12f, 0.11f, 0.13f), null, 0.2f);
        Metal = MakeMaterial(new Color(0.32f, 0.33f, 0.36f), null, 0.55f);
        // Emission is scaled past the base colour so the strip reads brighter than its albedo.
        Glow = MakeMaterial(Orange, null, 0.5f, Orange * 1.1f);
        EdgeGlow = MakeMaterial(Cyan, null, 0.5f, Cyan * 1.3f);
        Lamp = MakeMaterial(new Color(1f, 0.92f, 0.75f), null, 0.5f, new Color(1f, 0.85f, 0.6f) * 1.6f);
        Checker = MakeMaterial(Color.white, CheckerTexture(), 0.2f);
        Paint = MakeMaterial(new Color(0.95f, 0.95f, 0.95f), null, 0.2f, new Color(0.5f, 0.5f, 0.5f));
        Chevron = MakeMaterial(Color.white, ChevronTexture(), 0.3f, Color.white * 0.9f, emissionMap: true);
        BoostPad = MakeMaterial(Color.white, BoostTexture(), 0.4f, Color.white * 1.4f, emissionMap: true);
        ItemBox = MakeMaterial(Magenta, null, 0.8f, Magenta);
        var colours = new[] { Cyan, Magenta, Orange };
        for (int k = 0; k < 3; k++) Chase[k] = MakeMaterial(colours[k], null, 0.5f, colours[k]);
        // Black emission is still passed here rather than none. That way MakeMaterial enables the
        // emission keyword now, and SetEmission can later light a bulb by changing only its
        // colour.
        for (int k = 0; k < 4; k++) StartLights[k] = MakeMaterial(new Color(0.08f, 0.08f, 0.08f), null, 0.7f, Color.black);
        Oil = MakeMaterial(new Color(0.05f, 0.03f, 0.09f), null, 0.95f);

        // The hub's own materials dress the raceway wherever they can be found.
        var hub = new Dictionary<string, Material>();
        // Indexes every material on every MeshRenderer in the scene by name. If two share a name,
        // the first one found is kept.
        foreach (var borrowed in Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None))
            foreach (var material in borrowed.sharedMaterials)
                if (material != null && !hub.ContainsKey(material.name)) hub[material.name] = material;

        // Returns the scene material with that name, or the given fallback if none exists.
        Material Hub(string name, Material fallback) => hub.TryGetValue(name, out var m) ? m : fallback;
        Pipe = Hub("HubPipeRed", MakeMaterial(new Color(0.7f, 0.15f, 0.12f), null, 0.3f));
        Rust = Hub("HubPipeRusty", Metal);
        // Concrete is still our own material here; it is swapped for the hub's only further down.
        // So Tiles falls back to our Concrete, not the hub panel.
        Tiles = Hub("ReactorTile2 Mat", Concrete);
        HubGlow = Hub("HubLight", Glow);
        // These three replacements come after Tiles and the others so that earlier lookups still
        // fall back on this builder's own materials.
        WallFace = Hub("HubPanel", WallFace);
        Concrete = Hub("HubPanel Dark", Concrete);
        Dark = Hub("HubPanel Darker", Dark);
        Plugin.Log.LogInfo($"Hub Raceway: dressed in the hub's materials: {(hub.ContainsKey("HubPanel") ? "yes" : "no (our own)")}");
    }

    /// <summary>
    /// Makes a material on the chosen shader, records it in Owned and returns it. Emission is
    /// switched on only when an emission colour is given.
    /// </summary>
    public Material MakeMaterial(Color color, Texture2D texture, float smoothness, Color? emission = null, bool emissionMap = false)
    {
        var m = new Material(shader);
        // Colour and texture are written under both the URP names and the older built-in names, so
        // a borrowed non-URP shader still picks them up.
        m.SetColor("_BaseColor", color);
        m.SetColor("_Color", color);
        if (texture != null) { m.SetTexture("_BaseMap", texture); m.SetTexture("_MainTex", texture); }
        m.SetFloat("_Smoothness", smoothness);
        m.SetFloat("_Metallic", 0f);
        if (emission != null)
        {
            m.EnableKeyword("_EMISSION");
            m.SetColor("_EmissionColor", emission.Value);
            // With emissionMap set, the texture also drives emission, so Chevron and BoostPad glow
            // in their own pattern rather than as a flat colour.
            if (emissionMap && texture != null) m.SetTexture("_EmissionMap", texture);
            // Global illumination flags are cleared so emissive surfaces act only as self-lit
            // colour.
            m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
        }
        Owned.Add(m);
        return m;
    }

    /// <summary>
    /// Changes only the colour, so the material must already have emission enabled, as every
    /// StartLights entry does.
    /// </summary>
    public static void SetEmission(Material m, Color c)
    {
        m.SetColor("_EmissionColor", c);
    }

    /// <summary>
    /// Makes an RGBA32 texture that repeats and uses anisotropic filtering, and records it in
    /// Owned.
    /// </summary>
    Texture2D NewTexture(int w, int h, bool mips)
    {
        var t = new Texture2D(w, h, TextureFormat.RGBA32, mips);
        t.wrapMode = TextureWrapMode.Repeat;
        t.anisoLevel = 8;
        Owned.Add(t);
        return t;
    }

    /// <summary>One tile of road: kerbs, lane markings and asphalt, repeated along the track.</summary>
    Texture2D RoadTexture()
    {
        // In this texture x runs across the road and z along it, matching Strip's u across and v
        // along. The fixed seed 7 gives the same grit on every build.
        int w = 128, h = 256;
        var t = NewTexture(w, h, true);
        var pixels = new Color32[w * h];
        var random = new System.Random(7);
        for (int z = 0; z < h; z++)
        {
            for (int x = 0; x < w; x++)
            {
                Color c;
                // Kerbs are the outer 5 columns on each side. They alternate red and white every
                // 32 rows, so one 256-row tile holds four red and four white blocks.
                if (x < 5 || x >= w - 5) c = z / 32 % 2 == 0 ? new Color(0.85f, 0.12f, 0.1f) : new Color(0.92f, 0.92f, 0.9f);
                else if (x == 6 || x == w - 7) c = new Color(0.9f, 0.9f, 0.88f);
                else if ((x == w / 2 - 1 || x == w / 2) && z % 64 < 32) c = new Color(0.95f, 0.8f, 0.3f);
                else if ((x == w / 4 || x == 3 * w / 4) && z % 64 < 16) c = new Color(0.55f, 0.55f, 0.55f);
                else
                {
                    // Asphalt: noisy grey, a little darker down the middle.
                    float grit = 0.15f + (float)random.NextDouble() * 0.05f;
                    // The middle band is slightly darker: columns 39 to 89 when the width is 128.
                    if (x > w * 0.3f && x < w * 0.7f) grit -= 0.02f;
                    c = new Color(grit, grit, grit * 1.05f);
                }
                // Pixels are stored row-major, so row z becomes texture v, the direction along the
                // track.
                pixels[z * w + x] = c;
            }
        }
        t.SetPixels32(pixels);
        t.Apply(updateMipmaps: true);
        return t;
    }

    /// <summary>Wall panels: a red band, seams and trim.</summary>
    Texture2D WallTexture()
    {
        // The columns map to wall height: u runs 0 at the road to 1 at the top. Columns 0 to 9 are
        // red, so with a 1.6 m wall about the lowest 0.5 m is red.
        int w = 32, h = 64;
        var t = NewTexture(w, h, true);
        var pixels = new Color32[w * h];
        for (int z = 0; z < h; z++)
            for (int x = 0; x < w; x++)
            {
                Color c = new Color(0.86f, 0.86f, 0.84f);
                if (x < 10) c = new Color(0.78f, 0.13f, 0.1f);
                if (x == 10 || x == 30) c = new Color(0.25f, 0.25f, 0.27f);
                // The first and last rows draw the panel seams that repeat along the wall.
                if (z == 0 || z == h - 1) c = new Color(0.35f, 0.35f, 0.37f);
                pixels[z * w + x] = c;
            }
        t.SetPixels32(pixels);
        t.Apply(updateMipmaps: true);
        return t;
    }

    Texture2D CheckerTexture()
    {
        // A 2×2 checker with no mipmaps and point filtering, so the squares stay sharp at any
        // distance.
        var t = NewTexture(2, 2, false);
        t.SetPixels32(new[] { new Color32(20, 20, 20, 255), new Color32(240, 240, 240, 255), new Color32(240, 240, 240, 255), new Color32(20, 20, 20, 255) });
        t.filterMode = FilterMode.Point;
        t.Apply(updateMipmaps: false);
        return t;
    }

    Texture2D ChevronTexture()
    {
        // Clamped rather than repeated, so each corner-sign quad shows the chevrons exactly once.
        var t = NewTexture(64, 32, true);
        t.wrapMode = TextureWrapMode.Clamp;
        var pixels = new Color32[64 * 32];
        for (int y = 0; y < 32; y++)
            for (int x = 0; x < 64; x++)
            {
                float dy = Mathf.Abs(y - 16f + 0.5f);
                // The stroke shifts right as distance from the middle row grows. That bends each
                // stroke into a V, and 64 / 21.3 gives three of them across.
                bool stroke = Mathf.Repeat(x - dy, 21.3f) < 8f && y > 3 && y < 28;
                bool border = y < 2 || y >= 30;
                pixels[y * 64 + x] = stroke ? (Color32)Orange : border ? new Color32(230, 230, 230, 255) : new Color32(12, 12, 14, 255);
            }
        t.SetPixels32(pixels);
        t.Apply(updateMipmaps: true);
        return t;
    }

    Texture2D BoostTexture()
    {
        var t = NewTexture(64, 64, true);
        var pixels = new Color32[64 * 64];
        for (int z = 0; z < 64; z++)
            for (int x = 0; x < 64; x++)
            {
                float dx = Mathf.Abs(x - 32f + 0.5f);
                // The stripe offset grows with distance from the centre column, giving V-shaped
                // white bands on blue, two per 32-row repeat, with a 6-pixel blue margin at each
                // side.
                bool stripe = Mathf.Repeat(z + dx * 0.9f, 32f) < 11f && dx < 26f;
                pixels[z * 64 + x] = stripe ? new Color32(255, 255, 255, 255) : new Color32(10, 120, 170, 255);
            }
        t.SetPixels32(pixels);
        t.Apply(updateMipmaps: true);
        return t;
    }

    // ------------------------------------------------------------------ building

    public void BuildTrack()
    {
        float width = Track.HalfWidth, wall = WallThickness, height = WallHeight, slab = SlabDepth;
        // Rounds to a whole number of tiles per lap. A 1010 m lap gives round(63.125) = 63 tiles
        // of about 16.03 m, so v reaches a whole number at the lap's end.
        roadTile = track.Length / Mathf.Round(track.Length / 16f);

        // Outside the tube: the road, its underside and the two edge glows.
        var roofed = new MeshData();
        var edges = new MeshData();
        var glow = Batch(EdgeGlow);
        foreach (var (rf, rt) in OutsideTube())
        {
            // The road runs full width at height 0, with u from 0 to 1 across and one texture
            // repeat per roadTile metres along.
            roofed.Strip(track, new Vector2(-width, 0f), new Vector2(width, 0f), 0f, 1f, 1f / roadTile, rf, rt);
            // This is the slab's bottom face, which also runs under the walls. Its endpoints are
            // given right to left, the reverse of the road, so its triangles wind the other way
            // and face down.
            edges.Strip(track, new Vector2(width + wall, -slab), new Vector2(-width - wall, -slab), 0f, 1f, 0.1f, rf, rt);
            // Two glow strips, each 0.3 m wide and 0.6 to 0.9 m in from the edges, sit 2.5 cm
            // above the road so they don't fight the road surface for depth.
            glow.Strip(track, new Vector2(-width + 0.6f, 0.025f), new Vector2(-width + 0.9f, 0.025f), 0f, 1f, 0.1f, rf, rt);
            glow.Strip(track, new Vector2(width - 0.9f, 0.025f), new Vector2(width - 0.6f, 0.025f), 0f, 1f, 0.1f, rf, rt);
        }
        Spawn("Road", roofed, Road, true, SurfaceMaterial.Concrete);

        // Along the paddock, where the left wall is missing, the slab's edge is closed off.
        edges.Strip(track, new Vector2(width, 0f), new Vector2(width, -slab), 0f, 1f, 0.1f, PaddockFrom, PaddockTo, false);
        // Along the paddock the left slab face runs at the road's edge, from −SlabDepth up to 0,
        // since no left wall closes it there.
        edges.Strip(track, new Vector2(-width, -slab), new Vector2(-width, 0f), 0f, 1f, 0.1f, PaddockFrom, PaddockTo);
        Spawn("Underside", edges, Dark, true, SurfaceMaterial.Metal);

        var panels = new MeshData();
        var caps = new MeshData();
        var undercaps = Batch(HubGlow);
        var fence = new MeshData();
        // Side −1 is the left wall and 1 the right. Each wall skips the tube and, on the left, the
        // paddock.
        foreach (int side in new[] { -1, 1 })
            foreach (var (from, to) in WallRuns(side))
            {
                // On the left the endpoints and u run in reverse, so the face points into the
                // track and u still starts at 0 at road level on both sides.
                if (side < 0) panels.Strip(track, new Vector2(-width, height), new Vector2(-width, 0f), 1f, 0f, 1f / 6f, from, to);
                else panels.Strip(track, new Vector2(width, 0f), new Vector2(width, height), 0f, 1f, 1f / 6f, from, to);
                // Wall top: both sides list their x values from low to high, so both caps wind the
                // same way and face up.
                caps.Strip(track, new Vector2(side * (side < 0 ? width + wall : width), height), new Vector2(side * (side < 0 ? width : width + wall), height), 0f, 1f, 0.1f, from, to);
                // Outer face from slab bottom to wall top. The endpoints swap with the side so
                // each face points away from the road.
                caps.Strip(track, new Vector2(side * (width + wall), side < 0 ? -slab : height), new Vector2(side * (width + wall), side < 0 ? height : -slab), 0f, 1f, 0.1f, from, to);
                // A glow strip along the top of the wall.
                float x0 = side * (width + wall * 0.5f - 0.18f), x1 = side * (width + wall * 0.5f + 0.18f);
                undercaps.Strip(track, new Vector2(Mathf.Min(x0, x1), height + 0.04f), new Vector2(Mathf.Max(x0, x1), height + 0.04f), 0f, 1f, 0.1f, from, to);
                // The fence is swept twice with opposite windings so it blocks from both sides. It
                // is spawned with no material, so it is only a collider, 6 m tall above the wall.
                fence.Strip(track, new Vector2(side * width, height), new Vector2(side * width, height + FenceHeight), 0f, 1f, 0.1f, from, to);
                fence.Strip(track, new Vector2(side * width, height + FenceHeight), new Vector2(side * width, height), 0f, 1f, 0.1f, from, to);
            }
        Spawn("WallFaces", panels, WallFace, true, SurfaceMaterial.Metal);
        Spawn("Walls", caps, Concrete, true, SurfaceMaterial.Metal);
        Spawn("Fence", fence, null, true, SurfaceMaterial.Metal);

        var finish = new MeshData();
        // The start line covers the first round(4 / Step) samples, and at least one: with Step 2
        // that is 2 samples, about 4 m.
        int stripes = Mathf.Max(1, Mathf.RoundToInt(4f / track.Step));
        // u runs 0 to HalfWidth across the full road width, and v is 0.5 per metre. Each 2×2
        // checker tile therefore covers 2 m both ways, giving 1 m squares.
        finish.Strip(track, new Vector2(-width, 0.03f), new Vector2(width, 0.03f), 0f, width, 0.5f, 0, stripes);
        Spawn("StartLine", finish, Checker, false, SurfaceMaterial.Concrete);

        // BuildTunnel relies on roadTile set above. The later steps only fill batches, which the
        // final FlushBatches turns into objects.
        BuildTunnel();
        BuildLamps();
        BuildCornerSigns();
        BuildGrid();
        BuildGantry();
        BuildPaddock();
        FlushBatches();
    }

    /// <summary>The stretches of track outside the tube: the whole lap, or the parts before and after it.</summary>
    IEnumerable<(int, int)> OutsideTube()
    {
        // A negative TunnelFrom means there is no tube, so the whole lap is open.
        if (TunnelFrom < 0) { yield return (0, track.Count); yield break; }
        if (TunnelFrom > 0) yield return (0, TunnelFrom);
        if (TunnelTo < track.Count) yield return (TunnelTo, track.Count);
    }

    /// <summary>The stretches of one wall: everywhere but the tube and, on the left, the paddock.</summary>
    IEnumerable<(int, int)> WallRuns(int side)
    {
        // Gaps are sorted by start. `at` marks the end of the ground covered so far, and Max keeps
        // overlapping gaps from moving it backwards. Example: with Count 500, tube 100–150 and
        // paddock 440–480, the left wall runs 0–100, 150–440 and 480–500.
        var gaps = new List<(int, int)>();
        if (TunnelFrom >= 0) gaps.Add((TunnelFrom, TunnelTo));
        if (side == -1) gaps.Add((PaddockFrom, PaddockTo));
        gaps.Sort();
        int at = 0;
        foreach (var (gf, gt) in gaps)
        {
            if (gf > at) yield return (at, gf);
            at = Mathf.Max(at, gt);
        }
        if (at < track.Count) yield return (at, track.Count);
    }

    /// <summary>The tube over part of the track: floor, inner and outer shell, edge glows, chase lights and lit rings at both ends.</summary>
    void BuildTunnel()
    {
        // Returns at once when there is no tube.
        int from = TunnelFrom, to = TunnelTo;
        if (from < 0) return;
        float widthInside = Track.TubeHalfWidth, tubeHeight = Track.TubeHeight, gap = WallThickness;
        // One outline per sample, from first to last inclusive, because a sweep joins each outline
        // to the next.
        int count = to - from + 1;
        var outline = new List<Vector2>[count];
        var shell = new List<Vector2>[count];
        var bounds = new List<Vector2>[count];
        var undersole = new List<Vector2>[count];
        for (int k = 0; k < count; k++)
        {
            // TubeRound gives the corner radius at each sample. The floor glow strips are pulled
            // in by that radius, at least 0.6 m, so they stay on the flat floor.
            float toRoof = track.TubeRound(from + k);
            float width = widthInside - Mathf.Max(toRoof, 0.6f);
            outline[k] = Rounded(widthInside, 0f, tubeHeight, toRoof);
            // The outer shell is the inner outline pushed out by the wall gap on every side, with
            // its radius grown by the same amount, so the two stay parallel.
            shell[k] = Rounded(widthInside + gap, -gap, tubeHeight + gap, toRoof + gap);
            bounds[k] = new List<Vector2> { new Vector2(-width + 0.25f, 0.03f), new Vector2(-width + 0.55f, 0.03f) };
            undersole[k] = new List<Vector2> { new Vector2(width - 0.55f, 0.03f), new Vector2(width - 0.25f, 0.03f) };
        }

        // Rounded returns 29 points. Points 0 and 1 bound the flat floor, and the last point
        // repeats point 0, closing the loop.
        int rings = outline[0].Count;
        var floor = new MeshData();
        var inside = new MeshData();
        var outside = new MeshData();
        floor.Sweep(track, outline, 0, 1, from, 0f, 1f, 1f / roadTile);
        // The inside surface starts at point 1, so the floor segment is left to the road-textured
        // floor mesh.
        for (int j = 1; j < rings - 1; j++) inside.Sweep(track, outline, j, j + 1, from, 0f, 1f, 0.1f);
        // The shell is swept over every segment, floor included, with its index pairs reversed so
        // the outside faces outward.
        for (int j = 0; j < rings - 1; j++) outside.Sweep(track, shell, j + 1, j, from, 0f, 1f, 0.1f);
        Spawn("TubeFloor", floor, Road, true, SurfaceMaterial.Concrete);
        Spawn("TubeInside", inside, Dark, true, SurfaceMaterial.Metal);
        Spawn("TubeOutside", outside, Rust, false, SurfaceMaterial.Metal);
        // Glow strips along both edges of the tube floor.
        Batch(EdgeGlow).Sweep(track, bounds, 0, 1, from, 0f, 1f, 0.1f);
        Batch(EdgeGlow).Sweep(track, undersole, 0, 1, from, 0f, 1f, 0.1f);

        // One chase light every 8 m, cycling through three colours.
        int step = Mathf.Max(1, Mathf.RoundToInt(8f / track.Step));
        int index = 0;
        for (int i = from + step / 2; i < to; i += step, index++)
        {
            float toRoof = track.TubeRound(i);
            // Each chase light is a 0.15 m deep band just inside the tube wall, 0.7 m long along
            // the track. Its inner outline's radius shrinks with it, never below zero.
            Ring(Batch(Chase[index % 3]), i, Rounded(widthInside - 0.03f, 0.03f, tubeHeight - 0.03f, toRoof), Rounded(widthInside - 0.03f - 0.15f, 0.18f, tubeHeight - 0.03f - 0.15f, Mathf.Max(toRoof - 0.15f, 0f)), 0.7f);
        }
        // Both ends, the first sample and the one before TunnelTo, get a square frame from 1.2 m
        // outside the shell to 0.3 m inside the tube. A radius of 0 is clamped to 0.001, leaving
        // sharp corners.
        foreach (int end in new[] { from, to - 1 })
            Ring(Batch(HubGlow), end, Rounded(widthInside + gap + 1.2f, -gap - 1.2f, tubeHeight + gap + 1.2f, 0f), Rounded(widthInside - 0.3f, 0.3f, tubeHeight - 0.3f, 0f), 1.6f);
    }

    /// <summary>A rounded rectangle: straight sides and bottom, arcs at the corners.</summary>
    static List<Vector2> Rounded(float w, float y0, float y1, float r)
    {
        // Example: w 6, y0 0, y1 5, r 4 clamps to min(6, 2.5) − 0.001 = 2.499, so opposite arcs
        // just fail to meet. A radius at or below zero becomes 0.001.
        r = Mathf.Clamp(r, 0.001f, Mathf.Min(w, (y1 - y0) / 2f) - 0.001f);
        float half = w - r;
        var pts = new List<Vector2> { new Vector2(-half, y0) };
        // Each arc adds 7 points, ends included, so neighbouring arcs are joined by the straight
        // sides and the flat top.
        void Arc(Vector2 c, float a0, float a1)
        {
            for (int j = 0; j <= 6; j++)
            {
                float angle = Mathf.Lerp(a0, a1, j / 6f) * Mathf.Deg2Rad;
                pts.Add(c + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * r);
            }
        }
        Arc(new Vector2(half, y0 + r), -90f, 0f);
        Arc(new Vector2(half, y1 - r), 0f, 90f);
        Arc(new Vector2(-half, y1 - r), 90f, 180f);
        Arc(new Vector2(-half, y0 + r), 180f, 270f);
        return pts;
    }

    /// <summary>A thin coloured band between two cross-section outlines at one sample, `width` deep along the track.</summary>
    void Ring(MeshData m, int i, List<Vector2> a, List<Vector2> b, float width)
    {
        // Half the band depth, laid along the track's forward direction, sets the band's front and
        // back planes.
        var normal = track.Fwd[track.Wrap(i)] * (width / 2f);
        // Segment 0, the floor between points 0 and 1, is skipped so the band doesn't cross the
        // road. Both outlines need the same point count, which Rounded always gives.
        for (int j = 1; j < a.Count - 1; j++)
        {
            var f0 = track.At(i, a[j].x, a[j].y);
            var f1 = track.At(i, a[j + 1].x, a[j + 1].y);
            var b0 = track.At(i, b[j].x, b[j].y);
            var b1 = track.At(i, b[j + 1].x, b[j + 1].y);
            // The first two quads close the band's two faces across the track; the last two join
            // the outer and inner outlines.
            m.Quad(b0 + normal, b1 + normal, b1 - normal, b0 - normal);
            m.Quad(f0 - normal, f1 - normal, f1 + normal, f0 + normal);
            m.Quad(b0 - normal, b1 - normal, f1 - normal, f0 - normal);
            m.Quad(f0 + normal, f1 + normal, b1 + normal, b0 + normal);
        }
    }

    void BuildLamps()
    {
        // Lamps stand about every 48 m on alternating sides, skipping the tube, the paddock plus 4
        // samples each way, and 10 samples at either end of the lap near the grid and gantry.
        int spacing = Mathf.RoundToInt(48f / track.Step);
        var poles = Batch(Pipe);
        var tubes = Batch(Lamp);
        int index = 0;
        for (int i = spacing / 2; i < track.Count; i += spacing, index++)
        {
            if (InTunnel(i)) continue;
            if (i >= PaddockFrom - 4 && i <= PaddockTo + 4) continue;
            if (i < 10 || i > track.Count - 10) continue;

            float side = index % 2 == 0 ? 1f : -1f;
            float offset = side * 14.4f;
            var facing = track.Facing(i);
            var inward = track.Right[i] * -side;
            // An 8 m pole centred at 5.6 m, so it spans 1.6 to 9.6 m. Its 3.6 m arm is centred 1.6
            // m toward the road, and the lamp hangs just beneath the arm 3 m in.
            poles.Box(track.At(i, offset, 5.6f), facing, new Vector3(0.35f, 8f, 0.35f));
            poles.Box(track.At(i, offset, 9.6f) + inward * 1.6f, facing, new Vector3(3.6f, 0.3f, 0.35f));
            tubes.Box(track.At(i, offset, 9.35f) + inward * 3f, facing, new Vector3(1.5f, 0.25f, 0.7f));
        }
    }

    void BuildCornerSigns()
    {
        var panels = Batch(Chevron);
        var backs = Batch(Dark);
        // Signs are tried every round(14 / Step) samples, but only where |Turn| is at least 0.75,
        // outside the tube and away from the paddock.
        int spacing = Mathf.RoundToInt(14f / track.Step);
        for (int i = 0; i < track.Count; i += spacing)
        {
            float turn = track.Turn[i];
            if (Mathf.Abs(turn) < 0.75f || InTunnel(i) || i >= PaddockFrom && i <= PaddockTo) continue;
            // The sign goes on the side opposite the sign of Turn.
            int side = turn > 0 ? -1 : 1;
            float offset = side * 14.4f;
            var sign = track.At(i, offset - side * 0.3f, 2.9f);
            var forward = track.Fwd[i];
            var up = track.Up[i];
            // The panel sits 0.3 m inside its backing board toward the road. The board's forward
            // direction runs along the track, and flipU mirrors the chevrons on the right-hand
            // side.
            panels.Quad(sign, side < 0 ? forward : -forward, up, 4f, 1.8f, side > 0);
            backs.Box(track.At(i, offset, 2.9f), track.Facing(i), new Vector3(0.4f, 2f, 4.2f));
        }
    }

    /// <summary>Where a kart sits on the starting grid: two abreast, staggered, behind the line.</summary>
    public Vector3 GridSlot(int slot, out Quaternion facing, out int sample)
    {
        // Example: slot 3 is row 1, right side, so it sits 12 + 10 + 5 = 27 m back. With Step 1.5
        // its sample is Wrap(−18), and it is placed 5.5 m right of centre.
        int row = slot / 2;                                        // side by side, row by row
        int side = slot % 2;
        float want = 12f + row * 10f + side * 5f;                  // metres back from the line
        // The negative index puts the slot before the line, and Wrap brings it back into the
        // sample range.
        sample = track.Wrap(-Mathf.RoundToInt(want / track.Step));
        facing = track.Facing(sample);
        return track.At(sample, side == 0 ? -5.5f : 5.5f, 0f);
    }

    void BuildGrid()
    {
        // Each slot gets an open box of paint 3.5 cm above the road: a 6 m front bar 2.5 m ahead
        // of the slot and two 5 m side bars 3 m either side.
        var paint = Batch(Paint);
        for (int slot = 0; slot < GridSlots; slot++)
        {
            var at = GridSlot(slot, out _, out int i);
            var up = track.Up[i] * 0.035f;
            var across = track.Right[i];
            var forward = track.Fwd[i];
            paint.Quad(at + up + forward * 2.5f, across, forward, 6f, 0.3f, false); // the front of the box
            paint.Quad(at + up + across * 3f, across, forward, 0.3f, 5f, false);
            paint.Quad(at + up - across * 3f, across, forward, 0.3f, 5f, false);
            // The number lies flat on the road. Its rotation looks along Up, and Text then turns
            // it half round.
            var number = Text((slot + 1).ToString(), at + track.Up[i] * 0.05f - forward * 0.5f, Quaternion.LookRotation(track.Up[i], forward), 2.2f);
            number.GetComponent<TextMeshPro>().color = new Color(1f, 1f, 1f, 0.85f);
        }
    }

    void BuildGantry()
    {
        // The two posts stand 16.3 m either side of the centre line and are 15 m tall. A glow
        // strip runs up the inner face of each post.
        float span = 16.3f;
        var facing = track.Facing(0);
        var dark = Batch(Dark);
        var pipes = Batch(Pipe);
        var glow = Batch(HubGlow);
        for (int side = -1; side <= 1; side += 2) // two posts, one head
        {
            pipes.Box(track.At(0, side * span, 7.5f), facing, new Vector3(2.2f, 15f, 2.2f));
            glow.Box(track.At(0, side * (span - 1.15f), 7.5f), facing, new Vector3(0.12f, 13f, 0.5f));
        }
        dark.Box(track.At(0, 0f, 14f), facing, new Vector3(span * 2 + 2.2f, 3f, 2.2f));
        glow.Box(track.At(0, 0f, 12.4f), facing, new Vector3(span * 2, 0.25f, 2.3f));
        // The title is placed on both faces of the head, one copy turned 180°, so it reads from
        // either direction.
        Text("QUAD'S HUB RACEWAY", track.At(0, 0f, 14.3f) - track.Fwd[0] * 1.15f, facing * Quaternion.Euler(0, 180, 0), 2f);
        Text("QUAD'S HUB RACEWAY", track.At(0, 0f, 14f) + track.Fwd[0] * 1.15f, facing, 2.2f);

        // The start lights: four above the line, dark to begin with.
        for (int i = 0; i < 4; i++)
        {
            // The four lights sit 3.2 m apart across the track, at −4.8, −1.6, 1.6 and 4.8 m, 10.2
            // m up, with a dark backing box behind each.
            var at = track.At(0, (i - 1.5f) * 3.2f, 10.2f) - track.Fwd[0] * 0.45f;
            dark.Box(at + track.Fwd[0] * 0.35f, facing, new Vector3(2.6f, 2.6f, 0.6f));
            var bulb = Copy(PrimitiveType.Cylinder, "StartLight");
            // A cylinder tipped 90° about x shows its round face along the track. Scaled (2, 0.2,
            // 2), it is a 2 m disc 0.4 m thick.
            bulb.transform.SetPositionAndRotation(at, facing * Quaternion.Euler(90, 0, 0));
            bulb.transform.localScale = new Vector3(2f, 0.2f, 2f);
            bulb.GetComponent<MeshRenderer>().sharedMaterial = StartLights[i];
        }
    }

    // ------------------------------------------------------------------ paddock

    void BuildPaddock()
    {
        // Frames the paddock on the middle sample: forward is the track direction with height
        // removed, and across is its horizontal left side.
        int mid = (PaddockFrom + PaddockTo) / 2;
        float length = paddockLength = (PaddockTo - PaddockFrom) * track.Step;
        var forward = new Vector3(track.Fwd[mid].x, 0, track.Fwd[mid].z).normalized;
        var across = Vector3.Cross(Vector3.up, forward) * -1;
        // Boxes built with this rotation have their local x along the track and local z across it,
        // so their sizes read as (length, height, depth).
        var facing = Quaternion.LookRotation(Vector3.Cross(forward, Vector3.up), Vector3.up);
        // The paddock sits beside the course, clear of the track's edge.
        var centre = track.Pos[mid] + across * 35.5f;

        // P(along, up, across) places a point in the paddock frame. As a local function it
        // captures centre itself, so the lowering below also moves P's points.
        Vector3 P(float ax, float ay, float az) => centre + forward * ax + Vector3.up * ay + across * az;

        centre.y -= 0.03f;
        PaddockCenter = centre;
        PaddockAcross = across;
        PaddockForward = forward;
        float wide = length / 2f, deep = PaddockDepth / 2f;
        // The floor slab's top is at paddock height, and it carries a collider.
        Box("Paddock", P(0f, -SlabDepth / 2, 0f), facing, new Vector3(length, SlabDepth, PaddockDepth), WallFace, true);
        Batch(Rust).Box(P(0f, -2.1f, 0f), facing, new Vector3(length - 4f, 1.2f, 40f));

        var pipes = Batch(Pipe);
        pipes.Box(P(0f, 0.015f, -deep + 2f), facing, new Vector3(length - 2f, 0.03f, 0.5f));
        pipes.Box(P(0f, 0.015f, deep - 2f), facing, new Vector3(length - 2f, 0.03f, 0.5f));
        for (int i = -1; i <= 1; i += 2) pipes.Box(P(i * (wide - 2f), 0.015f, 0f), facing, new Vector3(0.5f, 0.03f, 40f));
        Text("QUAD'S HUB RACEWAY", P(0f, 0.04f, -deep + 5.5f), Quaternion.LookRotation(Vector3.up, across), 3.2f).GetComponent<TextMeshPro>().color = new Color(0.75f, 0.12f, 0.1f, 0.85f);

        var solid = SolidBatch(Concrete);
        var wallGlow = Batch(HubGlow);
        // Low walls, 1.1 m high, close the far side and both ends. Their collider batch is
        // separate from the renderer-only glow caps.
        solid.Box(P(0f, 0.55f, deep - 0.4f), facing, new Vector3(length, 1.1f, WallThickness));
        wallGlow.Box(P(0f, 1.13f, deep - 0.4f), facing, new Vector3(length, 0.06f, 0.4f));
        for (int i = -1; i <= 1; i += 2)
        {
            solid.Box(P(i * (wide - 0.4f), 0.55f, 0f), facing, new Vector3(WallThickness, 1.1f, PaddockDepth));
            wallGlow.Box(P(i * (wide - 0.4f), 1.13f, 0f), facing, new Vector3(0.4f, 0.06f, PaddockDepth));
        }
        // Bollards stand every 5 m along the side nearest the track, 3 m in from each end. With an
        // 80 m paddock that means x = −37 to 37, 15 posts.
        for (float x = -wide + 3; x <= wide - 3; x += 5)
        {
            SolidBatch(Pipe).Box(P(x, 0.45f, -deep + 0.6f), facing, new Vector3(0.35f, 0.9f, 0.35f));
            Batch(HubGlow).Box(P(x, 0.93f, -deep + 0.6f), facing, new Vector3(0.4f, 0.08f, 0.4f));
        }
        for (int i = -1; i <= 1; i += 2)
            for (int j = -1; j <= 1; j += 2)
            {
                // Four 12 m masts stand 1.5 m in from each corner, with arm and lamp reaching in
                // across the paddock.
                var corner = P(i * (wide - 1.5f), 0f, j * (deep - 1.5f));
                SolidBatch(Pipe).Box(corner + Vector3.up * 6f, facing, new Vector3(0.45f, 12f, 0.45f));
                Batch(Pipe).Box(corner + Vector3.up * 11.6f - across * (j * 1.2f), facing, new Vector3(0.3f, 0.3f, 2.8f));
                Batch(Lamp).Box(corner + Vector3.up * 11.35f - across * (j * 2.3f), facing, new Vector3(1.6f, 0.2f, 1.6f));
            }

        // Three stations along the paddock: a dais (none for the middle one), a ring of posts and a frame behind.
        for (int k = -1; k <= 1; k++)
        {
            // Stations are 24 m apart along the paddock and 6 m further from the track than its
            // centre.
            var at = Station(k);
            if (k != 0) // the middle station stands on the floor
            {
                var dais = Copy(PrimitiveType.Cylinder, "Dais");
                dais.transform.SetPositionAndRotation(at + Vector3.up * 0.2f, facing);
                // Scaled 11 × 0.2 × 11, the unit cylinder gives an 11 m disc, 0.4 m tall, whose
                // top matches DaisHeight.
                dais.transform.localScale = new Vector3(11f, 0.2f, 11f);
                dais.GetComponent<MeshRenderer>().sharedMaterial = Concrete;
                var daisCollider = dais.AddComponent<MeshCollider>();
                daisCollider.sharedMesh = dais.GetComponent<MeshFilter>().sharedMesh;
                // The collider uses the cylinder's mesh as a convex shape.
                daisCollider.convex = true;
                FloorRing(at + Vector3.up * 0.38f, 5.55f, HubGlow);
            }
            else FloorRing(at + Vector3.up * 0.02f, 5.2f, HubGlow);
            var strip = k < 0 ? Glow : k > 0 ? EdgeGlow : HubGlow;
            for (int r = 0; r < 6; r++)
            {
                // Six posts stand at 30°, 90° and so on, 6.3 m from the station. On the middle
                // station the three with sine above 0.3, on the +across side, are left out.
                float angle = (r + 0.5f) * Mathf.PI * 2 / 6f;
                var post = at + (forward * Mathf.Cos(angle) + across * Mathf.Sin(angle)) * 6.3f;
                if (k == 0 && Mathf.Sin(angle) > 0.3f) continue; // the middle ring is left open on one side
                Batch(Pipe).Box(post + Vector3.up * 0.3f, facing, new Vector3(0.6f, 0.6f, 0.6f));
                Batch(strip).Box(post + Vector3.up * 2.6f, facing, new Vector3(0.16f, 4f, 0.16f));
            }
            // The frame stands 7 m across for the middle station and 6 m for the others;
            // StationSign uses the same figures to hang its board over it.
            float setback = k == 0 ? 7f : 6f;
            for (int i = -1; i <= 1; i += 2)
                SolidBatch(Pipe).Box(at + forward * (i * 5.5f) + across * setback + Vector3.up * 4f, facing, new Vector3(0.7f, 8f, 0.7f));
            Batch(Pipe).Box(at + across * setback + Vector3.up * 8.2f, facing, new Vector3(12f, 0.6f, 0.7f));
        }

        // The arrival point is 9 m from the paddock centre toward the track, marked by two
        // concentric rings.
        FloorRing(Arrival, 3f, HubGlow);
        FloorRing(Arrival, 2.2f, EdgeGlow);
        Text("ARRIVALS", Arrival + Vector3.up * 0.05f - across * 4f, Quaternion.LookRotation(Vector3.up, across), 1.2f);

        // Painted lines from the arrival point to each station.
        var drivePaint = new[] { Glow, Paint, EdgeGlow };
        for (int i = -1; i <= 1; i++)
        {
            var from = Arrival + Vector3.up * 0.03f;
            var to = Station(i) + Vector3.up * 0.03f - from;
            // Each line starts 3 m out, at the outer arrival ring, and stops 5 m short of the
            // station. For the middle station the two points are 15 m apart, so the line is 7 m
            // long.
            float reach = to.magnitude - 3f - 5f;
            var wayDir = to.normalized;
            var middle = from + wayDir * (3f + reach / 2);
            Batch(drivePaint[i + 1]).Quad(middle, Vector3.Cross(Vector3.up, wayDir), wayDir, 0.5f, reach, false);
        }
    }

    /// <summary>
    /// Reads PaddockCenter and its axes, which are set by BuildPaddock, so it only makes sense
    /// after that runs.
    /// </summary>
    public Vector3 Station(int k) => PaddockCenter + PaddockAcross * 6f + PaddockForward * (k * 24f);

    public Vector3 StationTop(int k) => Station(k) + Vector3.up * (k == 0 ? 0f : DaisHeight);

    public Vector3 Arrival => PaddockCenter - PaddockAcross * 9f;

    /// <summary>
    /// Near the paddock's forward end, 2.5 m in from it and 1 m across from the centre.
    /// </summary>
    public Vector3 BoardSpot => PaddockCenter + PaddockAcross * 1f + PaddockForward * (paddockLength / 2f - 2.5f);

    /// <summary>Station k's sign, on a board over its frame.</summary>
    public void StationSign(int k, string text, Material line)
    {
        // Hangs the board 9.6 m up, level with the frame's crossbar.
        float across = k == 0 ? 7f : 6f;
        var spot = Station(k) + PaddockAcross * across + Vector3.up * 9.6f;
        var facing = Quaternion.LookRotation(PaddockAcross);
        Batch(Dark).Box(spot, facing, new Vector3(11f, 2.2f, 0.4f));
        // The coloured strip runs along the board's lower edge.
        Batch(line).Box(spot - Vector3.up * 1.15f - PaddockAcross * 0.05f, facing, new Vector3(11f, 0.14f, 0.45f));
        // The text sits on the side of the board nearest the track.
        Text(text, spot - PaddockAcross * 0.25f, Quaternion.LookRotation(-PaddockAcross), 1.3f);
    }

    /// <summary>
    /// Torus builds its ring in the XY plane. The 90° turn about x lays it flat, x and y scale set
    /// the radius, and z 0.4 thins the tube.
    /// </summary>
    void FloorRing(Vector3 at, float radius, Material material)
    {
        var ring = new GameObject("FloorRing");
        ring.transform.SetParent(root, false);
        ring.transform.SetPositionAndRotation(at + Vector3.up * 0.04f, Quaternion.Euler(90f, 0f, 0f));
        ring.transform.localScale = new Vector3(radius, radius, 0.4f);
        ring.AddComponent<MeshFilter>().sharedMesh = Torus(1f, 0.08f, 48, 6);
        ring.AddComponent<MeshRenderer>().sharedMaterial = material;
    }

    /// <summary>A square pad on the floor with a glowing rim, corner posts and a floating sign.</summary>
    public PadParts Pad(Vector3 floor, float halfSize, string top, string label, Color color)
    {
        // Each pad gets a fresh edge material, added to Owned and returned, so the caller can
        // recolour that pad alone.
        float size = halfSize * 2f, rail = 0.3f;
        var facing = Quaternion.LookRotation(PaddockAcross);
        var edge = MakeMaterial(color, null, 0.5f, color * 1.4f);
        var trim = Batch(edge);
        // Its geometry only goes into batches; it appears once FlushBatches runs.
        Batch(Dark).Box(floor + Vector3.up * 0.03f, facing, new Vector3(size, 0.06f, size));
        for (int i = -1; i <= 1; i += 2)
        {
            // A rail runs along each edge and a 2.6 m post stands 0.2 m in from each corner, all
            // sharing the edge material.
            trim.Box(floor + facing * new Vector3(i * (halfSize - rail / 2f), 0.05f, 0f), facing, new Vector3(rail, 0.1f, size));
            trim.Box(floor + facing * new Vector3(0f, 0.05f, i * (halfSize - rail / 2f)), facing, new Vector3(size, 0.1f, rail));
            for (int k = -1; k <= 1; k += 2)
                trim.Box(floor + facing * new Vector3(i * (halfSize - 0.2f), 1.3f, k * (halfSize - 0.2f)), facing, new Vector3(0.14f, 2.6f, 0.14f));
        }
        var holo = new GameObject("PadSign");
        holo.transform.SetParent(root, false);
        holo.transform.position = floor + Vector3.up * 3.6f;
        var heading = Text(top, holo.transform.position + Vector3.up * 0.8f, Quaternion.identity, 0.45f);
        heading.GetComponent<TextMeshPro>().color = color;
        // The two texts are parented with world positions kept, so moving or turning Holo carries
        // both together.
        heading.transform.SetParent(holo.transform, true);
        Text(label, holo.transform.position, Quaternion.identity, 1.4f).transform.SetParent(holo.transform, true);
        return new PadParts { Edge = edge, Color = color, Holo = holo.transform };
    }

    /// <summary>A two-sided board on posts; returns the front text and hands back the rear one.</summary>
    public TextMeshPro Board(Vector3 floor, Quaternion facing, float width, float height, out TextMeshPro back)
    {
        var panel = Batch(Dark);
        var glow = Batch(HubGlow);
        var posts = Batch(Pipe);
        // The panel's centre is 2.5 m above the floor plus half its height, so its lower edge sits
        // 2.5 m up.
        var centre = floor + Vector3.up * (height / 2f + 2.5f);
        TextMeshPro Face(float side)
        {
            // Each face sits 0.25 m off the panel's middle plane. The side-negative face is also
            // turned 180° on top of Text's own half turn.
            var text = Text("", centre + facing * new Vector3(0f, 0f, side * 0.25f), side < 0f ? facing * Quaternion.Euler(0f, 180f, 0f) : facing, 0.7f).GetComponent<TextMeshPro>();
            text.rectTransform.sizeDelta = new Vector2(width - 1f, height - 0.6f);
            text.enableWordWrapping = true;
            text.alignment = TextAlignmentOptions.Top;
            // Auto-sizing keeps the font between 2.5 and 7 within the panel, less 0.5 m at each
            // side and 0.3 m top and bottom.
            text.enableAutoSizing = true;
            text.fontSizeMin = 2.5f;
            text.fontSizeMax = 7f;
            return text;
        }
        panel.Box(centre, facing, new Vector3(width, height, 0.4f));
        glow.Box(centre + Vector3.up * (height / 2f + 0.1f), facing, new Vector3(width, 0.2f, 0.45f));
        glow.Box(centre - Vector3.up * (height / 2f + 0.1f), facing, new Vector3(width, 0.2f, 0.45f));
        for (int i = -1; i <= 1; i += 2)
            posts.Box(floor + facing * new Vector3(i * (width / 2f - 0.5f), (height + 2.5f) / 2f, 0f), facing, new Vector3(0.4f, height + 2.5f, 0.4f));
        // The side-positive face is handed back through back; the side-negative one is returned.
        back = Face(1f);
        return Face(-1f);
    }

    /// <summary>A standing ring portal with a glowing surface, a base and an optional two-sided sign.</summary>
    public PortalParts Portal(string name, Vector3 floor, Quaternion facing, string label, string sub, Texture view, float scale)
    {
        float s = scale;
        float radius = 5.5f * s;
        float tube = 0.55f * s;
        var go = new GameObject(name);
        go.transform.SetParent(root, false);
        go.transform.SetPositionAndRotation(floor, facing);
        // Raising the centre by radius plus two tubes puts the frame's lowest edge on the floor.
        // At scale 1: 6.6 − 6.05 − 0.55 = 0.
        var centre = new Vector3(0f, radius + tube * 2f, 0f);
        var parts = new PortalParts { Root = go.transform };
        Part(go.transform, "Frame", Torus(radius + tube, tube, 64, 12), Pipe, centre);
        // The glow tube is 12% thicker than the frame and cut into 8 lit arcs, each half filled.
        // RingA uses 3 arcs at 70% and RingB 5 arcs at 60%.
        Part(go.transform, "FrameGlow", Torus(radius + tube, tube * 1.12f, 64, 12, 8, 0.5f), HubGlow, centre);
        parts.RingA = Part(go.transform, "RingA", Torus(radius - 0.2f * s, 0.16f * s, 64, 8, 3, 0.7f), EdgeGlow, centre).transform;
        parts.RingB = Part(go.transform, "RingB", Torus(radius - 0.75f * s, 0.12f * s, 64, 8, 5, 0.6f), Chase[1], centre).transform;
        // The surface's base is black, so all of its colour comes from emission: white through the
        // view texture when one is given, otherwise a dim cyan.
        var surface = MakeMaterial(Color.black, null, 0.2f, view != null ? Color.white : Cyan * 0.6f);
        if (view != null) surface.SetTexture("_EmissionMap", view);
        parts.Surface = surface;
        Part(go.transform, "Surface", Disc(radius - 0.1f * s, 64, false), surface, centre);
        // A second disc wound the other way, with u mirrored, shows the view from behind the same
        // way round.
        Part(go.transform, "SurfaceBack", Disc(radius - 0.1f * s, 64, true), surface, centre);
        Batch(Dark).Box(floor + facing * new Vector3(0f, 0.02f, 0f), facing, new Vector3(radius * 2.6f, 0.04f, 6f * s + 1f));
        foreach (float side in new[] { -1f, 1f })
            Batch(HubGlow).Box(floor + facing * new Vector3(0f, 0.045f, side * (3f * s + 0.5f)), facing, new Vector3(radius * 2.6f, 0.03f, 0.18f));
        Batch(Pipe).Box(floor + facing * new Vector3(0f, 0.25f * s, 0f), facing, new Vector3(radius * 1.1f, 0.5f * s, tube * 3f));
        if (!string.IsNullOrEmpty(label))
        {
            // The sign sits 1.4 × scale above the frame's top.
            var sign = floor + facing * new Vector3(0f, centre.y + radius + tube * 2f + 1.4f * s, 0f);
            Batch(Dark).Box(sign, facing, new Vector3(radius * 2.3f, 2.4f * s, 0.4f));
            Batch(HubGlow).Box(sign + facing * new Vector3(0f, -1.25f * s, 0f), facing, new Vector3(radius * 2.3f, 0.12f, 0.45f));
            foreach (float side in new[] { -1f, 1f })
            {
                var rotation = side < 0f ? facing * Quaternion.Euler(0f, 180f, 0f) : facing;
                Text(label, sign + facing * new Vector3(0f, 0.35f * s, side * 0.25f), rotation, 1.3f * s).transform.SetParent(go.transform, true);
                var subText = Text(sub, sign + facing * new Vector3(0f, -0.7f * s, side * 0.25f), rotation, 0.5f * s);
                var status = subText.GetComponent<TextMeshPro>();
                status.color = new Color(1f, 0.75f, 0.55f);
                subText.transform.SetParent(go.transform, true);
                // Status is the text turned half round (side −1), and StatusBack the other.
                if (side < 0f) parts.Status = status;
                else parts.StatusBack = status;
            }
        }
        // Flushing here makes the portal's batched base and sign appear straight away, along with
        // anything else still waiting in the batches.
        FlushBatches();
        return parts;
    }

    // ------------------------------------------------------------------ primitives

    GameObject Part(Transform parent, string name, Mesh mesh, Material material, Vector3 localPos)
    {
        // Parts keep the given local position under their parent and cast no shadows.
        var part = new GameObject(name);
        part.transform.SetParent(parent, false);
        part.transform.localPosition = localPos;
        part.AddComponent<MeshFilter>().sharedMesh = mesh;
        var r = part.AddComponent<MeshRenderer>();
        r.sharedMaterial = material;
        r.shadowCastingMode = ShadowCastingMode.Off;
        return part;
    }

    /// <summary>
    /// Builds the ring in the XY plane with the tube swept around it. Each row and ring repeats its
    /// first vertex, giving (segments + 1) × (sides + 1) vertices.
    /// </summary>
    public Mesh Torus(float radius, float tube, int segments, int sides, int arcs = 0, float fill = 1f)
    {
        var verts = new List<Vector3>();
        var tris = new List<int>();
        for (int j = 0; j <= segments; j++)
        {
            float angle = j * Mathf.PI * 2 / segments;
            var ring = new Vector3(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius, 0);
            for (int i = 0; i <= sides; i++)
            {
                float a = i * Mathf.PI * 2 / sides;
                verts.Add(ring + ring.normalized * (Mathf.Cos(a) * tube) + Vector3.forward * (Mathf.Sin(a) * tube));
            }
        }
        for (int j = 0; j < segments; j++)
        {
            // With arcs set, a segment is skipped once its fraction within its arc passes fill.
            // With 64 segments, 8 arcs and fill 0.5, each arc keeps 4 of its 8 segments.
            if (arcs > 0 && Mathf.Repeat((j + 0.5f) / segments * arcs, 1f) > fill) continue;
            for (int i = 0; i < sides; i++)
            {
                // k is a vertex on this ring; l is the matching vertex on the next one.
                int k = j * (sides + 1) + i, l = k + sides + 1;
                tris.AddRange(new[] { k, k + 1, l, l, k + 1, l + 1 });
            }
        }
        var mesh = new Mesh { name = "HubRacewayTorus" };
        mesh.SetVertices(verts);
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        Owned.Add(mesh);
        return mesh;
    }

    /// <summary>
    /// A fan around a centre vertex, with a rim that repeats its first point. back reverses the
    /// winding and mirrors u.
    /// </summary>
    Mesh Disc(float radius, int segments, bool back)
    {
        var verts = new List<Vector3> { Vector3.zero };
        var uvs = new List<Vector2> { new Vector2(0.5f, 0.5f) };
        var tris = new List<int>();
        for (int i = 0; i <= segments; i++)
        {
            float a = i * Mathf.PI * 2 / segments;
            verts.Add(new Vector3(Mathf.Cos(a) * radius, Mathf.Sin(a) * radius, 0));
            uvs.Add(new Vector2(0.5f + Mathf.Cos(a) * 0.5f * (back ? -1 : 1), 0.5f + Mathf.Sin(a) * 0.5f));
        }
        for (int i = 1; i <= segments; i++) tris.AddRange(back ? new[] { 0, i, i + 1 } : new[] { 0, i + 1, i });
        var mesh = new Mesh { name = "HubRacewayDisc" };
        mesh.SetVertices(verts);
        mesh.SetUVs(0, uvs);
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        Owned.Add(mesh);
        return mesh;
    }

    /// <summary>
    /// Cubes are unit-sized, so the scale is the size in metres. With collide set, a BoxCollider
    /// and a Metal surface tag are added.
    /// </summary>
    public GameObject Box(string name, Vector3 center, Quaternion rotation, Vector3 size, Material material, bool collide)
    {
        var box = Copy(PrimitiveType.Cube, name);
        box.transform.SetPositionAndRotation(center, rotation);
        box.transform.localScale = size;
        box.GetComponent<MeshRenderer>().sharedMaterial = material;
        if (collide)
        {
            box.AddComponent<BoxCollider>();
            box.AddComponent<SurfaceType>().Material = SurfaceMaterial.Metal;
        }
        return box;
    }

    /// <summary>A copy of one of Unity's own primitives, made from a cached, inactive template without a collider.</summary>
    public GameObject Copy(PrimitiveType type, string name)
    {
        // The null check also catches a template that has since been destroyed, and a new one is
        // made in its place.
        if (!primitives.TryGetValue(type, out var template) || template == null)
        {
            template = GameObject.CreatePrimitive(type);
            // The template's collider is removed at once, so copies come without one. Callers add
            // a collider where they want it.
            Object.DestroyImmediate(template.GetComponent<Collider>());
            // The template stays hidden; each copy is switched on after cloning.
            template.SetActive(false);
            template.transform.SetParent(root, false);
            primitives[type] = template;
        }
        var copy = Object.Instantiate(template, root);
        copy.name = name;
        copy.SetActive(true);
        return copy;
    }

    /// <summary>A centred TextMeshPro label at `position`, turned half round from `rotation`.</summary>
    public GameObject Text(string text, Vector3 position, Quaternion rotation, float size)
    {
        var go = new GameObject("Text");
        go.transform.SetParent(root, false);
        // Every label gets an extra half turn about y, so callers pass the direction the reader
        // looks from.
        go.transform.SetPositionAndRotation(position, rotation * Quaternion.Euler(0, 180, 0));
        var tmp = go.AddComponent<TextMeshPro>();
        if (Font != null) tmp.font = Font;
        tmp.text = text;
        // fontSize is ten times size, in a 60 × 5 box with no wrapping.
        tmp.fontSize = size * 10;
        tmp.alignment = TextAlignmentOptions.Center;
        tmp.enableWordWrapping = false;
        tmp.color = Color.white;
        tmp.rectTransform.sizeDelta = new Vector2(60, 5);
        return go;
    }

    public MeshData Batch(Material m)
    {
        // One buffer per material: everything drawn with a material until the next flush ends up
        // in a single mesh.
        if (!batches.TryGetValue(m, out var batch)) batches[m] = batch = new MeshData();
        return batch;
    }

    /// <summary>A material's batch that gets a collider when flushed.</summary>
    MeshData SolidBatch(Material m)
    {
        if (!solidBatches.TryGetValue(m, out var batch)) solidBatches[m] = batch = new MeshData();
        return batch;
    }

    /// <summary>
    /// Empty buffers are skipped. Both dictionaries are then cleared, so later calls start new
    /// meshes rather than adding to ones already spawned.
    /// </summary>
    public void FlushBatches()
    {
        foreach (var pair in batches)
            if (!pair.Value.Empty) Spawn("Parts", pair.Value, pair.Key, false);
        foreach (var pair in solidBatches)
            if (!pair.Value.Empty) Spawn("Solid", pair.Value, pair.Key, true);
        batches.Clear();
        solidBatches.Clear();
    }

    /// <summary>
    /// With a null material the object gets only a collider, which is how the fence stays
    /// invisible. Renderer-only objects cast no shadows.
    /// </summary>
    void Spawn(string name, MeshData data, Material material, bool collide, SurfaceMaterial surface = SurfaceMaterial.Metal)
    {
        var go = new GameObject(name);
        go.transform.SetParent(root, false);
        var mesh = data.ToMesh("HubRaceway" + name);
        Owned.Add(mesh);
        if (material != null)
        {
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            if (!collide) renderer.shadowCastingMode = ShadowCastingMode.Off;
        }
        if (collide)
        {
            go.AddComponent<MeshCollider>().sharedMesh = mesh;
            go.AddComponent<SurfaceType>().Material = surface;
        }
    }

    /// <summary>
    /// What Pad hands back: the edge material, the pad colour and the floating sign's transform.
    /// </summary>
    public sealed class PadParts
    {
        public Material Edge;
        public Color Color;
        public Transform Holo;
    }

    /// <summary>
    /// What Portal hands back. The status texts stay null when no label is given.
    /// </summary>
    public sealed class PortalParts
    {
        public Transform Root;
        public Transform RingA;
        public Transform RingB;
        public Material Surface;
        public TextMeshPro Status;
        public TextMeshPro StatusBack;
    }

    /// <summary>Vertices, UVs and triangles headed for one mesh.</summary>
    public sealed class MeshData
    {
        readonly List<Vector3> verts = new();
        readonly List<Vector2> uvs = new();
        readonly List<int> tris = new();

        /// <summary>
        /// True until a strip, sweep, quad or box has added a triangle.
        /// </summary>
        public bool Empty => tris.Count == 0;

        /// <summary>A ribbon between two cross-section points, swept from track sample `from` to `to`.</summary>
        public void Strip(Track track, Vector2 a, Vector2 b, float u0, float u1, float vPerMetre, int from, int to, bool when = true)
        {
            if (!when) return;
            // An empty or reversed range adds nothing.
            if (to <= from) return;
            int first = verts.Count;
            for (int i = from; i <= to; i++)
            {
                float v = i * track.Step * vPerMetre;
                verts.Add(track.At(i, a.x, a.y)); uvs.Add(new Vector2(u0, v));
                verts.Add(track.At(i, b.x, b.y)); uvs.Add(new Vector2(u1, v));
            }
            for (int i = 0; i < to - from; i++)
            {
                int k = first + i * 2;
                // Each step joins rows i and i + 1 with two triangles: a(i), a(i+1), b(i+1) and
                // a(i), b(i+1), b(i).
                tris.AddRange(new[] { k, k + 2, k + 3, k, k + 3, k + 1 });
            }
        }

        /// <summary>A ribbon between points `ka` and `kb` of each outline; outlines[j] belongs to track sample from + j.</summary>
        public void Sweep(Track track, List<Vector2>[] outlines, int ka, int kb, int from, float u0, float u1, float vPerMetre)
        {
            int first = verts.Count;
            for (int j = 0; j < outlines.Length; j++)
            {
                var a = outlines[j][ka];
                var b = outlines[j][kb];
                float v = (from + j) * track.Step * vPerMetre;
                verts.Add(track.At(from + j, a.x, a.y)); uvs.Add(new Vector2(u0, v));
                verts.Add(track.At(from + j, b.x, b.y)); uvs.Add(new Vector2(u1, v));
            }
            for (int j = 0; j < outlines.Length - 1; j++)
            {
                int k = first + j * 2;
                tris.AddRange(new[] { k, k + 2, k + 3, k, k + 3, k + 1 });
            }
        }

        /// <summary>
        /// Each call adds four new vertices, so faces never share vertices and RecalculateNormals
        /// leaves their edges hard.
        /// </summary>
        public void Quad(Vector3 bl, Vector3 tl, Vector3 tr, Vector3 br)
        {
            int at = verts.Count;
            verts.Add(bl); verts.Add(tl); verts.Add(tr); verts.Add(br);
            uvs.Add(new Vector2(0, 0)); uvs.Add(new Vector2(0, 1)); uvs.Add(new Vector2(1, 1)); uvs.Add(new Vector2(1, 0));
            tris.AddRange(new[] { at, at + 1, at + 2, at, at + 2, at + 3 });
        }

        /// <summary>A flat quad centred on `center`, spanning `right` by `up`.</summary>
        public void Quad(Vector3 center, Vector3 right, Vector3 up, float width, float height, bool flipU)
        {
            // The quad is width by height, centred on center; flipU swaps u = 0 and u = 1 left to
            // right.
            var r = right.normalized * (width / 2);
            var u = up.normalized * (height / 2);
            int at = verts.Count;
            verts.Add(center - r - u); verts.Add(center - r + u); verts.Add(center + r + u); verts.Add(center + r - u);
            float a = flipU ? 1f : 0f, b = flipU ? 0f : 1f;
            uvs.Add(new Vector2(a, 0)); uvs.Add(new Vector2(a, 1)); uvs.Add(new Vector2(b, 1)); uvs.Add(new Vector2(b, 0));
            tris.AddRange(new[] { at, at + 1, at + 2, at, at + 2, at + 3 });
        }

        /// <summary>
        /// The six faces come from six Quads along the rotated half-axes, each wound to face
        /// outward.
        /// </summary>
        public void Box(Vector3 center, Quaternion rotation, Vector3 size)
        {
            var x = rotation * Vector3.right * (size.x / 2);
            var y = rotation * Vector3.up * (size.y / 2);
            var z = rotation * Vector3.forward * (size.z / 2);
            Quad(center - z - x - y, center - z - x + y, center - z + x + y, center - z + x - y);
            Quad(center + z + x - y, center + z + x + y, center + z - x + y, center + z - x - y);
            Quad(center - x + z - y, center - x + z + y, center - x - z + y, center - x - z - y);
            Quad(center + x - z - y, center + x - z + y, center + x + z + y, center + x + z - y);
            Quad(center + y - z - x, center + y + z - x, center + y + z + x, center + y - z + x);
            Quad(center - y + z - x, center - y - z - x, center - y - z + x, center - y + z + x);
        }

        public Mesh ToMesh(string name)
        {
            var mesh = new Mesh { name = name };
            // 32-bit indices, because one batch can hold more than 65,535 vertices.
            mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
