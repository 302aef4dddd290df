/*
 * Turns the Birthday Boy enemy into a variant that throws grenades and whose balloons explode.
 * Setup reads native fields through the BoomdayNative reflection handles, speeds balloon placement
 * by PlacementRate and binds each existing balloon to a BoomdayBalloon marker. After that, Tick
 * runs a throw cycle on the host only: a warning, a windup, then a ballistic launch. Host
 * decisions go out through Broadcast as throw warnings, balloon bursts, death chains and death
 * warnings, and OnEvent applies them from each event's time and age. On death the host turns every
 * balloon into a timed chain of explosions, warns players and fires eight grenades in a ring.
 * OnDestroy puts the native placement interval and animator speed back.
 */
namespace Lorrato.MutantEnemies.Mutations
{
    using HarmonyLib;
    using Lorrato.MergedEnemyMod;
    using Lorrato.MutantEnemies.Core;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using UnityEngine;
    using UnityEngine.AI;
    using UnityEngine.Events;

    public sealed class BoomdayBoy : Mutation
    {
        /// <summary>
        /// Event kinds matched in OnEvent; each kind is accepted only with its expected number of
        /// points and ids.
        /// </summary>
        internal const int BurstEvent = 1;
        internal const int DeathChainEvent = 2;
        const int ThrowWarningEvent = 3;
        const int DeathWarningEvent = 4;
        /// <summary>
        /// Divides the native balloon interval and multiplies animator speed while placing: an
        /// interval of 3 becomes 2, a speed of 1 becomes 1.5.
        /// </summary>
        internal const float PlacementRate = 1.5f;
        internal const float ThrowInterval = 4f;
        /// <summary>
        /// Seconds between successive explosions in the death chain.
        /// </summary>
        internal const float ChainInterval = .35f;
        /// <summary>
        /// Delay from the death event to the first chain explosion, and the age after which the
        /// death warning is ignored.
        /// </summary>
        internal const float DeathLeadTime = 1.25f;
        /// <summary>
        /// Seconds from the throw warning to the launch, and the age after which a throw warning is
        /// ignored.
        /// </summary>
        internal const float ThrowWindup = .8f;
        /// <summary>
        /// Throws happen only when the target's chest is between ThrowMinRange and ThrowRange world
        /// units from the head pivot.
        /// </summary>
        internal const float ThrowRange = 12f;
        internal const float ThrowMinRange = 2.5f;

        bool _deathStarted;
        /// <summary>
        /// True while the animator speed is raised; _nativeAnimationSpeed holds the speed to put
        /// back.
        /// </summary>
        bool _animationLease;
        /// <summary>
        /// Native balloonInterval saved in Setup. It stays 0 if Setup never reached the read, which
        /// OnDestroy checks for.
        /// </summary>
        float _nativeInterval;
        float _nativeAnimationSpeed;
        /// <summary>
        /// World.Now time before which no windup may start, or the launch time while _throwTarget
        /// is set.
        /// </summary>
        double _throwAt;
        PlayerAvatar _throwTarget;
        Vector3 _throwAim;
        /// <summary>
        /// A new windup waits until this grenade compares equal to null.
        /// </summary>
        BoomdayGrenade _lastThrow;

        public override string MutationName => "Boomday Boy";
        protected override Color? AuraColor => new Color(1f, .4f, 0f);
        internal EnemyBirthdayBoy Controller { get; private set; }
        internal bool DeathStarted => _deathStarted;
        internal int Throws { get; private set; }

        /// <summary>
        /// All checks run before anything is changed, so a throw leaves the interval, the listener
        /// and the balloons untouched. Dividing the interval makes placement faster, for example 3
        /// becomes 2. Balloons already in the dictionary at this point are bound here.
        /// </summary>
        protected override void Setup()
        {
            Controller = GetComponent<EnemyBirthdayBoy>();
            if (Controller == null || Health == null || !BoomdayNative.Ready)
                throw new InvalidOperationException("The native Birthday Boy / grenade API is unavailable.");
            _nativeInterval = (float)BoomdayNative.Interval.GetValue(Controller);
            BoomdayNative.Interval.SetValue(Controller, _nativeInterval / PlacementRate);
            Health.onDeathStart.AddListener(BeginDeath);
            foreach (Vector3 key in Controller.balloons.Keys.ToArray()) RegisterBalloon(key);
            ResetSpawn();
        }

