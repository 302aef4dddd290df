/*
 * Fenrir lays ice along an enemy's foot path and speeds up its navigation agent while that foot
 * stands on ice. Every tick it registers the enemy rigidbody with the shared FenrirIce instance.
 * On the host it samples the foot about every 0.055 s and freezes a three-point-wide strip there,
 * filling in points along the path since the last sample. LateUpdate undoes the previous frame's
 * boost before it applies a new one, so the multiplier never compounds.
 */
using Lorrato.MutantEnemies.Core;
using UnityEngine;
using UnityEngine.AI;

namespace Lorrato.MutantEnemies.Mutations {
    public sealed class Fenrir : Mutation {
        internal const float IceSpeedMultiplier = 1.8f;

        /// <summary>
        /// Instance id of the rigidbody registered with _ice; 0 means none is registered.
        /// </summary>
        private int _registeredBody;
        private FenrirIce _ice;
        private Vector3? _previousFoot;
        private float _nextSample;
        /// <summary>
        /// Horizontal unit vector perpendicular to the last movement, used to widen each frozen
        /// strip.
        /// </summary>
        private Vector3 _side = Vector3.right;
        private NavMeshAgent _boostedAgent;
        private float _baseSpeed;
        private float _boostedSpeed;

        public override string MutationName => "Fenrir";
        protected override Color? AuraColor => new Color(0.075f, 0.16f, 0.21f);

        protected override void Setup() { RegisterBody(); }

        private void RegisterBody() {
            var rb = Native.Read<Rigidbody>(Native.RigBody,
                Native.Read<EnemyRigidbody>(Native.EnemyBody, Enemy));
            var ice = FenrirIce.Instance;
            if (rb == null || ice == null) return;
            int id = rb.GetInstanceID();
            // If the body or the ice instance changed, the old registration is removed before the
            // new one is added.
            if (_registeredBody == id && ice == _ice) return;
            if (_registeredBody != 0 && _ice != null) _ice.SetFenrirBody(_registeredBody, false);
            _ice = ice;
            _registeredBody = id;
            ice.SetFenrirBody(id, true);
        }

        private void Freeze(Vector3 at) {
            _ice.FreezeAt(at);
            // Points at the centre and 0.84 to either side give a strip about 1.68 wide.
            const float half = .84f;
            _ice.FreezeAt(at+_side*half);
            _ice.FreezeAt(at-_side*half);
        }

        protected override void Tick() {
            RegisterBody();
            if (!Host || _ice == null || Time.time < _nextSample || !FenrirIce.Running) return;
            _nextSample = Time.time + 0.055f;
            if (!FenrirIce.EnemyFoot(Enemy, out var foot)) { _previousFoot = null; return; }
            if (_previousFoot is Vector3 previous) {
                float travelled = Vector3.Distance(previous, foot);
                // Returns without updating _previousFoot, so small steps add up until they pass
                // 0.14.
                if (travelled < .14f) return;
                var delta = foot - previous; delta.y = 0f;
                // Skipped for near-vertical moves, where the cross product would be near zero.
                if (delta.sqrMagnitude > .0001f) _side = Vector3.Cross(Vector3.up, delta.normalized);
                if (travelled < 1.6f) {
                    // For a move of 1.0, interior = ceil(4.17) = 5, which freezes at 0.2, 0.4, 0.6
                    // and 0.8; the endpoint is frozen below. Moves of 1.6 or more freeze only the
                    // endpoint.
                    int interior = Mathf.CeilToInt(travelled / .24f);
                    for (int step = 1; step < interior; step++)
                        Freeze(Vector3.Lerp(previous, foot, step / (float)interior));
                }
            }
            Freeze(foot);
            _previousFoot = foot;
        }

        private void LateUpdate() {
            // Runs first so that _baseSpeed is read from an unboosted agent.
            RestoreSpeed();
            if (!Host || !Active || _ice == null || !FenrirIce.EnemyFoot(Enemy, out var foot) || !_ice.HasIce(foot)) return;
            var agent = Native.Read<NavMeshAgent>(Native.NavigationAgent,
                Native.Read<EnemyNavMeshAgent>(Native.EnemyNavigation, Enemy));
            if (agent == null || !agent.enabled) return;
            _baseSpeed = agent.speed;
            _boostedSpeed = _baseSpeed * IceSpeedMultiplier;
            _boostedAgent = agent;
            agent.speed = _boostedSpeed;
        }

        private void RestoreSpeed() {
            // Restores only if the speed still equals the boost; a speed changed elsewhere is left
            // as it is.
            if (_boostedAgent != null && Mathf.Approximately(_boostedAgent.speed, _boostedSpeed))
                _boostedAgent.speed = _baseSpeed;
            _boostedAgent = null;
        }

        /// <summary>
        /// Clearing the last foot stops the next sample from filling ice across the gap.
        /// </summary>
        protected override void Interrupted() { _previousFoot = null; RestoreSpeed(); }

        protected override void OnDisable() {
            if (_registeredBody != 0 && _ice != null) _ice.SetFenrirBody(_registeredBody, false);
            _registeredBody = 0;
            base.OnDisable();
        }

        protected override void OnEvent(in MutationEvent e) { }
    }
}
