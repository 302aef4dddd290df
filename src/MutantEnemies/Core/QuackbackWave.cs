/*
 * Drives and draws one quack ring as a component. Begin records the origin, start time and mode,
 * measures how far the ring can reach in each direction before an obstacle, and creates the line
 * renderers. Update then derives the radius from World.Now on every frame. A warning ring shrinks
 * and flickers for about 1.25 s and pushes nothing. A release ring grows at Speed to its limit,
 * shoves the local player once and, on the host, each prop once as the crest sweeps past, then
 * fades out. The wave destroys its own GameObject when it ends or when its source is gone or
 * inactive.
 */
using System.Collections.Generic;
using UnityEngine;
using Lorrato.MutantEnemies.Core;

namespace Lorrato.MutantEnemies.Core;

/// <summary>
/// A quack ring expanding from the Duck's position and knocking aside anyone its front edge
/// reaches. The ring expands at a fixed speed and fades after reaching its limit.
/// </summary>
internal sealed class QuackbackWave : MonoBehaviour
{
    /// <summary>
    /// Radius growth per second of World.Now time. For example, a limit of 9.5 is reached after
    /// about 0.70 s.
    /// </summary>
    internal const float Speed = 13.5f;
    /// <summary>
    /// Sets the point count of every ring and the number of probe directions. _points, _reach and
    /// Directions are all sized by it.
    /// </summary>
    private const int Segments = 32;
    private const float Band = 0.5f;
    /// <summary>
    /// Players more than this far above or below the origin are not hit. The same value is the
    /// upward lift of amplified pushes.
    /// </summary>
    private const float Height = 1.85f;
    /// <summary>
    /// Seconds the ring takes to fade out after the crest reaches the limit.
    /// </summary>
    private const float FadeTime = 0.28f;

    /// <summary>
    /// Scratch buffer reused by Draw for every ring, so that no array is allocated per frame.
    /// </summary>
    private readonly Vector3[] _points = new Vector3[Segments];
    /// <summary>
    /// Distance to the first obstacle along each direction, measured once in Begin. Draw caps each
    /// ring point at this distance, so the ring stops at walls.
    /// </summary>
    private readonly float[] _reach = new float[Segments];
    /// <summary>
    /// Instance IDs of props already pushed by this wave.
    /// </summary>
    private readonly HashSet<int> _pushedProps = new();
    private Mutations.Quackback _source;
    private LineRenderer _front;
    private LineRenderer _echo;
    private LineRenderer _halo;
    internal Vector3 Origin => _origin;
    private Vector3 _origin;
    /// <summary>
    /// Start time on World.Now's clock; all elapsed times are measured from it.
    /// </summary>
    private double _time;
    private float _limit;
    /// <summary>
    /// Radius on the previous frame. The crest is treated as sweeping the band between this value
    /// and the current radius.
    /// </summary>
    private float _previous;
    /// <summary>
    /// Id of the followed player, where 0 means none. A followed player and the props that player
    /// holds are spared unless the wave is in predator mode.
    /// </summary>
    private int _followed;
    private bool _warning;
    private bool _alarm;
    private bool _predator;
    /// <summary>
    /// Set once the local player has been shoved, so PushAtCrest does not run again for this wave.
    /// </summary>
    private bool _pushed;
    private static Material _waveMaterial;

    internal bool Warning => _warning;
    internal bool Predator => _predator;

    /// <summary>
    /// 32 unit vectors on the horizontal plane, shared by every wave.
    /// </summary>
    private static readonly Vector3[] Directions = BuildDirections();
    /// <summary>
    /// Overlap buffer shared by all waves. A query finding more than 48 colliders sees only the
    /// ones written into it.
    /// </summary>
    private static readonly Collider[] PropOverlaps = new Collider[48];
    private static int _propMask = -1;
    /// <summary>
    /// The layer mask is read once and cached, with -1 marking the not-yet-read state.
    /// </summary>
    private static int PropMask => _propMask < 0 ? _propMask = Layers.PropsCartHinge : _propMask;

    /// <summary>
    /// Builds the shared wave material ahead of time so the first wave does not pay for the
    /// shader lookup.
    /// </summary>
    internal static void Prewarm()
    {
        // The material is built only once per session.
        if (_waveMaterial != null)
        {
            return;
        }

        // When the shader is missing or unsupported, _waveMaterial stays null and Begin tries
        // again later.
        Shader shader = Shader.Find("Sprites/Default");
        if (shader != null && shader.isSupported)
        {
            _waveMaterial = new Material(shader) { name = "Quackback wave", hideFlags = HideFlags.HideAndDontSave };
        }
    }

