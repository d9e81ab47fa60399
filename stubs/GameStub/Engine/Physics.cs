// Stand-in for UnityEngine's physics (see README): colliders and rigidbodies as plain components, and
// Physics.Raycast where a ray straight down hits the top of the nearest live BoxCollider below it
// (the ship's floor); every other ray misses. No physics engine.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.GetComponentInParent<Rigidbody>() : null;
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;

        /// <summary>World-space box of the collider; a plain Collider is a point at its transform.</summary>
        public virtual Bounds bounds => new Bounds(transform != null ? transform.position : Vector3.zero, Vector3.zero);

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        /// <summary>Axis-aligned: the transform's position plus center, with size (rotation and scale ignored).</summary>
        public override Bounds bounds => new Bounds((transform != null ? transform.position : Vector3.zero) + center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public override Bounds bounds
            => new Bounds((transform != null ? transform.position : Vector3.zero) + center, Vector3.one * (radius * 2f));
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
    }

    public class MeshCollider : Collider
    {
        public bool convex;
    }

    public class Rigidbody : Component
    {
        public bool isKinematic;
        public bool useGravity = true;
        public bool detectCollisions = true;
        public float mass = 1f;
        public Vector3 velocity;
        public Vector3 angularVelocity;

        public Vector3 position
        {
            get => transform != null ? transform.position : Vector3.zero;
            set { if (transform != null) transform.position = value; }
        }

        public Quaternion rotation
        {
            get => transform != null ? transform.rotation : Quaternion.identity;
            set { if (transform != null) transform.rotation = value; }
        }

        public void MovePosition(Vector3 p) => position = p;
        public void MoveRotation(Quaternion r) => rotation = r;
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) { }
        public void Sleep() { }
        public void WakeUp() { }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;
        public static bool queriesHitTriggers = true;

        public static bool Raycast(Vector3 origin, Vector3 direction)
            => Raycast(origin, direction, out _, float.PositiveInfinity, AllLayers, QueryTriggerInteraction.UseGlobal);

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask = DefaultRaycastLayers,
                                   QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo)
            => Raycast(origin, direction, out hitInfo, float.PositiveInfinity, AllLayers, QueryTriggerInteraction.UseGlobal);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance)
            => Raycast(origin, direction, out hitInfo, maxDistance, AllLayers, QueryTriggerInteraction.UseGlobal);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
            => Raycast(origin, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
                                   int layerMask = DefaultRaycastLayers,
                                   QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>
        /// Only a ray straight down can hit: it hits the top face of the nearest live, enabled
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
            bool skipTriggers = queryTriggerInteraction == QueryTriggerInteraction.Ignore
                || (queryTriggerInteraction == QueryTriggerInteraction.UseGlobal && !queriesHitTriggers);

            BoxCollider best = null;
            float bestDistance = float.PositiveInfinity;
            float bestTop = 0f;
            foreach (var box in Object.FindObjectsOfType<BoxCollider>())
            {
                if (!box.enabled || (skipTriggers && box.isTrigger)) continue;
                Bounds b = box.bounds;
                Vector3 lo = b.min, hi = b.max;
                if (origin.x < lo.x || origin.x > hi.x || origin.z < lo.z || origin.z > hi.z) continue;
                float top = hi.y;
                if (top > origin.y) continue;
                float dist = origin.y - top;
                if (dist > maxDistance || dist >= bestDistance) continue;
                best = box;
                bestDistance = dist;
                bestTop = top;
            }
            if (best == null) return false;
            hitInfo = new RaycastHit
            {
                point = new Vector3(origin.x, bestTop, origin.z),
                normal = Vector3.up,
                distance = bestDistance,
                collider = best,
            };
            return true;
        }
    }
}