        /// <summary>
        /// Clears death and any pending throw, and holds off the first throw for ThrowInterval
        /// seconds.
        /// </summary>
        internal void ResetSpawn()
        {
            _deathStarted = false;
            _throwTarget = null;
            _throwAt = World.Now + ThrowInterval;
        }

        /// <summary>
        /// The Vector3 key is the balloons dictionary key, used later to pop or remove the balloon.
        /// An existing BoomdayBalloon is reused, so registering again rebinds instead of adding a
        /// second marker.
        /// </summary>
        internal void RegisterBalloon(Vector3 key)
        {
            if (!Controller.balloons.TryGetValue(key, out GameObject balloon) || balloon == null) return;
            BirthdayBoyBalloon native = balloon.GetComponentInChildren<BirthdayBoyBalloon>(true);
            if (native == null) return;
            BoomdayBalloon owner = native.GetComponent<BoomdayBalloon>() ?? native.gameObject.AddComponent<BoomdayBalloon>();
            owner.Bind(this, key);
            TintBalloon(balloon, false);
        }

        /// <summary>
        /// A MaterialPropertyBlock leaves shared materials unchanged. Reading the block first keeps
        /// properties already set on each renderer. Both _BaseColor and _Color are set so shaders
        /// using either name are covered, and the warning colour adds stronger emission.
        /// </summary>
        static void TintBalloon(GameObject balloon, bool warning)
        {
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            Color color = warning ? new Color(1f, .73f, .23f) : new Color(1f, .42f, .08f);
            foreach (Renderer renderer in balloon.GetComponentsInChildren<Renderer>(true))
            {
                renderer.GetPropertyBlock(block);
                block.SetColor("_BaseColor", color);
                block.SetColor("_Color", color);
                block.SetColor("_EmissionColor", warning ? new Color(1.8f, .72f, .1f) : new Color(.4f, .13f, .02f));
                renderer.SetPropertyBlock(block);
            }
        }

        protected override void Tick()
        {
            // The animation speed-up runs on every peer; everything after this is host-only and
            // stops once death has begun.
            PlacementAnimation();
            if (!Host || _deathStarted) return;
            PlayerAvatar target = Controller.playerTarget;
            if (!Hostile() || !World.Alive(target))
            {
                _throwTarget = null;
                _throwAt = World.Now + ThrowInterval;
                return;
            }

            Vector3 origin = Controller.headPivot != null ? Controller.headPivot.position : Enemy.CenterTransform.position;
            Vector3 chest = World.Chest(target);
            float sqrDistance = (chest - origin).sqrMagnitude;
            // Cancels when the target is closer than 2.5 or farther than 12, out of sight, or no
            // longer the one locked at windup. A cancelled windup delays the next start by 1.5
            // seconds.
            if (sqrDistance is < ThrowMinRange * ThrowMinRange or > ThrowRange * ThrowRange
                || World.Blocked(origin, chest, Root) || (_throwTarget != null && _throwTarget != target))
            {
                if (_throwTarget != null) { _throwTarget = null; _throwAt = World.Now + 1.5; }
                return;
            }
            if (_throwTarget == null)
            {
                // A windup may start 0.8 seconds before _throwAt. After a launch at t=0, _throwAt
                // is 4, the windup starts at 3.2 and the launch comes at 4.
                if (_lastThrow != null || World.Now + ThrowWindup < _throwAt) return;
                _throwTarget = target;
                _throwAim = chest;
                _throwAt = World.Now + ThrowWindup;
                // Sends the head position and target id so the targeted local player can be
                // warned.
                Broadcast(ThrowWarningEvent, new[] { origin }, new[] { World.Id(target) });
                return;
            }
            if (World.Now < _throwAt) return;

            // The cooldown restarts before the sight check, so a path blocked at launch wastes the
            // throw. The aim is the chest position saved at windup, so moving during the warning
            // dodges.
            _throwTarget = null;
            _throwAt = World.Now + ThrowInterval;
            Vector3 delta = _throwAim - origin;
            if (World.Blocked(origin, _throwAim, Root)) return;
            // Flight time is horizontal distance divided by 10, clamped to 0.45–1.4 s, and the
            // velocity solves origin + v·t + g·t²/2 = aim. With 8 units horizontally t=0.8, and
            // with gravity (0,-9.81,0) the upward part gains 3.924.
            float time = Mathf.Clamp(new Vector2(delta.x, delta.z).magnitude / 10f, .45f, 1.4f);
            Vector3 throwVelocity = delta / time - Physics.gravity * (.5f * time);
            _lastThrow = BoomdayGrenade.Launch(origin, throwVelocity, Root, 0);
            // Only launches that return a grenade are counted.
            if (_lastThrow != null) Throws++;
        }

