// Stand-in for the Unity engine: the Transform hierarchy. World position, rotation and scale
// follow the parent; Find("a/b") walks named children, inactive ones included.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new();
        private Vector3 m_localPosition;
        private Quaternion m_localRotation = Quaternion.identity;
        private Vector3 m_localScale = Vector3.one;

        public Transform parent
        {
            get => m_parent;
            set => SetParent(value, true);
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.m_parent != null) t = t.m_parent;
                return t;
            }
        }

        public int childCount => m_children.Count;

        /// <summary>
        /// An index out of range throws the list's ArgumentOutOfRangeException here; Unity's
        /// GetChild throws a UnityException instead.
        /// </summary>
        public Transform GetChild(int index) => m_children[index];

        public IEnumerator GetEnumerator() => m_children.ToList().GetEnumerator();

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            Vector3 scale = lossyScale;
            bool wasActive = gameObject.activeInHierarchy;
            m_parent?.m_children.Remove(this);
            m_parent = p;
            p?.m_children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = p != null ? p.lossyScale : Vector3.one;
                m_localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            if (wasActive && !gameObject.activeInHierarchy && gameObject.InScene)
                foreach (Behaviour b in FindAllInChildren<Behaviour>(true)) Runtime.Deactivate(b);
            else if (!wasActive && gameObject.activeInHierarchy && gameObject.InScene)
                foreach (Behaviour b in FindAllInChildren<Behaviour>(false)) Runtime.Activate(b);
        }

        /// <summary>Parents a fresh clone before its lifecycle has run.</summary>
        internal void SetParentSilently(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            m_parent = p;
            p.m_children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
            }
        }

        private static float Div(float a, float b) => b == 0f ? a : a / b;

        public Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }
        public Quaternion localRotation { get => m_localRotation; set => m_localRotation = value; }
        public Vector3 localScale { get => m_localScale; set => m_localScale = value; }
        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        public Vector3 position
        {
            get => m_parent == null ? m_localPosition : m_parent.TransformPoint(m_localPosition);
            set => m_localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation;
            set => m_localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        public Vector3 lossyScale
        {
            get
            {
                Vector3 ps = m_parent == null ? Vector3.one : m_parent.lossyScale;
                return Vector3.Scale(ps, m_localScale);
            }
        }

        public Vector3 forward
        {
            get => rotation * Vector3.forward;
            set => rotation = Quaternion.LookRotation(value);
        }

        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (p - position);
            Vector3 s = lossyScale;
            return new Vector3(Div(local.x, s.x), Div(local.y, s.y), Div(local.z, s.z));
        }

        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.m_parent)
                if (t == p) return true;
            return false;
        }

        public Transform Find(string n)
        {
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                current = current.m_children.FirstOrDefault(c => !c.m_destroyed && c.gameObject.name == part);
                if (current == null) return null;
            }
            return current;
        }

        internal IEnumerable<Transform> SelfAndDescendants()
        {
            yield return this;
            foreach (Transform c in m_children.ToArray())
                foreach (Transform d in c.SelfAndDescendants())
                    yield return d;
        }

        internal T FindInChildren<T>(bool includeInactive) =>
            FindAllInChildren<T>(includeInactive).FirstOrDefault();

        internal T[] FindAllInChildren<T>(bool includeInactive)
        {
            var result = new List<T>();
            Collect(this, includeInactive, result);
            return result.ToArray();
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            result.AddRange(t.gameObject.GetComponents<T>());
            foreach (Transform c in t.m_children.ToArray()) Collect(c, includeInactive, result);
        }

        internal T GetComponentInParentImpl<T>(bool includeInactive, System.Type type = null)
        {
            for (Transform t = this; t != null; t = t.m_parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T c = type == null ? t.gameObject.GetComponent<T>() : (T)(object)t.gameObject.GetComponent(type);
                if (c != null) return c;
            }
            return default;
        }

        internal T[] GetComponentsInParentImpl<T>()
        {
            var result = new List<T>();
            for (Transform t = this; t != null; t = t.m_parent) result.AddRange(t.gameObject.GetComponents<T>());
            return result.ToArray();
        }
    }
}
