// Stand-in for the Unity engine's player loop. It keeps every live object, runs the lifecycle
// messages (Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnDisable, OnDestroy),
// coroutines and invokes, clones hierarchies for Instantiate, and advances time. The host calls
// Runtime.Step once per frame; there is no other simulation.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Runtime
    {
        private static readonly List<Object> s_objects = new();
        private static readonly List<Coroutine> s_coroutines = new();
        private static readonly List<InvokeEntry> s_invokes = new();
        private static readonly List<(Object obj, float time)> s_pendingDestroy = new();
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new();

        private sealed class InvokeEntry
        {
            public MonoBehaviour Owner;
            public string Method;
            public float Next;
            public float Repeat;
        }

        /// <summary>Raised after every frame step; per-frame input state resets on it.</summary>
        public static event Action FrameEnded;

        internal static void Register(Object obj) => s_objects.Add(obj);

        internal static IEnumerable<T> AllObjects<T>(bool includeAssets)
        {
            foreach (Object o in s_objects.ToArray())
            {
                if (o.m_destroyed || o is not T t) continue;
                if (!includeAssets)
                {
                    GameObject go = o as GameObject ?? (o as Component)?.gameObject;
                    if (go == null || !go.InScene || !go.activeInHierarchy) continue;
                }
                yield return t;
            }
        }

        /// <summary>Advances time by one frame and runs everything that is due in it.</summary>
        public static void Step(float dt = 0.02f)
        {
            Time.deltaTime = dt;
            Time.fixedDeltaTime = dt;
            Time.time += dt;
            Time.frameCount++;
            BepInEx.ThreadingHelper.RunQueued();

            Behaviour[] live = LiveBehaviours();
            foreach (Behaviour b in live)
            {
                if (b.m_started || !Alive(b)) continue;
                b.m_started = true;
                Send(b, "Start");
            }
            foreach (Behaviour b in live) if (Alive(b)) Send(b, "FixedUpdate");
            foreach (Behaviour b in live) if (Alive(b)) Send(b, "Update");
            RunInvokes();
            RunCoroutines();
            foreach (Behaviour b in live) if (Alive(b)) Send(b, "LateUpdate");

            foreach (var entry in s_pendingDestroy.Where(p => p.time <= Time.time).ToArray())
            {
                s_pendingDestroy.Remove(entry);
                DestroyNow(entry.obj);
            }
            s_objects.RemoveAll(o => o.m_destroyed);
            FrameEnded?.Invoke();
        }

        private static Behaviour[] LiveBehaviours() =>
            s_objects.OfType<Behaviour>().Where(Alive).ToArray();

        private static bool Alive(Behaviour b) =>
            !b.m_destroyed && b.m_awoken && b.gameObject != null && b.gameObject.InScene && b.isActiveAndEnabled;

        internal static void Activate(Behaviour b)
        {
            if (b.m_destroyed) return;
            if (!b.m_awoken)
            {
                b.m_awoken = true;
                Send(b, "Awake");
                if (b.m_destroyed || !b.gameObject.activeInHierarchy) return;
            }
            if (b.enabled && !b.m_onEnableCalled)
            {
                b.m_onEnableCalled = true;
                Send(b, "OnEnable");
            }
        }

        internal static void Deactivate(Behaviour b)
        {
            if (b.m_onEnableCalled)
            {
                b.m_onEnableCalled = false;
                Send(b, "OnDisable");
            }
            if (b is MonoBehaviour mb && !b.gameObject.activeInHierarchy) StopCoroutines(mb);
        }

        /// <summary>Calls a lifecycle message the way the engine does: the most derived declaration, any access.</summary>
        internal static void Send(Object target, string message)
        {
            Type type = target.GetType();
            if (!s_messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_messages[(type, message)] = method;
            }
            if (method == null) return;
            try
            {
                object result = method.Invoke(target, null);
                if (result is IEnumerator routine && target is MonoBehaviour mb) StartCoroutine(mb, routine);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException?.ToString() ?? e.ToString());
            }
        }

        internal static void DestroyLater(Object obj, float time) => s_pendingDestroy.Add((obj, time));

        internal static void DestroyNow(Object obj)
        {
            if (Object.IsDead(obj)) return;
            switch (obj)
            {
                case GameObject go:
                    Transform[] all = go.transform.SelfAndDescendants().ToArray();
                    foreach (Transform t in all)
                        foreach (Behaviour b in t.gameObject.m_components.OfType<Behaviour>().ToArray())
                            if (b.m_onEnableCalled) { b.m_onEnableCalled = false; Send(b, "OnDisable"); }
                    foreach (Transform t in all)
                        foreach (Component c in t.gameObject.m_components.ToArray())
                            KillComponent(c);
                    go.transform.m_parent?.m_children.Remove(go.transform);
                    go.transform.m_parent = null;
                    foreach (Transform t in all) t.gameObject.m_destroyed = true;
                    break;
                case Transform t:
                    DestroyNow(t.gameObject);
                    break;
                case Component c:
                    if (c is Behaviour b2 && b2.m_onEnableCalled) { b2.m_onEnableCalled = false; Send(b2, "OnDisable"); }
                    KillComponent(c);
                    c.gameObject?.m_components.Remove(c);
                    break;
                default:
                    obj.m_destroyed = true;
                    break;
            }
        }

        private static void KillComponent(Component c)
        {
            if (c.m_destroyed) return;
            if (c is Behaviour b && b.m_awoken && c.gameObject.InScene) Send(b, "OnDestroy");
            c.m_destroyed = true;
            if (c is MonoBehaviour mb)
            {
                StopCoroutines(mb);
                CancelInvoke(mb, null);
            }
        }

        // ---------------------------------------------------------------- Instantiate

        internal static Object Clone(Object original, Transform parent, Vector3? position, Quaternion? rotation, bool worldPositionStays)
        {
            if (Object.IsDead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject sourceGo = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceGo == null)
            {
                Object copy = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, copy, new Dictionary<Object, Object>());
                copy.name = original.name + "(Clone)";
                return copy;
            }

            var map = new Dictionary<Object, Object>();
            GameObject root = CloneTree(sourceGo, map);
            foreach (var pair in map.ToArray())
                if (pair.Key is Component src && src is not Transform) CopyFields(src, pair.Value, map);
            root.name = sourceGo.name + "(Clone)";

            if (parent != null) root.transform.SetParentSilently(parent, worldPositionStays);
            if (position.HasValue) root.transform.position = position.Value;
            if (rotation.HasValue) root.transform.rotation = rotation.Value;

            if (root.InScene && root.activeInHierarchy)
                foreach (Behaviour b in root.transform.FindAllInChildren<Behaviour>(false)) Activate(b);

            return original is GameObject ? root : map[original];
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { m_activeSelf = source.m_activeSelf, layer = source.layer, tag = source.tag };
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (Component c in source.m_components)
            {
                if (c is Transform || c.m_destroyed) continue;
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                cc.m_gameObject = copy;
                if (c is Behaviour b) ((Behaviour)cc).SetEnabledSilently(b.enabled);
                copy.m_components.Add(cc);
                map[c] = cc;
            }
            foreach (Transform child in source.transform.m_children)
            {
                GameObject childCopy = CloneTree(child.gameObject, map);
                childCopy.transform.m_parent = copy.transform;
                copy.transform.m_children.Add(childCopy.transform);
            }
            return copy;
        }

        private static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
        {
            bool engineType = src.GetType().Assembly == typeof(Runtime).Assembly;
            for (Type t = src.GetType(); t != null && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
            {
                bool engineOwn = engineType && t.Assembly == typeof(Runtime).Assembly && (t.Namespace ?? "").StartsWith("UnityEngine");
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    bool serialized = engineOwn || f.IsPublic || f.IsDefined(typeof(SerializeField), false);
                    if (!serialized || f.IsInitOnly && !engineOwn || f.IsNotSerialized) continue;
                    f.SetValue(dst, CopyValue(f.GetValue(src), map));
                }
            }
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object o:
                    return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case string:
                    return value;
                case Array arr:
                    var newArr = Array.CreateInstance(arr.GetType().GetElementType(), arr.Length);
                    for (int i = 0; i < arr.Length; i++) newArr.SetValue(CopyValue(arr.GetValue(i), map), i);
                    return newArr;
                case IList list when value.GetType().IsGenericType:
                    var newList = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) newList.Add(CopyValue(item, map));
                    return newList;
            }
            Type type = value.GetType();
            if (type.IsClass && type.IsSerializable && !type.IsSubclassOf(typeof(Delegate)))
            {
                // The engine's serializer needs no parameterless constructor: it fills in every field.
                object copy = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                    ? Activator.CreateInstance(type, true)
                    : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
                foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    f.SetValue(copy, CopyValue(f.GetValue(value), map));
                return copy;
            }
            return value;
        }

        // ---------------------------------------------------------------- Coroutines

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine(owner, routine);
            s_coroutines.Add(co);
            Advance(co);
            return co;
        }

        internal static void StopCoroutine(MonoBehaviour owner, Coroutine co)
        {
            if (co == null) return;
            co.m_done = true;
            s_coroutines.Remove(co);
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine co in s_coroutines.Where(c => c.m_owner == (object)owner).ToArray()) StopCoroutine(owner, co);
        }

        private static void RunCoroutines()
        {
            foreach (Coroutine co in s_coroutines.ToArray())
            {
                if (co.m_done) continue;
                if (co.m_wait is float until && Time.time < until) continue;
                if (co.m_wait is Coroutine inner && !inner.m_done) continue;
                Advance(co);
            }
        }

        private static void Advance(Coroutine co)
        {
            co.m_wait = null;
            while (co.m_stack.Count > 0)
            {
                if (co.m_owner.m_destroyed) break;
                IEnumerator top = co.m_stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogError(e.ToString());
                    break;
                }
                if (!more)
                {
                    co.m_stack.Pop();
                    continue;
                }
                switch (top.Current)
                {
                    case IEnumerator nested:
                        co.m_stack.Push(nested);
                        continue;
                    case WaitForSeconds wait:
                        co.m_wait = Time.time + wait.m_seconds;
                        return;
                    case Coroutine other:
                        co.m_wait = other;
                        return;
                    default:
                        return;
                }
            }
            co.m_done = true;
            s_coroutines.Remove(co);
        }

        // ---------------------------------------------------------------- Invoke

        internal static void AddInvoke(MonoBehaviour owner, string method, float time, float repeat) =>
            s_invokes.Add(new InvokeEntry { Owner = owner, Method = method, Next = Time.time + time, Repeat = repeat });

        internal static void CancelInvoke(MonoBehaviour owner, string method) =>
            s_invokes.RemoveAll(i => i.Owner == (object)owner && (method == null || i.Method == method));

        internal static bool IsInvoking(MonoBehaviour owner, string method) =>
            s_invokes.Any(i => i.Owner == (object)owner && (method == null || i.Method == method));

        private static void RunInvokes()
        {
            foreach (InvokeEntry entry in s_invokes.ToArray())
            {
                if (entry.Next > Time.time || !s_invokes.Contains(entry)) continue;
                if (entry.Owner.m_destroyed) { s_invokes.Remove(entry); continue; }
                if (!entry.Owner.gameObject.activeInHierarchy) continue;
                if (entry.Repeat > 0f) entry.Next += entry.Repeat;
                else s_invokes.Remove(entry);
                Send(entry.Owner, entry.Method);
            }
        }
    }
}
