using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Lorrato.MutantEnemies.Core;
using Photon.Pun;
using UnityEngine;

namespace Lorrato.MutantEnemies.Mutations
{
    /// <summary>
    /// Hooligan: a Gnome that leaves its pack and runs the Rugrat's own brain. Before it has seen
    /// anyone it scavenges a valuable, patrols with it held, and throws it at the first player it
    /// notices after a short aim. Loot it has reserved is left alone by Railguns and other
    /// Hooligans until it lets go. If the Rugrat brain keeps failing on this body, the Gnome gets
    /// its own brain and pack back.
    /// </summary>
    public sealed class Trickster : Mutation
    {
        internal const float ScavengeRange = 12f;
        internal const float ScavengeEvery = 0.8f;
        internal const float ScavengeRest = 3f;
        internal const float PatrolEvery = 4f;
        internal const float LoadedAimSeconds = 0.6f;
        internal const float ReserveSeconds = 15f;
        internal const int FailureLimit = 3;
        private const int NoticeEvent = 1;
        /// <summary>
        /// Shared by every Hooligan: loot mapped to the Hooligan that reserved it. Entries can
        /// outlive either side, so they are pruned.
        /// </summary>
        private static readonly Dictionary<PhysGrabObject, Trickster> Reservations = new Dictionary<PhysGrabObject, Trickster>();
        private static readonly FieldInfo VisionPlayer = AccessTools.Field(typeof(EnemyVision), "onVisionTriggeredPlayer");
        private readonly Collider[] _overlap = new Collider[64];
        private EnemyGnome _gnome;
        private PhysGrabObject _reserved;
        private double _reservedUntil, _scavengeAt, _patrolAt;
        private bool _scavenging, _leftPack;
        private int _failures;

        public override string MutationName => "Hooligan";
        protected override Color? AuraColor => new Color32(91, 210, 122, 255);

        /// <summary>The Rugrat brain runs this Gnome; until then the Gnome's own handlers run.</summary>
        internal bool Ready { get; private set; }
        internal EnemyValuableThrower Controller { get; private set; }
        /// <summary>On its way to loot it chose itself, before any player was seen.</summary>
        internal bool Scavenging => Ready && _scavenging;
        /// <summary>The valuable held overhead, from pickup until it is thrown.</summary>
        internal PhysGrabObject CarriedLoot
        {
            get
            {
                if (!Ready || Controller == null) return null;
                var state = Controller.currentState;
                return state == EnemyValuableThrower.State.TargetPlayer || state == EnemyValuableThrower.State.Throw ? Valuable : null;
            }
        }
        private PhysGrabObject Valuable => Native.Read<PhysGrabObject>(Native.RugratValuable, Controller);
        private PlayerAvatar PlayerTarget => Native.Read<PlayerAvatar>(Native.RugratPlayerTarget, Controller);

        internal static bool ReservedByHooligan(PhysGrabObject obj)
        {
            return obj != null && Reservations.TryGetValue(obj, out var owner) && owner != null && owner.Holds(obj);
        }

        internal static void Prune()
        {
            var remove = new List<PhysGrabObject>();
            foreach (var pair in Reservations)
                if (pair.Key == null || pair.Value == null || !pair.Value.Holds(pair.Key)) remove.Add(pair.Key);
            foreach (var key in remove) Reservations.Remove(key);
        }

        private bool Holds(PhysGrabObject obj) => Active && _reserved == obj && World.Now < _reservedUntil;

        /// <summary>
        /// The Rugrat controller goes on before the base Awake, so Species.BrainFor already reads
        /// this Gnome as a Rugrat and PUN's refreshed RPC cache includes it.
        /// </summary>
        protected override void Awake()
        {
            _gnome = GetComponent<EnemyGnome>();
            if (_gnome != null && TricksterStatePatch.Ready)
            {
                var template = NativeSounds.EnemyPart<EnemyValuableThrower>();
                Controller = GetComponent<EnemyValuableThrower>() ?? gameObject.AddComponent<EnemyValuableThrower>();
                // The Rugrat's sounds and tells come from its own prefab; the Gnome has none.
                if (template != null) Controller.anim = template.anim;
                var grip = new GameObject("Hooligan loot grip").transform;
                grip.SetParent(transform, false);
                grip.localPosition = Vector3.up * 1.1f;
                Controller.pickupTarget = grip;
            }
            base.Awake();
        }

        protected override void Setup()
        {
            if (Controller == null)
            {
                Log.Once("trickster.native", MutationName + ": the native Rugrat state RPC could not be rerouted; the Gnome keeps its own brain.");
                return;
            }
            _leftPack = LeavePack(_gnome);
            // The Gnome's own Update would fight the Rugrat brain for the same body.
            _gnome.enabled = false;
            Ready = true;
        }

