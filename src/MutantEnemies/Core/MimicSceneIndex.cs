/*
 * Caches the scene's valuables, carts, extraction points and level points as arrays that callers
 * can read freely. The scene-wide searches run only when the supplied clock reaches the scheduled
 * time; until the first refresh, every array is empty.
 */
using System;
using UnityEngine;

namespace Lorrato.MutantEnemies.Core;

// Periodically refreshes snapshots of valuables, carts, extraction points and level points.
internal sealed class MimicSceneIndex
{
    private double _nextRefresh;

    internal ValuableObject[] Valuables { get; private set; } = Array.Empty<ValuableObject>();
    internal PhysGrabCart[] Carts { get; private set; } = Array.Empty<PhysGrabCart>();
    internal ExtractionPoint[] Extractions { get; private set; } = Array.Empty<ExtractionPoint>();
    internal LevelPoint[] LevelPoints { get; private set; } = Array.Empty<LevelPoint>();

    internal void RefreshIfDue(double now)
    {
        if (now < _nextRefresh) return;
        // The next refresh is scheduled from this call's time, not the old deadline, so a late
        // call pushes later refreshes back. Any first call with a time of zero or more refreshes.
        _nextRefresh = now + 1.25;
        // The result order is unspecified.
        Valuables = UnityEngine.Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None);
        Carts = UnityEngine.Object.FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None);
        Extractions = UnityEngine.Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None);
        LevelPoints = UnityEngine.Object.FindObjectsByType<LevelPoint>(FindObjectsSortMode.None);
    }
}
