// Stand-in for Unity's physics queries: rays and swept spheres tested against the BoxColliders of active
// objects (the box's centre and size scaled, turned and placed by its transform), nearest first.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        Ignore = 1
    }

    public struct RaycastHit
    {
        private readonly Collider hitCollider;
        private readonly Vector3 hitPoint;
        private readonly Vector3 hitNormal;
        private readonly float hitDistance;

        internal RaycastHit(Collider collider, Vector3 point, Vector3 normal, float distance)
        {
            hitCollider = collider;
            hitPoint = point;
            hitNormal = normal;
            hitDistance = distance;
        }

        public Collider collider { get { return hitCollider; } }

        public Vector3 point { get { return hitPoint; } }

        public Vector3 normal { get { return hitNormal; } }

        public float distance { get { return hitDistance; } }
    }

    public class Rigidbody : Component
    {
    }

    public class Collider : Component
    {
        internal static readonly List<Collider> All = new List<Collider>();

        protected Collider()
        {
            All.Add(this);
        }

        public Rigidbody attachedRigidbody
        {
            get { return GetComponentInParent<Rigidbody>(); }
        }

        /// <summary>
        /// The base Cast reports no hit, so only BoxCollider can be struck here, unlike Unity,
        /// where sphere, capsule and mesh colliders are hit as well.
        /// </summary>
        internal virtual bool Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            return false;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }

        public Vector3 size { get; set; } = Vector3.one;

        // Slab test in the box's own space, with the box grown by the sphere's radius.
        internal override bool Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            Transform box = transform;
            Vector3 scale = box.lossyScale;
            Vector3 localOrigin = box.InverseTransformPoint(origin);
            Vector3 localDirection = box.InverseTransformPoint(origin + direction) - localOrigin;
            float[] o = { localOrigin.x, localOrigin.y, localOrigin.z };
            float[] d = { localDirection.x, localDirection.y, localDirection.z };
            float[] c = { center.x, center.y, center.z };
            float[] half = { Math.Abs(size.x) * 0.5f, Math.Abs(size.y) * 0.5f, Math.Abs(size.z) * 0.5f };
            float[] grow = { radius / Math.Max(1e-6f, Math.Abs(scale.x)), radius / Math.Max(1e-6f, Math.Abs(scale.y)), radius / Math.Max(1e-6f, Math.Abs(scale.z)) };
            float enter = float.NegativeInfinity;
            float exit = float.PositiveInfinity;
            int enterAxis = -1;
            float enterSign = 0f;
            for (int axis = 0; axis < 3; axis++)
            {
                // The sphere's reach is added to each slab on its own, so near edges and corners
                // the grown box is square where a real swept sphere's reach is rounded, and this
                // stub can report hits there that Unity would not.
                float min = c[axis] - half[axis] - grow[axis];
                float max = c[axis] + half[axis] + grow[axis];
                if (Math.Abs(d[axis]) < 1e-9f)
                {
                    if (o[axis] < min || o[axis] > max)
                    {
                        return false;
                    }
                    continue;
                }
                float t1 = (min - o[axis]) / d[axis];
                float t2 = (max - o[axis]) / d[axis];
                float sign = -1f;
                if (t1 > t2)
                {
                    float swap = t1;
                    t1 = t2;
                    t2 = swap;
                    sign = 1f;
                }
                if (t1 > enter)
                {
                    enter = t1;
                    enterAxis = axis;
                    enterSign = sign;
                }
                exit = Math.Min(exit, t2);
            }
            if (enterAxis < 0 || enter > exit || enter < 0f || enter > maxDistance)
            {
                return false;
            }
            Vector3 localNormal = new Vector3(enterAxis == 0 ? enterSign : 0f, enterAxis == 1 ? enterSign : 0f, enterAxis == 2 ? enterSign : 0f);
            Vector3 localCentre = localOrigin + localDirection * enter;
            Vector3 localContact = new Vector3(
                Mathf.Clamp(localCentre.x, c[0] - half[0], c[0] + half[0]),
                Mathf.Clamp(localCentre.y, c[1] - half[1], c[1] + half[1]),
                Mathf.Clamp(localCentre.z, c[2] - half[2], c[2] + half[2]));
            Vector3 worldNormal = (box.rotation * Vector3.Scale(localNormal, new Vector3(Math.Sign(scale.x), Math.Sign(scale.y), Math.Sign(scale.z)))).normalized;
            hit = new RaycastHit(this, box.TransformPoint(localContact), worldNormal, enter);
            return true;
        }
    }

    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        /// <summary>
        /// Both casts ignore layerMask and queryTriggerInteraction and test every active collider,
        /// unlike Unity, which filters by layer and can skip triggers; results also come nearest
        /// first, where Unity leaves their order undefined.
        /// </summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Cast(origin, direction, 0f, results, maxDistance);
        }

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Cast(origin, direction, radius, results, maxDistance);
        }

        private static int Cast(Vector3 origin, Vector3 direction, float radius, RaycastHit[] results, float maxDistance)
        {
            Collider.All.RemoveAll(c => c.destroyed);
            Vector3 unit = direction.normalized;
            List<RaycastHit> hits = new List<RaycastHit>();
            for (int i = 0; i < Collider.All.Count; i++)
            {
                Collider collider = Collider.All[i];
                RaycastHit hit;
                if (collider.gameObject.activeInHierarchy && collider.Cast(origin, unit, radius, maxDistance, out hit))
                {
                    hits.Add(hit);
                }
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            int count = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < count; i++)
            {
                results[i] = hits[i];
            }
            return count;
        }
    }
}
