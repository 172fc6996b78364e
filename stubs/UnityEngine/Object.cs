// Stand-in for the Unity engine's object model (UnityEngine.CoreModule): GameObject, Component, Transform,
// MonoBehaviour with Awake/Start/Update/OnDestroy and coroutines. Engine.Frame() is the frame loop's step,
// driven by the ValheimHost stand-in; it is not part of Unity.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextId = 1;
        private readonly int _id = _nextId++;
        internal bool m_destroyed;

        public virtual string name { get; set; } = string.Empty;

        public int GetInstanceID() => _id;

        /// <summary>
        /// Destruction happens at once in this stub, with OnDestroy running inside this call,
        /// unlike Unity, which only marks the object and destroys it at the end of the current
        /// frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c) Engine.DestroyComponent(c);
            else obj.m_destroyed = true;
        }

        /// <summary>
        /// This method does nothing in this stub, unlike Unity, where it keeps the object alive
        /// when a new scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object obj) { }

        /// <summary>
        /// Only registered MonoBehaviours are searched in this stub, and behaviours on inactive
        /// GameObjects are included, unlike Unity, which searches every loaded Object of type T and
        /// leaves inactive objects out by default.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object => Engine.s_behaviours.OfType<T>().Where(o => o).ToArray();

        public static implicit operator bool(Object obj) => !ReferenceEquals(obj, null) && !obj.m_destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.m_destroyed;
            bool bNull = ReferenceEquals(b, null) || b.m_destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => _id;
        public override string ToString() => name;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private bool _active = true;

        public int layer { get; set; }
        public Transform transform { get; private set; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.gameObject = this;
            m_components.Add(transform);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var t in components) AddComponent(t);
        }

        /// <summary>
        /// Only the flag changes in this stub, unlike Unity, which also calls OnEnable or
        /// OnDisable. Engine.Frame still calls Update on the behaviours of an inactive object,
        /// where Unity would not.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            // as in Unity: an object has one RectTransform, and a Canvas requires one
            if (type == typeof(RectTransform) && transform is RectTransform) return null;
            if (type == typeof(Canvas) && !(transform is RectTransform)) AddComponent(typeof(RectTransform));
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            if (c is Transform t)
            {
                // a RectTransform takes the place of the Transform, as in Unity
                t.position = transform.position;
                t.SetParent(transform.parent);
                foreach (Transform child in transform) child.SetParent(t);
                transform.SetParent(null);
                m_components.Remove(transform);
                transform = t;
            }
            m_components.Add(c);
            Engine.Register(c);
            return c;
        }

        public T GetComponent<T>() => transform.GetComponent<T>();
        public T GetComponentInChildren<T>() => transform.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);

        internal void DestroyTree()
        {
            foreach (Transform child in transform.Cast<Transform>().ToList()) child.gameObject.DestroyTree();
            foreach (var c in m_components.ToList()) Engine.DestroyComponent(c);
            transform.SetParent(null);
            m_destroyed = true;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.m_components.Where(c => !c.m_destroyed).OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            Collect(transform, includeInactive, result);
            return result.ToArray();
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !t.gameObject.activeSelf) return;
            result.AddRange(t.gameObject.m_components.Where(c => !c.m_destroyed).OfType<T>());
            foreach (Transform child in t) Collect(child, includeInactive, result);
        }
    }

    public class Transform : Component, IEnumerable
    {
        private readonly List<Transform> _children = new List<Transform>();
        private Transform _parent;

        public Vector3 position { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 forward { get; set; } = Vector3.forward;
        public Transform parent { get => _parent; set => SetParent(value); }

        /// <summary>
        /// worldPositionStays is ignored in this stub and position keeps its value either way,
        /// unlike Unity, which with false keeps the local position, so the world position moves
        /// with the new parent.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            _parent?._children.Remove(this);
            _parent = p;
            p?._children.Add(this);
        }

        public Transform Find(string path)
        {
            Transform current = this;
            foreach (var part in path.Split('/'))
            {
                current = current._children.FirstOrDefault(c => c.gameObject.name == part);
                if (current == null) return null;
            }
            return current;
        }

        public void LookAt(Vector3 target)
        {
            var d = target - position;
            if (d.magnitude > 0f) forward = d.normalized;
        }

        public IEnumerator GetEnumerator() => _children.ToList().GetEnumerator();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_seconds;
        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_owner;
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal float m_waitUntil;
        internal Coroutine m_waitFor;
        internal bool m_done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            m_stack.Push(routine);
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine(this, routine);
            Engine.StepCoroutine(co); // Unity runs a coroutine up to its first yield at once
            if (!co.m_done) Engine.s_coroutines.Add(co);
            return co;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            routine.m_done = true;
            Engine.s_coroutines.Remove(routine);
        }

        public void StopAllCoroutines()
        {
            foreach (var co in Engine.s_coroutines.Where(c => c.m_owner == this).ToList()) StopCoroutine(co);
        }

        /// <summary>
        /// Invoke runs as a coroutine in this stub, so StopAllCoroutines also cancels a pending
        /// Invoke, unlike Unity, where only CancelInvoke does that.
        /// </summary>
        public void Invoke(string methodName, float time) => StartCoroutine(Engine.InvokeLater(this, methodName, time));
    }

    /// <summary>The engine's frame loop (stand-in only): calls Awake, Start, Update, OnDestroy and steps coroutines.</summary>
    public static class Engine
    {
        private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        internal static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        internal static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static readonly List<MonoBehaviour> s_notStarted = new List<MonoBehaviour>();

        /// <summary>Raised with each exception that a script's message or coroutine throws (as Unity logs it and goes on).</summary>
        public static Action<Exception> OnException = ex => Console.WriteLine("[Error  :Unity Log] " + ex);

        internal static void Register(Component c)
        {
            if (!(c is MonoBehaviour mb)) return;
            s_behaviours.Add(mb);
            s_notStarted.Add(mb);
            Call(mb, "Awake");
        }

        internal static void DestroyComponent(Component c)
        {
            if (c.m_destroyed) return;
            if (c is MonoBehaviour mb)
            {
                mb.StopAllCoroutines();
                s_behaviours.Remove(mb);
                s_notStarted.Remove(mb);
                Call(mb, "OnDestroy");
            }
            c.m_destroyed = true;
        }

        /// <summary>Destroys every live object, the newest first, each behaviour's OnDestroy running (the game quitting:
        /// the scene goes before the loader's objects made at start).</summary>
        public static void DestroyAll()
        {
            foreach (var mb in Enumerable.Reverse(s_behaviours.ToList())) if (mb) Object.Destroy(mb.gameObject);
        }

        public static void Frame()
        {
            foreach (var mb in s_notStarted.ToList())
            {
                s_notStarted.Remove(mb);
                if (mb) Call(mb, "Start");
            }
            foreach (var mb in s_behaviours.ToList())
            {
                if (mb && mb.enabled) Call(mb, "Update");
            }
            foreach (var co in s_coroutines.ToList())
            {
                if (co.m_done) continue;
                if (co.m_waitFor != null && !co.m_waitFor.m_done) continue;
                if (Time.time < co.m_waitUntil) continue;
                StepCoroutine(co);
            }
            s_coroutines.RemoveAll(c => c.m_done);
        }

        internal static void StepCoroutine(Coroutine co)
        {
            co.m_waitFor = null;
            try
            {
                while (co.m_stack.Count > 0)
                {
                    if (!co.m_owner)
                    {
                        co.m_done = true;
                        return;
                    }
                    var top = co.m_stack.Peek();
                    if (!top.MoveNext())
                    {
                        co.m_stack.Pop();
                        continue;
                    }
                    switch (top.Current)
                    {
                        case WaitForSeconds w:
                            co.m_waitUntil = Time.time + w.m_seconds;
                            return;
                        case IEnumerator nested:
                            co.m_stack.Push(nested);
                            continue;
                        case Coroutine other:
                            co.m_waitFor = other;
                            return;
                        default:
                            co.m_waitUntil = 0f;
                            return;
                    }
                }
            }
            catch (Exception ex)
            {
                OnException(ex);
            }
            co.m_done = true;
        }

        internal static IEnumerator InvokeLater(MonoBehaviour mb, string methodName, float time)
        {
            yield return new WaitForSeconds(time);
            Call(mb, methodName);
        }

        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

        private static void Call(MonoBehaviour mb, string method)
        {
            // looked up once a type: Update is called for every behaviour in every frame
            if (!s_messages.TryGetValue((mb.GetType(), method), out var m))
            {
                for (var t = mb.GetType(); t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(method, AnyInstance | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_messages[(mb.GetType(), method)] = m;
            }
            if (m == null) return;
            try
            {
                var result = m.Invoke(mb, null);
                if (result is IEnumerator routine) mb.StartCoroutine(routine);
            }
            catch (TargetInvocationException ex)
            {
                OnException(ex.InnerException ?? ex);
            }
        }
    }
}
