/*
 * Finds floor spots on the nav mesh where a robe doll can be placed, and finds retreat spots after
 * placement. ObserveTraffic runs on a timer and credits level path points near moving living
 * players with traffic scores that decay over time. Choose scores path points within reach under
 * several site kinds and picks a cover floor near each strong one. It then makes a weighted random
 * pick and rebuilds the player route segments that ActiveRouteScore later reads. The static
 * helpers share one nav query filter set by UseAgent, and CompletePath and PreviewRoutes overwrite
 * the same NavMeshPath instance.
 */
namespace Lorrato.MutantEnemies.Core;

using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

internal sealed class RobePlacement
{
    /// <summary>
    /// Reads the private "currentState" field of an ExtractionPoint through a Harmony field
    /// reference, so extraction state can be tested without a public accessor.
    /// </summary>
    private static readonly HarmonyLib.AccessTools.FieldRef<ExtractionPoint, ExtractionPoint.State> ExtractionState =
        HarmonyLib.AccessTools.FieldRefAccess<ExtractionPoint, ExtractionPoint.State>("currentState");
    /// <summary>
    /// Last sampled position per player id, used to skip players who have barely moved since the
    /// previous sample.
    /// </summary>
    private readonly Dictionary<int, Vector3> _playerPositions = new();
    /// <summary>
    /// Raw traffic score per path point with the time it was written; Traffic applies the decay
    /// when it is read.
    /// </summary>
    private readonly Dictionary<LevelPoint, (float Score, double Updated)> _traffic = new();
    /// <summary>
    /// Consecutive corner pairs of each player's nav path toward an extraction, rebuilt on every
    /// Choose call.
    /// </summary>
    private readonly List<(Vector3 From, Vector3 To)> _routes = [];
    /// <summary>
    /// Holds at most four sites, oldest first, so repeat placements near them or of the same kind
    /// can be penalised.
    /// </summary>
    private readonly List<RobeSite> _recent = new(4);
    /// <summary>
    /// Shared by PreviewRoutes and CompletePath; each path calculation overwrites the previous
    /// result.
    /// </summary>
    private readonly NavMeshPath _path = new();
    private readonly LoomRooms _rooms = new();
    private double _nextSample;
    private double _nextWorldScan;
    /// <summary>
    /// Minimum distance between a new floor and any unbroken doll, used by BestCover and CanPlant.
    /// </summary>
    private const float TrapSeparation = 11.5f;
    /// <summary>
    /// Static and shared by every instance; queries use a default-valued filter until UseAgent has
    /// been called.
    /// </summary>
    private static NavMeshQueryFilter _agentFilter;
    /// <summary>
    /// Fixed buffer for capsule overlaps; Clear treats a completely filled buffer as blocked.
    /// </summary>
    private static readonly Collider[] Obstructions = new Collider[32];
    private ExtractionPoint[] _cachedExtractions = [];
    private ValuableObject[] _cachedValuables = [];

    internal static void UseAgent(NavMeshAgent agent) =>
        _agentFilter = new NavMeshQueryFilter { agentTypeID = agent.agentTypeID, areaMask = agent.areaMask };

    /// <summary>
    /// Succeeds only for a finite point whose nav-mesh sample lies within 1.1 units and within 1
    /// unit vertically, and which DeathlightRoute.Floor then accepts; on failure floor is left at
    /// default.
    /// </summary>
    internal static bool Floor(Vector3 near, Transform owner, out Vector3 floor)
    {
        floor = default;
        return World.Finite(near) && NavMesh.SamplePosition(near, out NavMeshHit hit, 1.1f, _agentFilter)
            && Mathf.Abs(hit.position.y - near.y) <= 1f
            && DeathlightRoute.Floor(hit.position, owner, out floor);
    }

