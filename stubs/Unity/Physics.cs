// A plain stand-in for Unity's physics, written for this game: colliders and the queries the
// game's rules rest on. Every collider is taken as the box around its shape, placed by its
// transform, and kept in a uniform grid of world bounds that is brought up to date before a query.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        bool enabledValue = true;
        public bool enabled
        {
            get => enabledValue;
            set { if (enabledValue == value) return; enabledValue = value; Physics.Changed(this); }
        }
        public bool isTrigger { get; set; }

        // The collider as the grid last placed it: a box in world space (center, unit axes and
        // half sizes along them), its world bounds and the grid cells it was put in.
        internal Vector3 boxCenter, axisX, axisY, axisZ, extents;
        internal Vector3 boundsMin, boundsMax;
        internal int cellX0, cellY0, cellZ0, cellX1, cellY1, cellZ1, mark;
        internal bool gridded, large, pending;

        /// <summary>The box around the shape, in the object's own space.</summary>
        internal virtual void LocalBox(out Vector3 center, out Vector3 size) { center = Vector3.zero; size = Vector3.zero; }
        internal override void Attached() => Physics.Changed(this);
        internal override void Detached() => Physics.Changed(this);
        internal override void TransformChanged() => Physics.Changed(this);
    }

    public sealed class BoxCollider : Collider
    {
        Vector3 centerValue, sizeValue = Vector3.one;
        public Vector3 center { get => centerValue; set { centerValue = value; Physics.Changed(this); } }
        public Vector3 size { get => sizeValue; set { sizeValue = value; Physics.Changed(this); } }
        internal override void LocalBox(out Vector3 center, out Vector3 size) { center = centerValue; size = sizeValue; }
    }

    public sealed class SphereCollider : Collider
    {
        Vector3 centerValue;
        float radiusValue = .5f;
        public Vector3 center { get => centerValue; set { centerValue = value; Physics.Changed(this); } }
        public float radius { get => radiusValue; set { radiusValue = value; Physics.Changed(this); } }
        internal override void LocalBox(out Vector3 center, out Vector3 size) { center = centerValue; size = Vector3.one * (2 * radiusValue); }
    }

    /// <summary>A capsule along its local Y axis, as Unity's default direction.</summary>
    public sealed class CapsuleCollider : Collider
    {
        Vector3 centerValue;
        float radiusValue = .5f, heightValue = 2;
        public Vector3 center { get => centerValue; set { centerValue = value; Physics.Changed(this); } }
        public float radius { get => radiusValue; set { radiusValue = value; Physics.Changed(this); } }
        public float height { get => heightValue; set { heightValue = value; Physics.Changed(this); } }
        internal override void LocalBox(out Vector3 center, out Vector3 size)
        {
            center = centerValue;
            size = new Vector3(2 * radiusValue, Mathf.Max(heightValue, 2 * radiusValue), 2 * radiusValue);
        }
    }

    /// <summary>
    /// Move carries the capsule, raised by the step offset, along the level part of the motion
    /// until a solid collider (not of its own hierarchy, not a trigger) is in the way and slides
    /// along it; then it takes the rise or fall and stands on the first collider beneath its foot,
    /// so a ledge no higher than the step offset is stepped onto.
    /// </summary>
    public sealed class CharacterController : Collider
    {
        Vector3 centerValue;
        float radiusValue = .5f, heightValue = 2;
        public float height { get => heightValue; set { heightValue = value; Physics.Changed(this); } }
        public float radius { get => radiusValue; set { radiusValue = value; Physics.Changed(this); } }
        public Vector3 center { get => centerValue; set { centerValue = value; Physics.Changed(this); } }
        public float stepOffset { get; set; } = .3f;
        public bool isGrounded { get; private set; }
        public Vector3 velocity { get; private set; }
        public void Move(Vector3 motion)
        {
            if (!enabled || destroyed || !gameObject.activeInHierarchy) return;
            Vector3 start = transform.position;
            transform.position += Physics.Slide(this, new Vector3(motion.x, 0, motion.z)) + Vector3.up * motion.y;
            isGrounded = Physics.StandOn(this, motion);
            velocity = Time.deltaTime > 0 ? (transform.position - start) / Time.deltaTime : Vector3.zero;
        }
        internal override void LocalBox(out Vector3 center, out Vector3 size)
        {
            center = centerValue;
            size = new Vector3(2 * radiusValue, Mathf.Max(heightValue, 2 * radiusValue), 2 * radiusValue);
        }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Transform transform => collider == null ? null : collider.transform;
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
    }

    /// <summary>
    /// Only layer 0 exists, so a layer mask either lets everything through (bit 0 set) or nothing.
    /// Results of the non-alloc queries are not sorted. As in Unity, a ray does not hit a box it
    /// starts in, a sphere cast reports one it starts in at distance 0 (normal against the
    /// direction, point zero) and a capsule cast leaves it out.
    /// </summary>
    public static class Physics
    {
        const float CellSize = 2;
        // A collider over more cells than this sits in one list that every query tries; a query
        // over more cells than this tries every collider.
        const int LargeCells = 512, QueryCells = 512;
        static readonly Dictionary<long, List<Collider>> grid = new Dictionary<long, List<Collider>>();
        static readonly List<Collider> large = new List<Collider>(), pending = new List<Collider>(), candidates = new List<Collider>();
        static int mark;

        static Physics() => EngineLoop.Resetting += () => { grid.Clear(); large.Clear(); pending.Clear(); candidates.Clear(); };

        /// <summary>Brings every moved, switched or destroyed collider up to date in the grid.</summary>
        public static void SyncTransforms() => Flush();

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            SweepAll(origin, 0, direction, results, maxDistance, layerMask, queryTriggerInteraction);

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            SweepAll(origin, Mathf.Max(0, radius), direction, results, maxDistance, layerMask, queryTriggerInteraction);

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            if (results == null || results.Length == 0) return 0;
            radius = Mathf.Max(0, radius);
            Vector3 grow = Vector3.one * radius;
            Gather(Vector3.Min(point0, point1) - grow, Vector3.Max(point0, point1) + grow, layerMask, queryTriggerInteraction);
            int count = 0;
            foreach (var c in candidates)
            {
                if (count == results.Length) break;
                if (Touches(c, point0, point1, radius)) results[count++] = c;
            }
            return count;
        }

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            radius = Mathf.Max(0, radius);
            Vector3 grow = Vector3.one * radius;
            Gather(Vector3.Min(start, end) - grow, Vector3.Max(start, end) + grow, layerMask, queryTriggerInteraction);
            foreach (var c in candidates) if (Touches(c, start, end, radius)) return true;
            return false;
        }

        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            float length = direction.magnitude;
            if (!(length > 1E-12f) || !(maxDistance >= 0)) return false;
            direction /= length;
            radius = Mathf.Max(0, radius);
            float reach = Mathf.Min(maxDistance, 1E6f);
            Vector3 grow = Vector3.one * radius, move = direction * reach;
            Vector3 min = Vector3.Min(Vector3.Min(point1, point2), Vector3.Min(point1 + move, point2 + move)) - grow;
            Vector3 max = Vector3.Max(Vector3.Max(point1, point2), Vector3.Max(point1 + move, point2 + move)) + grow;
            Gather(min, max, layerMask, queryTriggerInteraction);
            float best = float.PositiveInfinity;
            foreach (var c in candidates)
                if (CapsuleHit(c, point1, point2, radius, direction, reach, out var hit) && hit.distance < best) { best = hit.distance; hitInfo = hit; }
            return best < float.PositiveInfinity;
        }

        // ---- The grid ----

        internal static void Changed(Collider collider)
        {
            if (collider.pending) return;
            collider.pending = true;
            pending.Add(collider);
        }

        static void Flush()
        {
            for (int i = 0; i < pending.Count; i++)
            {
                var c = pending[i];
                c.pending = false;
                Remove(c);
                if (!c.destroyed && c.gameObject != null && c.enabled && c.gameObject.activeInHierarchy) Insert(c);
            }
            pending.Clear();
        }

        static void Insert(Collider c)
        {
            c.LocalBox(out var center, out var size);
            var m = c.transform.localToWorldMatrix;
            Vector3 x = m.GetColumn3(0), y = m.GetColumn3(1), z = m.GetColumn3(2);
            c.boxCenter = m.MultiplyPoint3x4(center);
            c.extents = new Vector3(x.magnitude * Mathf.Abs(size.x) / 2, y.magnitude * Mathf.Abs(size.y) / 2, z.magnitude * Mathf.Abs(size.z) / 2);
            // The axes are made square to each other, so a point's box coordinates are plain dot products.
            c.axisX = Unit(x, Vector3.right);
            c.axisY = Unit(y - c.axisX * Vector3.Dot(y, c.axisX), Across(c.axisX));
            c.axisZ = Vector3.Cross(c.axisX, c.axisY);
            Vector3 half = new Vector3(
                Mathf.Abs(c.axisX.x) * c.extents.x + Mathf.Abs(c.axisY.x) * c.extents.y + Mathf.Abs(c.axisZ.x) * c.extents.z,
                Mathf.Abs(c.axisX.y) * c.extents.x + Mathf.Abs(c.axisY.y) * c.extents.y + Mathf.Abs(c.axisZ.y) * c.extents.z,
                Mathf.Abs(c.axisX.z) * c.extents.x + Mathf.Abs(c.axisY.z) * c.extents.y + Mathf.Abs(c.axisZ.z) * c.extents.z);
            c.boundsMin = c.boxCenter - half;
            c.boundsMax = c.boxCenter + half;
            // A box with a NaN or infinite corner can be hit by nothing, so it stays out.
            if (!Finite(c.boundsMin) || !Finite(c.boundsMax)) return;
            c.cellX0 = Cell(c.boundsMin.x); c.cellY0 = Cell(c.boundsMin.y); c.cellZ0 = Cell(c.boundsMin.z);
            c.cellX1 = Cell(c.boundsMax.x); c.cellY1 = Cell(c.boundsMax.y); c.cellZ1 = Cell(c.boundsMax.z);
            c.gridded = true;
            c.large = (long)(c.cellX1 - c.cellX0 + 1) * (c.cellY1 - c.cellY0 + 1) * (c.cellZ1 - c.cellZ0 + 1) > LargeCells;
            if (c.large) { large.Add(c); return; }
            for (int i = c.cellX0; i <= c.cellX1; i++)
                for (int j = c.cellY0; j <= c.cellY1; j++)
                    for (int k = c.cellZ0; k <= c.cellZ1; k++)
                    {
                        long key = Key(i, j, k);
                        if (!grid.TryGetValue(key, out var list)) grid[key] = list = new List<Collider>();
                        list.Add(c);
                    }
        }

        static void Remove(Collider c)
        {
            if (!c.gridded) return;
            c.gridded = false;
            if (c.large) { large.Remove(c); c.large = false; return; }
            for (int i = c.cellX0; i <= c.cellX1; i++)
                for (int j = c.cellY0; j <= c.cellY1; j++)
                    for (int k = c.cellZ0; k <= c.cellZ1; k++)
                        if (grid.TryGetValue(Key(i, j, k), out var list)) list.Remove(c);
        }

        /// <summary>Fills candidates with the colliders that may meet the given world bounds.</summary>
        static void Gather(Vector3 min, Vector3 max, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Flush();
            candidates.Clear();
            if ((layerMask & 1) == 0 || !(min.x <= max.x && min.y <= max.y && min.z <= max.z)) return;
            mark++;
            bool triggers = queryTriggerInteraction != QueryTriggerInteraction.Ignore;
            int x0 = Cell(min.x), y0 = Cell(min.y), z0 = Cell(min.z), x1 = Cell(max.x), y1 = Cell(max.y), z1 = Cell(max.z);
            if ((long)(x1 - x0 + 1) * (y1 - y0 + 1) * (z1 - z0 + 1) > QueryCells)
                foreach (var list in grid.Values) Take(list, min, max, triggers);
            else
                for (int i = x0; i <= x1; i++)
                    for (int j = y0; j <= y1; j++)
                        for (int k = z0; k <= z1; k++)
                            if (grid.TryGetValue(Key(i, j, k), out var list)) Take(list, min, max, triggers);
            Take(large, min, max, triggers);
        }

        static void Take(List<Collider> list, Vector3 min, Vector3 max, bool triggers)
        {
            for (int i = 0; i < list.Count; i++)
            {
                var c = list[i];
                if (c.mark == mark) continue;
                c.mark = mark;
                if (c.isTrigger && !triggers) continue;
                if (c.boundsMax.x < min.x || c.boundsMin.x > max.x || c.boundsMax.y < min.y || c.boundsMin.y > max.y ||
                    c.boundsMax.z < min.z || c.boundsMin.z > max.z) continue;
                candidates.Add(c);
            }
        }

        static int Cell(float f) => (int)Math.Floor(Mathf.Clamp(f, -1E6f, 1E6f) / CellSize);
        static long Key(int x, int y, int z) => ((long)(x & 0x1FFFFF) << 42) | ((long)(y & 0x1FFFFF) << 21) | (long)(z & 0x1FFFFF);
        static bool Finite(Vector3 v) => float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z);
        static Vector3 Unit(Vector3 v, Vector3 fallback)
        {
            float m = v.magnitude;
            return m > 1E-8f ? v / m : fallback;
        }
        /// <summary>A unit vector square to the given unit axis.</summary>
        static Vector3 Across(Vector3 axis)
        {
            Vector3 v = Vector3.Cross(Vector3.forward, axis);
            if (v.sqrMagnitude < 1E-8f) v = Vector3.Cross(axis, Vector3.right);
            return v.normalized;
        }

        // ---- Geometry, in a box's own frame (origin at its center, axes along its sides) ----

        static Vector3 ToBox(Collider c, Vector3 point)
        {
            Vector3 d = point - c.boxCenter;
            return new Vector3(Vector3.Dot(d, c.axisX), Vector3.Dot(d, c.axisY), Vector3.Dot(d, c.axisZ));
        }
        static Vector3 ToBoxDirection(Collider c, Vector3 v) => new Vector3(Vector3.Dot(v, c.axisX), Vector3.Dot(v, c.axisY), Vector3.Dot(v, c.axisZ));
        static Vector3 FromBox(Collider c, Vector3 p) => c.boxCenter + c.axisX * p.x + c.axisY * p.y + c.axisZ * p.z;
        static Vector3 Axis(Collider c, int axis) => axis == 0 ? c.axisX : axis == 1 ? c.axisY : c.axisZ;

        /// <summary>
        /// Clips the line p + d t to the box of half sizes e grown by grow on every side: the times
        /// it enters and leaves, and the axis of the side it enters through (-1 if none).
        /// </summary>
        static bool Clip(Vector3 p, Vector3 d, Vector3 e, float grow, out float enter, out float exit, out int axis)
        {
            enter = float.NegativeInfinity; exit = float.PositiveInfinity; axis = -1;
            for (int i = 0; i < 3; i++)
            {
                float half = e[i] + grow, from = p[i], step = d[i];
                if (Mathf.Abs(step) < 1E-12f)
                {
                    if (from < -half || from > half) return false;
                    continue;
                }
                float a = (-half - from) / step, b = (half - from) / step;
                if (a > b) { float swap = a; a = b; b = swap; }
                if (a > enter) { enter = a; axis = i; }
                if (b < exit) exit = b;
                if (enter > exit) return false;
            }
            return true;
        }

        /// <summary>Squared distance from a point to the box of half sizes e.</summary>
        static float PointDistance(Vector3 p, Vector3 e)
        {
            float x = Mathf.Max(Mathf.Abs(p.x) - e.x, 0), y = Mathf.Max(Mathf.Abs(p.y) - e.y, 0), z = Mathf.Max(Mathf.Abs(p.z) - e.z, 0);
            return x * x + y * y + z * z;
        }

        /// <summary>
        /// Squared distance from the segment p + d s (s from 0 to 1) to the box, and the s of the
        /// segment's nearest point. The distance is convex along the segment, so a ternary search
        /// finds its least value.
        /// </summary>
        static float SegmentDistance(Vector3 p, Vector3 d, Vector3 e, out float s)
        {
            float low = 0, high = 1;
            for (int i = 0; i < 32; i++)
            {
                float a = low + (high - low) / 3, b = high - (high - low) / 3;
                if (PointDistance(p + d * a, e) <= PointDistance(p + d * b, e)) high = b; else low = a;
            }
            s = (low + high) / 2;
            return PointDistance(p + d * s, e);
        }

        /// <summary>Whether the capsule from a to b of this radius meets the collider's box.</summary>
        static bool Touches(Collider c, Vector3 a, Vector3 b, float radius)
        {
            Vector3 p = ToBox(c, a), d = ToBox(c, b) - p;
            // Quick answers first: the segment misses the box grown by the radius, or it passes
            // through the box itself.
            if (!Clip(p, d, c.extents, radius, out float enter, out float exit, out _) || enter > 1 || exit < 0) return false;
            if (Clip(p, d, c.extents, 0, out enter, out exit, out _) && enter <= 1 && exit >= 0) return true;
            return SegmentDistance(p, d, c.extents, out _) <= radius * radius;
        }

        /// <summary>
        /// A ray (radius 0) or a sphere moved along the unit direction, against the box grown by
        /// the radius: 0 for a miss, 1 for a hit, 2 when it starts inside.
        /// </summary>
        static int Sweep(Collider c, Vector3 origin, Vector3 direction, float radius, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Vector3 p = ToBox(c, origin), d = ToBoxDirection(c, direction);
            if (!Clip(p, d, c.extents, radius, out float enter, out float exit, out int axis) || exit < 0 || enter > maxDistance) return 0;
            if (enter < 0 || axis < 0) return 2;
            Vector3 normal = d[axis] > 0 ? -Axis(c, axis) : Axis(c, axis);
            hit = new RaycastHit { collider = c, normal = normal, distance = enter, point = origin + direction * enter - normal * radius };
            return 1;
        }

        static int SweepAll(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            if (results == null || results.Length == 0) return 0;
            float length = direction.magnitude;
            if (!(length > 1E-12f) || !(maxDistance >= 0)) return 0;
            direction /= length;
            float reach = Mathf.Min(maxDistance, 1E6f);
            Vector3 grow = Vector3.one * radius, end = origin + direction * reach;
            Gather(Vector3.Min(origin, end) - grow, Vector3.Max(origin, end) + grow, layerMask, queryTriggerInteraction);
            int count = 0;
            foreach (var c in candidates)
            {
                if (count == results.Length) break;
                int found = Sweep(c, origin, direction, radius, reach, out var hit);
                if (found == 1) results[count++] = hit;
                else if (found == 2 && radius > 0) results[count++] = new RaycastHit { collider = c, normal = -direction, point = Vector3.zero, distance = 0 };
            }
            return count;
        }

        /// <summary>
        /// The capsule from a to b moved along the unit direction up to reach, against the box.
        /// The distance from the moved segment to the box is convex in the distance moved, so a
        /// ternary search finds its least value and halving finds the first touch before it.
        /// </summary>
        static bool CapsuleHit(Collider c, Vector3 a, Vector3 b, float radius, Vector3 direction, float reach, out RaycastHit hit)
        {
            hit = default;
            Vector3 p = ToBox(c, a), d = ToBox(c, b) - p, v = ToBoxDirection(c, direction), e = c.extents;
            float touch = radius * radius;
            if (Touches(c, a, b, radius)) return false;
            float low = 0, high = reach, least = -1;
            for (int i = 0; i < 60 && least < 0; i++)
            {
                float t1 = low + (high - low) / 3, t2 = high - (high - low) / 3;
                float d1 = SegmentDistance(p + v * t1, d, e, out _), d2 = SegmentDistance(p + v * t2, d, e, out _);
                if (d1 <= touch) least = t1;
                else if (d2 <= touch) least = t2;
                // The distance changes no faster than the capsule moves, and every time left is
                // within a third of the span of a probe: a miss is told as soon as that is clear.
                else if (Mathf.Sqrt(Mathf.Min(d1, d2)) - (high - low) / 3 > radius) return false;
                else if (d1 <= d2) high = t2; else low = t1;
            }
            if (least < 0) least = (low + high) / 2;
            if (SegmentDistance(p + v * least, d, e, out _) > touch) return false;
            low = 0; high = least;
            for (int i = 0; i < 40; i++)
            {
                float middle = (low + high) / 2;
                if (SegmentDistance(p + v * middle, d, e, out _) <= touch) high = middle; else low = middle;
            }
            SegmentDistance(p + v * high, d, e, out float s);
            Vector3 nearest = p + v * high + d * s;
            // The side hit is the one the segment's nearest point stands out from most.
            int axis = 0;
            float most = float.NegativeInfinity;
            for (int i = 0; i < 3; i++)
            {
                float outside = Mathf.Abs(nearest[i]) - e[i];
                if (outside > most) { most = outside; axis = i; }
            }
            Vector3 onBox = new Vector3(Mathf.Clamp(nearest.x, -e.x, e.x), Mathf.Clamp(nearest.y, -e.y, e.y), Mathf.Clamp(nearest.z, -e.z, e.z));
            hit = new RaycastHit { collider = c, point = FromBox(c, onBox), normal = nearest[axis] < 0 ? -Axis(c, axis) : Axis(c, axis), distance = high };
            return true;
        }

        /// <summary>
        /// The part of a level motion that a character controller's capsule, its foot raised by the
        /// step offset, makes before it comes within a skin of a solid collider not of its own
        /// hierarchy; what is left slides along the side it met, up to three times.
        /// </summary>
        internal static Vector3 Slide(CharacterController controller, Vector3 motion)
        {
            const float Skin = .01f;
            var body = controller.transform;
            float radius = Mathf.Max(.01f, controller.radius), step = Mathf.Max(0, controller.stepOffset);
            Vector3 foot = body.position + controller.center - Vector3.up * (controller.height / 2);
            Vector3 low = foot + Vector3.up * (step + radius);
            Vector3 high = low + Vector3.up * Mathf.Max(0, controller.height - 2 * radius - step);
            Vector3 moved = Vector3.zero, grow = Vector3.one * (radius + Skin);
            if (!Finite(foot) || !Finite(motion)) return moved;
            for (int i = 0; i < 3; i++)
            {
                float length = motion.magnitude;
                if (length < 1E-6f) break;
                Vector3 direction = motion / length, a = low + moved, b = high + moved, end = direction * (length + Skin);
                Gather(Vector3.Min(a, a + end) - grow, Vector3.Max(b, b + end) + grow, ~0, QueryTriggerInteraction.Ignore);
                RaycastHit first = default;
                float best = float.PositiveInfinity;
                foreach (var c in candidates)
                    if (!c.transform.IsChildOf(body) && CapsuleHit(c, a, b, radius, direction, length + Skin, out var hit) && hit.distance < best) { best = hit.distance; first = hit; }
                if (best == float.PositiveInfinity) { moved += motion; break; }
                float travel = Mathf.Clamp(best - Skin, 0, length);
                moved += direction * travel;
                // The capsule stands upright, so what it met pushes back level, from the point met
                // towards its axis: at a corner too.
                Vector3 normal = a + direction * best - first.point;
                normal = new Vector3(normal.x, 0, normal.z).normalized;
                motion = direction * (length - travel);
                motion -= normal * Mathf.Min(0, Vector3.Dot(motion, normal));
                if (normal == Vector3.zero) break;
            }
            return moved;
        }

        /// <summary>
        /// Stands a character controller on the first collider found just below its foot, from
        /// the step offset above (and as far up as it fell this move) to the step offset below.
        /// </summary>
        internal static bool StandOn(CharacterController controller, Vector3 motion)
        {
            var body = controller.transform;
            Vector3 foot = body.position + controller.center - Vector3.up * (controller.height / 2);
            float step = Mathf.Max(0, controller.stepOffset), radius = Mathf.Max(.01f, controller.radius), fall = Mathf.Max(0, -motion.y);
            if (!Finite(foot) || !float.IsFinite(fall)) return false;
            Vector3 origin = foot + Vector3.up * (step + fall + radius);
            float reach = 2 * step + fall;
            Vector3 grow = new Vector3(radius, radius, radius);
            Gather(origin - grow - Vector3.up * reach, origin + grow, ~0, QueryTriggerInteraction.Ignore);
            float best = float.PositiveInfinity;
            foreach (var c in candidates)
            {
                if (c.transform.IsChildOf(body)) continue;
                if (Sweep(c, origin, Vector3.down, radius, reach, out var hit) == 1 && hit.distance < best) best = hit.distance;
            }
            if (best == float.PositiveInfinity) return false;
            float top = origin.y - radius - best;
            if (foot.y > top + 1E-4f) return false;
            body.position += Vector3.up * (top - foot.y);
            return true;
        }
    }
}
