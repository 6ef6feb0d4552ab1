// Stand-in for the Unity engine (UnityEngine.CoreModule): Object identity, GameObject, Component,
// Behaviour and MonoBehaviour with the engine's lifecycle, run by the frame step in Runtime.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int s_nextId;
        private readonly int m_instanceId = ++s_nextId;
        internal bool m_destroyed;

        public Object()
        {
            Runtime.Register(this);
        }

        private string m_name = "";

        public virtual string name { get => m_name; set => m_name = value; }

        public int GetInstanceID() => m_instanceId;

        internal static bool IsDead(Object o) => ReferenceEquals(o, null) || o.m_destroyed;

        public static implicit operator bool(Object o) => !IsDead(o);

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsDead(a), bNull = IsDead(b);
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsDead(this);

        public override int GetHashCode() => m_instanceId;

        /// <summary>
        /// This gives only the name in this stub, while Unity's ToString adds the object's type in
        /// parentheses after the name.
        /// </summary>
        public override string ToString() => name;

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        /// <summary>
        /// A zero or negative delay destroys the object at once in this stub, so it is gone for the
        /// rest of the frame, while Unity always waits until after the current Update loop to
        /// destroy it.
        /// </summary>
        public static void Destroy(Object obj, float t)
        {
            if (IsDead(obj)) return;
            if (t > 0f) Runtime.DestroyLater(obj, Time.time + t);
            else Runtime.DestroyNow(obj);
        }

        /// <summary>
        /// This behaves the same as Destroy with no delay, because in this stub both take effect
        /// immediately.
        /// </summary>
        public static void DestroyImmediate(Object obj) => Destroy(obj, 0f);

        /// <summary>
        /// This does nothing in this stub, which has no scene loading, whereas Unity marks the
        /// object to survive the next scene load.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => (T)Runtime.Clone(original, null, null, null, true);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Runtime.Clone(original, null, position, rotation, true);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Runtime.Clone(original, parent, null, null, worldPositionStays);

        public static T[] FindObjectsOfType<T>() where T : Object =>
            Runtime.AllObjects<T>(false).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new();
        internal bool m_activeSelf = true;
        /// <summary>Loaded assets and prefabs live outside the scene: no lifecycle runs on them.</summary>
        internal bool m_isAsset;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            m_components.Add(new Transform { m_gameObject = this });
        }

        internal GameObject(string name, bool isAsset) : this(name)
        {
            m_isAsset = isAsset;
        }

        public Transform transform => (Transform)m_components[0];
        public GameObject gameObject => this;
        public bool activeSelf => m_activeSelf;
        public int layer { get; set; }
        /// <summary>
        /// This stub accepts any string as a tag, unlike Unity, which rejects a tag not defined in
        /// the tag manager.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                    if (!t.gameObject.m_activeSelf) return false;
                return true;
            }
        }

        internal bool InScene => !m_isAsset && !transform.root.gameObject.m_isAsset;

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            bool wasActive = activeInHierarchy;
            m_activeSelf = value;
            bool isActive = activeInHierarchy;
            if (wasActive == isActive || !InScene) return;
            foreach (Transform t in transform.SelfAndDescendants())
            {
                if (!t.gameObject.m_activeSelf && t != transform) continue;
                if (!t.gameObject.activeInHierarchy && isActive) continue;
                foreach (Component c in t.gameObject.m_components.ToArray())
                {
                    if (c is not Behaviour b) continue;
                    if (isActive) Runtime.Activate(b);
                    else Runtime.Deactivate(b);
                }
            }
        }

        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = this;
            m_components.Add(c);
            if (c is Behaviour b && InScene && activeInHierarchy) Runtime.Activate(b);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public T GetComponent<T>() => (T)(object)m_components.FirstOrDefault(c => c is T && !c.m_destroyed);

        public Component GetComponent(Type type) => m_components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.m_destroyed);

        public T[] GetComponents<T>() => m_components.Where(c => c is T && !c.m_destroyed).Cast<T>().ToArray();

        public T GetComponentInChildren<T>() => transform.FindInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => transform.FindInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>() => transform.FindAllInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.FindAllInChildren<T>(includeInactive);

        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();

        /// <summary>
        /// This stub matches the whole name only, while Unity also treats a name containing '/' as
        /// a path through the hierarchy.
        /// </summary>
        public static GameObject Find(string name) =>
            Runtime.AllObjects<GameObject>(false).FirstOrDefault(g => g.name == name);
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        public string tag => m_gameObject.tag;

        public override string name
        {
            get => m_gameObject != null ? m_gameObject.name : base.name;
            set { if (m_gameObject != null) m_gameObject.name = value; else base.name = value; }
        }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => transform.FindInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => transform.FindInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => transform.FindAllInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.FindAllInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => transform.GetComponentInParentImpl<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => transform.GetComponentInParentImpl<T>(includeInactive);
        public T[] GetComponentsInParent<T>() => transform.GetComponentsInParentImpl<T>();
        public Component GetComponentInParent(Type type) => transform.GetComponentInParentImpl<Component>(false, type);
        public Component GetComponentInChildren(Type type) => transform.FindAllInChildren<Component>(false).FirstOrDefault(type.IsInstanceOfType);
    }

    public class Behaviour : Component
    {
        private bool m_enabled = true;
        internal bool m_awoken, m_started, m_onEnableCalled;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (m_gameObject == null || !m_gameObject.InScene || !m_gameObject.activeInHierarchy) return;
                if (value) Runtime.Activate(this);
                else Runtime.Deactivate(this);
            }
        }

        internal void SetEnabledSilently(bool value) => m_enabled = value;

        public bool isActiveAndEnabled => m_enabled && m_gameObject != null && m_gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => Runtime.StartCoroutine(this, routine);

        public void StopCoroutine(Coroutine routine) => Runtime.StopCoroutine(this, routine);
        public void Invoke(string methodName, float time) => Runtime.AddInvoke(this, methodName, time, -1f);

        public void InvokeRepeating(string methodName, float time, float repeatRate) =>
            Runtime.AddInvoke(this, methodName, time, repeatRate);

        public void CancelInvoke() => Runtime.CancelInvoke(this, null);

        public void CancelInvoke(string methodName) => Runtime.CancelInvoke(this, methodName);

        public bool IsInvoking(string methodName) => Runtime.IsInvoking(this, methodName);

        public bool IsInvoking() => Runtime.IsInvoking(this, null);
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// This stub creates the instance without sending Awake or OnEnable, whereas Unity calls
        /// both on a newly created ScriptableObject.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            return (T)Activator.CreateInstance(typeof(T), true);
        }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour m_owner;
        internal readonly Stack<IEnumerator> m_stack = new();
        internal object m_wait;
        internal bool m_done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            m_stack.Push(routine);
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float m_seconds;
        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }
}
