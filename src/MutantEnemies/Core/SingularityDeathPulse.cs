/*
 * Runs a timed collapse-and-burst effect at a point. From the start time it raises a projected
 * death visual along Center over the duration. During that time each physics step pulls nearby
 * loose rigidbodies and players toward Center. It then bursts once, flinging them outward, and
 * destroys itself 2.3 seconds later. Create is the only path that fills the fields and sets
 * _ready, and both loops idle until that and until the start time; their work runs inside Guard,
 * so one exception ends the pulse. ReleaseOrb lets a caller wait for Settled.
 */
namespace Lorrato.MutantEnemies.Core;

using System.Collections;
using System.Collections.Generic;
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

public sealed class SingularityDeathPulse : MonoBehaviour
{
    /// <summary>
    /// Shared overlap buffer: at most 256 colliders are considered per step, and any further hits
    /// inside the radius are dropped.
    /// </summary>
    readonly Collider[] _hits = new Collider[256];
    readonly HashSet<Rigidbody> _seen = [];
    readonly HashSet<Rigidbody> _players = [];
    /// <summary>
    /// Ids of avatars already given the long tumble request; it is never cleared, so each avatar
    /// gets that request once per pulse.
    /// </summary>
    readonly HashSet<int> _tumbled = [];
    PonyDeathProjection _projection;
    Transform _sourceRoot;
    Vector3 _origin, _direction;
    double _start, _burstAt, _zapAt;
    float _duration, _radius, _speed, _lift;
    bool _ready, _begun, _burst, _failed;

    /// <summary>
    /// Rises from _origin by _lift, eased over the duration; halfway through, SmoothStep(0.5) is
    /// 0.5, so Center sits at half the lift, and after the end it stays at full lift.
    /// </summary>
    internal Vector3 Center => _origin + Vector3.up * (_lift * Mathf.SmoothStep(0, 1, Mathf.Clamp01((float)(World.Now - _start) / _duration)));
    /// <summary>
    /// True once the pulse has failed, or 0.3 seconds after the burst; ReleaseOrb waits on this.
    /// </summary>
    internal bool Settled => _failed || _burst && World.Now >= _burstAt + .3;
    internal bool BurstPlayed => _burst; internal bool Failed => _failed;
    internal int ModelRendererCount => _projection?.RendererCount ?? 0; internal EnemySnatcherDeathVisual NativeVisual => _projection?.Effect;
    internal int PulledBodies { get; private set; } internal int ScatteredBodies { get; private set; }

    /// <summary>
    /// Builds the host in the source's scene and fills every field before setting _ready, so the
    /// loops never run on a half-built pulse; on any failure the host is destroyed and the
    /// exception rethrown.
    /// </summary>
    internal static SingularityDeathPulse Create(Lorrato.MutantEnemies.Mutations.Singularity source,
        Transform visual, Vector3 origin, Vector3 direction, double start, float duration,
        float radius, float speed)
    {
        var host = new GameObject("Singularity death collapse");
        host.transform.position = origin;
        SceneManager.MoveGameObjectToScene(
            host, source.gameObject.scene);
        var pulse = host.AddComponent<SingularityDeathPulse>();
        try
        {
            pulse._sourceRoot = source.OwnerRoot;
            pulse._origin = origin; pulse._direction = direction; pulse._start = start;
            pulse._duration = duration; pulse._radius = radius; pulse._speed = speed;
            var death = NativeSounds.EnemyPart<EnemySnatcher>()
                ?? throw new InvalidOperationException("Pony death unavailable.");
            // The native death rise is clamped at zero; with a rise of 2, the reach is tested out
            // to 2.4 and _lift becomes the reached distance minus the 0.4 margin, so a ceiling at
            // 1.5 gives a lift of 1.1.
            float nativeRise = Mathf.Max(0f,
                death.deathLiftDistance * death.deathLiftMultiplier);
            var raised = World.Reach(origin, Vector3.up, nativeRise + .4f,
                source.OwnerRoot); pulse._lift = Mathf.Max(0f,
                Vector3.Distance(origin, raised) - .4f);
            pulse._projection = new PonyDeathProjection(host.transform, visual, origin, false);
            pulse._ready = true;
            return pulse;
        }
        catch
        {
            Object.Destroy(host);
            throw;
        }
    }