    /// <summary>
    /// Preloads every Quackback sound variant.
    /// </summary>
    internal static void WarmAudio()
    {
        // All six variants come from the duck's animation sounds and differ only by key and the
        // two numeric arguments.
        NativeSounds.Preload("quackback.quack", () => NativeSounds.EnemyPart<EnemyDuck>()?.anim?.quackSound, 1f, 0.95f);
        NativeSounds.Preload("quackback.sub", () => NativeSounds.EnemyPart<EnemyDuck>()?.anim?.quackSound, 0.68f, 0.55f);
        NativeSounds.Preload("quackback.warning", () => NativeSounds.EnemyPart<EnemyDuck>()?.anim?.quackSound, 1.24f, 0.78f);
        NativeSounds.Preload("quackback.alarm", () => NativeSounds.EnemyPart<EnemyDuck>()?.anim?.quackSound, 0.7f, 1.05f);
        NativeSounds.Preload("quackback.predator.roar", () => NativeSounds.EnemyPart<EnemyDuck>()?.anim?.transformSound, 0.88f, 0.95f);
        NativeSounds.Preload("quackback.predator.quack", () => NativeSounds.EnemyPart<EnemyDuck>()?.anim?.quackSound, 0.6f, 1.05f);
    }

    /// <summary>
    /// Starts a wave. A warning is a short flickering ring that closes in; a release expands to
    /// its limit and shoves what its crest passes.
    /// </summary>
    internal void Begin(Mutations.Quackback source, Vector3 origin, double time, int followed, float limit, bool warning = false, bool alarm = false, bool predator = false)
    {
        _source = source;
        _origin = origin;
        _time = time;
        _followed = followed;
        _limit = limit;
        _warning = warning;
        _alarm = alarm;
        _predator = predator;
        // Each prop is pushed at most once per wave.
        _pushedProps.Clear();
        // A wave whose start time lies in the past begins with the radius it would already have.
        // For example, 0.2 s late gives 2.7, clamped to the limit. PushAtCrest then skips players
        // the crest has already passed.
        _previous = Mathf.Clamp((float)(World.Now - time) * Speed, 0f, limit);
        // Warning rings start at a radius of 1.25 and never grow, so they only need a short probe.
        float maxReach = warning ? 1.35f : limit;
        for (int i = 0; i < Segments; i++)
        {
            // World.Reach returns a point, and its distance from the origin is stored.
            _reach[i] = (World.Reach(origin, Directions[i], maxReach, source.OwnerRoot) - origin).magnitude;
        }

        // Fallback for when the material was not prewarmed.
        if (_waveMaterial == null)
        {
            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null || !shader.isSupported)
            {
                // Without a usable shader no renderers are created. Draw then skips the null
                // rings, but Update still performs the pushes.
                return;
            }

            _waveMaterial = new Material(shader) { name = "Quackback wave", hideFlags = HideFlags.HideAndDontSave };
        }

