/*
 * Plans where a creature carrying a player can walk and builds CarryPlan routes toward a live
 * enemy, a pit edge, a spot far from other players, or a spot far from the truck. Floor and Below
 * snap points to walkable ground, and RoomForPair and ClearSegment test a capsule plus a raised
 * box for the carrier and the carried body. Path joins these checks along a NavMesh path. Map
 * builds a per-scene cache of candidate sites and pit sites that Pick, TruckFive and Isolate read.
 * All queries share static hit buffers, and a full buffer counts as failure because hits may have
 * been dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace Lorrato.MutantEnemies.Core;

internal static class DeathlightRoute
{
    /// <summary>
    /// The clearance capsule runs from VictimHeight to BodyHeight above the floor point, with this
    /// radius.
    /// </summary>
    internal const float BodyHeight = 1.55f, VictimHeight = 0.9f, Radius = 0.43f;
    /// <summary>
    /// Hits this close to the start of a cast are ignored by Blocks, so a surface already touching
    /// the sweep does not stop it.
    /// </summary>
    private const float TouchingDistance = 0.03f;
    /// <summary>
    /// Half extents of the box swept at BodyHeight in ClearSegment, turned to face the horizontal
    /// travel direction.
    /// </summary>
    private static readonly Vector3 CarrierHalfSize = new Vector3(0.43f, 0.5f, 0.85f);
    /// <summary>
    /// Sites are candidate destinations and Pits are floor points near a drop; Map rebuilds both
    /// for each scene.
    /// </summary>
    private static readonly List<Vector3> Sites = new List<Vector3>(), Pits = new List<Vector3>();
    /// <summary>
    /// DownHits is separate because Below calls Floor while still reading its own hits, and Floor
    /// overwrites Hits.
    /// </summary>
    private static readonly RaycastHit[] Hits = new RaycastHit[32], DownHits = new RaycastHit[32];
    /// <summary>
    /// _scene holds the handle of the scene Map last built for; -1 matches no scene.
    /// </summary>
    private static readonly Collider[] Overlaps = new Collider[32]; private static int _scene = -1;
    /// <summary>
    /// Yaw offsets are tried in this order, smallest turn first, alternating sides.
    /// </summary>
    private static readonly float[] DeflectAngles = { -24f, 24f, -46f, 46f, -68f, 68f };
    /// <summary>
    /// Ascending, so the first ring with a brink gives the nearest one.
    /// </summary>
    private static readonly float[] BrinkProbes = { .75f, 1.05f, 1.4f, 1.8f, 2.3f };
    private static readonly float[] PitEdgeInsets = { .55f, .9f };
    /// <summary>
    /// Three rings times twelve angles gives 36 candidate stand points around an enemy.
    /// </summary>
    private static readonly float[] EnemyRings = { 1.35f, 1.75f, 2.2f };
    private static readonly float[] TurnMargins = { .4f, .65f, .9f, 1.15f };
    private static int Solid => Layers.DefaultHinge;
    /// <summary>
    /// Describes the collider that last stopped a sweep; Blocks writes it.
    /// </summary>
    internal static string LastBlocker { get; private set; } = "";

    internal static bool Living(PlayerAvatar player) => World.Alive(player) && !Native.Get(Native.PlayerDead, player) && player.gameObject.activeInHierarchy;

    /// <summary>
    /// Rejects self, inactive or unspawned parents, and needs both an Enemy and an EnemyHealth that
    /// is neither despawning nor dead.
    /// </summary>
    internal static bool EnemyAlive(EnemyParent parent, Transform self)
    {
        if (parent == null || parent.transform == self || !parent.gameObject.activeInHierarchy || !Native.Get(Native.ParentSpawned, parent)) return false;
        var enemy = parent.GetComponentInChildren<Enemy>(); var health = parent.GetComponentInChildren<EnemyHealth>();
        return enemy != null && enemy.CurrentState != EnemyState.Despawn && health != null && !Native.Get(Native.EnemyDead, health) && !Native.Get(Native.EnemyDeadImpulse, health);
    }

    /// <summary>
    /// Snaps near to the NavMesh within 1.1 m and rejects a vertical jump over 1 m, then confirms a
    /// solid walkable hit (normal y at least 0.65) within 0.3 m of the sample. The ray starts 0.45
    /// m above and reaches 0.45 m below. It returns the NavMesh sample, not the physics hit point.
    /// </summary>
    internal static bool Floor(Vector3 near, Transform ignore, out Vector3 floor)
    {
        floor = default;
        if (!World.Finite(near) || !NavMesh.SamplePosition(near, out var sample, 1.1f, -1) || Mathf.Abs(sample.position.y - near.y) > 1f) return false;
        int n = Physics.RaycastNonAlloc(sample.position + Vector3.up * .45f, Vector3.down, Hits, VictimHeight, Solid, QueryTriggerInteraction.Ignore);
        if (n >= Hits.Length) return false; float best = float.PositiveInfinity;
        for (int i = 0; i < n; i++)
        {
            var hit = Hits[i];
            if (hit.collider != null && (ignore == null || !hit.transform.IsChildOf(ignore)) && hit.normal.y >= .65f && Mathf.Abs(hit.point.y - sample.position.y) <= .3f && hit.distance < best) { floor = sample.position; best = hit.distance; }
        }
        return !float.IsPositiveInfinity(best);
    }

    /// <summary>
    /// Casts 30 m down from body and keeps the nearest walkable hit outside self that Floor also
    /// accepts, so the result is a NavMesh point.
    /// </summary>
    internal static bool Below(Vector3 body, Transform self, out Vector3 floor)
    {
        floor = default;
        int n = Physics.RaycastNonAlloc(body, Vector3.down, DownHits, 30f, Solid, QueryTriggerInteraction.Ignore);
        if (n >= DownHits.Length) return false; float best = float.PositiveInfinity;
        for (int i = 0; i < n; i++)
        {
            var hit = DownHits[i];
            if (hit.collider != null && !hit.transform.IsChildOf(self) && hit.normal.y >= .65f && hit.distance < best && Floor(hit.point, self, out var sampled)) { floor = sampled; best = hit.distance; }
        }
        return !float.IsInfinity(best);
    }

    /// <summary>
    /// Tests that the capsule above floor overlaps nothing but ignore, and that four probes 0.32 m
    /// out at 90° steps each find walkable ground within 0.4 m above or below.
    /// </summary>
    private static bool RoomForPair(Vector3 floor, Transform ignore)
    {
        int n = Physics.OverlapCapsuleNonAlloc(floor + Vector3.up * VictimHeight, floor + Vector3.up * BodyHeight, Radius, Overlaps, Solid, QueryTriggerInteraction.Ignore);
        if (n >= Overlaps.Length) return false;
        for (int i = 0; i < n; i++) if (Overlaps[i] != null && (ignore == null || !Overlaps[i].transform.IsChildOf(ignore))) return false;
        // A missed probe or a steep hit means part of the footprint hangs over an edge or a slope.
        for (int angle = 0; angle < 4; angle++) { var offset = Quaternion.Euler(0f, angle * 90f, 0f) * Vector3.forward * .32f; if (!Physics.Raycast(floor + offset + Vector3.up * .4f, Vector3.down, out var hit, .8f, Solid, QueryTriggerInteraction.Ignore) || hit.normal.y < .65f) return false; }
        return true;
    }

    /// <summary>
    /// Sweeps the capsule and then the box along from→to; moves under 1 cm pass at once. A purely
    /// vertical move uses the identity rotation for the box.
    /// </summary>
    internal static bool ClearSegment(Vector3 from, Vector3 to, Transform ignore)
    {
        Vector3 displacement = to - from; if (displacement.sqrMagnitude < 1e-4f) return true;
        int n = Physics.CapsuleCastNonAlloc(from + Vector3.up * VictimHeight, from + Vector3.up * BodyHeight, Radius, displacement.normalized, Hits, displacement.magnitude, Solid, QueryTriggerInteraction.Ignore);
        if (n >= Hits.Length) return false;
        for (int i = 0; i < n; i++) if (Blocks(Hits[i], ignore)) return false;
        Vector3 flat = Vector3.ProjectOnPlane(displacement, Vector3.up);
        Quaternion rotation = flat.sqrMagnitude > .001f ? Quaternion.LookRotation(flat) : Quaternion.identity;
        n = Physics.BoxCastNonAlloc(from + Vector3.up * BodyHeight, CarrierHalfSize, displacement.normalized, Hits, rotation, displacement.magnitude, Solid, QueryTriggerInteraction.Ignore);
        if (n >= Hits.Length) return false;
        for (int i = 0; i < n; i++) if (Blocks(Hits[i], ignore)) return false;
        return true;
    }

    internal static bool ClearStep(Vector3 from, Vector3 to, Transform ignore)
    {
        if (!ClearSegment(from, to, ignore)) return false;
        // Samples floor every 0.8 m at most, excluding the start: a 2 m move gives ceil(2.5) = 3
        // samples at 1/3, 2/3 and the end.
        float distance = Vector3.Distance(from, to); int steps = Mathf.Max(1, Mathf.CeilToInt(distance / .8f));
        for (int i = 1; i <= steps; i++) if (!Floor(Vector3.Lerp(from, to, i / (float)steps), ignore, out _)) return false;
        return true;
    }

    /// <summary>
    /// Unlike the other checks, this returns true for blocked, so a full buffer counts as blocked.
    /// Hits within 4 cm of either end, hits on ignore and player parts do not count.
    /// </summary>
    internal static bool BlockedBetweenPair(Vector3 from, Vector3 to, Transform ignore)
    {
        Vector3 delta = to - from; float distance = delta.magnitude; if (distance < .08f) return false;
        int n = Physics.RaycastNonAlloc(from, delta / distance, Hits, distance, Solid, QueryTriggerInteraction.Ignore);
        if (n >= Hits.Length) return true;
        for (int i = 0; i < n; i++)
        {
            var hit = Hits[i];
            if (hit.collider == null || hit.distance <= .04f || distance - hit.distance <= .04f || (ignore != null && hit.transform.IsChildOf(ignore))) continue;
            if (hit.collider.GetComponentInParent<PlayerAvatar>() == null && hit.collider.GetComponentInParent<PlayerAvatarVisuals>() == null && hit.collider.GetComponentInParent<PlayerTumble>() == null) return true;
        }
        return false;
    }

    /// <summary>
    /// Tries the straight move over stepSeconds first. If that is blocked, it tries each deflected
    /// heading at 82% speed. Example: speed 2 and step 0.1 give alternative 1.64 and advance
    /// max(0.28, 0.221) = 0.28 m. Near-zero speed returns true with steered left at zero.
    /// </summary>
    internal static bool DeflectHorizontal(Vector3 floor, Vector3 horizontal, Transform ignore, float stepSeconds, out Vector3 steered)
    {
        steered = Vector3.zero;
        float speed = horizontal.magnitude; if (speed < .05f) return true;
        Vector3 straight = horizontal * stepSeconds;
        if (ClearSegment(floor, floor + straight, ignore)) { steered = horizontal; return true; }
        // The probes below may overwrite LastBlocker, so the straight move's blocker is saved and
        // restored as the reported reason.
        string first = LastBlocker;
        Vector3 heading = horizontal / speed; float alternative = speed * .82f; float advance = Mathf.Max(.28f, alternative * stepSeconds * 1.35f);
        foreach (float angle in DeflectAngles)
        {
            var heading2 = Quaternion.Euler(0f, angle, 0f) * heading;
            if (Floor(floor + heading2 * advance, ignore, out var deflected) && ClearSegment(floor, deflected, ignore)) { LastBlocker = first; steered = heading2 * alternative; return true; }
        }
        LastBlocker = first; return false;
    }

    /// <summary>
    /// Null, touching, ignored and player-owned hits never block. Any other hit is recorded in
    /// LastBlocker and blocks.
    /// </summary>
    private static bool Blocks(RaycastHit hit, Transform ignore)
    {
        if (hit.collider == null || hit.distance <= TouchingDistance || (ignore != null && hit.transform.IsChildOf(ignore))) return false;
        if (hit.collider.GetComponentInParent<PlayerAvatar>() != null || hit.collider.GetComponentInParent<PlayerAvatarVisuals>() != null || hit.collider.GetComponentInParent<PlayerTumble>() != null) return false;
        LastBlocker = $"{hit.collider.name} in {hit.transform.root.name} ({LayerMask.LayerToName(hit.collider.gameObject.layer)}) at {hit.point} after {hit.distance:0.000} m";
        return true;
    }

    /// <summary>
    /// Both ends are snapped to floor, the end must have room, and the NavMesh path must be
    /// complete. Each inner corner at a real turn may be moved along the turn direction to the
    /// first margin that passes every check. Every leg must then sweep clear and keep floor every
    /// 0.8 m, or no plan is returned.
    /// </summary>
    internal static CarryPlan Path(Vector3 from, Vector3 destination, Transform self, CarryGoal goal, EnemyParent enemy = null)
    {
        if (!Floor(from, self, out var start) || !Floor(destination, self, out var end) || !RoomForPair(end, self)) return null;
        var path = new NavMeshPath();
        if (!NavMesh.CalculatePath(start, end, -1, path) || path.status != NavMeshPathStatus.PathComplete || path.corners.Length < 2) return null;
        float total = 0f; var corners = path.corners;
        for (int i = 1; i < corners.Length - 1; i++)
        {
            var inDir = corners[i] - corners[i - 1]; var outDir = corners[i + 1] - corners[i]; inDir.y = outDir.y = 0f;
            // Skips near-zero legs and turns under about 18° (dot above 0.95).
            if (inDir.sqrMagnitude < .01f || outDir.sqrMagnitude < .01f || Vector3.Dot(inDir.normalized, outDir.normalized) > .95f) continue;
            // The normalized difference of the outgoing and incoming headings gives the direction
            // along which the corner is moved.
            var outward = (outDir.normalized - inDir.normalized).normalized;
            foreach (float margin in TurnMargins)
            {
                if (Floor(corners[i] + outward * margin, self, out var before) && RoomForPair(before, self) && !NavMesh.Raycast(corners[i - 1], before, out _, -1) && !NavMesh.Raycast(before, corners[i + 1], out _, -1) && ClearSegment(corners[i - 1], before, self) && ClearSegment(before, corners[i + 1], self)) { corners[i] = before; break; }
            }
        }
        // Runs on the adjusted corners, so a moved corner is checked again with the other legs.
        for (int i = 1; i < corners.Length; i++)
        {
            if (!ClearSegment(corners[i - 1], corners[i], self)) return null;
            float distance = Vector3.Distance(corners[i - 1], corners[i]); int steps = Mathf.Max(1, Mathf.CeilToInt(distance / .8f));
            for (int step = 1; step <= steps; step++) if (!Floor(Vector3.Lerp(corners[i - 1], corners[i], step / (float)steps), self, out _)) return null;
            total += distance;
        }
        return new CarryPlan(goal, corners, total, enemy);
    }

    /// <summary>
    /// NavMesh path length from `from`, snapped within 2 m, to `to`. It returns infinity when
    /// either step fails, and callers filter those values out.
    /// </summary>
    private static float Distance(Vector3 from, Vector3 to)
    {
        if (!NavMesh.SamplePosition(from, out var sample, 2f, -1)) return float.PositiveInfinity;
        var path = new NavMeshPath(); if (!NavMesh.CalculatePath(sample.position, to, -1, path) || path.status != NavMeshPathStatus.PathComplete) return float.PositiveInfinity;
        float total = 0f; var corners = path.corners;
        for (int i = 1; i < corners.Length; i++) total += Vector3.Distance(corners[i - 1], corners[i]);
        return total;
    }

    /// <summary>
    /// At each probe distance it tries 16 headings 22.5° apart. A point is a brink when a line at
    /// 0.8 m height reaches it unobstructed and the ground under it is missing within the ray or at
    /// least 4 m lower. Example: floor at y 10 and ground at 5.5 gives a 4.5 m drop, so it counts.
    /// </summary>
    internal static float PitBrinkDistance(Vector3 floor, out Vector3 brinkDirection)
    {
        brinkDirection = Vector3.zero;
        foreach (float probe in BrinkProbes)
            for (int i = 0; i < 16; i++)
            {
                var direction = Quaternion.Euler(0f, i * 22.5f, 0f) * Vector3.forward;
                var point = floor + direction * probe;
                if (!Physics.Linecast(floor + Vector3.up * .8f, point + Vector3.up * .8f, Solid, QueryTriggerInteraction.Ignore) && (!Physics.Raycast(point + Vector3.up * .4f, Vector3.down, out var below, 6f, Solid, QueryTriggerInteraction.Ignore) || floor.y - below.point.y >= 4f)) { brinkDirection = direction; return probe; }
            }
        return float.PositiveInfinity;
    }
    internal static bool NearPit(Vector3 floor) => !float.IsInfinity(PitBrinkDistance(floor, out _));

    /// <summary>
    /// Builds once per active scene; an empty Sites list forces a rebuild on the next call. Each
    /// site must pass Floor and RoomForPair, is offered to AddBelow, and is dropped if within 1.5 m
    /// (2.25 squared) of an earlier site.
    /// </summary>
    private static void Map(Transform self)
    {
        int scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle; if (_scene == scene && Sites.Count > 0) return; _scene = scene; Sites.Clear(); Pits.Clear();
        void Site(Vector3 point)
        {
            if (!Floor(point, self, out var floor) || !RoomForPair(floor, self)) return;
            AddBelow(floor);
            // AddBelow runs before this check, so a point that duplicates an existing site can
            // still add a pit site.
            if (Sites.Any(p => (p - floor).sqrMagnitude < 2.25f)) return; Sites.Add(floor);
        }
        // Truck path points are skipped as destinations.
        foreach (var level in LevelGenerator.Instance.LevelPathPoints) if (level != null && !level.Truck) Site(level.transform.position);
        var triangulation = NavMesh.CalculateTriangulation();
        int triangles = triangulation.indices.Length / 3;
        // Thins the sampled triangles: 1000 triangles gives step 3 and 334 centroids visited.
        int step = Math.Max(1, triangles / 256);
        for (int i = 0; i < triangles; i += step)
        {
            int k = i * 3; var a = triangulation.vertices[triangulation.indices[k]]; var b = triangulation.vertices[triangulation.indices[k + 1]]; var c = triangulation.vertices[triangulation.indices[k + 2]];
            var centroid = (a + b + c) / 3f; Site(centroid);
            for (int edge = 0; edge < 3; edge++)
            {
                var start = edge == 0 ? a : edge == 1 ? b : c; var midpoint = (start + (edge == 0 ? b : edge == 1 ? c : a)) / 2f;
                // Edge midpoints pulled 0.55 m and 0.9 m toward the centroid become sites only
                // when near a pit, adding coverage at drop edges.
                foreach (float inset in PitEdgeInsets) { var probe = Vector3.MoveTowards(midpoint, centroid, inset); if (NearPit(probe)) Site(probe); }
            }
        }
    }

    /// <summary>
    /// Plans to each of the 36 ring points and keeps only those where a point 1 m above the
    /// destination sees the enemy's center. Lowest radius×2.5 + length×0.15 wins: radius 1.35 with
    /// length 20 scores 6.375, and radius 2.2 with length 5 scores 6.25.
    /// </summary>
    internal static CarryPlan ToEnemy(Vector3 from, Transform self, EnemyParent parent)
    {
        if (!EnemyAlive(parent, self) || !EnemyFloor(parent, self, out var floor)) return null;
        var enemy = parent.GetComponentInChildren<Enemy>(); var eye = enemy.CenterTransform != null ? enemy.CenterTransform.position : enemy.transform.position + Vector3.up * .8f;
        CarryPlan best = null; float score = float.PositiveInfinity;
        foreach (float radius in EnemyRings)
            for (int angle = 0; angle < 12; angle++)
            {
                var site = floor + Quaternion.Euler(0f, angle * 30f, 0f) * Vector3.forward * radius;
                var plan = Path(from, site, self, CarryGoal.Enemy, parent);
                if (plan == null || !EnemyVisible(plan.Destination + Vector3.up, eye, self, parent.transform)) continue;
                float value = radius * 2.5f + plan.Length * .15f; if (value < score) { score = value; best = plan; }
            }
        return best;
    }

    /// <summary>
    /// Hits within 6 cm of either end, and hits on self or the target, do not block sight.
    /// </summary>
    private static bool EnemyVisible(Vector3 from, Vector3 to, Transform self, Transform target)
    {
        Vector3 delta = to - from; float distance = delta.magnitude; if (distance < .01f) return true;
        int n = Physics.RaycastNonAlloc(from, delta / distance, Hits, distance, Solid, QueryTriggerInteraction.Ignore);
        if (n >= Hits.Length) return false;
        for (int i = 0; i < n; i++)
        {
            var hit = Hits[i];
            if (hit.collider == null || hit.distance < .06f || distance - hit.distance < .06f) continue;
            if (!hit.transform.IsChildOf(self) && !hit.transform.IsChildOf(target)) return false;
        }
        return true;
    }

    /// <summary>
    /// Prefers ground straight below the enemy's center (raised 0.4 m) and falls back to snapping
    /// the enemy's transform position.
    /// </summary>
    internal static bool EnemyFloor(EnemyParent parent, Transform self, out Vector3 floor)
    {
        var enemy = parent.GetComponentInChildren<Enemy>();
        return Below((enemy.CenterTransform != null ? enemy.CenterTransform.position : enemy.transform.position) + Vector3.up * .4f, self, out floor) ||
            Floor(enemy.transform.position, self, out floor);
    }

    /// <summary>
    /// Ranks cached sites by NavMesh distance from the truck, farthest first, and keeps up to five
    /// plans at least 1 m long whose destinations are at least 1.5 m apart. Returns an empty list
    /// when there is no truck.
    /// </summary>
    internal static List<CarryPlan> TruckFive(Vector3 from, Transform self)
    {
        Map(self);
        var truck = LevelGenerator.Instance.LevelPathTruck; if (truck == null) return new List<CarryPlan>();
        var ranked = Sites.Select(p => (p, distance: Distance(truck.transform.position, p))).Where(p => !float.IsInfinity(p.distance)).OrderByDescending(p => p.distance);
        var plans = new List<CarryPlan>(5);
        foreach (var site in ranked)
        {
            if (plans.Any(p => (p.Destination - site.p).sqrMagnitude < 2.25f)) continue;
            var plan = Path(from, site.p, self, CarryGoal.Truck); if (plan != null && plan.Length >= 1f) { plans.Add(plan); if (plans.Count == 5) break; }
        }
        return plans;
    }

    /// <summary>
    /// An Enemy goal picks the shortest plan to any live enemy. Otherwise, or if none is found, it
    /// falls back through the stated goal, then truck outings, then the longest plan to any site,
    /// which may be null.
    /// </summary>
    internal static CarryPlan Pick(Vector3 from, Transform self, PlayerAvatar victim, CarryGoal goal)
    {
        var living = World.Players.Where(Living).ToArray();
        if (goal == CarryGoal.Enemy)
        {
            var enemy = EnemyDirector.instance.enemiesSpawned.Where(p => EnemyAlive(p, self))
                .Select(p => ToEnemy(from, self, p)).Where(p => p != null && p.Length >= 1f).OrderBy(p => p.Length).ToArray();
            if (enemy.Length > 0) return enemy[0];
            // The replacement goal depends on the living player count and a random roll.
            goal = DeathlightRules.WithoutEnemy(living.Length, UnityEngine.Random.value);
        }
        Map(self);
        var others = living.Where(p => p != victim).ToArray();
        // Isolation needs at least one other living player to move away from.
        if (goal == CarryGoal.Isolation && others.Length == 0) goal = CarryGoal.Truck;
        if (goal == CarryGoal.Isolation) { var isolated = Isolate(from, self, others.Select(p => p.transform.position).ToArray()); if (isolated != null) return isolated; }
        if (goal == CarryGoal.Pit)
        {
            var candidates = Pits.Select(p => Path(from, p, self, goal)).Where(p => p != null && p.Length >= 1f)
                .Select(p => (p, brink: PitBrinkDistance(p.Destination, out _)))
                .Where(x => !float.IsInfinity(x.brink)).OrderBy(x => x.brink).ToArray();
            // Plans of 2.2 m or more are preferred. One is picked at random among those whose
            // brink is within 0.55 m of the nearest brink.
            if (candidates.Length > 0) { var reachable = candidates.Where(x => x.p.Length >= 2.2f).ToArray(); var selected = reachable.Length > 0 ? reachable : candidates; float bestBrink = selected[0].brink; var nearBrinks = selected.Where(x => x.brink <= bestBrink + .55f).Select(x => x.p).ToArray(); return nearBrinks[UnityEngine.Random.Range(0, nearBrinks.Length)]; }
        }
        var outing = TruckFive(from, self);
        // Outings of 3.5 m or more are preferred, and one is chosen at random.
        if (outing.Count > 0) { var longOutings = outing.Where(p => p.Length >= 3.5f).ToList(); var source = longOutings.Count > 0 ? longOutings : outing; return source[UnityEngine.Random.Range(0, source.Count)]; }
        return Sites.Select(p => Path(from, p, self, CarryGoal.Truck)).Where(p => p != null && p.Length >= 1f).OrderByDescending(p => p.Length).FirstOrDefault();
    }

    /// <summary>
    /// Ranks sites by NavMesh distance to the closest peer, farthest first, and returns the first
    /// plannable route at least 1 m long. Sites unreachable from every peer score infinity and come
    /// first.
    /// </summary>
    internal static CarryPlan Isolate(Vector3 from, Transform self, Vector3[] peers)
    {
        if (peers.Length == 0) return null;
        Map(self);
        foreach (var site in Sites.Select(site => (p: site, distance: peers.Min(q => Distance(q, site)))).OrderByDescending(x => x.distance))
        { var plan = Path(from, site.p, self, CarryGoal.Isolation); if (plan != null && plan.Length >= 1f) return plan; }
        return null;
    }

    /// <summary>
    /// Pit sites closer than 0.95 m (0.9025 squared) to an existing one are not added.
    /// </summary>
    internal static void AddBelow(Vector3 floor) { if (NearPit(floor) && !Pits.Any(p => (p - floor).sqrMagnitude < .9025f)) Pits.Add(floor); }

}
