// Stand-in for Unity's object model: Object, GameObject, Component, Transform, Behaviour and MonoBehaviour,
// with a real hierarchy, destroy rules and Unity's null check on destroyed objects.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's object model: GameObjects own a list of components whose first entry is
    /// always the Transform, Transforms keep parent and child links and work out world values
    /// through their parents, and the destroyed flag drives Unity's null check.
    /// </summary>
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Object
    {
        string objectName = "";
        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value; }

        // Unity's null check: a destroyed object equals null, and is false.
        public static bool operator ==(Object a, Object b)
        {
            bool aGone = a is null || a.destroyed, bGone = b is null || b.destroyed;
            return aGone || bGone ? aGone && bGone : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>Destroyed at the end of the frame, or after the seconds given.</summary>
        public static void Destroy(Object o) => Engine.Destroy(o, 0f);
        public static void Destroy(Object o, float seconds) => Engine.Destroy(o, seconds);
        public static void DestroyImmediate(Object o) => Engine.DestroyNow(o);

        /// <summary>A copy of an object with its components and children, under the parent given.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var go = original as GameObject ?? (original as Component).gameObject;
            var copy = go.Clone(parent);
            return original is GameObject ? copy as T : copy.GetComponent(original.GetType()) as T;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sort) where T : Object
            => FindObjectsByType<T>(FindObjectsInactive.Exclude, sort);

        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sort) where T : Object
            => Engine.Live(inactive == FindObjectsInactive.Include).OfType<T>().ToArray();

        public static T FindFirstObjectByType<T>() where T : Object
            => Engine.Live(false).OfType<T>().FirstOrDefault();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            Engine.objects.Add(this);
        }

        public Transform transform { get; private set; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";

        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            // Behaviours added while their object was off wake when it comes on
            if (activeInHierarchy) foreach (var b in GetComponentsInChildren<MonoBehaviour>(true)) Engine.Wake(b);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            // A UI or text component turns the object's transform into a RectTransform
            if (c is IRectTransformUser && !(transform is RectTransform)) transform = transform.Replace(new RectTransform { gameObject = this });
            components.Add(c);
            c.Attached();
            if (c is MonoBehaviour b) Engine.Add(b);
            return c;
        }

        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);

        public T GetComponentInParent<T>() where T : class
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent<T>() is T found) return found;
            return null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            var found = new List<T>();
            void Walk(GameObject go)
            {
                if (!includeInactive && !go.activeInHierarchy) return;
                found.AddRange(go.components.OfType<T>());
                foreach (var child in go.transform.children.ToArray()) Walk(child.gameObject);
            }
            Walk(this);
            return found.ToArray();
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = Material.Default;
            // Plane and Quad get a CapsuleCollider in this stub, unlike Unity, which gives both a
            // MeshCollider.
            if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else go.AddComponent<CapsuleCollider>();
            return go;
        }

        internal GameObject Clone(Transform parent)
        {
            var copy = new GameObject(name.EndsWith("(Clone)") ? name : name + "(Clone)") { layer = layer, tag = tag, active = active };
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            foreach (var c in components.Skip(1))
            {
                // MemberwiseClone is a shallow copy, so every field, serialized or not, is carried
                // over and a list or array field refers to the same object in both copies, unlike
                // Unity, which copies only serialized fields and gives the copy its own lists and
                // arrays.
                var cc = c.Copy();
                cc.gameObject = copy;
                copy.components.Add(cc);
                cc.Attached();
                if (cc is MonoBehaviour b) Engine.Add(b);
            }
            foreach (var child in transform.children.ToArray())
            {
                var cc = child.gameObject.Clone(copy.transform);
                cc.name = child.gameObject.name;
            }
            return copy;
        }
    }

    /// <summary>Marks the components that live on a RectTransform in Unity.</summary>
    public interface IRectTransformUser { }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public string tag => gameObject.tag;

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        internal Component Copy() => (Component)MemberwiseClone();

        // On an object now, new or copied.
        internal virtual void Attached() { }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awake;

        /// <summary>Runs the routine to its first yield now, then on from each yield as the frames go.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine { Routine = routine, Owner = this };
            Engine.Step(co);
            return co;
        }
    }

    public sealed class Coroutine
    {
        internal IEnumerator Routine;
        internal MonoBehaviour Owner;
        internal int ResumeFrame;
        internal bool AtEndOfFrame;
    }

    public sealed class WaitForEndOfFrame { }

    public class Transform : Component
    {
        Transform parentT;
        internal List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => parentT; set => SetParent(value, true); }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public Vector3 position
        {
            get => parentT == null ? localPosition : parentT.TransformPoint(localPosition);
            set => localPosition = parentT == null ? value : parentT.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentT == null ? localRotation : parentT.rotation * localRotation;
            set => localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }

        public Vector3 lossyScale => parentT == null ? localScale : Vector3.Scale(parentT.lossyScale, localScale);
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 localEulerAngles => localRotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var local = Quaternion.Inverse(rotation) * (p - position);
            var s = lossyScale;
            return new Vector3(s.x != 0f ? local.x / s.x : 0f, s.y != 0f ? local.y / s.y : 0f, s.z != 0f ? local.z / s.z : 0f);
        }

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            var ps = p == null ? Vector3.one : p.lossyScale;
            localScale = new Vector3(ps.x != 0f ? scale.x / ps.x : 0f, ps.y != 0f ? scale.y / ps.y : 0f, ps.z != 0f ? scale.z / ps.z : 0f);
        }

        /// <summary>True for this transform and everything below it.</summary>
        public bool IsChildOf(Transform other)
        {
            for (var t = this; t != null; t = t.parentT) if (ReferenceEquals(t, other)) return true;
            return false;
        }

        // Puts another transform in this one's place: same spot, same parent and children.
        internal Transform Replace(Transform with)
        {
            with.localPosition = localPosition; with.localRotation = localRotation; with.localScale = localScale;
            with.parentT = parentT;
            if (parentT != null) parentT.children[parentT.children.IndexOf(this)] = with;
            with.children = children;
            foreach (var c in children) c.parentT = with;
            gameObject.components[0] = with;
            return with;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
    }
}