        bool Hostile()
        {
            return Controller.AttackState() || Controller.currentState is EnemyBirthdayBoy.State.TargetPlayer or
                EnemyBirthdayBoy.State.Guarding or EnemyBirthdayBoy.State.LostPlayer or EnemyBirthdayBoy.State.Watch;
        }

        /// <summary>
        /// The saved speed is taken once per lease, so repeated ticks in WalkPlaceWait don't
        /// compound the speed-up. Leaving that state restores it.
        /// </summary>
        void PlacementAnimation()
        {
            Animator animator = Controller.anim?.animator;
            if (animator == null) return;
            bool placing = Controller.currentState == EnemyBirthdayBoy.State.WalkPlaceWait;
            if (placing && !_animationLease)
            {
                _nativeAnimationSpeed = animator.speed;
                animator.speed = _nativeAnimationSpeed * PlacementRate;
                _animationLease = true;
            }
            else if (!placing) RestoreAnimation();
        }

        void RestoreAnimation()
        {
            if (!_animationLease) return;
            if (Controller != null && Controller.anim?.animator != null) Controller.anim.animator.speed = _nativeAnimationSpeed;
            _animationLease = false;
        }

        /// <summary>
        /// Undoes the animator speed-up and drops any windup, restarting the full cooldown.
        /// </summary>
        protected override void Interrupted()
        {
            RestoreAnimation();
            _throwTarget = null;
            _throwAt = World.Now + ThrowInterval;
        }

        internal void Contact(BirthdayBoyBalloon balloon, Vector3 key, Collider other)
        {
            // Host-only. Ignores the balloon's own colliders, the CollisionCheck layer, other
            // balloons, grenades and explosions, so those never pop a balloon through this path.
            // popped is set before Pop, so further contacts with the same balloon are ignored.
            if (!Host || _deathStarted || balloon == null || balloon.popped || other == null
                || other.transform.IsChildOf(balloon.transform) || other.gameObject.layer == LayerMask.NameToLayer("CollisionCheck")
                || other.GetComponentInParent<BirthdayBoyBalloon>() != null || other.GetComponentInParent<BoomdayGrenade>() != null
                || other.GetComponentInParent<ParticlePrefabExplosion>() != null) return;
            EnemyParent enemy = other.GetComponentInParent<EnemyParent>();
            if (enemy != null)
            {
                // The Birthday Boy's own body never pops its balloons; other enemies pop them
                // without an explosion.
                if (enemy.transform == Root) return;
                balloon.popped = true;
                Pop(key, false);
                return;
            }
            PlayerAvatar player = other.GetComponentInParent<PlayerAvatar>()
                ?? other.GetComponentInParent<PlayerController>()?.playerAvatarScript
                ?? other.GetComponentInParent<PlayerTumble>()?.playerAvatar;
            PhysGrabObject payload = other.GetComponentInParent<PhysGrabObject>();
            HurtCollider hurt = other.GetComponent<HurtCollider>();
            if (player == null && payload == null && hurt == null) return;
            // Trigger colliders count only when they are HurtColliders.
            if (other.isTrigger && hurt == null) return;
            if (player != null && !World.Alive(player)) return;
            // A pushed object is credited to a player holding it, else to its last grabber read by
            // reflection.
            if (player == null && payload != null)
                player = payload.playerGrabbing.FirstOrDefault()?.playerAvatar
                    ?? BoomdayNative.LastGrabber?.GetValue(payload) as PlayerAvatar;
            // Native balloons pop when stepped on or struck by a player/object.
            balloon.popped = true;
            balloon.popper = player;
            Provoke(player, balloon.transform.position);
            Pop(key, true);
        }

