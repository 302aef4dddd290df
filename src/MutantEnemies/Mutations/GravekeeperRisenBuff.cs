/*
 * Gives an enemy a green aura and raises its navigation speed by a fifth for a limited time. Each
 * frame it checks the expiry and whether the parent is still spawned. When either ends the buff,
 * it restores the original speed and removes itself.
 */
using System;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using Lorrato.MutantEnemies.Core;

namespace Lorrato.MutantEnemies.Mutations
{
    /// <summary>Host-side buff applied to a nearby pooled Headman after the Gravekeeper consumes it.</summary>
    public sealed class GravekeeperRisenBuff : MonoBehaviour
    {
        private double _expiresAt;
        private EnemyNavMeshAgent _nav;
        private float _origSpeed;
        private bool _applied;

        internal void Activate(double now, float duration)
        {
            // Repeated activation can extend the expiry but never shortens it, so with expiry 10,
            // now 5 and duration 3 it stays 10.
            _expiresAt = Math.Max(_expiresAt, now + duration);
            // Later calls only refresh the timer, so the speed multiplier never stacks.
            if (_applied) return;
            _nav = GetComponentInChildren<EnemyNavMeshAgent>(true);
            var enemy = GetComponentInChildren<Enemy>(true);
            if (enemy != null) Aura.Attach(enemy, new Color(0.18f, 0.95f, 0.62f)).Suppressed = false;
            if (_nav != null)
            {
                var v = Native.NavigationSpeed?.GetValue(_nav) as float? ?? 0f;
                // Speeds at or below 0.1 are neither changed nor recorded, so Restore leaves them
                // alone. A speed of 3.5 becomes 4.2.
                if (v > .1f) { _origSpeed = v; Native.NavigationSpeed.SetValue(_nav, v * 1.20f); }
            }
            _applied = true;
        }

        private void Update()
        {
            if (!_applied) return;
            if (World.Now >= _expiresAt || !Native.Get(Native.ParentSpawned, GetComponent<EnemyParent>(), true))
            {
                Restore();
                Destroy(this);
            }
        }

        private void Restore()
        {
            if (!_applied) return;
            // Cleared first so the OnDestroy call that follows Destroy(this) does nothing a second
            // time.
            _applied = false;
            if (_nav != null && _origSpeed > .1f) Native.NavigationSpeed?.SetValue(_nav, _origSpeed);
        }

        /// <summary>
        /// Also restores speed if the object is destroyed before expiry.
        /// </summary>
        private void OnDestroy() => Restore();
    }
}
