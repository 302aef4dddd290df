/*
 * Builds and recolors the line renderers the Wesley hazards draw with, and supplies the geometry
 * and lookups they share while running: flat distance, whether the spawning enemy has stopped, and
 * finding a player from a network view ID. Rings are built as unit circles, so callers resize them
 * through localScale alone.
 */
using UnityEngine;

namespace Lorrato.MergedEnemyMod;

internal static class WesleyHazardVisuals
{
    internal static Material CreateMaterial() => MutationArt.NewTellMaterial();

    internal static LineRenderer CreateLine(GameObject owner, Material material, float width)
    {
        var line = owner.AddComponent<LineRenderer>();
        // World-space with two points; callers set both positions themselves.
        line.useWorldSpace = true;
        line.positionCount = 2;
        line.widthMultiplier = width;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        line.receiveShadows = false;
        if (material != null) line.sharedMaterial = material;
        return line;
    }

    internal static LineRenderer CreateRing(GameObject parent, string name, Material material,
        Vector3 center, float radius, float width, Color color)
    {
        var ringObject = new GameObject(name); ringObject.transform.SetParent(parent.transform, false);
        ringObject.transform.position = center + Vector3.up * .05f;
        // The points lie on a unit circle in local space, so this x/z scale sets the radius, and
        // later scale changes resize the ring without rebuilding it.
        ringObject.transform.localScale = new Vector3(radius, 1f, radius);
        var ring = ringObject.AddComponent<LineRenderer>(); ring.useWorldSpace = false; ring.loop = true;
        ring.positionCount = 65; ring.widthMultiplier = width;
        ring.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; ring.receiveShadows = false;
        if (material != null) ring.sharedMaterial = material;
        for (int point = 0; point < ring.positionCount; point++)
        {
            // Point 64 reaches angle 2π and repeats point 0, so the 65 points close the circle.
            float angle = point / 64f * Mathf.PI * 2f;
            ring.SetPosition(point, new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)));
        }
        SetColor(ring, color);
        return ring;
    }

    internal static void SetColor(LineRenderer line, Color color)
    {
        if (line == null) return;
        line.startColor = color; line.endColor = color;
    }

    internal static float HorizontalDistance(Vector3 a, Vector3 b)
    {
        // Heights are dropped: (3,5,4) and (0,0,0) are 5 apart.
        a.y = 0f; b.y = 0f;
        return Vector3.Distance(a, b);
    }

    /// <summary>
    /// A null source is never stopped; with no fusion component the comparison is null rather than
    /// false, so only a present one reporting CanAttack false counts.
    /// </summary>
    internal static bool SourceStopped(Enemy source) =>
        source != null && (source.GetComponentInParent<WesleyMutationFusion>()?.CanAttack == false ||
        !source.isActiveAndEnabled || source.IsStunned() || source.CurrentState == EnemyState.Despawn);

    internal static PlayerAvatar FindPlayer(int viewId)
    {
        foreach (var player in FusionShared.AllPlayers())
        {
            if (player == null) continue;
            // In singleplayer, view ID 0 matches the first non-null player.
            if (viewId == 0 && !SemiFunc.IsMultiplayer()) return player;
            if (player.photonView != null && player.photonView.ViewID == viewId) return player;
        }
        return null;
    }
}
