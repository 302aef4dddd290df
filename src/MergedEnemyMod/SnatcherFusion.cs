/*
 * Adds a snatch to a hidden enemy. It scales the enemy's health once on the host, keeps a purple
 * glow on every client, and on the host watches the enemy's state each frame. When the state
 * changes into Reset, the player the enemy was targeting is sent through
 * PlayerTeleportHelper.Trigger. That player is teleported to a safe random point near where they
 * stand and takes damage. The target is read by reflection from a non-public field.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace Lorrato.MergedEnemyMod
{
    public class SnatcherFusion : MonoBehaviour
    {
        internal static readonly Color AuraColor = new Color(0.6f, 0f, 0.85f);

        private static FieldInfo _playerTargetField;   // cached once via reflection

        private EnemyHidden _hidden;
        private EnemyParent _self;
        private EnemyHealth _health;
        private bool _hpDone;
        private float _glowTimer;
        private EnemyHidden.State _prevState;
        /// <summary>
        /// The first host frame only records the state, so an enemy already in Reset when it spawns
        /// does not snatch.
        /// </summary>
        private bool _stateInitialized;

        void Awake()
        {
            _hidden = GetComponent<EnemyHidden>();
            _self = GetComponentInParent<EnemyParent>();
            _health = GetComponentInParent<EnemyHealth>() ?? GetComponentInChildren<EnemyHealth>();
            if (SemiFunc.IsMasterClientOrSingleplayer() && _health != null)
                _health.health = Mathf.Max(1, Mathf.RoundToInt(_health.health * Plugin.CurrentHealthMultiplier(_health.health)));
            FusionShared.ApplyMutationGlow(transform, AuraColor);
        }

        void Update()
        {
            _glowTimer -= Time.deltaTime;
            if (_glowTimer <= 0f)
            {
                _glowTimer = 2f;
                FusionShared.ApplyMutationGlow(transform, AuraColor);
            }

            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            EnsureHpDoubled();
            if (_hidden == null) return;

            EnemyHidden.State state = _hidden.currentState;
            if (!_stateInitialized)
            {
                _prevState = state;
                _stateInitialized = true;
                return;
            }
            if (state != _prevState)
            {
                // Only a change into Reset snatches, once each time it happens. A disabled target,
                // or no safe point found, means no snatch that time.
                if (state == EnemyHidden.State.Reset)
                {
                    PlayerAvatar target = GetPlayerTarget(_hidden);
                    Vector3 randomPos;
                    if (target != null && !FusionShared.IsPlayerDisabled(target) &&
                        FusionShared.TryGetSafeRandomPoint(target.transform.position, out randomPos))
                    {
                        // This enemy's position in the spawned list is passed as the damage
                        // source. It is -1 when the parent or director is missing, or when IndexOf
                        // does not find it.
                        int eIdx = (_self != null && EnemyDirector.instance != null) ? EnemyDirector.instance.enemiesSpawned.IndexOf(_self) : -1;
                        PlayerTeleportHelper.Trigger(target, randomPos, Plugin.SnatcherDamage.Value, eIdx);
                        Plugin.Log.LogInfo("[Snatcher] Snatched a player to a random spot.");
                    }
                }
                _prevState = state;
            }
        }

        private void EnsureHpDoubled()
        {
            if (_hpDone || _health == null) return;
            _hpDone = true;
            FusionShared.SetHealthCurrent(_health, _health.health);
        }

        private static PlayerAvatar GetPlayerTarget(EnemyHidden hidden)
        {
            try
            {
                if (_playerTargetField == null)
                    _playerTargetField = typeof(EnemyHidden).GetField("playerTarget", BindingFlags.Instance | BindingFlags.NonPublic);
                return _playerTargetField?.GetValue(hidden) as PlayerAvatar;
            }
            catch { return null; }
        }
    }
}
