// Stand-in for the Unity engine: raycasts against sphere and box colliders, layer masks, rigidbodies.
namespace UnityEngine
{
    /// <summary>
    /// Casts a ray at each enabled collider on an active object whose layer is in the mask and
    /// fills the caller's array until it is full. Spheres are tested by their scaled radius and
    /// boxes in their own local space.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        int mask;
        public static implicit operator int(LayerMask m) => m.mask;
        public static implicit operator LayerMask(int m) => new LayerMask { mask = m };
    }

    public struct RaycastHit
    {
        public Collider collider;
        public Vector3 point;
        public float distance;
        public Transform transform => collider ? collider.transform : null;
    }

    public abstract class Collider : Component
    {
        [SerializeField] bool m_Enabled = true;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        [field: SerializeField] public bool isTrigger { get; set; }
        // Distance along the unit direction where the ray enters; a ray starting inside finds nothing, as in Unity.
        internal abstract bool Cast(Vector3 origin, Vector3 direction, out float distance);
    }

    public class SphereCollider : Collider
    {
        [field: SerializeField] public Vector3 center { get; set; }
        [field: SerializeField] public float radius { get; set; } = .5f;
        internal override bool Cast(Vector3 origin, Vector3 direction, out float distance)
        {
            Vector3 s = transform.lossyScale, o = origin - transform.TransformPoint(center);
            float r = radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
            float b = Vector3.Dot(o, direction), c = o.sqrMagnitude - r * r, disc = b * b - c;
            distance = -b - Mathf.Sqrt(disc);
            return c > 0f && b < 0f && disc >= 0f;
        }
    }

    // A box, axis-aligned in its transform's space.
    public class BoxCollider : Collider
    {
        [field: SerializeField] public Vector3 center { get; set; }
        [field: SerializeField] public Vector3 size { get; set; } = Vector3.one;
        internal override bool Cast(Vector3 origin, Vector3 direction, out float distance)
        {
            Vector3 o = transform.InverseTransformPoint(origin) - center, d = transform.InverseTransformVector(direction);
            float exit = float.PositiveInfinity;
            distance = float.NegativeInfinity;
            for (int i = 0; i < 3; i++)
            {
                float h = size[i] * .5f;
                if (Mathf.Abs(d[i]) < 1e-9f) { if (Mathf.Abs(o[i]) > h) return false; continue; }
                float a = (-h - o[i]) / d[i], b = (h - o[i]) / d[i];
                distance = Mathf.Max(distance, Mathf.Min(a, b)); exit = Mathf.Min(exit, Mathf.Max(a, b));
            }
            return distance >= 0f && distance <= exit;
        }
    }

    public class Rigidbody : Component
    {
        /// <summary>
        /// Read-only here and just the transform's position, while Unity's Rigidbody.position can
        /// also be set.
        /// </summary>
        public Vector3 position => transform.position;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        // Enabled colliders on active scene objects in the mask; hits come unsorted, as in Unity.
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 d = direction.normalized;
            int count = 0;
            if (d == Vector3.zero) return 0;
            foreach (Collider c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
                if (count < results.Length && c.enabled && c.gameObject.activeInHierarchy && (layerMask & 1 << c.gameObject.layer) != 0
                    && !(c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore)
                    && c.Cast(origin, d, out float t) && t <= maxDistance)
                    results[count++] = new RaycastHit { collider = c, point = origin + d * t, distance = t };
            return count;
        }
    }
}
