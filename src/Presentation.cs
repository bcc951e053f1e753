/*
 * Sound posts a named event to the sound engine on the player camera's object and ignores any
 * failure. Fx spawns short-lived visual objects, under root or parented to a car, and records each
 * as a Live entry with birth time, lifetime and a per-frame delegate; Tick, called once per frame,
 * turns elapsed time into a 0-to-1 progress t, runs the delegate, and destroys entries that reach
 * 1 or whose object is gone, while Clear destroys them all. Hud builds a hidden overlay canvas of
 * seven text fields that Show fills and toggles.
 */
using System;
using System.Collections.Generic;
using Pigeon.Movement;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace HubRaceway
{
    internal static class Sound
    {
        public static void Play(string evt)
        {
            // Does nothing when no PlayerLook instance exists, so sounds requested before the
            // player is set up are dropped.
            try { if (PlayerLook.Instance != null) AkUnitySoundEngine.PostEvent(evt, PlayerLook.Instance.gameObject); }
            catch (Exception) { }
        }
    }

    // Presentation only: shockwave rings, ribbons, spark bursts and shield rings;
    // no physics, no networking.
    internal sealed class Fx
    {
        private readonly Builder builder;
        private readonly Transform root;
        private readonly List<Live> live = new List<Live>();
        private Mesh ring, thinRing;

        public Fx(Builder builder, Transform root) { this.builder = builder; this.root = root; }
        /// <summary>
        /// Built once on first use and then shared by every wave object as its sharedMesh.
        /// </summary>
        private Mesh RingMesh { get { return ring != null ? ring : ring = builder.Torus(1f, 0.06f, 64, 8, 0, 1); } }
        private Mesh ThinRingMesh { get { return thinRing != null ? thinRing : thinRing = builder.Torus(1f, 0.03f, 48, 6, 6, 0.7f); } }

        private Live Add(GameObject go, float life, Action<Live, float> tick)
        {
            go.transform.SetParent(root, true);
            Live l = new Live { Go = go, Born = Time.time, Life = life, Tick = tick };
            live.Add(l);
            // Running the delegate at t = 0 gives the object its starting pose and scale before it
            // is first drawn.
            tick(l, 0f);
            return l;
        }

        private GameObject MeshObject(string name, Mesh mesh, Material material)
        {
            GameObject go = new GameObject(name);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = material;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            return go;
        }

        // A shockwave ring on the surface given, thick at first, thin by the end.
        public void Wave(Vector3 at, Vector3 normal, Material material, float from, float to, float seconds)
        {
            GameObject go = MeshObject("FxWave", RingMesh, material);
            go.transform.SetPositionAndRotation(at, Quaternion.FromToRotation(Vector3.forward, normal));
            Add(go, seconds, delegate(Live l, float t)
            {
                // Ease-out: at t = 0.5 the ring has covered 75% of the way from its start size to
                // its end size.
                float e = 1f - (1f - t) * (1f - t);
                float size = Mathf.Lerp(from, to, e);
                // Thickness shrinks from full to 15%, but grows for rings larger than 12.5 units,
                // e.g. a size of 50 is four times thicker, so wide rings stay visible.
                float girth = Mathf.Lerp(1f, 0.15f, t) * Mathf.Max(1f, size * 0.08f);
                l.Go.transform.localScale = new Vector3(size, size, girth * 6f);
            });
        }

        // Sparks thrown out in all directions, pulled down by gravity.
        public void Debris(Vector3 at, Material material, int count, float speed, float size)
        {
            for (int i = 0; i < count; i++)
            {
                GameObject go = builder.Copy(PrimitiveType.Cube, "FxBit");
                go.GetComponent<MeshRenderer>().sharedMaterial = material;
                go.transform.position = at;
                // Each bit draws its own random velocity, spin and size, captured by the delegate
                // below.
                Vector3 v = UnityEngine.Random.onUnitSphere * speed * UnityEngine.Random.Range(0.5f, 1f);
                Vector3 spin = UnityEngine.Random.onUnitSphere * 720f;
                float s = size * UnityEngine.Random.Range(0.5f, 1.2f);
                Vector3 start = at;
                Add(go, 0.9f, delegate(Live l, float t)
                {
                    // k is elapsed seconds, so position follows start + v·k + ½·g·k²; after 0.5 s
                    // default gravity has pulled a bit about 1.2 units down.
                    float k = t * l.Life;
                    l.Go.transform.position = start + v * k + Physics.gravity * (0.5f * k * k);
                    l.Go.transform.rotation = Quaternion.Euler(spin * k);
                    // Size shrinks linearly to zero across the 0.9 s life.
                    l.Go.transform.localScale = Vector3.one * s * (1f - t);
                });
            }
        }

        // Two ribbons off the back of a car.
        public void Trails(Transform car, Material material, float seconds, float width)
        {
            foreach (float side in new[] { -1.1f, 1.1f })
            {
                GameObject go = new GameObject("FxTrail");
                // With local coordinates the two ribbons sit 1.1 units either side, 0.6 up and 2.2
                // behind the car's origin, and follow it.
                go.transform.SetParent(car, false);
                go.transform.localPosition = new Vector3(side, 0.6f, -2.2f);
                TrailRenderer t = go.AddComponent<TrailRenderer>();
                t.time = 0.45f;
                t.startWidth = width;
                t.endWidth = 0f;
                t.minVertexDistance = 0.3f;
                t.sharedMaterial = material;
                t.shadowCastingMode = ShadowCastingMode.Off;
                // The empty delegate does nothing; the entry exists only so Tick destroys the
                // trail after its lifetime, or drops it if the car is destroyed first.
                Live l = new Live { Go = go, Born = Time.time, Life = seconds, Tick = delegate { } };
                live.Add(l);
            }
        }

        // Three spinning rings around a car, pulsing and fading out at the end.
        public void Bubble(Transform car, Material material, float seconds, float radius)
        {
            for (int k = 0; k < 3; k++)
            {
                GameObject go = MeshObject("FxBubble", ThinRingMesh, material);
                go.transform.SetParent(car, false);
                go.transform.localPosition = Vector3.up * 0.8f;
                go.transform.localScale = Vector3.one * radius;
                // Each ring gets its own tilt, spin rate (160, 230 and 300 degrees per second) and
                // pulse phase so the three never line up.
                Quaternion axis = Quaternion.Euler(k * 60f, k * 45f, 0f);
                float speed = 160f + k * 70f;
                float phase = k;
                // Unlike Add, the delegate is not run at creation, so the ring shows the radius
                // scale set above until the first Tick.
                Live l = new Live { Go = go, Born = Time.time, Life = seconds };
                l.Tick = delegate(Live x, float t)
                {
                    x.Go.transform.localRotation = axis * Quaternion.Euler(0f, (Time.time - x.Born) * speed, 0f) * Quaternion.Euler(90f, 0f, 0f);
                    float pulse = 1f + 0.06f * Mathf.Sin(Time.time * 18f + phase);
                    // Fades over the last 15% of life: t = 0.925 gives half size, floored at 5% so
                    // the ring never collapses to zero.
                    float fade = t > 0.85f ? (1f - t) / 0.15f : 1f;
                    x.Go.transform.localScale = Vector3.one * radius * pulse * Mathf.Max(fade, 0.05f);
                };
                live.Add(l);
            }
        }

        // The game's own speed-gate burst for a strike or a collision.
        public void Burst(Vector3 at, Quaternion rotation, float size)
        {
            try { BurstEffect.InitializeObjectPosition(Global.Instance.SpeedGateEffect, at, rotation, size); }
            catch (Exception) { }
        }

        public void Tick()
        {
            float now = Time.time;
            // Walking backwards lets RemoveAt run without skipping the next entry.
            for (int i = live.Count - 1; i >= 0; i--)
            {
                Live l = live[i];
                float t = (now - l.Born) / l.Life;
                // Objects destroyed elsewhere, such as trails on a removed car, compare equal to
                // null and are dropped here.
                if (l.Go == null || t >= 1f)
                {
                    if (l.Go != null) UnityEngine.Object.Destroy(l.Go);
                    live.RemoveAt(i);
                    continue;
                }
                l.Tick?.Invoke(l, t);
            }
        }

        public void Clear()
        {
            foreach (Live l in live) if (l.Go != null) UnityEngine.Object.Destroy(l.Go);
            live.Clear();
        }

        private sealed class Live
        {
            public GameObject Go;
            public float Born, Life;
            public Action<Live, float> Tick;
        }
    }

    // The on-screen race display.
    internal sealed class Hud
    {
        private readonly GameObject canvas;
        private readonly TextMeshProUGUI top, list, center, banner, item, flash, lights;

        public Hud(TMP_FontAsset font)
        {
            canvas = new GameObject("QuadsHubRacewayHud");
            Canvas c = canvas.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            // With matchWidthOrHeight at 1 the layout scales by screen height against the 1080
            // reference, so positions below are in 1080-high units.
            c.sortingOrder = 40;
            CanvasScaler s = canvas.AddComponent<CanvasScaler>();
            s.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            s.referenceResolution = new Vector2(1920f, 1080f);
            s.matchWidthOrHeight = 1f;

            top = Make(font, "Top", new Vector2(0.5f, 1f), new Vector2(0f, -150f), new Vector2(1000f, 160f), 34f, TextAlignmentOptions.Top);
            list = Make(font, "Standings", new Vector2(1f, 0.5f), new Vector2(-40f, 80f), new Vector2(420f, 520f), 28f, TextAlignmentOptions.TopRight);
            lights = Make(font, "Lights", new Vector2(0.5f, 0.5f), new Vector2(0f, 230f), new Vector2(900f, 160f), 120f, TextAlignmentOptions.Center);
            center = Make(font, "Center", new Vector2(0.5f, 0.5f), new Vector2(0f, 100f), new Vector2(1400f, 200f), 110f, TextAlignmentOptions.Center);
            banner = Make(font, "Banner", new Vector2(0.5f, 1f), new Vector2(0f, -300f), new Vector2(1400f, 220f), 30f, TextAlignmentOptions.Top);
            item = Make(font, "Item", new Vector2(0.5f, 0f), new Vector2(0f, 200f), new Vector2(1000f, 140f), 54f, TextAlignmentOptions.Bottom);
            flash = Make(font, "Flash", new Vector2(0.5f, 0.5f), new Vector2(0f, -120f), new Vector2(1400f, 120f), 52f, TextAlignmentOptions.Center);
            lights.outlineWidth = 0.1f;
            // Starts hidden; Show activates it once any text is non-empty.
            canvas.SetActive(false);
        }

        private TextMeshProUGUI Make(TMP_FontAsset font, string name, Vector2 anchor, Vector2 pos, Vector2 size, float fontSize, TextAlignmentOptions align)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(canvas.transform, false);
            TextMeshProUGUI t = go.AddComponent<TextMeshProUGUI>();
            if (font != null) t.font = font;
            t.fontSize = fontSize;
            t.alignment = align;
            t.color = Color.white;
            t.outlineWidth = 0.22f;
            t.outlineColor = new Color32(0, 0, 0, 255);
            t.raycastTarget = false;
            t.enableWordWrapping = true;
            RectTransform r = t.rectTransform;
            r.anchorMin = r.anchorMax = anchor;
            // Pivot equals anchor, so pos offsets from that same screen edge: Top sits with its
            // top edge 150 units below the top of the screen.
            r.pivot = new Vector2(anchor.x, anchor.y);
            r.anchoredPosition = pos;
            r.sizeDelta = size;
            return t;
        }

        public void Show(string topText, string listText, string lightsText, string centerText, string bannerText, string itemText, string flashText)
        {
            bool any = !string.IsNullOrEmpty(topText) || !string.IsNullOrEmpty(listText) || !string.IsNullOrEmpty(lightsText) ||
                !string.IsNullOrEmpty(centerText) || !string.IsNullOrEmpty(bannerText) || !string.IsNullOrEmpty(itemText) || !string.IsNullOrEmpty(flashText);
            // When every text is empty the canvas is hidden and the old texts are left in place,
            // to be overwritten on the next non-empty call.
            if (canvas.activeSelf != any) canvas.SetActive(any);
            if (!any) return;
            Set(top, topText);
            Set(list, listText);
            Set(lights, lightsText);
            Set(center, centerText);
            Set(banner, bannerText);
            Set(item, itemText);
            Set(flash, flashText);
        }

        private static void Set(TextMeshProUGUI t, string text)
        {
            // Null becomes empty, and the text is assigned only when it differs, skipping
            // redundant updates when Show repeats the same text.
            text = text ?? "";
            if (t.text != text) t.text = text;
        }

        /// <summary>
        /// Destroying the canvas also destroys every text field under it.
        /// </summary>
        public void Destroy() { if (canvas != null) UnityEngine.Object.Destroy(canvas); }
    }
}
