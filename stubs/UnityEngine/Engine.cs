// Stand-in for Unity's player loop and Time. The host (example/, a test) calls Engine.Frame once a frame:
// time moves on, FixedUpdate and Update run on the live behaviours, coroutines step and pending destroys
// are carried out.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        public static float time => (float)timeAsDouble;
        public static double timeAsDouble { get; internal set; }
        /// <summary>
        /// This matches time in this stub because there is no time scale; in Unity the two drift
        /// apart whenever Time.timeScale is not 1.
        /// </summary>
        public static float unscaledTime => time;
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; internal set; }
    }

    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<(Object target, double at)> pending = new List<(Object, double)>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        static double fixedTime;

        /// <summary>What a behaviour threw, as Unity would log it; the frame goes on.</summary>
        public static readonly List<Exception> Exceptions = new List<Exception>();

        /// <summary>One frame of the given length.</summary>
        public static void Frame(float deltaTime = 1f / 60f)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            Time.timeAsDouble += deltaTime;
            while (fixedTime + Time.fixedDeltaTime <= Time.timeAsDouble + 1e-9)
            {
                fixedTime += Time.fixedDeltaTime;
                Call("FixedUpdate");
            }
            // Frame calls only FixedUpdate and Update, while Unity also calls Start before a
            // behaviour's first Update and LateUpdate after Update.
            Call("Update");
            foreach (var co in coroutines.ToArray()) if (!co.AtEndOfFrame && co.ResumeFrame <= Time.frameCount) Step(co);
            foreach (var co in coroutines.ToArray()) if (co.AtEndOfFrame) Step(co);
            foreach (var p in pending.ToArray())
                if (p.at <= Time.timeAsDouble) { pending.Remove(p); DestroyNow(p.target); }
        }

        /// <summary>Back to an empty scene at time zero.</summary>
        public static void Reset()
        {
            foreach (var go in objects.ToArray()) if (go.transform.parent == null) DestroyNow(go);
            pending.Clear();
            coroutines.Clear();
            Exceptions.Clear();
            Time.timeAsDouble = fixedTime = 0;
            Time.frameCount = 0;
        }

        static void Call(string method)
        {
            foreach (var b in behaviours.ToArray())
                if (!b.destroyed && b.awake && b.isActiveAndEnabled) Invoke(b, method);
        }

        static void Invoke(MonoBehaviour b, string name)
        {
            var key = (b.GetType(), name);
            if (!methods.TryGetValue(key, out var m))
            {
                for (var t = b.GetType(); m == null && t != null; t = t.BaseType)
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[key] = m;
            }
            if (m == null) return;
            try { m.Invoke(b, null); }
            catch (TargetInvocationException e) { Log(e.InnerException); }
        }

        static void Log(Exception e)
        {
            Exceptions.Add(e);
            Console.Error.WriteLine(e);
        }

        internal static IEnumerable<Component> Live(bool includeInactive)
            => objects.Where(go => !go.destroyed && (includeInactive || go.activeInHierarchy)).SelectMany(go => go.components).ToArray();

        internal static void Add(MonoBehaviour b)
        {
            b.awake = false;
            behaviours.Add(b);
            if (b.gameObject.activeInHierarchy) Wake(b);
        }

        internal static void Wake(MonoBehaviour b)
        {
            if (b.awake || b.destroyed) return;
            b.awake = true;
            Invoke(b, "Awake");
        }

        internal static void Step(Coroutine co)
        {
            coroutines.Remove(co);
            if (co.Owner.destroyed || !co.Owner.gameObject.activeInHierarchy) return;
            bool more;
            try { more = co.Routine.MoveNext(); }
            catch (Exception e) { Log(e); return; }
            if (!more) return;
            co.AtEndOfFrame = co.Routine.Current is WaitForEndOfFrame;
            // Any yielded value resumes on the next frame in this stub, so a WaitForSeconds waits
            // one frame rather than its seconds as in Unity.
            co.ResumeFrame = Time.frameCount + 1;
            coroutines.Add(co);
        }

        internal static void Destroy(Object o, float seconds)
        {
            if (!(o is null)) pending.Add((o, Time.timeAsDouble + seconds));
        }

        internal static void DestroyNow(Object o)
        {
            if (o is null || o.destroyed) return;
            if (o is GameObject go)
            {
                foreach (var child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                foreach (var c in go.components.ToArray()) Remove(c);
                go.transform.parent = null;
                objects.Remove(go);
            }
            else if (o is Transform t) { DestroyNow(t.gameObject); return; }
            else if (o is Component c) { Remove(c); c.gameObject.components.Remove(c); }
            o.destroyed = true;
        }

        static void Remove(Component c)
        {
            if (c is MonoBehaviour b)
            {
                if (b.awake) Invoke(b, "OnDestroy");
                behaviours.Remove(b);
            }
            c.destroyed = true;
        }
    }
}
