/*
 * Turns off the native floater attack and its force step when the controller carries a
 * PoltergeistFusion. PossessedRam drives a physical item, or a ghost cube when there is none, from
 * its start toward a point up to 16 units ahead along the ground. It holds still for the first 1.1
 * seconds, then charges and hurts any local player who is swept by its path. The ram destroys
 * itself after 3.2 seconds, or earlier if its source or item is lost.
 */
using HarmonyLib;
using UnityEngine;

namespace Lorrato.MergedEnemyMod;

[HarmonyPatch(typeof(FloaterAttackLogic), "StateMachine")]
internal static class PoltergeistNativeAttackPatch
{
    private static bool Prefix(FloaterAttackLogic __instance)
    {
        // With no controller the native code still runs.
        return __instance.controller == null || __instance.controller.GetComponent<PoltergeistFusion>() == null;
    }
}

[HarmonyPatch(typeof(FloaterAttackLogic), "FixedUpdate")]
internal static class PoltergeistNativeForcePatch
{
    private static bool Prefix(FloaterAttackLogic __instance)
    {
        return __instance.controller == null || __instance.controller.GetComponent<PoltergeistFusion>() == null;
    }
}

public sealed class PossessedRam : MonoBehaviour
{
    private PoltergeistFusion _source;
    private PhysGrabObject _item;
    /// <summary>
    /// Remembers that an item was given, so losing or grabbed items end the ram.
    /// </summary>
    private bool _physical;
    private Vector3 _origin;
    private Vector3 _destination;
    /// <summary>
    /// Position from the last frame; hits are tested along the segment from it to the current
    /// position.
    /// </summary>
    private Vector3 _previous;
    private double _time;
    private LineRenderer _tether;
    private GameObject _ghost;

    internal void Initialize(PoltergeistFusion source, PhysGrabObject item, Vector3 start, Vector3 target, double time)
    {
        _source = source;
        _item = item;
        _physical = item != null;
        _origin = _previous = start;
        _time = time;
        // Only the horizontal direction is used; the run is the target distance plus 2, capped at
        // 16, so a target 5 units away gives 7.
        Vector3 ahead = target - start; ahead.y = 0f;
        _destination = FusionShared.ClipToDefaultCover(start, ahead.normalized, Mathf.Min(16f, ahead.magnitude + 2f),
            source.Root, 0.15f, 0.18f);
        _tether = ReworkVisual.Line(transform, PoltergeistFusion.AuraColor, 0.07f, source.transform.position, start);
        // A fixed preview of the path, while the tether follows the moving object.
        ReworkVisual.Line(transform, PoltergeistFusion.AuraColor, 0.08f, start, _destination);
        if (item == null) _ghost = ReworkVisual.Shape(transform, PrimitiveType.Cube, start, Vector3.one * 0.65f, PoltergeistFusion.AuraColor);
    }

    private void Update()
    {
        if (_source == null || !_source.Living || _source.Stunned || (_physical && (_item == null || _item.grabbed)))
        {
            Destroy(gameObject);
            return;
        }
        float age = (float)(ReworkAccess.Now - _time);
        // The ghost waits 1.1 seconds and then crosses in 1.5 seconds; at age 1.85 it is halfway.
        Vector3 position = _item != null ? _item.rb.position : Vector3.Lerp(_origin, _destination, Mathf.Clamp01((age - 1.1f) / 1.5f));
        if (_ghost != null) _ghost.transform.position = position;
        _tether.SetPosition(0, _source.transform.position + Vector3.up);
        _tether.SetPosition(1, position);
        // Only the host steers the item's physics; other clients read its rigidbody position.
        if (_source.Host && _item != null)
        {
            _item.OverrideZeroGravity(0.15f);
            FusionShared.BoostThrownImpact(_item, 0f, 0.15f);
            Vector3 target = age < 1.1f ? _origin + Vector3.up * 0.3f : _destination;
            // Holds 0.3 above the start at up to 2 units per second, then seeks the destination at
            // up to 12; a gap of 3 units gives 21, which is clamped to 12.
            Vector3 boundedVelocity = Vector3.ClampMagnitude((target - position) * 7f, age < 1.1f ? 2f : 12f);
            _item.rb.AddForce((boundedVelocity - _item.rb.linearVelocity) * 12f, ForceMode.Acceleration);
        }
        if (age >= 1.1f)
            foreach (var player in FusionShared.AllPlayers())
                if (ReworkAccess.Alive(player) && FusionShared.IsLocalPlayer(player) &&
                    FusionShared.DistanceToSegment(ReworkAccess.Chest(player), _previous, position) <= 1.05f &&
                    ReworkAccess.Clear(position, ReworkAccess.Chest(player), _source.Root) && _source.HitGate.Take(ReworkAccess.PlayerId(player), ReworkAccess.Now, 0.8))
                {
                    FusionShared.HurtOwnedPlayer(player, 50, position, _source.Enemy);
                    // Knockback of 4 away from the start, plus 2 upward.
                    ReworkAccess.Impulse(player, (position - _origin).normalized * 4f + Vector3.up * 2f);
                }
        _previous = position;
        if (age > 3.2f) Destroy(gameObject);
    }
}
