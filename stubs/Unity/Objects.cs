// Stand-in for Unity's object model (Object, GameObject, Component, Behaviour, MonoBehaviour, Transform): plain lists, no engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        // Every live object, inactive ones and prefabs included (Resources.FindObjectsOfTypeAll).
        internal static readonly List<Object> live = new List<Object>();
        internal bool destroyed;
        private string objectName = "";

        public Object() { live.Add(this); }

        public virtual string name { get => objectName; set => objectName = value ?? ""; }

        /// <summary>
        /// RuntimeHelpers hash codes can repeat between live objects, so two objects may report the
        /// same ID; Unity's instance IDs are unique among loaded objects.
        /// </summary>
        public int GetInstanceID() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => GetInstanceID();
        public override string ToString() => $"{name} ({GetType().Name})";

        /// <summary>
        /// Destroys at once, so OnDisable and OnDestroy run inside this call and the object
        /// compares as null right after it; Unity delays the destruction until after the current
        /// Update loop.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);
        /// <summary>
        /// The delay is ignored and the object goes at once, where Unity waits the given number of
        /// seconds.
        /// </summary>
        public static void Destroy(Object obj, float delay) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            obj.OnDestroyObject();
        }

        internal virtual void OnDestroyObject()
        {
            destroyed = true;
            live.Remove(this);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // A child object gets its whole root kept across loads; Unity honours
            // DontDestroyOnLoad only for root objects or their components and logs a warning for
            // others.
            if (go != null) go.transform.root.gameObject.dontDestroyOnLoad = true;
        }

        // Copies the object; a GameObject with its children and components, named "<name>(Clone)".
        internal virtual Object CloneObject()
        {
            var copy = (Object)MemberwiseClone();
            live.Add(copy);
            return copy;
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);

        public static Object Instantiate(Object original) => Instantiate<Object>(original);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            Instantiate(original, go => go.transform.SetParent(parent, worldPositionStays));

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Instantiate(original, go => go.transform.SetPositionAndRotation(position, rotation));

        // Places the copy's GameObject before its components wake.
        private static T Instantiate<T>(T original, Action<GameObject> place) where T : Object
        {
            T copy = (T)original.CloneObject();
            copy.name = original.name + "(Clone)";
            GameObject go = copy as GameObject ?? (copy as Component)?.gameObject;
            if (go != null)
            {
                place(go);
                go.AwakeTree();
            }
            return copy;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static T[] FindObjectsOfType<T>() where T : Object =>
            live.OfType<T>().Where(o => o is Component c ? c.gameObject.activeInHierarchy : !(o is GameObject g) || g.activeInHierarchy)
                .ToArray();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool dontDestroyOnLoad;
        private bool active = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            scene = SceneManager.GetActiveScene();
            components.Add(new Transform { gameObject = this });
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type t in components) AddComponent(t);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public Scene scene { get; internal set; }
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value) return;
            bool was = activeInHierarchy;
            active = value;
            if (!was && activeInHierarchy) AwakeTree();
            else if (was && !activeInHierarchy) DisableTree();
        }

        // Runs Awake once and OnEnable for every enabled behaviour under this object that is now active.
        internal void AwakeTree()
        {
            if (!activeInHierarchy) return;
            foreach (Component c in components.ToArray()) c.Activate();
            foreach (Transform child in transform.children.ToArray())
                child.gameObject.AwakeTree();
        }

        private void DisableTree()
        {
            foreach (Transform child in transform.children.ToArray())
                if (child.gameObject.active) child.gameObject.DisableTree();
            foreach (Behaviour b in components.OfType<Behaviour>().ToArray())
                if (b.enabled && b.awoken) Component.SendMessage(b, "OnDisable");
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            var c = (Component)Activator.CreateInstance(componentType);
            c.gameObject = this;
            components.Add(c);
            if (activeInHierarchy) c.Activate();
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.destroyed);
        public T[] GetComponents<T>() => components.Where(c => c is T && !c.destroyed).Cast<T>().ToArray();

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            CollectInChildren(found, includeInactive);
            return found.ToArray();
        }

        private void CollectInChildren<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(GetComponents<T>());
            foreach (Transform child in transform.children)
                child.gameObject.CollectInChildren(found, includeInactive);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        // An active object by name, or by path "a/b" from a root.
        public static GameObject Find(string name)
        {
            foreach (GameObject go in live.OfType<GameObject>().Where(g => g.activeInHierarchy && g.transform.parent == null).ToArray())
            {
                if (go.name == name) return go;
                int slash = name.IndexOf('/');
                if (slash > 0 && go.name == name.Substring(0, slash))
                {
                    Transform t = go.transform.Find(name.Substring(slash + 1));
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
            }
            return live.OfType<GameObject>().FirstOrDefault(g => g.activeInHierarchy && g.name == name);
        }

        internal override void OnDestroyObject()
        {
            if (activeInHierarchy) DisableTree();
            foreach (Transform child in transform.children.ToArray()) child.gameObject.OnDestroyObject();
            foreach (Component c in components.ToArray())
            {
                Component.SendMessage(c, "OnDestroy");
                c.destroyed = true;
                live.Remove(c);
            }
            transform.parent?.children.Remove(transform);
            base.OnDestroyObject();
        }

        internal override Object CloneObject()
        {
            var copy = new GameObject(name) { active = active, tag = tag, layer = layer };
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            foreach (Component c in components.Skip(1))
            {
                var cc = (Component)c.CloneComponent();
                cc.gameObject = copy;
                cc.awoken = false;
                copy.components.Add(cc);
            }
            foreach (Transform child in transform.children)
            {
                var childCopy = (GameObject)child.gameObject.CloneObject();
                childCopy.transform.SetParent(copy.transform, false);
            }
            return copy;
        }
    }

    public class Component : Object
    {
        private GameObject owner;
        internal bool awoken;

        public GameObject gameObject { get => owner; internal set => owner = value; }
        public Transform transform => owner.transform;
        public override string name { get => owner?.name ?? ""; set { if (owner != null) owner.name = value; } }
        public string tag { get => owner.tag; set => owner.tag = value; }

        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type type) => owner.GetComponent(type);
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();

        internal object CloneComponent()
        {
            object copy = MemberwiseClone();
            live.Add((Object)copy);
            return copy;
        }

        internal override Object CloneObject()
        {
            var go = (GameObject)owner.CloneObject();
            return go.components[owner.components.IndexOf(this)];
        }

        /// <summary>
        /// A Transform passes through here too and is taken out of its owner's list; Unity refuses
        /// to destroy a Transform component and logs an error.
        /// </summary>
        internal override void OnDestroyObject()
        {
            if (this is Behaviour b && b.enabled && awoken && owner.activeInHierarchy) SendMessage(this, "OnDisable");
            SendMessage(this, "OnDestroy");
            owner.components.Remove(this);
            base.OnDestroyObject();
        }

        // Awake once, then OnEnable when enabled, as Unity's messages do.
        internal void Activate()
        {
            if (!awoken)
            {
                awoken = true;
                SendMessage(this, "Awake");
            }
            if (this is Behaviour b && b.enabled && !destroyed) SendMessage(this, "OnEnable");
        }

        // Calls a parameterless message method of any visibility, found by reflection.
        internal static void SendMessage(Component c, string message)
        {
            for (Type t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (m == null) continue;
                object result;
                // As in Unity, an exception in a message is logged and the caller goes on.
                try { result = m.Invoke(c, null); }
                catch (TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException);
                    return;
                }
                if (result is IEnumerator routine && c is MonoBehaviour mb) mb.StartCoroutine(routine);
                return;
            }
        }
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (!awoken || gameObject == null || !gameObject.activeInHierarchy) return;
                SendMessage(this, value ? "OnEnable" : "OnDisable");
            }
        }

    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // Starts and runs to the first yield even when the GameObject is inactive; Unity does
            // not start a coroutine on an inactive object and logs an error instead.
            var co = new Coroutine(this, routine);
            PlayerLoop.coroutines.Add(co);
            co.Step();
            return co;
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public Transform root => parentTransform == null ? this : parentTransform.root;
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) SetPositionAndRotation(pos, rot);
        }

        public Vector3 lossyScale => parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);

        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (p - position);
            Vector3 s = lossyScale;
            return new Vector3(local.x / s.x, local.y / s.y, local.z / s.z);
        }

        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        // A descendant by name or path "a/b".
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

        internal override Object CloneObject() => ((GameObject)gameObject.CloneObject()).transform;
    }
}