    /// <summary>
    /// After the first failure every later call is skipped; the failing call logs, marks _failed
    /// (which makes Settled true) and destroys the pulse.
    /// </summary>
    void Guard(Action action)
    {
        if (_failed) return;
        try { action(); }
        catch (Exception error)
        {
            _failed = true;
            Log.Error("Singularity death collapse stopped: " + error);
            Destroy(gameObject);
        }
    }
    /// <summary>
    /// Drives the visual every frame, begins the projection once on the first frame after the
    /// start, and triggers Burst when the age reaches the duration in case FixedUpdate has not.
    /// </summary>
    void Update()
    {
        if (!_ready || World.Now < _start) return;
        Guard(() =>
        {
            if (!_begun)
            {
                _begun = true;
                _projection.Begin(_direction);
            }
            float age = (float)(World.Now - _start);
            _projection.Animate(Center, age, _duration);
            if (age >= _duration && !_burst)
                Burst();
            // Teardown comes 2.3 seconds after the burst, which is 2 seconds after Settled turns
            // true.
            if (_burst && World.Now >= _burstAt + 2.3)
                Destroy(gameObject);
        });
    }
    /// <summary>
    /// Pulls until the duration ends, then bursts; once _burst is set this loop does nothing.
    /// </summary>
    void FixedUpdate()
    {
        if (!_ready || _burst || World.Now < _start) return;
        Guard(() =>
        {
            if (World.Now >= _start + _duration)
            {
                Burst();
                return;
            }
            // MovePlayers must run first because it refills _players, which MoveBodies uses to
            // skip player bodies.
            MovePlayers(false); MoveBodies(false);
        });
    }
    /// <summary>
    /// Range is measured from the fixed _origin, but the line-of-sight test starts from the rising
    /// Center.
    /// </summary>
    bool Visible(Vector3 point) =>
        Vector3.Distance(_origin, point) <= _radius && !World.Blocked(Center, point, _sourceRoot);

    /// <summary>
    /// A delta shorter than 0.1 gets a horizontal direction from the id, rotated by id mod 360
    /// degrees, with Abs keeping negative ids in range. The y part is then raised to at least a
    /// quarter of the length, so (4,0,0) becomes (4,1,0) and normalizes to about (0.97,0.24,0).
    /// </summary>
    static Vector3 Outward(Vector3 delta, int id)
    {
        if (delta.sqrMagnitude < .01f)
            delta = Quaternion.Euler(0, Mathf.Abs(id % 360), 0) * Vector3.forward;
        delta.y = Mathf.Max(delta.y, delta.magnitude * .25f);
        return delta.normalized;
    }
    void MovePlayers(bool scatter)
    {
        // The local controller's body and each avatar's bodies are collected before the alive
        // check, so even dead players' bodies stay excluded from MoveBodies.
        _players.Clear();
        if (PlayerController.instance != null) _players.Add(PlayerController.instance.rb);
        foreach (var avatar in World.Players)
        {
            if (avatar == null) continue;
            var physical = Lorrato.MergedEnemyMod.FusionShared.GetPlayerPhysGrabObject(avatar);
            if (physical?.rb != null) _players.Add(physical.rb);
            var body = avatar.GetComponent<Rigidbody>();
            if (body != null) _players.Add(body);
            if (!World.Alive(avatar)) continue;
            bool tumble = Native.Get(Native.PlayerTumbling, avatar, false);
            var t = Native.Read<PlayerTumble>(Native.AvatarTumble, avatar);
            var target = tumble && physical?.rb != null ? physical.rb.worldCenterOfMass :
                World.Chest(avatar);
            if (!Visible(target) || t == null) continue;
            if (scatter)
            {
                // Only the host damps a tumbling body, removing 85% of its velocity so the outward
                // tumble force is not fighting leftover pull speed.
                if (World.Host && tumble && physical?.rb != null && !physical.rb.isKinematic)
                    physical.rb.AddForce(-physical.rb.linearVelocity * .85f,
                        ForceMode.VelocityChange);
                if (World.IsLocal(avatar))
                {
                    t.TumbleRequest(true, false);
                    t.TumbleOverrideTime(2);
                    if (physical?.rb != null)
                        t.TumbleForce(Outward(target - Center, World.Id(avatar)) *
                            (_speed * physical.rb.mass));
                }
            }
            else
            {
                // The first pull step tumbles a local avatar for the whole collapse plus two
                // seconds; later steps skip it through _tumbled.
                if (World.IsLocal(avatar) && _tumbled.Add(World.Id(avatar)))
                {
                    t.TumbleRequest(true, false);
                    t.TumbleOverrideTime(_duration + 2);
                }
                // A spring toward Center damped by velocity: 18 per metre of offset minus 7 times
                // speed, capped at 80. The host moves a tumbling body, while a standing local
                // player moves its own controller body.
                if (tumble && World.Host && physical?.rb != null && !physical.rb.isKinematic)
                {
                    physical.OverrideZeroGravity(.15f);
                    physical.rb.AddForce(
                        Vector3.ClampMagnitude((Center - target) * 18 -
                        physical.rb.linearVelocity * 7, 80), ForceMode.Acceleration);
                }
                else if (!tumble && World.IsLocal(avatar))
                {
                    var controller = PlayerController.instance?.rb;
                    if (controller != null && !controller.isKinematic)
                        controller.AddForce(
                            Vector3.ClampMagnitude((Center - target) * 18 -
                            controller.linearVelocity * 7, 80), ForceMode.Acceleration);
                }
            }
        }
    }

