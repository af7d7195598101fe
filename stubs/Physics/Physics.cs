// Stand-in for Unity's Physics queries (not the real engine): computed for real on the colliders' world boxes
// (oriented), honouring layer masks, triggers and the poses passed in.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public struct RaycastHit
    {
        Collider _collider;
        internal RaycastHit(Collider collider, Vector3 point, Vector3 normal, float distance)
        {
            _collider = collider; this.point = point; this.normal = normal; this.distance = distance;
        }
        public Collider collider => _collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Rigidbody rigidbody => _collider != null ? _collider.attachedRigidbody : null;
        public Transform transform => _collider != null ? _collider.transform : null;
    }

    /// <summary>An oriented box in world space.</summary>
    internal readonly struct Box
    {
        public readonly Vector3 Center, Half;
        public readonly Quaternion Rotation;
        public Box(Vector3 center, Quaternion rotation, Vector3 half) { Center = center; Rotation = rotation; Half = half; }

        public Vector3 Axis(int i) => Rotation * (i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward);
        Vector3 ToLocal(Vector3 p) => Quaternion.Inverse(Rotation) * (p - Center);

        public Bounds Bounds
        {
            get
            {
                var e = Vector3.zero;
                for (int i = 0; i < 3; i++) { var a = Axis(i) * Half[i]; e += new Vector3(Math.Abs(a.x), Math.Abs(a.y), Math.Abs(a.z)); }
                return new Bounds(Center, e * 2f);
            }
        }

        public Vector3 Closest(Vector3 p)
        {
            var l = ToLocal(p);
            var c = new Vector3(Mathf.Clamp(l.x, -Half.x, Half.x), Mathf.Clamp(l.y, -Half.y, Half.y), Mathf.Clamp(l.z, -Half.z, Half.z));
            return Center + Rotation * c;
        }

        public bool Contains(Vector3 p) { var l = ToLocal(p); return Math.Abs(l.x) < Half.x && Math.Abs(l.y) < Half.y && Math.Abs(l.z) < Half.z; }

        /// <summary>Slab test; no hit when the ray starts inside, as in Unity.</summary>
        public bool Ray(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal)
        {
            distance = 0; normal = Vector3.zero;
            var o = ToLocal(origin); var d = Quaternion.Inverse(Rotation) * direction.normalized;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity; int axis = -1; float sign = 0;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f) { if (o[i] < -Half[i] || o[i] > Half[i]) return false; continue; }
                float t1 = (-Half[i] - o[i]) / d[i], t2 = (Half[i] - o[i]) / d[i];
                float s = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); s = 1f; }
                if (t1 > enter) { enter = t1; axis = i; sign = s; }
                exit = Math.Min(exit, t2);
            }
            if (axis < 0 || enter > exit || enter < 0) return false;
            distance = enter;
            normal = Axis(axis) * sign;
            return true;
        }

        /// <summary>Separating-axis test: the smallest overlap over the 15 axes and its axis (pointing from other to this), or false if apart.</summary>
        public bool Penetration(Box other, out Vector3 direction, out float depth)
        {
            direction = Vector3.zero; depth = float.PositiveInfinity;
            var axes = new List<Vector3>(15);
            for (int i = 0; i < 3; i++) { axes.Add(Axis(i)); axes.Add(other.Axis(i)); }
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                {
                    var c = Vector3.Cross(Axis(i), other.Axis(j));
                    if (c.sqrMagnitude > 1e-6f) axes.Add(c.normalized);
                }
            var between = Center - other.Center;
            foreach (var a in axes)
            {
                float overlap = Radius(a) + other.Radius(a) - Math.Abs(Vector3.Dot(between, a));
                if (overlap <= 0f) { direction = Vector3.zero; depth = 0; return false; }
                if (overlap < depth) { depth = overlap; direction = Vector3.Dot(between, a) < 0 ? -a : a; }
            }
            return true;
        }

        public bool Overlaps(Box other) => Touches(other, 0f);
        bool Touches(Box other, float slack)
        {
            var between = Center - other.Center;
            for (int i = 0; i < 3; i++)
                for (int k = 0; k < 2; k++)
                {
                    var a = k == 0 ? Axis(i) : other.Axis(i);
                    if (Radius(a) + other.Radius(a) - Math.Abs(Vector3.Dot(between, a)) < -slack) return false;
                }
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                {
                    var c = Vector3.Cross(Axis(i), other.Axis(j));
                    if (c.sqrMagnitude <= 1e-6f) continue;
                    c = c.normalized;
                    if (Radius(c) + other.Radius(c) - Math.Abs(Vector3.Dot(between, c)) < -slack) return false;
                }
            return true;
        }

        float Radius(Vector3 axis) => Math.Abs(Vector3.Dot(Axis(0), axis)) * Half.x + Math.Abs(Vector3.Dot(Axis(1), axis)) * Half.y + Math.Abs(Vector3.Dot(Axis(2), axis)) * Half.z;

        /// <summary>Distance from the segment a-b to the box (0 when they meet); the distance is convex along the segment.</summary>
        public float SegmentDistance(Vector3 a, Vector3 b)
        {
            float lo = 0, hi = 1;
            for (int i = 0; i < 60; i++)
            {
                float m1 = lo + (hi - lo) / 3, m2 = hi - (hi - lo) / 3;
                if (PointDistance(Vector3.Lerp(a, b, m1)) <= PointDistance(Vector3.Lerp(a, b, m2))) hi = m2; else lo = m1;
            }
            return PointDistance(Vector3.Lerp(a, b, (lo + hi) * 0.5f));
        }
        public float PointDistance(Vector3 p) => (Closest(p) - p).magnitude;
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;
        public static bool queriesHitTriggers { get; set; } = true;
        /// <summary>
        /// The setting is stored but ignored here: queries always read the transforms as they are
        /// now. In Unity, with this off, a moved transform is seen only after SyncTransforms or the
        /// next physics step.
        /// </summary>
        public static bool autoSyncTransforms { get; set; }
        public static Vector3 gravity { get; set; } = new Vector3(0, -9.81f, 0);
        static readonly bool[,] IgnoredLayers = new bool[32, 32];
        static readonly HashSet<(int, int)> IgnoredPairs = new HashSet<(int, int)>();

        /// <summary>Colliders a query can see: present, in the mask, and triggers only as asked.</summary>
        static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction triggers)
        {
            Collider.All.RemoveAll(c => c == null);
            bool hitTriggers = triggers == QueryTriggerInteraction.Collide || triggers == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
            foreach (var c in Collider.All.ToArray())
                if (c.Present && (layerMask & (1 << c.gameObject.layer)) != 0 && (hitTriggers || !c.isTrigger)) yield return c;
        }

        static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-12f) return hits;
            var dir = direction.normalized;
            foreach (var c in Candidates(layerMask, triggers))
                if (c.Shape.Ray(origin, dir, out float d, out var normal) && d <= maxDistance)
                    hits.Add(new RaycastHit(c, origin + dir * d, normal, d));
            // Hits are sorted nearest first, so RaycastAll and RaycastNonAlloc come back ordered
            // by distance. Unity gives them in no set order.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction).Count > 0;
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.FirstOrDefault();
            return hits.Count > 0;
        }
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction), results);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Linecast(start, end, out _, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        static List<Collider> Overlap(Func<Box, bool> meets, int layerMask, QueryTriggerInteraction triggers)
            => Candidates(layerMask, triggers).Where(c => meets(c.Shape)).ToList();
        static int Fill<T>(List<T> found, T[] results)
        {
            int n = Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var query = new Box(center, Valid(orientation), halfExtents);
            return Overlap(query.Overlaps, layerMask, queryTriggerInteraction).ToArray();
        }
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation = default, int mask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var query = new Box(center, Valid(orientation), halfExtents);
            return Fill(Overlap(query.Overlaps, mask, queryTriggerInteraction), results);
        }
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layermask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var query = new Box(center, Valid(orientation), halfExtents);
            return Overlap(query.Overlaps, layermask, queryTriggerInteraction).Count > 0;
        }
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlap(b => b.PointDistance(position) <= radius, layerMask, queryTriggerInteraction).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Overlap(b => b.PointDistance(position) <= radius, layerMask, queryTriggerInteraction), results);
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Overlap(b => b.SegmentDistance(point0, point1) <= radius, layerMask, queryTriggerInteraction), results);
        static Quaternion Valid(Quaternion q) => q.x == 0 && q.y == 0 && q.z == 0 && q.w == 0 ? Quaternion.identity : q;

        /// <summary>Penetration of colliderA at (positionA, rotationA) into colliderB at (positionB, rotationB): the direction
        /// to move A and the distance, computed on the boxes at the poses given (not the transforms).</summary>
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero; distance = 0f;
            if (colliderA == null || colliderB == null) return false;
            return colliderA.ShapeAt(positionA, Valid(rotationA)).Penetration(colliderB.ShapeAt(positionB, Valid(rotationB)), out direction, out distance);
        }
        public static Vector3 ClosestPoint(Vector3 point, Collider collider, Vector3 position, Quaternion rotation)
            => collider.ShapeAt(position, Valid(rotation)).Closest(point);

        /// <summary>The stand-in reads transforms at query time, so there is nothing to push.</summary>
        public static void SyncTransforms() { }

        /// <summary>
        /// The layer and pair ignore flags are only stored and read back by the Get methods. No
        /// query in this stub consults them, and there is no simulation here for them to keep
        /// apart, whereas in Unity they stop contacts between those layers or colliders.
        /// </summary>
        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true) { IgnoredLayers[layer1, layer2] = ignore; IgnoredLayers[layer2, layer1] = ignore; }
        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => IgnoredLayers[layer1, layer2];
        static (int, int) Pair(Collider a, Collider b) { int x = a.GetInstanceID(), y = b.GetInstanceID(); return x < y ? (x, y) : (y, x); }
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore) IgnoredPairs.Add(Pair(collider1, collider2)); else IgnoredPairs.Remove(Pair(collider1, collider2));
        }
        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => IgnoredPairs.Contains(Pair(collider1, collider2));
    }
}
