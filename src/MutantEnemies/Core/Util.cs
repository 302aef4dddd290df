/*
 * Provides shared helpers. Log wraps a BepInEx log that does nothing until Source is assigned, and
 * can warn only once per key. World answers questions about authority, time, players and level
 * geometry. Its raycasts use only the Default layer mask through one static hit buffer. Its math
 * helpers fall back safely on zero-length vectors.
 */
namespace Lorrato.MutantEnemies.Core;

using BepInEx.Logging;
using Photon.Pun;
using System.Collections.Generic;
using UnityEngine;
using static Native;

public static class Log
{
    internal static ManualLogSource Source;
    /// <summary>
    /// Keys stay here until Prune clears them, after which each key can warn again.
    /// </summary>
    static readonly HashSet<string> Seen = new();
    public static void Info(string message) { Source?.LogInfo(message); }
    public static void Warn(string message) { Source?.LogWarning(message); }
    public static void Error(string message) { Source?.LogError(message); }
    public static void Debug(string message) { Source?.LogDebug(message); }
    /// <summary>Warn once, even across repeated spawns or patch failures.</summary>
    public static void Once(string key, string message)
    { if (Seen.Add(key)) Warn(message); }
    internal static void Prune() => Seen.Clear();
}

/// <summary>The host is authoritative; every peer keeps local players and level collision.</summary>
public static class World
{
    static readonly List<PlayerAvatar> NoPlayers = new();
    static readonly RaycastHit[] Hits = new RaycastHit[32];
    static int _solid = -1;
    /// <summary>
    /// The layer mask is read on first use and then cached. A value of -1 means it has not been
    /// read yet.
    /// </summary>
    static int Solid => _solid < 0 ? _solid = Layers.Default : _solid;

    public static bool Host => SemiFunc.IsMasterClientOrSingleplayer();

    /// <summary>Authoritative time for host and clients alike.</summary>
    public static double Now => SemiFunc.IsMultiplayer() ? PhotonNetwork.Time : Time.timeAsDouble;

    /// <summary>
    /// With no director or player list, a shared empty list is returned instead of null.
    /// </summary>
    public static List<PlayerAvatar> Players
    { get { var d = GameDirector.instance; return d != null && d.PlayerList != null ? d.PlayerList : NoPlayers; } }

    /// <summary>
    /// A player counts as alive when the PlayerDisabled value, read through Get with a default of
    /// false, is false.
    /// </summary>
    public static bool Alive(PlayerAvatar player) => player != null && !Get(PlayerDisabled, player, false);
    /// <summary>
    /// In singleplayer every player is local. In multiplayer only the avatar whose photon view is
    /// ours is local.
    /// </summary>
    public static bool IsLocal(PlayerAvatar player)
        => !SemiFunc.IsMultiplayer() || (player.photonView != null && player.photonView.IsMine);
    /// <summary>
    /// Falls back to the Unity instance ID when there is no view or the ViewID is 0. Player(int)
    /// depends on this same rule to match IDs.
    /// </summary>
    public static int Id(PlayerAvatar player)
        => player.photonView != null && player.photonView.ViewID != 0 ? player.photonView.ViewID
           : player.GetInstanceID();
    public static PlayerAvatar Player(int id)
    {
        foreach (var player in Players)
            if (player != null && Id(player) == id) return player;
        return null;
    }

    public static Vector3 Chest(PlayerAvatar player)
        => player.transform.position + Vector3.up * 0.8f;

    /// <summary>Apply monster damage only on a living player's owning client.</summary>
    public static void Hurt(PlayerAvatar player, int damage, Enemy source)
    {
        // Damage is applied only on the owning client, so each hit counts once across peers.
        if (damage <= 0 || !IsLocal(player) || !Alive(player) || player.playerHealth == null)
            return;
        // The source index stays -1 when the source has no EnemyParent or is not in
        // enemiesSpawned.
        int sourceIndex = -1;
        EnemyParent parent = source != null ? source.GetComponentInParent<EnemyParent>() : null;
        if (parent != null && EnemyDirector.instance != null)
            sourceIndex = EnemyDirector.instance.enemiesSpawned.IndexOf(parent);
        player.playerHealth.Hurt(damage, false, sourceIndex);
    }

