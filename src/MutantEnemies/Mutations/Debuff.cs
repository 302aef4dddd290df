/*
 * Implements a mutation that drains nearby batteries into a charge bank, spends that charge on
 * telegraphed shocks at its target, and drops a battery crystal holding the remaining charge on
 * death. On the host, Tick runs Shock and then Absorb, and sends state, warning, shot, cancel and
 * death events through Broadcast. OnEvent validates each event's shape and age, snapshots charge
 * on clients, and sets the fields that UpdateVisuals reads each LateUpdate to draw cords and the
 * warning beam. Damage is applied only on the targeted player's own client, after a visible
 * warning. A Harmony postfix resets everything when the enemy spawns.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Lorrato.MutantEnemies.Core;
using Object = UnityEngine.Object;

namespace Lorrato.MutantEnemies.Mutations;

/// <summary>Drains nearby batteries, spends the charge on targeted shocks, then drops a battery crystal on death.</summary>
public sealed class PowerLeech : Mutation
{
    internal static readonly Color Tint = new(0.2f, 0.9f, 1f);
    internal static readonly Color WarningTint = new(1f, .58f, .12f);
    internal const float DefaultRadius = 5f, MaximumRadius = 8f, DefaultDrainRate = 10f, MaximumDrainRate = 25f;
    internal const float ShotCost = 20f, ShotRange = 9f, Windup = 1.7f, MinimumNotice = .9f;
    internal const int ShockDamage = 25;
    private const float HitRadius = .48f, ShotCooldown = 6f;
    private const int MaxLinks = 32;
    private const int StateEvent = 0, DeathEvent = 4, WarningEvent = 5, ShotEvent = 6, CancelEvent = 7;
    /// <summary>
    /// Stays null when the native drain method is unavailable; Setup then throws, so Absorb never
    /// calls a null delegate.
    /// </summary>
    private static readonly Action<ItemBattery, float, float> Drain = Native.BatteryDrain is null ? null : AccessTools.MethodDelegate<Action<ItemBattery, float, float>>(Native.BatteryDrain);
    /// <summary>
    /// Shared by every leech and cleared once per frame in Absorb, so when several leeches reach
    /// the same battery in one frame only the first drains it.
    /// </summary>
    private static readonly HashSet<int> DrainedThisFrame = new();
    private readonly LeechEnergyBank _bank = new();
    private readonly List<(ItemBattery Battery, Vector3 Point, int Owner)> _candidates = new();
    private readonly Dictionary<int, int> _countByOwner = new();
    private readonly List<Vector3> _ends = new();
    private readonly List<int> _owners = new(), _views = new();
    private readonly List<NativeElectricVisual> _links = new();
    private readonly HashSet<int> _latched = new(), _latchedNow = new();
    private readonly NativeSoundLoop _hum = new("leech.hum", PowerLeechAudio.Hum);
    /// <summary>
    /// Static battery cache shared by all leeches, rebuilt when the active scene handle changes or
    /// after 0.4 seconds.
    /// </summary>
    private static ItemBattery[] _batteries = Array.Empty<ItemBattery>();
    private static int _batteryScene, _drainFrame = -1;
    private static float _refreshAt;
    private PhysGrabObject _body;
    private float _syncAt, _nextShot, _resumeDrainAt, _warningSeenAt, _linkRadius;
    private PlayerAvatar _shotTarget;
    private Vector3 _shotAim, _warningAim;
    /// <summary>
    /// Compared against World.Now and event timestamps, not against Time.time.
    /// </summary>
    private double _shotAt, _warningUntil, _linksUntil;
    private NativeElectricVisual _shotVisual;
    private bool _warningActive;
    /// <summary>
    /// _activeShot is 0 when no windup is pending; otherwise it holds the value of the
    /// ever-increasing _shotNumber, so cancels and shots can be matched to one warning.
    /// </summary>
    private int _shotNumber, _activeShot, _warningShot, _warningTarget;
    private Vector3[] _linkPoints = Array.Empty<Vector3>();
    private int[] _linkIds = Array.Empty<int>();
    private PhotonView[] _linkViews = Array.Empty<PhotonView>();
    protected override Color? AuraColor => Tint;
    public override string MutationName => "Power Leech";
    /// <summary>Gets the energy currently stored.</summary>
    internal float StoredCharge => _bank.Charge;
    /// <summary>Reports the client-visible telegraph guard.</summary>
    internal bool WarningActive => _warningActive;
    /// <summary>Resolves cached body/root with a live native-transform fallback.</summary>
    internal Vector3 Origin
    {
        // Uses the physics body's midpoint when one can be found, then the enemy's center
        // transform, then this component's own transform.
        get
        {
            if (_body == null && Enemy != null && Native.EnemyBody?.GetValue(Enemy) is Component body) _body = body.GetComponent<PhysGrabObject>();
            return _body != null ? _body.transform.TransformPoint(_body.midPointOffset) : Enemy?.CenterTransform ? Enemy.CenterTransform.position : transform.position;
        }
    }
    /// <summary>
    /// Fails fast when the native battery accessors are missing, and holds off the first shot for
    /// two seconds.
    /// </summary>
    protected override void Setup()
    {
        if (Drain is null || Native.BatteryCanTransfer is null || Native.ItemInstanceName is null)
            throw new InvalidOperationException("Native battery API changed; Power Leech is disabled.");
        Health?.onDeathStart.AddListener(OnDeath); _nextShot = Time.time + 2f;
    }

    /// <summary>
    /// Only the host simulates. Outside a level, or after the crystal has dropped, each tick
    /// interrupts. Draining pauses during a windup and until _resumeDrainAt.
    /// </summary>
    protected override void Tick()
    {
        if (!Host) return;
        if (!SemiFunc.RunIsLevel() || _bank.Dropped) { Interrupted(); return; }
        Shock();
        if (_activeShot == 0 && Time.time >= _resumeDrainAt) Absorb();
    }

    private void Absorb()
    {
        int scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle;
        // Rescans the scene for batteries on a scene change or when 0.4 seconds have passed.
        if (scene != _batteryScene || Time.time >= _refreshAt) { _batteryScene = scene; _refreshAt = Time.time + .4f; _batteries = Object.FindObjectsByType<ItemBattery>(FindObjectsSortMode.None); }
        _ends.Clear(); _owners.Clear(); _views.Clear(); _candidates.Clear(); _countByOwner.Clear();
        if (_drainFrame != Time.frameCount) { _drainFrame = Time.frameCount; DrainedThisFrame.Clear(); }
        float radius = Setting(Plugin.LeechRadius.Value, DefaultRadius, MaximumRadius), rate = Setting(Plugin.LeechDrainRate.Value, DefaultDrainRate, MaximumDrainRate);
        Vector3 origin = Origin;
        foreach (ItemBattery battery in _batteries)
        {
            // Stops scanning when a setting clamps to zero or when the bank has no room left.
            if (radius <= 0f || rate <= 0f || _bank.Room <= 0f) break;
            // Skips batteries that are dead, empty, above 100, already crystals, already drained
            // this frame, held by a dead owner, out of radius, or out of line of sight.
            if (battery == null || !battery.isActiveAndEnabled || !World.Finite(battery.batteryLife) || battery.batteryLife <= 0f || battery.batteryLife > 100f || battery.GetComponent<BatteryCrystal>() != null || DrainedThisFrame.Contains(battery.GetInstanceID()) || !Endpoint(battery, out Vector3 end, out PlayerAvatar owner) || (end - origin).sqrMagnitude > radius * radius || World.Blocked(origin, end, Root)) continue;
            int ownerId = owner != null ? World.Id(owner) : 0;
            _candidates.Add((battery, end, ownerId));
            // Counts batteries per owner so an owner's share is split among them. For example,
            // with rate 10, deltaTime 0.02 and two batteries held by one player, each request is
            // 0.1. All loose batteries share owner 0 and split the rate the same way.
            _countByOwner.TryGetValue(ownerId, out int n); _countByOwner[ownerId] = n + 1;
        }
        foreach ((ItemBattery battery, Vector3 end, int ownerId) in _candidates)
        {
            if (_bank.Room <= 0f) break;
            bool owned = ownerId != 0 && _owners.Contains(ownerId);
            // Once MaxLinks cords exist, batteries of new owners are not drained at all, but
            // batteries of already-linked owners still are.
            if (_ends.Count >= MaxLinks && !owned) continue;
            if (!DrainedThisFrame.Add(battery.GetInstanceID())) continue;
            // The Drain call receives half of the computed amount. The bank receives the battery's
            // life before and after the call.
            float before = battery.batteryLife, amount = Mathf.Min(rate * Time.deltaTime / _countByOwner[ownerId], _bank.Room); Drain(battery, amount * .5f, 1f); _bank.Absorb(before, battery.batteryLife);
            // A cord is added only when life actually fell, and only once per owner, so one player
            // carrying several batteries shows a single cord. Owner 0 never counts as owned, so
            // each loose battery gets its own cord.
            if (battery.batteryLife >= before || owned) continue;
            _ends.Add(end); _owners.Add(ownerId); _views.Add(battery.GetComponent<PhotonView>()?.ViewID ?? 0);
        }
        // State is sent at most every 0.15 seconds. Ids are interleaved as owner and view pairs,
        // and values are charge, dropped flag and radius, matching the checks in OnEvent.
        if (Time.time < _syncAt) return;
        _syncAt = Time.time + .15f;
        var ids = new int[_ends.Count * 2];
        for (int i = 0; i < _ends.Count; ++i) { ids[i * 2] = _owners[i]; ids[i * 2 + 1] = _views[i]; }
        Broadcast(StateEvent, _ends.ToArray(), ids, new[] { _bank.Charge, _bank.Dropped ? 1f : 0f, radius });
    }

    /// <summary>
    /// Returns false only for an equipped battery whose owner is not alive. A held battery's point
    /// moves to the chest of the first living grabber.
    /// </summary>
    internal static bool Endpoint(ItemBattery battery, out Vector3 point, out PlayerAvatar owner)
    {
        owner = null;
        ItemEquippable equippable = battery.GetComponent<ItemEquippable>();
        if (equippable != null && equippable.IsEquipped()) { owner = equippable.GetOwnerPlayerAvatar(); if (!World.Alive(owner)) { point = default; return false; } point = World.Chest(owner); return true; }
        point = battery.transform.position;
        if (battery.GetComponentInParent<PhysGrabObject>() is { playerGrabbing: not null } body)
            foreach (PhysGrabber grabber in body.playerGrabbing)
                if (grabber != null && World.Alive(grabber.playerAvatar)) { owner = grabber.playerAvatar; point = World.Chest(owner); break; }
        return true;
    }

    /// <summary>
    /// A player is recognized only when they are the current target, within ShotRange of the chest,
    /// flagged as seen by the enemy's vision, and not blocked.
    /// </summary>
    private bool Recognized(PlayerAvatar player) => World.Alive(player) && Target == player && (World.Chest(player) - Origin).sqrMagnitude <= ShotRange * ShotRange && Enemy?.GetComponent<EnemyVision>() is { } vision && vision != null && player.photonView != null && vision.VisionTriggered.TryGetValue(player.photonView.ViewID, out bool seen) && seen && !World.Blocked(Origin, World.Chest(player), Root);

    /// <summary>
    /// The active-shot branch aborts if the target is lost, charge falls below cost, or the fixed
    /// aim point leaves range or line of sight. The aim is captured at windup start, so the target
    /// can sidestep.
    /// </summary>
    private void Shock()
    {
        if (_activeShot != 0)
        {
            Vector3 current = Origin;
            if (!Recognized(_shotTarget) || _bank.Charge < ShotCost || (_shotAim - current).sqrMagnitude > ShotRange * ShotRange || World.Blocked(current, _shotAim, Root)) { CancelShot(); return; }
            if (World.Now < _shotAt) return;
            // If Spend fails, no shot event is sent, but the cooldown below still applies.
            if (_bank.Spend(ShotCost)) Broadcast(ShotEvent, new[] { current, _shotAim }, new[] { World.Id(_shotTarget), _activeShot }, new[] { _bank.Charge });
            _shotTarget = null; _activeShot = 0; _nextShot = Time.time + ShotCooldown; _resumeDrainAt = Time.time + .85f;
            return;
        }
        // A new windup needs at least 20 charge, an expired cooldown and a recognized target.
        // Pre-incrementing the shot number keeps every shot id above zero.
        if (_bank.Charge < ShotCost || Time.time < _nextShot || !Recognized(Target)) return;
        _shotTarget = Target; _shotAim = World.Chest(_shotTarget); _shotAt = World.Now + Windup;
        Broadcast(WarningEvent, new[] { Origin, _shotAim }, new[] { World.Id(_shotTarget), _activeShot = ++_shotNumber }, new[] { _bank.Charge });
    }

    private void CancelShot()
    {
        if (_activeShot == 0) return;
        // A cancel uses a shorter cooldown (1.25 seconds) and resumes draining after 0.35 seconds,
        // compared with 6 and 0.85 seconds after a fired shot.
        int shot = _activeShot; _shotTarget = null; _activeShot = 0; _nextShot = Time.time + 1.25f; _resumeDrainAt = Time.time + .35f;
        if (Host) Broadcast(CancelEvent, null, new[] { shot }, null);
    }

    protected override void OnEvent(in MutationEvent e)
    {
        // Death and cancel events are handled even when the mutation is inactive, so clients still
        // clean up.
        if (e.Kind == DeathEvent)
        {
            if (e.Points.Length != 1 || e.Values.Length != 1) return;
            if (!Host) _bank.Snapshot(0f, true);
            if (e.Values[0] > .0001f) PowerLeechAudio.Died(e.Points[0]);
            StopVisuals(); return;
        }
        if (e.Kind == CancelEvent) { if (e.Ids.Length == 1 && e.Ids[0] == _warningShot) StopWarning(true); return; }
        if (!Active) return;
        // Rejects state with more than MaxLinks points, mismatched id pairs, charge outside 0 to
        // 300, radius above the maximum, or an age above 0.5 seconds.
        if (e.Kind == StateEvent
            && e.Points.Length <= MaxLinks && e.Ids.Length == e.Points.Length * 2 && e.Values.Length == 3
            && e.Values[0] >= 0f && e.Values[0] <= 300f && e.Values[2] >= 0f && e.Values[2] <= MaximumRadius && e.Age <= .5f)
        {
            if (!Host) _bank.Snapshot(e.Values[0], e.Values[1] != 0f);
            while (_links.Count < e.Points.Length) _links.Add(Spawn<NativeElectricVisual>("absorption cord")); _linkPoints = e.Points; _linkIds = e.Ids; _linksUntil = e.Time + .35;
            _linkRadius = e.Values[2]; if (_linkViews.Length < e.Points.Length) _linkViews = new PhotonView[e.Points.Length];
            for (int i = 0; i < e.Points.Length; i++) { int id = e.Ids[2 * i + 1]; _linkViews[i] = id != 0 ? PhotonView.Find(id) : null; }
        }
        else if ((e.Kind == WarningEvent || e.Kind == ShotEvent) && e.Points.Length == 2 && e.Values.Length == 1
            && e.Ids.Length == 2 && e.Ids[0] != 0 && e.Ids[1] > 0 && (e.Points[0] - e.Points[1]).sqrMagnitude <= ShotRange * ShotRange + .1f && e.Age <= 2f)
        {
            if (!Host) _bank.Snapshot(e.Values[0], false);
            if (e.Kind == WarningEvent)
            {
                // Warnings older than the windup plus 0.2 seconds are dropped. Clearing
                // _linksUntil hides the cords while the beam shows, and only the targeted local
                // player gets the focus text.
                if (e.Age >= Windup + .2f) return; _warningActive = true; _warningAim = e.Points[1]; _warningUntil = e.Time + Windup + .2; _warningTarget = e.Ids[0]; _warningShot = e.Ids[1]; _warningSeenAt = Time.unscaledTime; _linksUntil = 0;
                _hum.Stop();
                if (_shotVisual == null) _shotVisual = Spawn<NativeElectricVisual>("shock");
                PlayerAvatar victim = World.Player(_warningTarget);
                if (victim != null && World.IsLocal(victim)) SemiFunc.UIFocusText(MutantLanguage.Text("Shock incoming! Sidestep or take cover"), WarningTint, Color.black, Windup);
                PowerLeechAudio.Warning(e.Points[0]);
            }
            else
            {
                // A hit counts only if this client showed the matching warning for at least 0.9
                // unscaled seconds. A warning seen 0.5 seconds before the shot means no damage.
                if (e.Age > .75f) return; bool noticed = _warningActive && _warningShot == e.Ids[1] && _warningTarget == e.Ids[0] && Time.unscaledTime - _warningSeenAt >= MinimumNotice; StopWarning(false);
                if (_shotVisual == null) _shotVisual = Spawn<NativeElectricVisual>("shock");
                _shotVisual.Draw(e.Points[0], e.Points[1], .42f, .15f, .22f, WarningTint);
                NativeElectricVisual.Impact(e.Points[1]); PowerLeechAudio.Shot(e.Points[0]);
                // Damage is dealt by the victim's own client, and only within 0.48 of the shot
                // segment and with nothing blocking.
                if (noticed && World.Player(e.Ids[0]) is { } victim && World.Alive(victim) && World.IsLocal(victim)
                    && World.DistanceToSegment(World.Chest(victim), e.Points[0], e.Points[1]) <= HitRadius
                    && !World.Blocked(e.Points[0], World.Chest(victim), Root)) World.Hurt(victim, ShockDamage, Enemy);
            }
        }
    }

    /// <summary>
    /// Runs after movement so the electric visuals follow current positions.
    /// </summary>
    private void LateUpdate() { if (Faulted) return; Guard("electric visuals", UpdateVisuals); }
    private void UpdateVisuals()
    {
        bool active = Active && !_bank.Dropped;
        // The warning expires at its deadline, or as soon as the leech is inactive or has dropped
        // its crystal.
        if (_warningActive && (!active || World.Now >= _warningUntil)) StopWarning(false);
        Vector3 origin = Origin;
        if (_warningActive && _shotVisual != null)
        {
            Vector3 direction = _warningAim - origin;
            // The beam stops at the first obstruction along the aim, and its width pulses three
            // times per second.
            _shotVisual.Draw(origin, World.Reach(origin, direction, Mathf.Min(ShotRange, direction.magnitude), Root), .12f, Mathf.Lerp(.09f, .17f, Mathf.PingPong(Time.time * 3f, 1f)), .1f, WarningTint, true);
        }
        _latchedNow.Clear();
        for (int i = 0; i < _links.Count; i++)
        {
            NativeElectricVisual link = _links[i];
            if (link == null) continue;
            if (!active || i >= _linkPoints.Length || World.Now >= _linksUntil) { link.gameObject.SetActive(false); continue; }
            int owner = _linkIds[2*i], aux = _linkIds[2*i+1];
            PlayerAvatar player = owner != 0 ? World.Player(owner) : null; PhotonView auxView = i < _linkViews.Length ? _linkViews[i] : null;
            // A cord end follows the owner's live chest, then the battery's resolved view, then
            // the point sent in the event.
            Vector3 point = player ? World.Chest(player) : auxView ? auxView.transform.position : _linkPoints[i];
            bool close = _linkRadius > 0 && (point - origin).sqrMagnitude <= _linkRadius * _linkRadius;
            bool clear = close && !World.Blocked(origin, point, Root);
            link.gameObject.SetActive(clear);
            if (clear)
            {
                link.Draw(origin, point, .35f, .035f, .08f);
                // Keys fall back from owner id to negated view id to index plus one, and the latch
                // sound plays only for keys that were not latched last frame.
                int key = owner != 0 ? owner : aux != 0 ? -aux : i + 1;
                if (_latchedNow.Add(key) && !_latched.Contains(key)) PowerLeechAudio.Latched(point);
            }
        }
        _latched.Clear(); _latched.UnionWith(_latchedNow);
        bool drawing = active && _latchedNow.Count > 0;
        // The hum is silent during a warning. It plays at full volume while cords are drawn and at
        // 0.35 when only charged.
        _hum.Update(!_warningActive && (drawing || active && _bank.Charge >= ShotCost), origin, PowerLeechAudio.HumPitch(_bank.Charge), drawing ? 1f : .35f);
    }

    private void StopWarning(bool fizzle = true)
    {
        // The fizzle sound plays only for a live warning; the shot path passes false to skip it.
        if (_warningActive && fizzle) PowerLeechAudio.Cancelled(Origin); _warningActive = false; _warningShot = 0; _warningTarget = 0; if (_shotVisual != null) _shotVisual.Hide();
    }

    private void StopVisuals()
    {
        // After ClearEffects the cached visuals are forgotten, so later events spawn fresh ones.
        StopWarning(); _hum.Stop(); _latched.Clear(); _latchedNow.Clear(); ClearEffects(); _shotVisual = null; _links.Clear();
        _linkPoints = Array.Empty<Vector3>(); _linkIds = Array.Empty<int>(); _linkViews = Array.Empty<PhotonView>();
    }

    /// <summary>
    /// Resetting _syncAt makes the next Absorb broadcast state immediately.
    /// </summary>
    protected override void Interrupted() { CancelShot(); StopVisuals(); _syncAt = 0; }
    private void OnDeath() => Guard("death reward", () =>
    {
        // Host-only and one-time: the Dropped guard blocks repeats, and the charge is taken before
        // the interrupt clears state.
        if (!Host || _bank.Dropped) return; Vector3 at = Origin; float charge = _bank.TakeDrop(); Interrupted();
        // Clients receive the charge and play the death sound only when it exceeds 0.0001.
        BatteryCrystalAssets.Drop(at, charge); Broadcast(DeathEvent, new[] { at }, null, new[] { charge }); });
    /// <summary>Resets shot state and cadence for a new spawn.</summary>
    internal void NewLife()
    {
        // Clearing _refreshAt forces a battery rescan, and the first shot waits two seconds, as in
        // Setup.
        Interrupted(); _bank.NewLife(); _nextShot = Time.time + 2; _refreshAt = _syncAt = _resumeDrainAt = 0;
    }

    private void OnDestroy() { Health?.onDeathStart.RemoveListener(OnDeath); _hum.Stop(); }
    /// <summary>
    /// A non-finite value falls back to the default before clamping. For the radius, NaN gives 5,
    /// 12 gives 8, and -3 gives 0, which stops draining.
    /// </summary>
    private static float Setting(float value, float fallback, float maximum) => Mathf.Clamp(World.Finite(value) ? value : fallback, 0f, maximum);
}

/// <summary>Resets the leech whenever its enemy spawns.</summary>
[HarmonyPatch(typeof(EnemyHealth), nameof(EnemyHealth.OnSpawn))] internal static class LeechRespawnPatch
{
    /// <summary>
    /// Searches the enemy's hierarchy, including inactive children, so a disabled leech is also
    /// reset.
    /// </summary>
    private static void Postfix(EnemyHealth __instance) { PowerLeech leech = __instance.GetComponentInParent<EnemyParent>()?.GetComponentInChildren<PowerLeech>(true); if (leech is null) return; leech.NewLife(); }
}
