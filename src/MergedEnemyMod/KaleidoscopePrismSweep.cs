/*
 * Runs a telegraphed three-blade hazard around a fixed centre. Initialize turns the facing into a
 * flat angle, builds one line and one prism per blade, shows a warning ring and draws the idle
 * blades. Each Update advances `_age`, maps it to a sweep fraction, redraws the blades and, once
 * the sweep has begun, tests the wedge each blade crossed since the last frame. Hit players are
 * kept in `_hitPlayers`, and the object destroys itself when the warning and sweep times have both
 * passed.
 */
using Photon.Pun;
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using UnityEngine;
using HarmonyLib;

namespace Lorrato.MergedEnemyMod;

// The kaleidoscope's three blades. After the warning each blade sweeps
// 120 degrees. Every blade is clipped to the first default cover.
public sealed class KaleidoscopePrismSweep : MonoBehaviour
{
    private static readonly Color[] BladeColors =
    {
        new Color(0.05f, 1f, 1f),
        new Color(1f, 0.12f, 0.8f),
        new Color(1f, 0.85f, 0.08f)
    };

    private Vector3 _center;
    private float _baseAngle;
    private float _warning;
    private float _sweepSeconds;
    private float _radius;
    private float _halfWidth;
    private int _damage;
    private Enemy _source;
    private Transform _sourceRoot;
    private readonly LineRenderer[] _blades = new LineRenderer[3];
    private readonly Transform[] _prisms = new Transform[3];
    private float _age;
    private readonly HashSet<int> _hitPlayers = new();

    public void Initialize(Vector3 center, Vector3 forward, float warning,
        float sweepSeconds, float radius, float halfWidth, int damage,
        Enemy source)
    {
        _center = center;
        // The facing is flattened onto the XZ plane; a near-vertical or zero vector falls back to
        // world forward so Normalize and Atan2 get a usable direction.
        forward.y = 0f;
        if (forward.sqrMagnitude < 0.01f)
            forward = Vector3.forward;
        forward.Normalize();
        // Atan2(z, x) measures the angle from +X toward +Z, which is the same convention
        // UpdateBlades uses when it rebuilds directions with cos and sin.
        _baseAngle = Mathf.Atan2(forward.z, forward.x);
        _warning = warning;
        _sweepSeconds = sweepSeconds;
        _radius = radius;
        _halfWidth = halfWidth;
        _damage = damage;
        _source = source;
        _sourceRoot = source?.GetComponentInParent<EnemyParent>()?.transform;

        for (int i = 0; i < _blades.Length; i++)
        {
            _blades[i] = ReworkVisual.Line(transform, BladeColors[i],
                _halfWidth * 2f, new[] { center, center });
            _prisms[i] = MutationArt.Create("prism", transform, center,
                Vector3.one, BladeColors[i]).transform;
        }
        FusionShared.SpawnWarningRing(_center,
            KaleidoscopeFusion.AuraColor, 0.2f, _radius,
            Mathf.Min(0.8f, _warning));
        // Drawing the blades once here, inactive at the base angle, makes the telegraph visible
        // before the first Update runs.
        UpdateBlades(_baseAngle, false);
    }

    private void Update()
    {
        float previous = _age;
        _age += Time.deltaTime;
        // Worked example with warning 1 and sweep 2: previous age 1.5 gives 0.25, and age 1.52
        // gives 0.26. During the warning both values clamp to 0.
        float start01 = Mathf.Clamp01((previous - _warning) / _sweepSeconds);
        float current01 = Mathf.Clamp01((_age - _warning) / _sweepSeconds);
        // A third of a turn: the blades sit 120 degrees apart, so together they cover the full
        // circle by the end.
        float sweep = 2f * Mathf.PI / 3f;
        float previousAngle = _baseAngle + start01 * sweep;
        float currentAngle = _baseAngle + current01 * sweep;
        bool active = current01 > 0f;
        UpdateBlades(currentAngle, active);
        if (active)
            TestSweptBlades(previousAngle, currentAngle);

        if (_age >= _warning + _sweepSeconds)
            Destroy(gameObject);
    }

