/*
 * Turns Peeper's native gaze into a charged laser attack. A Harmony transpiler reroutes Peeper's
 * single HurtOther call through ApplyGazeDamage, which passes each landed tick to GazeDamage. On
 * the host, GazeDamage counts ticks and then locks the aim and broadcasts a warning. Tick fires
 * once the windup has passed, and it broadcasts either a fire event or a cancel event. OnEvent
 * builds the warning light and line or a Clown laser instance from those events, and LateUpdate
 * animates and retires them. A respawn postfix calls NewLife so a reused object starts with a
 * clear tally and no grenade.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Lorrato.MutantEnemies.Core;
using UnityEngine;

namespace Lorrato.MutantEnemies.Mutations
{
    // Deathgaze counts the host's native Peeper gaze damage ticks on its
    // target.  The third tick in quick succession locks the aim, shows a
    // short warning and then fires Clown's native laser along the locked
    // line for 0.65s.  On death the host drops a grenade at the eye.
    public sealed class Deathgaze : Mutation
    {
        /// <summary>
        /// OnEvent tells these event kinds apart. Warning and fire events carry exactly two points,
        /// origin then end, and cancel carries none.
        /// </summary>
        const int WarningEvent = 1;
        const int FireEvent = 2;
        const int CancelEvent = 3;
        /// <summary>
        /// A tick counts toward the three only if it comes at most 1.65s after the previous counted
        /// tick. For example, hits at 0, 1.5 and 3.0s fire, but hits at 0, 1.5 and 3.2s reset the
        /// count to 1 on the third hit.
        /// </summary>
        const int GazeHitsToFire = 3;
        const double MaximumGazeGap = 1.65;
        /// <summary>
        /// The same 20-unit limit caps the gaze distance, the traced beam length and the accepted
        /// event span.
        /// </summary>
        const float Range = 20f;
        internal const float WindupSeconds = 0.7f;
        internal const float BeamSeconds = 0.65f;
        static readonly Color WarningColor = new Color(1f, 0.23f, 0.1f);
        EnemyCeilingEye _eye;
        SemiLaser _clownLaser;
        HurtCollider[] _beamHurts = Array.Empty<HurtCollider>();
        PlayerAvatar _gazedPlayer;
        int _gazeHits;
        double _lastHitAt;
        /// <summary>
        /// Host-side state: _windingUp covers the time from lock to fire, and until _hostBeamUntil
        /// new gaze ticks are ignored.
        /// </summary>
        bool _windingUp;
        double _fireAt;
        double _hostBeamUntil;
        Vector3 _lockedAim;
        Light _warningLight;
        LineRenderer _warningLine;
        Material _warningMaterial;
        /// <summary>
        /// Receiver-side visual state, filled from event payloads and cleared by StopWarning and
        /// StopBeam.
        /// </summary>
        Vector3 _shownAim;
        double _warningUntil;
        SemiLaser _beam;
        Vector3 _beamStart;
        Vector3 _beamEnd;
        bool _beamHitsWall;
        double _beamUntil;

        public override string MutationName => "Deathgaze";
        protected override Color? AuraColor => new Color(0.55f, 0.12f, 0.14f);
        internal DeathgazeBlast DeathBlast { get; private set; }
        internal bool WarningActive => _warningLight != null;
        internal SemiLaser Beam => _beam;

        // Aim from the midpoint of Peeper's native eye beam transforms.
        internal Vector3 EyeOrigin
        {
            get
            {
                // The midpoint of both beam follow points is used when both exist; otherwise
                // eyeTransform, and finally the host's own position.
                Transform left = _eye.eyeBeamLeft?.followTransform;
                Transform right = _eye.eyeBeamRight?.followTransform;
                if (left != null && right != null) return (left.position + right.position) * .5f;
                return _eye.eyeTransform != null ? _eye.eyeTransform.position
                    : transform.position;
            }
        }

        /// <summary>
        /// Setup throws if the Clown laser prefab, the patched hook, the grenade API or Health is
        /// missing. OnDeath is subscribed here and removed in OnDestroy.
        /// </summary>
        protected override void Setup()
        {
            _eye = GetComponent<EnemyCeilingEye>();
            _clownLaser = NativeSounds.EnemyPart<EnemyBeamer>()?.laser
                ?? throw new InvalidOperationException(
                    "Clown's native laser prefab is unavailable.");
            if (!DeathgazeGazePatch.HookReady
                || !DeathgazeImpactGrenade.NativeAvailable
                || Health == null)
                throw new InvalidOperationException(
                    "The native Peeper damage or grenade API has changed.");
            Health.onDeathStart.AddListener(OnDeath);
        }

        /// <summary>
        /// Aims at the player's vision transform when present, otherwise at World.Chest.
        /// </summary>
        static Vector3 AimPoint(PlayerAvatar player)
            => player.PlayerVisionTarget?.VisionTransform != null
                ? player.PlayerVisionTarget.VisionTransform.position
                : World.Chest(player);

        /// <summary>
        /// The gaze holds only while attacking this same target, in range (squared distance at most
        /// 400) and with a clear line from the eye.
        /// </summary>
        bool CanKeepGaze(PlayerAvatar player)
        {
            if (!Active || Phase != Core.Phase.Attacking
                || !World.Alive(player) || Target != player) return false;
            Vector3 aim = AimPoint(player), origin = EyeOrigin;
            return (aim - origin).sqrMagnitude <= Range * Range
                && !World.Blocked(origin, aim, Root);
        }

        internal void GazeDamage(PlayerHealth victim)
        {
            if (!Host || Faulted) return;
            Guard("gaze damage", () =>
            {
                Brain.Refresh();
                PlayerAvatar player = Target;
                if (player == null || player.playerHealth != victim
                    || !CanKeepGaze(player)) return;
                // Ticks during a windup or a running beam are dropped without adding to the count.
                if (_windingUp || World.Now < _hostBeamUntil)
                    return;
                // A different player or a gap over 1.65s restarts the count before this tick is
                // added.
                if (_gazedPlayer != player
                    || World.Now - _lastHitAt > MaximumGazeGap)
                    _gazeHits = 0;
                _gazedPlayer = player;
                _lastHitAt = World.Now;
                // The pre-increment makes the third counted tick reach 3 and start the windup.
                if (++_gazeHits < GazeHitsToFire) return;
                // The aim is fixed at the third tick, so a player who moves during the 0.7s windup
                // still sits behind or beside the locked line.
                _lockedAim = AimPoint(player); _windingUp = true;
                _fireAt = World.Now + WindupSeconds;
                Broadcast(WarningEvent, new[] { EyeOrigin, _lockedAim });
            });
        }

        protected override void Tick()
        {
            // _gazedPlayer is set from the first counted tick, so line of sight is checked every
            // tick from then on, and losing it cancels even a partial count.
            if (!Host || _gazedPlayer == null) return;
            if (!CanKeepGaze(_gazedPlayer)) { CancelGaze(); return; }
            if (!_windingUp || World.Now < _fireAt) return;
            // The eye may have turned during the charge, yet the beam path
            // remains the point locked when the warning started.
            Vector3 origin = EyeOrigin, end = World.Reach(
                origin, _lockedAim - origin, Range, Root);
            // The state is reset whether the beam fires or not. A traced end within 0.1 units of
            // the eye (squared 0.01) means the path is blocked at once, so the shot is cancelled.
            _windingUp = false; _gazedPlayer = null; _gazeHits = 0;
            if ((end - origin).sqrMagnitude < .01f)
            {
                Broadcast(CancelEvent);
                return;
            }
            _hostBeamUntil = World.Now + BeamSeconds;
            Broadcast(FireEvent, new[] { origin, end });
        }

        void CancelGaze()
        {
            // A cancel event goes out only if a warning or beam was already visible. Zeroing
            // _hostBeamUntil lets counting restart at once.
            bool hadWarningOrBeam = _windingUp || World.Now < _hostBeamUntil;
            _windingUp = false; _gazedPlayer = null; _gazeHits = 0;
            _hostBeamUntil = 0;
            if (Host && hadWarningOrBeam) Broadcast(CancelEvent);
            StopWarning();
            StopBeam();
        }

        protected override void OnEvent(in MutationEvent e)
        {
            // Cancel carries no points, so it is handled before the payload checks.
            if (e.Kind == CancelEvent) { StopWarning(); StopBeam(); return; }
            // Reject a malformed/oversized event before Brain.Refresh() runs.
            if (e.Points.Length != 2 || (e.Points[1] - e.Points[0]).sqrMagnitude
                > Range * Range + .05f) return;
            Brain.Refresh(); if (!Active) return;
            // A late warning is shown only for its remaining windup, because _warningUntil is
            // based on e.Time. An event 0.3s old shows for 0.4s.
            if (e.Kind == WarningEvent && e.Age < WindupSeconds)
            {
                StopWarning();
                _shownAim = e.Points[1];
                _warningUntil = e.Time + WindupSeconds;
                // A bright light at the eye gives Peeper its tell.
                _warningLight = Spawn<Light>("charging eye");
                _warningLight.type = LightType.Point;
                _warningLight.color = WarningColor;
                _warningLight.range = 2.1f;
                _warningLight.shadows = LightShadows.None;
                // When no material is returned, only the light is shown, with no aim line.
                _warningMaterial = NativeTellStyle.NewMaterial();
                if (_warningMaterial != null)
                {
                    _warningLine = _warningLight.gameObject
                        .AddComponent<LineRenderer>();
                    _warningLine.useWorldSpace = true; _warningLine.positionCount = 2;
                    _warningLine.sharedMaterial = _warningMaterial;
                    _warningLine.startColor = WarningColor;
                    _warningLine.endColor = new Color(1f, .48f, .12f, .55f);
                    _warningLine.shadowCastingMode =
                        UnityEngine.Rendering.ShadowCastingMode.Off;
                }
                NativeSounds.Play(NativeSounds.Variant("deathgaze.charge",
                        () => _eye.eyeAnim?.sfxLaserBuildup, .84f, 1f),
                    e.Points[0], 1f);
                return;
            }
            // Fire events older than the beam time are dropped.
            if (e.Kind != FireEvent || e.Age >= BeamSeconds) return;
            StopWarning(); StopBeam();
            _beamStart = e.Points[0]; _beamEnd = e.Points[1];
            // An end shorter than the full range means the host's trace stopped on something. For
            // example, 12 units counts as a wall hit and 20 units does not.
            _beamHitsWall = (_beamEnd - _beamStart).sqrMagnitude
                < (Range - .01f) * (Range - .01f);
            _beamUntil = e.Time + BeamSeconds;
            // Each shot gets a new laser instance. Its hurt colliders, inactive ones included, are
            // credited to this enemy before the instance is activated.
            _beam = UnityEngine.Object.Instantiate(
                _clownLaser, _beamStart, Quaternion.identity);
            _beam.name = "Deathgaze Clown beam";
            _beamHurts = _beam.GetComponentsInChildren<HurtCollider>(true);
            foreach (HurtCollider hurt in _beamHurts)
            {
                hurt.enemyHost = Enemy; hurt.playerRayCast = true;
            }
            _beam.gameObject.SetActive(true);
        }

        void LateUpdate()
        {
            if (!Faulted) Guard("beam visuals", UpdateEffects);
        }

        void UpdateEffects()
        {
            if (_warningLight != null)
            {
                if (!Active || World.Now >= _warningUntil) StopWarning();
                else
                {
                    // Charge rises from 0 to 1 over the windup. With 0.35s left, charge is 0.5,
                    // intensity is 1.275 and the line width is 0.0575.
                    float charge = Mathf.Clamp01(1f - (float)
                        ((_warningUntil - World.Now) / WindupSeconds));
                    Vector3 origin = EyeOrigin;
                    _warningLight.transform.position = origin;
                    _warningLight.intensity = Mathf.Lerp(.25f, 2.3f, charge);
                    if (_warningLine != null)
                    {
                        // The line starts at the eye's current position but aims at the locked
                        // point, cut short by Range and by walls.
                        Vector3 direction = _shownAim - origin;
                        _warningLine.SetPosition(0, origin);
                        _warningLine.SetPosition(1, World.Reach(origin,
                            direction, Mathf.Min(Range, direction.magnitude),
                            Root));
                        _warningLine.widthMultiplier = Mathf.Lerp(.025f, .09f,
                            charge);
                    }
                }
            }
            if (_beam == null) return;
            // The laser object lingers 0.45s after the damage window, and its hurt colliders are
            // disabled during that tail.
            if (!Active || World.Now >= _beamUntil + .45) { StopBeam(); return; }
            if (World.Now >= _beamUntil)
            {
                foreach (HurtCollider hurt in _beamHurts)
                    if (hurt != null) hurt.enabled = false;
            }
            else
            {
                // The line is traced again each frame, so an obstacle that appears shortens the
                // beam. A beam blocked within 0.1 units of its start ends early.
                Vector3 offset = _beamEnd - _beamStart;
                Vector3 actualEnd = World.Reach(_beamStart, offset, offset.magnitude,
                    Root);
                if ((actualEnd - _beamStart).sqrMagnitude < .01f)
                {
                    StopBeam();
                    return;
                }
                // The hit flag is also set when the re-trace ends more than about 0.03 units short
                // of the sent end.
                _beam.LaserActive(_beamStart, actualEnd,
                    _beamHitsWall || (actualEnd - _beamEnd).sqrMagnitude > .001f);
            }
        }

        void StopWarning()
        {
            if (_warningLight != null)
            {
                // The object is deactivated first because Destroy takes effect only at the end of
                // the frame.
                _warningLight.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(_warningLight.gameObject);
            }
            if (_warningMaterial != null) UnityEngine.Object.Destroy(_warningMaterial);
            // Clearing the fields makes WarningActive false and lets UpdateEffects skip the
            // warning block.
            _warningLight = null; _warningLine = null; _warningMaterial = null;
        }

        void StopBeam()
        {
            if (_beam != null)
            {
                _beam.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(_beam.gameObject);
            }
            _beam = null;
            _beamHurts = Array.Empty<HurtCollider>();
        }

        /// <summary>
        /// An interruption clears the tally and any visible warning or beam, exactly like a lost
        /// gaze.
        /// </summary>
        protected override void Interrupted() => CancelGaze();

        void OnDeath() => Guard("last grenade", () =>
        {
            // Only the host drops the last grenade.
            CancelGaze();
            // Every instance clears its gaze state. Only the host drops the grenade, once per life
            // and only in a level run, 0.27 units below the eye.
            if (Host && !Faulted && DeathBlast == null && SemiFunc.RunIsLevel())
                DeathBlast = DeathgazeBlast.Drop(
                    EyeOrigin + Vector3.down * .27f, Root);
        });

        // A respawn reuses the same object, so the grenade and gaze state
        // start over for the new life.
        internal void NewLife()
        {
            // Clearing DeathBlast allows a new death grenade in the next life.
            DeathBlast = null; CancelGaze();
        }

        void OnDestroy()
        {
            // The listener added in Setup is removed, and any effects still alive are destroyed
            // with the object.
            if (Health != null) Health.onDeathStart.RemoveListener(OnDeath);
            StopWarning(); StopBeam();
        }
    }

    [HarmonyPatch(typeof(EnemyCeilingEye), "StateHasTarget")]
    static class DeathgazeGazePatch
    {
        /// <summary>
        /// Set only after the transpiler has run through and found exactly one call. Setup refuses
        /// to run without it.
        /// </summary>
        internal static bool HookReady { get; private set; }

        /// <summary>
        /// Matches only the five-parameter HurtOther overload.
        /// </summary>
        static readonly MethodInfo HurtOther = AccessTools.Method(
            typeof(PlayerHealth), nameof(PlayerHealth.HurtOther),
            new[] { typeof(int), typeof(Vector3), typeof(bool), typeof(int),
                typeof(bool) });

        // Exactly one HurtOther call must be found.  It is replaced by
        // ApplyGazeDamage, which also receives the eye instance.
        static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions)
        {
            // The call's arguments stay on the stack. ldarg.0 pushes the eye instance as a seventh
            // argument, then the static hook is called. The call's labels and blocks move to the
            // new first instruction, so branches that targeted the call still land.
            int found = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                if (!instruction.Calls(HurtOther))
                {
                    yield return instruction;
                    continue;
                }
                found++;
                CodeInstruction loadEye = new CodeInstruction(OpCodes.Ldarg_0);
                loadEye.labels.AddRange(instruction.labels);
                loadEye.blocks.AddRange(instruction.blocks);
                yield return loadEye;
                yield return new CodeInstruction(OpCodes.Call,
                    AccessTools.Method(typeof(DeathgazeGazePatch),
                        nameof(ApplyGazeDamage))); // (victim, damage, point,
                                                   // saving, enemy, heal, eye)
            }
            // Because the code is a lazy iterator, this check runs only after all instructions
            // have been yielded. Zero or several matches throw and leave HookReady false.
            if (found != 1)
                throw new InvalidOperationException(
                    $"Peeper's native gaze damage call changed ({found} calls).");
            HookReady = true;
        }

        static void ApplyGazeDamage(PlayerHealth victim, int damage,
            Vector3 point, bool savingGrace, int enemyIndex, bool hurtByHeal,
            EnemyCeilingEye eye)
        {
            Deathgaze mutation = eye.GetComponent<Deathgaze>();
            // Health is read before the hit only in single player and only on a Deathgaze host. In
            // multiplayer, before stays null.
            int? before = mutation != null && !SemiFunc.IsMultiplayer()
                ? Native.PlayerHitPoints?.GetValue(victim) as int? : null;
            // The native damage is always applied, with or without the mutation.
            victim.HurtOther(damage, point, savingGrace, enemyIndex, hurtByHeal);
            if (mutation == null || damage <= 0) return;
            // In single player, a tick that left health unchanged was
            // absorbed and is not counted.
            if (before.HasValue && Native.PlayerHitPoints?.GetValue(victim)
                is int after && after >= before.Value)
                return;
            mutation.GazeDamage(victim);
        }
    }

    // A respawned Peeper could otherwise inherit the old instance's gaze
    // tally and grenade.
    [HarmonyPatch(typeof(EnemyHealth), nameof(EnemyHealth.OnSpawn))]
    static class DeathgazeRespawnPatch
    {
        /// <summary>
        /// Searches from the EnemyParent down, inactive children included, so the mutation is found
        /// wherever it sits under that parent.
        /// </summary>
        static void Postfix(EnemyHealth __instance)
            => __instance.GetComponentInParent<EnemyParent>()
                ?.GetComponentInChildren<Deathgaze>(true)?.NewLife();
    }
}