    internal void ObserveTraffic(double now)
    {
        if (now < _nextSample)
            return;

        // Samples at most once every 0.85 seconds of World.Now.
        _nextSample = now + 0.85;
        List<LevelPoint> points = LevelGenerator.Instance.LevelPathPoints;
        foreach (PlayerAvatar player in World.Players)
        {
            if (!World.Alive(player))
                continue;
            int id = World.Id(player);
            Vector3 at = player.transform.position;
            bool seen = _playerPositions.TryGetValue(id, out Vector3 previous);
            _playerPositions[id] = at;
            // A player who moved less than about 1.34 units (squared distance 1.8) adds no
            // traffic, so standing still does not build a score.
            if (seen && (at - previous).sqrMagnitude < 1.8f)
                continue;
            LevelPoint point = NearestPoint(points, at, 4.5f);
            if (point == null)
                continue;
            // Adds 1 to the decayed score and caps it at 6. Example: a score of 4 written 32
            // seconds ago reads as 2 and becomes 3.
            _traffic[point] = (Mathf.Min(6f, Traffic(point, now) + 1f), now);
            // The first sighting, or a jump of more than 10 units, gives no trustworthy heading,
            // so neighbours are not credited.
            if (!seen || (at - previous).sqrMagnitude > 100f)
                continue;
            Vector3 direction = (at - previous).normalized;
            foreach (LevelPoint other in point.ConnectedPoints)
            {
                // Neighbours lying within roughly 49 degrees of the heading (cosine above .66) get
                // a smaller 0.45 boost, which anticipates where the player is going.
                if (other != null && Vector3.Dot(direction, (other.transform.position - at).normalized) > .66f)
                    _traffic[other] = (Mathf.Min(6f, Traffic(other, now) + .45f), now);
            }
        }
    }

    /// <summary>
    /// Halves every 32 seconds: a score of 6 reads as 1.5 after 64 seconds.
    /// </summary>
    private float Traffic(LevelPoint point, double now) => _traffic.TryGetValue(point, out (float Score, double Updated) value)
        ? value.Score * Mathf.Pow(.5f, (float)(now - value.Updated) / 32f)
        : 0f;

    internal void Remember(RobeSite site)
    {
        if (_recent.Count == 4)
            _recent.RemoveAt(0);
        _recent.Add(site);
    }

