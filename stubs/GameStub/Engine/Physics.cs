// Stand-in for UnityEngine's physics (see README): colliders and rigidbodies as plain components, and
// Physics.Raycast where a ray straight down hits the top of the nearest live BoxCollider below it
// (the ship's floor); every other ray misses. No physics engine.
using System;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { Ignore = 1 }

    public struct RaycastHit
    {
        public Vector3 point;
    }

    public class Collider : Component
    {
        public bool isTrigger;

        /// <summary>World-space box of the collider; a plain Collider is a point at its transform.</summary>
        public virtual Bounds bounds => new Bounds(transform != null ? transform.position : Vector3.zero, Vector3.zero);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        /// <summary>Axis-aligned: the transform's position plus center, with size (rotation and scale ignored).</summary>
        public override Bounds bounds => new Bounds((transform != null ? transform.position : Vector3.zero) + center, size);
    }

    public class Rigidbody : Component
    {
    }

    public static class Physics
    {
        /// <summary>
        /// Only a ray straight down can hit: it hits the top face of the nearest live
        /// BoxCollider whose x/z extent contains the origin and whose top lies below the origin,
        /// within maxDistance. Trigger colliders are skipped with QueryTriggerInteraction.Ignore.
        /// The layer mask is not consulted (every collider is on a hittable layer).
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
                                   QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            Vector3 d = direction.normalized;
            if (!(d.y < -0.999f && Math.Abs(d.x) < 1e-3f && Math.Abs(d.z) < 1e-3f)) return false;

            bool found = false;
            float bestDistance = float.PositiveInfinity;
            float bestTop = 0f;
            foreach (var box in Object.FindObjectsOfType<BoxCollider>())
            {
                if (queryTriggerInteraction == QueryTriggerInteraction.Ignore && box.isTrigger) continue;
                Bounds b = box.bounds;
                Vector3 lo = b.min, hi = b.max;
                if (origin.x < lo.x || origin.x > hi.x || origin.z < lo.z || origin.z > hi.z) continue;
                float top = hi.y;
                if (top > origin.y) continue;
                float dist = origin.y - top;
                if (dist > maxDistance || dist >= bestDistance) continue;
                found = true;
                bestDistance = dist;
                bestTop = top;
            }
            if (!found) return false;
            hitInfo = new RaycastHit { point = new Vector3(origin.x, bestTop, origin.z) };
            return true;
        }
    }
}
