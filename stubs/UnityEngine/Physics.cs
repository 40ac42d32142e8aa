// Stand-in for UnityEngine's physics types (the real engine cannot be had here): colliders and rigidbodies
// store their values, Collider.bounds is the world AABB of the collider's shape, and the queries test rays and
// boxes against those AABBs of the live, enabled colliders. Nothing is simulated.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1
    }

    /// <summary>
    /// Unlike Unity's RaycastHit, this one has no surface normal: it holds only the point, the
    /// distance and the collider's id.
    /// </summary>
    public struct RaycastHit
    {
        private Vector3 m_Point;
        private float m_Distance;
        private int m_ColliderID;

        internal RaycastHit(Vector3 point, float distance, int colliderID)
        {
            m_Point = point;
            m_Distance = distance;
            m_ColliderID = colliderID;
        }

        public Vector3 point { get { return m_Point; } set { m_Point = value; } }

        public float distance { get { return m_Distance; } set { m_Distance = value; } }

        public Collider collider
        {
            get { return Collider.Live.TryGetValue(m_ColliderID, out var c) ? c : null; }
        }
    }

    public class Physics
    {
        private const int DefaultRaycastLayers = ~(1 << 2);
        private static readonly HashSet<(int, int)> s_Ignored = new HashSet<(int, int)>();

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity)
        {
            hitInfo = default;
            bool found = false;
            // UseGlobal always lets triggers through in this stub; in Unity it follows
            // Physics.queriesHitTriggers, which is true by default.
            foreach (RaycastHit hit in Cast(origin, direction, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal))
            {
                if (!found || hit.distance < hitInfo.distance)
                {
                    hitInfo = hit;
                    found = true;
                }
            }
            return found;
        }

        public static Il2CppStructArray<RaycastHit> RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity)
        {
            return new Il2CppStructArray<RaycastHit>(Cast(origin, direction, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal).ToArray());
        }

        public static Il2CppReferenceArray<Collider> OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // A rotated query box is first widened to its own AABB, so colliders near that AABB's
            // corners but outside the real box are reported, which Unity would not do.
            Bounds query = Collider.WorldBox(center, halfExtents, p => center + orientation * (p - center));
            var result = new List<Collider>();
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                if (c.bounds.Intersects(query))
                {
                    result.Add(c);
                }
            }
            return new Il2CppReferenceArray<Collider>(result.ToArray());
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore)
            {
                s_Ignored.Add(Pair(collider1, collider2));
            }
            else
            {
                s_Ignored.Remove(Pair(collider1, collider2));
            }
        }

        internal static bool IsIgnoringCollision(Collider collider1, Collider collider2)
        {
            return s_Ignored.Contains(Pair(collider1, collider2));
        }

        private static (int, int) Pair(Collider a, Collider b)
        {
            int x = a.GetInstanceID();
            int y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }

        private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction triggers)
        {
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if (c.enabled && c.GetLocalBox(out _, out _) && (layerMask & (1 << c.gameObject.layer)) != 0
                    && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore))
                {
                    yield return c;
                }
            }
        }

        // Slab test against each candidate's world AABB. A ray that starts inside a collider does not hit it,
        // as in Unity. The direction is normalized, so distances are in world units.
        private static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            var hits = new List<RaycastHit>();
            float len = direction.magnitude;
            if (len < 1e-6f)
            {
                return hits;
            }
            Vector3 dir = direction * (1f / len);
            float[] o = { origin.x, origin.y, origin.z };
            float[] d = { dir.x, dir.y, dir.z };
            foreach (Collider c in Candidates(layerMask, triggers))
            {
                Bounds b = c.bounds;
                Vector3 min = b.center - b.extents;
                Vector3 max = b.center + b.extents;
                float[] lo = { min.x, min.y, min.z };
                float[] hi = { max.x, max.y, max.z };
                float enter = float.NegativeInfinity;
                float exit = float.PositiveInfinity;
                int axis = -1;
                bool miss = false;
                for (int i = 0; i < 3 && !miss; i++)
                {
                    if (Math.Abs(d[i]) < 1e-9f)
                    {
                        miss = o[i] < lo[i] || o[i] > hi[i];
                        continue;
                    }
                    float t1 = (lo[i] - o[i]) / d[i];
                    float t2 = (hi[i] - o[i]) / d[i];
                    if (t1 > t2)
                    {
                        (t1, t2) = (t2, t1);
                    }
                    if (t1 > enter)
                    {
                        enter = t1;
                        axis = i;
                    }
                    exit = Math.Min(exit, t2);
                    miss = enter > exit;
                }
                if (miss || axis < 0 || enter < 0f || enter > maxDistance)
                {
                    continue;
                }
                hits.Add(new RaycastHit(origin + dir * enter, enter, c.GetInstanceID()));
            }
            return hits;
        }
    }

    public class Collider : Component
    {
        internal static readonly Dictionary<int, Collider> Live = new Dictionary<int, Collider>();

        public bool enabled { get; set; } = true;

        public bool isTrigger { get; set; }

        // Unity gives an empty box for a disabled collider or an inactive GameObject.
        public Bounds bounds
        {
            get
            {
                if (!enabled || !gameObject.activeInHierarchy)
                {
                    return new Bounds(Vector3.zero, Vector3.zero);
                }
                GetLocalBox(out Vector3 center, out Vector3 extents);
                return WorldBox(center, extents, transform.TransformPoint);
            }
        }

        // False when the collider has no shape (a MeshCollider without a mesh): queries then skip it.
        internal virtual bool GetLocalBox(out Vector3 center, out Vector3 extents)
        {
            center = Vector3.zero;
            extents = Vector3.zero;
            return false;
        }

        // The AABB of the 8 corners of the box center±extents after mapping them with toWorld.
        internal static Bounds WorldBox(Vector3 center, Vector3 extents, Func<Vector3, Vector3> toWorld)
        {
            Vector3 min = default;
            Vector3 max = default;
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3(
                    center.x + ((i & 1) != 0 ? extents.x : -extents.x),
                    center.y + ((i & 2) != 0 ? extents.y : -extents.y),
                    center.z + ((i & 4) != 0 ? extents.z : -extents.z));
                Vector3 p = toWorld(corner);
                min = i == 0 ? p : Vector3.Min(min, p);
                max = i == 0 ? p : Vector3.Max(max, p);
            }
            return new Bounds((min + max) * 0.5f, max - min);
        }

        protected internal override void Awake()
        {
            Live[GetInstanceID()] = this;
        }

        protected internal override void OnDestroy()
        {
            Live.Remove(GetInstanceID());
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }

        public Vector3 size { get; set; } = Vector3.one;

        internal override bool GetLocalBox(out Vector3 c, out Vector3 extents)
        {
            c = center;
            extents = size * 0.5f;
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }

        public float radius { get; set; } = 0.5f;

        internal override bool GetLocalBox(out Vector3 c, out Vector3 extents)
        {
            c = center;
            // A sphere is tested as its enclosing cube. For example, a ray from (0.45, 0.45, -5)
            // along +z toward a radius-0.5 sphere at the origin passes 0.64 from the centre and
            // hits in this stub, but misses in Unity.
            extents = new Vector3(radius, radius, radius);
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }

        public float radius { get; set; } = 0.5f;

        public float height { get; set; } = 2f;

        // 0 = X, 1 = Y, 2 = Z.
        public int direction { get; set; } = 1;

        internal override bool GetLocalBox(out Vector3 c, out Vector3 extents)
        {
            c = center;
            float half = Math.Max(height * 0.5f, radius);
            extents = new Vector3(direction == 0 ? half : radius, direction == 1 ? half : radius, direction == 2 ? half : radius);
            return true;
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        internal override bool GetLocalBox(out Vector3 c, out Vector3 extents)
        {
            if (sharedMesh == null)
            {
                return base.GetLocalBox(out c, out extents);
            }
            Bounds b = sharedMesh.bounds;
            c = b.center;
            extents = b.extents;
            return true;
        }
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }

        public bool useGravity { get; set; } = true;

        public float mass { get; set; } = 1f;

        public float angularDrag { get; set; } = 0.05f;
    }
}
