// Stand-in for UnityEngine.Collider, BoxCollider, RaycastHit, QueryTriggerInteraction and
// Physics: real ray casts against every enabled collider on active objects, in world space.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct RaycastHit
    {
        Collider m_Collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
        internal RaycastHit(Collider c, Vector3 point, Vector3 normal, float distance) { m_Collider = c; this.point = point; this.normal = normal; this.distance = distance; }
    }

    public class Collider : Component
    {
        bool m_Enabled = true;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger { get; set; }
        /// <summary>World-space axis-aligned box around the collider.</summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        /// <summary>The shape test; <paramref name="ray"/> has a unit direction; origins inside the shape miss, as in Unity.</summary>
        internal virtual bool RaycastShape(Ray ray, float maxDistance, out RaycastHit hit) { hit = default; return false; }

        /// <summary>World-space box of a local box under this collider's transform.</summary>
        internal Bounds WorldBoundsOf(Vector3 center, Vector3 size)
        {
            Vector3 mn = center - size * 0.5f, mx = center + size * 0.5f;
            Bounds b = new Bounds(transform.TransformPoint(mn), Vector3.zero);
            for (int i = 1; i < 8; i++)
                b.Encapsulate(transform.TransformPoint(new Vector3((i & 1) != 0 ? mx.x : mn.x, (i & 2) != 0 ? mx.y : mn.y, (i & 4) != 0 ? mx.z : mn.z)));
            return b;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => WorldBoundsOf(center, size);

        internal override bool RaycastShape(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            // Into the box's local space: the transform is affine, so the ray parameter carries over unchanged.
            Vector3 o = transform.InverseTransformPoint(ray.origin);
            Vector3 d = transform.InverseTransformPoint(ray.origin + ray.direction) - o;
            Vector3 mn = center - size * 0.5f, mx = center + size * 0.5f;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int axis = -1; float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < mn[i] || o[i] > mx[i]) return false;
                    continue;
                }
                float t1 = (mn[i] - o[i]) / d[i], t2 = (mx[i] - o[i]) / d[i];
                float s = -1f;
                if (t1 > t2) { float t = t1; t1 = t2; t2 = t; s = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            if (axis < 0 || tmin < 0f || tmin > maxDistance) return false;
            Vector3 n = Vector3.zero; n[axis] = sign;
            Vector3 ls = transform.lossyScale;
            Vector3 worldNormal = (transform.rotation * new Vector3(n.x / NonZero(ls.x), n.y / NonZero(ls.y), n.z / NonZero(ls.z))).normalized;
            hit = new RaycastHit(this, ray.origin + ray.direction * tmin, worldNormal, tmin);
            return true;
        }
        static float NonZero(float f) => Math.Abs(f) < 1e-9f ? 1e-9f : f;
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 4;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public static bool queriesHitTriggers { get; set; } = true;

        /// <summary>Every hit along the ray, nearest first.</summary>
        static List<RaycastHit> Cast(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            if (ray.direction.sqrMagnitude < 1e-12f || maxDistance < 0f || float.IsNaN(maxDistance)) return hits;
            bool hitTriggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (GameObject go in EngineLoop.AllGameObjects())
            {
                if ((layerMask & (1 << go.layer)) == 0 || !go.activeInHierarchy) continue;
                foreach (Component c in go.m_Components)
                {
                    // A collider type that does not override RaycastShape never reports a hit
                    // here, whatever shape it would have in Unity.
                    if (!(c is Collider col) || c.m_Destroyed || !col.enabled || (col.isTrigger && !hitTriggers)) continue;
                    if (col.RaycastShape(ray, maxDistance, out RaycastHit hit)) hits.Add(hit);
                }
            }
            // Hits are sorted nearest first, so RaycastAll and RaycastNonAlloc return ordered
            // results; Unity leaves the order of those results undefined.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = Cast(ray, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(ray, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = Cast(ray, maxDistance, layerMask, queryTriggerInteraction);
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }
    }
}