        /// <summary>
        /// Keeps an existing hostile living target. Otherwise it targets a living player, or
        /// investigates the pop point. If the enemy is waiting to respawn, the timer is zeroed and
        /// angrySpawn is set.
        /// </summary>
        void Provoke(PlayerAvatar player, Vector3 position)
        {
            if (Dead) return;
            if (Hostile() && World.Alive(Controller.playerTarget)) return;
            if (World.Alive(player))
            {
                BoomdayNative.Target.Invoke(Controller, new object[] { player });
                Controller.UpdateState(EnemyBirthdayBoy.State.TargetPlayer);
            }
            else
            {
                BoomdayNative.TargetPoint.SetValue(Controller, position);
                Controller.UpdateState(EnemyBirthdayBoy.State.Investigate);
            }
            EnemyParent parent = Root.GetComponent<EnemyParent>();
            if (parent != null && parent.DespawnedTimer > 0f)
            {
                parent.DespawnedTimerSet(0f, false);
                BoomdayNative.AngrySpawn.SetValue(Controller, true);
            }
        }

        internal void Pop(Vector3 key, bool explosion)
        {
            if (!Host || _deathStarted || !Controller.balloons.TryGetValue(key, out GameObject balloon) || balloon == null) return;
            // Points are the dictionary key and the current position; the id is 1 for an explosive
            // pop and 0 for a plain one.
            Broadcast(BurstEvent, new[] { key, balloon.transform.position }, new[] { explosion ? 1 : 0 });
        }

        internal void BeginDeath()
        {
            if (!Host || _deathStarted || Controller == null || Faulted) return;
            // Wired to onDeathStart in Setup; only the host starts the burst, and only once.
            Guard("death", DeathBurst);
        }

        void DeathBurst()
        {
            _deathStarted = true;
            _throwTarget = null;
            RestoreAnimation();
            // Balloons are ordered by balloonIndex (0 when missing) and sent in batches of 32
            // key/position pairs. Each batch's id is its offset, which OnEvent turns into a delay
            // so the batches form one sequence.
            KeyValuePair<Vector3, GameObject>[] balloons = Controller.balloons.Where(pair => pair.Value != null)
                .OrderBy(pair => pair.Value.GetComponentInChildren<BirthdayBoyBalloon>(true)?.balloonIndex ?? 0).ToArray();
            for (int offset = 0; offset < balloons.Length; offset += 32)
            {
                Vector3[] entries = balloons.Skip(offset).Take(32).SelectMany(pair => new[] { pair.Key, pair.Value.transform.position }).ToArray();
                Broadcast(DeathChainEvent, entries, new[] { offset });
            }

            Vector3 center = Enemy != null && Enemy.CenterTransform != null ? Enemy.CenterTransform.position : transform.position + Vector3.up;
            Broadcast(DeathWarningEvent, new[] { center });
            // Eight grenades fan out at 45° steps from the enemy's facing, 0.45 units out, or from
            // the centre if that spot is blocked. Each flies 7 outward and 4 up and gets index
            // i+1, where Tick passes 0.
            float facing = transform.eulerAngles.y;
            for (int i = 0; i < 8; i++)
            {
                Vector3 direction = Quaternion.Euler(0f, facing + i * 45, 0f) * Vector3.forward;
                Vector3 point = center + direction * .45f;
                if (World.Blocked(center, point, Root)) point = center;
                BoomdayGrenade.Launch(point, direction * 7f + Vector3.up * 4f, Root, i + 1);
            }
        }

