// Stand-in for Unity's physics (PhysicsModule): colliders, rigid bodies and ray casts against the
// scene's active, enabled, non-trigger box colliders. Written from the plug-in's calls.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        /// <summary>Distance along the ray to this collider, or a negative value when it misses.</summary>
        internal virtual float Cast(Vector3 origin, Vector3 direction) => -1f;
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override float Cast(Vector3 origin, Vector3 direction)
        {
            var toLocal = transform.worldToLocalMatrix;
            Vector3 o = toLocal.MultiplyPoint3x4(origin) - center, d = toLocal.MultiplyVector(direction);
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            for (int axis = 0; axis < 3; axis++)
            {
                float p = axis == 0 ? o.x : axis == 1 ? o.y : o.z, v = axis == 0 ? d.x : axis == 1 ? d.y : d.z;
                float half = (axis == 0 ? size.x : axis == 1 ? size.y : size.z) * .5f;
                if (Math.Abs(v) < 1e-9f) { if (p < -half || p > half) return -1f; continue; }
                float t1 = (-half - p) / v, t2 = (half - p) / v;
                near = Math.Max(near, Math.Min(t1, t2)); far = Math.Min(far, Math.Max(t1, t2));
            }
            // The mapping to local space is affine, so the ray parameter is the world distance.
            return near <= far && far >= 0 ? Math.Max(0f, near) : -1f;
        }
    }

    public sealed class Rigidbody : Component { }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public float distance { get; internal set; }
        public Vector3 point { get; internal set; }
    }

    public static class Physics
    {
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            direction = direction.normalized;
            int count = 0;
            foreach (var c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None).Where(c => c.enabled && ((1 << c.gameObject.layer) & layerMask) != 0))
            {
                if (count == results.Length) break;
                // QueryTriggerInteraction.UseGlobal is handled like Collide here, so triggers are
                // hit unless the query is Ignore. Unity instead follows its global
                // Physics.queriesHitTriggers setting for UseGlobal.
                if (c.isTrigger && query == QueryTriggerInteraction.Ignore) continue;
                // A ray that starts inside a box hits it here at distance 0, while Unity's ray
                // casts skip colliders that contain the origin.
                float distance = c.Cast(origin, direction);
                if (distance < 0 || distance > maxDistance) continue;
                results[count++] = new RaycastHit { collider = c, distance = distance, point = origin + direction * distance };
            }
            return count;
        }
    }
}