    private void UpdateBlades(float angle, bool active)
    {
        for (int i = 0; i < _blades.Length; i++)
        {
            // The blades are offset by 0, 120 and 240 degrees from the shared angle.
            float bladeAngle = angle + i / 3f * Mathf.PI * 2f;
            Vector3 direction = new Vector3(Mathf.Cos(bladeAngle), 0f,
                Mathf.Sin(bladeAngle));
            Vector3 origin = _center + Vector3.up * 0.5f;
            Vector3 end = Clip(origin, direction, _radius);
            LineRenderer line = _blades[i];
            if (line == null)
                continue;
            line.SetPosition(0, origin);
            line.SetPosition(1, end);
            Color color = BladeColors[i];
            // While idle, the alpha pulses between 0.28 and 0.63; during the sweep it holds at
            // 0.9.
            color.a = active ? 0.9f :
                0.28f + Mathf.Abs(Mathf.Sin(_age * 9f)) * 0.35f;
            line.startColor = line.endColor = color;
            Transform prism = _prisms[i];
            float length = Vector3.Distance(origin, end);
            // The prism is hidden during the warning and when cover clips the blade to 0.05 units
            // or less.
            bool visible = active && length > 0.05f;
            if (prism.gameObject.activeSelf != visible)
                prism.gameObject.SetActive(visible);
            if (visible)
            {
                prism.SetPositionAndRotation(origin,
                    Quaternion.LookRotation(direction));
                // LookRotation aligns the prism's local Z with the blade, so the Z scale carries
                // the clipped length.
                prism.localScale = new Vector3(_halfWidth * 1.6f,
                    0.42f, length);
            }
        }
    }

    private Vector3 Clip(Vector3 start, Vector3 direction, float distance)
    {
        return FusionShared.ClipToDefaultCover(start, direction, distance,
            _sourceRoot, 0.08f, 0.18f);
    }

    private void TestSweptBlades(float previousAngle, float currentAngle)
    {
        foreach (PlayerAvatar player in FusionShared.AllPlayers())
        {
            // Only players for which IsLocalPlayer is true are tested here, so each client checks
            // just that avatar.
            if (player == null || !FusionShared.IsLocalPlayer(player) ||
                FusionShared.IsPlayerDisabled(player))
            {
                continue;
            }
            // Instance IDs mark players already hit, so each player is damaged at most once per
            // sweep, even if a second blade passes.
            int identity = player.GetInstanceID();
            if (_hitPlayers.Contains(identity))
                continue;
            Vector3 target = player.transform.position + Vector3.up * 0.5f;
            Vector3 origin = _center + Vector3.up * 0.5f;
            Vector3 offset = target - origin;
            float verticalOffset = Mathf.Abs(offset.y);
            offset.y = 0f;
            float horizontalDistance = offset.magnitude;
            const float verticalReach = 2.3f;
            // A player is skipped if more than 2.3 units above or below the blade plane, beyond
            // the radius plus the blade half-width, or behind cover from the centre.
            if (verticalOffset > verticalReach ||
                horizontalDistance > _radius + _halfWidth ||
                FusionShared.HasDefaultCover(origin, target, _sourceRoot,
                    0.08f, 0.18f))
            {
                continue;
            }
            float bearing = Mathf.Atan2(offset.z, offset.x);
            // A blade of half-width w seen from distance d spans asin(w/d) on each side; with w =
            // 1 and d = 2 that is 30 degrees. Inside w every bearing counts, hence π.
            float hitHalfAngle = horizontalDistance <= _halfWidth ? Mathf.PI :
                Mathf.Asin(Mathf.Clamp(_halfWidth / horizontalDistance, 0f, 1f));
            bool intersects = false;
            for (int blade = 0; blade < 3; blade++)
            {
                // These are the same 120-degree offsets UpdateBlades uses, so the hit test matches
                // the drawn blades.
                float offset1 = blade / 3f * Mathf.PI * 2f;
                if (AttackGeometry.AngleInPositiveSweep(bearing,
                        previousAngle + offset1, currentAngle + offset1,
                        hitHalfAngle))
                {
                    intersects = true;
                    break;
                }
            }
            if (!intersects)
                continue;
            _hitPlayers.Add(identity);
            FusionShared.HurtOwnedPlayer(player, _damage, _center, _source);
            // The hit flash is placed at the projected ground point when TryProject succeeds, and
            // otherwise at the player's position.
            FusionShared.SpawnWarningRing(
                GroundHazard.TryProject(player.transform.position,
                    player.transform.position, _sourceRoot, out Vector3 hit)
                    ? hit : player.transform.position,
                Color.white, 1.25f, 0.1f, 0.28f);
        }
    }
}
