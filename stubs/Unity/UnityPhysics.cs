// Stand-in for Unity's physics (Rigidbody, colliders, Physics.SphereCastNonAlloc,
// LayerMask), written from the mod's calls: rigid bodies are integrated with gravity
// and the forces and torques added in Acceleration mode; sphere casts sweep against
// the box colliders of the scene. No collision response is simulated.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode
    {
        Acceleration
    }

    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public enum CollisionDetectionMode
    {
        Discrete,
        Continuous
    }

    public sealed class Rigidbody : Component
    {
        public bool useGravity = true;
        public bool isKinematic;
        public CollisionDetectionMode collisionDetectionMode;
        public Vector3 velocity;
        public Vector3 angularVelocity;
        private Vector3 pendingAcceleration;
        private Vector3 pendingAngularAcceleration;

        public void AddForce(Vector3 force, ForceMode mode)
        {
            pendingAcceleration += force;
        }

        public void AddTorque(Vector3 torque, ForceMode mode)
        {
            pendingAngularAcceleration += torque;
        }

        internal void Integrate(float deltaTime)
        {
            if (!isKinematic)
            {
                velocity += (pendingAcceleration + (useGravity ? Physics.gravity : Vector3.zero)) * deltaTime;
                // Unity's default angular drag of 0.05.
                angularVelocity = (angularVelocity + pendingAngularAcceleration * deltaTime) / (1f + deltaTime * 0.05f);
                transform.position += velocity * deltaTime;
                float angle = angularVelocity.magnitude * deltaTime * Mathf.Rad2Deg;
                transform.rotation = (Quaternion.AngleAxis(angle, angularVelocity) * transform.rotation).Normalized();
            }
            pendingAcceleration = Vector3.zero;
            pendingAngularAcceleration = Vector3.zero;
        }
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
    }

    // Axis-aligned in world space: the stand-in ignores a box's rotation.
    public sealed class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
    }

    public sealed class WheelCollider : Collider
    {
    }

    public struct RaycastHit
    {
        public Collider collider;
        public Vector3 point;
        public Vector3 normal;
        public float distance;
    }

    public static class LayerMask
    {
        private static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "TerrainCollision", "Trees", "Terrain", "Glass" };

        public static int NameToLayer(string layerName)
        {
            return string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(Names, layerName);
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string layerName in layerNames)
            {
                int layer = NameToLayer(layerName);
                mask |= layer < 0 ? 0 : 1 << layer;
            }
            return mask;
        }
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);

        public static void Simulate(float step)
        {
            foreach (Rigidbody body in GameObject.Scene.Where(item => item.activeInHierarchy).SelectMany(item => item.Components.OfType<Rigidbody>()).ToList())
            {
                body.Integrate(step);
            }
        }

        // Sweeps the sphere along the ray against each box grown by the radius; the hit
        // point is the box's point closest to the sphere's centre at contact. Boxes that
        // already hold the start are passed over, as Unity does.
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // Growing the box by the radius on each axis reaches further than a real sphere at
            // edges and corners, so hits there can come earlier than Unity's sphere cast would
            // report.
            Vector3 ray = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (BoxCollider box in GameObject.Scene.Where(item => item.activeInHierarchy && (layerMask & (1 << item.layer)) != 0).SelectMany(item => item.Components.OfType<BoxCollider>()))
            {
                if (!box.enabled || (box.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore))
                {
                    continue;
                }
                Vector3 half = Vector3.Scale(box.size, box.transform.lossyScale) / 2f;
                Vector3 middle = box.transform.TransformPoint(box.center);
                Vector3 min = middle - half;
                Vector3 max = middle + half;
                float enter = 0f;
                float exit = maxDistance;
                bool inside = true;
                for (int axis = 0; axis < 3 && enter <= exit; axis++)
                {
                    float start = Axis(origin, axis);
                    float low = Axis(min, axis) - radius;
                    float high = Axis(max, axis) + radius;
                    inside &= start > low && start < high;
                    float speed = Axis(ray, axis);
                    if (Math.Abs(speed) < 1e-8f)
                    {
                        enter = start < low || start > high ? float.MaxValue : enter;
                        continue;
                    }
                    float first = (low - start) / speed;
                    float second = (high - start) / speed;
                    enter = Math.Max(enter, Math.Min(first, second));
                    exit = Math.Min(exit, Math.Max(first, second));
                }
                if (inside || enter > exit || enter > maxDistance)
                {
                    continue;
                }
                Vector3 centre = origin + ray * enter;
                var closest = new Vector3(Mathf.Clamp(centre.x, min.x, max.x), Mathf.Clamp(centre.y, min.y, max.y), Mathf.Clamp(centre.z, min.z, max.z));
                hits.Add(new RaycastHit { collider = box, point = closest, normal = (centre - closest).normalized, distance = enter });
            }
            int count = Math.Min(hits.Count, results.Length);
            // Hits are sorted nearest first; Unity does not guarantee any order for
            // SphereCastNonAlloc results.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            hits.CopyTo(0, results, 0, count);
            return count;
        }

        private static float Axis(Vector3 value, int axis)
        {
            return axis == 0 ? value.x : axis == 1 ? value.y : value.z;
        }
    }
}