        _front = CreateLine("crest");
        _echo = CreateLine("wake");
        // Warning rings get no halo; Draw ignores the null _halo.
        if (!warning)
        {
            _halo = CreateLine("halo");
        }
    }

    /// <summary>
    /// Each ring starts disabled until Draw gives it a radius. It uses world-space positions as a
    /// closed loop on the shared material.
    /// </summary>
    private LineRenderer CreateLine(string name)
    {
        GameObject child = new GameObject(name);
        child.transform.SetParent(transform, false);
        LineRenderer line = child.AddComponent<LineRenderer>();
        line.enabled = false;
        line.positionCount = Segments;
        line.loop = true;
        line.useWorldSpace = true;
        line.sharedMaterial = _waveMaterial;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        line.receiveShadows = false;
        return line;
    }

    private void Update()
    {
        // This ends the wave as soon as its Quackback is destroyed or inactive.
        if (_source == null || !_source.Active)
        {
            Destroy(gameObject);
            return;
        }

        // Elapsed time is clamped at zero so that a start time in the future cannot give a
        // negative radius.
        float elapsed = Mathf.Max(0f, (float)(World.Now - _time));
        if (_warning)
        {
            if (elapsed > 1.25f)
            {
                Destroy(gameObject);
                return;
            }

            // Oscillates between 0 and 1 about 4.6 times a second.
            float flicker = 0.5f + 0.5f * Mathf.Sin(elapsed * 29f);
            // The crest closes in from 1.25 to 0.44 over 1.1 s. Lerp clamps, so it holds at 0.44
            // until the warning ends at 1.25 s.
            Draw(_front, Mathf.Lerp(1.25f, 0.44f, elapsed / 1.1f), 0.16f, 0.58f + flicker * 0.42f, 0f);
            Draw(_echo, 0.38f + flicker * 0.48f, 0.09f, 0.42f, 0f);
            return;
        }

        float radius = Mathf.Min(_limit, elapsed * Speed);
        // With a limit of 9.5, alpha stays 1 until about 0.70 s and reaches 0 at about 0.98 s.
        float alpha = 1f - Mathf.Clamp01((elapsed - _limit / Speed) / FadeTime);
        if (alpha <= 0f)
        {
            Destroy(gameObject);
            return;
        }

        // The crest shoves the local player it passes once per wave, and on the host also the
        // props it reaches, scaled by their mass.
        if (radius > _previous)
        {
            if (!_pushed)
            {
                PushAtCrest(radius);
            }

            // Props are pushed only on the host, while each client pushes only its own local
            // player.
            if (World.Host)
            {
                PushPropsAtCrest(radius);
            }
        }

        _previous = radius;
        float width = _alarm || _predator ? 0.25f : 0.18f;
        Draw(_front, radius, width, alpha, 0f);
        // The echo trails 0.55 behind the crest, and the halo sits at 94% of the radius, raised by
        // 0.55.
        Draw(_echo, radius - 0.55f, 0.1f, alpha * 0.6f, 0f);
        Draw(_halo, radius * 0.94f, _alarm || _predator ? 0.11f : 0.08f, alpha * 0.52f, 0.55f);
    }

    /// <summary>
    /// Walks the players and pushes at most one of them: the first local, living, non-exempt player
    /// inside the crest band with a clear line to the origin.
    /// </summary>
    private void PushAtCrest(float radius)
    {
        bool amplified = _alarm || _predator;
        foreach (PlayerAvatar player in World.Players)
        {
            if (!World.Alive(player) || !World.IsLocal(player))
            {
                continue;
            }

            if (QuackbackRules.IsPlayerExempt(World.Id(player), _followed, _predator))
            {
                continue;
            }

            bool tumbling = Native.Get(Native.PlayerTumbling, player, false);
            PlayerTumble tumble = tumbling ? Native.Read<PlayerTumble>(Native.AvatarTumble, player) : null;
            Rigidbody tumbleBody = Native.Read<Rigidbody>(Native.TumbleBody, tumble);
            // A tumbling player is measured from the tumble body's centre of mass; otherwise the
            // chest position is used.
            Vector3 target = tumbleBody != null ? tumbleBody.worldCenterOfMass : World.Chest(player);
            Vector3 offset = target - _origin;
            if (Mathf.Abs(offset.y) > Height)
            {
                continue;
            }

            offset.y = 0f;
            float distance = offset.magnitude;
            // The band reaches 0.5 behind the previous radius and 0.5 ahead of the current one,
            // capped at the limit. For example, a previous radius of 4 and a current radius of 4.3
            // give 3.5 to 4.8.
            if (distance < _previous - 0.5f || distance > Mathf.Min(_limit, radius + 0.5f) ||
                World.Blocked(_origin, target, _source.OwnerRoot))
            {
                continue;
            }

            // A player standing on the origin is pushed along the source's forward direction.
            Vector3 direction = distance > 0.03f ? offset / distance : _source.transform.forward;
            // Closer players are pushed harder. With a limit of 9.5 and no amplification, distance
            // 0 gives 9.2 and distance 9.5 gives 4.0.
            float speed = QuackbackRules.BystanderPushSpeed(distance, _limit, amplified);
            float lift = amplified ? Height : 1.45f;
            Vector3 force = Vector3.ProjectOnPlane(direction, Vector3.up).normalized * speed + Vector3.up * lift;
            if (tumble != null && tumbleBody != null && tumbling)
            {
                // A tumbling body is pushed through its tumble, with the force scaled by the
                // body's mass.
                tumble.TumbleForce(force * tumbleBody.mass);
                _pushed = true;
                return;
            }

            PlayerController controller = PlayerController.instance;
            // A non-tumbling player is pushed only when it is the local controller's avatar.
            // Otherwise the loop goes on and _pushed stays false.
            if (controller != null && controller.playerAvatarScript == player)
            {
                controller.ForceImpulse(force);
                // Within 3.6, or 4.8 when amplified, a player whose controller is enabled and not
                // kinematic is also made to tumble.
                if (controller.enabled && !controller.rb.isKinematic &&
                    QuackbackRules.ShouldTumbleBystander(distance, amplified))
                {
                    // Close in, the impulse is followed by a real tumble.
                    PlayerTumble impulseTumble = Native.Read<PlayerTumble>(Native.AvatarTumble, player);
                    Rigidbody body = Native.Read<Rigidbody>(Native.TumbleBody, impulseTumble);
                    if (impulseTumble != null && body != null)
                    {
                        impulseTumble.TumbleRequest(true, false);
                        impulseTumble.TumbleOverrideTime(0.8f);
                        impulseTumble.TumbleForce(force * Mathf.Max(1f, body.mass));
                    }
                }

                _pushed = true;
                return;
            }
        }
    }

    private void PushPropsAtCrest(float radius)
    {
        // The sphere reaches 0.5 past the crest but never past the limit.
        float reach = Mathf.Min(_limit, radius + 0.5f);
        if (reach <= 0.1f)
        {
            return;
        }

        // Props and cart hinge layers; enemies, tumbling players and hinges are skipped below.
        int hits = Physics.OverlapSphereNonAlloc(_origin, reach, PropOverlaps, PropMask,
            QueryTriggerInteraction.Ignore);
        bool amplified = _alarm || _predator;
        for (int i = 0; i < hits; i++)
        {
            Collider collider = PropOverlaps[i];
            // Colliders belonging to the source's own hierarchy are skipped.
            if (collider == null || collider.transform.IsChildOf(_source.OwnerRoot))
            {
                continue;
            }

            Rigidbody body = collider.attachedRigidbody;
            if (body == null || body.isKinematic || body.GetComponent<EnemyRigidbody>() != null ||
                body.GetComponent<PlayerTumble>() != null)
            {
                continue;
            }

            // Only grabbable props are pushed, never hinges.
            PhysGrabObject physProp = body.GetComponent<PhysGrabObject>() ?? collider.GetComponentInParent<PhysGrabObject>();
            if (physProp == null || physProp.dead ||
                body.GetComponent<PhysGrabHinge>() != null || collider.GetComponentInParent<PhysGrabHinge>() != null)
            {
                continue;
            }

            // Normal quacks spare props held by the followed player.
            if (!_predator && _followed != 0 && physProp.playerGrabbing != null)
            {
                bool ownProp = false;
                for (int p = 0; p < physProp.playerGrabbing.Count; p++)
                {
                    PhysGrabber grabber = physProp.playerGrabbing[p];
                    if (grabber != null && grabber.playerAvatar != null && World.Id(grabber.playerAvatar) == _followed)
                    {
                        ownProp = true;
                        break;
                    }
                }

                if (ownProp)
                {
                    continue;
                }
            }

            Vector3 center = physProp.centerPoint;
            Vector3 offset = center - _origin;
            if (Mathf.Abs(offset.y) > 2.5f)
            {
                continue;
            }

            offset.y = 0f;
            float distance = offset.magnitude;
            // The ID is recorded before the line-of-sight test, so a prop found behind cover is
            // not tried again later in this wave.
            if (distance > reach || !_pushedProps.Add(physProp.GetInstanceID()) ||
                World.Blocked(_origin, center, _source.OwnerRoot))
            {
                continue;
            }

            Vector3 direction = distance > 0.03f ? offset / distance : _source.transform.forward;
            float speed = QuackbackRules.PropPushSpeed(body.mass, distance, _limit, amplified);
            // VelocityChange ignores mass, so PropPushSpeed applies the mass itself. For example,
            // mass 1 at distance 0 gives 4.2, while mass 4 at the limit gives about 1.0, which is
            // raised to the floor of 1.5.
            body.AddForce(direction * speed + Vector3.up * (amplified ? 1.15f : 0.85f), ForceMode.VelocityChange);
        }
    }

    private void Draw(LineRenderer ring, float radius, float width, float alpha, float heightOffset)
    {
        if (ring == null)
        {
            return;
        }

        // Rings at radius 0.03 or less are hidden, such as the echo during the first few
        // hundredths of a second.
        ring.enabled = radius > 0.03f;
        if (!ring.enabled)
        {
            return;
        }

        for (int i = 0; i < Segments; i++)
        {
            // Each point is capped at its direction's measured reach, so the ring bends inward at
            // walls.
            _points[i] = _origin + Directions[i] * Mathf.Min(radius, _reach[i]) + Vector3.up * heightOffset;
        }

        ring.SetPositions(_points);
        ring.widthMultiplier = width;
        // Predator waves are red, alarms and warnings orange, normal quacks the Quackback tint.
        Color color = _predator ? new Color(1f, 0.28f, 0.2f)
            : _alarm || _warning ? new Color(1f, 0.55f, 0.2f) : (Color)Mutations.Quackback.Tint;
        color.a = alpha;
        ring.startColor = ring.endColor = color;
    }

    private static Vector3[] BuildDirections()
    {
        Vector3[] directions = new Vector3[Segments];
        for (int i = 0; i < Segments; i++)
        {
            // The angle steps by 11.25 degrees per segment.
            float angle = i * (2f * Mathf.PI / Segments);
            directions[i] = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
        }

        return directions;
    }
}
