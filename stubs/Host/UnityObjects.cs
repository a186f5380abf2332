// Stand-in for the Unity engine's object model: Object (equal to null once destroyed), GameObject,
// Component, Behaviour, MonoBehaviour and a Transform hierarchy with real world/local maths.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static readonly List<Object> Live = new List<Object>();
        internal bool destroyed;
        public string name { get; set; } = string.Empty;

        protected Object() { Live.Add(this); }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed;
            bool bNull = ReferenceEquals(b, null) || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        /// <summary>Destroys at once; the stand-in has no end-of-frame queue.</summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (ReferenceEquals(obj, null) || obj.destroyed) return;
            obj.OnDestroyed();
        }

        /// <summary>
        /// Empty in this stub; in Unity it keeps the object alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        internal virtual void OnDestroyed()
        {
            destroyed = true;
            Live.Remove(this);
        }

        public static Object FindObjectOfType(Type type) => Live.FirstOrDefault(o => !o.destroyed && type.IsInstanceOfType(o)
            && (!(o is Component c) || c.gameObject.activeInHierarchy));

        /// <summary>
        /// Only GameObjects can be cloned here and anything else throws. Unity can also instantiate
        /// a component, which clones its whole GameObject and returns the copy's component.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (original is GameObject go) return (T)(Object)go.CloneUnder(parent);
            throw new NotSupportedException("Instantiate: only GameObjects are cloned by the stand-in.");
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public int layer { get; set; }
        public Transform transform { get; }

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform();
            transform.Attach(this);
            components.Add(transform);
        }

        public GameObject gameObject => this;
        public bool activeInHierarchy => !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.Attach(this);
            components.Add(component);
            if (component is MonoBehaviour mb) mb.Awaken();
            return component;
        }

        public T GetComponent<T>() => transform.GetComponent<T>();
        public Component GetComponent(Type type) => transform.GetComponent(type);
        public T[] GetComponents<T>() => transform.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => transform.GetComponentsInChildren(includeInactive, result);

        internal override void OnDestroyed()
        {
            for (int i = transform.childCount - 1; i >= 0; i--) DestroyImmediate(transform.GetChild(i).gameObject);
            foreach (var c in components.ToArray()) if (!(c is Transform)) DestroyImmediate(c);
            transform.SetParent(null);
            transform.MarkDestroyed();
            base.OnDestroyed();
        }

        internal GameObject CloneUnder(Transform parent)
        {
            var copy = new GameObject(name) { layer = layer };
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            foreach (var c in components)
            {
                if (c is Transform) continue;
                var clone = (Component)Activator.CreateInstance(c.GetType(), true);
                // Every instance field is copied by reflection, private and non-serialized ones
                // included, and object references keep pointing at the originals. Unity's
                // Instantiate copies only serialized fields and remaps references that point
                // inside the cloned hierarchy.
                for (Type t = c.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (f.DeclaringType != typeof(Component)) f.SetValue(clone, f.GetValue(c));
                clone.Attach(copy);
                copy.components.Add(clone);
                if (clone is MonoBehaviour mb) mb.Awaken();
            }
            for (int i = 0; i < transform.childCount; i++) transform.GetChild(i).gameObject.CloneUnder(copy.transform);
            return copy;
        }
    }

    public class Component : Object
    {
        private GameObject owner;
        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public new string name { get => owner.name; set => owner.name = value; }

        internal void Attach(GameObject go) => owner = go;
        internal virtual void MarkDestroyed() => destroyed = true;

        internal override void OnDestroyed()
        {
            if (this is Behaviour b && b.isActiveAndEnabled) b.Send("OnDisable");
            if (this is MonoBehaviour) ((Behaviour)this).Send("OnDestroy");
            owner?.components.Remove(this);
            base.OnDestroyed();
        }

        public T GetComponent<T>() => GetComponents<T>().FirstOrDefault();
        public Component GetComponent(Type type) => GetComponents(type).FirstOrDefault();
        public T[] GetComponents<T>() => owner.components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public Component[] GetComponents(Type type) => owner.components.Where(c => !c.destroyed && type.IsInstanceOfType(c)).ToArray();
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            GetComponentsInChildren(includeInactive, list);
            return list.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            Collect(transform, includeInactive, result);
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            result.AddRange(t.GetComponents<T>());
            for (int i = 0; i < t.childCount; i++) Collect(t.GetChild(i), includeInactive, result);
        }
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                bool activeBefore = isActiveAndEnabled;
                isEnabled = value;
                if (gameObject != null && gameObject.activeInHierarchy && activeBefore != isActiveAndEnabled)
                    Send(value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => isEnabled && !destroyed && gameObject != null && gameObject.activeInHierarchy;

        internal bool Has(string message) => Find(GetType(), message) != null;

        internal void Send(string message)
        {
            if (this is MonoBehaviour) Find(GetType(), message)?.Invoke(this, null);
        }

        private static MethodInfo Find(Type type, string message)
        {
            if (Methods.TryGetValue((type, message), out MethodInfo m)) return m;
            for (Type t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return Methods[(type, message)] = m;
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> All = new List<MonoBehaviour>();
        internal bool started;

        internal void Awaken()
        {
            All.Add(this);
            if (!gameObject.activeInHierarchy) return;
            Send("Awake");
            if (isActiveAndEnabled) Send("OnEnable");
        }

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            All.Remove(this);
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    public sealed class Transform : Component
    {
        private readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        internal Transform() { }

        public Transform parent { get => parentTransform; set => SetParent(value); }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public int hierarchyCount => 1 + children.Sum(c => c.hierarchyCount);

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 pos = position; Quaternion rot = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            // With worldPositionStays only world position and rotation are restored here. Unity
            // also adjusts the local scale to keep the world scale.
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public Matrix4x4 localToWorldMatrix
            => (parentTransform != null ? parentTransform.localToWorldMatrix : Matrix4x4.identity) * Matrix4x4.TRS(localPosition, localRotation, localScale);

        public Vector3 position
        {
            get => parentTransform != null ? parentTransform.TransformPoint(localPosition) : localPosition;
            set => localPosition = parentTransform != null ? parentTransform.InverseTransformPoint(value) : value;
        }

        public Quaternion rotation
        {
            get => parentTransform != null ? parentTransform.rotation * localRotation : localRotation;
            set => localRotation = parentTransform != null ? Quaternion.Normalize(Quaternion.Inverse(parentTransform.rotation) * value) : value;
        }

        public Vector3 lossyScale => parentTransform != null ? Vector3.Scale(parentTransform.lossyScale, localScale) : localScale;
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => localToWorldMatrix.inverse.MultiplyPoint3x4(p);

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.parentTransform) if (ReferenceEquals(t, other)) return true;
            return false;
        }

        /// <summary>Relative path of child names separated by '/'.</summary>
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.children.FirstOrDefault(c => c.name == part);
                if (current == null) return null;
            }
            return current;
        }

        internal override void MarkDestroyed() => destroyed = true;
    }
}
