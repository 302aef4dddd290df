/*
 * Draws a local ring attack and hurts the local player at most once. After an optional delay and a
 * 0.9 s warning, the ring grows from the origin at 7 units per second up to the given radius. Each
 * frame it tests whether the band swept since the previous frame crossed the player, within a
 * height window and with no Default-layer geometry between them. The object destroys itself when
 * its owner is gone or inactive, or when the ring reaches full size.
 */
using Photon.Pun;
using UnityEngine;

namespace Lorrato.MergedEnemyMod;

/// <summary>Short-lived local damage visual owned by Belladonna's attack.</summary>
public sealed class BelladonnaFloorWave : MonoBehaviour
{
    Enemy _source;
    Transform _owner;
    LineRenderer _ring;
    Material _material;
    float _age, _radius, _previousRadius, _delay;
    /// <summary>
    /// Warning is in seconds, Speed in units per second, and HalfWidth widens the hit band on each
    /// side.
    /// </summary>
    const float Warning = 0.9f, Speed = 7f, HalfWidth = 0.35f;
    int _damage;
    bool _hit, _echo;

    public void Initialize(Vector3 origin, Enemy source, Transform owner, float radius,
        int damage, float delay = 0f, bool echo = false)
    {
        transform.position = origin;
        _source = source; _owner = owner; _radius = radius; _damage = damage;
        _delay = Mathf.Max(0f, delay); _echo = echo;
        _ring = gameObject.AddComponent<LineRenderer>();
        _ring.useWorldSpace = false; _ring.loop = true; _ring.positionCount = 64;
        _ring.widthMultiplier = 0.7f; _ring.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        _material = MutationArt.NewTellMaterial();
        if (_material != null) _ring.sharedMaterial = _material;
    }

    void Update()
    {
        if (_owner == null || !_owner.gameObject.activeInHierarchy)
        {
            Destroy(gameObject);
            return;
        }
        _age += Time.deltaTime;
        // Seconds since the delay ended. This is negative while the delay is still running.
        float travel = _age - _delay;
        // For example, with no delay an age of 1.4 gives (1.4 - 0.9) * 7 = 3.5, capped at the full
        // radius.
        float radius = Mathf.Min(_radius, Mathf.Max(0f, travel - Warning) * Speed);
        // During delay and warning a small tell ring grows from 0.18 to 0.55, or to 0.8 for an
        // echo. travel + _delay equals _age, and the 0.1 floor avoids dividing by zero.
        float visible = travel < Warning
            ? Mathf.Lerp(0.18f, _echo ? 0.8f : 0.55f, Mathf.Clamp01((travel + _delay) / Mathf.Max(0.1f, _delay + Warning)))
            : radius;
        for (int i = 0; i < 64; i++)
        {
            float angle = i * Mathf.PI * 2f / 64f;
            _ring.SetPosition(i, new Vector3(Mathf.Cos(angle) * visible, 0.2f, Mathf.Sin(angle) * visible));
        }
        var warningColour = _echo ? new Color(0.35f, 0.9f, 1f) : Color.yellow;
        _ring.startColor = _ring.endColor = travel < Warning ? warningColour : new Color(1f, 0.35f, 0.8f);
        // _hit limits each wave to one hit, and only the local player is ever tested.
        if (!_hit && travel >= Warning)
        {
            foreach (var player in FusionShared.AllPlayers())
            {
                if (player == null || !FusionShared.IsLocalPlayer(player) || FusionShared.IsPlayerDisabled(player)) continue;
                Vector3 delta = player.transform.position - transform.position;
                var distance = new Vector2(delta.x, delta.z).magnitude;
                // The player must stand between 0.6 below and 0.65 above the origin. A
                // Default-layer linecast at 0.3 up counts as cover.
                if (AttackGeometry.ExpandingRingCrossed(distance, delta.y, _previousRadius, radius, HalfWidth, -0.6f, 0.65f) &&
                    !Physics.Linecast(transform.position + Vector3.up * 0.3f,
                        player.transform.position + Vector3.up * 0.3f,
                        LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
                {
                    _hit = true;
                    FusionShared.HurtOwnedPlayer(player, _damage, transform.position, _source);
                    break;
                }
            }
        }
        // Stored after the hit test, so the next frame's band starts where this one ended and fast
        // growth leaves no gaps.
        _previousRadius = radius;
        if (travel >= Warning && radius >= _radius) Destroy(gameObject);
    }

    /// <summary>
    /// Each wave creates its own tell material, so it is destroyed with the wave.
    /// </summary>
    void OnDestroy() { if (_material != null) Destroy(_material); }
}
