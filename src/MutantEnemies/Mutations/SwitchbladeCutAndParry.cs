/*
 * Draws and guards a Switchblade's cut and parry. SwitchbladeCutVisual shows a preview line that
 * widens during the tell, then EnterDash swaps it for two crossing ribbons that fade out.
 * SwitchbladeParryVisual expands a golden ring and destroys itself after 0.38 seconds. Both time
 * their effects against World.Now from the start times they are given. Harmony prefixes let a
 * Switchblade take over the tumble state, report host-side damage to it before Hurt runs, and stop
 * guarded colliders from hitting while their owner masks native hits.
 */
using System.Reflection.Emit;
using HarmonyLib;
using Lorrato.MutantEnemies.Core;
using Photon.Pun;
using UnityEngine;

namespace Lorrato.MutantEnemies.Mutations;

/// <summary>
/// Tags a hurt collider with its Switchblade, whose MaskNativeHit decides in the CanHit prefix
/// below whether the collider may hit.
/// </summary>
internal sealed class SwitchbladeEdgeGuard : MonoBehaviour { internal Switchblade Owner; }

public sealed class SwitchbladeCutVisual : MonoBehaviour
{
    private LineRenderer _line, _ribbonA, _ribbonB;
    private Vector3 _a, _b; private double _start; private float _tell; private bool _dashing;
    private bool _reversal; private double _dashStart; private float _dashDur;
    internal void Begin(Vector3 a, Vector3 b, double start, float tell, bool isReversal)
    {
        _a = a; _b = b; _start = start; _tell = tell; _dashing = false; _reversal = isReversal;
        // The line is created on the first Begin and reused afterwards, so its colour comes from
        // the isReversal of that first call; later calls only re-enable and move it.
        _line ??= SwitchbladeArt.Ribbon(transform, "Cutline preview", 0.14f,
            isReversal ? new Color(1f, 0.92f, 0.55f, 0.95f) : new Color(1f, 0.34f, 0.16f, 0.92f));
        _line.enabled = true;
        _line.SetPosition(0, a + Vector3.up * 0.08f);
        _line.SetPosition(1, b + Vector3.up * 0.08f);
    }

    internal void EnterDash(double start, float duration, bool isReversal)
    {
        _dashing = true; _dashStart = start; _dashDur = Mathf.Max(0.12f, duration); _reversal = isReversal;

        Vector3 dashDir = (_b - _a).normalized;
        // perp is the horizontal side direction. Ribbon A runs from high on one side at _a to low
        // on the other at _b, and B does the reverse, so the two cross midway.
        Vector3 perp = Vector3.Cross(Vector3.up, dashDir);
        Color ribbonColor = isReversal
            ? new Color(1f,    0.94f, 0.62f, 1f)
            : new Color(1f,    0.42f, 0.18f, 0.98f);

        _ribbonA ??= SwitchbladeArt.Ribbon(transform, "Slash ribbon A", 0.24f, ribbonColor);
        _ribbonB ??= SwitchbladeArt.Ribbon(transform, "Slash ribbon B", 0.24f, ribbonColor);

        _ribbonA.enabled = _ribbonB.enabled = true;
        _ribbonA.SetPosition(0, _a + Vector3.up * 0.55f + perp * 0.32f);
        _ribbonA.SetPosition(1, _b + Vector3.up * 0.15f - perp * 0.32f);
        _ribbonB.SetPosition(0, _a + Vector3.up * 0.15f - perp * 0.32f);
        _ribbonB.SetPosition(1, _b + Vector3.up * 0.55f + perp * 0.32f);
    }

    private void Update()
    {
        if (!_dashing)
        {
            if (_line != null)
            {
                // k rises from 0 to 1 over the tell, with the tell floored at 0.05 to avoid
                // dividing by zero. A normal line therefore grows from 0.14*0.65=0.091 to
                // 0.14*1.2=0.168 wide.
                float k = Mathf.Clamp01((float)(World.Now - _start) / Mathf.Max(0.05f, _tell));
                _line.widthMultiplier = (_reversal ? 0.2f : 0.14f) * (0.65f + 0.55f * k);
            }
            return;
        }
        float elapsed = (float)(World.Now - _dashStart);
        // All widths fade together over the dash plus 0.22 seconds; with a 0.3 second dash they
        // reach zero 0.52 seconds after _dashStart.
        float fade    = 1f - Mathf.Clamp01(elapsed / (_dashDur + 0.22f));
        if (_line     != null) _line.widthMultiplier  = 0.10f * fade;
        if (_ribbonA  != null) _ribbonA.widthMultiplier = 0.26f * fade;
        if (_ribbonB  != null) _ribbonB.widthMultiplier = 0.26f * fade;
    }
}

public sealed class SwitchbladeParryVisual : MonoBehaviour
{
    private LineRenderer _ring; private readonly Vector3[] _pts = new Vector3[24];
    private Vector3 _center; private double _start;
    internal void Begin(Vector3 center, double start)
    {
        _center = center + Vector3.up * 0.5f; _start = start;
        _ring = SwitchbladeArt.Ribbon(transform, "Parry golden flare", 0.16f, SwitchbladeArt.MoltenGold);
        _ring.loop = true; _ring.useWorldSpace = true; _ring.positionCount = _pts.Length;
        Pose(0.25f);
    }
    private void Pose(float r)
    {
        for (int i = 0; i < _pts.Length; i++)
        {
            float a = i * Mathf.PI * 2f / _pts.Length;
            // The sine of 3a lifts and dips the ring three times by up to 0.08.
            _pts[i] = _center + new Vector3(Mathf.Cos(a) * r, Mathf.Sin(a * 3f) * 0.08f, Mathf.Sin(a) * r);
        }
        _ring.SetPositions(_pts);
    }
    private void Update()
    {
        float age = (float)(World.Now - _start), duration = 0.38f;
        if (age > duration) { Object.Destroy(gameObject); return; }
        // The radius grows from 0.35 to 1.75 while the width falls from 0.16 to zero.
        float k = age / duration; Pose(Mathf.Lerp(0.35f, 1.75f, k));
        _ring.widthMultiplier = 0.16f * (1f - k);
    }
}

[HarmonyPatch(typeof(EnemyTumbler), "StateTumble")]
internal static class SwitchbladeTumblePatch
{
    private static bool Prefix(EnemyTumbler __instance)
    {
        var blade = __instance.GetComponent<Switchblade>();
        // With no Switchblade the test is null != true, so the native tumble runs; it is skipped
        // only when NativeStep returns true.
        return blade?.NativeStep() != true;
    }
}

[HarmonyPatch(typeof(EnemyHealth), "Hurt")]
internal static class SwitchbladeParryHurtPatch
{
    private static void Prefix(EnemyHealth __instance, int _damage)
    {
        if (!World.Host) return;
        var parent = __instance.GetComponentInParent<EnemyParent>();
        var blade = parent != null ? parent.GetComponentInChildren<Switchblade>() : null;
        if (blade == null) return;
        blade.TryParryHurt(_damage);
    }
}

[HarmonyPatch(typeof(HurtCollider), "CanHit")]
internal static class SwitchbladeNativeEdgePatch
{
    private static bool Prefix(HurtCollider __instance, ref bool __result)
    {
        // Colliders with no guard, a missing owner or no masking keep native behaviour; otherwise
        // CanHit reports false without running.
        if (!__instance.TryGetComponent<SwitchbladeEdgeGuard>(out var edge) || edge.Owner == null || !edge.Owner.MaskNativeHit)
            return true;
        __result = false;
        return false;
    }
}
