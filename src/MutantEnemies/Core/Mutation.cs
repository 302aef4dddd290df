using Photon.Pun;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Lorrato.MutantEnemies.Core {
    /// <summary>
    /// Wire format for mutation events. Designed so a malformed or old peer cannot allocate unbounded
    /// memory or call unsafe Unity APIs with non-finite values.
    /// </summary>
    public readonly struct MutationEvent {
        public readonly int Kind;
        public readonly Vector3[] Points;        // Up to 64 elements. Never null after receipt validation.
        public readonly int[] Ids;               // Same bound as Points.
        public readonly float[] Values;          // Same bound as Points.
        public readonly double Time;             // Host simulation timestamp.

        public MutationEvent(int kind, Vector3[] points, int[] ids, float[] values, double time) {
            Kind = kind;
            Points = points;
            Ids = ids;
            Values = values;
            Time = time;
        }

        /// <summary>Seconds since the host sent the event.</summary>
        public float Age => (float)(World.Now - Time);
    }

    /// <summary>
    /// Base class for all enemy mutations.
    ///
    /// Lifecycle: Awake -> Setup -> Update each tick -> OnDisable on pool return/despawn.
    /// Override the virtual hooks to implement mutation-specific logic.
    ///
    /// Multiplayer contract (enforced by base class):
    ///   - Only the host broadcasts events; clients replay them in <see cref="OnEvent"/>.
    ///   - If a hook or event fails, the mutation is faulted and every registered effect is removed.
    /// </summary>
    public abstract class Mutation : MonoBehaviour {
        public abstract string MutationName { get; }
        protected EnemyBrain Brain { get; set; }
        protected Enemy Enemy => Brain?.Enemy;
        protected EnemyHealth Health { get; private set; }
        protected Transform Root { get; private set; }
        protected bool Host => World.Host;

        // RPC bounds. Keeps a malformed peer from requesting huge arrays.
        private const int MaxPayload = 64;

        private PhotonView _view;
        private readonly List<GameObject> _effects = new List<GameObject>();
        private int _serial, _received;
        private Phase _lastPhase;
        private PlayerAvatar _lastTarget;
        private bool _interrupted;

        /// <summary>True after a mutation throws. Faulted mutations remain inert until recreated.</summary>
        public bool Faulted { get; private set; }

        /// <summary>Short diagnostic text, useful while debugging pool/prefab issues.</summary>
        internal string FaultReason { get; private set; }

        public Phase Phase => Brain?.Phase ?? Phase.Unknown;
        public PlayerAvatar Target => Brain?.Target;
        public bool Dead => Health != null && (Native.Get(Native.EnemyDead, Health, false) || Native.Get(Native.EnemyDeadImpulse, Health, false));
        public bool Active => !Faulted && isActiveAndEnabled && !Dead && Phase != Phase.Gone && Phase != Phase.Stunned && Phase != Phase.Unknown;

        /// <summary>Optional aura color for readability.</summary>
        protected virtual Color? AuraColor => null;

        /// <summary>Multiplier for enemy HP. 1.0 = full HP, 0.1 = 10% HP. Applied in Awake before <see cref="Setup"/>.</summary>
        protected virtual float HealthScale => 1f;


        /// <summary>
        /// Order matters here: Root and Health are resolved before MutantHealth.Apply, and health
        /// is scaled before Setup runs. Without a supported controller the component destroys
        /// itself, and Update never runs with a null Brain.
        /// </summary>
        protected virtual void Awake() {
            EnemyBrain b = Species.BrainFor(gameObject);
            if (b == null) {
                Log.Error(MutationName + ": no supported enemy controller on " + name + "; mutation removed.");
                Destroy(this);
                return;
            }
            Brain = b;
            Root = GetComponentInParent<EnemyParent>()?.transform ?? transform;
            Health = Root.GetComponentInChildren<EnemyHealth>(true);
            _view = GetComponent<PhotonView>();
            if (_view != null) {
                // PUN caches the MonoBehaviours it searches for RPC methods. A mutation added
                // after that cache was built would not receive MutantEventRPC without this
                // refresh.
                _view.RefreshRpcMonoBehaviourCache();
            }
            MutantHealth.Apply(Health, HealthScale);
            if (Enemy != null && AuraColor is Color color) {
                Aura.Attach(Enemy, color);
            }
            Guard("setup", Setup);
        }

        /// <summary>Set up colliders, extra renderers, animation, etc.</summary>
        protected virtual void Setup() { }
        /// <summary>Called when the enemy phase changes.</summary>
        protected virtual void OnPhase(Phase from, Phase to) { }
        /// <summary>Called when target player changes.</summary>
        protected virtual void OnTarget(PlayerAvatar from, PlayerAvatar to) { }
        /// <summary>Called every frame after enemy state refresh while the enemy is up. Safe null target checks required.</summary>
        protected virtual void Tick() { }
        /// <summary>Called when enemy dies, despawns, or pool-recycles. Mutation should clean up effects.</summary>
        protected virtual void Interrupted() { }

        private void Update() {
            if (Faulted || Brain == null) {
                return;
            }

            try {
                Brain.Refresh();
                // Same conditions as Active apart from Faulted and enabled state.
                bool down = Dead || Phase == Phase.Gone || Phase == Phase.Stunned || Phase == Phase.Unknown;
                // Effects are cleared and Interrupted fires once per transition into down; the
                // latch resets as soon as the enemy is up again.
                if (down && !_interrupted) {
                    _interrupted = true;
                    ClearEffects();
                    Interrupted();
                }
                if (!down) {
                    _interrupted = false;
                }
                // Phase and target hooks still fire while the enemy is down; only Tick is skipped.
                if (Phase != _lastPhase) {
                    Phase previous = _lastPhase;
                    _lastPhase = Phase;
                    OnPhase(previous, Phase);
                }
                if (Target != _lastTarget) {
                    PlayerAvatar previous = _lastTarget;
                    _lastTarget = Target;
                    OnTarget(previous, Target);
                }
                if (!down && Phase != Phase.Unknown) {
                    Tick();
                }
            } catch (Exception ex) {
                ReportFault("update", ex);
            }
        }

        /// <summary>
        /// Broadcast a mutation event to all clients. Only works on host. Passing null for an array
        /// sends an empty array so receivers always obey the same schema.
        /// </summary>
        protected void Broadcast(int kind, Vector3[] points = null, int[] ids = null, float[] values = null) {
            if (!Host || Faulted) {
                return;
            }

            if (points == null) {
                points = System.Array.Empty<Vector3>();
            }
            if (ids == null) {
                ids = System.Array.Empty<int>();
            }
            if (values == null) {
                values = System.Array.Empty<float>();
            }

            // The next serial is always above any serial accepted so far. Example: _serial 3 and
            // _received 7 send serial 8, so receivers that dropped everything up to 7 accept it.
            _serial = Math.Max(_serial, _received) + 1;
            if (SemiFunc.IsMultiplayer() && _view != null) {
                _view.RPC(nameof(MutantEventRPC), RpcTarget.All, _serial, kind, points, ids, values, World.Now);
            } else {
                // Offline the handler is called directly with default info. The master-only check
                // is skipped because IsMultiplayer is false.
                MutantEventRPC(_serial, kind, points, ids, values, World.Now, default);
            }
        }

        /// <summary>RPC endpoint. Host sends; clients validate then post to <see cref="OnEvent"/>.</summary>
        [PunRPC]
        public void MutantEventRPC(int serial, int kind, Vector3[] points, int[] ids, float[] values, double time, PhotonMessageInfo info = default) {
            if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(info)) {
                return;
            }
            // Duplicate, out-of-order and oversized events are dropped. Timestamps more than 1
            // second ahead of the local clock are also rejected, so Age can be at most about 1
            // second negative.
            if (Faulted || serial <= _received || points == null || ids == null || values == null || double.IsNaN(time) ||
                double.IsInfinity(time) || time > World.Now + 1d || points.Length > MaxPayload || ids.Length > MaxPayload ||
                values.Length > MaxPayload) {
                return;
            }
            foreach (Vector3 position in points) {
                if (!World.Finite(position)) {
                    return;
                }
            }
            foreach (float value in values) {
                if (!World.Finite(value)) {
                    return;
                }
            }

            // The serial advances only after every check passes, so a rejected event never blocks
            // a later valid one.
            _received = serial;
            var evt = new MutationEvent(kind, points, ids, values, time);
            Guard("event " + kind, () => OnEvent(evt));
        }

        /// <summary>Implement to replay received events on the client (all clients, not just host).</summary>
        protected abstract void OnEvent(in MutationEvent e);

        /// <summary>
        /// Create a GameObject for this mutation, tagged for cleanup.
        /// Auto-removed when the mutation is interrupted, faulted or disabled.
        /// </summary>
        protected T Spawn<T>(string effectName) where T : Component {
            // Destroyed effects are pruned first, so the registry does not grow across repeated
            // spawns.
            _effects.RemoveAll(effect => effect == null);
            var go = new GameObject(MutationName + " " + effectName);
            _effects.Add(go);
            return go.AddComponent<T>();
        }

        /// <summary>Destroy every spawned effect and clear the cleanup registry.</summary>
        protected void ClearEffects() {
            // Destroy takes effect at the end of the frame; deactivating first hides the effect
            // immediately.
            foreach (GameObject effect in _effects) {
                if (effect != null) {
                    effect.SetActive(false);
                    Destroy(effect);
                }
            }
            _effects.Clear();
        }

        protected void Guard(string where, Action action) {
            try {
                action();
            } catch (Exception ex) {
                ReportFault(where, ex);
            }
        }

        /// <summary>
        /// Faulted is set first, so Update and Broadcast stop. Cleanup and Interrupted each get
        /// their own try, so a failure in one still lets the other run, and nothing propagates out.
        /// </summary>
        private void ReportFault(string where, Exception exception) {
            Faulted = true;
            FaultReason = where + ": " + exception;
            Log.Error(string.Format("{0} stopped ({1}, enemy state {2}): {3}", MutationName, where, Brain?.StateName, exception));
            try { ClearEffects(); } catch (Exception cleanup) { Log.Error(MutationName + " cleanup failed: " + cleanup.Message); }
            try { Interrupted(); } catch (Exception interrupted) { Log.Error(MutationName + " interruption failed: " + interrupted.Message); }
        }

        /// <summary>
        /// Tracking resets so a re-enabled pooled instance fires OnPhase and OnTarget again.
        /// Faulted is not reset, and a faulted mutation stays inert.
        /// </summary>
        protected virtual void OnDisable() {
            ClearEffects();
            if (Brain != null) {
                Guard("disable", Interrupted);
            }
            _lastPhase = Phase.Unknown;
            _lastTarget = null;
            _interrupted = false;
        }
    }
}
