/*
 * Gives three kinds of enemy extra behaviour through components that each scale the enemy's health
 * once on the master client or in single player, re-tint it with a glow every two seconds, and
 * watch the enemy's own state field for a trigger. The tricycle component shortens private anger
 * timings through reflection and, on entering an aggro state, spawns one floor wave at itself plus
 * staggered echo waves under the nearest valuables, sent to every client by RPC in multiplayer.
 * The tumbler component throws four live grenades outward when it enters its Scream state. The
 * duck component counts down while chasing, then swaps places with another enemy or a nearby
 * valuable and keeps sending every other enemy to investigate the nearest player. Most game-side
 * calls sit inside try/catch, so reflection or spawn failures are logged or swallowed instead of
 * thrown.
 */
using System;
using System.Collections.Generic;
using Lorrato.MutantEnemies;
using Lorrato.MutantEnemies.Core;
using Lorrato.MutantEnemies.Mutations;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

namespace Lorrato.MergedEnemyMod
{
    /// <summary>
    /// Has no members and carries no data, so it can only act as a tag on a GameObject.
    /// </summary>
    public class BangSquadMemberMarker : MonoBehaviour
    {
    }

    public class BangFusion : BigBang
    {
        /// <summary>
        /// Ignores the position and returns false on every call.
        /// </summary>
        internal static bool ConsumePackSpawn(Vector3 position)
        {
            return false;
        }
    }

    public class SingularityFusion : Singularity
    {
    }

    public class TricycleFusion : MonoBehaviour
    {
        /// <summary>
        /// Pink-magenta tint passed to FusionShared.ApplyMutationGlow in Awake and again every two
        /// seconds from Update.
        /// </summary>
        internal static readonly Color AuraColor = new Color(0.85f, 0.15f, 0.6f);

        private EnemyHealth _health;
        private EnemyTricycle _tricycle;
        private PhotonView _pv;
        /// <summary>
        /// One-shot flags: each guarded step runs on the first Update only and is never retried,
        /// even if it threw.
        /// </summary>
        private bool _hpDone, _dmgDone;
        /// <summary>
        /// Starts at zero, so the first Update re-applies the glow straight away and then every 2
        /// s.
        /// </summary>
        private float _glowTimer;
        /// <summary>
        /// Latches once per continuous aggro spell and is cleared as soon as the state leaves the
        /// aggro set, so the bell sequence can fire again on the next spell.
        /// </summary>
        private bool _tellFired;
        /// <summary>
        /// Blocks overlapping bell sequences; cleared when the coroutine ends or in OnDisable.
        /// </summary>
        private bool _bellSequenceRunning;

        // EnemyTricycle's anger timings (bell wind-up, post-attack lull) are non-public fields,
        // resolved once, by name, via reflection.
        private static System.Reflection.FieldInfo _f_bellRingDelay;
        private static System.Reflection.FieldInfo _f_attackCooldown;
        private static System.Reflection.FieldInfo _f_lastSeenPlayerTimer;
        /// <summary>
        /// Static, so the name lookup happens once for all instances; a name that is not found
        /// stays null and is not looked up again.
        /// </summary>
        private static bool _timingFieldsResolved;

        private void Awake()
        {
            // Looks in parents first and falls back to children; if neither has EnemyHealth,
            // health scaling and EnsureHpDoubled are skipped.
            _health = GetComponentInParent<EnemyHealth>() ?? GetComponentInChildren<EnemyHealth>();
            _tricycle = GetComponent<EnemyTricycle>();
            _pv = GetComponent<PhotonView>();
            // Only the master or a single-player host scales health. Example: health 100 with a
            // multiplier of 1.5 becomes RoundToInt(150) = 150; the Max keeps the result at least
            // 1.
            if (SemiFunc.IsMasterClientOrSingleplayer() && _health != null)
            {
                _health.health = Mathf.Max(1, Mathf.RoundToInt(_health.health * Plugin.CurrentHealthMultiplier(_health.health)));
            }
            FusionShared.ApplyMutationGlow(transform, AuraColor);
            ResolveTimingFields();
        }

