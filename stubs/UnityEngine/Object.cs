// Stand-in for UnityEngine's object model (the real engine cannot be had here): a live scene of
// GameObjects with components, a transform hierarchy, deferred Destroy and Unity's null semantics.
using System;
using System.Collections;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum HideFlags
    {
        DontUnloadUnusedAsset = 32,
        HideAndDontSave = 61
    }

    public enum PrimitiveType
    {
        Sphere,
        Capsule,
        Cylinder,
        Cube,
        Plane,
        Quad
    }

    public class Object : Il2CppObjectBase
    {
        private static int _nextId;
        private static readonly List<(Object obj, float at)> _pending = new List<(Object obj, float at)>();
        private int _id = ++_nextId;
        private string _name = "";

        public virtual string name
        {
            get => _name;
            set => _name = value ?? "";
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _id;

        internal void NewIdentity()
        {
            _id = ++_nextId;
            Pointer = NewPointer();
            WasCollected = false;
        }

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (obj is null || obj.WasCollected) return;
            // Nothing is destroyed until EndOfFrame is called, whereas Unity finishes pending
            // destroys by itself after the current Update loop; until then WasCollected stays
            // false, so the object still compares as non-null.
            _pending.Add((obj, Time.unscaledTime + t));
        }

        // The end of a frame: what Destroy queued for now or earlier is really destroyed.
        internal static void EndOfFrame()
        {
            var due = _pending.FindAll(p => p.at <= Time.unscaledTime);
            _pending.RemoveAll(p => p.at <= Time.unscaledTime);
            foreach (var p in due) p.obj.DestroyNow();
        }

        internal virtual void DestroyNow()
        {
            if (WasCollected) return;
            WasCollected = true;
            OnDestroy();
        }

        protected internal virtual void OnDestroy()
        {
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is GameObject g) return (T)(Object)g.Clone(null);
            // Only GameObjects can be copied in this stub; any other Object throws
            // NotSupportedException, whereas Unity's Instantiate also copies single components and
            // assets.
            throw new NotSupportedException("Instantiate of " + typeof(T).Name);
        }

        public static Il2CppArrayBase<T> FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (var go in GameObject.Scene.ToArray())
            {
                if (!go.activeInHierarchy) continue;
                foreach (var c in go.Components)
                {
                    if (c is T t && !c.WasCollected) found.Add(t);
                }
            }
            return new Il2CppReferenceArray<T>(found.ToArray());
        }

        private static bool IsNull(Object o) => o is null || o.WasCollected;

        public static bool operator ==(Object a, Object b)
        {
            if (IsNull(a) || IsNull(b)) return IsNull(a) && IsNull(b);
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !IsNull(o);

        public override bool Equals(object other) => other is Object o ? this == o : other is null && IsNull(this);

        public override int GetHashCode() => _id;
    }

    public sealed class GameObject : Object
    {
        // The live scene objects in creation order; assets such as prefabs are not in it.
        internal static readonly List<GameObject> Scene = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        private Transform _transform;
        private bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            _transform = new Transform { gameObject = this };
            Components.Add(_transform);
            Scene.Add(this);
        }

        public Transform transform => _transform;

        /// <summary>
        /// Any int is stored as the layer in this stub, while Unity only takes layers 0 to 31 and
        /// logs an error otherwise.
        /// </summary>
        public int layer { get; set; }

        /// <summary>
        /// Any string is accepted as a tag in this stub, unlike Unity, whose setter throws a
        /// UnityException for a tag that is not defined.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public bool activeSelf => _active;

        public bool activeInHierarchy => _active && (_transform.parent is null || _transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes in this stub; Unity also runs OnEnable or OnDisable on the scripts
        /// of the object and its children, and this stub calls no such methods.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        internal void MakeAsset()
        {
            Scene.Remove(this);
            foreach (var child in _transform.Children) child.gameObject.MakeAsset();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            if (typeof(T) == typeof(RectTransform)) return (T)(Component)UseRectTransform();
            var c = new T { gameObject = this };
            Components.Add(c);
            // Awake runs at once even on an inactive GameObject, unlike Unity, which waits until
            // the object is first active.
            c.Awake();
            return c;
        }

        internal RectTransform UseRectTransform()
        {
            if (_transform is RectTransform rt) return rt;
            rt = new RectTransform { gameObject = this };
            rt.TakeOver(_transform);
            Components[Components.IndexOf(_transform)] = rt;
            _transform.WasCollected = true;
            _transform = rt;
            return rt;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var mesh = Mesh.Primitive(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Quad:
                case PrimitiveType.Plane:
                    go.AddComponent<MeshCollider>().sharedMesh = mesh;
                    break;
                case PrimitiveType.Sphere:
                    go.AddComponent<SphereCollider>().radius = 0.5f;
                    break;
                case PrimitiveType.Cube:
                    go.AddComponent<BoxCollider>();
                    break;
                default:
                    go.AddComponent<CapsuleCollider>();
                    break;
            }
            return go;
        }

        internal GameObject Clone(Transform parent)
        {
            var copy = new GameObject(parent is null ? name + "(Clone)" : name) { layer = layer, tag = tag };
            copy._active = _active;
            copy._transform.SetParent(parent, false);
            copy._transform.localPosition = _transform.localPosition;
            copy._transform.localRotation = _transform.localRotation;
            copy._transform.localScale = _transform.localScale;
            var added = new List<Component>();
            foreach (var c in Components)
            {
                if (c is Transform) continue;
                var cc = (Component)c.MemberwiseCloneComponent();
                cc.NewIdentity();
                cc.gameObject = copy;
                copy.Components.Add(cc);
                cc.OnCloned();
                added.Add(cc);
            }
            foreach (var child in _transform.Children.ToArray()) child.gameObject.Clone(copy._transform);
            foreach (var cc in added) cc.Awake();
            return copy;
        }

        internal override void DestroyNow()
        {
            if (WasCollected) return;
            foreach (var child in _transform.Children.ToArray()) child.gameObject.DestroyNow();
            _transform.SetParent(null, false);
            foreach (var c in Components.ToArray()) c.DestroyComponent();
            Scene.Remove(this);
            base.DestroyNow();
        }

        public T GetComponent<T>()
        {
            foreach (var c in Components)
            {
                if (c is T t && !c.WasCollected) return t;
            }
            return default;
        }

        public Il2CppArrayBase<T> GetComponents<T>() where T : Component
        {
            var found = new List<T>();
            foreach (var c in Components)
            {
                if (c is T t && !c.WasCollected) found.Add(t);
            }
            return new Il2CppReferenceArray<T>(found.ToArray());
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) where T : Component
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : null;
        }

        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive = false) where T : Component
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return new Il2CppReferenceArray<T>(found.ToArray());
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found) where T : Component
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (var c in go.Components)
            {
                if (c is T t && !c.WasCollected) found.Add(t);
            }
            foreach (var child in go._transform.Children) Collect(child.gameObject, includeInactive, found);
        }

        public T GetComponentInParent<T>(bool includeInactive = false) where T : Component
        {
            for (var t = _transform; t is not null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                var c = t.gameObject.GetComponent<T>();
                if (c is not null) return c;
            }
            return null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        protected internal virtual void Awake()
        {
        }

        protected internal virtual void OnCloned()
        {
        }

        internal object MemberwiseCloneComponent() => MemberwiseClone();

        internal void DestroyComponent()
        {
            if (WasCollected) return;
            gameObject.Components.Remove(this);
            base.DestroyNow();
        }

        internal override void DestroyNow()
        {
            // Destroying a Transform is silently ignored in this stub, whereas Unity refuses it
            // and logs an error.
            if (this is Transform) return;
            DestroyComponent();
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public Il2CppArrayBase<T> GetComponents<T>() where T : Component => gameObject.GetComponents<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false) where T : Component => gameObject.GetComponentInChildren<T>(includeInactive);

        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive = false) where T : Component => gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>(bool includeInactive = false) where T : Component => gameObject.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting enabled only stores the value; Unity would also call OnEnable or OnDisable on
        /// the component.
        /// </summary>
        public virtual bool enabled { get; set; } = true;

        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component, IEnumerable
    {
        private Transform _parent;
        internal readonly List<Transform> Children = new List<Transform>();
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;

        protected internal Transform()
        {
        }

        internal void TakeOver(Transform old)
        {
            _parent = old._parent;
            if (_parent is not null) _parent.Children[_parent.Children.IndexOf(old)] = this;
            Children.AddRange(old.Children);
            foreach (var c in Children) c._parent = this;
            old.Children.Clear();
            _localPosition = old._localPosition;
            _localRotation = old._localRotation;
            _localScale = old._localScale;
        }

        public Transform parent
        {
            get => _parent;
            set => SetParent(value, true);
        }

        public int childCount => Children.Count;

        public Transform GetChild(int index) => Children[index];

        public IEnumerator GetEnumerator() => Children.ToArray().GetEnumerator();

        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                t = t?.Children.Find(c => c.name == part);
            }
            return t;
        }

        public bool IsChildOf(Transform other)
        {
            for (var t = this; t is not null; t = t._parent)
            {
                if (ReferenceEquals(t, other)) return true;
            }
            return false;
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            var pos = position;
            var rot = rotation;
            var scale = lossyScale;
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            localScale = p is null ? scale : Div(scale, p.lossyScale);
        }

        public Vector3 localPosition
        {
            get => _localPosition;
            set => _localPosition = value;
        }

        public Quaternion localRotation
        {
            get => _localRotation;
            set => _localRotation = value;
        }

        public Vector3 localScale
        {
            get => _localScale;
            set => _localScale = value;
        }

        public Vector3 lossyScale => _parent is null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);

        public Vector3 position
        {
            get => _parent is null ? _localPosition : _parent.TransformPoint(_localPosition);
            set => _localPosition = _parent is null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent is null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 up => rotation * Vector3.up;

        public Vector3 right => rotation * Vector3.right;

        public void SetPositionAndRotation(Vector3 p, Quaternion q)
        {
            position = p;
            rotation = q;
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            var inParent = _localPosition + _localRotation * Vector3.Scale(_localScale, p);
            return _parent is null ? inParent : _parent.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var inParent = _parent is null ? p : _parent.InverseTransformPoint(p);
            return Div(Quaternion.Inverse(_localRotation) * (inParent - _localPosition), _localScale);
        }

        public Vector3 TransformDirection(Vector3 d) => rotation * d;

        public void LookAt(Vector3 worldPosition)
        {
            var d = worldPosition - position;
            if (d.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(d, Vector3.up);
        }

        private static Vector3 Div(Vector3 a, Vector3 b)
        {
            return new Vector3(b.x == 0f ? 0f : a.x / b.x, b.y == 0f ? 0f : a.y / b.y, b.z == 0f ? 0f : a.z / b.z);
        }
    }
}
