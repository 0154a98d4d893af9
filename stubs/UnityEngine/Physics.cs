// Stand-in for Unity's physics as plain geometry over the scene's enabled colliders: rays and
// spheres against boxes, spheres, capsules and the ground's height field, filtered by layer mask
// and trigger rule. Each fixed step rigidbodies move by their velocity (and gravity), and a body's
// collider entering a trigger calls OnTriggerEnter on the trigger's behaviours; there is no
// collision response.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider { get; internal set; }
        public Transform transform => collider ? collider.transform : null;
    }

    // The ground: its surface is the height the function gives at (x, z).
    public class TerrainCollider : Collider
    {
        public Func<float, float, float> heightAt = (x, z) => 0f;
    }

    public class Rigidbody : Component
    {
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 linearVelocity { get; set; }
        /// <summary>
        /// Stored only: Simulate never applies it, so bodies never turn. Unity rotates a
        /// non-kinematic body by its angular velocity.
        /// </summary>
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;

        internal override void OnCloned(Object original)
        {
            var o = (Rigidbody)original;
            isKinematic = o.isKinematic; useGravity = o.useGravity;
        }
    }

    public class TrailRenderer : Renderer
    {
        /// <summary>
        /// Empty body; Unity's Clear removes the points the trail has laid down.
        /// </summary>
        public void Clear() { }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        private static readonly HashSet<(Collider, Collider)> s_touching = new HashSet<(Collider, Collider)>();

        // One fixed step: moves the bodies, then reports new trigger contacts.
        public static void Simulate(float step)
        {
            foreach (var body in Object.FindObjectsOfType<Rigidbody>())
            {
                if (body.isKinematic) continue;
                if (body.useGravity) body.linearVelocity += gravity * step;
                body.position += body.linearVelocity * step;
            }
            var colliders = Object.FindObjectsOfType<Collider>().Where(c => c.enabled).ToList();
            var now = new HashSet<(Collider, Collider)>();
            foreach (var trigger in colliders.Where(c => c.isTrigger))
                foreach (var other in colliders.Where(c => !c.isTrigger && c.attachedRigidbody != null && c.bounds.Intersects(trigger.bounds)))
                {
                    now.Add((trigger, other));
                    if (s_touching.Contains((trigger, other))) continue;
                    // Only the trigger's behaviours get the message, and only when the other
                    // collider has a Rigidbody. Unity also sends OnTriggerEnter to the other
                    // collider's behaviours, accepts a Rigidbody on either side, and sends
                    // OnTriggerStay and OnTriggerExit, none of which happens here.
                    foreach (var mb in trigger.GetComponents<MonoBehaviour>()) mb.CallMessage("OnTriggerEnter", other);
                }
            s_touching.Clear();
            s_touching.UnionWith(now);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            Vector3 d = direction.normalized;
            float best = maxDistance;
            foreach (var c in Colliders(layerMask, queryTriggerInteraction))
            {
                float t = Hit(c, origin, d, best);
                if (t < 0f) continue;
                best = t;
                hitInfo = new RaycastHit { point = origin + d * t, distance = t, collider = c };
            }
            return hitInfo.collider != null;
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int n = 0;
            foreach (var c in Colliders(layerMask, queryTriggerInteraction))
                if (n < results.Length && Distance(c, position) <= radius) results[n++] = c;
            return n;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Colliders(layerMask, queryTriggerInteraction).Where(c => Distance(c, position) <= radius).ToArray();

        private static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction q) =>
            Object.FindObjectsOfType<Collider>().Where(c => c.enabled && (mask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));

        // The distance along the ray to the collider's surface, or -1 when it is missed within max.
        private static float Hit(Collider c, Vector3 o, Vector3 d, float max)
        {
            switch (c)
            {
                case BoxCollider b:
                {
                    // In the box's own space the ray keeps its parameter, so t is still in world metres.
                    Vector3 lo = b.transform.InverseTransformPoint(o), ld = b.transform.InverseTransformPoint(o + d) - lo;
                    Vector3 min = b.center - b.size * 0.5f, maxCorner = b.center + b.size * 0.5f;
                    // Starting t0 at 0 makes a ray whose origin is inside the box hit at distance
                    // 0, as the sphere case does through cq. Unity's raycasts do not detect a
                    // collider that the ray starts inside.
                    float t0 = 0f, t1 = max;
                    for (int i = 0; i < 3; i++)
                    {
                        if (Mathf.Abs(ld[i]) < 1e-6f) { if (lo[i] < min[i] || lo[i] > maxCorner[i]) return -1f; continue; }
                        float a = (min[i] - lo[i]) / ld[i], e = (maxCorner[i] - lo[i]) / ld[i];
                        t0 = Mathf.Max(t0, Mathf.Min(a, e));
                        t1 = Mathf.Min(t1, Mathf.Max(a, e));
                        if (t0 > t1) return -1f;
                    }
                    return t0;
                }
                case TerrainCollider g:
                {
                    if (d.y < -0.999f)
                    {
                        float t = o.y - g.heightAt(o.x, o.z);
                        return t >= 0f && t <= max ? t : -1f;
                    }
                    for (float t = 0f; t <= max; t += 0.5f)
                    {
                        Vector3 p = o + d * t;
                        if (p.y <= g.heightAt(p.x, p.z)) return t;
                    }
                    return -1f;
                }
                default:
                {
                    // Spheres, and capsules as spheres along their axis.
                    Segment(c, out Vector3 p0, out Vector3 p1, out float r);
                    float best = -1f;
                    for (int i = 0; i <= 8; i++)
                    {
                        Vector3 oc = o - Vector3.Lerp(p0, p1, i / 8f);
                        float bq = Vector3.Dot(oc, d), cq = oc.sqrMagnitude - r * r, disc = bq * bq - cq;
                        if (disc < 0f) continue;
                        float t = -bq - Mathf.Sqrt(disc);
                        if (t < 0f) t = cq <= 0f ? 0f : -1f;
                        if (t >= 0f && t <= max && (best < 0f || t < best)) best = t;
                    }
                    return best;
                }
            }
        }

        // How far a point lies from the collider (0 inside).
        private static float Distance(Collider c, Vector3 p)
        {
            switch (c)
            {
                case BoxCollider b:
                {
                    Vector3 l = b.transform.InverseTransformPoint(p), h = b.size * 0.5f;
                    Vector3 q = b.center + Vector3.Max(-h, Vector3.Min(h, l - b.center));
                    return Vector3.Distance(p, b.transform.TransformPoint(q));
                }
                case TerrainCollider g: return Mathf.Max(0f, p.y - g.heightAt(p.x, p.z));
                default:
                {
                    Segment(c, out Vector3 p0, out Vector3 p1, out float r);
                    Vector3 s = p1 - p0;
                    float f = s.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(p - p0, s) / s.sqrMagnitude) : 0f;
                    return Mathf.Max(0f, Vector3.Distance(p, p0 + s * f) - r);
                }
            }
        }

        private static void Segment(Collider c, out Vector3 p0, out Vector3 p1, out float r)
        {
            Vector3 s = c.transform.lossyScale;
            float scale = Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
            if (c is CapsuleCollider k)
            {
                Vector3 axis = Vector3.zero;
                axis[k.direction] = Mathf.Max(0f, k.height * 0.5f - k.radius);
                p0 = k.transform.TransformPoint(k.center - axis);
                p1 = k.transform.TransformPoint(k.center + axis);
                r = k.radius * scale;
            }
            else
            {
                var sp = c as SphereCollider;
                p0 = p1 = c.transform.TransformPoint(sp ? sp.center : Vector3.zero);
                r = sp ? sp.radius * scale : 0f;
            }
        }
    }
}
