/*
 * Expands a shockwave ring across the floor from a point and draws a shorter shrinking sigil with
 * a tether from the eye. Both components measure time against World.Now from a start time, so they
 * work the same for any client that receives that time. EyeStalkerWave must get Begin before its
 * first Update, or Update destroys it because _source is null. While its crest grows, the wave
 * hurts and flings the local player at most once, and on the host it pushes each prop at most
 * once. The crest radius is clipped per direction by obstacle reach.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace Lorrato.MutantEnemies.Core
{
    internal sealed class EyeStalkerWave : MonoBehaviour
    {
        /// <summary>
        /// Ring resolution. Directions, _points and _reach all use this length.
        /// </summary>
        private const int Segments = 32;
        /// <summary>
        /// Half-width of the hit band around the crest, in metres. It is used on both the inner and
        /// the outer edge of the hit window.
        /// </summary>
        private const float Band = 0.58f;
        private const float MaxVerticalOffset = 3.25f;
        private const float FadeTime = 0.3f;
        /// <summary>
        /// Crest speed in metres per second. A limit of 14.5 reaches full size at 1 s and is fully
        /// faded by 1.3 s.
        /// </summary>
        private const float WaveSpeed = 14.5f;
        private static readonly Vector3[] Directions = BuildDirections();
        /// <summary>
        /// One overlap buffer shared by all waves. OverlapSphereNonAlloc fills at most 64
        /// colliders, and any beyond that are not seen in that frame.
        /// </summary>
        private static readonly Collider[] PropOverlaps = new Collider[64];
        private readonly Vector3[] _points = new Vector3[Segments];
        /// <summary>
        /// Distance from the raised centre to the first obstruction in each direction, capped by
        /// _limit. It is computed once in Begin.
        /// </summary>
        private readonly float[] _reach = new float[Segments];
        /// <summary>
        /// Instance IDs of props already pushed, so that each prop is launched at most once per
        /// wave.
        /// </summary>
        private readonly HashSet<int> _pushedProps = new HashSet<int>();
        private Mutations.EyeStalker _source;
        private Vector3 _eyeOrigin;
        private Vector3 _floorOrigin;
        private double _time;
        private float _limit;
        /// <summary>
        /// Crest radius at the previous frame. It sets the inner edge of the player hit window.
        /// </summary>
        private float _previous;
        private bool _finalExtraction;
        private bool _hitLocalPlayer;
        private LineRenderer _front;
        private LineRenderer _wake;
        private LineRenderer _mid;
        private LineRenderer _halo;

        /// <summary>
        /// Reads the material property so that it is created before the first wave needs it.
        /// </summary>
        internal static void Prewarm() { _ = EyeStalkerArt.WaveMaterial; }

        /// <summary>
        /// Registers six named sounds, each taken lazily from the ceiling-eye animation component,
        /// with two numbers per entry passed through. The pulse and whisper entries reuse the same
        /// blink clip with different numbers.
        /// </summary>
        internal static void WarmAudio()
        {
            NativeSounds.Preload("eyestalker.alert", () => NativeSounds.EnemyPart<EnemyCeilingEyeAnim>()?.sfxLaserBuildup, 0.72f, 1.15f);
            NativeSounds.Preload("eyestalker.open", () => NativeSounds.EnemyPart<EnemyCeilingEyeAnim>()?.sfxSpawn, 1.32f, 1.12f);
            NativeSounds.Preload("eyestalker.pulse", () => NativeSounds.EnemyPart<EnemyCeilingEyeAnim>()?.sfxBlink, 0.76f, 1.05f);
            NativeSounds.Preload("eyestalker.wave", () => NativeSounds.EnemyPart<EnemyCeilingEyeAnim>()?.sfxLaserBeam, 0.86f, 1.08f);
            NativeSounds.Preload("eyestalker.vanish", () => NativeSounds.EnemyPart<EnemyCeilingEyeAnim>()?.sfxDespawn, 1.24f, 0.98f);
            NativeSounds.Preload("eyestalker.whisper", () => NativeSounds.EnemyPart<EnemyCeilingEyeAnim>()?.sfxBlink, 1.48f, 0.42f);
        }
        
        internal void Begin(
            Mutations.EyeStalker source,
            Vector3 eyeOrigin,
            Vector3 floorOrigin,
            double time,
            float limit,
            bool finalExtraction)
        {
            _source = source;
            _eyeOrigin = eyeOrigin;
            _floorOrigin = floorOrigin;
            _time = time;
            // Limit is at least 1 m, which also keeps lifetime in Update positive.
            _limit = Mathf.Max(1f, limit);
            _finalExtraction = finalExtraction;
            _hitLocalPlayer = false;
            _pushedProps.Clear();
            // When the wave starts in the past, the crest starts where it already is. An elapsed
            // time of 0.2 s gives _previous = 2.9, so anything inside that radius is not hit after
            // the fact.
            float elapsed = Mathf.Max(0f, (float)(World.Now - time));
            _previous = Mathf.Clamp(elapsed * WaveSpeed, 0f, _limit);
            // Reach is measured from 0.65 m above the floor origin. Draw clips each ring point to
            // it, so the ring stops at walls.
            Vector3 center = _floorOrigin + Vector3.up * .65f;
            for (int i = 0; i < Segments; i++)
                _reach[i] = (World.Reach(center, Directions[i], _limit, source.OwnerRoot) - center).magnitude;
            _front = CreateRing("crest");
            _wake = CreateRing("wake");
            _mid = CreateRing("waist");
            _halo = CreateRing("crown");
        }

        /// <summary>
        /// Creates a disabled child ring with a closed loop of Segments world-space points. Draw
        /// enables it once its radius exceeds 0.04.
        /// </summary>
        private LineRenderer CreateRing(string ringName)
        {
            GameObject child = new GameObject(ringName);
            child.transform.SetParent(transform, false);
            LineRenderer ring = child.AddComponent<LineRenderer>();
            ring.enabled = false;
            ring.positionCount = Segments;
            ring.loop = true;
            ring.useWorldSpace = true;
            ring.sharedMaterial = EyeStalkerArt.WaveMaterial;
            ring.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ring.receiveShadows = false;
            return ring;
        }

        private void Update()
        {
            // The wave ends as soon as its owner is destroyed or no longer active.
            if (_source == null || !_source.Active) { Destroy(gameObject); return; }
            float elapsed = Mathf.Max(0f, (float)(World.Now - _time));
            // Example with a limit of 10: lifetime is about 0.69 s. At an elapsed time of 0.84 s,
            // fade = 1 - 0.15/0.3 = 0.5, and at 0.99 s the object is destroyed.
            float lifetime = _limit / WaveSpeed;
            float front = Mathf.Min(_limit, elapsed * WaveSpeed);
            float fade = 1f - Mathf.Clamp01((elapsed - lifetime) / FadeTime);
            if (fade <= 0f) { Destroy(gameObject); return; }
            // Hits and pushes run only while the crest grows. Once it stops at _limit, front
            // equals _previous and nothing more is hit.
            if (front > _previous)
            {
                if (!_hitLocalPlayer) HitPlayersAtCrest(front);
                // Only the host applies prop forces.
                if (World.Host) PushPropsAtCrest(front);
            }
            _previous = front;
            Color rose = _finalExtraction ? EyeStalkerArt.CrimsonCore : EyeStalkerArt.Violet;
            Color pale = _finalExtraction ? EyeStalkerArt.Violet : EyeStalkerArt.PaleViolet;
            // There are four rings: the crest, a wake trailing 0.55 m behind, a waist at 96%
            // raised 0.92 m, and a crown at 76% raised 1.68 m. Each has its own alpha factor.
            Draw(_front, front, .24f, fade, .1f, rose);
            Draw(_wake, Mathf.Max(0f, front - .55f), .12f, fade * .65f, .1f, pale);
            Draw(_mid, front * .96f, .14f, fade * .72f, .92f, pale);
            Draw(_halo, front * .76f, .1f, fade * .45f, 1.68f, rose);
        }
        
        private void HitPlayersAtCrest(float radius)
        {
            Vector3 horizontalOrigin = _floorOrigin + Vector3.up * .65f;
            foreach (PlayerAvatar avatar in World.Players)
            {
                // Only living avatars that World.IsLocal accepts are considered.
                if (!World.Alive(avatar) || !World.IsLocal(avatar)) continue;
                // A tumbling avatar is measured at its tumble body's centre of mass, and any other
                // avatar at its chest.
                PlayerTumble tumble = Native.Get(Native.PlayerTumbling, avatar, false) ? Native.Read<PlayerTumble>(Native.AvatarTumble, avatar) : null;
                Rigidbody tumbleBody = Native.Read<Rigidbody>(Native.TumbleBody, tumble);
                Vector3 position = tumbleBody != null ? tumbleBody.worldCenterOfMass : World.Chest(avatar);
                if (Mathf.Abs(position.y - _floorOrigin.y) > MaxVerticalOffset)
                    continue;
                Vector3 flat = position - _floorOrigin;
                flat.y = 0f;
                float distance = flat.magnitude;
                // The hit window runs from the last crest minus Band to the current crest plus
                // Band, capped at the limit. With _previous 3 and radius 3.5 it spans 2.42 to
                // 4.08.
                if (distance < _previous - Band || distance > Mathf.Min(_limit, radius + Band)) continue;
                // Line of sight is checked from the raised centre, ignoring the owner's own
                // colliders.
                if (World.Blocked(horizontalOrigin, position, _source.OwnerRoot)) continue;
                // Setting the flag first means that every path below counts as this wave's single
                // hit.
                _hitLocalPlayer = true;
                World.Hurt(avatar, 12, _source.OwnerEnemy);
                // A player standing on the centre is pushed along +Z.
                Vector3 direction = distance > .04f ? flat / distance : Vector3.forward;
                float push = EyeStalkerRules.PlayerPushSpeed(distance, _limit, _finalExtraction);
                // Horizontal push from EyeStalkerRules plus a fixed 2.15 upward.
                Vector3 flight = Vector3.ProjectOnPlane(direction, Vector3.up).normalized * push + Vector3.up * 2.15f;
                // An avatar already tumbling gets the flight scaled by body mass (at least 1), and
                // the method ends.
                if (tumble != null && tumbleBody != null && Native.Get(Native.PlayerTumbling, avatar, false)) { tumble.TumbleForce(flight * Mathf.Max(1f, tumbleBody.mass)); return; }
                PlayerController controller = PlayerController.instance;
                // Otherwise the avatar must be the PlayerController's own. It gets an impulse, a
                // forced tumble of 1.15 when the controller is enabled and not kinematic, and
                // camera shake.
                if (controller != null && controller.playerAvatarScript == avatar)
                {
                    controller.ForceImpulse(flight);
                    if (controller.enabled && !controller.rb.isKinematic)
                    {
                        PlayerTumble localTumble = Native.Read<PlayerTumble>(Native.AvatarTumble, avatar);
                        Rigidbody localBody = Native.Read<Rigidbody>(Native.TumbleBody, localTumble);
                        if (localTumble != null && localBody != null)
                        {
                            localTumble.TumbleRequest(true, false);
                            localTumble.TumbleOverrideTime(1.15f);
                            localTumble.TumbleForce(flight * Mathf.Max(1f, localBody.mass));
                        }
                    }
                    if (GameDirector.instance != null)
                    {
                        GameDirector.instance.CameraShake.ShakeDistance(4f, 3f, 10f, _floorOrigin, .35f);
                        GameDirector.instance.CameraImpact.ShakeDistance(4f, 3f, 10f, _floorOrigin, .12f);
                    }
                    return;
                }
            }
        }
        
        /// <summary>
        /// The overlap sphere has no inner edge and grows with the crest. Each prop is therefore
        /// launched on the first frame it falls within Band of the crest, and _pushedProps skips it
        /// after that.
        /// </summary>
        private void PushPropsAtCrest(float radius)
        {
            float outerRadius = Mathf.Min(_limit, radius + Band);
            if (outerRadius <= .1f) return;
            Vector3 horizontalOrigin = _floorOrigin + Vector3.up * .65f;
            int hits = Physics.OverlapSphereNonAlloc(horizontalOrigin, outerRadius, PropOverlaps, Layers.PropsCartHinge, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; i++)
            {
                Collider collider = PropOverlaps[i];
                // The owner's own colliders are ignored.
                if (collider == null || collider.transform.IsChildOf(_source.OwnerRoot)) continue;
                Rigidbody body = collider.attachedRigidbody;
                // Kinematic bodies, enemy bodies and player tumble bodies are not pushed.
                if (body == null || body.isKinematic || body.GetComponent<EnemyRigidbody>() != null || body.GetComponent<PlayerTumble>() != null) continue;
                PhysGrabObject prop = body.GetComponent<PhysGrabObject>() ?? collider.GetComponentInParent<PhysGrabObject>();
                // Dead props and anything hinged are skipped.
                if (prop == null || prop.dead || body.GetComponent<PhysGrabHinge>() != null || collider.GetComponentInParent<PhysGrabHinge>() != null) continue;
                Vector3 point = prop.centerPoint;
                // Props get 0.6 m more vertical tolerance than players.
                if (Mathf.Abs(point.y - _floorOrigin.y) > MaxVerticalOffset + .6f) continue;
                Vector3 flat = point - _floorOrigin;
                flat.y = 0f;
                float distance = flat.magnitude;
                // The ID is recorded before the line-of-sight test, so a prop that is blocked on
                // its first frame in range is not tried again in this wave.
                if (distance > outerRadius || !_pushedProps.Add(prop.GetInstanceID()) || World.Blocked(horizontalOrigin, point, _source.OwnerRoot)) continue;
                // Carts get less lift, 1.1 against 1.55.
                bool cart = prop.GetComponent<PhysGrabCart>() != null || body.GetComponent<PhysGrabCart>() != null;
                // A prop at the centre uses a ring direction chosen by its overlap index.
                Vector3 direction = distance > .04f ? flat / distance : Directions[i % Segments];
                float push = EyeStalkerRules.PropPushSpeed(body.mass, distance, _limit, cart);
                // VelocityChange ignores mass, so any mass scaling comes only from PropPushSpeed.
                body.AddForce(direction * push + Vector3.up * (cart ? 1.1f : 1.55f), ForceMode.VelocityChange);
            }
        }

        /// <summary>
        /// Each point sits at the smaller of the radius and that direction's reach, so the ring
        /// flattens against obstacles. Alpha is written into the colour.
        /// </summary>
        private void Draw(LineRenderer ring, float radius, float width, float alpha, float heightOffset, Color baseColor)
        {
            if (ring == null) return;
            ring.enabled = radius > .04f;
            if (!ring.enabled) return;
            for (int i = 0; i < Segments; i++)
                _points[i] = _floorOrigin + Directions[i] * Mathf.Min(radius, _reach[i]) + Vector3.up * heightOffset;
            ring.SetPositions(_points);
            ring.widthMultiplier = width;
            baseColor.a = alpha;
            ring.startColor = ring.endColor = baseColor;
        }

        /// <summary>
        /// Evenly spaced unit vectors on the XZ plane, 11.25 degrees apart, starting along +X.
        /// </summary>
        private static Vector3[] BuildDirections()
        {
            Vector3[] result = new Vector3[Segments];
            for (int i = 0; i < Segments; i++)
            {
                float angle = i * ((Mathf.PI * 2f) / Segments);
                result[i] = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            }
            return result;
        }
    }
    /// <summary>
    /// Draws a rotating floor ring that tightens from 2.05 m to 0.52 m over the duration, plus a
    /// tether from the eye to just above the floor. It destroys itself 0.1 s after the duration
    /// ends.
    /// </summary>
    internal sealed class EyeStalkerSigil : MonoBehaviour
    {
        private const int Segments = 28;
        private readonly Vector3[] _points = new Vector3[Segments];
        private Vector3 _eyeOrigin;
        private Vector3 _floorOrigin;
        private double _start;
        private float _duration;
        private bool _finalExtraction;
        private LineRenderer _ring;
        private LineRenderer _beam;

        internal void Begin(Vector3 eyeOrigin, Vector3 floorOrigin, double start, float duration, bool finalExtraction)
        {
            _eyeOrigin = eyeOrigin;
            _floorOrigin = floorOrigin;
            _start = start;
            // A floor of 0.15 s keeps the progress division away from zero.
            _duration = Mathf.Max(.15f, duration);
            _finalExtraction = finalExtraction;
            GameObject ringObject = new GameObject("sigil ring");
            ringObject.transform.SetParent(transform, false);
            _ring = ringObject.AddComponent<LineRenderer>();
            _ring.positionCount = Segments;
            _ring.loop = true;
            _ring.useWorldSpace = true;
            _ring.sharedMaterial = EyeStalkerArt.SigilMaterial;
            _ring.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _ring.receiveShadows = false;
            GameObject beamObject = new GameObject("sigil tether");
            beamObject.transform.SetParent(transform, false);
            _beam = beamObject.AddComponent<LineRenderer>();
            _beam.positionCount = 2;
            _beam.useWorldSpace = true;
            _beam.sharedMaterial = EyeStalkerArt.SigilMaterial;
            _beam.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _beam.receiveShadows = false;
        }

        private void Update()
        {
            float elapsed = (float)(World.Now - _start);
            if (elapsed >= _duration + .1f) { Destroy(gameObject); return; }
            float progress = Mathf.Clamp01(elapsed / _duration);
            // Pulse swings between 0.1 and 1.0 at 26 rad/s, which is about 4.1 cycles per second.
            float pulse = .55f + .45f * Mathf.Sin(elapsed * 26f);
            float radius = Mathf.Lerp(2.05f, .52f, progress);
            if (_ring != null)
            {
                for (int i = 0; i < Segments; i++)
                {
                    // The ring rotates at 2.4 rad/s and floats 0.08 m above the floor.
                    float angle = i * ((Mathf.PI * 2f) / Segments) + elapsed * 2.4f;
                    _points[i] = _floorOrigin + new Vector3(Mathf.Cos(angle) * radius, .08f, Mathf.Sin(angle) * radius);
                }
                _ring.SetPositions(_points);
                _ring.widthMultiplier = Mathf.Lerp(.11f, .22f, progress);
                Color c = _finalExtraction ? EyeStalkerArt.CrimsonCore : EyeStalkerArt.Violet;
                // Ring alpha ranges from 0.595 to 1.0.
                c.a = .55f + .45f * pulse;
                _ring.startColor = _ring.endColor = c;
            }
            if (_beam != null)
            {
                _beam.SetPosition(0, _eyeOrigin);
                _beam.SetPosition(1, _floorOrigin + Vector3.up * .1f);
                _beam.widthMultiplier = Mathf.Lerp(.05f, .16f, progress);
                Color start = EyeStalkerArt.PaleViolet;
                Color end = _finalExtraction ? EyeStalkerArt.CrimsonCore : EyeStalkerArt.Violet;
                // Tether alpha ranges from 0.5 to 0.95, with a pale start at the eye and a
                // coloured end at the floor.
                start.a = end.a = .45f + .5f * pulse;
                _beam.startColor = start; _beam.endColor = end;
            }
        }
    }
}
