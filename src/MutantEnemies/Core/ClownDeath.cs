/*
 * Plays a mutated Beamer enemy's death show. A component spawned at death lifts a projection and
 * fires timed volleys of five turning rays. The rays hurt local players and, on the host, shove
 * grabbable props, then the projection bursts and the object destroys itself. Update handles
 * visuals and sound and FixedUpdate handles hits, but both get the volley index and its elapsed
 * time from TryVolley on the same age, so what is drawn matches what is struck. ClownNative wraps
 * reflected EnemyBeamer fields and methods. The Harmony patches let a Ringmaster component take
 * over the native vision, attack, rotation, death and spawn paths.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Lorrato.MutantEnemies.Mutations;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Lorrato.MutantEnemies.Core
{
    public sealed class ClownDeath : MonoBehaviour
    {
        internal const float CollapseSeconds = 2.85f;
        internal const int RayCount = 5;
        internal const int VolleyCountLimit = 14;
        internal const int BeamDamage = 22;
        private const float FirstVolley = 0.14f;
        private const float VolleyInterval = 0.19f;
        private const float BeamDuration = 0.16f;
        private const float Range = 16.5f;
        private const float HitCooldown = 0.35f;
        /// <summary>
        /// Three renderers per ray, in the order aura, sheath, core: ray i uses indices i*3, i*3+1
        /// and i*3+2, so this array must stay RayCount * 3 long.
        /// </summary>
        private readonly LineRenderer[] _beams = new LineRenderer[RayCount * 3];
        private readonly Transform[] _impactCaps = new Transform[RayCount];
        /// <summary>
        /// Keyed by player id, each holds the World.Now time before which that player can't be hit
        /// again.
        /// </summary>
        private readonly Dictionary<int, double> _playerHitUntil = new Dictionary<int, double>();
        private readonly Dictionary<int, double> _objectHitUntil = new Dictionary<int, double>();
        /// <summary>
        /// Reused buffer for the capsule overlap; props beyond 48 overlapping colliders in one ray
        /// are not seen.
        /// </summary>
        private readonly Collider[] _propHits = new Collider[48];
        private PonyDeathProjection _effect;
        private Transform _source;
        private Vector3 _origin;
        private Vector3 _forward;
        private float _lift;
        private double _start;
        private bool _begun;
        private bool _burst;
        private bool _failed;
        private int _volley = -1;

        /// <summary>
        /// Done once the show failed, or 0.28 s after the burst's scheduled time (start + 3.13 s).
        /// ReleaseOrb waits on this.
        /// </summary>
        internal bool Settled => _failed || (_burst && World.Now >= _start + CollapseSeconds + 0.28);
        internal int VolleyCount => _volley + 1;
        internal int DamageHits { get; private set; }

        /// <summary>
        /// Rays ignore colliders under this transform, so the dying enemy's own body never stops a
        /// beam or takes a shove.
        /// </summary>
        private Transform CollisionOwner => _source != null ? _source : transform;

        /// <summary>
        /// Builds the show in the enemy's scene. If any setup step throws, the new object is
        /// destroyed before the exception is rethrown, so no half-built show is left behind.
        /// </summary>
        internal static ClownDeath Create(Ringmaster source, Transform visual, Vector3 origin, Vector3 forward, double start)
        {
            GameObject go = new GameObject("Ringmaster last beam show");
            go.transform.position = origin;
            SceneManager.MoveGameObjectToScene(go, source.gameObject.scene);
            ClownDeath death = go.AddComponent<ClownDeath>();
            try
            {
                death._origin = origin;
                death._forward = forward;
                death._start = start;
                death._source = source.OwnerRoot;
                // The rise height is how far World.Reach gets up to 1.75 units above the origin,
                // less 0.27, never below zero. For example, a reach of 1.75 gives a lift of 1.48.
                death._lift = Mathf.Max(0f, Vector3.Distance(origin, World.Reach(origin, Vector3.up, 1.75f, death._source)) - 0.27f);
                death._effect = new PonyDeathProjection(go.transform, visual, origin, true);
                for (int i = 0; i < RayCount; i++)
                {
                    death._beams[i * 3] = ClownArt.Line(death.transform, "Death beam aura", 0.3f,
                        new Color(0.86f, 0.14f, 0.56f, 0.72f));
                    death._beams[i * 3 + 1] = ClownArt.Line(death.transform, "Death beam sheath", FirstVolley,
                        new Color(1f, 0.36f, 0.14f, 0.92f));
                    death._beams[i * 3 + 2] = ClownArt.Line(death.transform, "Death beam core", 0.055f,
                        new Color(1f, 0.96f, 0.8f, 1f));
                    LineRenderer beam = death._beams[i * 3];
                    // All three lines start hidden. PoseBeams enables them only while a volley is
                    // active.
                    death._beams[i * 3 + 1].enabled = death._beams[i * 3 + 2].enabled = beam.enabled = false;
                    Transform cap = ClownArt.Hook(death.transform);
                    cap.name = "Death beam impact cap";
                    cap.localScale = Vector3.one * 0.45f;
                    cap.gameObject.SetActive(false);
                    death._impactCaps[i] = cap;
                }
                return death;
            }
            catch
            {
                Destroy(go);
                throw;
            }
        }

        private void Update()
        {
            // Does nothing before the start time, so a show created ahead of time waits. Once
            // _failed is set, it also stops touching state that may be half torn down.
            if (_effect == null || _failed || World.Now < _start) return;
            try
            {
                float age = (float)(World.Now - _start);
                if (!_begun)
                {
                    // The flag makes Begin run once, on the first frame at or after start.
                    _begun = true;
                    _effect.Begin(_forward);
                }
                Vector3 center = BeamCenter(age);
                _effect.Animate(center, age, CollapseSeconds);
                PoseBeams(center, age);
                // The burst fires once, on the first frame where age reaches 2.85 s. The object is
                // then removed 1.5 s later, at age 4.35.
                if (age >= CollapseSeconds && !_burst)
                {
                    _burst = true;
                    _effect.Burst();
                }
                if (age >= CollapseSeconds + 1.5f) Destroy(gameObject);
            }
            catch (System.Exception error)
            {
                Stop(error);
            }
        }

        /// <summary>
        /// Hits run on the physics step rather than per frame, so damage and shoves do not depend
        /// on frame rate. They stop at the burst or at 2.85 s, whichever comes first.
        /// </summary>
        private void FixedUpdate()
        {
            if (_effect == null || _failed || _burst) return;
            double now = World.Now;
            float age = (float)(now - _start);
            if (age < FirstVolley || age >= CollapseSeconds) return;
            try
            {
                // Between volleys, or after the fourteenth, nothing is tested.
                if (!TryVolley(age, out int volley, out float elapsed)) return;
                Vector3 origin = BeamCenter(age);
                Transform owner = CollisionOwner;
                bool host = World.Host;
                for (int i = 0; i < RayCount; i++)
                {
                    Vector3 end = BeamEnd(origin, volley, elapsed, i, out bool terrain, out Vector3 normal);
                    foreach (PlayerAvatar player in World.Players)
                    {
                        // Each client only damages its own living player, so every player is hit
                        // once rather than once per client.
                        if (!World.Alive(player) || !World.IsLocal(player)) continue;
                        int id = World.Id(player);
                        if (_playerHitUntil.TryGetValue(id, out double next) && now < next) continue;
                        Vector3 point = ClownPhysics.PlayerPoint(player);
                        // A player counts as hit when their point lies within 0.38 of the ray
                        // segment and nothing solid stands between the beam centre and them.
                        if (World.DistanceToSegment(point, origin, end) > 0.38f ||
                            World.Blocked(origin, point, owner)) continue;
                        // The 0.35 s cooldown is longer than the 0.19 s volley spacing, and it is
                        // set before the other rays in this step are checked. A player hit in
                        // volley n therefore skips all of volley n+1, which caps the damage at 7
                        // hits of 22 over the 14 volleys.
                        _playerHitUntil[id] = now + HitCooldown;
                        DamageHits++;
                        World.Hurt(player, BeamDamage, null);
                        ApplyLaserStagger(player, point - origin);
                    }
                    // Prop shoves run on the host only, the code path that applies forces to
                    // grabbed objects.
                    if (!host) continue;
                    int propHitCount = Physics.OverlapCapsuleNonAlloc(
                        origin, end, 0.22f, _propHits, Layers.Grab, QueryTriggerInteraction.Ignore);
                    for (int h = 0; h < propHitCount; h++)
                    {
                        Collider collider = _propHits[h];
                        // Colliders under the enemy itself are skipped. GetComponentInParent lets
                        // a child collider resolve to the prop that owns it.
                        if (collider == null || collider.transform.IsChildOf(owner)) continue;
                        PhysGrabObject prop = collider.GetComponentInParent<PhysGrabObject>();
                        if (!ClownPhysics.Pullable(prop) || prop.rb == null || prop.rb.isKinematic) continue;
                        int id = prop.GetInstanceID();
                        if (_objectHitUntil.TryGetValue(id, out double next) && now < next) continue;
                        if (World.Blocked(origin, collider.bounds.center, owner)) continue;
                        _objectHitUntil[id] = now + HitCooldown;
                        // The shove is horizontal away from the beam centre. A normalized vector's
                        // squared length is either 1 or 0, so the fallback to the ray's own
                        // direction applies only when the prop sits straight above or below the
                        // centre.
                        Vector3 outward = StatuesAmbush.Flat(prop.centerPoint - origin).normalized;
                        if (outward.sqrMagnitude < 0.05f) outward = (end - origin).normalized;
                        // The impulse scales with mass, clamped to 0.5–3.5: a mass of 2 gives 0.9,
                        // and a mass of 20 is held at 3.5.
                        prop.rb.AddForce((outward * 3.8f + Vector3.up * 1.1f) *
                            Mathf.Clamp(prop.rb.mass * 0.45f, 0.5f, 3.5f), ForceMode.Impulse);
                    }
                }
            }
            catch (System.Exception error)
            {
                Stop(error);
            }
        }

        /// <summary>
        /// Pushes the player away from the beam centre. While they are tumbling, the force goes to
        /// their tumble body, and otherwise to the local controller's rigidbody.
        /// </summary>
        private static void ApplyLaserStagger(PlayerAvatar player, Vector3 outward)
        {
            Vector3 direction = StatuesAmbush.Flat(outward).normalized;
            if (direction.sqrMagnitude < 0.05f) return;
            Rigidbody body = Native.Get(Native.PlayerTumbling, player) ?
                Native.Read<Rigidbody>(Native.TumbleBody, Native.Read<PlayerTumble>(Native.AvatarTumble, player)) :
                PlayerController.instance?.rb;
            // VelocityChange ignores mass, so the factor max(1, mass * 0.14) sets the push size
            // directly. For example, a mass of 10 gives 1.4.
            if (body != null && !body.isKinematic) body.AddForce((direction * 3.6f + Vector3.up * 1.1f) *
                Mathf.Max(1f, body.mass * 0.14f), ForceMode.VelocityChange);
        }

        /// <summary>
        /// Setting _failed halts both update loops and makes Settled true, so a waiting ReleaseOrb
        /// goes ahead.
        /// </summary>
        private void Stop(System.Exception error)
        {
            _failed = true;
            Log.Error("Ringmaster death beam stopped: " + error);
            Destroy(gameObject);
        }

        /// <summary>
        /// The centre eases from the origin up to the full lift over the 2.85 s, starting and
        /// ending slowly, and then stays there.
        /// </summary>
        private Vector3 BeamCenter(float age) =>
            _origin + Vector3.up * (_lift * Mathf.SmoothStep(0f, 1f, age / CollapseSeconds));

        /// <summary>
        /// Volley n starts at 0.14 + n * 0.19 s and is live for 0.16 s. For example, age 0.45 gives
        /// volley 1 with elapsed 0.12, which is live. Age 0.50 gives volley 1 with elapsed 0.17,
        /// which is past 0.16 and so is the gap. The last live volley, number 13, ends at 2.77 s,
        /// before the collapse.
        /// </summary>
        private static bool TryVolley(float age, out int volley, out float elapsed)
        {
            volley = Mathf.FloorToInt((age - FirstVolley) / VolleyInterval);
            elapsed = age - (FirstVolley + volley * VolleyInterval);
            return volley >= 0 && volley < VolleyCountLimit && elapsed < BeamDuration;
        }

        /// <summary>
        /// Shared by every instance. This works only because Unity physics queries run on the main
        /// thread one at a time.
        /// </summary>
        private static readonly RaycastHit[] BeamHits = new RaycastHit[16];

        /// <summary>
        /// The five rays stand 72 degrees apart around the facing. Each volley turns the star by
        /// 37 degrees, so successive volleys rake new ground, and each ray sweeps 18 degrees
        /// across its 0.16 s. Rays dip 6, 11 or 16 degrees so some reach the floor.
        /// </summary>
        internal static Vector3 BeamDirection(Vector3 forward, int volley, float elapsed, int ray)
        {
            // For ray 2 in volley 1 at elapsed 0.08, the yaw is 144 + 37 + 9 = 190 degrees and the
            // dip is 6 + (3 % 3) * 5 = 6 degrees. A positive pitch in Quaternion.Euler turns the
            // forward vector downward.
            float yaw = ray * (360f / RayCount) + volley * 37f + Mathf.Clamp01(elapsed / BeamDuration) * 18f;
            float dip = 6f + ((volley + ray) % 3) * 5f;
            return World.FlatLook(forward, Vector3.forward) * Quaternion.Euler(dip, yaw, 0f) * Vector3.forward;
        }

        /// <summary>
        /// Where a ray stops: the first level surface within Range that is not the enemy's own,
        /// or full Range in open air. Terrain and its normal tell the impact cap where to sit.
        /// </summary>
        internal Vector3 BeamEnd(Vector3 origin, int volley, float elapsed, int ray, out bool terrain, out Vector3 normal)
        {
            Vector3 direction = BeamDirection(_forward, volley, elapsed, ray);
            // RaycastNonAlloc returns hits in no set order, so the loop below keeps the nearest
            // one rather than the first. Only 16 hits are kept.
            int count = Physics.RaycastNonAlloc(origin, direction, BeamHits, Range, Layers.Default, QueryTriggerInteraction.Ignore);
            Transform owner = CollisionOwner;
            float best = Range;
            terrain = false;
            // With no hit, the normal points back along the ray and terrain stays false, so no cap
            // is shown.
            normal = -direction;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = BeamHits[i];
                if (hit.collider == null || hit.distance >= best || hit.collider.transform.IsChildOf(owner)) continue;
                best = hit.distance;
                normal = hit.normal;
                terrain = true;
            }
            return origin + direction * best;
        }

        /// <summary>
        /// Runs every frame. It sets all three layers of each ray to the same endpoints and fades
        /// their widths at the end of each volley.
        /// </summary>
        private void PoseBeams(Vector3 center, float age)
        {
            bool active = TryVolley(age, out int volley, out float elapsed);
            // Comparing against _volley makes the start sound play once per volley, not once per
            // frame. _volley also drives VolleyCount.
            if (active && volley != _volley)
            {
                _volley = volley;
                SemiLaser skin = NativeSounds.EnemyPart<EnemyBeamer>()?.laser;
                NativeSounds.Play(NativeSounds.Variant("ringmaster.death-beam", () =>
                    skin?.soundLaserStart, 1.32f, 0.56f), center, 1f);
            }
            // Full width until the last ~0.07 s of a volley, then it shrinks linearly. For
            // example, elapsed 0.12 gives (0.04 * 14) = 0.56.
            float visible = active ? Mathf.Clamp01((BeamDuration - elapsed) * 14f) : 0f;
            for (int i = 0; i < RayCount; i++)
            {
                LineRenderer aura = _beams[i * 3];
                LineRenderer sheath = _beams[i * 3 + 1];
                LineRenderer core = _beams[i * 3 + 2];
                Transform cap = _impactCaps[i];
                aura.enabled = sheath.enabled = core.enabled = active;
                if (!active)
                {
                    if (cap != null) cap.gameObject.SetActive(false);
                    continue;
                }
                // The endpoint is recomputed here from the same volley and elapsed time that
                // FixedUpdate uses, so drawn rays follow the damaging ones.
                Vector3 end = BeamEnd(center, volley, elapsed, i, out bool terrain, out Vector3 normal);
                aura.SetPosition(0, center);
                aura.SetPosition(1, end);
                sheath.SetPosition(0, center);
                sheath.SetPosition(1, end);
                core.SetPosition(0, center);
                core.SetPosition(1, end);
                aura.widthMultiplier = 0.3f * visible;
                sheath.widthMultiplier = FirstVolley * visible;
                core.widthMultiplier = 0.055f * visible;
                if (cap != null)
                {
                    // The cap shows only where a ray met a surface and the beam is not almost
                    // faded out. It faces out along the surface normal.
                    cap.gameObject.SetActive(terrain && visible > 0.1f);
                    if (terrain)
                    {
                        cap.SetPositionAndRotation(end, World.SafeLook(normal, Vector3.up, center - end));
                        cap.localScale = Vector3.one * (0.42f * visible);
                    }
                }
            }
        }

        /// <summary>
        /// Waits until the show has settled or its object is gone. Unity's destroyed check ends the
        /// loop too, so a destroyed show still lets the host spawn.
        /// </summary>
        internal IEnumerator ReleaseOrb(System.Func<GameObject> spawn)
        {
            while (this != null && !Settled) yield return null;
            if (World.Host) spawn();
        }

        /// <summary>
        /// Releases whatever the projection built, whether the show finished, failed or was removed
        /// early.
        /// </summary>
        private void OnDestroy() => _effect?.Dispose();
    }

    /// <summary>
    /// Field refs and method delegates are bound once at type load. The refs return by reference,
    /// so assigning through them writes the enemy's private fields.
    /// </summary>
    internal static class ClownNative
    {
        private static readonly AccessTools.FieldRef<EnemyBeamer, PlayerAvatar> Target =
            AccessTools.FieldRefAccess<EnemyBeamer, PlayerAvatar>("playerTarget");
        private static readonly AccessTools.FieldRef<EnemyBeamer, Vector3> Seek =
            AccessTools.FieldRefAccess<EnemyBeamer, Vector3>("seekDestination");
        private static readonly AccessTools.FieldRef<EnemyBeamer, Vector3> MeleePoint =
            AccessTools.FieldRefAccess<EnemyBeamer, Vector3>("meleeTarget");
        private static readonly AccessTools.FieldRef<EnemyBeamer, bool> MeleePlayer =
            AccessTools.FieldRefAccess<EnemyBeamer, bool>("meleePlayer");
        private static readonly AccessTools.FieldRef<EnemyBeamer, Quaternion> Rotation =
            AccessTools.FieldRefAccess<EnemyBeamer, Quaternion>("horizontalRotationTarget");
        private static readonly AccessTools.FieldRef<EnemyBeamer, Quaternion> AimTarget =
            AccessTools.FieldRefAccess<EnemyBeamer, Quaternion>("aimHorizontalTarget");
        private static readonly AccessTools.FieldRef<EnemyBeamer, float> AimResult =
            AccessTools.FieldRefAccess<EnemyBeamer, float>("aimHorizontalResult");
        private static readonly AccessTools.FieldRef<EnemyBeamer, float> AimLerp =
            AccessTools.FieldRefAccess<EnemyBeamer, float>("aimHorizontalLerp");
        private static readonly AccessTools.FieldRef<EnemyBeamer, SpringQuaternion> RotationSpring =
            AccessTools.FieldRefAccess<EnemyBeamer, SpringQuaternion>("horizontalRotationSpring");
        private static readonly AccessTools.FieldRef<EnemyVision, PlayerAvatar> SeenPlayer =
            AccessTools.FieldRefAccess<EnemyVision, PlayerAvatar>("onVisionTriggeredPlayer");
        private static readonly System.Action<EnemyBeamer, EnemyBeamer.State> UpdateState =
            AccessTools.MethodDelegate<System.Action<EnemyBeamer, EnemyBeamer.State>>(
                AccessTools.Method(typeof(EnemyBeamer), "UpdateState"));
        private static readonly System.Action<EnemyBeamer, PlayerAvatar> QueueTarget =
            AccessTools.MethodDelegate<System.Action<EnemyBeamer, PlayerAvatar>>(
                AccessTools.Method(typeof(EnemyBeamer), "NetworkTargetQueue"));

        internal static void See(Ringmaster clown, EnemyVision vision) =>
            clown.Notice(SeenPlayer(vision));

        internal static void At(EnemyBeamer clown, EnemyBeamer.State state) => UpdateState(clown, state);
        /// <summary>
        /// Sets the destination before switching state, so the Seek state starts with the new
        /// point.
        /// </summary>
        internal static void SeekPoint(EnemyBeamer clown, Vector3 point) { Seek(clown) = point; At(clown, EnemyBeamer.State.Seek); }
        internal static void Focus(EnemyBeamer clown, PlayerAvatar player) { Target(clown) = player; QueueTarget(clown, player); }
        /// <summary>
        /// Sets the target and a melee point at the player's current position, then enters the
        /// melee start state.
        /// </summary>
        internal static void Kick(EnemyBeamer clown, PlayerAvatar player)
        {
            Focus(clown, player);
            MeleePoint(clown) = player.transform.position;
            MeleePlayer(clown) = true;
            At(clown, EnemyBeamer.State.MeleeStart);
        }

        /// <summary>
        /// Turns the enemy at once to face the flattened aim. Vectors shorter than about 0.12
        /// horizontally are ignored, so no LookRotation is taken on a near-zero vector.
        /// </summary>
        internal static void Face(EnemyBeamer clown, Vector3 aim)
        {
            aim.y = 0f;
            if (aim.sqrMagnitude < 0.015f) return;
            Quaternion target = Quaternion.LookRotation(aim.normalized, Vector3.up);
            Rotation(clown) = AimTarget(clown) = clown.transform.rotation = target;
            // Zeroing the aim lerp and result and snapping the spring keep the native rotation
            // code from easing back toward an older heading.
            AimResult(clown) = AimLerp(clown) = 0f;
            SpringQuaternion spring = RotationSpring(clown);
            if (spring != null) Native.SnapSpring(spring, target);
        }
    }

    [HarmonyPatch(typeof(EnemyBeamer), "OnVision")]
    internal static class ClownVisionPatch
    {
        private static readonly System.Reflection.FieldInfo ClownVisionField =
            AccessTools.Field(typeof(Enemy), "Vision");

        /// <summary>
        /// Returning false skips the native OnVision. When combat is replaced, only the host passes
        /// the seen player to the Ringmaster, and other clients do nothing.
        /// </summary>
        private static bool Prefix(EnemyBeamer __instance, Enemy ___enemy)
        {
            Ringmaster clown = __instance.GetComponent<Ringmaster>();
            if (clown is null || !clown.ReplacesCombat) return true;
            if (World.Host)
            {
                EnemyVision vision = Native.Read<EnemyVision>(ClownVisionField, ___enemy);
                if (!(vision is null)) clown.NoticeFrom(vision);
            }
            return false;
        }
    }

    [HarmonyPatch]
    internal static class ClownAttackStatesPatch
    {
        /// <summary>
        /// One prefix covers all four native attack methods, so they are skipped together when
        /// combat is replaced.
        /// </summary>
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            foreach (string name in new[] { "StateAttackStart", "StateAttack", "StateAttackEnd", "LaserLogic" })
                yield return AccessTools.Method(typeof(EnemyBeamer), name);
        }

        /// <summary>
        /// Returning true lets the native method run for plain Beamers, or when the mutation leaves
        /// combat alone.
        /// </summary>
        private static bool Prefix(EnemyBeamer __instance)
        {
            Ringmaster clown = __instance.GetComponent<Ringmaster>();
            return clown is null || !clown.ReplacesCombat;
        }
    }

    [HarmonyPatch(typeof(EnemyBeamer), "RotationLogic")]
    internal static class ClownRotationPatch
    {
        /// <summary>
        /// The native turning is skipped while the Ringmaster steers, so Face and the native logic
        /// don't fight over the rotation.
        /// </summary>
        private static bool Prefix(EnemyBeamer __instance)
        {
            Ringmaster clown = __instance.GetComponent<Ringmaster>();
            return clown is null || !clown.DrivesRotation;
        }
    }

    [HarmonyPatch(typeof(EnemyBeamer), "OnDeath")]
    internal static class ClownDeathNativePatch
    {
        /// <summary>
        /// Once a death display exists, the native death is skipped, and the host despawns the
        /// enemy's parent directly.
        /// </summary>
        private static bool Prefix(EnemyBeamer __instance)
        {
            Ringmaster clown = __instance.GetComponent<Ringmaster>();
            if (clown is null || clown.DeathDisplay is null) return true;
            if (World.Host) __instance.GetComponentInParent<EnemyParent>().Despawn();
            return false;
        }
    }

    [HarmonyPatch(typeof(EnemyBeamer), "OnSpawn")]
    internal static class ClownNewLifePatch
    {
        /// <summary>
        /// A postfix runs after the native spawn, so the Ringmaster's reset sees the enemy in its
        /// freshly spawned state.
        /// </summary>
        private static void Postfix(EnemyBeamer __instance) =>
            __instance.GetComponent<Ringmaster>()?.ResetLife();
    }

    /// <summary>
    /// One contact point. Player and Object tell who was touched, and Normal is zero when no
    /// surface applies.
    /// </summary>
    internal readonly struct ClownContact
    {
        internal readonly Vector3 Point;
        internal readonly Vector3 Normal;
        internal readonly PlayerAvatar Player;
        internal readonly PhysGrabObject Object;
        /// <summary>Level geometry: a surface with a normal that is neither a player nor a pullable object.</summary>
        internal bool Wall => Player == null && Object == null && Normal.sqrMagnitude > 0.5f;

        /// <summary>
        /// Any mix of arguments may be null or zero. Wall relies on that to tell level geometry
        /// apart.
        /// </summary>
        internal ClownContact(Vector3 point, Vector3 normal, PlayerAvatar player, PhysGrabObject obj)
        {
            Point = point;
            Normal = normal;
            Player = player;
            Object = obj;
        }
    }
}
