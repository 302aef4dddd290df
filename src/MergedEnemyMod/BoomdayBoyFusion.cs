/*
 * Adds explosive behaviour to a birthday-boy enemy. It scales the enemy's health once on the host,
 * keeps an orange glow on its body and tints its balloons, and on the host explodes or pops
 * balloons on contact and lights a fuse when a player comes near. Glow and tinting run on every
 * client, while damage, the fuse and balloon contacts run only on the master or in singleplayer.
 * Every blast goes through BoomdayExplodeRPC, which is sent to all clients but acts only where
 * SemiFunc.MasterOnlyRPC accepts the message. Balloons stay tracked by dictionary key until they
 * are exploded, popped or vanish, or until the chain reaction takes them.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace Lorrato.MergedEnemyMod
{
    public class BoomdayBoyFusion : MonoBehaviour
    {
        internal static readonly Color AuraColor = new Color(1.0f, 0.40f, 0f);

        private EnemyBirthdayBoy _birthday;
        private EnemyHealth _health;
        private EnemyParent _self;
        private Enemy _enemy;
        private PhysGrabObject _selfPhys;
        private PhotonView _pv;
        /// <summary>
        /// Keys are kept in the order they were first found, so contact checks and the chain
        /// reaction handle balloons in that order. _seen mirrors the list so that duplicate checks
        /// are constant time.
        /// </summary>
        private readonly List<Vector3> _orderedKeys = new List<Vector3>();
        private readonly HashSet<Vector3> _seen = new HashSet<Vector3>();
        /// <summary>
        /// _fuseLit is set when a player comes near and cleared after the proximity blast.
        /// _deathDetonated latches once Detonate runs and stops the fuse and balloon handling in
        /// Update.
        /// </summary>
        private bool _fuseLit;
        private bool _deathDetonated;
        private bool _hpDone;
        /// <summary>
        /// _balloonTimer and _proximityTimer limit balloon scans to every 0.2 s and player checks
        /// to every 0.25 s. All timers start at 0, so each check runs on the first frame.
        /// </summary>
        private float _fuseTimer;
        private float _explodeCooldown;
        private float _balloonTimer;
        private float _proximityTimer;
        private float _glowTimer;

        void Awake()
        {
            _birthday = GetComponent<EnemyBirthdayBoy>();
            _self = GetComponentInParent<EnemyParent>();
            _health = GetComponentInParent<EnemyHealth>() ?? GetComponentInChildren<EnemyHealth>();
            _enemy = GetComponent<Enemy>() ?? GetComponentInParent<Enemy>();
            _selfPhys = GetComponentInParent<PhysGrabObject>() ?? GetComponentInChildren<PhysGrabObject>(true);
            _pv = GetComponentInParent<PhotonView>() ?? GetComponentInChildren<PhotonView>();
            // Health is scaled only on the host, and EnsureHpDoubled later copies the result into
            // current health. For example, 100 health with a multiplier of 2 becomes 200. Max(1,
            // ...) stops a small multiplier from rounding the value down to 0.
            if (SemiFunc.IsMasterClientOrSingleplayer() && _health != null)
                _health.health = Mathf.Max(1, Mathf.RoundToInt(_health.health * Plugin.CurrentHealthMultiplier(_health.health)));
            FusionShared.ApplyMutationGlow(transform, AuraColor);
        }

        void Update()
        {
            // The glow is reapplied every 2 seconds on every client.
            _glowTimer -= Time.deltaTime;
            if (_glowTimer <= 0f)
            {
                _glowTimer = 2f;
                FusionShared.ApplyMutationGlow(transform, AuraColor);
            }

            // Tinting runs on every client, so each client records and tints the balloons held in
            // its own copy of the dictionary.
            _balloonTimer -= Time.deltaTime;
            if (_balloonTimer <= 0f)
            {
                _balloonTimer = 0.2f;
                SyncAndTintBalloons();
            }

            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            EnsureHpDoubled();
            // After the death blast, the contact and fuse handling below stops for good, but
            // health upkeep above still runs.
            if (_deathDetonated || _birthday == null) return;

            HostBalloonContacts();

            if (_explodeCooldown > 0f) _explodeCooldown -= Time.deltaTime;

            _proximityTimer -= Time.deltaTime;
            // The fuse lights only when it is unlit, the post-blast cooldown has run out and the
            // 0.25 s throttle has elapsed. Once lit, it keeps burning even if the player leaves.
            // For example, a fuse time of 1.5 means the blast comes 1.5 s after detection.
            if (!_fuseLit && _explodeCooldown <= 0f && _proximityTimer <= 0f)
            {
                _proximityTimer = 0.25f;
                if (FusionShared.NearestPlayerWithin(transform.position, Plugin.BoomdayFuseRange.Value)) { _fuseLit = true; _fuseTimer = Plugin.BoomdayFuseTime.Value; }
            }
            if (_fuseLit)
            {
                _fuseTimer -= Time.deltaTime;
                if (_fuseTimer <= 0f) ProximityExplode();
            }
        }

        private void EnsureHpDoubled()
        {
            // Runs once on the first host frame and sets current health to the maximum scaled in
            // Awake, so the enemy starts at full scaled health.
            if (_hpDone || _health == null) return;
            _hpDone = true;
            FusionShared.SetHealthCurrent(_health, _health.health);
        }

        private void SyncAndTintBalloons()
        {
            if (_birthday == null || _birthday.balloons == null) return;
            foreach (var kvp in _birthday.balloons)
            {
                if (kvp.Value == null) continue;
                // HashSet.Add returns false for a key already tracked, so each balloon is listed
                // and tinted only once. Null entries are skipped and retried on a later scan.
                if (_seen.Add(kvp.Key)) { _orderedKeys.Add(kvp.Key); TintBalloon(kvp.Value); }
            }
        }

        private void HostBalloonContacts()
        {
            if (_birthday == null || _birthday.balloons == null || _orderedKeys.Count == 0) return;
            float touch = Plugin.BoomdayBalloonTouchRadius.Value;
            // Keys to drop are collected and removed after the loop, because ForgetBalloon changes
            // _orderedKeys, which cannot change while it is being enumerated.
            List<Vector3> remove = null;
            foreach (var key in _orderedKeys)
            {
                // If a key's balloon is missing from the dictionary or already destroyed, the key
                // is dropped with no effect.
                if (!_birthday.balloons.TryGetValue(key, out var bobj) || bobj == null) { (remove ??= new List<Vector3>()).Add(key); continue; }
                Vector3 bp = bobj.transform.position;
                // Player contact is checked first, so a balloon touching both a player and another
                // enemy explodes with damage rather than just popping.
                if (AnyPlayerWithin(bp, touch))
                {
                    ExplodeBalloon(bobj, bp);
                    (remove ??= new List<Vector3>()).Add(key);
                }
                else if (AnyOtherEnemyWithin(bp, touch))
                {
                    // Another enemy touching a balloon only pops it with the visual effect,
                    // dealing no damage.
                    PopBalloon(bobj, bp);
                    (remove ??= new List<Vector3>()).Add(key);
                }
            }
            if (remove != null) foreach (var key in remove) ForgetBalloon(key);
        }

        private static bool AnyPlayerWithin(Vector3 pos, float radius)
        {
            foreach (var p in FusionShared.AllPlayers())
            {
                if (p == null) continue;
                // The comparison uses <=, so a player exactly at the radius counts as touching.
                if (Vector3.Distance(pos, p.transform.position) <= radius) return true;
            }
            return false;
        }

        private bool AnyOtherEnemyWithin(Vector3 pos, float radius)
        {
            EnemyDirector ed = EnemyDirector.instance;
            if (ed == null || ed.enemiesSpawned == null) return false;
            foreach (var e in ed.enemiesSpawned)
            {
                // This enemy's own parent is skipped so its body never pops its own balloons.
                if (e == null || e == _self) continue;
                if (Vector3.Distance(pos, e.transform.position) <= radius) return true;
            }
            return false;
        }

        private void ProximityExplode()
        {
            // The fuse blast uses size 1.3, smaller than the 1.6 death blast. Without multiplayer
            // or a PhotonView, the RPC method is called directly.
            if (SemiFunc.IsMultiplayer() && _pv != null) _pv.RPC("BoomdayExplodeRPC", RpcTarget.All, transform.position, 1.3f, Plugin.BoomdayCoreDamage.Value);
            else BoomdayExplodeRPC(transform.position, 1.3f, Plugin.BoomdayCoreDamage.Value);
            // After the blast the enemy targets a player and all tracked balloons go into the
            // chain. Then the fuse resets and the cooldown starts, so the fuse can relight only
            // after BoomdayExplodeCooldown seconds.
            AggroNearestPlayer();
            StartBalloonChain();
            _fuseLit = false;
            _explodeCooldown = Plugin.BoomdayExplodeCooldown.Value;
        }

        public void Detonate()
        {
            // The flag is set before the blast, so repeated calls do nothing. No aggro or cooldown
            // follows, because the flag halts the host logic in Update.
            if (_deathDetonated) return;
            _deathDetonated = true;
            if (SemiFunc.IsMultiplayer() && _pv != null) _pv.RPC("BoomdayExplodeRPC", RpcTarget.All, transform.position, 1.6f, Plugin.BoomdayCoreDamage.Value);
            else BoomdayExplodeRPC(transform.position, 1.6f, Plugin.BoomdayCoreDamage.Value);
            StartBalloonChain();
        }

        [PunRPC]
        void BoomdayExplodeRPC(Vector3 pos, float size, int damage, PhotonMessageInfo info = default)
        {
            if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(info)) return;
            // Exceptions from the explosion helper are swallowed so a failed blast cannot break
            // the caller's frame.
            try { FusionShared.ExplodeAuthoritative(pos, size, damage, 0, _selfPhys, _enemy, 1.0f); }
            catch { }
        }

        public void ExplodeBalloonAt(Vector3 pos)
        {
            // Causes the same 0.7-size balloon-damage blast as ExplodeBalloon at any point, but
            // without the pop effect or destroying an object.
            if (SemiFunc.IsMultiplayer() && _pv != null) _pv.RPC("BoomdayExplodeRPC", RpcTarget.All, pos, 0.7f, Plugin.BoomdayBalloonDamage.Value);
            else BoomdayExplodeRPC(pos, 0.7f, Plugin.BoomdayBalloonDamage.Value);
        }

        private void AggroNearestPlayer()
        {
            try
            {
                if (_birthday == null) return;
                // Searches three times the fuse range; for example, a 4 m fuse range looks out 12
                // m.
                var target = FusionShared.NearestPlayer(transform.position, Plugin.BoomdayFuseRange.Value * 3f);
                if (target == null) return;
                _birthday.playerTarget = target;
                _birthday.UpdateState(EnemyBirthdayBoy.State.Hold);
            }
            catch { }
        }

        private void StartBalloonChain()
        {
            if (_birthday == null || _orderedKeys.Count == 0) return;
            var chain = new List<GameObject>();
            foreach (var key in _orderedKeys)
            {
                // Balloons are removed from the birthday boy's own dictionary as they join the
                // chain, so its own code no longer sees them. Afterwards both tracking sets are
                // cleared.
                if (_birthday.balloons != null && _birthday.balloons.TryGetValue(key, out var go) && go != null)
                { chain.Add(go); _birthday.balloons.Remove(key); }
            }
            _orderedKeys.Clear(); _seen.Clear();
            Plugin.StartBalloonChain(chain, Plugin.BoomdayBalloonDamage.Value, _birthday != null ? _birthday.balloonPopEffect : null, _pv);
        }

        private void ForgetBalloon(Vector3 key)
        {
            _birthday?.balloons?.Remove(key);
            _orderedKeys.Remove(key);
            _seen.Remove(key);
        }

        private void ExplodeBalloon(GameObject balloon, Vector3 bp)
        {
            // Contact with a player causes a damaging 0.7-size blast plus the pop effect, and the
            // balloon is destroyed here on the host.
            if (SemiFunc.IsMultiplayer() && _pv != null) _pv.RPC("BoomdayExplodeRPC", RpcTarget.All, bp, 0.7f, Plugin.BoomdayBalloonDamage.Value);
            else BoomdayExplodeRPC(bp, 0.7f, Plugin.BoomdayBalloonDamage.Value);
            BroadcastBoomdayVfx(bp, true);
            Destroy(balloon);
        }

        private void PopBalloon(GameObject balloon, Vector3 bp)
        {
            BroadcastBoomdayVfx(bp, true);
            Destroy(balloon);
        }

        private void BroadcastBoomdayVfx(Vector3 pos, bool hasBalloonPop)
        {
            // With false the call does nothing; every caller shown passes true.
            if (!hasBalloonPop) return;
            if (SemiFunc.IsMultiplayer() && _pv != null) _pv.RPC("BoomdayVfxRPC", RpcTarget.All, pos);
            else BoomdayVfxRPC(pos);
        }

        [PunRPC]
        void BoomdayVfxRPC(Vector3 pos, PhotonMessageInfo info = default)
        {
            if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(info)) return;
            try { if (_birthday != null && _birthday.balloonPopEffect != null) Instantiate(_birthday.balloonPopEffect, pos, Quaternion.identity); }
            catch { }
        }

        private void TintBalloon(GameObject balloon)
        {
            // Per-renderer property blocks change the colour without creating material instances.
            // Reading the block first keeps any values already set on the renderer. Emission is
            // multiplied by 1.5.
            var renderers = balloon.GetComponentsInChildren<Renderer>(true);
            foreach (var r in renderers)
            {
                if (r == null) continue;
                var mpb = new MaterialPropertyBlock();
                r.GetPropertyBlock(mpb);
                mpb.SetColor("_Color", new Color(1f, 0.45f, 0f));
                mpb.SetColor("_EmissionColor", new Color(1f, 0.35f, 0f) * 1.5f);
                r.SetPropertyBlock(mpb);
            }
        }
    }
}
