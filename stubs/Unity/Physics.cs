// Stand-in for UnityEngine's physics (the Unity engine can't be had here): box and capsule colliders,
// rigidbodies that fall and slide against the scene's colliders (swept when their collision detection
// is continuous), the scene queries the plug-in makes, and the collision messages sent to a moving body.
// Bodies do not spin: rotation is never simulated.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic }
    public enum RigidbodyInterpolation { None }
    /// <summary>UseGlobal is taken as the global default: queries hit triggers.</summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => gameObject.GetComponentInParent<Rigidbody>();
        /// <summary>The world-space box around the shape.</summary>
        public Bounds bounds => shape.Aabb();
        /// <summary>The world shape with this collider's transform placed at position and rotation.</summary>
        internal abstract Shape ShapeAt(Vector3 position, Quaternion rotation);
        internal Shape shape => ShapeAt(transform.position, transform.rotation);
        private protected Vector3 WorldCenter(Vector3 position, Quaternion rotation, Vector3 center) => position + rotation * Vector3.Scale(transform.lossyScale, center);
        private protected Vector3 AbsScale { get { Vector3 s = transform.lossyScale; return new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)); } }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        internal override Shape ShapeAt(Vector3 position, Quaternion rotation) =>
            Shape.Box(WorldCenter(position, rotation, center), rotation, Vector3.Scale(Shape.Abs(size), AbsScale) * 0.5f);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        /// <summary>The axis of the capsule: 0 = x, 1 = y, 2 = z.</summary>
        public int direction = 1;
        /// <summary>Radius scaled by the larger of the other two axes' scales, height by its axis' scale and never under the diameter.</summary>
        internal override Shape ShapeAt(Vector3 position, Quaternion rotation)
        {
            Vector3 s = AbsScale;
            float along = direction == 0 ? s.x : direction == 2 ? s.z : s.y;
            float across = direction == 0 ? Math.Max(s.y, s.z) : direction == 2 ? Math.Max(s.x, s.y) : Math.Max(s.x, s.z);
            float r = radius * across, half = Math.Max(height * along * 0.5f, r) - r;
            Vector3 axis = rotation * (direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up) * half;
            Vector3 c = WorldCenter(position, rotation, center);
            return Shape.Capsule(c - axis, c + axis, r);
        }
    }

    public class Rigidbody : Component
    {
        internal Vector3 velocity;
        internal float stillFor;
        /// <summary>The colliders this body touched in its last step, to tell Enter from Stay.</summary>
        internal HashSet<Collider> touching = new HashSet<Collider>();
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 linearVelocity { get => velocity; set { velocity = value; if (value.magnitude >= Physics.SleepSpeed) stillFor = 0f; } }
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public float maxLinearVelocity { get; set; } = 1e16f;
        /// <summary>Asleep once it has been nearly still for half a second.</summary>
        public bool IsSleeping() => stillFor >= 0.5f;
        public Vector3 GetPointVelocity(Vector3 worldPoint) => velocity;
        internal override Component CopyForInstantiate()
        {
            Rigidbody copy = (Rigidbody)base.CopyForInstantiate();
            copy.touching = new HashSet<Collider>(); copy.stillFor = 0f;
            return copy;
        }
    }

    public struct RaycastHit
    {
        public float distance;
        public Vector3 point, normal;
        public Collider collider;
        public Rigidbody rigidbody => collider ? collider.attachedRigidbody : null;
    }

    public struct ContactPoint
    {
        /// <summary>A point on the other collider's surface.</summary>
        public Vector3 point;
        /// <summary>Points from the other collider toward the body.</summary>
        public Vector3 normal;
        /// <summary>The gap between the shapes, negative when they overlap.</summary>
        public float separation;
        public Collider otherCollider;
    }

    public class Collision
    {
        public Collider collider;
        public ContactPoint[] contacts;
        /// <summary>The other body's velocity minus this body's velocity before the contact stopped it.</summary>
        public Vector3 relativeVelocity;
    }

    /// <summary>A collider's world shape: a box (a = center, rotation, half sizes) or a capsule (segment a-b, radius r).</summary>
    internal struct Shape
    {
        internal bool box;
        internal Vector3 a, b, half;
        internal Quaternion rot;
        internal float r;
        internal static Shape Box(Vector3 center, Quaternion rotation, Vector3 half) => new Shape { box = true, a = center, b = center, rot = rotation, half = half };
        internal static Shape Capsule(Vector3 a, Vector3 b, float r) => new Shape { a = a, b = b, r = r, rot = Quaternion.identity };
        internal Shape Moved(Vector3 d) { Shape s = this; s.a += d; s.b += d; return s; }
        internal Vector3 Axis(int i) => rot * (i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward);
        /// <summary>Half the shape's width along a unit direction.</summary>
        internal float Extent(Vector3 u) => box ? half.x * Math.Abs(Vector3.Dot(Axis(0), u)) + half.y * Math.Abs(Vector3.Dot(Axis(1), u)) + half.z * Math.Abs(Vector3.Dot(Axis(2), u)) : r;
        internal Bounds Aabb()
        {
            if (box) return new Bounds(a, (Abs(Axis(0)) * half.x + Abs(Axis(1)) * half.y + Abs(Axis(2)) * half.z) * 2f);
            Vector3 min = Vector3.Min(a, b) - Vector3.one * r, max = Vector3.Max(a, b) + Vector3.one * r;
            return new Bounds((min + max) * 0.5f, max - min);
        }
        internal static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
    }

    /// <summary>How two shapes lie: the gap (negative = overlap depth), the normal from the second toward the first, a point on the second's surface.</summary>
    internal struct Separation
    {
        internal float distance;
        internal Vector3 normal, point;
    }

    public static class Physics
    {
        internal const float SleepSpeed = 0.005f;
        /// <summary>Shapes closer than this touch (queries, and where a sweep stops).</summary>
        private const float Touch = 1e-4f;
        /// <summary>Shapes closer than this after a step are in contact.</summary>
        private const float ContactOffset = 0.01f;
        /// <summary>Coulomb friction of the default material, so that a sliding body comes to rest.</summary>
        private const float Friction = 0.6f;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool autoSyncTransforms { get; set; }
        /// <summary>Nothing to do: shapes and bodies are always read from the transforms themselves.</summary>
        public static void SyncTransforms() { }

        /// <summary>Nothing here ignores a layer pair or a collider pair: every pair collides.</summary>
        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => false;
        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => false;

        // ---- Queries ----

        /// <summary>Every collider the ray enters within maxDistance, unordered; colliders holding the origin are not hit.</summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            SweepAll(Shape.Capsule(origin, origin, 0f), direction, maxDistance, layerMask, queryTriggerInteraction, false);

        /// <summary>Every collider the moving capsule touches within maxDistance, unordered; one it starts in is hit at distance 0, normal against the direction.</summary>
        public static RaycastHit[] CapsuleCastAll(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            SweepAll(Shape.Capsule(point1, point2, radius), direction, maxDistance, layerMask, queryTriggerInteraction, true);

        /// <summary>Every collider that overlaps or touches the capsule.</summary>
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Shape capsule = Shape.Capsule(point0, point1, radius);
            List<Collider> found = new List<Collider>();
            foreach (Collider c in Scene(layerMask, queryTriggerInteraction)) if (Separate(capsule, c.shape).distance <= Touch) found.Add(c);
            return found.ToArray();
        }

        /// <summary>The shortest move of colliderA, placed at positionA/rotationA, that separates it from colliderB; false when they don't overlap.</summary>
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            Separation s = Separate(colliderA.ShapeAt(positionA, rotationA), colliderB.ShapeAt(positionB, rotationB));
            bool overlap = s.distance < 0f;
            direction = overlap ? s.normal : Vector3.zero; distance = overlap ? -s.distance : 0f;
            return overlap;
        }

        private static RaycastHit[] SweepAll(Shape shape, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q, bool hitWhenInside)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir == Vector3.zero) return hits.ToArray();
            foreach (Collider c in Scene(layerMask, q))
            {
                Shape other = c.shape;
                if (Separate(shape, other).distance <= 0f) { if (hitWhenInside) hits.Add(new RaycastHit { collider = c, normal = -dir }); continue; }
                if (Cast(shape, dir, maxDistance, other, out float d, out Separation s)) hits.Add(new RaycastHit { collider = c, distance = d, point = s.point, normal = s.normal });
            }
            return hits.ToArray();
        }

        /// <summary>The enabled colliders of scene objects on the mask's layers, triggers left out when asked.</summary>
        private static List<Collider> Scene(int layerMask, QueryTriggerInteraction q)
        {
            List<Collider> found = new List<Collider>();
            foreach (GameObject go in Engine.objects)
            {
                if (!go || go.IsPrefab || (layerMask & (1 << go.layer)) == 0) continue;
                foreach (Component c in go.components)
                    if (c is Collider col && col && col.enabled && !(col.isTrigger && q == QueryTriggerInteraction.Ignore)) found.Add(col);
            }
            return found;
        }

        // ---- Simulation ----

        /// <summary>One fixed step for every dynamic body of the scene, then its collision messages.</summary>
        internal static void Simulate(float dt)
        {
            List<Collider> solids = Scene(~0, QueryTriggerInteraction.Ignore);
            List<Rigidbody> bodies = new List<Rigidbody>();
            foreach (GameObject go in Engine.objects)
                if (go && !go.IsPrefab) foreach (Component c in go.components) if (c is Rigidbody rb && rb) bodies.Add(rb);
            foreach (Rigidbody rb in bodies)
            {
                if (!rb) continue;
                if (rb.isKinematic) rb.touching.Clear(); else Step(rb, dt, solids);
            }
        }

        private static void Step(Rigidbody rb, float dt, List<Collider> solids)
        {
            Vector3 v = rb.velocity;
            if (rb.useGravity) v += gravity * dt;
            if (v.magnitude > rb.maxLinearVelocity) v = v.normalized * rb.maxLinearVelocity;
            // The body's own solid colliders, and everything else it can hit (other bodies' colliders are obstacles too).
            List<Collider> own = new List<Collider>(), others = new List<Collider>();
            if (rb.detectCollisions)
            {
                foreach (Collider c in rb.GetComponentsInChildren<Collider>()) if (c.enabled && !c.isTrigger && c.attachedRigidbody == rb) own.Add(c);
                foreach (Collider c in solids)
                    if (c && c.enabled && !c.transform.IsChildOf(rb.transform) && !(c.attachedRigidbody is Rigidbody ob && !ob.detectCollisions)) others.Add(c);
            }
            Shape[] shapes = new Shape[others.Count]; Bounds[] boxes = new Bounds[others.Count];
            for (int j = 0; j < others.Count; j++) { shapes[j] = others[j].shape; boxes[j] = shapes[j].Aabb(); }

            Vector3 move = v * dt;
            if (rb.collisionDetectionMode == CollisionDetectionMode.Discrete || own.Count == 0) rb.transform.position += move;
            else
            {
                // Swept: stop at the first touch, then slide the rest of the way along what was hit.
                for (int pass = 0; pass < 4 && move.sqrMagnitude > 1e-14f; pass++)
                {
                    float length = move.magnitude, first = length;
                    Vector3 dir = move / length, normal = Vector3.zero;
                    for (int i = 0; i < own.Count; i++)
                    {
                        Shape s = own[i].shape; Bounds swept = Union(s.Aabb(), s.Moved(move).Aabb());
                        for (int j = 0; j < others.Count; j++)
                            if (Near(swept, boxes[j], ContactOffset) && Cast(s, dir, first, shapes[j], out float d, out Separation hit) && d < first) { first = d; normal = hit.normal; }
                    }
                    rb.transform.position += dir * first;
                    if (normal == Vector3.zero) break;
                    move = dir * (length - first);
                    float into = Vector3.Dot(move, normal);
                    if (into < 0f) move -= normal * into;
                }
            }
            // Pushed out of whatever it went into.
            for (int pass = 0; pass < 4; pass++)
            {
                bool pushed = false;
                for (int i = 0; i < own.Count; i++)
                    for (int j = 0; j < others.Count; j++)
                    {
                        Shape s = own[i].shape;
                        if (!Near(s.Aabb(), boxes[j], 0f)) continue;
                        Separation sep = Separate(s, shapes[j]);
                        if (sep.distance < 0f) { rb.transform.position += sep.normal * -sep.distance; pushed = true; }
                    }
                if (!pushed) break;
            }
            // Contacts: what it touches now stops its motion into it (no bounce) and rubs against its sliding.
            Vector3 before = v;
            Dictionary<Collider, List<ContactPoint>> touched = new Dictionary<Collider, List<ContactPoint>>();
            for (int i = 0; i < own.Count; i++)
                for (int j = 0; j < others.Count; j++)
                {
                    Shape s = own[i].shape;
                    if (!Near(s.Aabb(), boxes[j], ContactOffset)) continue;
                    Separation sep = Separate(s, shapes[j]);
                    if (sep.distance >= ContactOffset) continue;
                    if (!touched.TryGetValue(others[j], out List<ContactPoint> list)) touched[others[j]] = list = new List<ContactPoint>();
                    list.Add(new ContactPoint { point = sep.point, normal = sep.normal, separation = sep.distance, otherCollider = others[j] });
                    Rigidbody ob = others[j].attachedRigidbody;
                    Vector3 relative = v - (ob ? ob.velocity : Vector3.zero);
                    float approach = Vector3.Dot(relative, sep.normal);
                    if (approach >= 0f) continue;
                    v -= sep.normal * approach;
                    Vector3 slip = Vector3.ProjectOnPlane(relative, sep.normal);
                    float slipSpeed = slip.magnitude, rub = Friction * -approach;
                    v -= slipSpeed <= rub ? slip : slip * (rub / slipSpeed);
                }
            rb.velocity = v;
            rb.stillFor = v.magnitude < SleepSpeed ? rb.stillFor + dt : 0f;
            HashSet<Collider> previous = rb.touching;
            rb.touching = new HashSet<Collider>(touched.Keys);
            foreach (KeyValuePair<Collider, List<ContactPoint>> contact in touched)
            {
                if (!rb) return;
                Rigidbody ob = contact.Key ? contact.Key.attachedRigidbody : null;
                Collision collision = new Collision { collider = contact.Key, contacts = contact.Value.ToArray(), relativeVelocity = (ob ? ob.velocity : Vector3.zero) - before };
                Engine.SendMessage(rb.gameObject, previous.Contains(contact.Key) ? "OnCollisionStay" : "OnCollisionEnter", collision);
            }
        }

        private static bool Near(Bounds a, Bounds b, float margin) =>
            Math.Abs(a.center.x - b.center.x) <= a.extents.x + b.extents.x + margin &&
            Math.Abs(a.center.y - b.center.y) <= a.extents.y + b.extents.y + margin &&
            Math.Abs(a.center.z - b.center.z) <= a.extents.z + b.extents.z + margin;

        private static Bounds Union(Bounds a, Bounds b) { Vector3 min = Vector3.Min(a.min, b.min), max = Vector3.Max(a.max, b.max); return new Bounds((min + max) * 0.5f, max - min); }

        // ---- Geometry ----

        /// <summary>
        /// Moves a along the unit direction until it touches b (conservative advancement: the gap along the
        /// separating normal can't close faster than the approach speed along it). False if a moves away or
        /// doesn't get there within max.
        /// </summary>
        private static bool Cast(Shape a, Vector3 dir, float max, Shape b, out float distance, out Separation sep)
        {
            distance = 0f; sep = default;
            for (int i = 0; i < 64; i++)
            {
                sep = Separate(a.Moved(dir * distance), b);
                float approach = -Vector3.Dot(dir, sep.normal);
                if (approach <= 1e-6f) return false;
                if (sep.distance < Touch) return true;
                distance += sep.distance / approach;
                if (distance > max) return false;
            }
            return sep.distance < ContactOffset;
        }

        /// <summary>The gap between two shapes (negative: how deep they overlap), with the normal from b toward a.</summary>
        private static Separation Separate(Shape a, Shape b)
        {
            if (a.box && b.box) return BoxBox(a, b);
            if (!a.box && !b.box) return CapsuleCapsule(a, b);
            if (!a.box) return CapsuleBox(a, b);
            Separation s = CapsuleBox(b, a);
            return new Separation { distance = s.distance, normal = -s.normal, point = s.point + s.normal * s.distance };
        }

        private static Separation CapsuleCapsule(Shape a, Shape b)
        {
            ClosestOnSegments(a.a, a.b, b.a, b.b, out Vector3 pa, out Vector3 pb);
            Vector3 d = pa - pb; float length = d.magnitude;
            Vector3 n = d / Math.Max(length, 1e-30f);
            if (length <= 1e-5f)
            {
                // The axes cross: out along their common perpendicular, else between the centers, else up.
                Vector3 between = (a.a + a.b - b.a - b.b) * 0.5f;
                n = Vector3.Cross(a.b - a.a, b.b - b.a);
                if (n.sqrMagnitude < 1e-10f) n = between;
                n = n.sqrMagnitude < 1e-10f ? Vector3.up : n.normalized;
                if (Vector3.Dot(n, between) < 0f) n = -n;
            }
            return new Separation { distance = length - a.r - b.r, normal = n, point = pb + n * b.r };
        }

        private static Separation CapsuleBox(Shape cap, Shape box)
        {
            Quaternion inverse = Quaternion.Inverse(box.rot);
            Vector3 p = inverse * (cap.a - box.a), d = inverse * (cap.b - cap.a), half = box.half;
            Vector3 q = p + d * ClosestOnSegment(p, d, half), onBox = Clamp(q, half), off = q - onBox;
            float length = off.magnitude;
            if (length > 1e-5f) return new Separation { distance = length - cap.r, normal = box.rot * (off / length), point = box.a + box.rot * onBox };
            // The axis is inside the box: the shortest way out, along a face normal or across an edge.
            float best = float.MaxValue; Vector3 n = Vector3.up;
            for (int i = 0; i < 6; i++)
            {
                Vector3 e = i % 3 == 0 ? Vector3.right : i % 3 == 1 ? Vector3.up : Vector3.forward, u = i < 3 ? e : Vector3.Cross(d, e);
                if (u.sqrMagnitude < 1e-10f) continue;
                u = u.normalized;
                float h = Vector3.Dot(Shape.Abs(u), half), s0 = Vector3.Dot(u, p), s1 = Vector3.Dot(u, p + d);
                float outward = h - Math.Min(s0, s1), inward = Math.Max(s0, s1) + h;
                if (outward < best) { best = outward; n = u; }
                if (inward < best) { best = inward; n = -u; }
            }
            Vector3 onFace = q + n * (Vector3.Dot(Shape.Abs(n), half) - Vector3.Dot(n, q));
            return new Separation { distance = -best - cap.r, normal = box.rot * n, point = box.a + box.rot * onFace };
        }

        /// <summary>Separating axes: each box's faces and the crosses of their edges. A gap found is a lower bound of the true one.</summary>
        private static Separation BoxBox(Shape a, Shape b)
        {
            Separation best = new Separation { distance = float.MinValue };
            Vector3 between = a.a - b.a;
            for (int i = 0; i < 15; i++)
            {
                Vector3 u = i < 3 ? a.Axis(i) : i < 6 ? b.Axis(i - 3) : Vector3.Cross(a.Axis((i - 6) / 3), b.Axis((i - 6) % 3));
                if (u.sqrMagnitude < 1e-8f) continue;
                u = u.normalized;
                float s = Vector3.Dot(between, u), gap = Math.Abs(s) - a.Extent(u) - b.Extent(u);
                if (gap > best.distance + (i < 6 ? 0f : 1e-4f)) best = new Separation { distance = gap, normal = s < 0f ? -u : u };
            }
            // The corner of a that reaches furthest toward b, brought onto b's side of the axis.
            Vector3 corner = a.a;
            for (int i = 0; i < 3; i++) corner -= a.Axis(i) * ((i == 0 ? a.half.x : i == 1 ? a.half.y : a.half.z) * Math.Sign(Vector3.Dot(a.Axis(i), best.normal)));
            best.point = corner - best.normal * best.distance;
            return best;
        }

        private static Vector3 Clamp(Vector3 p, Vector3 half) =>
            new Vector3(Math.Clamp(p.x, -half.x, half.x), Math.Clamp(p.y, -half.y, half.y), Math.Clamp(p.z, -half.z, half.z));

        /// <summary>Where on the segment p + t d (t in 0..1) the distance to the centered box is least: a golden-section search, as that distance is convex in t.</summary>
        private static float ClosestOnSegment(Vector3 p, Vector3 d, Vector3 half)
        {
            if (d.sqrMagnitude < 1e-12f) return 0f;
            float Gap(float t) { Vector3 q = p + d * t; return (q - Clamp(q, half)).sqrMagnitude; }
            const float g = 0.618034f;
            float lo = 0f, hi = 1f, x1 = 1f - g, x2 = g, f1 = Gap(x1), f2 = Gap(x2);
            for (int i = 0; i < 36; i++)
                if (f1 <= f2) { hi = x2; x2 = x1; f2 = f1; x1 = hi - g * (hi - lo); f1 = Gap(x1); }
                else { lo = x1; x1 = x2; f1 = f2; x2 = lo + g * (hi - lo); f2 = Gap(x2); }
            return (lo + hi) * 0.5f;
        }

        /// <summary>The closest points of segments p1-q1 and p2-q2.</summary>
        private static void ClosestOnSegments(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r), s = 0f, t = 0f;
            if (a <= 1e-12f) t = e <= 1e-12f ? 0f : Math.Clamp(f / e, 0f, 1f);
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e <= 1e-12f) s = Math.Clamp(-c / a, 0f, 1f);
                else
                {
                    float b = Vector3.Dot(d1, d2), denominator = a * e - b * b;
                    s = denominator > 1e-12f ? Math.Clamp((b * f - c * e) / denominator, 0f, 1f) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f) { t = 0f; s = Math.Clamp(-c / a, 0f, 1f); }
                    else if (t > 1f) { t = 1f; s = Math.Clamp((b - c) / a, 0f, 1f); }
                }
            }
            c1 = p1 + d1 * s; c2 = p2 + d2 * t;
        }
    }
}
