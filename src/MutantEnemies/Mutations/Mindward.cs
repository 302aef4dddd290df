/*
 * Mindward keeps a force field around a floater enemy whose mode (Collapsed, Personal or Expanded)
 * is recomputed from the floater's and its attack logic's state each time it is asked for, rather
 * than cached. Tick and phase changes step the stored mode and radius toward that result,
 * LateUpdate keeps the dome and hum in step every frame, and FixedUpdate, on the host only, pushes
 * incoming thrown props back out of the field. A static ActiveWards registry lets outside code
 * find the ward for an enemy or its health and ask whether players, points, props or hurt
 * colliders are inside, or whether a grab ray must be blocked. The host plays deflect, shatter and
 * reform effects locally and broadcasts them, and other clients replay them in OnEvent.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Lorrato.MutantEnemies.Core;
using UnityEngine;

namespace Lorrato.MutantEnemies.Mutations
{
    /// Floater mutation that raises a blue force field around its host: a small
    /// personal bubble that can expand into a dome, which deflects thrown props
    /// and blocks grabs reaching into it from outside.
    [UnityEngine.DefaultExecutionOrder(9060)]
    public sealed class Mindward : Mutation
    {
        internal const int Id = 45;
        internal const string Title = "Mindward";

        /// <summary>
        /// Returned as AuraColor and so used as the host's aura tint.
        /// </summary>
        internal static readonly UnityEngine.Color32 Tint = new UnityEngine.Color32(96, 138, 255, 255);

        /// <summary>
        /// Registry of live wards: OnEnable and Setup both add with a Contains guard, so an
        /// instance is never listed twice, and OnDisable and OnDestroy remove it; the FindWardFor
        /// overloads scan it in order.
        /// </summary>
        internal static readonly List<Mindward> ActiveWards = new List<Mindward>();

        [ThreadStatic]
        internal static int PitHurtDepth;

        [ThreadStatic]
        internal static int InteriorAuthorizedDepth;

        /// <summary>
        /// Kind codes carried in broadcast events; OnEvent matches on the same values, so both
        /// sides must agree on them.
        /// </summary>
        private const int DeflectEvent = 1;
        private const int ShatterEvent = 2;
        private const int ReformEvent = 3;

        private EnemyFloater _floater;
        private FloaterAttackLogic _attackLogic;
        private EnemyRigidbody _enemyRb;
        private Rigidbody _rb;
        private PhysGrabObject _physObj;
        private MindwardDomeVisual _dome;
        private NativeSoundLoop _humLoop;
        private MindwardBarrierMode _currentMode;
        private float _currentRadius;
        /// <summary>
        /// The -999 start values make the first elapsed-time check pass at once, since unscaledTime
        /// minus -999 is far above every threshold used here.
        /// </summary>
        private float _lastHumSoundAt = -999f;
        private float _lastDeflectAudioAt = -999f;
        private float _lastKnockbackAt = -999f;
        private float _lastGrabZapAt = -999f;
        /// <summary>
        /// Per-key deflect cooldowns for TryCooldownGate; the weak table holds its keys weakly, so
        /// a stamp does not keep its key object alive.
        /// </summary>
        private readonly ConditionalWeakTable<object, CooldownStamp> _deflectGates =
            new ConditionalWeakTable<object, CooldownStamp>();
        /// <summary>
        /// Maps a prop rigidbody's instance id to the unscaled time before which it is not repelled
        /// again.
        /// </summary>
        private readonly Dictionary<int, float> _propRepelUntil = new Dictionary<int, float>();
        /// <summary>
        /// Shared by every ward; each overlap query returns at most 48 colliders, and only the
        /// returned count is read.
        /// </summary>
        private static readonly Collider[] OverlapBuffer = new Collider[48];
        private static readonly int PhysGrabLayerMask = Layers.PropsHingeCart;

        private sealed class CooldownStamp
        {
            internal float Until;
        }

        public override string MutationName => Title;
        protected override Color? AuraColor => Tint;
        internal Enemy NativeEnemy => Enemy;
        /// <summary>
        /// Re-evaluated on every read, so it can differ from _currentMode until the next
        /// StepBarrierState or LateUpdate catches up.
        /// </summary>
        internal MindwardBarrierMode Mode => EvaluateMode();
        internal float DisplayRadius => _currentRadius;
        /// <summary>
        /// Used for all inside tests: 0 when collapsed and at least 1.65 otherwise. In Expanded
        /// mode, a radius still near zero (≤ 0.05) is replaced by the full target, so a field that
        /// has just expanded tests at full size before its visual has grown; a Personal radius of
        /// 1.2 reads as 1.65.
        /// </summary>
        internal float EffectiveRadius
        {
            get
            {
                MindwardBarrierMode mode = EvaluateMode();
                if (mode == MindwardBarrierMode.Collapsed) return 0f;
                if (mode == MindwardBarrierMode.Personal)
                    return Math.Max(1.65f, _currentRadius);
                return Math.Max(1.65f,
                    _currentRadius > 0.05f ? _currentRadius : TargetRadiusFor(mode));
            }
        }
        internal bool DomeVisible => _dome != null && _dome.DomeVisible;
        internal PhysGrabObject BodyPhysGrabObject => _physObj;
        internal FloaterAttackLogic AttackLogic => _attackLogic;
        /// <summary>
        /// Falls back from the body's grab-object centre to the rigidbody's centre of mass, then to
        /// the enemy rigidbody's position, then to a point 0.85 above Root.
        /// </summary>
        internal Vector3 Center
        {
            get
            {
                if (_physObj != null) return _physObj.centerPoint;
                if (_rb != null) return _rb.worldCenterOfMass;
                if (_enemyRb != null) return _enemyRb.transform.position;
                return Root.position + Vector3.up * 0.85f;
            }
        }

        /// <summary>
        /// Re-registers after a disable, which removed this ward from ActiveWards.
        /// </summary>
        private void OnEnable()
        {
            if (!ActiveWards.Contains(this)) ActiveWards.Add(this);
        }

        /// <summary>
        /// Throws when the floater controller or Enemy is missing. The enemy rigidbody is resolved
        /// first because both _rb and _physObj are read from it. Mode and radius are set from the
        /// live state, so the first StepBarrierState compares against the real starting mode
        /// instead of the enum's default value.
        /// </summary>
        protected override void Setup()
        {
            _floater = GetComponent<EnemyFloater>() ?? Root.GetComponentInChildren<EnemyFloater>(true);
            if (_floater == null || Enemy == null)
                throw new InvalidOperationException("Native EnemyFloater controller is missing.");
            _attackLogic = GetComponentInChildren<FloaterAttackLogic>(true)
                ?? Root.GetComponentInChildren<FloaterAttackLogic>(true);
            _enemyRb = Native.Read<EnemyRigidbody>(Native.EnemyBody, Enemy) ?? Root.GetComponentInChildren<EnemyRigidbody>(true);
            _rb = _enemyRb != null ? Native.Read<Rigidbody>(MindwardNative.RigBody, _enemyRb) : null;
            _physObj = _enemyRb != null ? Native.Read<PhysGrabObject>(MindwardNative.RigPhysObj, _enemyRb) : Root.GetComponentInChildren<PhysGrabObject>(true);
            MindwardArt.WarmScene(gameObject.scene, Root.position);
            _dome = Spawn<MindwardDomeVisual>("dome visual");
            // The loop key includes the instance id so that each ward has its own loop, and the
            // clip is taken from the floater's animator through a delegate, giving null when the
            // animator is missing.
            _humLoop = new NativeSoundLoop("mindward.hum." + GetInstanceID(), () => NativeSounds.Preload("mindward.hum", () => _floater.animator != null ? _floater.animator.sfxChargeAttackLoop : null, 0.72f, 0.30f));
            _currentMode = EvaluateMode();
            _currentRadius = TargetRadiusFor(_currentMode);
            if (!ActiveWards.Contains(this)) ActiveWards.Add(this);
        }

        internal MindwardBarrierMode EvaluateMode()
        {
            // Any of these conditions ends the evaluation at Collapsed before any floater state is
            // read.
            if (Faulted || !isActiveAndEnabled || Enemy == null || _floater == null)
                return MindwardBarrierMode.Collapsed;

            bool alive = !Dead;
            bool stunned = Enemy.IsStunned() || _floater.currentState == EnemyFloater.State.Stunned;
            bool chargeState = _floater.currentState == EnemyFloater.State.Idle ||
                               _floater.currentState == EnemyFloater.State.Investigating;
            bool chaseState = _floater.currentState == EnemyFloater.State.Chase ||
                              _floater.currentState == EnemyFloater.State.PositionForAttack ||
                              _floater.currentState == EnemyFloater.State.PreAttack;
            // Stays false when the attack logic or the TkState accessor is missing, or when the
            // value read is not a FloaterAttackState.
            bool tableTopGoTo = false;
            if (_attackLogic != null && MindwardNative.TkState != null)
            {
                object raw = MindwardNative.TkState.GetValue(_attackLogic);
                if (raw is FloaterAttackLogic.FloaterAttackState state)
                    tableTopGoTo = state == FloaterAttackLogic.FloaterAttackState.GoToTarget ||
                                   state == FloaterAttackLogic.FloaterAttackState.GoToPlayerLock ||
                                   state == FloaterAttackLogic.FloaterAttackState.FixedPosition ||
                                   state == FloaterAttackLogic.FloaterAttackState.Rotating;
            }

            // The combination of these five flags into a mode is left to
            // MindwardRules.ResolveMode.
            return MindwardRules.ResolveMode(alive, stunned, chargeState, chaseState, tableTopGoTo);
        }

        private float TargetRadiusFor(MindwardBarrierMode mode)
        {
            // Chase range comes from the attack logic through TkRange; it falls back to 4 when
            // either is missing or the value is not a float.
            float chaseRange = _attackLogic != null && MindwardNative.TkRange != null
                ? (MindwardNative.TkRange.GetValue(_attackLogic) is float r ? r : 4f)
                : 4f;
            return MindwardRules.TargetRadius(mode, chaseRange);
        }

        protected override void Tick() => StepBarrierState();

        protected override void OnPhase(Phase from, Phase to) => StepBarrierState();

        /// <summary>
        /// Handles collapse every frame, not only on Tick, so the shatter, zero radius, hidden dome
        /// and silent hum follow at once. Going through TransitionMode keeps the shatter effect and
        /// broadcast in one place.
        /// </summary>
        private void LateUpdate()
        {
            if (Faulted || Enemy == null || _floater == null) return;
            MindwardBarrierMode mode = EvaluateMode();
            if (mode == MindwardBarrierMode.Collapsed)
            {
                if (_currentMode != MindwardBarrierMode.Collapsed)
                    TransitionMode(_currentMode, mode);
                _currentRadius = 0f;
                _dome?.UpdateVisual(Center, 0f, MindwardBarrierMode.Collapsed, false);
                _humLoop?.Update(false, Center, 1f, 0f);
                return;
            }

            UpdateDomeVisuals(mode);
        }

        /// <summary>
        /// Only the host moves props; clients see the result through the physics objects and the
        /// broadcast deflect events.
        /// </summary>
        private void FixedUpdate()
        {
            if (Faulted || Enemy == null || _floater == null) return;
            MindwardBarrierMode mode = EvaluateMode();
            if (mode == MindwardBarrierMode.Collapsed) return;
            if (Host) RepelExternalThrownProps(mode);
        }

        /// <summary>
        /// Reform from Collapsed sets the radius to 1.65 inside TransitionMode, and a Personal
        /// field whose radius is still near zero snaps to 1.65. Other cases ease toward the target,
        /// and growth in Expanded steps 1.55 times faster: with deltaTime 0.02 the step budget is
        /// 0.031.
        /// </summary>
        private void StepBarrierState()
        {
            MindwardBarrierMode to = EvaluateMode();
            if (to != _currentMode) TransitionMode(_currentMode, to);
            float target = TargetRadiusFor(_currentMode);
            if (_currentMode == MindwardBarrierMode.Collapsed)
                _currentRadius = 0f;
            else if ((_currentRadius <= 0.01f) &&
                     _currentMode == MindwardBarrierMode.Personal)
                _currentRadius = 1.65f;
            else
            {
                bool growing = _currentMode == MindwardBarrierMode.Expanded && target > _currentRadius;
                _currentRadius = MindwardRules.StepRadius(_currentRadius, target,
                    Time.deltaTime * (growing ? 1.55f : 1f));
            }
            UpdateDomeVisuals(_currentMode);
        }

        /// <summary>
        /// _currentMode is set before any effect plays, so a nested read sees the new mode. The
        /// shatter size falls back to the old mode's target radius when the current radius is 0.1
        /// or less, so a collapse right after reform still gets a sized effect. The reform and
        /// expand sounds share the 0.35 s throttle in _lastHumSoundAt.
        /// </summary>
        private void TransitionMode(MindwardBarrierMode from, MindwardBarrierMode to)
        {
            Vector3 center = Center;
            float oldRadius = _currentRadius > 0.1f ? _currentRadius : TargetRadiusFor(from);
            _currentMode = to;
            if (to == MindwardBarrierMode.Collapsed && from != MindwardBarrierMode.Collapsed)
            {
                PlayShatterLocal(center, oldRadius);
                if (Host)
                    Broadcast(ShatterEvent, new[] { center }, null, new[] { oldRadius });
            }
            else if (from == MindwardBarrierMode.Collapsed && to != MindwardBarrierMode.Collapsed)
            {
                _currentRadius = 1.65f;
                if (Time.unscaledTime - _lastHumSoundAt > 0.35f)
                {
                    _lastHumSoundAt = Time.unscaledTime;
                    NativeSounds.Play(NativeSounds.Preload("mindward.reform", () => _floater.animator != null ? _floater.animator.sfxMoveLong : null, 1.25f, 0.45f), center, 1f);
                }
                if (Host)
                    Broadcast(ReformEvent, new[] { center }, null, null);
            }
            else if (to == MindwardBarrierMode.Expanded && from == MindwardBarrierMode.Personal && Time.unscaledTime - _lastHumSoundAt > 0.35f)
            {
                _lastHumSoundAt = Time.unscaledTime;
                NativeSounds.Play(NativeSounds.Preload("mindward.expand", () => _floater.animator != null ? _floater.animator.sfxChargeAttackStart : null, 0.85f, 0.55f), center, 1f);
            }
        }

        private void UpdateDomeVisuals(MindwardBarrierMode mode)
        {
            // The second test catches a dome whose GameObject was destroyed while the reference
            // remains, and spawns a new one.
            if (_dome == null || !_dome.gameObject)
                _dome = Spawn<MindwardDomeVisual>("dome visual");
            Vector3 center = Center;
            Camera camera = Camera.main;
            bool inside = false;
            // The inside flag is set only in Expanded mode, when the main camera is within the
            // effective radius plus a 0.15 margin, and is passed to the dome visual.
            if (mode == MindwardBarrierMode.Expanded && camera != null)
            {
                Vector3 d = camera.transform.position - center;
                inside = MindwardRules.IsInside(d.x, d.y, d.z, EffectiveRadius, 0.15f);
            }
            _dome.UpdateVisual(center, _currentRadius, mode, inside);
            // The hum stays silent until the radius passes 0.1, so a field that is still forming
            // makes no sound; Expanded plays higher and louder (pitch 1.16, gain 0.34) than
            // Personal (0.92, 0.15).
            bool humAudible = mode != MindwardBarrierMode.Collapsed && _currentRadius > 0.1f;
            float humPitch = mode == MindwardBarrierMode.Expanded ? 1.16f : 0.92f;
            float humGain = mode == MindwardBarrierMode.Expanded ? 0.34f : 0.15f;
            _humLoop?.Update(humAudible, center, humPitch, humGain);
        }

        /// <summary>
        /// A tumbling player is checked at the centre of the tumble's grab object; otherwise at the
        /// midpoint between the vision transform and the chest, or at the chest alone when there is
        /// no vision transform.
        /// </summary>
        private static Vector3 PlayerCheckOrigin(PlayerAvatar player)
        {
            if (Native.Get(Native.PlayerTumbling, player, false))
            {
                PlayerTumble tumble = Native.Read<PlayerTumble>(Native.AvatarTumble, player);
                PhysGrabObject tPhys = tumble != null ? Native.Read<PhysGrabObject>(MindwardNative.TumblePhysObj, tumble) : null;
                if (tPhys != null)
                    return tPhys.centerPoint;
            }
            if (player.PlayerVisionTarget != null && player.PlayerVisionTarget.VisionTransform != null)
                return (player.PlayerVisionTarget.VisionTransform.position + World.Chest(player)) * 0.5f;
            return World.Chest(player);
        }

        /// <summary>
        /// Only the Expanded field has an inside for players. Players held in the attack logic's
        /// list count as inside wherever they are; otherwise either the player's check origin
        /// (margin 0.14) or a point 0.35 above their feet (margin 0.10) inside the field is enough.
        /// </summary>
        internal bool IsPlayerInside(PlayerAvatar player)
        {
            if (player == null || !World.Alive(player)) return false;
            if (EvaluateMode() != MindwardBarrierMode.Expanded) return false;
            List<PlayerAvatar> tkPlayers = _attackLogic != null ? Native.Read<List<PlayerAvatar>>(MindwardNative.TkPlayers, _attackLogic) : null;
            if (tkPlayers != null && tkPlayers.Contains(player)) return true;
            Vector3 center = Center;
            float radius = EffectiveRadius;
            Vector3 d = PlayerCheckOrigin(player) - center;
            if (MindwardRules.IsInside(d.x, d.y, d.z, radius, 0.14f)) return true;
            Vector3 rd = player.transform.position + Vector3.up * 0.35f - center;
            return MindwardRules.IsInside(rd.x, rd.y, rd.z, radius, 0.10f);
        }

        internal bool IsPointInside(Vector3 worldPos, float margin = 0f)
        {
            float radius = EffectiveRadius;
            // EffectiveRadius is 0 only when collapsed, so every point test fails then.
            if (radius <= 0f) return false;
            Vector3 d = worldPos - Center;
            return MindwardRules.IsInside(d.x, d.y, d.z, radius, margin);
        }

        /// <summary>
        /// Does not check the mode itself: in Collapsed mode only the attack-logic list can give
        /// true. A null object skips straight to the fallback point.
        /// </summary>
        internal bool IsPhysObjectInside(PhysGrabObject obj, Vector3 fallbackPoint)
        {
            if (obj != null)
            {
                List<PhysGrabObject> tkObjects = _attackLogic != null ? Native.Read<List<PhysGrabObject>>(MindwardNative.TkObjects, _attackLogic) : null;
                if (tkObjects != null && tkObjects.Contains(obj)) return true;
                if (IsPointInside(obj.centerPoint, 0.08f)) return true;
            }
            return IsPointInside(fallbackPoint, 0.05f);
        }

        /// An object may enter the expanded field when a player grabbing it, or
        /// the player who last held it, is inside; otherwise by its position.
        internal bool IsPhysObjectAuthorizedInside(PhysGrabObject obj, Vector3 contactPoint)
        {
            if (EvaluateMode() != MindwardBarrierMode.Expanded || obj == null) return false;
            // When anyone holds the object, the grabbers alone decide: if none of them is inside,
            // the answer is false and position is never checked.
            if (obj.playerGrabbing != null && obj.playerGrabbing.Count > 0)
            {
                for (int i = 0; i < obj.playerGrabbing.Count; i++)
                {
                    PhysGrabber g = obj.playerGrabbing[i];
                    if (g != null && IsPlayerInside(g.playerAvatar)) return true;
                }
                return false;
            }
            // A released object is judged by the player who last held it, then, for a tumbling
            // player's body, by that player, and only then by position.
            PlayerAvatar last = Native.Read<PlayerAvatar>(MindwardNative.PhysLastGrabber, obj);
            if (last != null && IsPlayerInside(last)) return true;
            if (obj.TryGetComponent(out PlayerTumble tumble) && tumble.playerAvatar != null)
                return IsPlayerInside(tumble.playerAvatar);
            if (IsPointInside(obj.centerPoint, -0.05f) || IsPointInside(contactPoint, -0.05f))
                return true;
            return false;
        }

        /// A hurt collider counts as inside when its source player is inside;
        /// failing that, by the players grabbing its parent object, or by its position.
        internal bool IsHurtColliderAuthorizedInside(HurtCollider hc)
        {
            if (hc == null) return false;
            if (EvaluateMode() != MindwardBarrierMode.Expanded) return false;

            // The source player is picked in order: the collider's player, then its override
            // owner, then the last grabber of its parent object; once a source is found, that
            // player's position alone decides.
            PlayerAvatar player = Native.Read<PlayerAvatar>(MindwardNative.HurtPlayer, hc);
            PlayerAvatar overrideOwner = Native.Read<PlayerAvatar>(MindwardNative.HurtPlayerOverride, hc);
            PhysGrabObject parentPhys = Native.Read<PhysGrabObject>(MindwardNative.HurtParentPhys, hc);
            PlayerAvatar physOwner = parentPhys != null ? Native.Read<PlayerAvatar>(MindwardNative.PhysLastGrabber, parentPhys) : null;
            PlayerAvatar source = player != null ? player : overrideOwner != null ? overrideOwner : physOwner;
            if (source != null) return IsPlayerInside(source);

            if (parentPhys != null && parentPhys.playerGrabbing != null && parentPhys.playerGrabbing.Count > 0)
            {
                for (int i = 0; i < parentPhys.playerGrabbing.Count; i++)
                {
                    PhysGrabber g = parentPhys.playerGrabbing[i];
                    if (g != null && IsPlayerInside(g.playerAvatar)) return true;
                }
                return false;
            }

            Collider col = Native.Read<Collider>(MindwardNative.HurtColliderField, hc);
            // Uses the collider's bounds centre only while the collider is enabled and active,
            // since bounds are not meaningful otherwise; it falls back to the hurt collider's
            // transform.
            Vector3 probe = col != null && col.enabled && col.gameObject.activeInHierarchy
                ? col.bounds.center
                : hc.transform.position;
            return IsPointInside(probe, 0.05f);
        }

        internal bool ShouldBlockGrab(PlayerAvatar player, Vector3 rayOrigin, Vector3 rayEnd, PhysGrabObject targetObj, out Vector3 blockPoint, out Vector3 blockNormal)
        {
            // The defaults are what the caller receives when the segment misses and the target is
            // outside.
            blockPoint = rayEnd;
            blockNormal = Vector3.up;
            MindwardBarrierMode mode = EvaluateMode();
            if (mode == MindwardBarrierMode.Collapsed) return false;
            float radius = EffectiveRadius;
            if (radius <= 0.05f) return false;
            // barrierObject means the grab targets the host's own body; antiPlayerObject adds any
            // target already inside the field.
            bool barrierObject = targetObj != null && _physObj != null && targetObj == _physObj;
            bool antiPlayerObject = barrierObject || IsPhysObjectInside(targetObj, rayEnd);
            bool playerInside = IsPlayerInside(player);
            Vector3 c = Center;
            bool segmentHit = false;
            float entry;
            if (MindwardRules.TrySegmentSphereEntry(
                rayOrigin.x, rayOrigin.y, rayOrigin.z,
                rayEnd.x, rayEnd.y, rayEnd.z,
                c.x, c.y, c.z, radius,
                out entry,
                out float px, out float py, out float pz,
                out float nx, out float ny, out float nz))
            {
                segmentHit = true;
                blockPoint = new Vector3(px, py, pz);
                blockNormal = new Vector3(nx, ny, nz);
            }
            else if (antiPlayerObject)
            {
                Vector3 outward = rayOrigin - c;
                Vector3 normal = outward.sqrMagnitude > 0.0001f ? outward.normalized : Vector3.up;
                blockNormal = normal;
                blockPoint = c + normal * radius;
            }
            // The block decision itself is made by MindwardRules.IsGrabBlocked; the point and
            // normal are only for the caller's feedback.
            return MindwardRules.IsGrabBlocked(mode, barrierObject, antiPlayerObject, segmentHit, playerInside);
        }

        /// <summary>
        /// A null key always passes. With a 0.5 s cooldown first used at t = 10, a call at 10.2
        /// fails and one at 10.6 passes and moves the stamp to 11.1.
        /// </summary>
        internal bool TryCooldownGate(object key, float cooldownSeconds)
        {
            if (key == null) return true;
            CooldownStamp stamp = _deflectGates.GetOrCreateValue(key);
            float now = Time.unscaledTime;
            if (now < stamp.Until) return false;
            stamp.Until = now + cooldownSeconds;
            return true;
        }

        internal void TriggerDeflectFeedback(Vector3 hitPoint, Vector3 outwardNormal, Vector3 incomingDir, bool withRicochet, bool applyKnockback, float knockbackForce, bool allowBroadcast = true)
        {
            // Normal fallback order: the given normal, then the direction from Center to the hit
            // point, then up.
            Vector3 normal = outwardNormal.sqrMagnitude > 0.0001f
                ? outwardNormal.normalized
                : ((hitPoint - Center).sqrMagnitude > 0.0001f ? (hitPoint - Center).normalized : Vector3.up);
            // Effects always play on the local machine; broadcast and knockback happen only on the
            // host, and knockback at most once per 0.04 s.
            PlayDeflectLocal(hitPoint, normal, withRicochet, incomingDir);
            if (Host && allowBroadcast)
                Broadcast(DeflectEvent, new[] { hitPoint, normal, incomingDir }, new[] { withRicochet ? 1 : 0 }, null);
            if (applyKnockback && Host && Time.unscaledTime - _lastKnockbackAt >= 0.04f)
            {
                _lastKnockbackAt = Time.unscaledTime;
                // With no incoming direction, the host is pushed inward against the normal.
                Vector3 pushDir = incomingDir.sqrMagnitude > 0.0001f ? incomingDir.normalized : -normal;
                ApplyDeflectedKnockback(pushDir, knockbackForce);
            }
        }

        /// <summary>
        /// Throttled to once per 0.30 s per ward. The native zap runs only for a grabber owned by
        /// this machine, and the deflect effect plays locally without a broadcast.
        /// </summary>
        internal void TriggerGrabZap(PhysGrabber grabber, Vector3 point, Vector3 normal)
        {
            float now = Time.unscaledTime;
            if (now - _lastGrabZapAt < 0.30f) return;
            _lastGrabZapAt = now;
            if (grabber != null && grabber.playerAvatar != null && World.IsLocal(grabber.playerAvatar))
                MindwardNative.GrabberZap?.Invoke(grabber, new object[] { point });
            PlayDeflectLocal(point, normal, false, Vector3.zero);
        }

        private void ApplyDeflectedKnockback(Vector3 pushDir, float rawForce)
        {
            if (!Host || Dead || _rb == null || _enemyRb == null) return;
            Vector3 push = pushDir;
            // The clamp keeps the push mostly level: (1,1,0) becomes (1,0.32,0), which normalizes
            // to about (0.95,0.30,0). A vector left near zero after clamping falls back to
            // forward.
            push.y = Mathf.Clamp(push.y, -0.10f, 0.32f);
            if (push.sqrMagnitude < 0.0001f) push = Vector3.forward;
            push.Normalize();
            // The impulse size comes from MindwardRules from the raw force and the rigidbody's
            // mass.
            float impulse = MindwardRules.KnockbackImpulse(rawForce, _rb.mass);
            _enemyRb.DisableFollowPosition(0.38f, 4.5f);
            _enemyRb.WarpDisable(0.55f);
            _rb.AddForce(push * impulse, ForceMode.Impulse);
            if (Health != null) Health.NonStunHurtOverride(0f);
        }

        /// <summary>
        /// Runs on the host in the physics step. The query sphere is 0.35 larger than the field so
        /// that props about to reach the surface are found.
        /// </summary>
        private void RepelExternalThrownProps(MindwardBarrierMode mode)
        {
            Vector3 center = Center;
            float radius = EffectiveRadius;
            if (radius <= 0.2f) return;
            int count = Physics.OverlapSphereNonAlloc(center, radius + 0.35f, OverlapBuffer, PhysGrabLayerMask, QueryTriggerInteraction.Ignore);
            float now = Time.unscaledTime;
            List<PhysGrabObject> tkObjects = _attackLogic != null ? Native.Read<List<PhysGrabObject>>(MindwardNative.TkObjects, _attackLogic) : null;
            for (int i = 0; i < count; i++)
            {
                Collider c = OverlapBuffer[i];
                if (c == null) continue;
                Rigidbody rb = c.attachedRigidbody;
                // Skips kinematic bodies, the host's own rigidbody, non-props, dead props,
                // tumbling players and enemies.
                if (rb == null || rb.isKinematic || rb == _rb) continue;
                PhysGrabObject obj = rb.GetComponent<PhysGrabObject>();
                if (obj == null || obj == _physObj || obj.dead || rb.GetComponent<PlayerTumble>() != null || rb.GetComponent<EnemyRigidbody>() != null) continue;
                // Objects held by the attack logic, and objects allowed inside an Expanded field,
                // pass through untouched.
                if (tkObjects != null && tkObjects.Contains(obj)) continue;
                if (mode == MindwardBarrierMode.Expanded && IsPhysObjectAuthorizedInside(obj, obj.centerPoint)) continue;
                Vector3 delta = obj.centerPoint - center;
                float distance = delta.magnitude;
                // Only a shell around the surface is handled: with radius 2, distances from 1.1 to
                // 2.18; props deeper inside are left alone.
                if (distance > radius + 0.18f || distance < radius * 0.55f) continue;
                Vector3 relVel = rb.linearVelocity - (_rb != null ? _rb.linearVelocity : Vector3.zero);
                Vector3 outward = distance > 0.0001f ? delta / distance : Vector3.forward;
                // Closing speed is the inward part of the prop's velocity relative to the host;
                // props slower than 1.35 are left alone.
                float closing = -Vector3.Dot(relVel, outward);
                if (closing < 1.35f) continue;
                int key = rb.GetInstanceID();
                // Each rigidbody is repelled at most once per 0.28 s, and it is kept
                // indestructible without break effects for the same span, so the bounce does not
                // break it.
                if (_propRepelUntil.TryGetValue(key, out float until) && now < until) continue;
                _propRepelUntil[key] = now + 0.28f;
                obj.OverrideIndestructible(0.28f);
                obj.OverrideBreakEffects(0.28f);
                // The reflected relative velocity is damped to 75% and an outward push is added,
                // with the upward part kept at least 1.4 so the prop arcs away.
                Vector3 reflected = Vector3.Reflect(relVel, outward) * 0.75f + outward * Mathf.Max(2.5f, 3.8249998f);
                reflected.y = Mathf.Max(reflected.y, 1.4f);
                rb.linearVelocity = reflected;
                Vector3 impact = center + outward * radius;
                // The knockback force scales with closing speed and mass, clamped to 12–55:
                // closing 3 and mass 2 give 27. The incoming direction points inward, so the host
                // is pushed away from the prop.
                TriggerDeflectFeedback(impact, outward, -outward, false, true, Mathf.Clamp(closing * rb.mass * 4.5f, 12f, 55f));
            }
        }

        /// <summary>
        /// Visuals spawn on every call, but audio is limited to once per 0.06 s, so bursts of hits
        /// do not stack sounds.
        /// </summary>
        private void PlayDeflectLocal(Vector3 hitPoint, Vector3 outwardNormal, bool withRicochet, Vector3 incomingDir)
        {
            MindwardArt.SpawnDeflect(gameObject.scene, hitPoint, outwardNormal, withRicochet, incomingDir);
            if (Time.unscaledTime - _lastDeflectAudioAt >= 0.06f)
            {
                _lastDeflectAudioAt = Time.unscaledTime;
                NativeSounds.Play(NativeSounds.Preload("mindward.deflect", () => _floater.animator != null ? _floater.animator.sfxAttackUpLocal : null, 1.42f, 0.58f), hitPoint, 1f);
                if (withRicochet)
                    NativeSounds.Play(NativeSounds.Preload("mindward.ricochet", () => _floater.animator != null ? _floater.animator.sfxMoveShort : null, 1.65f, 0.42f), hitPoint, 1f);
            }
        }

        private void PlayShatterLocal(Vector3 center, float radius)
        {
            MindwardArt.SpawnShatter(gameObject.scene, center, radius);
            NativeSounds.Play(NativeSounds.Preload("mindward.shatter", () => _floater.animator != null ? _floater.animator.sfxAttackDownLocal : null, 1.35f, 0.72f), center, 1f);
        }

        protected override void OnEvent(in MutationEvent e)
        {
            // The host already played its own effects before broadcasting, so only clients replay
            // them.
            if (Host) return;
            // The length checks skip payloads shorter than the layout Broadcast sends: deflect
            // carries hit point, normal and incoming direction plus a ricochet flag, shatter a
            // centre and a radius, reform a centre.
            if (e.Kind == DeflectEvent && e.Points.Length >= 3 && e.Ids.Length >= 1)
                PlayDeflectLocal(e.Points[0], e.Points[1], e.Ids[0] != 0, e.Points[2]);
            else if (e.Kind == ShatterEvent && e.Points.Length >= 1 && e.Values.Length >= 1)
                PlayShatterLocal(e.Points[0], e.Values[0]);
            else if (e.Kind == ReformEvent && e.Points.Length >= 1)
                NativeSounds.Play(NativeSounds.Preload("mindward.reform", () => _floater.animator != null ? _floater.animator.sfxMoveLong : null, 1.25f, 0.45f), e.Points[0], 1f);
        }

        /// <summary>
        /// The shatter plays only when the field was up with a radius above 0.1; in every case, the
        /// radius is then zeroed, the hum is stopped and the dome is hidden.
        /// </summary>
        protected override void Interrupted()
        {
            MindwardBarrierMode previous = _currentMode;
            _currentMode = EvaluateMode();
            if (previous != MindwardBarrierMode.Collapsed && _currentMode == MindwardBarrierMode.Collapsed && _currentRadius > 0.1f)
            {
                PlayShatterLocal(Center, _currentRadius);
                if (Host) Broadcast(ShatterEvent, new[] { Center }, null, new[] { _currentRadius });
            }
            _currentRadius = 0f;
            _humLoop?.Stop();
            _dome?.UpdateVisual(Center, 0f, MindwardBarrierMode.Collapsed, false);
        }

        protected override void OnDisable()
        {
            // Removing an instance that is not in the list leaves the list unchanged, so the
            // removal here and in OnDestroy cannot conflict.
            ActiveWards.Remove(this);
            _humLoop?.Stop();
            base.OnDisable();
        }

        private void OnDestroy()
        {
            ActiveWards.Remove(this);
            _humLoop?.Stop();
        }

        /// <summary>
        /// Returns the first listed ward for this enemy that is enabled and not faulted, or null.
        /// </summary>
        internal static Mindward FindWardFor(Enemy enemy)
        {
            if (enemy == null) return null;
            for (int i = 0; i < ActiveWards.Count; i++)
            {
                Mindward w = ActiveWards[i];
                if (w != null && w.NativeEnemy == enemy && !w.Faulted && w.isActiveAndEnabled)
                    return w;
            }
            return null;
        }

        internal static Mindward FindWardFor(EnemyHealth health)
        {
            if (health == null) return null;
            for (int i = 0; i < ActiveWards.Count; i++)
            {
                Mindward w = ActiveWards[i];
                if (w != null && w.Health == health && !w.Faulted && w.isActiveAndEnabled)
                    return w;
            }
            return null;
        }

        /// <summary>
        /// A collider counts as a pit when it is flagged deathPit, or when it kills enemies, has no
        /// enemy host, and belongs to neither an item nor a grabbable prop.
        /// </summary>
        internal static bool IsPitHurtCollider(HurtCollider hc)
        {
            if (hc == null) return false;
            if (hc.deathPit) return true;
            return hc.enemyKill && hc.enemyHost == null && hc.GetComponentInParent<ItemAttributes>() == null
                && hc.GetComponentInParent<PhysGrabObject>() == null;
        }
    }
}