    void MoveBodies(bool scatter)
    {
        // Triggers are ignored and all layers are tested; the count is capped by the 256-slot
        // buffer.
        int found = Physics.OverlapSphereNonAlloc(
            _origin, _radius, _hits, ~0, QueryTriggerInteraction.Ignore);
        _seen.Clear();
        int count = 0;
        for (int i = 0; i < found; i++)
        {
            var body = _hits[i]?.attachedRigidbody;
            // Compound bodies hit through several colliders are handled once via _seen; kinematic,
            // inactive, player-owned, source-owned and out-of-sight bodies are skipped.
            if (body == null || body.isKinematic || !body.gameObject.activeInHierarchy ||
                !_seen.Add(body) || _players.Contains(body) ||
                body.GetComponentInParent<PlayerAvatar>() != null ||
                body.GetComponentInParent<PlayerTumble>() != null ||
                (_sourceRoot != null && body.transform.IsChildOf(_sourceRoot)) ||
                !Visible(body.worldCenterOfMass)) continue;
            // One shared timer throttles the zap visual, so at most one zap is drawn per 0.18
            // seconds however many bodies qualify.
            if (World.Now >= _zapAt)
            {
                _projection?.Zap(Center, body.worldCenterOfMass);
                _zapAt = World.Now + .18;
            }
            // Visuals run on every client, but forces run only on the host; clients never reach
            // count++, so their Pulled and Scattered counts stay zero.
            if (!World.Host) continue;
            var physical = body.GetComponentInParent<PhysGrabObject>();
            var follower = body.GetComponent<EnemyRigidbody>();
            if (follower != null)
            {
                follower.DeactivateFollowTargetPhysics(scatter ? .6f : .15f);
                follower.DeactivateCustomGravity(scatter ? .6f : .15f);
            }
            if (scatter)
            {
                if (physical != null) RailgunPhysics.ReleasePlayers(physical);
                // The outward push targets _speed while cancelling 85% of current velocity; a
                // resting body with _speed 20 gets a 20 m/s change, and any change above 40 is
                // clamped.
                var force = Outward(body.worldCenterOfMass - Center,
                    body.GetInstanceID()) * _speed - body.linearVelocity * .85f;
                body.AddForce(Vector3.ClampMagnitude(force, 40), ForceMode.VelocityChange);
            }
            else
            {
                physical?.OverrideZeroGravity(.15f);
                // The same capped spring as for players, with gravity suspended briefly each step
                // so the pull can lift the body.
                body.AddForce(Vector3.ClampMagnitude(
                    (Center - body.worldCenterOfMass) * 18 -
                    body.linearVelocity * 7, 80), ForceMode.Acceleration);
            }
            count++;
        }
        if (scatter) ScatteredBodies = count;
        else PulledBodies = count;
    }
    void Burst()
    {
        // Runs once whichever loop calls it first, and begins the projection if no frame has done
        // so yet.
        if (_burst) return; _burst = true; _burstAt = World.Now;
        if (!_begun)
        {
            _begun = true;
            _projection.Begin(_direction);
        }
        // Scatter forces apply only within 0.75 seconds of the scheduled end; a pulse first
        // updated later than that plays the burst visual without moving anything.
        if (World.Now - (_start + _duration) < .75)
        {
            MovePlayers(true); MoveBodies(true);
        }
        _projection.Burst();
    }
    /// <summary>
    /// Waits until the pulse settles or is destroyed, then spawns; a destroyed pulse still leads to
    /// the spawn call.
    /// </summary>
    internal IEnumerator ReleaseOrb(Func<GameObject> spawn)
    {
        while (this != null && !Settled)
            yield return null;
        spawn();
    }
    void OnDestroy() => _projection?.Dispose();
}
