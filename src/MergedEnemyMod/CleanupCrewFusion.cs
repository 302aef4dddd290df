/*
 * Strengthens a bomb-thrower enemy. It scales the enemy's health once on the host and keeps a
 * green glow on its body and head. When the head switches into state 1, it spawns two extra heads,
 * one at the slow configured speed and one at the fast one. The head state is read by reflection
 * and compared with the previous frame's value to catch that change. The glow runs on every
 * client, while health and head spawning run only on the master or in singleplayer.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace Lorrato.MergedEnemyMod
{
    public class CleanupCrewFusion : MonoBehaviour
    {
        internal static readonly Color AuraColor = new Color(0.4f, 1.0f, 0.15f);
        /// <summary>
        /// Holds the head's currentState field, looked up once and shared by all instances.
        /// </summary>
        private static FieldInfo _headStateField;

        private EnemyBombThrower _thrower;
        private EnemyHealth _health;
        private bool _hpDone;
        private float _glowTimer;
        /// <summary>
        /// -1 means no state has been read yet, which keeps the first reading from counting as a
        /// change.
        /// </summary>
        private int _prevHeadState = -1;

        void Awake()
        {
            _thrower = GetComponent<EnemyBombThrower>();
            _health = GetComponentInParent<EnemyHealth>() ?? GetComponentInChildren<EnemyHealth>();
            if (SemiFunc.IsMasterClientOrSingleplayer() && _health != null)
                _health.health = Mathf.Max(1, Mathf.RoundToInt(_health.health * Plugin.CurrentHealthMultiplier(_health.health)));
            ApplyGlow();
            Plugin.GetMeltdownHeadPrefabRef();
        }

        void Update()
        {
            _glowTimer -= Time.deltaTime;
            if (_glowTimer <= 0f) { _glowTimer = 2f; ApplyGlow(); }
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            EnsureHpDoubled();
            if (_thrower == null || _thrower.head == null) return;
            int state = ReadHeadState(_thrower.head);
            // Extra heads spawn only on the frame the state changes into 1 from a known different
            // state. A failed read returns -1, which never triggers and resets the baseline.
            if (_prevHeadState != -1 && state == 1 && _prevHeadState != 1) SpawnExtraHeads();
            _prevHeadState = state;
        }

        private void SpawnExtraHeads()
        {
            Transform st = _thrower.headSpawnTransform;
            if (st == null) { Plugin.Log.LogWarning("[MeltdownCrew] headSpawnTransform is null; can't spawn extras."); return; }
            Plugin.Log.LogInfo("[MeltdownCrew] body launched its head — spawning 2 extra heads.");
            Plugin.SpawnMeltdownHead(st.position, st.rotation, st.forward, Plugin.MeltdownSlowSpeed.Value);
            Plugin.SpawnMeltdownHead(st.position, st.rotation, st.forward, Plugin.MeltdownFastSpeed.Value);
        }

        private void EnsureHpDoubled()
        {
            if (_hpDone || _health == null) return;
            _hpDone = true;
            FusionShared.SetHealthCurrent(_health, _health.health);
        }

        private void ApplyGlow()
        {
            FusionShared.ApplyMutationGlow(transform, AuraColor);
            // The head gets the same glow, so it keeps the colour when it is apart from the body.
            if (_thrower != null && _thrower.head != null)
                FusionShared.ApplyMutationGlow(_thrower.head.transform, AuraColor);
        }

        private static int ReadHeadState(EnemyBombThrowerHead head)
        {
            try
            {
                if (_headStateField == null)
                    _headStateField = typeof(EnemyBombThrowerHead).GetField("currentState", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                var v = _headStateField?.GetValue(head);
                // Convert.ToInt32 turns the enum into its underlying integer. A missing field or
                // any exception gives -1.
                return v != null ? Convert.ToInt32(v) : -1;
            }
            catch { return -1; }
        }
    }
}
