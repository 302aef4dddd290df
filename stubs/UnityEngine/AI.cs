// Stand-in for UnityEngine.AI (NavMesh, NavMeshAgent, NavMeshPath, NavMeshHit, NavMeshQueryFilter; the engine
// is not available here). No navigation mesh is baked: the walkable floor is the top of the level's geometry
// (colliders with no body, not triggers) as the physics queries find it. A point samples onto the floor below
// it; a straight line is cut where a wall stands a step above the floor or where the floors under it end; a
// path joins two floor points by straight lines that turn at the corners of the walls in the way (so through
// doorways); an agent on a floor walks its path at its speed each frame. No triangulation is made.
using System;
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public bool hit { get; set; }
    }

    public struct NavMeshQueryFilter
    {
        public int agentTypeID { get; set; }
        public int areaMask { get; set; }
    }

    public struct NavMeshBuildSettings
    {
        public int agentTypeID { get; set; }
    }

    public struct NavMeshTriangulation
    {
        public Vector3[] vertices;
        public int[] indices;
    }

    public sealed class NavMeshPath
    {
        Vector3[] _corners = new Vector3[0];
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
        public Vector3[] corners => (Vector3[])_corners.Clone();
        internal void Clear() { _corners = new Vector3[0]; status = NavMeshPathStatus.PathInvalid; }
        internal void Complete(List<Vector3> corners) { _corners = corners.ToArray(); status = NavMeshPathStatus.PathComplete; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        // A walker climbs less than a step; a path keeps this far from a wall's corner.
        internal const float Step = 0.5f;
        const float Margin = 0.4f;

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            bool found = Floor(sourcePosition, maxDistance, out RaycastHit floor);
            hit = new NavMeshHit { position = found ? floor.point : new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity), hit = found };
            return found;
        }
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter) => SamplePosition(sourcePosition, out hit, maxDistance, filter.areaMask);
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.Clear();
            if (!Floor(sourcePosition, Step, out RaycastHit from) || !Floor(targetPosition, Step, out RaycastHit to)) return false;
            List<Vector3> route = Route(from.point, to.point);
            if (route == null) return false;
            path.Complete(route);
            return true;
        }
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, NavMeshQueryFilter filter, NavMeshPath path) => CalculatePath(sourcePosition, targetPosition, filter.areaMask, path);
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
        {
            float t = Cut(sourcePosition, targetPosition, out _);
            hit = new NavMeshHit { position = Vector3.Lerp(sourcePosition, targetPosition, t), hit = t < 1f };
            return t < 1f;
        }
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, NavMeshQueryFilter filter) => Raycast(sourcePosition, targetPosition, out hit, filter.areaMask);
        public static NavMeshTriangulation CalculateTriangulation() => new NavMeshTriangulation { vertices = new Vector3[0], indices = new int[0] };
        // The one agent type every project has.
        public static int GetSettingsCount() => 1;
        public static NavMeshBuildSettings GetSettingsByIndex(int index) => new NavMeshBuildSettings { agentTypeID = 0 };

        // Level geometry: a collider with no body that is not a trigger.
        static bool Fixed(Collider c) => c.attachedRigidbody == null && !c.isTrigger;

        // The floor at a point: the highest upward face of level geometry from a step above the point down to
        // reach below it, with room to stand (no level geometry just above it).
        static bool Floor(Vector3 point, float reach, out RaycastHit floor)
        {
            floor = default;
            float up = Mathf.Min(reach, Step);
            foreach (RaycastHit h in Physics.RaycastAll(point + Vector3.up * up, Vector3.down, up + reach, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                if (Fixed(h.collider) && h.normal.y > 0.65f) { floor = h; break; }
            if (floor.collider == null) return false;
            foreach (Collider c in Physics.OverlapSphere(floor.point + Vector3.up * (Step + 0.1f), 0.1f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                if (Fixed(c)) return false;
            return true;
        }

        // How far along from -> to (0..1) a walker gets: it stops at a wall (level geometry a step above the
        // floor, given as wall) or where the floors under the line end.
        static float Cut(Vector3 from, Vector3 to, out Collider wall)
        {
            wall = null;
            Vector3 line = to - from;
            float length = line.magnitude, stop = 1f;
            if (length > 1e-4f)
                foreach (RaycastHit h in Physics.RaycastAll(from + Vector3.up * Step, line, length, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                    if (Fixed(h.collider)) { stop = h.distance / length; wall = h.collider; break; }
            // From floor to floor: where the line leaves one floor's box, the next must go on just past it.
            float nudge = 0.01f / Mathf.Max(length, 1e-4f);
            for (float t = 0f; ; t += nudge)
            {
                if (!Floor(from + line * t, Step, out RaycastHit under)) { wall = null; return Mathf.Max(0f, t - nudge); }
                Bounds b = under.collider.bounds;
                float exit = Mathf.Min(Leave(from.x, line.x, b.min.x, b.max.x), Leave(from.z, line.z, b.min.z, b.max.z));
                if (exit >= stop) return stop;
                t = Mathf.Max(t, exit);
            }
        }
        static float Leave(float from, float line, float min, float max)
            => line > 1e-6f ? (max - from) / line : line < -1e-6f ? (min - from) / line : Mathf.Infinity;

        // The shortest chain of straight lines from a to b that turns only at the corners of the walls that cut
        // a line; each wall that turns up adds its corners, and the search runs again with them.
        static List<Vector3> Route(Vector3 a, Vector3 b)
        {
            var points = new List<Vector3> { a, b };
            var walls = new HashSet<Collider>();
            var clear = new Dictionary<(int, int), bool>();
            bool Clear(int i, int j)
            {
                if (clear.TryGetValue((Math.Min(i, j), Math.Max(i, j)), out bool known)) return known;
                bool open = Cut(points[i], points[j], out Collider wall) >= 1f;
                if (wall != null && walls.Add(wall))
                {
                    Bounds w = wall.bounds;
                    for (int k = 0; k < 4; k++)
                    {
                        Vector3 corner = new Vector3((k & 1) == 0 ? w.min.x - Margin : w.max.x + Margin, points[i].y, (k & 2) == 0 ? w.min.z - Margin : w.max.z + Margin);
                        if (Floor(corner, Step, out RaycastHit floor)) points.Add(floor.point);
                    }
                }
                return clear[(Math.Min(i, j), Math.Max(i, j))] = open;
            }
            for (int count = 0; count < points.Count;)
            {
                count = points.Count;
                var cost = new float[count];
                var back = new int[count];
                var done = new bool[count];
                for (int i = 1; i < count; i++) cost[i] = Mathf.Infinity;
                for (int i = 0; i >= 0;)
                {
                    done[i] = true;
                    if (i == 1)
                    {
                        var route = new List<Vector3>();
                        for (int k = 1; k != 0; k = back[k]) route.Insert(0, points[k]);
                        route.Insert(0, a);
                        return route;
                    }
                    for (int j = 0; j < count; j++)
                    {
                        float through = cost[i] + Vector3.Distance(points[i], points[j]);
                        if (!done[j] && through < cost[j] && Clear(i, j)) { cost[j] = through; back[j] = i; }
                    }
                    i = -1;
                    for (int j = 0; j < count; j++)
                        if (!done[j] && cost[j] < Mathf.Infinity && (i < 0 || cost[j] < cost[i])) i = j;
                }
            }
            return null;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        public int agentTypeID { get; set; }
        public int areaMask { get; set; } = NavMesh.AllAreas;
        public float speed { get; set; } = 3.5f;
        public float acceleration { get; set; } = 8f;
        public bool updateRotation { get; set; } = true;
        public Vector3 velocity { get; set; }
        public bool isOnNavMesh => enabled && NavMesh.SamplePosition(transform.position, out _, NavMesh.Step, areaMask);

        readonly NavMeshPath path = new NavMeshPath();
        Vector3[] corners;
        int next;

        public bool SetDestination(Vector3 target)
        {
            corners = isOnNavMesh && NavMesh.CalculatePath(transform.position, target, areaMask, path) ? path.corners : null;
            next = 1;
            return corners != null;
        }
        public void ResetPath() { corners = null; velocity = Vector3.zero; }
        public bool Warp(Vector3 position)
        {
            transform.position = position;
            ResetPath();
            return isOnNavMesh;
        }

        // The engine's navigation, after the scripts' Update: the agent walks its path at its speed.
        internal void Walk()
        {
            if (corners == null || !isActiveAndEnabled || Time.deltaTime <= 0f) { velocity = Vector3.zero; return; }
            Vector3 from = transform.position, at = from;
            for (float left = speed * Time.deltaTime; left > 0f && next < corners.Length;)
            {
                float gap = Vector3.Distance(at, corners[next]);
                if (gap > left) { at = Vector3.MoveTowards(at, corners[next], left); break; }
                at = corners[next++];
                left -= gap;
            }
            transform.position = at;
            velocity = (at - from) / Time.deltaTime;
            if (next >= corners.Length) corners = null;
        }
    }
}
