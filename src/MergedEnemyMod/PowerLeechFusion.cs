/*
 * Drains nearby batteries into a shared charge bank and spends that charge on a telegraphed
 * lightning shot. Every logic decision runs on the master client or in singleplayer. There, Update
 * drains batteries, collects one link end per player or loose battery, and sends the bank state
 * plus those ends about every 0.15 s. ShockTick advances the shot through the telegraph, fire and
 * abort stages. Every client then draws the links, the hum and the beam from the two RPCs, and
 * applies beam damage only to its own local player. When the enemy dies, the stored charge is
 * spilled as a crystal drop, and the Harmony postfix resets the bank when the enemy respawns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Lorrato.MutantEnemies.Core;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Lorrato.MergedEnemyMod
{
    public sealed class PowerLeechFusion : MonoBehaviour
    {
        internal static readonly Color AuraColor = new(.2f, .9f, 1f);
        /// <summary>
        /// Shared by every instance, so a battery inside two leeches' radii is drained by only one
        /// of them in a given frame.
        /// </summary>
        private static readonly HashSet<int> DrainedThisFrame = new();
        private static int _drainFrame = -1;
        /// <summary>
        /// Bound once through Harmony to ItemBattery's non-public DrainContinuous method, so each
        /// call skips reflection.
        /// </summary>
        private static readonly System.Action<ItemBattery, float, float> DrainNow =
            AccessTools.MethodDelegate<System.Action<ItemBattery, float, float>>(
                AccessTools.Method(typeof(ItemBattery), "DrainContinuous"));
        private readonly List<ItemBattery> _batteries = new();
        private readonly List<Vector3> _ends = new();
        private readonly List<int> _players = new();
        private readonly List<int> _views = new();
        private readonly List<NativeElectricVisual> _links = new();
        private readonly LeechEnergyBank _bank = new();
        /// <summary>
        /// Serial of the last shot that fired or aborted; later messages with that serial or an
        /// older one are dropped.
        /// </summary>
        private int _resolvedShot = -1;

        /// <summary>
        /// These three arrays are parallel: each index i describes link i, using the last points,
        /// player ids and view ids received by PowerLeechStateRPC.
        /// </summary>
        private Vector3[] _linkPoints = Array.Empty<Vector3>();
        private int[] _linkPlayers = Array.Empty<int>();
        private int[] _linkViews = Array.Empty<int>();
        private readonly NativeSoundLoop _hum = new("leech.hum", PowerLeechAudio.Hum);
        private readonly HashSet<int> _latched = new();
        private readonly HashSet<int> _latchedNow = new();
        private EnemyTick _tick;
        private Enemy _enemy;
        private EnemyHealth _health;
        private PhotonView _view;
        private Transform _root;
        private bool _healthInitialized;
        private float _refreshTimer;
        private float _syncTimer;
        private float _glowTimer;
        private float _nextShot;
        private int _shotSerial;
        private PlayerAvatar _shotTarget;
        private Vector3 _shotAim;
        private double _shotAt;
        private NativeElectricVisual _shotVisual;
        private bool _warningActive;
        private Vector3 _warningAim;
        private float _warningUntil;
        private float _linksUntil;
        private bool _dischargeHeard;

        internal float StoredCharge => _bank.Charge;
        internal Vector3 Origin
        {
            get
            {
                var rigidbody = ReworkAccess.Read<EnemyRigidbody>(_enemy, "Rigidbody", null);
                var body = rigidbody != null ? rigidbody.GetComponent<PhysGrabObject>() : null;
                // Falls back to 0.35 above the transform when the enemy has no PhysGrabObject on
                // its rigidbody.
                return body != null ? body.centerPoint : transform.position + Vector3.up * .35f;
            }
        }
        /// <summary>
        /// Counts as dead on despawn or on either health death flag; with no EnemyHealth, only the
        /// despawn state applies.
        /// </summary>
        internal bool Living => isActiveAndEnabled && _enemy != null &&
            _enemy.CurrentState != EnemyState.Despawn &&
            (_health == null || (!ReworkAccess.Read<bool>(_health, "dead", false) &&
                                 !ReworkAccess.Read<bool>(_health, "deadImpulse", false)));

        private void Awake()
        {
            _tick = GetComponent<EnemyTick>();
            _enemy = _tick.enemy;
            _health = ReworkAccess.Find<EnemyHealth>(this);
            _view = GetComponent<PhotonView>();
            _view?.RefreshRpcMonoBehaviourCache();
            _root = GetComponentInParent<EnemyParent>()?.transform ?? transform;
            // Only the authority scales health, with a floor of 1; for example, 100 health with a
            // multiplier of 1.5 becomes 150.
            if (SemiFunc.IsMasterClientOrSingleplayer() && _health != null)
                _health.health = Mathf.Max(1, Mathf.RoundToInt(
                    _health.health * Plugin.CurrentHealthMultiplier(_health.health)));
            _health?.onDeathStart.AddListener(DropStoredCharge);
            FusionShared.ApplyMutationGlow(transform, AuraColor);
            BatteryCrystalAssets.EnsureRegistered();
        }

        private void Update()
        {
            // The glow is reapplied every 2 s on every client, before the master-only return
            // below.
            if ((_glowTimer -= Time.deltaTime) <= 0f)
            {
                _glowTimer = 2f;
                FusionShared.ApplyMutationGlow(transform, AuraColor);
            }
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            // The scaled health is pushed into the current value once, on the first master Update.
            if (!_healthInitialized && _health != null)
            {
                _healthInitialized = true;
                FusionShared.SetHealthCurrent(_health, _health.health);
            }
            if (!Living || _enemy.IsStunned() || !SemiFunc.RunIsLevel() ||
                _bank.Dropped)
            {
                CancelShot();
                ClearLinks();
                return;
            }
            // Scanning the scene for batteries is costly, so the list is rebuilt only every 0.4 s
            // and can briefly hold destroyed entries, which the null check skips.
            if ((_refreshTimer -= Time.deltaTime) <= 0f)
            {
                _refreshTimer = .4f;
                _batteries.Clear();
                _batteries.AddRange(FindObjectsByType<ItemBattery>(FindObjectsSortMode.None));
                BatteryCrystalAssets.EnsureRegistered();
            }
            _ends.Clear(); _players.Clear(); _views.Clear();
            // The first leech to update in a new frame resets the shared drained set.
            if (_drainFrame != Time.frameCount)
            {
                _drainFrame = Time.frameCount;
                DrainedThisFrame.Clear();
            }
            // A non-finite setting falls back to the default, and any value is clamped to 0..max;
            // for example, NaN gives 14, and 80 gives 50.
            var radius = SafeSetting(Plugin.PowerLeechRadius.Value, 14f, 50f);
            var drain = SafeSetting(Plugin.PowerLeechDrainPerSecond.Value, 25f, 100f);
            foreach (var battery in _batteries)
            {
                // Skips a battery when the bank has no room under the 300 cap, the battery is
                // empty or has a BatteryCrystal, the target is out of radius or behind cover, or
                // another leech took the battery this frame.
                if (_bank.Room(300f) <= 0f || battery == null ||
                    !battery.isActiveAndEnabled || battery.batteryLife <= 0f ||
                    battery.GetComponent<BatteryCrystal>() != null ||
                    !Target(battery, out var target, out var owner) ||
                    (target - Origin).sqrMagnitude > radius * radius || !Clear(target) ||
                    !DrainedThisFrame.Add(battery.GetInstanceID())) continue;
                var playerId = owner != null ? ReworkAccess.PlayerId(owner) : 0;
                // At 128 ends, which is the RPC limit, new owners and loose batteries are not
                // drained; batteries of players who already have a link still are.
                if (_ends.Count >= 128 && (playerId == 0 || !_players.Contains(playerId)))
                    continue;
                var before = battery.batteryLife;
                if (!Finite(before)) continue;
                // The rate is capped so one frame can't overfill the bank; for example, with 0.3
                // room and a 0.02 s frame, the rate is 15 instead of 25.
                var step = Mathf.Min(drain, _bank.Room(300f) /
                    Mathf.Max(.0001f, Time.deltaTime));
                DrainNow(battery, step * .5f, Time.deltaTime);
                _bank.Absorb(before, battery.batteryLife);
                // A link is shown only when the battery actually lost charge, and each player gets
                // only one link however many batteries they carry.
                if (battery.batteryLife >= before) continue;
                if (playerId == 0 || !_players.Contains(playerId))
                {
                    _ends.Add(target);
                    _players.Add(playerId);
                    _views.Add(battery.GetComponent<PhotonView>()?.ViewID ?? 0);
                }
            }
            if ((_syncTimer -= Time.deltaTime) <= 0f)
            {
                _syncTimer = .15f;
                // The state goes to all clients, including the master itself, so links are drawn
                // by the same path everywhere.
                if (SemiFunc.IsMultiplayer() && _view != null)
                    _view.RPC(nameof(PowerLeechStateRPC), RpcTarget.All,
                        _bank.Charge, _bank.Dropped, _ends.ToArray(), _players.ToArray(),
                        _views.ToArray());
                else PowerLeechStateRPC(_bank.Charge, _bank.Dropped,
                    _ends.ToArray(), _players.ToArray(), _views.ToArray());
            }
            ShockTick();
        }

        private static bool Finite(float value) =>
            !float.IsNaN(value) && !float.IsInfinity(value);
        private static bool Finite(Vector3 value) =>
            Finite(value.x) && Finite(value.y) && Finite(value.z);
        private static float SafeSetting(float value, float fallback, float maximum) =>
            Mathf.Clamp(Finite(value) ? value : fallback, 0, maximum);

        private void LateUpdate()
        {
            // Redraws the telegraph each frame from the moving origin, clipped at cover and
            // limited to 18 units.
            if (_warningActive && _shotVisual != null && Living && Time.time < _warningUntil)
            {
                var origin = Origin;
                var direction = _warningAim - origin;
                var close = FusionShared.ClipToDefaultCover(origin, direction.normalized,
                    Mathf.Min(18f, direction.magnitude), _root, .08f, .18f);
                _shotVisual.Draw(origin, close, .15f, .028f, .08f);
            }
            _latchedNow.Clear();
            for (var i = 0; i < _links.Count; i++)
            {
                var link = _links[i];
                if (link == null) continue;
                // Links beyond the received count, or older than 0.25 s without a fresh sync, are
                // hidden, so they vanish if syncs stop.
                if (i >= _linkPoints.Length || !Living || _bank.Dropped ||
                    Time.time >= _linksUntil)
                {
                    link.gameObject.SetActive(false);
                    continue;
                }
                var id = _linkPlayers[i];
                // The end follows the player's chest, then the battery's PhotonView, and falls
                // back to the synced point when neither is found.
                var visible = _linkPlayers[i] != 0 &&
                              ReworkAccess.Player(_linkPlayers[i]) is { } follower
                    ? ReworkAccess.Chest(follower)
                    : _linkViews[i] != 0 && PhotonView.Find(_linkViews[i]) != null
                        ? PhotonView.Find(_linkViews[i]).transform.position
                        : _linkPoints[i];
                link.gameObject.SetActive(Clear(visible));
                if (!link.gameObject.activeSelf) continue;
                link.Draw(Origin, visible, .35f, .035f, .08f);
                // Key order is player id, then the negated view id, then the position hash, so the
                // latch sound plays only for ends that were not latched in the previous frame.
                var key = id != 0 ? id : _linkViews[i] != 0 ?
                    -_linkViews[i] : visible.GetHashCode();
                if (_latchedNow.Add(key) && !_latched.Contains(key))
                    PowerLeechAudio.Latched(visible);
            }
            _latched.Clear();
            _latched.UnionWith(_latchedNow);
            var alive = Living && !_bank.Dropped;
            var loud = alive && _latchedNow.Count > 0;
            // The hum is loud while any link is drawn, and quiet at 0.35 when it holds at least 20
            // charge with no links.
            _hum.Update(loud || alive && _bank.Charge >= 20f, Origin,
                PowerLeechAudio.HumPitch(_bank.Charge), loud ? 1f : .35f);
        }

        private static bool Target(ItemBattery battery, out Vector3 point, out PlayerAvatar owner)
        {
            owner = null;
            var equippable = battery.GetComponent<ItemEquippable>();
            // An equipped battery is aimed at its owner's chest, and it is rejected if the owner
            // is missing or disabled.
            if (equippable != null && equippable.IsEquipped())
            {
                owner = equippable.GetOwnerPlayerAvatar();
                if (owner == null || FusionShared.IsPlayerDisabled(owner))
                { point = default; return false; }
                point = ReworkAccess.Chest(owner);
            }
            else point = battery.transform.position;
            return true;
        }

        internal static bool InRange(ItemBattery battery, Vector3 center, float radiusSquared) =>
            Target(battery, out var point, out _) && (point - center).sqrMagnitude <= radiusSquared;

        private bool Clear(Vector3 point) =>
            !FusionShared.HasDefaultCover(Origin, point, _root, .08f, .18f);

        private bool Recognized(PlayerAvatar player)
        {
            // A player counts as recognized only when this enemy's vision has triggered on their
            // view id and their chest is not behind cover.
            var sight = _enemy != null ? _enemy.GetComponent<EnemyVision>() : null;
            return ReworkAccess.Alive(player) && sight != null &&
                player.photonView != null &&
                sight.VisionTriggered.TryGetValue(player.photonView.ViewID, out var saw) &&
                saw && Clear(ReworkAccess.Chest(player));
        }

        private void ShockTick()
        {
            // The pending shot aborts if the target is lost or the charge drops below 20.
            // Otherwise it fires one second after the telegraph, at the aim point frozen at
            // telegraph time, so the target can step out of the line.
            if (_shotTarget != null)
            {
                if (!Recognized(_shotTarget) || _bank.Charge < 20f) { CancelShot(); return; }
                if (ReworkAccess.Now < _shotAt) return;
                var direction = (_shotAim - Origin).normalized;
                var end = FusionShared.ClipToDefaultCover(Origin, direction,
                    Mathf.Min(18f, (_shotAim - Origin).magnitude), _root, .08f, .18f);
                // The shot spends 20 charge, and firing puts the next shot on a 5 s cooldown.
                if (_bank.Spend(20f)) BroadcastShock(2, Origin, end);
                _shotTarget = null;
                _nextShot = Time.time + 5f;
                return;
            }
            if (_bank.Charge < 20f || Time.time < _nextShot) return;
            // Picks the first recognized live player within 18 units, raises the serial and
            // broadcasts the telegraph.
            foreach (var player in FusionShared.AllPlayers())
                if (ReworkAccess.Alive(player) &&
                    (ReworkAccess.Chest(player) - Origin).sqrMagnitude <= 18f * 18f &&
                    Recognized(player))
                {
                    _shotTarget = player;
                    _shotAim = ReworkAccess.Chest(player);
                    _shotAt = ReworkAccess.Now + 1;
                    _shotSerial++;
                    BroadcastShock(1, Origin, _shotAim);
                    return;
                }
        }

        private void CancelShot()
        {
            if (_shotTarget != null)
            {
                BroadcastShock(3, Origin, Origin);
                // An aborted shot sets a shorter 1 s cooldown than a fired one.
                _shotTarget = null; _nextShot = Time.time + 1;
            }
        }

        private void BroadcastShock(int kind, Vector3 from, Vector3 to)
        {
            if (SemiFunc.IsMultiplayer() && _view != null)
                _view.RPC(nameof(PowerLeechShockRPC), RpcTarget.All,
                    _shotSerial, kind, from, to);
            else PowerLeechShockRPC(_shotSerial, kind, from, to);
        }

        [PunRPC] // Kind 1 telegraph, 2 fire, 3 abort; stale serials are ignored.
        private void PowerLeechShockRPC(
            int serial, int kind, Vector3 from, Vector3 to,
            PhotonMessageInfo info = default)
        {
            // In multiplayer, only messages from the master are accepted; then older or resolved
            // serials, bad kinds, non-finite points and beams over 22 units are rejected.
            if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(info)) return;
            if (serial < _shotSerial || serial <= _resolvedShot || kind is < 1 or > 3 ||
                !Finite(from) || !Finite(to) || (to - from).sqrMagnitude > 22f * 22f)
                return;
            _shotSerial = serial;
            if (_shotVisual == null) _shotVisual = NativeElectricVisual.Create(transform);
            if (kind == 1)
            {
                PowerLeechAudio.Warning(from);
                _warningActive = true; _warningAim = to; _warningUntil = Time.time + 1.2f;
                _shotVisual.Draw(from, to, .15f, .028f, 1.2f);
                return;
            }
            // Captured before the reset below, so the cancel sound plays only if a telegraph was
            // actually showing.
            var waspresenting = _warningActive;   // a warning was being shown
            _resolvedShot = serial;
            _warningActive = false;
            if (kind == 3)
            {
                if (waspresenting) PowerLeechAudio.Cancelled(from);
                _shotVisual.gameObject.SetActive(false);
                Destroy(_shotVisual.gameObject); _shotVisual = null;
                return;
            }
            _shotVisual.Draw(from, to, 1f, .13f, .22f);
            NativeElectricVisual.Impact(to);
            PowerLeechAudio.Shot(from);
            // Each client damages only its own local player, for 35, when that player's chest is
            // within 0.55 of the beam segment and has no cover from its start.
            foreach (var player in FusionShared.AllPlayers())
                if (ReworkAccess.Alive(player) && FusionShared.IsLocalPlayer(player) &&
                    FusionShared.DistanceToSegment(
                        ReworkAccess.Chest(player), from, to) <= .55f &&
                    !FusionShared.HasDefaultCover(from, ReworkAccess.Chest(player), _root, .08f, .18f))
                    FusionShared.HurtOwnedPlayer(player, 35, from, _enemy);
        }

        [PunRPC]
        private void PowerLeechStateRPC(
            float charge, bool dropped, Vector3[] points, int[] players,
            int[] views, PhotonMessageInfo info = default)
        {
            if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(info)) return;
            // Arrays must match in length, with at most 128 entries and a finite charge from 0 to
            // 300; any violation discards the whole update.
            if (points == null || players == null || views == null || points.Length > 128 ||
                points.Length != players.Length || points.Length != views.Length ||
                !Finite(charge) || charge is < 0 or > 300 ||
                points.Any(point => !Finite(point))) return;
            // The master keeps its own bank, and only the other clients copy the charge.
            if (!SemiFunc.IsMasterClientOrSingleplayer())
                _bank.Snapshot(charge, dropped);
            while (_links.Count < points.Length) _links.Add(NativeElectricVisual.Create(transform));
            _linkPoints = points; _linkPlayers = players; _linkViews = views; _linksUntil = Time.time + .25f;
        }

        private void ClearLinks()
        {
            _linksUntil = 0;
            foreach (var link in _links)
                if (link != null) link.gameObject.SetActive(false);
        }

        internal void DropStoredCharge()
        {
            // The death sound plays once per life on any client whose bank, or copy of it, holds
            // more than 0.5 charge.
            if (!_dischargeHeard && _bank.Charge > .5f)
            {
                _dischargeHeard = true;
                PowerLeechAudio.Died(Origin);
            }
            // Only the authority spills the charge, and it does so once. The others are told the
            // bank is dropped and empty, which makes their links hide.
            if (!SemiFunc.IsMasterClientOrSingleplayer() || _bank.Dropped) return;
            var point = Origin;
            var spilled = _bank.TakeDrop();
            CancelShot();
            ClearLinks();
            if (spilled > .0001f) BatteryCrystalAssets.Drop(point, spilled);
            if (SemiFunc.IsMultiplayer() && _view != null)
                _view.RPC(nameof(PowerLeechStateRPC), RpcTarget.Others,
                    0f, true, Array.Empty<Vector3>(), Array.Empty<int>(), Array.Empty<int>());
        }

        internal void NewLife()
        {
            // Runs on each spawn through the Harmony postfix below; the first shot is delayed 2 s,
            // and the death sound is re-armed.
            _bank.NewLife();
            _nextShot = Time.time + 2;
            _dischargeHeard = false;
        }

        private void OnDisable()
        {
            _batteries.Clear(); ClearLinks(); _hum.Stop(); _latched.Clear();
            if (_shotVisual != null) Destroy(_shotVisual.gameObject);
            _shotVisual = null;
        }

        private void OnDestroy() =>
            _health?.onDeathStart.RemoveListener(DropStoredCharge);
    }

    [HarmonyPatch(typeof(EnemyHealth), nameof(EnemyHealth.OnSpawn))]
    internal static class PowerLeechLifePatch
    {
        private static void Postfix(EnemyHealth __instance) =>
            ReworkAccess.Find<PowerLeechFusion>(__instance)?.NewLife();
    }
}
