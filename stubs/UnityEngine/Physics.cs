// Stand-in for the Unity engine's physics queries. There is no simulation: rays, spheres and
// capsules are tested against the world boxes of the enabled colliders in the scene, and trigger
// enter/exit messages follow where those boxes start or stop overlapping.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);

        /// <summary>A plain collider covers a unit cube around its transform, scaled.</summary>
        public virtual Bounds bounds => new(transform.position, Abs(transform.lossyScale));

        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);

        protected static Vector3 Abs(Vector3 v) => new(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds
        {
            get
            {
                Vector3 half = size * 0.5f;
                var b = new Bounds(transform.TransformPoint(center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    var corner = new Vector3((i & 1) == 0 ? -half.x : half.x, (i & 2) == 0 ? -half.y : half.y, (i & 4) == 0 ? -half.z : half.z);
                    b.Encapsulate(new Bounds(transform.TransformPoint(center + corner), Vector3.zero));
                }
                return b;
            }
        }
    }

    public static class Physics
    {
        public const int AllLayers = -1;

        private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction triggers) =>
            Runtime.AllObjects<Collider>(false).Where(c =>
                c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0 &&
                !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore));

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var ray = new Ray(origin, direction);
            var hits = new List<RaycastHit>();
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                if (!c.bounds.IntersectRay(ray, out float distance) || distance > maxDistance) continue;
                // This stub reports the reversed ray direction as the normal, not the surface
                // normal at the hit point that Unity gives.
                hits.Add(new RaycastHit { collider = c, distance = distance, point = ray.GetPoint(distance), normal = -ray.direction });
            }
            return hits.ToArray();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            RaycastHit[] hits = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Length > 0;
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int n = 0;
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                if (n >= results.Length) break;
                if ((c.bounds.ClosestPoint(position) - position).sqrMagnitude <= radius * radius) results[n++] = c;
            }
            return n;
        }

        /// <summary>
        /// This stub tests nine evenly spaced points of the segment against each box, so it can
        /// miss a box thinner than the gap between samples, unlike Unity's exact capsule test.
        /// </summary>
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                Bounds b = c.bounds;
                for (int i = 0; i <= 8; i++)
                {
                    Vector3 p = Vector3.Lerp(start, end, i / 8f);
                    if ((b.ClosestPoint(p) - p).sqrMagnitude <= radius * radius) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// This does nothing in this stub because queries read collider boxes straight from the
        /// transforms, while Unity pushes pending transform changes into the physics scene.
        /// </summary>
        public static void SyncTransforms() { }

        private static readonly HashSet<(Collider trigger, Collider other)> s_touching = new();

        /// <summary>
        /// Run after FixedUpdate: sends OnTriggerEnter/OnTriggerExit to both colliders' objects (and
        /// their rigidbodies' objects) when a trigger's box starts or stops overlapping another
        /// collider, where at least one of the two has a Rigidbody. A collider that is disabled or
        /// destroyed while touching sends no exit.
        /// </summary>
        internal static void UpdateTriggers()
        {
            Collider[] all = Runtime.AllObjects<Collider>(false).Where(c => c.enabled).ToArray();
            var now = new HashSet<(Collider, Collider)>();
            foreach (Collider trigger in all.Where(c => c.isTrigger))
                foreach (Collider other in all)
                {
                    if (other == trigger || now.Contains((other, trigger))) continue;
                    if (trigger.attachedRigidbody == null && other.attachedRigidbody == null) continue;
                    Bounds a = trigger.bounds, b = other.bounds;
                    if (a.min.x > b.max.x || b.min.x > a.max.x || a.min.y > b.max.y || b.min.y > a.max.y || a.min.z > b.max.z || b.min.z > a.max.z) continue;
                    now.Add((trigger, other));
                    if (!s_touching.Contains((trigger, other))) SendTrigger(trigger, other, "OnTriggerEnter");
                }
            foreach ((Collider trigger, Collider other) in s_touching.ToArray())
                if (!now.Contains((trigger, other)) && all.Contains(trigger) && all.Contains(other)) SendTrigger(trigger, other, "OnTriggerExit");
            s_touching.Clear();
            s_touching.UnionWith(now);
        }

        private static void SendTrigger(Collider trigger, Collider other, string message)
        {
            foreach ((Collider self, Collider arg) in new[] { (trigger, other), (other, trigger) })
            {
                Runtime.Send(self.gameObject, message, arg);
                Rigidbody body = self.attachedRigidbody;
                if (body != null && body.gameObject != self.gameObject) Runtime.Send(body.gameObject, message, arg);
            }
        }
    }
}
