/*
 * GluttonMealGrowth bundles what one meal adds in points, damage, mass and HP.
 * GluttonReturnedValuable marks an item as off limits for eating while an AnimalFusion holds it,
 * or until a time on the ReworkAccess.Now clock. While held, it renews OverrideDeactivate for 0.5
 * s every frame.
 */
using System;
using System.Linq;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

namespace Lorrato.MergedEnemyMod;

internal readonly struct GluttonMealGrowth
{
    internal readonly int Points, Damage, Hp;
    internal readonly float Mass;
    internal GluttonMealGrowth(int points, int damage, float mass, int hp) { Points = points; Damage = damage; Mass = mass; Hp = hp; }
}

internal sealed class GluttonReturnedValuable : MonoBehaviour
{
    internal double EatAllowedAt;
    AnimalFusion _swallowedBy;
    PhysGrabObject _item;

    /// <summary>
    /// Protected while a swallower is set, or while ReworkAccess.Now is before EatAllowedAt.
    /// </summary>
    internal static bool IsProtected(PhysGrabObject item) => item.GetComponent<GluttonReturnedValuable>() is { } marker && (marker._swallowedBy != null || ReworkAccess.Now < marker.EatAllowedAt);
    internal static void Hold(PhysGrabObject item, AnimalFusion owner) { var marker = Get(item); marker._item = item; marker._swallowedBy = owner; item.OverrideDeactivate(0.5f); }
    /// <summary>
    /// Only the holder that set the marker can clear it. Calls from any other owner change nothing.
    /// </summary>
    internal static void Release(PhysGrabObject item, AnimalFusion owner) { var marker = item.GetComponent<GluttonReturnedValuable>(); if (marker != null && marker._swallowedBy == owner) marker._swallowedBy = null; }
    static GluttonReturnedValuable Get(PhysGrabObject item) => item.GetComponent<GluttonReturnedValuable>() ?? item.gameObject.AddComponent<GluttonReturnedValuable>();
    /// <summary>
    /// Taking the maximum means a later, shorter protection never cuts an earlier one short.
    /// </summary>
    internal static void Protect(PhysGrabObject item, double until) { var marker = Get(item); marker.EatAllowedAt = System.Math.Max(marker.EatAllowedAt, until); }
    void Update() { if (_swallowedBy != null && _item != null) _item.OverrideDeactivate(0.5f); }
}
