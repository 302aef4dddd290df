using System.Collections.Generic;
using UnityEngine;

namespace Lorrato.MutantEnemies.Core;

/// <summary>
/// What the local player is told about a Big Bang raid, through the game's focus text: the
/// boss's health and stage whenever they change while the player is within UltimateRange, and
/// the meltdown warning when a dead boss begins its last stand.
/// </summary>
internal static class BigBangHud
{
    /// <summary>The meltdown shockwave runs out to 16 m; the warning covers a little more.</summary>
    internal const float MeltdownReach = 18f;
    private static readonly Color Tint = new Color32(251, 67, 138, 255);
    private static readonly List<Mutations.BigBang> Bosses = new();
    private static GameObject _driver;
    private static string _shown = "";

    internal static IReadOnlyList<Mutations.BigBang> Raids => Bosses;
    internal static Vector3 MeltdownAt { get; private set; }
    internal static double MeltdownUntil { get; private set; } = -1;

    internal static void Register(Mutations.BigBang boss)
    {
        // Destroyed bosses compare equal to null and are dropped on every change.
        Bosses.RemoveAll(b => b == null);
        if (boss == null || Bosses.Contains(boss)) return;
        Bosses.Add(boss);
        if (_driver != null) return;
        _driver = new GameObject("Big Bang raid HUD");
        Object.DontDestroyOnLoad(_driver);
        _driver.AddComponent<Driver>();
    }

    internal static void Unregister(Mutations.BigBang boss)
    {
        Bosses.Remove(boss);
        Bosses.RemoveAll(b => b == null);
        if (Bosses.Count == 0) _shown = "";
    }

    /// <summary>Seconds is how long the last stand runs before it settles (6.5 s).</summary>
    internal static void NotifyMeltdown(Vector3 at, float seconds)
    {
        MeltdownAt = at;
        MeltdownUntil = World.Now + Mathf.Max(0f, seconds);
        PlayerAvatar local = Local();
        if (local != null && MeltdownNear(local.transform.position))
            SemiFunc.UIFocusText(MutantLanguage.Text("Meltdown! Get clear of the Big Bang"), Tint, Color.black, seconds);
    }

    internal static bool MeltdownNear(Vector3 point) =>
        World.Now < MeltdownUntil && (point - MeltdownAt).sqrMagnitude <= MeltdownReach * MeltdownReach;

    internal static string Status(int health, int maximum, int stage) =>
        MutantLanguage.Text("Big Bang") + "  " + Mathf.Max(0, health) + " / " + maximum + "  " +
        MutantLanguage.Text("Phase") + " " + (stage + 1);

    private static PlayerAvatar Local()
    {
        foreach (PlayerAvatar player in World.Players)
            if (player != null && World.IsLocal(player) && World.Alive(player)) return player;
        return null;
    }

    /// <summary>
    /// The nearest living raid in range is shown only when its line changes, so the focus text
    /// is not refreshed every frame.
    /// </summary>
    private static void Refresh()
    {
        PlayerAvatar local = Local();
        if (local == null || Bosses.Count == 0) return;
        Mutations.BigBang nearest = null;
        float best = Mutations.BigBang.UltimateRange * Mutations.BigBang.UltimateRange;
        foreach (Mutations.BigBang boss in Bosses)
        {
            if (boss == null || boss.Dead || boss.RaidMaximum <= 0) continue;
            float distance = (boss.Center - local.transform.position).sqrMagnitude;
            if (distance < best) { best = distance; nearest = boss; }
        }
        if (nearest == null) return;
        string line = Status(nearest.RaidHealth, nearest.RaidMaximum, nearest.RaidStage);
        if (line == _shown) return;
        _shown = line;
        SemiFunc.UIFocusText(line, Tint, Color.black, 2f);
    }

    private sealed class Driver : MonoBehaviour
    {
        private void Update() => Refresh();
    }
}