        /// <summary>The state RPC the native UpdateState sends for a Hooligan, renamed by TricksterStatePatch.</summary>
        [PunRPC]
        private void TricksterStateRPC(EnemyValuableThrower.State state, PhotonMessageInfo info = default)
        {
            if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(info)) return;
            if (Controller != null) Controller.currentState = state;
        }

        protected override void Tick()
        {
            if (!Host || !Ready) return;
            if (_reserved != null && (World.Now >= _reservedUntil || !Eligible(_reserved))) Unreserve();
            var state = Controller.currentState;
            // Scavenging ends once the loot is up, or when the native brain went elsewhere.
            if (_scavenging && state != EnemyValuableThrower.State.GoToTarget && state != EnemyValuableThrower.State.PickUpTarget)
                _scavenging = false;
            if (_scavenging || CarriedLoot != null || World.Now < _scavengeAt) return;
            if (state != EnemyValuableThrower.State.Idle && state != EnemyValuableThrower.State.Roam
                && state != EnemyValuableThrower.State.Investigate) return;
            _scavengeAt = World.Now + ScavengeEvery;
            var loot = _reserved != null ? _reserved : NearestLoot();
            if (loot == null) return;
            Reserve(loot);
            Native.RugratValuable?.SetValue(Controller, loot);
            _scavenging = true;
            State(EnemyValuableThrower.State.GoToTarget);
        }