        protected override void OnEvent(in MutationEvent e)
        {
            // Each kind's points and ids are checked before use, and Age drops warnings and
            // explosions that arrive too late. A burst older than 1 second still removes the
            // balloon and plays the pop, but spawns no explosion.
            if (e.Kind == ThrowWarningEvent && e.Points.Length == 1 && e.Ids.Length == 1 && e.Age < ThrowWindup)
            {
                PlayerAvatar target = World.Player(e.Ids[0]);
                // Only the targeted player sees the text if local; everyone hears the cue at the
                // thrower's head.
                if (target != null && World.IsLocal(target)) Warn("Grenade incoming! Move away", ThrowWindup);
                NativeSounds.Play(GrenadeCue(), e.Points[0]);
                return;
            }
            if (e.Kind == DeathWarningEvent && e.Points.Length == 1 && e.Age < DeathLeadTime)
            {
                Vector3 death = e.Points[0];
                foreach (PlayerAvatar player in World.Players)
                    if (World.Alive(player) && World.IsLocal(player)
                        && (World.Chest(player) - death).sqrMagnitude < 8f * 8f)
                        Warn("Explosions incoming! Back away from balloons and Boomday", DeathLeadTime);
                NativeSounds.Play(GrenadeCue(), death);
                return;
            }
            if (e.Kind == BurstEvent && e.Points.Length == 2 && e.Ids.Length == 1 && e.Ids[0] is 0 or 1)
            {
                RemoveBalloon(e.Points[0]);
                if (e.Ids[0] == 1 && e.Age < 1f) BoomdayExplosion.Spawn(e.Points[1], false);
                PopEffect(e.Points[1]);
                return;
            }
            if (e.Kind == DeathChainEvent && e.Points.Length > 0 && e.Points.Length % 2 == 0
                && e.Ids.Length == 1 && e.Ids[0] is >= 0 and <= 1024)
            {
                // Set on every receiver, so Tick, Contact and Pop stop once the chain is known.
                _deathStarted = true;
                List<ValueTuple<GameObject, Vector3>> entries = new List<ValueTuple<GameObject, Vector3>>();
                for (int i = 0; i < e.Points.Length; i += 2)
                {
                    Controller.balloons.TryGetValue(e.Points[i], out GameObject balloon);
                    // The key is removed at once, so later pops or removals find nothing. The
                    // balloon stays as a tinted, inert prop until Chain destroys it.
                    Controller.balloons.Remove(e.Points[i]);
                    if (balloon != null)
                    {
                        // The visible balloon remains as native; hitboxes and native pop logic do not.
                        TintBalloon(balloon, true);
                        foreach (Collider collider in balloon.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
                        BirthdayBoyBalloon native = balloon.GetComponentInChildren<BirthdayBoyBalloon>(true);
                        if (native != null) native.enabled = false;
                    }
                    entries.Add(new ValueTuple<GameObject, Vector3>(balloon, e.Points[i + 1]));
                }
                // The prefab and sound are captured now, so Chain never reads Controller again.
                GameObject popPrefab = Controller.balloonPopEffect;
                Sound popSound = NativeSounds.Variant("boomday.pop", () => Controller.anim.balloonPopSound);
                // Batch offset sets the start: offset 32 begins 1.25 + 32 × 0.35 = 12.45 seconds
                // after the event time.
                double begins = e.Time + DeathLeadTime + e.Ids[0] * ChainInterval;
                MutationSceneRoutines.Run(Chain(entries, begins, popPrefab, popSound), gameObject.scene);
            }
        }

        void RemoveBalloon(Vector3 key)
        {
            if (!Controller.balloons.TryGetValue(key, out GameObject balloon)) return;
            Controller.balloons.Remove(key);
            if (balloon != null)
            {
                // Colliders are turned off first because Unity's Destroy takes effect only at the
                // end of the frame.
                foreach (Collider collider in balloon.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
                Destroy(balloon);
            }
        }

        void PopEffect(Vector3 position)
        {
            PopEffect(position, Controller.balloonPopEffect, NativeSounds.Variant("boomday.pop", () => Controller.anim.balloonPopSound));
        }

        static Sound GrenadeCue()
        {
            return NativeSounds.Variant("boomday.pin",
                () => Plugin.GetGrenadeItem()?.prefab?.Prefab?.GetComponent<ItemGrenade>()?.soundTick, .85f, ThrowWindup);
        }

        static void Warn(string text, float duration)
        {
            SemiFunc.UIFocusText(MutantLanguage.Text(text), new Color(1f, .65f, .15f), Color.black, duration);
        }

        static void PopEffect(Vector3 position, GameObject prefab, Sound sound)
        {
            if (prefab != null)
            {
                BirthdayBoyBalloonPopParticle particle = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity)
                    .GetComponent<BirthdayBoyBalloonPopParticle>();
                if (particle != null)
                {
                    particle.ChangeParticleColor(new Color(1f, .42f, .08f));
                    particle.PlayParticle();
                }
            }
            NativeSounds.Play(sound, position);
        }

        /// <summary>
        /// Entry i is due at begins + i × 0.35, checked each frame. An entry more than 0.65 seconds
        /// late is destroyed without an explosion or effect. The live balloon position is used if
        /// the balloon still exists, else the recorded one.
        /// </summary>
        static IEnumerator Chain(List<ValueTuple<GameObject, Vector3>> entries, double begins, GameObject pop, Sound sound)
        {
            for (int i = 0; i < entries.Count; i++)
            {
                double due = begins + i * ChainInterval;
                while (World.Now < due) yield return null;
                ValueTuple<GameObject, Vector3> entry = entries[i];
                Vector3 position = entry.Item1 != null ? entry.Item1.transform.position : entry.Item2;
                if (World.Now - due < .65)
                {
                    BoomdayExplosion.Spawn(position, true);
                    PopEffect(position, pop, sound);
                }
                if (entry.Item1 != null) Destroy(entry.Item1);
            }
        }

        void OnDestroy()
        {
            // Undoes the animator speed-up and removes the death listener. The interval is
            // restored only if Setup saved a positive one.
            RestoreAnimation();
            if (Health != null) Health.onDeathStart.RemoveListener(BeginDeath);
            if (Controller != null && _nativeInterval > 0f) BoomdayNative.Interval.SetValue(Controller, _nativeInterval);
        }
    }