    /// <summary>True when hostile level geometry sits between two world points.</summary>
    public static bool Blocked(Vector3 from, Vector3 to, Transform ignore = null)
    {
        Vector3 delta = to - from;
        float distance = delta.magnitude;
        // Points within 0.01 of each other are never blocked.
        if (distance <= 0.01f) return false;
        int count = Physics.RaycastNonAlloc(from, delta / distance, Hits, distance, Solid,
                                           QueryTriggerInteraction.Ignore);
        // A full buffer counts as blocked.
        if (count >= Hits.Length) return true;
        for (int i = 0; i < count; i++)
        {
            RaycastHit hit = Hits[i];
            // Hits within 0.08 of the start or 0.18 of the end are ignored. Surfaces touching
            // either endpoint therefore don't block.
            if (hit.collider == null || hit.distance <= 0.08f || distance - hit.distance <= 0.18f) continue;
            if (ignore != null && hit.collider.transform.IsChildOf(ignore)) continue;
            return true;
        }
        return false;
    }

    public static Vector3 Reach(Vector3 from, Vector3 direction, float distance, Transform ignore = null)
    {
        if (direction.sqrMagnitude < 0.0001f || distance <= 0f) return from;
        direction.Normalize();
        int count = Physics.RaycastNonAlloc(from, direction, Hits, distance, Solid, QueryTriggerInteraction.Ignore);
        // A full buffer returns the start point, meaning no movement.
        if (count >= Hits.Length) return from;
        float legal = distance;
        for (int i = 0; i < count; i++)
        {
            RaycastHit hit = Hits[i];
            if (hit.collider == null || hit.distance <= 0.08f) continue;
            if (ignore != null && hit.collider.transform.IsChildOf(ignore)) continue;
            // Movement stops 0.18 short of the nearest blocking hit and never goes backward past
            // the start.
            legal = Mathf.Min(legal, Mathf.Max(0f, hit.distance - 0.18f));
        }
        return from + direction * legal;
    }

    /// <summary>Distance from P to the closest point on segment AB.</summary>
    public static float DistanceToSegment(Vector3 point, Vector3 a, Vector3 b)
    {
        Vector3 ab = b - a;
        float lengthSq = ab.sqrMagnitude;
        // A segment of near-zero length is treated as the point a.
        if (lengthSq < 0.0001f) return Vector3.Distance(point, a);
        // Example: a=(0,0,0), b=(4,0,0) and p=(2,3,0) project to t=0.5, giving distance 3.
        return Vector3.Distance(point, a + ab * Mathf.Clamp01(Vector3.Dot(point - a, ab) / lengthSq));
    }

    /// <summary>Reject NaN/Infinity so corrupt host data can't move or scale the enemy.</summary>
    public static bool Finite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);
    public static bool Finite(Vector3 v) => Finite(v.x) && Finite(v.y) && Finite(v.z);

    /// <summary>A rotation safe for any forward/up (never zero, NaN, or parallel).</summary>
    public static Quaternion SafeLook(Vector3 forward, Vector3 up, Vector3 fallbackForward = default)
    {
        Vector3 f = forward.sqrMagnitude > 1e-4f ? forward.normalized
                  : fallbackForward.sqrMagnitude > 1e-4f ? fallbackForward.normalized : Vector3.forward;
        Vector3 upN = up.sqrMagnitude > 1e-4f ? up.normalized : Vector3.up;
        // When forward and up are nearly parallel, the world up axis replaces up. If forward is
        // itself mostly vertical, world forward is used instead.
        if (Mathf.Abs(Vector3.Dot(f, upN)) > 0.99f)
            upN = Mathf.Abs(f.y) < 0.9f ? Vector3.up : Vector3.forward;
        return Quaternion.LookRotation(f, upN);
    }

    /// <summary>A yaw-only look.</summary>
    public static Quaternion FlatLook(Vector3 forward, Vector3 fallbackForward = default)
    {
        forward.y = 0f;
        // If forward has almost no horizontal part, the flattened fallback is used. If that is
        // empty too, the look falls back to Vector3.forward.
        if (forward.sqrMagnitude <= 1e-4f) { fallbackForward.y = 0f; forward = fallbackForward; }
        return Quaternion.LookRotation(forward.sqrMagnitude > 1e-4f ? forward.normalized : Vector3.forward,
                                       Vector3.up);
    }
}
