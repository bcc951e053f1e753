/*
 * Gathers facts about the scene outside the raceway and writes them to text files, PNG images or
 * the plugin log. Materials ranks materials by renderer size. Clearance tests a box at track
 * samples against colliders and renderers. Run drops stacked downward rays over a grid to list
 * every surface height. Render features are found by reflection on the current pipeline.
 * RenderWithout and Photos switch chosen features off for one camera render and turn them back on
 * in a finally block. The long scans are coroutines that yield every few iterations, so the work
 * spreads over several frames.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace HubRaceway;

// Development observation tools that look at the game's state and write what they find to files.
internal static class Probe
{
    // The render features, found once and reused by RenderWithout.
    private static List<UnityEngine.Object> cachedFeatures;

    /// <summary>
    /// Ranks the materials of enabled mesh renderers outside the raceway by a rough weight and
    /// writes one line per material to a text file in the BepInEx root.
    /// </summary>
    public static void Materials(Transform raceway)
    {
        Dictionary<Material, float> area = new Dictionary<Material, float>();
        foreach (MeshRenderer renderer in UnityEngine.Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None))
        {
            if (renderer.transform.IsChildOf(raceway) || !renderer.enabled) continue;
            // The diagonal of the world bounds stands in for size: a renderer whose bounds measure
            // 3 by 4 by 12 adds 13 to each of its materials.
            float size = renderer.bounds.size.magnitude;
            foreach (Material material in renderer.sharedMaterials)
            {
                if (material == null) continue;
                // A material that appears in several slots or on several renderers adds the size
                // once for each appearance.
                area[material] = (area.TryGetValue(material, out float total) ? total : 0f) + size;
            }
        }
        List<KeyValuePair<Material, float>> ranked = new(area);
        // Sorted by weight in descending order, so the heaviest material is first.
        ranked.Sort((x, y) => y.Value.CompareTo(x.Value));
        StringBuilder sb = new StringBuilder();
        foreach (KeyValuePair<Material, float> entry in ranked)
        {
            Material material = entry.Key;
            // Each line holds the weight rounded to a whole number, the material name and the
            // shader name (or ?), then the texture and its size, the base colour and an emissive
            // mark when they apply.
            sb.Append(entry.Value.ToString("0", CultureInfo.InvariantCulture)).Append(" | ")
                .Append(material.name).Append(" | ").Append(material.shader != null ? material.shader.name : "?");
            // _BaseMap is used when the material has that property; otherwise the texture comes
            // from mainTexture.
            Texture texture = material.HasProperty("_BaseMap") ? material.GetTexture("_BaseMap") : material.mainTexture;
            if (texture != null) sb.Append(" | ").Append(texture.name).Append(' ').Append(texture.width).Append('x').Append(texture.height);
            if (material.HasProperty("_BaseColor")) sb.Append(" | ").Append(material.GetColor("_BaseColor"));
            if (material.IsKeywordEnabled("_EMISSION")) sb.Append(" | emissive");
            sb.AppendLine();
        }
        string file = Path.Combine(BepInEx.Paths.BepInExRootPath, "hubraceway-materials-list.txt");
        File.WriteAllText(file, sb.ToString());
        Plugin.Log.LogInfo($"Hub Raceway: {ranked.Count} materials written to {file}");
    }

    // Lists what lies within the track's footprint outside the raceway: colliders without a rigidbody
    // and renderers, sampled along the track and reported wherever the list changes.
    public static IEnumerator Clearance(Transform raceway, Track track)
    {
        // Candidates are collected once, before sampling: enabled mesh or skinned mesh renderers
        // on active objects outside the raceway.
        List<Renderer> parts = new List<Renderer>();
        foreach (Renderer renderer in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
        {
            if (renderer.transform.IsChildOf(raceway) || !renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
            if (!(renderer is MeshRenderer or SkinnedMeshRenderer)) continue;
            // Very large renderers would show up at every sample.
            if (renderer.bounds.size.magnitude <= 400f) parts.Add(renderer);
        }
        // The overlap buffer holds 64 colliders, so colliders beyond that at one sample go
        // unreported.
        Collider[] hits = new Collider[64];
        int found = 0;
        string last = null;
        // Only every second track sample is tested.
        for (int i = 0; i < track.Count; i += 2)
        {
            // Tunnel samples use a band 19 high instead of 9 and the tube half-width for reach,
            // plus a 1.5 margin past the edge; the offset passed to At is 3.5 for 9 and 8.5 for
            // 19.
            float width = track.InTunnel(i) ? 19f : 9f;
            float reach = (track.InTunnel(i) ? Track.TubeHalfWidth : Track.HalfWidth) + 1.5f;
            Vector3 centre = track.At(i, 0f, width / 2f - 1f);
            Vector3 halfExtents = new Vector3(reach, width / 2f, track.Step);
            List<string> here = new List<string>();
            // All layers are queried and triggers are ignored, with the box rotated to the
            // sample's facing.
            int count = Physics.OverlapBoxNonAlloc(centre, halfExtents, hits, track.Facing(i), ~0, QueryTriggerInteraction.Ignore);
            for (int j = 0; j < count; j++)
            {
                Collider collider = hits[j];
                // Colliders under the raceway or attached to a rigidbody are left out.
                if (collider.transform.IsChildOf(raceway) || collider.attachedRigidbody != null) continue;
                here.Add("collider " + collider.name);
            }
            // A coarse world-aligned bounds test comes first, then a finer test in the sample's
            // rotated frame.
            Bounds zone = new Bounds(centre, new Vector3(reach * 2f, width, reach * 2f));
            foreach (Renderer part in parts)
            {
                if (!part.bounds.Intersects(zone)) continue;
                // The bounds point nearest the centre is turned into the sample's frame. The
                // renderer counts when that point is within reach sideways and inside the height
                // band. No limit along the track is checked.
                Vector3 point = part.bounds.ClosestPoint(centre);
                Vector3 local = Quaternion.Inverse(track.Facing(i)) * (point - centre);
                if (Mathf.Abs(local.x) < reach && local.y > -width / 2f && local.y < width / 2f) here.Add("mesh " + part.name);
            }
            // Duplicates are removed and at most six names are kept; an empty sample gives null.
            string summary = here.Count == 0 ? null : string.Join(", ", here.Distinct().Take(6));
            // A line is logged only when the summary differs from the previous tested sample, so a
            // stretch with the same obstacles logs once. An empty sample resets last to null, so
            // the same list after a gap is logged again.
            if (summary != null && summary != last)
            {
                Vector3 position = track.Pos[i];
                // The round fraction is the sample index over the sample count; for example,
                // sample 250 of 1000 prints 0.250.
                Plugin.Log.LogInfo(string.Format(CultureInfo.InvariantCulture, "Hub Raceway clearance: sample {0} ({1:0.000} round) at {2:0},{3:0},{4:0}: {5}", i, i / (float)track.Count, position.x, position.y, position.z, summary));
                found++;
            }
            last = summary;
            // Yields a frame whenever i is a multiple of 40, which is every 20 tested samples.
            if (i % 40 == 0) yield return null;
        }
        Plugin.Log.LogInfo($"Hub Raceway clearance: done, {found} places");
        // Named parts of the hub, listed with their bounds.
        HashSet<string> deck = new HashSet<string> { "Thrusters", "Front", "polySurface13", "CableCarRails", "Krask", "ring3", "ring4", "Atmos" };
        // Only exact name matches are listed. Renderers come from parts, so the enabled, active
        // and 400 size filters still apply to them.
        foreach (Collider collider in UnityEngine.Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
        {
            if (!deck.Contains(collider.name) || collider.transform.IsChildOf(raceway)) continue;
            Plugin.Log.LogInfo($"Hub Raceway clearance: collider {collider.name} ({collider.GetType().Name}, layer {collider.gameObject.layer}) {collider.bounds.min.ToString("0")} to {collider.bounds.max.ToString("0")} under {(collider.transform.parent != null ? collider.transform.parent.name : "-")}");
        }
        foreach (Renderer renderer in parts)
        {
            if (!deck.Contains(renderer.name)) continue;
            Plugin.Log.LogInfo($"Hub Raceway clearance: mesh {renderer.name} {renderer.bounds.min.ToString("0")} to {renderer.bounds.max.ToString("0")} under {(renderer.transform.parent != null ? renderer.transform.parent.name : "-")}");
        }
    }

    // Finds every render feature in the current pipeline's renderer data, active or not.
    private static List<UnityEngine.Object> Features()
    {
        List<UnityEngine.Object> result = new List<UnityEngine.Object>();
        object pipeline = UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline;
        if (pipeline == null) return result;
        // A private array field, read by reflection.
        System.Reflection.FieldInfo field = pipeline.GetType().GetField("m_RendererDataList",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
        // Returns an empty list when there is no current pipeline or when the field is absent or
        // not an array.
        if (field?.GetValue(pipeline) is not Array rendererData) return result;
        foreach (object data in rendererData)
        {
            if (data == null) continue;
            System.Reflection.PropertyInfo property = data.GetType().GetProperty("rendererFeatures");
            // Renderer data without a readable rendererFeatures collection is skipped.
            if (property?.GetValue(data) is not System.Collections.IEnumerable features) continue;
            foreach (object entry in features)
            {
                // Unity's null check also drops destroyed feature entries.
                if (entry is UnityEngine.Object feature && feature != null) result.Add(feature);
            }
        }
        return result;
    }

    // The features' switches, reached by reflection.
    private static bool IsActive(UnityEngine.Object feature)
    {
        // A feature type with no isActive property counts as active.
        return (bool?)feature.GetType().GetProperty("isActive")?.GetValue(feature) ?? true;
    }

    private static void SetActive(UnityEngine.Object feature, bool on)
    {
        // When the type has no SetActive method, the call does nothing.
        feature.GetType().GetMethod("SetActive")?.Invoke(feature, new object[] { on });
    }

    /// <summary>
    /// Logs each feature's name, type, and whether it is on or off.
    /// </summary>
    public static void LogFeatures()
    {
        foreach (UnityEngine.Object feature in Features())
            Plugin.Log.LogInfo($"Hub Raceway: render feature {feature.name} ({feature.GetType().Name}) {(IsActive(feature) ? "on" : "off")}");
    }

    // Renders the camera once with the named passes turned off, and turns them on again afterwards.
    public static void RenderWithout(Camera cam, string[] passes)
    {
        // Features are looked up on the first call only, while Photos looks them up again for
        // every shot.
        if (cachedFeatures == null) cachedFeatures = Features();
        List<UnityEngine.Object> switched = new();
        foreach (UnityEngine.Object feature in cachedFeatures)
        {
            if (feature == null || !IsActive(feature)) continue;
            // A pass matches by exact feature name or exact type name. Only features that were on
            // are switched, so only those are turned back on.
            if (!passes.Any(h => feature.name == h || feature.GetType().Name == h)) continue;
            SetActive(feature, false);
            switched.Add(feature);
        }
        // The finally block restores the features even when Render throws.
        try { cam.Render(); }
        finally { foreach (UnityEngine.Object feature in switched) SetActive(feature, true); }
    }

    // Photos from a list of shots. Shots are "name x y z yaw pitch" with an optional sixth number for
    // field of view; lines starting with # are skipped, and "# hide a,b" names render features that are
    // switched off while each photo is taken.
    public static string[] HideInPhotos = Array.Empty<string>();

    private struct Shot
    {
        public string[] Fields;
    }

    /// <summary>
    /// Parses with the invariant culture, so decimals take a dot; a malformed field throws and ends
    /// the coroutine.
    /// </summary>
    private static float Number(int i, ref Shot shot) => float.Parse(shot.Fields[i], CultureInfo.InvariantCulture);

    /// <summary>
    /// Renders each shot with a disabled camera into a 1920 by 1080 texture. Each image is saved as
    /// a PNG named after the shot's first field, in a photos folder under the BepInEx root.
    /// </summary>
    public static IEnumerator Photos(string[] lines)
    {
        string directory = Path.Combine(BepInEx.Paths.BepInExRootPath, "hubraceway-photos");
        Directory.CreateDirectory(directory);
        GameObject holder = new GameObject("HubRacewayPhoto");
        Camera cam = holder.AddComponent<Camera>();
        cam.enabled = false;
        cam.nearClipPlane = 0.2f;
        cam.farClipPlane = 6000f;
        // The culling mask leaves out layers 5, 6 and 10 and keeps every other layer.
        cam.cullingMask = ~((1 << 5) | (1 << 6) | (1 << 10));
        Camera main = Camera.main;
        // The clear flags and background colour are copied from the main camera when one exists.
        if (main != null) { cam.clearFlags = main.clearFlags; cam.backgroundColor = main.backgroundColor; }
        RenderTexture target = new RenderTexture(1920, 1080, 24) { antiAliasing = 4 };
        Texture2D grab = new Texture2D(1920, 1080, TextureFormat.RGB24, false);
        cam.targetTexture = target;
        try
        {
            foreach (string entry in lines)
            {
                // A hide line replaces the list for all following shots, and the list stays in the
                // static field after the photos end.
                if (entry.StartsWith("# hide "))
                {
                    // Cuts off the seven-character prefix and splits on commas without trimming,
                    // so any spaces stay part of the names.
                    HideInPhotos = entry.Substring(7).Split(',');
                    continue;
                }
                Shot shot = new Shot { Fields = entry.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries) };
                // Lines with fewer than six fields, and lines whose first field starts with #, are
                // skipped.
                if (shot.Fields.Length < 6 || shot.Fields[0].StartsWith("#")) continue;
                // Field 5 is pitch about x and field 4 is yaw about y, with no roll. For example,
                // "gate 10 50 -20 90 15" stands at (10, 50, -20), turned 90 degrees and tilted
                // down 15 degrees.
                holder.transform.SetPositionAndRotation(new Vector3(Number(1, ref shot), Number(2, ref shot), Number(3, ref shot)), Quaternion.Euler(Number(5, ref shot), Number(4, ref shot), 0f));
                // The field of view defaults to 70 when no sixth number follows the name.
                cam.fieldOfView = shot.Fields.Length > 6 ? Number(6, ref shot) : 70f;
                yield return new WaitForEndOfFrame();
                List<UnityEngine.Object> system = new();
                foreach (UnityEngine.Object feature in Features())
                {
                    // Unlike RenderWithout, names match by substring, empty names are ignored, and
                    // features are looked up afresh for each shot.
                    if (IsActive(feature) && HideInPhotos.Any(h => h.Length > 0 && (feature.name.Contains(h) || feature.GetType().Name.Contains(h))))
                    {
                        SetActive(feature, false);
                        system.Add(feature);
                    }
                }
                try { cam.Render(); }
                finally { foreach (UnityEngine.Object feature in system) SetActive(feature, true); }
                // ReadPixels reads from the active render texture, so target is made active for
                // the copy and the previous texture is put back.
                RenderTexture previous = RenderTexture.active;
                RenderTexture.active = target;
                grab.ReadPixels(new Rect(0, 0, 1920, 1080), 0, 0);
                grab.Apply(false);
                RenderTexture.active = previous;
                // A repeated shot name overwrites the earlier file.
                File.WriteAllBytes(Path.Combine(directory, shot.Fields[0] + ".png"), grab.EncodeToPNG());
                Plugin.Log.LogInfo($"Hub Raceway: photo {shot.Fields[0]}");
            }
        }
        finally
        {
            // Released even when a shot line doesn't read, which ends the photos early.
            cam.targetTexture = null;
            UnityEngine.Object.Destroy(target);
            UnityEngine.Object.Destroy(grab);
            UnityEngine.Object.Destroy(holder);
        }
        Plugin.Log.LogInfo("Hub Raceway: photos done");
    }

    /// <summary>
    /// Casts stacked downward rays over an x/z grid and writes one line per column, listing every
    /// surface height found outside the raceway from highest to lowest.
    /// </summary>
    public static IEnumerator Run(Transform raceway, float minX, float maxX, float minZ, float maxZ, float step)
    {
        string file = Path.Combine(BepInEx.Paths.BepInExRootPath, "hubraceway-probe.txt");
        StringBuilder sb = new();
        sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "# grid {0} {1} {2} {3} {4}", minX, maxX, minZ, maxZ, step));
        int rays = 0;
        for (float x = minX; x <= maxX; x += step)
        {
            for (float z = minZ; z <= maxZ; z += step)
            {
                List<float> surfaces = new();
                // Each ray starts at height 800, and its length always reaches down to -400.
                float fromY = 800f;
                // Thin single-sided meshes are missed from behind unless back-facing hits count as
                // well, so they are counted while walking down through every surface.
                bool backfaces = Physics.queriesHitBackfaces;
                Physics.queriesHitBackfaces = true;
                // A column takes at most 60 hits.
                for (int depth = 0; depth < 60; depth++)
                {
                    if (!Physics.Raycast(new Vector3(x, fromY, z), Vector3.down, out RaycastHit hit, fromY + 400f, ~0, QueryTriggerInteraction.Ignore)) break;
                    // Raceway hits are not recorded, but the walk still continues below them; a
                    // null raceway counts every hit.
                    if (raceway == null || !hit.collider.transform.IsChildOf(raceway))
                    {
                        // Only colliders without a rigidbody count as surfaces.
                        if (hit.collider.attachedRigidbody == null) surfaces.Add(hit.point.y);
                    }
                    // The next ray starts 0.05 below the hit so the same surface is not hit again.
                    fromY = hit.point.y - 0.05f;
                }
                // The global backface setting is restored after each column.
                Physics.queriesHitBackfaces = backfaces;
                // Columns with no surface are left out of the file.
                if (surfaces.Count == 0) continue;
                surfaces.Sort((a, b) => b.CompareTo(a));
                // Each line gives x and z as whole numbers, then the heights to one decimal.
                sb.Append(x.ToString("0", CultureInfo.InvariantCulture)).Append(' ').Append(z.ToString("0", CultureInfo.InvariantCulture));
                foreach (float y in surfaces) sb.Append(' ').Append(y.ToString("0.0", CultureInfo.InvariantCulture));
                sb.Append('\n');
            }
            // Yields a frame after every 20 x columns.
            if (++rays % 20 == 0) yield return null;
        }
        File.WriteAllText(file, sb.ToString());
        Plugin.Log.LogInfo($"Hub Raceway: probe written to {file}");
    }
}