    internal RobeSite? Choose(Vector3 from, Transform owner, IReadOnlyList<RobeDoll> dolls)
    {
        List<LevelPoint> truck = LevelGenerator.Instance.LevelPathPoints;
        // Snaps the start onto the floor; without a floor or path points there is nothing to
        // choose.
        if (!Floor(from, owner, out from) || truck.Count == 0)
            return null;

        double now = World.Now;
        if (now >= _nextWorldScan)
        {
            // Scene-wide object searches run at most every 4 seconds, so the cached arrays can
            // hold destroyed objects, which the null checks below drop.
            _nextWorldScan = now + 4d;
            _cachedExtractions = UnityEngine.Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None);
            _cachedValuables = UnityEngine.Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None);
        }
        PlayerAvatar[] players = World.Players.Where(World.Alive).ToArray();
        List<LevelPoint> startRoom = SemiFunc.LevelPointsGetInStartRoom();
        ExtractionPoint[] extractions = _cachedExtractions.Where(IsPending)
            .OrderBy(point => Vector3.Distance(point.transform.position, from))
            .ToArray();
        // Keeps only valuables within 38 units that are not enemy valuables, are not grabbed and
        // have a positive current price; if the price accessor is null, no valuable qualifies.
        Vector3[] valuables = _cachedValuables.Where(v => v != null
                && (v.transform.position - from).sqrMagnitude < 38f * 38f
                && v.GetComponent<EnemyValuable>() == null
                && v.GetComponent<PhysGrabObject>() is PhysGrabObject grab
                && !grab.grabbed
                && Native.ValuableCurrentPrice?.GetValue(v) is float value
                && value > 0f)
            .Select(v => v.transform.position)
            .ToArray();
        // The start-room points are passed as the fallback destination when no extraction is
        // pending.
        PreviewRoutes(players, extractions, startRoom);
        List<(LevelPoint Point, RobeSiteKind Kind, float Score)> categories = [];
        foreach (LevelPoint point in truck)
        {
            if (point == null)
                continue;
            Vector3 at = point.transform.position;
            float distance = Vector3.Distance(from, at);
            // Skips points closer than 3 or farther than 25 units, points within 9.5 units of an
            // unbroken doll, and points within 3.5 units of the start room.
            if (distance < 3f || distance > 25f || !Spaced(at, dolls, 9.5f)
                || startRoom.Any(p => p != null && (p.transform.position - at).sqrMagnitude < 12.25f))
                continue;
            // With no living players, 30 units is assumed so the player-distance terms still
            // apply.
            float playerDistance = players.Length == 0 ? 30f : players.Min(p => Vector3.Distance(at, p.transform.position));
            if (playerDistance < 2.7f)
                continue;
            float traffic = Traffic(point, now);
            // Points linking to another room score 3.6, and points with three or more links add
            // 1.7.
            float junction = point.ConnectedPoints.Any(other => other != null && other.Room != point.Room) ? 3.6f : 0f;
            if (point.ConnectedPoints.Count >= 3)
                junction += 1.7f;
            float valuablesScore = 0f;
            foreach (Vector3 valuable in valuables)
            {
                float distanceToValuable = Vector3.Distance(valuable, at);
                if (distanceToValuable > 1.65f && distanceToValuable < 6.2f
                    && !World.Blocked(at + Vector3.up * .5f, valuable + Vector3.up * .15f, null))
                    valuablesScore += 1.6f;
                if (valuablesScore >= 5.5f)
                    break;
            }
            float extractionScore = 0f;
            foreach (ExtractionPoint extraction in extractions)
            {
                float distanceToExtraction = Vector3.Distance(at, extraction.transform.position);
                if (distanceToExtraction > 2.7f && distanceToExtraction < 8f
                    && !World.Blocked(at + Vector3.up * .6f, extraction.transform.position + Vector3.up * .8f, null))
                    extractionScore = Mathf.Max(extractionScore, ExtractionState(extraction) == ExtractionPoint.State.Active ? 5.2f : 3.8f);
            }
            float travel = _routes.Any(segment => World.DistanceToSegment(at, segment.From, segment.To) < 2.25f) ? 3.4f : 0f;
            float ambient = traffic * .95f + travel;
            // The side score is always positive, so every surviving point gets at least a SideRoom
            // entry.
            float side = point.Room != null && (traffic > .3f || travel > 0f) ? 3.25f : 1.3f;
            // Peaks when the point is 10 units from the start and 10 from the nearest player.
            // Example: a distance of 16 and a player distance of 4 give 1.7 − 1.08 + 1.2 − 0.54 =
            // 1.28.
            float distanceScore = 1.7f - Mathf.Abs(distance - 10f) * .18f + 1.2f - Mathf.Abs(playerDistance - 10f) * .09f;
            // A point within 6 units of any recent site loses 5.
            if (_recent.Any(previous => (previous.Floor - at).sqrMagnitude < 36f))
                distanceScore -= 5f;
            foreach ((RobeSiteKind kind, float score) in new[]
            {
                (RobeSiteKind.Junction, junction), (RobeSiteKind.Valuables, valuablesScore), (RobeSiteKind.Travel, ambient),
                (RobeSiteKind.Extraction, extractionScore), (RobeSiteKind.SideRoom, side)
            })
            {
                // Junction, Valuables, Travel and Extraction entries appear only when that score
                // was earned.
                if (score <= 0f)
                    continue;
                // A kind already used by an existing doll loses 4.2; otherwise a kind matching the
                // last remembered site loses 2.7.
                float diversity = dolls.Any(doll => doll.SiteKind == kind) ? -4.2f
                    : (_recent.Count > 0 && _recent[^1].Kind == kind ? -2.7f : 0f);
                // Random jitter of up to 2.2 varies the result between calls with the same inputs.
                categories.Add((point, kind, score + distanceScore + diversity + UnityEngine.Random.Range(0f, 2.2f)));
            }
        }

        (LevelPoint Point, RobeSiteKind Kind, float Score)[] candidates = categories.OrderByDescending(c => c.Score).ToArray();
        // Shortlists the top two entries of each kind plus the overall top six; Distinct drops
        // tuples that appear in both lists.
        IEnumerable<(LevelPoint Point, RobeSiteKind Kind, float Score)> finalCandidates = candidates.GroupBy(c => c.Kind)
                .SelectMany(group => group.Take(2))
                .Concat(candidates.Take(6));

        List<(RobeSite Site, float Score)> sites = [];
        // Cover is cached per point, so BestCover and the path check run once even when a point
        // appears under several kinds; null marks a point with no usable cover.
        Dictionary<LevelPoint, (Vector3 Floor, float Score)?> covers = [];
        foreach ((LevelPoint point, RobeSiteKind kind, float score) in finalCandidates.Distinct())
        {
            if (!covers.TryGetValue(point, out (Vector3 Floor, float Score)? cover))
            {
                cover = BestCover(point, owner, players, dolls, startRoom, extractions);
                // The cover must be reachable from the start by a complete path no longer than 37
                // units.
                if (cover.HasValue && !CompletePath(from, cover.Value.Floor, 37f))
                    cover = null;
                covers.Add(point, cover);
            }
            if (cover.HasValue)
                sites.Add((new RobeSite(cover.Value.Floor, point.transform.position - cover.Value.Floor, kind), score + cover.Value.Score));
        }
        (RobeSite Site, float Score)[] ranked = sites.OrderByDescending(c => c.Score).ToArray();
        if (ranked.Length == 0)
            return null;
        // Keeps sites within 3.6 of the best, for example scores of 8.4 and above when the best is
        // 12. It then picks a random kind and a random site among that kind's top four, so each
        // kind in range is equally likely however many sites it has.
        float threshold = ranked[0].Score - 3.6f;
        IGrouping<RobeSiteKind, (RobeSite Site, float Score)>[] tiers = ranked.Where(c => c.Score >= threshold).GroupBy(c => c.Site.Kind)
            .ToArray();
        (RobeSite Site, float Score)[] finalists = tiers[UnityEngine.Random.Range(0, tiers.Length)].Take(4).ToArray();
        return finalists[UnityEngine.Random.Range(0, finalists.Length)].Site;
    }

    /// <summary>
    /// Idle, ButtonPress and Active count as pending; null or destroyed points do not.
    /// </summary>
    private static bool IsPending(ExtractionPoint point) => point != null
        && ExtractionState(point) is ExtractionPoint.State.Idle or ExtractionPoint.State.ButtonPress or ExtractionPoint.State.Active;

    private void PreviewRoutes(PlayerAvatar[] players, ExtractionPoint[] extractions, List<LevelPoint> truck)
    {
        _routes.Clear();
        foreach (PlayerAvatar player in players)
        {
            Vector3 from = player.transform.position;
            // An active extraction is preferred; otherwise the pending one nearest to this player
            // is used.
            ExtractionPoint extraction = extractions.FirstOrDefault(point => ExtractionState(point) == ExtractionPoint.State.Active)
                ?? extractions.OrderBy(point => (point.transform.position - from).sqrMagnitude).FirstOrDefault();
            Vector3? destination = extraction != null ? extraction.transform.position : truck.FirstOrDefault(p => p != null)?.transform.position;
            // Players or destinations off the nav mesh, and paths that are not complete, add no
            // segments.
            if (destination.HasValue && NavMesh.SamplePosition(from, out NavMeshHit source, 2.1f, _agentFilter)
                && NavMesh.SamplePosition(destination.Value, out NavMeshHit target, 3f, _agentFilter)
                && NavMesh.CalculatePath(source.position, target.position, _agentFilter, _path)
                && _path.status == NavMeshPathStatus.PathComplete)
            {
                Vector3[] corners = _path.corners;
                for (int i = 1; i < corners.Length; i++)
                    _routes.Add((corners[i - 1], corners[i]));
            }
        }
    }

    /// <summary>
    /// Tries eight directions 45 degrees apart from a random heading, alternating radii of 1.75 and
    /// 2.65 units around the point. A candidate must be spaced from dolls, at least 3.5 units from
    /// the start room and about 2.85 units from extractions, visible from the point, clear, and
    /// hidden from every player.
    /// </summary>
    private static (Vector3 Floor, float Score)? BestCover(LevelPoint point, Transform owner, PlayerAvatar[] players,
        IReadOnlyList<RobeDoll> dolls, List<LevelPoint> truck, ExtractionPoint[] extractions)
    {
        Vector3 at = point.transform.position;
        float first = UnityEngine.Random.Range(0f, 360f);
        (Vector3, float)? selected = null;
        for (int i = 0; i < 8; i++)
        {
            Vector3 direction = Quaternion.Euler(0f, first + 45f * i, 0f) * Vector3.forward;
            if (Floor(at + direction * (i % 2 == 0 ? 1.75f : 2.65f), owner, out Vector3 floor) && Spaced(floor, dolls, TrapSeparation)
                && !truck.Any(p => p != null && (p.transform.position - floor).sqrMagnitude < 12.25f)
                && !extractions.Any(p => (p.transform.position - floor).sqrMagnitude < 8.1225f)
                && !World.Blocked(at + Vector3.up * .5f, floor + Vector3.up * .58f, owner)
                && Clear(floor, owner, null, true)
                && !players.Any(player => Exposed(floor, player)))
            {
                // Favours a wall 1.5 units further along the same direction (2.1) plus 0.37 per
                // unit from the point; on a tie the earlier direction is kept.
                float score = (World.Blocked(floor + Vector3.up * .65f, floor + direction * 1.5f + Vector3.up * .65f, owner) ? 2.1f : 0f)
                    + (floor - at).magnitude * .37f;
                if (selected == null || score > selected.Value.Item2)
                    selected = (floor, score);
            }
        }
        return selected;
    }

    private static bool Exposed(Vector3 floor, PlayerAvatar player)
    {
        float distance = Vector3.Distance(floor, player.transform.position);
        // Any player within 2.9 units exposes the floor; from 2.9 to 8 units it is exposed only
        // with a clear line from the player's chest.
        return distance < 2.9f || (distance < 8f && !World.Blocked(World.Chest(player), floor + Vector3.up * .62f, null));
    }

    internal static bool CanPlant(Vector3 floor, Vector3 from, Transform owner, IReadOnlyList<RobeDoll> dolls)
    {
        // Applies the same spacing, clearance and exposure rules as BestCover, and also requires a
        // clear line from the planting position.
        return Spaced(floor, dolls, TrapSeparation) && Clear(floor, owner, null, true)
            && !World.Blocked(from + Vector3.up * .55f, floor + Vector3.up * .55f, owner)
            && !World.Players.Any(player => World.Alive(player) && Exposed(floor, player));
    }

    internal Vector3? Retreat(Vector3 floor, Vector3 from)
    {
        // Falls back to the trap floor when the caller's position is not within 1.4 units of the
        // nav mesh.
        from = NavMesh.SamplePosition(from, out NavMeshHit start, 1.4f, _agentFilter) ? start.position : floor;
        RoomVolume room = _rooms.At(floor, null);
        foreach (LevelPoint point in LevelGenerator.Instance.LevelPathPoints
                .Where(point =>
                {
                    if (point == null)
                        return false;
                    float distance = (point.transform.position - floor).sqrMagnitude;
                    // Squared bounds limit candidates to 6.5 to 21 units from the floor.
                    return distance > 42.25f && distance < 441f;
                })
                .OrderByDescending(point =>
                {
                    Vector3 targetPoint = point.transform.position;
                    float distance = World.Players.Where(World.Alive).Select(player => (targetPoint - player.transform.position).magnitude).DefaultIfEmpty(18f).Min();
                    // Ranks candidates by +10 for leaving the trap's room, up to 8.55 for distance
                    // from the nearest living player (18 units if there are none), minus 0.55 per
                    // unit away from an ideal 10.
                    return (room != null && point.Room != room ? 10f : 0f) + Mathf.Min(distance, 19f) * .45f
                        - Mathf.Abs((targetPoint - floor).magnitude - 10f) * .55f;
                })
                .Take(16))
        {
            // Only the 16 best are tried, and the first with a complete path of at most 28 units
            // wins.
            if (NavMesh.SamplePosition(point.transform.position, out NavMeshHit hit, 1.1f, _agentFilter) && CompletePath(from, hit.position, 28f))
                return hit.position;
        }
        return null;
    }

    internal bool CanRecover(Vector3 from, Vector3 floor, Transform owner) => Floor(from, owner, out Vector3 start)
        && CompletePath(start, floor, 28f);

    /// <summary>
    /// The new floor must beat the old one by at least 1.65, which stops small gains from causing a
    /// move.
    /// </summary>
    internal bool BetterTraffic(Vector3 oldFloor, Vector3 newFloor) => ActiveRouteScore(newFloor) >= ActiveRouteScore(oldFloor) + 1.65f;

    private float ActiveRouteScore(Vector3 at)
    {
        float score = 0f;
        foreach (LevelPoint point in LevelGenerator.Instance.LevelPathPoints)
        {
            // Takes the highest decayed traffic of path points within 6 units that have a clear
            // line, then adds 2.4 if the floor is within 4.8 units of a route segment.
            if (point != null && (at - point.transform.position).sqrMagnitude <= 36f
                && !World.Blocked(at + Vector3.up * .6f, point.transform.position + Vector3.up * .6f, null))
                score = Mathf.Max(score, Traffic(point, World.Now));
        }
        bool route = _routes.Any(segment => World.DistanceToSegment(at, segment.From, segment.To) < 4.8f);
        return score + (route ? 2.4f : 0f);
    }

    private bool CompletePath(Vector3 from, Vector3 to, float max)
    {
        // Sums the corner-to-corner lengths of the complete path and overwrites the shared _path.
        if (!NavMesh.CalculatePath(from, to, _agentFilter, _path) || _path.status != NavMeshPathStatus.PathComplete)
            return false;
        Vector3[] corners = _path.corners;
        float length = 0f;
        for (int i = 1; i < corners.Length; i++)
            length += Vector3.Distance(corners[i - 1], corners[i]);
        return length <= max;
    }

    private static LevelPoint NearestPoint(IEnumerable<LevelPoint> points, Vector3 at, float range)
    {
        float best = range * range;
        LevelPoint selected = null;
        foreach (LevelPoint point in points)
        {
            if (point == null)
                continue;
            float distance = (point.transform.position - at).sqrMagnitude;
            // The strict comparison keeps the first of equally near points and returns null when
            // none is inside range.
            if (distance >= best)
                continue;
            best = distance;
            selected = point;
        }
        return selected;
    }

    /// <summary>
    /// Broken dolls do not count against spacing.
    /// </summary>
    private static bool Spaced(Vector3 floor, IReadOnlyList<RobeDoll> dolls, float distance) => !dolls.Any(doll => !doll.Broken
        && (doll.Floor - floor).sqrMagnitude < distance * distance);

    internal static bool TryArrival(Vector3 near, Transform owner, Transform doll, out Vector3 floor, bool forDoll = false)
    {
        // Tries the exact spot first, then a ring of eight spots 1.5 units out.
        if (TryOffset(near, Vector3.zero, owner, doll, forDoll, out floor))
            return true;
        for (int i = 0; i < 8; i++)
        {
            Vector3 offset = Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward * 1.5f;
            if (TryOffset(near, offset, owner, doll, forDoll, out floor))
                return true;
        }
        return false;
    }

    internal static bool TryEchoNear(Vector3 near, Transform owner, Transform doll, out Vector3 floor)
    {
        for (int i = 0; i < 8; i++)
        {
            // Starts 90 degrees to the side of the owner's facing and needs a result at least 1.2
            // units from near; it falls back to TryArrival only when no doll transform was given.
            Vector3 offset = Quaternion.Euler(0f, 90f + i * 45f, 0f) * owner.forward * 1.8f;
            if (TryOffset(near, offset, owner, doll, false, out floor) && (floor - near).sqrMagnitude >= 1.2f * 1.2f)
                return true;
        }
        floor = default;
        return doll == null && TryArrival(near, owner, null, out floor);
    }

    private static bool TryOffset(Vector3 origin, Vector3 offset, Transform owner, Transform doll, bool small, out Vector3 floor)
        => Floor(origin + offset, owner, out floor) && Mathf.Abs(floor.y - origin.y) < .8f
            && !World.Blocked(origin + Vector3.up * .65f, floor + Vector3.up * .65f, owner)
            && Clear(floor, owner, doll, small);

    private static bool Clear(Vector3 floor, Transform owner, Transform doll, bool small)
    {
        // The small capsule is 0.32 units wide and reaches 0.62 high; the full one is 0.46 wide
        // and 1.70 high.
        float radius = small ? 0.32f : 0.46f;
        float top = small ? 0.62f : 1.70f;
        int mask = Layers.Grab | Layers.DefaultEnemyPlayerStatic;
        int count = Physics.OverlapCapsuleNonAlloc(floor + Vector3.up * (radius + .11f), floor + Vector3.up * top, radius, Obstructions, mask, QueryTriggerInteraction.Ignore);
        if (count >= Obstructions.Length)
            return false;
        for (int i = 0; i < count; i++)
        {
            Collider collider = Obstructions[i];
            // Colliders belonging to the owner or to the given doll are ignored; any other
            // collider blocks the spot.
            if (collider != null && !collider.transform.IsChildOf(owner) && (doll == null || !collider.transform.IsChildOf(doll)))
                return false;
        }
        return true;
    }
}
