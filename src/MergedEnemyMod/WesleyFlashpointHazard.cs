/*
 * Runs one delayed ground blast: a full-radius ring marks the area while a white ring shrinks to
 * show the time left. Once the warning time passes, each client checks only players it counts as
 * local for ground contact and a clear line from the center, damages them, and removes the object
 * .35 s later. Initialize must run before the first Update.
 */
using UnityEngine;

namespace Lorrato.MergedEnemyMod;

public sealed class WesleyFlashpointHazard : MonoBehaviour
{
    private static readonly Color Color = WesleyMutationFusion.AuraColor(WesleyMutationKind.Flashpoint);
    private Enemy _source;
    private Material _material;
    private LineRenderer _boundary, _timer;
    private Vector3 _center;
    private float _age;
    private float _warning, _radius;
    private int _damage;
    private bool _fired;

    internal void Initialize(Vector3 center, Enemy source, float warning, float radius, int damage)
    {
        _center = center; _source = source; _warning = warning; _radius = radius; _damage = damage;
        _material = WesleyHazardVisuals.CreateMaterial();
        _boundary = WesleyHazardVisuals.CreateRing(gameObject, "FlashpointBoundary", _material,
            center, radius, .2f, Color);
        _timer = WesleyHazardVisuals.CreateRing(gameObject, "FlashpointTimer", _material,
            center, radius, .12f, UnityEngine.Color.white);
        for (int i = 0; i < 4; i++)
        {
            var offset = Quaternion.Euler(0f, i * 90f, 0f) * Vector3.forward * radius;
            ReworkVisual.Line(transform, Color, .1f, new[] { center + offset,
                center + offset + Vector3.up * 1.1f });
        }
    }

    private void Update()
    {
        // Hiding first makes the hazard vanish this frame, because Destroy only takes effect at
        // the end of the frame; a null source never counts as stopped, so the blast still runs.
        if (!isActiveAndEnabled || WesleyHazardVisuals.SourceStopped(_source))
        { gameObject.SetActive(false); Destroy(gameObject); return; }
        _age += Time.deltaTime;
        // With warning 2 and radius 4, at age 1 the fraction is .5 and the timer ring scale is 2;
        // the scale never drops below .1.
        float timeFraction = Mathf.Clamp01(1f - _age / _warning);
        if (_timer != null)
            _timer.transform.localScale = Vector3.one * Mathf.Max(.1f, _radius * timeFraction);
        if (_boundary != null)
        {
            var color = _fired ? UnityEngine.Color.white : Color;
            // Pulses between .45 and .9 alpha while warning, then holds white at .95.
            color.a = _fired ? .95f : .45f + .45f * Mathf.Abs(Mathf.Sin(_age * 9f));
            WesleyHazardVisuals.SetColor(_boundary, color);
        }
        if (!_fired && _age >= _warning) Fire();
        if (_age >= _warning + .35f) Destroy(gameObject);
    }

    private void Fire()
    {
        _fired = true;
        foreach (var player in FusionShared.AllPlayers())
        {
            if (player == null || !FusionShared.IsLocalPlayer(player) ||
                FusionShared.IsPlayerDisabled(player)) continue;
            var position = player.transform.position;
            if (!WesleyFeedbackRules.GroundContact(WesleyHazardVisuals.HorizontalDistance(position, _center),
                position.y - _center.y, _radius)) continue;
            // A player in the circle is skipped when the path from .4 above the center to their
            // chest is not clear.
            if (!ReworkAccess.Clear(_center + Vector3.up * .4f, ReworkAccess.Chest(player), null)) continue;
            FusionShared.HurtOwnedPlayer(player, _damage, _center, _source);
        }
        ReworkVisual.HarmlessExplosion(_center, true);
    }

    /// <summary>
    /// Each hazard owns the material made in its Initialize.
    /// </summary>
    private void OnDestroy() { if (_material != null) Destroy(_material); }
}