    /// <summary>Bridges an unchanged native balloon child into this mutation.</summary>
    public sealed class BoomdayBalloon : MonoBehaviour
    {
        /// <summary>
        /// Owner and Key are overwritten on each Bind; Key is the owner's balloons dictionary key.
        /// </summary>
        internal BoomdayBoy Owner;
        internal Vector3 Key;
        internal void Bind(BoomdayBoy owner, Vector3 key)
        {
            Owner = owner;
            Key = key;
        }
    }

    /// <summary>
    /// Reflection handles resolved once, each null if AccessTools finds no member. Ready needs four
    /// of them; LastGrabber is optional and used with a null check.
    /// </summary>
    static class BoomdayNative
    {
        internal static bool Ready => Interval != null && TargetPoint != null && AngrySpawn != null && Target != null;
        internal static readonly System.Reflection.FieldInfo Interval = AccessTools.Field(typeof(EnemyBirthdayBoy), "balloonInterval");
        internal static readonly System.Reflection.FieldInfo TargetPoint = AccessTools.Field(typeof(EnemyBirthdayBoy), "targetPosition");
        internal static readonly System.Reflection.FieldInfo AngrySpawn = AccessTools.Field(typeof(EnemyBirthdayBoy), "angrySpawn");
        internal static readonly System.Reflection.MethodInfo Target = AccessTools.Method(typeof(EnemyBirthdayBoy), "UpdatePlayerTarget");
        internal static readonly System.Reflection.FieldInfo LastGrabber = AccessTools.Field(typeof(PhysGrabObject), "lastPlayerGrabbing");
    }
}
