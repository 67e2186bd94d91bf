// A plain stand-in for Unity's engine, written for this game: objects, game objects, components,
// behaviours and coroutines, with Unity's lifecycle (Awake inside AddComponent, OnEnable/OnDisable,
// Start before the first Update, Destroy at the end of the frame, destroyed objects equal to null).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static int nextId;
        readonly int id = ++nextId;
        string objectName = "";
        internal bool destroyed, destroyQueued;
        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public int GetInstanceID() => id;

        static bool IsNull(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;
        public override int GetHashCode() => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        /// <summary>
        /// Only the one-argument form exists in this stub. Unity also offers Destroy(obj, t), which
        /// waits t seconds before destroying.
        /// </summary>
        public static void Destroy(Object obj) => EngineLoop.QueueDestroy(obj);
        public static void DestroyImmediate(Object obj) => EngineLoop.DestroyNow(obj);
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) SceneManagement.SceneManager.MoveToPersistent(go.transform.root.gameObject);
        }
        public static T FindAnyObjectByType<T>() where T : Object
        {
            foreach (var root in SceneManagement.SceneManager.AllRoots())
            {
                var found = root.GetComponentInChildren<T>();
                if (found != null) return found;
            }
            return null;
        }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    /// <summary>
    /// The min and max arguments are dropped in this stub, unlike Unity's RangeAttribute, which
    /// keeps them in its public min and max fields.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type m_Type0;
        /// <summary>
        /// Only one required type can be given in this stub. Unity's RequireComponent also has
        /// constructors taking two or three types, which it keeps in m_Type1 and m_Type2.
        /// </summary>
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal SceneManagement.SceneData sceneData;
        bool activeSelfFlag = true;
        public Transform transform { get; private set; }
        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            SceneManagement.SceneManager.AddRoot(this, null);
        }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var type in components) AddComponent(type);
        }

        public bool activeSelf => activeSelfFlag;
        public bool activeInHierarchy => activeSelfFlag && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public SceneManagement.Scene scene => transform.root.gameObject.sceneData?.Scene ?? default;
        public GameObject gameObject => this;

        public void SetActive(bool value)
        {
            if (activeSelfFlag == value) return;
            bool was = activeInHierarchy;
            activeSelfFlag = value;
            if (was != activeInHierarchy) EngineLoop.ActivationChanged(this);
        }

        void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type == typeof(RectTransform) && !(transform is RectTransform)) ReplaceTransform(new RectTransform());
                return transform;
            }
            foreach (RequireComponent required in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(required.m_Type0) == null) AddComponent(required.m_Type0);
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            component.Attached();
            if (component is MonoBehaviour behaviour) EngineLoop.Added(behaviour);
            return component;
        }

        void ReplaceTransform(RectTransform replacement)
        {
            var old = transform;
            replacement.gameObject = this;
            replacement.TakeOver(old);
            components[components.IndexOf(old)] = replacement;
            transform = replacement;
            old.destroyed = true;
        }

        internal void RemoveComponent(Component component) => components.RemoveAll(c => ReferenceEquals(c, component));

        public T GetComponent<T>()
        {
            foreach (var c in components) if (c is T found) return found;
            return default;
        }
        public Component GetComponent(Type type)
        {
            foreach (var c in components) if (type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            foreach (var found in Descend<T>(includeInactive)) return found;
            return default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Descend<T>(includeInactive).ToArray();
        internal IEnumerable<T> Descend<T>(bool includeInactive)
        {
            // An object switched off, or below one, within the searched hierarchy is left out.
            var stack = new Stack<Transform>();
            stack.Push(transform);
            while (stack.Count > 0)
            {
                var current = stack.Pop();
                if (!includeInactive && !current.gameObject.activeSelf) continue;
                foreach (var c in current.gameObject.components) if (c is T found) yield return found;
                for (int i = current.children.Count - 1; i >= 0; i--) stack.Push(current.children[i]);
            }
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var current = transform; current != null; current = current.parent)
            {
                if (!includeInactive && !current.gameObject.activeSelf) continue;
                var found = current.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        /// <summary>Calls the named parameterless method on every MonoBehaviour of this object.</summary>
        public void SendMessage(string methodName)
        {
            foreach (var behaviour in components.OfType<MonoBehaviour>().ToArray())
                EngineLoop.Invoke(behaviour, EngineLoop.Find(behaviour.GetType(), methodName));
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = Material.Default;
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>().height = 2; break;
                default: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
        public void SendMessage(string methodName) => gameObject.SendMessage(methodName);
        internal virtual void Attached() { }
        internal virtual void Detached() { }
        internal virtual void TransformChanged() { }
    }

    public class Behaviour : Component
    {
        bool enabledFlag = true;
        public bool enabled
        {
            get => enabledFlag;
            set { if (enabledFlag == value) return; enabledFlag = value; EnabledChanged(); }
        }
        public bool isActiveAndEnabled => enabledFlag && gameObject.activeInHierarchy;
        internal virtual void EnabledChanged() { }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started, enabledState;
        internal override void EnabledChanged() => EngineLoop.Refresh(this);
        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine(this, routine);
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }
        public void StopAllCoroutines() => EngineLoop.StopCoroutines(this);
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waiting;
        internal bool done;
        internal int frame = -1;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float until;
        /// <summary>
        /// Here the wait is counted from construction, and the object never rewinds. Unity's
        /// version starts its clock at the first keepWaiting check and resets once done, so one
        /// instance can be yielded again.
        /// </summary>
        public WaitForSecondsRealtime(float time) { until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < until;
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
        /// <summary>
        /// In this stub, progress jumps straight from 0 to 1. Unity reports fractional progress
        /// while loading, and it holds near 0.9 while scene activation is not allowed.
        /// </summary>
        public float progress => isDone ? 1 : 0;
    }
}
