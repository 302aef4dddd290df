/*
 * Immutable record of one carry route: the goal it serves, the path corners, their total length
 * and an optional enemy.
 */
namespace Lorrato.MutantEnemies.Core {
using System;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using Color = UnityEngine.Color;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

internal sealed class CarryPlan {
    internal readonly CarryGoal Goal;
    internal readonly Vector3[] Corners;
    internal readonly float Length;
    internal readonly EnemyParent Enemy;
    /// <summary>
    /// The destination is the last corner, so an empty Corners array throws here.
    /// </summary>
    internal Vector3 Destination => Corners[Corners.Length - 1];
    internal CarryPlan(CarryGoal goal, Vector3[] corners, float length, EnemyParent enemy = null) {
        Goal = goal; Corners = corners; Length = length; Enemy = enemy;
    }
}
}
