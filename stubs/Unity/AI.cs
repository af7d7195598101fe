// Stand-in for Unity's navigation mesh (not the real engine): the walkable surface is a set of horizontal rectangles,
// each in a connected region; sampling finds the nearest point on them and a path is complete within one region.
using System;
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public int mask { get; set; }
        public bool hit { get; set; }
    }

    public sealed class NavMeshPath
    {
        internal Vector3[] points = new Vector3[0];
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
        public Vector3[] corners => (Vector3[])points.Clone();
        public void ClearCorners() { points = new Vector3[0]; status = NavMeshPathStatus.PathInvalid; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        /// <summary>How far from the surface CalculatePath accepts its end points.</summary>
        const float OnMesh = 0.25f;
        static readonly List<(Vector3 Center, float HalfX, float HalfZ, int Region)> Areas = new List<(Vector3, float, float, int)>();

        /// <summary>Stand-in only: adds a walkable rectangle at height center.y; rectangles of one region are connected.</summary>
        public static void AddWalkableArea(Vector3 center, float sizeX, float sizeZ, int region = 0) => Areas.Add((center, sizeX / 2, sizeZ / 2, region));
        public static void RemoveAllNavMeshData() => Areas.Clear();

        static bool Nearest(Vector3 p, float maxDistance, out Vector3 point, out float distance, out int region)
        {
            point = default; distance = float.PositiveInfinity; region = -1;
            foreach (var a in Areas)
            {
                var q = new Vector3(Mathf.Clamp(p.x, a.Center.x - a.HalfX, a.Center.x + a.HalfX), a.Center.y, Mathf.Clamp(p.z, a.Center.z - a.HalfZ, a.Center.z + a.HalfZ));
                float d = Vector3.Distance(p, q);
                if (d <= maxDistance && d < distance) { point = q; distance = d; region = a.Region; }
            }
            return region >= 0;
        }

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            bool found = Nearest(sourcePosition, maxDistance, out var point, out float distance, out _);
            hit = found ? new NavMeshHit { position = point, normal = Vector3.up, distance = distance, mask = 1, hit = true }
                : new NavMeshHit { position = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity), distance = float.PositiveInfinity };
            return found;
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.ClearCorners();
            if (!Nearest(sourcePosition, OnMesh, out var from, out _, out int a) || !Nearest(targetPosition, OnMesh, out var to, out _, out int b)) return false;
            path.status = a == b ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathPartial;
            path.points = a == b ? new[] { from, to } : new[] { from };
            return true;
        }
    }
}
