using System.Collections.Generic;
using UnityEngine;

namespace Lorrato.MutantEnemies.Core;

/// <summary>One strand a Wrangler strung across a corridor, 0.3 m above the floor.</summary>
internal sealed class WranglerTrap
{
    internal readonly Mutations.Wrangler Owner;
    internal readonly int Id;
    internal readonly Vector3 A, B;
    internal readonly LineRenderer Strand;
    internal Vector3 Mid => (A + B) * 0.5f;

    internal WranglerTrap(Mutations.Wrangler owner, int id, Vector3 a, Vector3 b, LineRenderer strand)
    {
        Owner = owner; Id = id; A = a; B = b; Strand = strand;
    }
}

/// <summary>
/// Every strand in the level, shared by all Wranglers. Each peer keeps its own list from the
/// place and trip events, so ids are only unique per owner.
/// </summary>
internal static class WranglerTraps
{
    /// <summary>How close to the strand, across the floor, a body must pass to catch it.</summary>
    internal const float TripReach = 0.35f;
    internal static readonly List<WranglerTrap> List = new List<WranglerTrap>();
    internal static int Count => List.Count;

    internal static int CountFor(Mutations.Wrangler owner)
    {
        int count = 0;
        foreach (WranglerTrap trap in List) if (trap.Owner == owner) count++;
        return count;
    }

    internal static void Add(Mutations.Wrangler owner, int id, Vector3 a, Vector3 b, Material skin)
    {
        // A repeated place event keeps the first strand.
        if (Find(owner, id) != null) return;
        var go = new GameObject("Wrangler trap strand " + id);
        if (owner != null) UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(go, owner.gameObject.scene);
        LineRenderer line = go.AddComponent<LineRenderer>();
        line.useWorldSpace = true;
        line.positionCount = 2;
        line.SetPosition(0, a);
        line.SetPosition(1, b);
        line.widthMultiplier = 0.035f;
        line.sharedMaterial = skin;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        List.Add(new WranglerTrap(owner, id, a, b, line));
    }

    internal static WranglerTrap Find(Mutations.Wrangler owner, int id)
    {
        foreach (WranglerTrap trap in List) if (trap.Owner == owner && trap.Id == id) return trap;
        return null;
    }

    internal static void Remove(Mutations.Wrangler owner, int id)
    {
        for (int i = List.Count - 1; i >= 0; i--)
            if (List[i].Owner == owner && List[i].Id == id) Drop(i);
    }

    internal static void RemoveAll(Mutations.Wrangler owner)
    {
        for (int i = List.Count - 1; i >= 0; i--)
            if (List[i].Owner == owner) Drop(i);
    }

    /// <summary>True when another strand's middle lies within radius of the centre.</summary>
    internal static bool Crowded(Vector3 centre, float radius)
    {
        foreach (WranglerTrap trap in List)
            if ((trap.Mid - centre).sqrMagnitude < radius * radius) return true;
        return false;
    }

    /// <summary>
    /// A body standing at feet trips the strand when it is within TripReach of it across the
    /// floor and the strand runs from 0.1 m below its feet to 0.5 m above them.
    /// </summary>
    internal static bool Trips(WranglerTrap trap, Vector3 feet)
    {
        float height = trap.Mid.y - feet.y;
        if (height < -0.1f || height > 0.5f) return false;
        Vector3 a = trap.A, b = trap.B;
        a.y = b.y = feet.y;
        return World.DistanceToSegment(feet, a, b) <= TripReach;
    }

    /// <summary>Drops strands whose Wrangler is gone, and strands destroyed with their scene.</summary>
    internal static void Prune()
    {
        for (int i = List.Count - 1; i >= 0; i--)
            if (List[i].Owner == null || List[i].Strand == null) Drop(i);
    }

    private static void Drop(int index)
    {
        WranglerTrap trap = List[index];
        List.RemoveAt(index);
        if (trap.Strand != null) Object.Destroy(trap.Strand.gameObject);
    }
}
