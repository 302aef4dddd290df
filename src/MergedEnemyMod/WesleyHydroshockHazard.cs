/*
 * Runs a water-pressure blast at the ground point it is given. During the warning, a pulsing
 * charge ring and a vertical column mark the center; then three rings expand from it .3 s apart.
 * Each frame, HydroshockRules.Sweep turns the last and current ages into two radii for each ring,
 * and ResolveRing damages and pushes out non-disabled local players the ring crosses, once per
 * ring. The object destroys itself after the last ring fades.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Lorrato.MergedEnemyMod;

public sealed class WesleyHydroshockHazard : MonoBehaviour
{
    private static readonly Color Color = WesleyMutationFusion.AuraColor(WesleyMutationKind.Hydroshock);
    private readonly LineRenderer[] _rings = new LineRenderer[3];
    /// <summary>
    /// One set of player instance IDs per wave ring, so each ring hits a player at most once while
    /// all three rings can hit.
    /// </summary>
    private readonly HashSet<int>[] _hits = { new(), new(), new() };
    private LineRenderer _chargeRing;
    private LineRenderer _chargeColumn;
    private Enemy _source;
    private Material _material;
    private Vector3 _center;
    private float _age;
    private float _lastAge;
    private float _warning, _radius;
    private int _damage;

    internal void Initialize(Vector3 center, Enemy source, float warning, float radius, int damage)
    {
        _center = center; _source = source; _warning = warning; _radius = radius; _damage = damage;
        _material = WesleyHazardVisuals.CreateMaterial();
        _chargeRing = WesleyHazardVisuals.CreateRing(gameObject, "VisibleWaterPressureCharge",
            _material, center, 1.1f, .22f, Color);
        var columnObject = new GameObject("WaterPressureColumn"); columnObject.transform.SetParent(transform, false);
        _chargeColumn = WesleyHazardVisuals.CreateLine(columnObject, _material, .35f);
        _chargeColumn.SetPosition(0, center + Vector3.up * .15f); _chargeColumn.SetPosition(1, center + Vector3.up * 1.65f);
        WesleyHazardVisuals.SetColor(_chargeColumn, Color);
        for (int i = 0; i < 3; i++)
        {
            _rings[i] = WesleyHazardVisuals.CreateRing(gameObject, $"PressureWave{i + 1}", _material,
                center, .1f, .24f, Color);
            _rings[i].gameObject.SetActive(false);
        }
    }

    private void Update()
    {
        _age += Time.deltaTime;
        if (_chargeRing != null)
        {
            bool charging = _age < _warning;
            _chargeRing.gameObject.SetActive(charging);
            _chargeColumn?.gameObject.SetActive(charging);
            if (charging)
            {
                // This scale replaces the 1.1 set at creation, so the charge ring grows from
                // radius .7 to 1.5 over the warning.
                float scale = .7f + Mathf.Clamp01(_age / _warning) * .8f;
                _chargeRing.transform.localScale = new Vector3(scale, 1f, scale);
                var chargeColor = Color; chargeColor.a = .45f + Mathf.Abs(Mathf.Sin(_age * 16f)) * .5f;
                WesleyHazardVisuals.SetColor(_chargeRing, chargeColor);
                if (_chargeColumn != null) WesleyHazardVisuals.SetColor(_chargeColumn, chargeColor);
            }
        }
        for (int i = 0; i < 3; i++)
        {
            // Ring i starts at warning + .3·i; with warning 1, ring 2 starts at 1.6, and at age
            // 1.9 it is .3 s old, halfway through its .6 s growth from .25 to the full radius.
            float age = _age - (_warning + i * .3f);
            if (age < 0f) continue;
            if (!_rings[i].gameObject.activeSelf) _rings[i].gameObject.SetActive(true);
            float radius = Mathf.Lerp(.25f, _radius, Mathf.Clamp01(age / .6f));
            _rings[i].transform.localScale = new Vector3(radius, 1f, radius);
            // Alpha stays at .95 while the ring grows, then drops to zero over .2 s, so each ring
            // is gone .8 s after it starts.
            var color = Color; color.a = age <= .6f ? .95f : Mathf.Clamp01(1f - (age - .6f) * 5f);
            WesleyHazardVisuals.SetColor(_rings[i], color);
            // Sweep receives the previous frame's age as well as this one, so the radii it outputs
            // span the whole frame interval.
            if (HydroshockRules.Sweep(_lastAge, _age, _warning, i, _radius, out float previous, out float current))
                ResolveRing(i, previous, current);
        }
        _lastAge = _age;
        // The third ring starts at warning + .6 and has faded by warning + 1.4; destruction
        // follows at warning + 1.45.
        if (_age >= _warning + .6f + .6f + .25f)
            Destroy(gameObject);
    }

    private void ResolveRing(int index, float previous, float current)
    {
        foreach (var player in FusionShared.AllPlayers())
        {
            if (player == null || !FusionShared.IsLocalPlayer(player) || FusionShared.IsPlayerDisabled(player)) continue;
            int id = player.GetInstanceID();
            if (_hits[index].Contains(id)) continue;
            var position = player.transform.position;
            float verticalDelta = position.y - _center.y;
            float horizontal = WesleyHazardVisuals.HorizontalDistance(position, _center);
            if (!AttackGeometry.ExpandingRingCrossed(horizontal, verticalDelta,
                previous, current, .4f, -.6f, .7f)) continue;
            // Cover is tested between points .45 above the center and .45 above the player,
            // ignoring the source enemy's transform.
            if (FusionShared.HasDefaultCover(_center + Vector3.up * .45f, position + Vector3.up * .45f,
                _source?.transform, .08f, .18f)) continue;
            // Recorded before damage so later frames of this ring skip the player.
            _hits[index].Add(id);
            FusionShared.HurtOwnedPlayer(player, _damage, _center, _source);
            // A flat push of 3 away from the center; a player exactly on the center gets a zero
            // vector from normalized.
            var impulse = position - _center; impulse.y = 0f;
            ReworkAccess.Impulse(player, impulse.normalized * 3f);
        }
    }

    private void OnDestroy() { if (_material != null) Destroy(_material); }
}