        /// <summary>Nearest free valuable in reach with a clear line to it.</summary>
        private PhysGrabObject NearestLoot()
        {
            Vector3 from = transform.position + Vector3.up * 0.5f;
            int count = Physics.OverlapSphereNonAlloc(from, ScavengeRange, _overlap, Layers.PhysGrabObject, QueryTriggerInteraction.Ignore);
            PhysGrabObject best = null;
            float bestDistance = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                var obj = _overlap[i] != null ? _overlap[i].GetComponentInParent<PhysGrabObject>() : null;
                if (!Eligible(obj) || ReservedByHooligan(obj) || Railgun.ClaimedByRailgun(obj)) continue;
                float distance = (obj.transform.position - from).sqrMagnitude;
                if (distance >= bestDistance || World.Blocked(from, obj.transform.position, Root)) continue;
                best = obj;
                bestDistance = distance;
            }
            return best;
        }

        /// <summary>A loose valuable nobody is holding.</summary>
        private static bool Eligible(PhysGrabObject obj)
        {
            return obj != null && obj.isActiveAndEnabled && obj.rb != null && !obj.rb.isKinematic && !obj.grabbed
                && obj.playerGrabbing.Count == 0 && obj.GetComponent<ValuableObject>() != null;
        }

        private void Reserve(PhysGrabObject loot)
        {
            if (_reserved != loot) Unreserve();
            _reserved = loot;
            _reservedUntil = World.Now + ReserveSeconds;
            Reservations[loot] = this;
        }

        private void Unreserve()
        {
            if (_reserved != null && Reservations.TryGetValue(_reserved, out var owner) && owner == this)
                Reservations.Remove(_reserved);
            _reserved = null;
        }

        private void State(EnemyValuableThrower.State state) =>
            Native.RugratUpdateState?.Invoke(Controller, new object[] { state });

        /// <summary>
        /// Loaded with nobody to throw at: instead of the native aim, it wanders between level
        /// points with the loot held until someone is seen.
        /// </summary>
        internal bool LoadedPatrol()
        {
            if (!Ready || !Host || CarriedLoot == null || World.Alive(PlayerTarget)) return false;
            _scavenging = false;
            if (World.Now >= _patrolAt)
            {
                _patrolAt = World.Now + PatrolEvery;
                var point = SemiFunc.LevelPointGet(transform.position, 2f, ScavengeRange);
                var navigation = Native.Read<EnemyNavMeshAgent>(Native.EnemyNavigation, Enemy);
                if (point != null && navigation != null) navigation.SetDestination(point.transform.position);
            }
            return true;
        }

        /// <summary>A Hooligan already holding loot throws after a short aim, not the full one.</summary>
        internal void ShortenLoadedAim()
        {
            if (!Ready || CarriedLoot == null || Native.RugratStateTimer == null) return;
            if (Native.RugratStateTimer.GetValue(Controller) is float timer && timer > LoadedAimSeconds)
                Native.RugratStateTimer.SetValue(Controller, LoadedAimSeconds);
        }

        /// <summary>
        /// Seen while loaded: the player who triggered its vision becomes the target at once, with
        /// no notice pause. Seen while still scavenging: the native notice takes over, and the
        /// reservation waits for its next valuable search.
        /// </summary>
        internal void NoticeWithLoot()
        {
            if (!Ready || !Host) return;
            _scavenging = false;
            if (CarriedLoot == null) return;
            var vision = GetComponent<EnemyVision>();
            var player = vision != null ? VisionPlayer?.GetValue(vision) as PlayerAvatar : null;
            if (!World.Alive(player) || player == PlayerTarget) return;
            Native.RugratPlayerTarget?.SetValue(Controller, player);
            Native.RugratStateImpulse?.SetValue(Controller, true);
            Broadcast(NoticeEvent, new[] { transform.position });
        }

        /// <summary>While its reservation still stands, the native search is replaced by going for it.</summary>
        internal bool UseReservedLoot()
        {
            if (!Ready || !Host || _reserved == null) return false;
            if (!Eligible(_reserved)) { Unreserve(); return false; }
            _reservedUntil = World.Now + ReserveSeconds;
            Native.RugratValuable?.SetValue(Controller, _reserved);
            State(EnemyValuableThrower.State.GoToTarget);
            return true;
        }

        /// <summary>
        /// Whatever the native search chose is reserved for this Hooligan, unless another
        /// Hooligan or a Railgun holds it; then the choice is dropped and the search runs again.
        /// </summary>
        internal void ReserveCombatLoot()
        {
            if (!Ready || !Host) return;
            var loot = Valuable;
            if (loot == null || loot == _reserved) return;
            if (ReservedByHooligan(loot) || Railgun.ClaimedByRailgun(loot))
            {
                Native.RugratValuable?.SetValue(Controller, null);
                return;
            }
            Reserve(loot);
        }

        /// <summary>No throw at nobody: the loot stays up until a living target is held.</summary>
        internal bool AllowLoadedThrow()
        {
            if (!Ready) return true;
            return CarriedLoot != null && World.Alive(PlayerTarget);
        }

        /// <summary>The thrown loot is free again, and the next scavenge waits a moment.</summary>
        internal void ClearOwnThrow(PhysGrabObject loot)
        {
            if (loot == _reserved) Unreserve();
            _scavengeAt = World.Now + ScavengeRest;
        }

        /// <summary>
        /// A failure inside the native Rugrat Update. Each is logged; at FailureLimit the Gnome
        /// gets its own brain and pack back and this Hooligan stays inert.
        /// </summary>
        internal void NativeFailed(Exception exception)
        {
            _failures++;
            Log.Warn(MutationName + ": native Rugrat brain failed on " + name + " (" + _failures + "/" + FailureLimit + "): " + exception.Message);
            if (_failures < FailureLimit || !Ready) return;
            Ready = false;
            _scavenging = false;
            Unreserve();
            if (Controller != null)
            {
                Controller.enabled = false;
                Destroy(Controller);
            }
            if (_gnome != null)
            {
                _gnome.enabled = true;
                // Only a Gnome taken out of the pack rejoins it here; one that never started
                // joins on its own Start.
                var director = EnemyGnomeDirector.instance;
                if (_leftPack && director != null) Native.GnomeSetupSingle?.Invoke(director, new object[] { _gnome });
            }
        }

        /// <summary>
        /// Takes the Gnome out of the director's pack, keeping the director's lists index-aligned
        /// as BigBangPopulation.Detach does for a Banger. False when it was not in the pack.
        /// </summary>
        private static bool LeavePack(EnemyGnome gnome)
        {
            var director = EnemyGnomeDirector.instance;
            if (gnome == null || director == null || director.gnomes == null) return false;
            int index = director.gnomes.IndexOf(gnome);
            if (index < 0) return false;
            director.gnomes.RemoveAt(index);
            if (Native.GnomeDestinations?.GetValue(director) is List<Vector3> destinations && index < destinations.Count)
                destinations.RemoveAt(index);
            for (int i = 0; i < director.gnomes.Count; i++)
                if (director.gnomes[i] != null) Native.GnomeDirectorIndex?.SetValue(director.gnomes[i], i);
            Native.GnomeDirectorIndex?.SetValue(gnome, -1);
            return true;
        }

        protected override void OnEvent(in MutationEvent e)
        {
            if (e.Kind == NoticeEvent && e.Points.Length == 1 && e.Age < 1f)
                NativeSounds.Play(NativeSounds.Variant("hooligan.notice", () => Controller?.anim?.noticeSound, 1.2f, 1f), e.Points[0]);
        }

        protected override void Interrupted()
        {
            _scavenging = false;
            Unreserve();
        }

        private void OnDestroy() => Unreserve();
    }
}
