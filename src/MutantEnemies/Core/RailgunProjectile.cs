/*
 * Turns a thrown physics object into a timed railgun shot. Arm records the target, timing and
 * multipliers and attaches an electric arc. On the host, Arm also switches off vehicle physics and
 * uses continuous collision; End undoes each of these on expiry, disarm, disable or destroy. On
 * the host, FixedUpdate boosts speed once and briefly bends the path toward the target, and
 * collisions damage each player and enemy at most once per arming, scaled by speed tier, mass and
 * multiplier. Non-host copies only draw the arc.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Lorrato.MutantEnemies.Core;

public sealed class RailgunProjectile : MonoBehaviour {
    private Mutations.Railgun _source;
    private PhysGrabObject _object;
    private PlayerAvatar _target;
    private double _born, _expires, _guideUntil;
    private float _multiplier, _speedMultiplier;
    private Vector3 _velocity;
    private bool _boosted, _collided, _wasHost;
    private CollisionDetectionMode _collisionMode;
    private bool _restoreCollisionMode;
    private NativeElectricVisual _arc;
    /// <summary>
    /// Player ids and enemy instance ids already damaged during this arming; cleared in Arm.
    /// </summary>
    private readonly HashSet<int> _hit = new();
    private RailgunVehicleLease _vehicle;
    public bool Armed { get; private set; }
    /// <summary>
    /// Guidance runs from arming until the first collision or _guideUntil, whichever comes first.
    /// </summary>
    internal bool Guiding => Armed && !_collided && World.Now < _guideUntil;
    internal float BoostedSpeed { get; private set; }
    internal void Arm(Mutations.Railgun source, PhysGrabObject obj, PlayerAvatar target,
        float duration, float age, float multiplier, float speedMultiplier, bool boost) {
        // Calls End first, so re-arming releases the previous lease, collision mode and arc. Age
        // back-dates _born, so expiry and guidance count from the earlier moment.
        End(); _source = source; _object = obj; _target = target; _born = World.Now - age;
        _expires = _born + Mathf.Clamp(duration, 0.25f, 15f);
        // Guide window is half the unclamped duration, capped at 0.75 s: duration 1 gives 0.5 s,
        // duration 4 gives 0.75 s.
        _guideUntil = _born + Mathf.Min(0.75f, duration * 0.5f);
        _multiplier = Mathf.Clamp(multiplier, 1f, 100f); _speedMultiplier = Mathf.Clamp(speedMultiplier, 1f, 3f);
        // boost false marks the shot as already boosted, so no speed multiplier is applied. Host
        // status is captured so a later host change ends the shot.
        _boosted = !boost; _collided = false; _hit.Clear(); _wasHost = World.Host;
        _velocity = obj.rb.linearVelocity;
        // An age at or beyond the clamped duration leaves the shot unarmed and skips all setup.
        Armed = World.Now < _expires;
        if(!Armed) return;
        _arc = NativeElectricVisual.Create(transform);
        if(!_wasHost) return;
        _vehicle = new RailgunVehicleLease(obj);
        if(obj.rb.isKinematic) return;
        _collisionMode = obj.rb.collisionDetectionMode; _restoreCollisionMode = true;
        obj.rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
    }
    private void FixedUpdate() {
        if(!Armed) return;
        // The shot ends on loss of the source, its live shot, the object or its body, on expiry,
        // on any player grab, or on a host change.
        if(_source == null || !_source.ShotLive || _object == null || _object.dead || _object.rb == null || World.Now >= _expires || _object.playerGrabbing.Count != 0 || _wasHost != World.Host) { End(); return; }
        if(!World.Host) return;
        Rigidbody body = _object.rb;
        // The boost waits until speed reaches 0.5, then scales once by the speed multiplier,
        // capped at 40; 15 × 3 = 45 becomes 40.
        if(!_boosted && body.linearVelocity.sqrMagnitude >= 0.25f) {
            BoostedSpeed = Mathf.Min(40f, body.linearVelocity.magnitude * _speedMultiplier);
            body.linearVelocity = body.linearVelocity.normalized * BoostedSpeed; _boosted = true;
        }
        // Bounded, clear-path guidance toward the boosted salvo's locked target.
        if(Guiding && _boosted && World.Alive(_target)) { Vector3 center = RailgunPhysics.Bounds(_object).center, goal = World.Chest(_target); if(Vector3.Distance(center, goal) > 1f && RailgunPhysics.Clear(center, goal, _source.OwnerRoot, _object)) { float speed = body.linearVelocity.magnitude; Vector3 dir = Vector3.RotateTowards(body.linearVelocity.normalized, (goal - center).normalized, 1.8f * Time.fixedDeltaTime, 0f); body.linearVelocity = dir * speed; } }
        // Guidance above turns at most 1.8 rad/s, keeps speed, and acts only beyond 1 unit with a
        // clear line. The stored velocity lets Collide use pre-impact speed.
        _velocity = body.linearVelocity;
    }
    /// <summary>
    /// The arc runs through the bounds centre along the object's right axis, with a half-length of
    /// 0.6 × the extents' magnitude clamped to 0.12–0.8.
    /// </summary>
    private void LateUpdate() { if(!Armed || _object == null || _arc == null) return; Bounds b = RailgunPhysics.Bounds(_object); Vector3 side = _object.transform.right * Mathf.Clamp(b.extents.magnitude * 0.6f, 0.12f, 0.8f); _arc.Draw(b.center - side, b.center + side, 0.18f, 0.035f, 0.1f); }
    private void OnCollisionEnter(Collision collision) => Collide(collision);
    /// <summary>
    /// Stay contacts also deal damage; _hit stops them from repeating damage on the same victim.
    /// </summary>
    private void OnCollisionStay(Collision collision) => Collide(collision);
    private void Collide(Collision collision) {
        if(!Armed || !World.Host || _source == null || _object == null || collision.contactCount == 0) return;
        if(!_source.ShotLive) { End(); return; }
        // Any contact outside the owner ends guidance, even one too slow to deal damage.
        Collider collider = collision.collider; if(collider.transform.IsChildOf(_source.OwnerRoot)) return; _collided = true;
        // Takes the larger of the relative speed and the last recorded speed. Below 3, nothing is
        // damaged.
        float speed = Mathf.Max(collision.relativeVelocity.magnitude, _velocity.magnitude); if(speed < 3f) return;
        Vector3 point = collision.GetContact(0).point;
        // Player collider references differ between visor/tumble/controller/pusher; all resolve to one identity.
        PlayerTumble tumble = collider.GetComponentInParent<PlayerTumble>();
        PlayerAvatar player = tumble != null ? tumble.playerAvatar : collider.GetComponentInParent<PlayerAvatar>();
        if(player == null) player = collider.GetComponentInParent<PlayerController>() == null ? null : collider.GetComponentInParent<PlayerController>().playerAvatarScript;
        if(player == null) player = collider.GetComponent<PlayerPhysPusher>() == null ? null : collider.GetComponent<PlayerPhysPusher>().Player;
        // Tier is 1 below 6, 2 from 6 and 3 from 12. Mass is floored at 0.1.
        float tier = speed >= 12f ? 3f : speed >= 6f ? 2f : 1f, mass = Mathf.Max(0.1f, _object.rb.mass);
        if(World.Alive(player) && _hit.Add(World.Id(player))) {
            // Speed 12, mass 2 and multiplier 2 give 5 × 3 × 2 × 0.5 × 2 = 30, clamped to
            // 1–100000.
            int damage = Mathf.Clamp(Mathf.RoundToInt(5f * tier * mass * 0.5f * _multiplier), 1, 100000);
            _source.ProjectileHit(player, damage, point);
        }
        EnemyRigidbody body = collider.GetComponentInParent<EnemyRigidbody>(); Enemy enemy = body != null ? body.enemy : collider.GetComponentInParent<Enemy>(); EnemyHealth health = enemy != null ? enemy.GetComponent<EnemyHealth>() : null;
        // Enemies are hurt only when object hurt is enabled and its disable timer, treated as 0
        // when unreadable, is not positive. The base is 10 instead of 5, scaled by the enemy's
        // multiplier and pushed along the recorded velocity.
        if(enemy != null && health != null && health.objectHurt && (float)(Native.EnemyObjectHurtDisabled?.GetValue(health) ?? 0f) <= 0f && _hit.Add(enemy.GetInstanceID())) { int damage = Mathf.Clamp(Mathf.RoundToInt(10f * tier * mass * 0.5f * health.objectHurtMultiplier), 1, 100000); health.Hurt(damage, _velocity.normalized); }
    }
    /// <summary>
    /// Each restore step clears its own state, so repeated calls from OnDisable and OnDestroy do
    /// nothing more.
    /// </summary>
    internal void End() { Armed = false; _vehicle?.Restore(); _vehicle = null; if(_restoreCollisionMode && _object != null && _object.rb != null) _object.rb.collisionDetectionMode = _collisionMode; _restoreCollisionMode = false; if(_arc != null) { _arc.gameObject.SetActive(false); Object.Destroy(_arc.gameObject); _arc = null; } }
    private void OnDisable() => End();
    private void OnDestroy() => End();
}