        /// <summary>
        /// Fields that do not exist resolve to null, and every user null-checks them before
        /// reading.
        /// </summary>
        private static void ResolveTimingFields()
        {
            if (_timingFieldsResolved)
            {
                return;
            }
            // The flag is set before the lookups, so a failed lookup is not repeated on later
            // Awakes.
            _timingFieldsResolved = true;
            var t = typeof(EnemyTricycle);
            _f_bellRingDelay = t.GetField("bellRingDelay", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            _f_attackCooldown = t.GetField("attackCooldown", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            _f_lastSeenPlayerTimer = t.GetField("lastSeenPlayerTimer", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        }

        private void Update()
        {
            _glowTimer -= Time.deltaTime;
            if (_glowTimer <= 0f)
            {
                _glowTimer = 2f;
                FusionShared.ApplyMutationGlow(transform, AuraColor);
            }

            // Runs on every client, unlike the master-only steps below, so the HurtCollider damage
            // is set locally everywhere.
            EnsureDamageBumped();

            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                EnsureHpDoubled();
                ApplyAngerTiming();
                CheckTell();
            }
        }

        /// <summary>
        /// Runs every master frame. Each call reads the field's current value and, if it is above
        /// its floor, divides it by the speed multiplier without going below the floor: a 1.2 s
        /// bell delay at speed 2 becomes 0.6 s, and a value already at or below 0.15 s is left
        /// alone.
        /// </summary>
        private void ApplyAngerTiming()
        {
            if (_tricycle == null)
            {
                return;
            }
            try
            {
                // Clamped to at least 1, so dividing can only shorten or keep a timing, never
                // lengthen it.
                float speed = Mathf.Max(1f, Plugin.BelladonnaAngerSpeedMultiplier.Value);
                if (_f_bellRingDelay != null)
                {
                    float baseDelay = (float)_f_bellRingDelay.GetValue(_tricycle);
                    if (baseDelay > 0.15f)
                    {
                        _f_bellRingDelay.SetValue(_tricycle, Mathf.Max(0.15f, baseDelay / speed));
                    }
                }
                if (_f_attackCooldown != null)
                {
                    float baseCooldown = (float)_f_attackCooldown.GetValue(_tricycle);
                    if (baseCooldown > 0.3f)
                    {
                        _f_attackCooldown.SetValue(_tricycle, Mathf.Max(0.3f, baseCooldown / speed));
                    }
                }
                if (_f_lastSeenPlayerTimer != null)
                {
                    float t = (float)_f_lastSeenPlayerTimer.GetValue(_tricycle);
                    float mult = Mathf.Max(1f, Plugin.BelladonnaMemoryMultiplier.Value);
                    // Only touches the timer while it is strictly between 0 and 10. Example:
                    // multiplier 3 and a 0.02 s frame add 0.04 s, capped at 10; a multiplier of 1
                    // adds nothing.
                    if (t > 0f && t < 10f)
                    {
                        _f_lastSeenPlayerTimer.SetValue(_tricycle, Mathf.Min(10f, t + Time.deltaTime * (mult - 1f)));
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Treats TurnTowardsTarget, ApproachTarget and CustomAggroState as one aggro spell, so
        /// moving between them does not fire the tell again.
        /// </summary>
        private void CheckTell()
        {
            if (_tricycle == null)
            {
                return;
            }
            EnemyTricycle.State st = _tricycle.currentState;
            bool aggroing = st == EnemyTricycle.State.TurnTowardsTarget
                            || st == EnemyTricycle.State.ApproachTarget
                            || st == EnemyTricycle.State.CustomAggroState;
            if (!aggroing)
            {
                _tellFired = false;
                return;
            }
            if (_tellFired)
            {
                return;
            }
            // Set before the running check, so an aggro spell that begins while an earlier
            // sequence is still running uses up its tell without starting a new one.
            _tellFired = true;

            if (!_bellSequenceRunning)
            {
                StartCoroutine(ResonantBellSequence());
            }
        }

        /// <summary>
        /// Sends every wave at once and passes each its delay, so the staggering happens inside
        /// BelladonnaFloorWave rather than through waits in this coroutine. Example: launch
        /// interval 0.2 and three valuables give echo delays 0.35, 0.55 and 0.75 s, and the
        /// coroutine clears its flag after 0.45 + 3 × 0.2 = 1.05 s.
        /// </summary>
        private System.Collections.IEnumerator ResonantBellSequence()
        {
            _bellSequenceRunning = true;

            Vector3 wave0Origin = FusionShared.ProjectToGround(transform.position);
            // Lower bounds: radius at least 2, echo value at least 2, interval at least 0.08 s,
            // damage at least 0.
            float cargoRadius = Mathf.Max(2f, Plugin.BelladonnaCargoRadius.Value);
            float detonationBoost = Mathf.Max(2f, Plugin.BelladonnaCargoImpactMultiplier.Value);
            float launchInterval = Mathf.Max(0.08f, Plugin.BelladonnaCargoLaunchInterval.Value);
            int waveDamage = Mathf.Max(0, Plugin.BelladonnaBellWaveDamage.Value);

            // First wave: at the tricycle's own ground point, no delay, spanning the cargo radius.
            SendBellWave(wave0Origin, 0f, cargoRadius, waveDamage, false);

            var valuables = new List<PhysGrabObject>();
            // Caps the echo count at 1 to 10 whatever the config says.
            int lifted = Mathf.Clamp(Plugin.BelladonnaCargoCount.Value, 1, 10);
            foreach (var pgo in FusionShared.PhysObjectsInRadius(transform.position, cargoRadius))
            {
                // Keeps only grabbable objects with a Rigidbody that belong to a ValuableObject.
                if (pgo == null || pgo.rb == null || pgo.GetComponentInParent<ValuableObject>() == null)
                {
                    continue;
                }
                valuables.Add(pgo);
            }
            // Orders by squared distance from the tricycle at this moment; null entries get
            // MaxValue and sort last.
            valuables.Sort((a, b) =>
            {
                float da = a != null ? (a.transform.position - transform.position).sqrMagnitude : float.MaxValue;
                float db = b != null ? (b.transform.position - transform.position).sqrMagnitude : float.MaxValue;
                return da.CompareTo(db);
            });

            int waves = Mathf.Min(lifted, valuables.Count);
            for (int i = 0; i < waves; i++)
            {
                var pgo = valuables[i];
                if (pgo == null)
                {
                    continue;
                }
                Vector3 waveOrigin = FusionShared.ProjectToGround(pgo.transform.position);
                // For echo waves the radius argument receives the impact-multiplier value, and
                // each later echo is delayed by one more interval.
                SendBellWave(waveOrigin, 0.35f + i * launchInterval, detonationBoost, waveDamage, true);
            }

            yield return new WaitForSeconds(0.45f + waves * launchInterval);
            _bellSequenceRunning = false;
        }

        private void SendBellWave(Vector3 origin, float delay, float radius, int damage, bool echo)
        {
            // RpcTarget.All includes the sender, so the local wave is also created through the
            // RPC; without a PhotonView or in single player the method is called directly with
            // default message info.
            if (SemiFunc.IsMultiplayer() && _pv != null)
            {
                _pv.RPC("BellWaveRPC", RpcTarget.All, origin, delay, radius, damage, echo);
            }
            else
            {
                BellWaveRPC(origin, delay, radius, damage, echo);
            }
        }

        [PunRPC]
        private void BellWaveRPC(Vector3 origin, float delay, float radius, int damage, bool echo, PhotonMessageInfo info = default)
        {
            // In multiplayer, a wave is built only when SemiFunc.MasterOnlyRPC accepts the message
            // info; single player skips the check.
            if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(info))
            {
                return;
            }
            // Each accepted call creates its own GameObject on each client and clamps its inputs
            // again: radius at least 1, damage and delay at least 0.
            var go = new GameObject("LorratoBelladonnaFloorWave");
            var wave = go.AddComponent<BelladonnaFloorWave>();
            wave.Initialize(origin, GetComponent<Enemy>(), transform, Mathf.Max(1f, radius), Mathf.Max(0, damage), Mathf.Max(0f, delay), echo);
        }

        /// <summary>
        /// Sets playerDamage on every HurtCollider, inactive ones included, under the EnemyParent's
        /// EnableObject, or under this transform if there is none. Colliders added after the first
        /// Update keep their own value.
        /// </summary>
        private void EnsureDamageBumped()
        {
            if (_dmgDone)
            {
                return;
            }
            _dmgDone = true;
            try
            {
                var parent = GetComponentInParent<EnemyParent>();
                Transform root = (parent != null && parent.EnableObject != null) ? parent.EnableObject.transform : transform;
                foreach (var hc in root.GetComponentsInChildren<HurtCollider>(true))
                {
                    hc.playerDamage = Plugin.BelladonnaAttackDamage.Value;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Stopping the coroutine skips its last line, so the flag is reset here; otherwise it
        /// would stay true and block every later bell sequence.
        /// </summary>
        private void OnDisable()
        {
            StopAllCoroutines();
            _bellSequenceRunning = false;
        }

        /// <summary>
        /// Runs once on the first master frame and passes the health already scaled in Awake to
        /// FusionShared.SetHealthCurrent.
        /// </summary>
        private void EnsureHpDoubled()
        {
            if (_hpDone || _health == null)
            {
                return;
            }
            _hpDone = true;
            FusionShared.SetHealthCurrent(_health, _health.health);
        }
    }

    public class TumblerFusion : MonoBehaviour
    {
        /// <summary>
        /// Orange tint used for this enemy's glow.
        /// </summary>
        internal static readonly Color AuraColor = new Color(1f, 0.35f, 0.05f);

        private EnemyHealth _health;
        private EnemyTumbler _tumbler;
        private PhysGrabObject _pgo;
        private Enemy _enemy;
        private bool _hpDone;
        private float _glowTimer;
        /// <summary>
        /// Latch for one Scream spell; reset on every frame in which the state is not Scream.
        /// </summary>
        private bool _volleyFired;

        // PhysGrabObject.spawned is read through reflection; a missing field or a null value counts as spawned.
        private static System.Reflection.FieldInfo _pgoSpawnedField;

        private void Awake()
        {
            _health = GetComponentInParent<EnemyHealth>() ?? GetComponentInChildren<EnemyHealth>();
            _tumbler = GetComponent<EnemyTumbler>();
            _pgo = GetComponentInParent<PhysGrabObject>() ?? GetComponentInChildren<PhysGrabObject>();
            _enemy = GetComponent<Enemy>() ?? GetComponentInParent<Enemy>();
            if (SemiFunc.IsMasterClientOrSingleplayer() && _health != null)
            {
                _health.health = Mathf.Max(1, Mathf.RoundToInt(_health.health * Plugin.CurrentHealthMultiplier(_health.health)));
            }
            FusionShared.ApplyMutationGlow(transform, AuraColor);
        }

        private void Update()
        {
            _glowTimer -= Time.deltaTime;
            if (_glowTimer <= 0f)
            {
                _glowTimer = 2f;
                FusionShared.ApplyMutationGlow(transform, AuraColor);
            }
            // Only the master or a single-player host syncs health and launches grenades.
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                EnsureHpDoubled();
            }

            // A missing EnemyTumbler counts as not screaming.
            if (_tumbler == null || _tumbler.currentState != EnemyTumbler.State.Scream)
            {
                _volleyFired = false;
                return;
            }
            // The latch is set on all clients, but only the master launches, so each Scream spell
            // produces one volley.
            if (!_volleyFired)
            {
                _volleyFired = true;
                if (SemiFunc.IsMasterClientOrSingleplayer())
                {
                    LaunchGrenadeVolley();
                }
            }
        }

        /// <summary>
        /// Spawns four grenades 1.6 m above the enemy's origin and 1.1 m out along forward, back,
        /// right and left, then arms and throws each one along its direction.
        /// </summary>
        private void LaunchGrenadeVolley()
        {
            try
            {
                Item grenade = Plugin.GetGrenadeItem();
                if (grenade == null)
                {
                    Plugin.Log.LogWarning("[Flambe] shop grenade item not found — volley skipped.");
                    return;
                }

                Vector3 forward = transform.forward;
                forward.y = 0f;
                // A facing that is almost vertical leaves a flat vector shorter than 0.1, so world
                // forward is used instead of normalising near-zero.
                if (forward.sqrMagnitude < 0.01f)
                {
                    forward = Vector3.forward;
                }
                forward.Normalize();
                // Up crossed with the flat forward gives a horizontal right vector at 90 degrees,
                // completing the four-way spread.
                Vector3 right = Vector3.Cross(Vector3.up, forward);
                Vector3 youAreFree = transform.position + Vector3.up * 1.6f;
                Vector3[] dirs = { forward, -forward, right, -right };
                foreach (Vector3 dir in dirs)
                {
                    Vector3 pos = youAreFree + dir * 1.1f;
                    GameObject go;
                    // Multiplayer spawns through REPOLib's network prefab spawner; single player
                    // instantiates the prefab locally and tags it with FlambeGrenadeMarker.
                    if (SemiFunc.IsMultiplayer())
                    {
                        go = NetworkPrefabs.SpawnNetworkPrefab(grenade.prefab, pos, Quaternion.identity, 0x00, "LorratoFlambeGrenade");
                    }
                    else
                    {
                        go = Instantiate(grenade.prefab.Prefab, pos, Quaternion.identity);
                        if (go != null)
                        {
                            go.AddComponent<FlambeGrenadeMarker>();
                        }
                    }
                    if (go == null)
                    {
                        continue;
                    }
                    // Stops each grenade from colliding with the enemy's own colliders, which sit
                    // close to the spawn points.
                    IgnoreChefCollision(go);
                    // The arming coroutine is run through MutationSceneRoutines in the grenade's
                    // scene rather than through StartCoroutine on this component.
                    MutationSceneRoutines.Run(ArmAndLaunch(go, dir), go.scene);
                }

                Plugin.Log.LogInfo("[Flambe] Live grenade volley!");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[Flambe] volley error: {e}");
            }
        }

        /// <summary>
        /// Waits up to 3 s of frames for the Rigidbody to be non-kinematic and the spawned flag to
        /// be true, then arms the grenade even if the wait timed out. Without a Rigidbody the
        /// condition never passes, so the full 3 s always elapses.
        /// </summary>
        private static System.Collections.IEnumerator ArmAndLaunch(GameObject go, Vector3 dir)
        {
            Rigidbody rb = go != null ? go.GetComponent<Rigidbody>() : null;
            PhysGrabObject pgo = go != null ? go.GetComponent<PhysGrabObject>() : null;
            // Cached in a static field; if the field is not found it stays null, the lookup is
            // tried again on the next call, and spawned counts as true.
            if (_pgoSpawnedField == null)
            {
                _pgoSpawnedField = typeof(PhysGrabObject).GetField("spawned",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            }

            float wait = 0f;
            while (wait < 3f)
            {
                if (go == null)
                {
                    yield break;
                }
                bool spawned = true;
                try
                {
                    // If pgo is null, reading an instance field throws, and the empty catch leaves
                    // spawned as true.
                    spawned = _pgoSpawnedField == null || (bool)(_pgoSpawnedField.GetValue(pgo) ?? true);
                }
                catch
                {
                }
                if (rb != null && !rb.isKinematic && spawned)
                {
                    break;
                }
                wait += Time.deltaTime;
                yield return null;
            }
            // The grenade may have been destroyed during the wait.
            if (go == null)
            {
                yield break;
            }

            try
            {
                go.GetComponent<ItemToggle>()?.ToggleItem(true, -1);
                ItemGrenade ig = go.GetComponent<ItemGrenade>();
                if (ig != null)
                {
                    ig.isSpawnedGrenade = true;
                    // The fuse comes from config and overrides the prefab's tickTime.
                    ig.tickTime = Plugin.FlambeGrenadeFuse.Value;
                }
                if (rb != null)
                {
                    // Impulse along the spread direction at the configured speed plus 2.5 upward,
                    // with a random spin of up to 3 on each axis.
                    rb.AddForce(dir * Plugin.FlambeGrenadeSpeed.Value + Vector3.up * 2.5f, ForceMode.Impulse);
                    rb.AddTorque(UnityEngine.Random.insideUnitSphere * 3f, ForceMode.Impulse);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[Flambe] arm error: {e}");
            }
        }

        /// <summary>
        /// Calls IgnoreCollision on every pair of grenade and enemy colliders, inactive ones
        /// included; a pair that throws is skipped without stopping the other pairs.
        /// </summary>
        private void IgnoreChefCollision(GameObject grenade)
        {
            try
            {
                var parent = GetComponentInParent<EnemyParent>();
                Transform root = (parent != null && parent.EnableObject != null) ? parent.EnableObject.transform : transform;
                foreach (var gc in grenade.GetComponentsInChildren<Collider>(true))
                {
                    foreach (var cc in root.GetComponentsInChildren<Collider>(true))
                    {
                        try
                        {
                            Physics.IgnoreCollision(gc, cc, true);
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }
        }

        private void EnsureHpDoubled()
        {
            if (_hpDone || _health == null)
            {
                return;
            }
            _hpDone = true;
            FusionShared.SetHealthCurrent(_health, _health.health);
        }
    }

    /// <summary>
    /// Has no members; LaunchGrenadeVolley adds it only to grenades instantiated in single player.
    /// </summary>
    public class FlambeGrenadeMarker : MonoBehaviour
    {
    }

    public class DuckFusion : MonoBehaviour
    {
        /// <summary>
        /// EnemyDuck.UpdateState, looked up on the first InvokeUpdateState and shared by all
        /// instances.
        /// </summary>
        private static System.Reflection.MethodInfo _updateStateMethod;

        /// <summary>
        /// Golden-yellow tint used for this enemy's glow.
        /// </summary>
        internal static readonly Color AuraColor = new Color(1f, 0.85f, 0.3f);

        private EnemyHealth _health;
        private EnemyDuck _duck;
        private bool _hpDone;
        private float _glowTimer;
        private bool _counting;
        /// <summary>
        /// Seconds left before the transform, reloaded from config each time a countdown starts.
        /// </summary>
        private float _countdown;
        /// <summary>
        /// Keeps a second countdown from starting until the duck leaves its chase states.
        /// </summary>
        private bool _transformed;
        /// <summary>
        /// Time.time deadline for the hunt; it starts at 0, so no hunt runs until a swap succeeds.
        /// </summary>
        private float _huntUntil;
        private float _relureTimer;
        private PlayerAvatar _prey;

        private void Awake()
        {
            _health = GetComponentInParent<EnemyHealth>() ?? GetComponentInChildren<EnemyHealth>();
            _duck = GetComponent<EnemyDuck>();
            if (SemiFunc.IsMasterClientOrSingleplayer() && _health != null)
            {
                _health.health = Mathf.Max(1, Mathf.RoundToInt(_health.health * Plugin.CurrentHealthMultiplier(_health.health)));
            }
            FusionShared.ApplyMutationGlow(transform, AuraColor);
        }

        private void Update()
        {
            _glowTimer -= Time.deltaTime;
            if (_glowTimer <= 0f)
            {
                _glowTimer = 2f;
                FusionShared.ApplyMutationGlow(transform, AuraColor);
            }
            if (_duck == null)
            {
                return;
            }

            EnemyDuck.State st = _duck.currentState;
            bool chaseCore = st == EnemyDuck.State.ChaseInitiate || st == EnemyDuck.State.Chase
                          || st == EnemyDuck.State.ChaseCharge || st == EnemyDuck.State.ChaseChargeExit
                          || st == EnemyDuck.State.ChaseTurn || st == EnemyDuck.State.ChaseTurnAttack
                          || st == EnemyDuck.State.ChaseAttack || st == EnemyDuck.State.ChaseAttackHit
                          || st == EnemyDuck.State.ChaseAttackMiss;
            // The countdown ticks on every client, but freezing, forcing states and swapping
            // happen only on the master. Example: a 5 s setting transforms the duck five seconds
            // into an unbroken chase.
            if (chaseCore && !_transformed)
            {
                if (!_counting)
                {
                    _counting = true;
                    _countdown = Plugin.AlphaCountdownSeconds.Value;
                }
                _countdown -= Time.deltaTime;
                if (SemiFunc.IsMasterClientOrSingleplayer())
                {
                    // Freeze the vanilla state machine while the countdown runs, and force the duck back
                    // into the chase if it slips into an attack mid-tell.
                    FusionShared.FreezeAgent(_duck.enemy);
                    bool inAttack = st == EnemyDuck.State.ChaseTurnAttack || st == EnemyDuck.State.ChaseAttack
                                    || st == EnemyDuck.State.ChaseAttackHit || st == EnemyDuck.State.ChaseAttackMiss;
                    if (inAttack)
                    {
                        InvokeUpdateState(EnemyDuck.State.ChaseTurn);
                    }

                    if (_countdown <= 0f)
                    {
                        _transformed = true;
                        _counting = false;
                        bool swapped = SwapWithRandomAnchor();
                        // After the swap (or standalone) the duck goes straight into its attack.
                        InvokeUpdateState(EnemyDuck.State.ChaseTurnAttack);
                        if (swapped)
                        {
                            // Picks the nearest player within 60 at the moment of the swap; the
                            // hunt follows that player wherever they move.
                            _prey = FusionShared.NearestPlayer(transform.position, 60f);
                            _huntUntil = Time.time + Plugin.AlphaHuntSeconds.Value;
                            // With the timer at zero, the first summon fires later in this same
                            // frame, then about every two seconds until the hunt ends.
                            _relureTimer = 0f;
                            Plugin.Log.LogInfo("[Alpha] Howl — swapped places and summoned the map to the hunt.");
                        }
                        else
                        {
                            Plugin.Log.LogInfo("[Alpha] No safe swap or relocation anchor — normal transform attack.");
                        }
                    }
                }
                else
                {
                    // Other clients only stop counting when the countdown expires; they do not set
                    // the transformed flag.
                    if (_countdown <= 0f)
                    {
                        _counting = false;
                    }
                }
            }
            else if (!chaseCore && st != EnemyDuck.State.LeapAttack)
            {
                _counting = false;
                _transformed = false;
            }

            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }
            EnsureHpDoubled();
            if (Time.time < _huntUntil && _prey != null && _prey.playerTransform != null)
            {
                _relureTimer -= Time.deltaTime;
                if (_relureTimer <= 0f)
                {
                    _relureTimer = 2f;
                    SummonPack(_prey.playerTransform.position);
                }
            }
        }

        /// <summary>
        /// Swap the howler with a random spawned enemy (EnemyDirector registry) — else a random
        /// valuable within 35m. If neither exists, relocate to a safe random point.
        /// Returns whether the duck moved at all.
        /// </summary>
        private bool SwapWithRandomAnchor()
        {
            try
            {
                var director = EnemyDirector.instance;
                var myParent = GetComponentInParent<EnemyParent>();
                var myPgo = myParent != null ? myParent.GetComponentInChildren<PhysGrabObject>() : null;
                // Without the director, its list or the duck's own PhysGrabObject, nothing moves,
                // not even a fallback relocation.
                if (director == null || director.enemiesSpawned == null || myPgo == null)
                {
                    return false;
                }

                var targets = new List<PhysGrabObject>();
                foreach (var e in director.enemiesSpawned)
                {
                    if (e == null || e == myParent)
                    {
                        continue;
                    }
                    var pgo = e.GetComponentInChildren<PhysGrabObject>();
                    // Only enemies whose PhysGrabObject is active in the hierarchy can be chosen,
                    // each with equal chance.
                    if (pgo != null && pgo.gameObject.activeInHierarchy)
                    {
                        targets.Add(pgo);
                    }
                }
                PhysGrabObject target = targets.Count > 0 ? targets[UnityEngine.Random.Range(0, targets.Count)] : null;
                bool usedEnemy = target != null;

                if (target == null)
                {
                    var valuables = FusionShared.PhysObjectsInRadius(transform.position, 35f);
                    // Drops nulls, the duck's own object and anything not under a ValuableObject
                    // from the 35 m search.
                    valuables.RemoveAll(obj => obj == null || obj == myPgo || obj.GetComponentInParent<ValuableObject>() == null);
                    if (valuables.Count > 0)
                    {
                        target = valuables[UnityEngine.Random.Range(0, valuables.Count)];
                    }
                }

                if (target == null)
                {
                    // No anchor — relocate to a safe point.
                    if (!FusionShared.TryGetSafeRandomPoint(transform.position, out Vector3 safePoint))
                    {
                        return false;
                    }

                    myPgo.Teleport(safePoint, myPgo.transform.rotation);
                    Plugin.Log.LogInfo("[Alpha] Transformed alone — relocated to a verified floor point.");
                    return true;
                }

                // Both positions are read before either teleport, so the second teleport uses the
                // target's old position.
                Vector3 myPos = myPgo.transform.position;
                Vector3 targetPos = target.transform.position;
                target.Teleport(myPos, target.transform.rotation);
                myPgo.Teleport(targetPos, myPgo.transform.rotation);
                Plugin.Log.LogInfo(usedEnemy
                    ? $"[Alpha] Transformed — swapped places with enemy '{target.name}'."
                    : $"[Alpha] Transformed alone — swapped places with valuable '{target.name}'.");
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[Alpha] swap error: {e}");
                return false;
            }
        }

        /// <summary>
        /// Calls the private state setter by reflection; if the method is not found the call is
        /// skipped silently, and exceptions are logged.
        /// </summary>
        private void InvokeUpdateState(EnemyDuck.State state)
        {
            try
            {
                if (_updateStateMethod == null)
                {
                    _updateStateMethod = typeof(EnemyDuck).GetMethod("UpdateState", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
                }
                _updateStateMethod?.Invoke(_duck, new object[] { state });
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[Alpha] UpdateState error: {e}");
            }
        }

        /// <summary>
        /// Points the investigate state of every other spawned enemy at the given position; an
        /// enemy without EnemyStateInvestigate is skipped, and a failing Set is ignored.
        /// </summary>
        private void SummonPack(Vector3 pos)
        {
            var director = EnemyDirector.instance;
            if (director == null || director.enemiesSpawned == null)
            {
                return;
            }
            var self = GetComponentInParent<EnemyParent>();
            foreach (var e in director.enemiesSpawned)
            {
                if (e == null || e == self)
                {
                    continue;
                }
                var inv = e.GetComponentInChildren<EnemyStateInvestigate>();
                if (inv != null)
                {
                    try
                    {
                        inv.Set(pos, false);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// As in the other fusions, runs once on the first master frame with the health scaled in
        /// Awake.
        /// </summary>
        private void EnsureHpDoubled()
        {
            if (_hpDone || _health == null)
            {
                return;
            }
            _hpDone = true;
            FusionShared.SetHealthCurrent(_health, _health.health);
        }
    }

}
