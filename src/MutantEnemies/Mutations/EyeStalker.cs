/*
 * Drives a ceiling eye through a cycle run by the host. While stalking it scans for living players
 * in its view cone and feeds their count into a meter. At 100 it warps out to a ceiling near an
 * extraction point or the truck, waits dormant until a player comes near, then opens and sends a
 * series of waves toward a floor point below before relocating and stalking again. Only the host
 * runs the mode logic; each change goes out as a numbered event carrying points, ids and values,
 * from which peers rebuild mode, meter, look target and floor anchor to drive sounds, sigils,
 * waves and the model rig. Every ceiling pick goes through one validator that casts up from a
 * probe and back down for a floor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Lorrato.MutantEnemies.Core;
using Photon.Pun;
using UnityEngine;

namespace Lorrato.MutantEnemies.Mutations;

/// <summary>
/// Eye-Stalker: a ceiling eye whose stalk meter fills while players are in its sight. At full it vanishes,
/// reappears on a ceiling in an extraction room (or the truck room during final extraction), lies dormant
/// until a player enters, then pulses waves from the ceiling down to the floor below.
/// </summary>
public sealed class EyeStalker : Mutation
{
    internal const int Id = 49;
    internal const string Title = "Eye-Stalker";
    internal static readonly Color32 Tint = new(0xB0, 0x3E, 0xF2, 0xFF);

    /// <summary>
    /// Event kinds sent through Broadcast as (points, ids, values). State sync carries an optional
    /// look point, mode and final flag, and the meter. Alert warp carries the eye origin, final
    /// flag and meter. Arrive dormant carries ceiling position, forward and floor, the truck-room
    /// flag and the meter. Ambush open carries eye, floor and trigger points, the final flag and a
    /// lead time. Ambush wave carries eye and floor, a tell-or-wave id and the final flag, and a
    /// lead or speed. Hurt flinch carries the eye and meter. Relocate carries old origin, new
    /// position, forward, floor and meter.
    /// </summary>
    const int StateSyncEvent = 1;
    const int AlertWarpEvent = 2;
    const int ArriveDormantEvent = 3;
    const int AmbushOpenEvent = 4;
    const int AmbushWaveEvent = 5;
    const int HurtFlinchEvent = 6;
    const int StalkRelocateEvent = 7;

    EnemyCeilingEye? _eye;
    EnemyParent? _parent;
    PhotonView? _eyePhotonView;
    Aura? _aura;
    EyeStalkerModelRig? _rig;
    /// <summary>
    /// Starts true so the first Tick recasts the floor anchor; Interrupted and NewLife set it again
    /// so the anchor is recast after those too.
    /// </summary>
    bool _wasPausedOrSpawn = true;

    EyeStalkerMode _mode = EyeStalkerMode.Stalking;
    /// <summary>
    /// Stalk meter in the range 0–100; received values are clamped to that range, and reaching 100
    /// starts the warp-out.
    /// </summary>
    float _stalk;
    /// <summary>
    /// Seconds with no visible player; it feeds the meter rules, drops the look target after 3 s
    /// and triggers the idle relocation at 26 s.
    /// </summary>
    float _secondsSinceSeen;
    int _visiblePlayers;
    /// <summary>
    /// Damage taken while stalking since the last forced relocation, passed to the rules to decide
    /// when to relocate.
    /// </summary>
    int _cumulativeStalkDamage;

    double _phaseEndsAt;
    /// <summary>
    /// While World.Now is below this, seen players do not fill the meter and watched feedback
    /// stops; set after ambushes, stranded dormancy and forced hurt relocations.
    /// </summary>
    double _nextStalkTickCooldownUntil;
    double _dormantLandedAt;

    /// <summary>
    /// Ambush wave schedule: time of the next wave, waves still owed, waves sent so far, and when
    /// the last wave's tail ends and the eye resets.
    /// </summary>
    double _nextWaveAt;
    int _wavesRemaining;
    int _wavesEmitted;
    double _ambushDoneAt;
    /// <summary>
    /// Ensures the tell broadcast, 0.42 s before a wave, goes out once per upcoming wave.
    /// </summary>
    bool _waveTellSent;
    double _nextWhisperAt;
    double _nextSyncAt;

    /// <summary>
    /// Ambush context chosen at warp-out: whether the ambush belongs to final extraction, whether
    /// the eye landed in the truck room, and the room module used for entry detection.
    /// </summary>
    bool _ambushIsFinal;
    bool _ambushIsTruckRoom;
    Module? _ambushModule;
    /// <summary>
    /// Floor point under the eye where waves are aimed; Vector3.zero is treated as not yet set by
    /// the anchor refresh and the ambush opening.
    /// </summary>
    Vector3 _floorAnchor;

    /// <summary>
    /// Where the eye looks; on peers it is set from state sync and event payloads rather than from
    /// scans.
    /// </summary>
    Vector3 _lookWorldPoint;
    bool _hasLookTarget;

    /// <summary>
    /// At most one sigil is kept, since each new one destroys the previous; waves accumulate in the
    /// list until StopWaves destroys them.
    /// </summary>
    EyeStalkerSigil? _activeSigil;
    readonly List<EyeStalkerWave> _activeWaves = new();

    /// <summary>Latest truck-room pick summary (diagnostics only).</summary>
    internal string LastTruckPickDetail { get; private set; } = "";

    public override string MutationName => Title;
    protected override Color? AuraColor => Tint;

    internal EnemyCeilingEye? Controller => _eye;
    internal Enemy? OwnerEnemy => Enemy;
    internal Transform? OwnerRoot => Root;
    internal EyeStalkerModelRig? ModelRig => _rig;
    internal EyeStalkerMode Mode => _mode;
    internal float StalkMeter => _stalk;
    internal int LastVisiblePlayers => _visiblePlayers;
    internal int AmbushWavesEmitted => _wavesEmitted;
    internal Vector3 FloorAnchor => _floorAnchor;
    internal bool AmbushIsFinal => _ambushIsFinal;

    /// <summary>
    /// Falls back to the component's own transform when the eye transform is missing, so callers
    /// always get a position.
    /// </summary>
    internal Vector3 EyeOrigin => _eye != null && _eye!.eyeTransform != null
        ? _eye!.eyeTransform!.position
        : transform.position;

    /// <summary>
    /// Sight and blockage tests start 0.15 m ahead of the eye along its facing; requires _eye to be
    /// set.
    /// </summary>
    Vector3 SightOrigin => EyeOrigin + _eye!.transform.forward * 0.15f;

    /// <summary>
    /// Wide open during opening, ambush and warp-out, and while stalking once something is being
    /// looked at or the meter reaches 5.
    /// </summary>
    internal bool ShowWideOpenEye =>
        _mode == EyeStalkerMode.AmbushOpening ||
        _mode == EyeStalkerMode.Ambushing ||
        _mode == EyeStalkerMode.WarpOut ||
        (_mode == EyeStalkerMode.Stalking && (_hasLookTarget || _stalk >= 5f));

    internal static void Prune() { }

    /// <summary>
    /// Throws when no EnemyCeilingEye is present, because every later method dereferences _eye. The
    /// death listener added here is removed again in OnDestroy.
    /// </summary>
    protected override void Setup()
    {
        _eye = GetComponent<EnemyCeilingEye>() ?? throw new InvalidOperationException("Eye-Stalker requires EnemyCeilingEye.");
        // Prefers the root's EnemyParent and otherwise searches up the hierarchy; it is used only
        // to pause the spawn timer.
        _parent = Root != null ? Root!.GetComponent<EnemyParent>() : GetComponentInParent<EnemyParent>();
        _eyePhotonView = _eye!.GetComponent<PhotonView>();
        _aura = Enemy?.GetComponentInChildren<Aura>(true);
        _rig = new EyeStalkerModelRig(_eye!);
        // Calls the art and wave prewarm and audio warm-up hooks during setup rather than on the
        // first spawned sigil or wave.
        EyeStalkerArt.Prewarm();
        EyeStalkerWave.Prewarm();
        EyeStalkerWave.WarmAudio();
        if (Health != null)
        {
            Health.onDeathStart.AddListener(OnDeath);
        }
        RefreshFloorAnchor();
        UpdateAuraSuppression();
    }

    /// <summary>
    /// Uses the player's vision transform when present, otherwise the chest point from World.
    /// </summary>
    static Vector3 AimPoint(PlayerAvatar player) =>
        player.PlayerVisionTarget?.VisionTransform != null
            ? player.PlayerVisionTarget.VisionTransform.position
            : World.Chest(player);

    /// <summary>
    /// True when the round director reports all extractions completed; false when no director
    /// exists.
    /// </summary>
    internal static bool IsFinalExtractionActive()
    {
        var instance = RoundDirector.instance;
        return instance != null && Native.Get(Native.RoundAllExtractionsCompleted, instance, false);
    }

    /// <summary>
    /// Casts a 26 m ray straight down from 0.36 m in front of the eye and keeps the nearest hit
    /// that is not part of this enemy, lies at least 1.2 m away and faces up enough (normal y of
    /// 0.45 or more, within about 63° of vertical). A fixture 0.8 m under the eye is skipped, and a
    /// floor at 3.4 m wins over one at 5 m.
    /// </summary>
    void RefreshFloorAnchor()
    {
        var hits = Physics.RaycastAll(
            _eye != null ? _eye!.transform.position + _eye!.transform.forward * 0.36f : EyeOrigin + Vector3.down * 0.36f,
            Vector3.down, 26f, Layers.Default, QueryTriggerInteraction.Ignore);
        float best = float.MaxValue;
        var point = Vector3.zero;
        bool found = false;
        for (int i = 0; i < hits.Length; i++)
        {
            var hit = hits[i];
            if (hit.collider == null)
            {
                continue;
            }

            if (Root != null && hit.collider.transform.IsChildOf(Root))
            {
                continue;
            }

            if (hit.distance < 1.2f || hit.normal.y < 0.45f)
            {
                continue;
            }

            if (hit.distance < best)
            {
                best = hit.distance;
                point = hit.point;
                found = true;
            }
        }

        // With no valid hit an earlier anchor is kept; only an unset anchor gets the fallback 3 m
        // below the eye.
        if (found)
        {
            _floorAnchor = point;
        }
        else if (_floorAnchor == Vector3.zero)
        {
            _floorAnchor = (_eye != null ? _eye!.transform.position : transform.position) + Vector3.down * 3f;
        }
    }

    /// <summary>
    /// Counts living players within range, inside the view cone and with a clear line, and returns
    /// the average of their aim points. Range comes from the rules and depends on crouching and
    /// crawling.
    /// </summary>
    int ScanVisiblePlayers(out Vector3 aimCentroid)
    {
        int count = 0;
        var sum = Vector3.zero;
        var sightOrigin = SightOrigin;
        var look = _eye!.transform.forward;
        foreach (var player in World.Players)
        {
            if (!World.Alive(player))
            {
                continue;
            }

            bool crouching = Native.Get(Native.PlayerCrouching, player, false);
            bool crawling = Native.Get(Native.PlayerCrawling, player, false);
            float range = EyeStalkerRules.SightRange(crouching, crawling);
            var aim = AimPoint(player);
            var to = aim - sightOrigin;
            float distSq = to.sqrMagnitude;
            // Skips players out of range or practically on the sight origin, where the
            // normalization below would divide by nearly zero.
            if (distSq > range * range || distSq < 0.0001f)
            {
                continue;
            }

            float dist = Mathf.Sqrt(distSq);
            var toNorm = to / dist;
            // A dot of 0.05 admits players up to about 87° off the facing, so nearly the whole
            // forward hemisphere counts; a player exactly sideways (dot 0) is rejected.
            if (Vector3.Dot(look, toNorm) < 0.05f)
            {
                continue;
            }

            if (World.Blocked(sightOrigin, aim, Root))
            {
                continue;
            }

            count++;
            sum += aim;
        }

        // Two seen players aiming from (0,1,0) and (2,1,0) give (1,1,0); with none, the point 2.5
        // m straight ahead is returned with a count of 0.
        aimCentroid = count > 0 ? sum / count : sightOrigin + look * 2.5f;
        return count;
    }

    /// <summary>
    /// Runs every frame on all peers. Guests only animate the rig from synced state; the host
    /// advances the mode machine and sends a state sync every 0.25 s while stalking or 0.45 s in
    /// other modes.
    /// </summary>
    protected override void Tick()
    {
        UpdateAuraSuppression();

        // After spawn or interruption the eye may sit somewhere new, so the anchor is recast once.
        if (_wasPausedOrSpawn)
        {
            _wasPausedOrSpawn = false;
            RefreshFloorAnchor();
        }

        // Stalk/ambush visuals run in the mutation layer, so force the native state back to Idle every host tick.
        if (Host &&
            (_eye!.currentState == EnemyCeilingEye.State.Dormant ||
             _eye!.currentState == EnemyCeilingEye.State.Waiting ||
             _eye!.currentState == EnemyCeilingEye.State.Bonk))
        {
            // The state hook is invoked only when it resolved; a null hook skips the reset.
            Native.CeilingEyeUpdateState?.Invoke(_eye, new object[] { EnemyCeilingEye.State.Idle });
        }

        if (!Host)
        {
            UpdateVisualRig(Time.deltaTime);
            return;
        }

        float dt = Time.deltaTime;
        double now = World.Now;
        bool finalExt = IsFinalExtractionActive();

        // Keeps the spawn timer paused, 1.5 s at a time, unless the eye is stalking, unseen and
        // below 50 on the meter.
        if (_mode != EyeStalkerMode.Stalking || _visiblePlayers > 0 || _stalk >= 50f)
        {
            _parent?.SpawnedTimerPause(1.5f);
        }

        switch (_mode)
        {
            case EyeStalkerMode.Stalking:
                TickStalking(dt, now, finalExt);
                break;

            case EyeStalkerMode.WarpOut:
                TickWarpOut(now);
                break;

            case EyeStalkerMode.DormantAmbush:
                TickDormantAmbush(now, finalExt);
                break;

            case EyeStalkerMode.AmbushOpening:
                TickAmbushOpening(now);
                break;

            case EyeStalkerMode.Ambushing:
                TickAmbushing(now);
                break;
        }

        // The rig is animated after the mode step so it reflects any transition made this frame.
        UpdateVisualRig(dt);

        if (now >= _nextSyncAt)
        {
            _nextSyncAt = now + (_mode == EyeStalkerMode.Stalking ? 0.25d : 0.45d);
            BroadcastStateSync();
        }
    }

    /// <summary>
    /// Host stalking step: scan, update the look target, advance the meter, give feedback, and then
    /// either warp out at 100 or move to another ceiling after a long quiet stretch.
    /// </summary>
    void TickStalking(float dt, double now, bool finalExt)
    {
        _visiblePlayers = ScanVisiblePlayers(out var aim);
        if (_visiblePlayers > 0)
        {
            _secondsSinceSeen = 0f;
            _lookWorldPoint = aim;
            _hasLookTarget = true;
        }
        else
        {
            // The look target survives 3 s unseen, so the eye keeps staring at where players were
            // last seen.
            _secondsSinceSeen += dt;
            if (_secondsSinceSeen > 3f)
            {
                _hasLookTarget = false;
            }
        }

        // True once the post-ambush lock has expired. Before then the meter advances as if nobody
        // were visible, and during final extraction it does not move at all.
        bool cooldown = now >= _nextStalkTickCooldownUntil;
        if (cooldown)
        {
            _stalk = EyeStalkerRules.AdvanceStalk(_stalk, _visiblePlayers, _secondsSinceSeen, finalExt, dt);
        }
        else if (!finalExt)
        {
            // Still drain back during the post-ambush cooldown window.
            _stalk = EyeStalkerRules.AdvanceStalk(_stalk, 0, _secondsSinceSeen, false, dt);
        }

        // Feedback needs players in sight, a meter of at least 65 and an expired lock; the whisper
        // is limited to one every 2.4 s.
        if (_visiblePlayers > 0 && _stalk >= 65f && cooldown)
        {
            ApplyWatchedFeedback();
            if (now >= _nextWhisperAt)
            {
                _nextWhisperAt = now + 2.4d;
                NativeSounds.Play(
                    NativeSounds.Variant("eyestalker.whisper", () => _eye!.eyeAnim?.sfxBlink, 1.48f, 0.42f),
                    EyeOrigin,
                    1f);
            }
        }

        // Clamps the meter to 100, latches whether final extraction is active and gives 0.65 s of
        // the warp-out alert before TickWarpOut moves the eye.
        if (_stalk >= 100f)
        {
            _stalk = 100f;
            _ambushIsFinal = finalExt;
            _mode = EyeStalkerMode.WarpOut;
            _phaseEndsAt = now + 0.65d;
            Broadcast(AlertWarpEvent, new[] { EyeOrigin }, new[] { finalExt ? 1 : 0 }, new[] { _stalk });
            return;
        }

        // Idle fidget: after a long unseen stretch with a low meter, move to another ceiling.
        if (!finalExt && _visiblePlayers == 0 && _secondsSinceSeen >= 26f && _stalk < 55f)
        {
            // Reset before the pick, so a failed attempt waits another 26 s instead of retrying
            // every frame.
            _secondsSinceSeen = 0f;
            if (TryPickStalkCeiling(out var ceilPos, out var ceilRot, out var floorPos))
            {
                RelocateToStalkCeiling(ceilPos, ceilRot, floorPos);
            }
        }
    }

    /// <summary>
    /// After the warp-out delay, picks the ambush ceiling: the truck room for final ambushes,
    /// otherwise an extraction room, then any stalk ceiling, and finally the current spot. It moves
    /// the eye, stores floor and module, goes dormant and tells peers where it landed.
    /// </summary>
    void TickWarpOut(double now)
    {
        if (now < _phaseEndsAt)
        {
            return;
        }

        bool finalExt = IsFinalExtractionActive();
        // Final extraction always forces a truck-room relocate.
        _ambushIsFinal |= finalExt;

        bool ok;
        Vector3 pos, floor;
        Quaternion rot;
        Module? mod;
        bool truckRoom;
        if (_ambushIsFinal)
        {
            ok = TryPickTruckCeiling(out pos, out rot, out floor, out mod);
            // The truck-room flag follows the branch, so a final ambush counts as truck room even
            // when the truck pick fails and the eye stays put.
            truckRoom = true;
        }
        else
        {
            ok = TryPickExtractionCeiling(out pos, out rot, out floor, out mod);
            truckRoom = false;
            if (!ok)
            {
                ok = TryPickStalkCeiling(out pos, out rot, out floor);
            }
        }

        if (!ok)
        {
            // Last-ditch: stay at the current spot.
            pos = _eye!.transform.position;
            rot = _eye!.transform.rotation;
            // Recasts at the current spot so the floor anchor matches where the eye stays.
            RefreshFloorAnchor();
            floor = _floorAnchor;
            mod = null;
        }

        ApplyCeilingTransform(pos, rot);
        _floorAnchor = floor;
        _ambushModule = mod;
        _ambushIsTruckRoom = truckRoom;
        _mode = EyeStalkerMode.DormantAmbush;
        _dormantLandedAt = now;
        _hasLookTarget = false;
        _visiblePlayers = 0;

        // Sends a forward vector rather than the rotation; receivers rebuild the rotation with
        // SafeLook.
        Broadcast(ArriveDormantEvent, new[] { pos, rot * Vector3.forward, floor }, new[] { truckRoom ? 1 : 0 }, new[] { _stalk });
    }

    /// <summary>
    /// Dormant step: a 0.75 s settle, then a redirect to the truck room if final extraction is
    /// active more than 2 s after landing elsewhere, then a watch for entering players, and after
    /// 75 s unvisited outside the truck room the eye gives up.
    /// </summary>
    void TickDormantAmbush(double now, bool finalExt)
    {
        if (now - _dormantLandedAt < 0.75d)
        {
            return;
        }

        // A relocation outside the truck room moves to the truck room once final extraction is active.
        if (finalExt && !_ambushIsTruckRoom && now - _dormantLandedAt > 2d)
        {
            _ambushIsFinal = true;
            _mode = EyeStalkerMode.WarpOut;
            _phaseEndsAt = now + 0.55d;
            Broadcast(AlertWarpEvent, new[] { EyeOrigin }, new[] { 1 }, new[] { _stalk });
            return;
        }

        if (DetectRoomTrigger(out var triggerPoint))
        {
            StartAmbushOpening(triggerPoint, now);
            return;
        }

        // Stranded dormant (no one entered): back off and try another spot.
        if (!_ambushIsTruckRoom && now - _dormantLandedAt > 75d)
        {
            // Giving up clears the meter and locks it for 6 s; if no stalk ceiling is found the
            // eye resumes stalking from the dormant spot.
            _stalk = 0f;
            _nextStalkTickCooldownUntil = now + 6d;
            if (TryPickStalkCeiling(out var ceilPos, out var ceilRot, out var floorPos))
            {
                RelocateToStalkCeiling(ceilPos, ceilRot, floorPos);
            }
            else
            {
                _mode = EyeStalkerMode.Stalking;
                BroadcastStateSync();
            }
        }
    }

    /// <summary>
    /// Returns the chest of the first living player who counts as entering. There are four tests:
    /// in the truck and within 18 m of the floor anchor for truck ambushes; in the ambush module
    /// within 16 m; in any extraction room within 14 m for other ambushes; or within 7.2 m of the
    /// eye with a clear line. Without a room volume only the last test runs.
    /// </summary>
    bool DetectRoomTrigger(out Vector3 triggerPoint)
    {
        // Defaults to the floor anchor so the out value is defined when nobody triggers.
        triggerPoint = _floorAnchor;
        var eyePos = SightOrigin;
        foreach (var player in World.Players)
        {
            if (!World.Alive(player))
            {
                continue;
            }

            var chest = World.Chest(player);
            var volume = player.RoomVolumeCheck;
            bool entered = false;
            if (volume != null)
            {
                if (_ambushIsTruckRoom && Native.Get(Native.RoomInTruck, volume, false) && Vector3.Distance(chest, _floorAnchor) <= 18f)
                {
                    entered = true;
                }

                if (!entered && _ambushModule != null && volume.CurrentRooms != null)
                {
                    for (int r = 0; r < volume.CurrentRooms.Count; r++)
                    {
                        var vRoom = volume.CurrentRooms[r];
                        if (vRoom != null && vRoom.Module == _ambushModule && Vector3.Distance(chest, _floorAnchor) <= 16f)
                        {
                            entered = true;
                            break;
                        }
                    }
                }

                if (!entered && !_ambushIsTruckRoom && Native.Get(Native.RoomInExtraction, volume, false) &&
                    Vector3.Distance(chest, _floorAnchor) <= 14f)
                {
                    entered = true;
                }
            }

            if (!entered && Vector3.Distance(chest, eyePos) <= 7.2f && !World.Blocked(eyePos, AimPoint(player), Root))
            {
                entered = true;
            }

            if (entered)
            {
                triggerPoint = chest;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Starts the 0.75 s opening before the first wave and takes the wave count from the rules.
    /// Peers get the eye, floor and trigger points plus the same lead time for the sigil. Also
    /// called directly when a dormant eye is hurt.
    /// </summary>
    internal void StartAmbushOpening(Vector3 triggerPoint, double now)
    {
        _lookWorldPoint = triggerPoint;
        _hasLookTarget = true;
        _mode = EyeStalkerMode.AmbushOpening;
        _phaseEndsAt = now + 0.75d;
        _wavesRemaining = EyeStalkerRules.WaveCount(_ambushIsFinal);
        _wavesEmitted = 0;
        _waveTellSent = false;

        // Recasts the floor when it is unset or more than 20 m from the eye (400 is 20 squared),
        // such as an anchor left from an earlier ceiling.
        if (_floorAnchor == Vector3.zero || (_floorAnchor - _eye!.transform.position).sqrMagnitude > 400f)
        {
            RefreshFloorAnchor();
        }

        Broadcast(
            AmbushOpenEvent,
            new[] { EyeOrigin, _floorAnchor, triggerPoint },
            new[] { _ambushIsFinal ? 1 : 0 },
            new[] { 0.75f });
    }

    /// <summary>
    /// When the opening ends, the first wave fires at once; later waves follow 1.85 s apart.
    /// </summary>
    void TickAmbushOpening(double now)
    {
        TrackNearestPlayer();
        if (now < _phaseEndsAt)
        {
            return;
        }

        _mode = EyeStalkerMode.Ambushing;
        EmitAmbushWave(now);
        _wavesRemaining--;
        _nextWaveAt = now + 1.85f;
        _ambushDoneAt = now + 0.7d;
        _waveTellSent = false;
    }

    /// <summary>
    /// Sends a tell 0.42 s before each remaining wave, fires the wave, and after the last one waits
    /// out a short tail and resets. If the rules gave three waves and the opening ended at t=0.75:
    /// wave 1 at 0.75, tell at 2.18, wave 2 at 2.6, tell at 4.03, wave 3 at 4.45, reset at 5.2.
    /// </summary>
    void TickAmbushing(double now)
    {
        TrackNearestPlayer();

        if (_wavesRemaining > 0)
        {
            if (!_waveTellSent && now >= _nextWaveAt - 0.42d)
            {
                _waveTellSent = true;
                Broadcast(AmbushWaveEvent, new[] { EyeOrigin, _floorAnchor }, new[] { 0, _ambushIsFinal ? 1 : 0 }, new[] { 0.42f });
            }

            if (now >= _nextWaveAt)
            {
                EmitAmbushWave(now);
                _wavesRemaining--;
                _waveTellSent = false;
                _nextWaveAt = now + 1.85f;
                _ambushDoneAt = now + 0.75d;
            }

            return;
        }

        if (now < _ambushDoneAt)
        {
            return;
        }

        // Full reset after the ambush: meter, unseen time, hurt tally and ambush context are
        // cleared, and the meter is locked for 10 s, or 14 s during final extraction.
        _stalk = 0f;
        _secondsSinceSeen = 0f;
        _cumulativeStalkDamage = 0;
        _ambushIsFinal = false;
        _ambushIsTruckRoom = false;
        _ambushModule = null;
        _hasLookTarget = false;
        _nextStalkTickCooldownUntil = now + (IsFinalExtractionActive() ? 14d : 10d);

        if (TryPickStalkCeiling(out var ceilPos, out var ceilRot, out var floorPos))
        {
            RelocateToStalkCeiling(ceilPos, ceilRot, floorPos);
            return;
        }

        _mode = EyeStalkerMode.Stalking;
        BroadcastStateSync();
    }

    /// <summary>
    /// Counts the wave, asks the enemy director to investigate the floor anchor and broadcasts a
    /// wave with speed 8.5 for peers to spawn.
    /// </summary>
    void EmitAmbushWave(double now)
    {
        _wavesEmitted++;
        if (EnemyDirector.instance != null)
        {
            EnemyDirector.instance.SetInvestigate(_floorAnchor, 14f, false);
        }

        Broadcast(AmbushWaveEvent, new[] { EyeOrigin, _floorAnchor }, new[] { 1, _ambushIsFinal ? 1 : 0 }, new[] { 8.5f });
    }

    /// <summary>
    /// Looks at the closest living player's aim point by squared distance; with nobody alive the
    /// look target is left unchanged.
    /// </summary>
    void TrackNearestPlayer()
    {
        var origin = EyeOrigin;
        float best = float.PositiveInfinity;
        var look = origin + _eye!.transform.forward * 2f;
        bool found = false;
        foreach (var player in World.Players)
        {
            if (!World.Alive(player))
            {
                continue;
            }

            var aim = AimPoint(player);
            float dist = (aim - origin).sqrMagnitude;
            if (dist < best)
            {
                best = dist;
                look = aim;
                found = true;
            }
        }

        if (found)
        {
            _lookWorldPoint = look;
            _hasLookTarget = true;
        }
    }

    /// <summary>
    /// Moves to a stalk ceiling, clears the ambush context and returns to stalking with the meter
    /// kept. The old origin is sent so peers play the vanish sound where the eye was.
    /// </summary>
    void RelocateToStalkCeiling(Vector3 ceilingPos, Quaternion ceilingRot, Vector3 floorPos)
    {
        Vector3 old = EyeOrigin;
        ApplyCeilingTransform(ceilingPos, ceilingRot);
        _floorAnchor = floorPos;
        _ambushModule = null;
        _ambushIsTruckRoom = false;
        _mode = EyeStalkerMode.Stalking;
        _hasLookTarget = false;
        _visiblePlayers = 0;
        Broadcast(StalkRelocateEvent, new[] { old, ceilingPos, ceilingRot * Vector3.forward, floorPos }, null, new[] { _stalk });
    }

    /// <summary>
    /// EnemyTeleported is told first. In multiplayer the position goes to all peers by RPC; offline
    /// the host calls the eye's position-update hook directly with an empty message info.
    /// </summary>
    void ApplyCeilingTransform(Vector3 position, Quaternion rotation)
    {
        _eye!.transform.position = position;
        _eye!.transform.rotation = rotation;
        Enemy?.EnemyTeleported(position);

        if (SemiFunc.IsMultiplayer() && _eyePhotonView != null)
        {
            _eyePhotonView.RPC("UpdatePositionRPC", RpcTarget.All, position, rotation);
        }
        else if (Host)
        {
            Native.CeilingEyeUpdatePosition?.Invoke(_eye, new object[] { position, rotation, default(PhotonMessageInfo) });
        }
    }

    /// <summary>
    /// Applies the violet vignette only to living players World.IsLocal accepts who pass the same
    /// range, cone and line tests as the scan.
    /// </summary>
    void ApplyWatchedFeedback()
    {
        foreach (var player in World.Players)
        {
            if (!World.Alive(player) || !World.IsLocal(player))
            {
                continue;
            }

            var sightOrigin = SightOrigin;
            var aim = AimPoint(player);
            float range = EyeStalkerRules.SightRange(
                Native.Get(Native.PlayerCrouching, player, false),
                Native.Get(Native.PlayerCrawling, player, false));
            if ((aim - sightOrigin).sqrMagnitude > range * range)
            {
                continue;
            }

            if (Vector3.Dot(_eye!.transform.forward, (aim - sightOrigin).normalized) < 0.05f)
            {
                continue;
            }

            if (World.Blocked(sightOrigin, aim, Root))
            {
                continue;
            }

            PostProcessing.Instance?.VignetteOverride(EyeStalkerArt.Violet, 0.22f, 0.65f, 2f, 2f, 0.22f, gameObject, 999);
        }
    }

    /// <summary>
    /// The look point is sent only while there is a target; an empty point array makes receivers
    /// drop theirs.
    /// </summary>
    void BroadcastStateSync()
    {
        Broadcast(
            StateSyncEvent,
            _hasLookTarget ? new[] { _lookWorldPoint } : Array.Empty<Vector3>(),
            new[] { (int)_mode, _ambushIsFinal ? 1 : 0 },
            new[] { _stalk });
    }

    /// <summary>
    /// Applies host events on receiving peers. State is updated whatever the event's age, but
    /// sounds, sigils and waves start only for recent events, so a late event corrects state
    /// without stale effects. Payloads with too few entries skip the affected fields.
    /// </summary>
    protected override void OnEvent(in MutationEvent e)
    {
        Brain.Refresh();
        if (!Active)
        {
            return;
        }

        switch (e.Kind)
        {
            case StateSyncEvent:
                if (e.Ids.Length >= 2 && e.Values.Length >= 1)
                {
                    // The mode id is clamped to 0–4 and the meter to 0–100 before use.
                    _mode = (EyeStalkerMode)Mathf.Clamp(e.Ids[0], 0, 4);
                    _ambushIsFinal = e.Ids[1] != 0;
                    _stalk = Mathf.Clamp(e.Values[0], 0f, 100f);
                    if (e.Points.Length == 1)
                    {
                        _lookWorldPoint = e.Points[0];
                        _hasLookTarget = true;
                    }
                    else
                    {
                        _hasLookTarget = false;
                    }

                    UpdateAuraSuppression();
                    return;
                }

                break;

            case AlertWarpEvent:
                _mode = EyeStalkerMode.WarpOut;
                if (e.Ids.Length >= 1)
                {
                    _ambushIsFinal = e.Ids[0] != 0;
                }

                if (e.Values.Length >= 1)
                {
                    _stalk = Mathf.Clamp(e.Values[0], 0f, 100f);
                }

                UpdateAuraSuppression();
                // Alerts older than 1.2 s only update state.
                if (e.Age < 1.2f && e.Points.Length >= 1)
                {
                    NativeSounds.Play(
                        NativeSounds.Variant("eyestalker.alert", () => _eye!.eyeAnim?.sfxLaserBuildup, 0.72f, 1.15f),
                        e.Points[0],
                        1f);
                    _eye!.eyeAnim?.TeleportParticles?.Play();
                    return;
                }

                break;

            case ArriveDormantEvent:
                _mode = EyeStalkerMode.DormantAmbush;
                if (e.Ids.Length >= 1) _ambushIsTruckRoom = e.Ids[0] != 0;
                if (e.Values.Length >= 1) _stalk = Mathf.Clamp(e.Values[0], 0f, 100f);
                _hasLookTarget = false;
                if (e.Points.Length >= 3)
                {
                    // Remote authority already moved positions; keep guests aligned visually.
                    _eye!.transform.position = e.Points[0];
                    // Rebuilds the rotation from the forward vector sent by the host.
                    _eye!.transform.rotation = World.SafeLook(e.Points[1], Vector3.forward, Vector3.down);
                    _floorAnchor = e.Points[2];
                }

                UpdateAuraSuppression();
                return;

            case AmbushOpenEvent:
                _mode = EyeStalkerMode.AmbushOpening;
                if (e.Ids.Length >= 1) _ambushIsFinal = e.Ids[0] != 0;
                UpdateAuraSuppression();
                // Only an opening younger than 1.05 s gets a sigil, timed from the event time with
                // the sent lead, 0.75 s by default.
                if (e.Points.Length >= 2 && e.Age < 1.05f)
                {
                    if (e.Points.Length >= 3)
                    {
                        _lookWorldPoint = e.Points[2];
                        _hasLookTarget = true;
                    }

                    _floorAnchor = e.Points[1];
                    StopSigil();
                    _activeSigil = Spawn<EyeStalkerSigil>("ambush sigil");
                    float lead = e.Values.Length >= 1 ? e.Values[0] : 0.75f;
                    _activeSigil.Begin(e.Points[0], e.Points[1], e.Time, lead, _ambushIsFinal);
                    NativeSounds.Play(
                        NativeSounds.Variant("eyestalker.open", () => _eye!.eyeAnim?.sfxSpawn, 1.32f, 1.12f),
                        e.Points[0],
                        1f);
                    return;
                }

                break;

            case AmbushWaveEvent:
                _mode = EyeStalkerMode.Ambushing;
                if (e.Ids.Length >= 2) _ambushIsFinal = e.Ids[1] != 0;
                UpdateAuraSuppression();
                if (e.Points.Length >= 2 && e.Ids.Length >= 1)
                {
                    _floorAnchor = e.Points[1];
                    // Id 0 marks the tell before a wave and spawns a short sigil if younger than
                    // 0.55 s; any other id spawns the wave itself.
                    if (e.Ids[0] == 0)
                    {
                        if (e.Age < 0.55f)
                        {
                            StopSigil();
                            _activeSigil = Spawn<EyeStalkerSigil>("wave pulse tell");
                            float lead = e.Values.Length >= 1 ? e.Values[0] : 0.42f;
                            _activeSigil.Begin(e.Points[0], e.Points[1], e.Time, lead, _ambushIsFinal);
                            NativeSounds.Play(
                                NativeSounds.Variant("eyestalker.pulse", () => _eye!.eyeAnim?.sfxBlink, 0.76f, 1.05f),
                                e.Points[0],
                                1f);
                            return;
                        }
                    }
                    else if (e.Age < 0.9862069f)
                    {
                        // The wave is kept in the list so StopWaves can destroy it on
                        // interruption, death or destroy.
                        StopSigil();
                        float speed = e.Values.Length >= 1 ? e.Values[0] : 8.5f;
                        var wave = Spawn<EyeStalkerWave>("energy wave");
                        wave.Begin(this, e.Points[0], e.Points[1], e.Time, speed, _ambushIsFinal);
                        _activeWaves.Add(wave);
                        NativeSounds.Play(
                            NativeSounds.Variant("eyestalker.wave", () => _eye!.eyeAnim?.sfxLaserBeam, 0.86f, 1.08f),
                            e.Points[0],
                            1f);
                        return;
                    }
                }

                break;

            case HurtFlinchEvent:
                if (e.Values.Length >= 1)
                {
                    _stalk = Mathf.Clamp(e.Values[0], 0f, 100f);
                }

                UpdateAuraSuppression();
                if (e.Age < 0.8f && e.Points.Length >= 1)
                {
                    NativeSounds.Play(
                        NativeSounds.Variant("eyestalker.pulse", () => _eye!.eyeAnim?.sfxBlink, 0.76f, 1.05f),
                        e.Points[0],
                        1f);
                    return;
                }

                break;

            case StalkRelocateEvent:
                // Relocation returns peers to stalking and clears both ambush flags; the vanish
                // sound plays at the old origin, not at the new ceiling.
                _mode = EyeStalkerMode.Stalking;
                _ambushIsFinal = false;
                _ambushIsTruckRoom = false;
                _hasLookTarget = false;
                if (e.Values.Length >= 1)
                {
                    _stalk = Mathf.Clamp(e.Values[0], 0f, 100f);
                }

                if (e.Points.Length >= 4)
                {
                    _eye!.transform.position = e.Points[1];
                    _eye!.transform.rotation = World.SafeLook(e.Points[2], Vector3.forward, Vector3.down);
                    _floorAnchor = e.Points[3];
                    if (e.Age < 1.0f)
                    {
                        NativeSounds.Play(
                            NativeSounds.Variant("eyestalker.vanish", () => _eye!.eyeAnim?.sfxDespawn, 1.24f, 0.98f),
                            e.Points[0],
                            1f);
                    }
                }

                UpdateAuraSuppression();
                break;
        }
    }

    /// <summary>
    /// Host reaction to positive damage. A dormant eye opens its ambush at once toward the nearest
    /// player, or else its floor anchor. A stalking eye adjusts the meter, tells peers to flinch
    /// and, once the rules say the accumulated damage calls for it, relocates with a 6 s meter
    /// lock. Other modes ignore damage.
    /// </summary>
    internal void OnDamaged(int damage)
    {
        if (!Host || !Active || damage <= 0)
        {
            return;
        }

        Guard("hurt response", () =>
        {
            if (_mode == EyeStalkerMode.DormantAmbush)
            {
                // Early pop before anyone reached the chamber: treat as immediate ambush.
                TrackNearestPlayer();
                var trigger = _hasLookTarget ? _lookWorldPoint : _floorAnchor;
                StartAmbushOpening(trigger, World.Now);
                return;
            }

            if (_mode == EyeStalkerMode.Stalking)
            {
                _stalk = EyeStalkerRules.StalkAfterHurt(_stalk, damage);
                _cumulativeStalkDamage += damage;
                Broadcast(HurtFlinchEvent, new[] { EyeOrigin }, null, new[] { _stalk });

                if (EyeStalkerRules.ShouldForceRelocateOnHurt(_cumulativeStalkDamage))
                {
                    _cumulativeStalkDamage = 0;
                    _nextStalkTickCooldownUntil = World.Now + 6d;
                    if (TryPickStalkCeiling(out var pos, out var rot, out var floor))
                    {
                        RelocateToStalkCeiling(pos, rot, floor);
                    }
                }
            }
        });
    }

    /// <summary>
    /// Suppression is decided by the rules from the dormant/warp and ambush mode groups and the
    /// meter.
    /// </summary>
    void UpdateAuraSuppression()
    {
        if (_aura == null)
        {
            return;
        }

        bool dormant = _mode == EyeStalkerMode.DormantAmbush || _mode == EyeStalkerMode.WarpOut;
        bool ambush = _mode == EyeStalkerMode.AmbushOpening || _mode == EyeStalkerMode.Ambushing;
        _aura.Suppressed = EyeStalkerRules.ShouldSuppressAura(dormant, ambush, _stalk);
    }

    /// <summary>
    /// The rig is hidden while dormant and wide open during opening, ambush and warp-out; the meter
    /// is passed as 0–1, so 65 becomes 0.65.
    /// </summary>
    void UpdateVisualRig(float dt)
    {
        if (_rig == null)
        {
            return;
        }

        bool hidden = _mode == EyeStalkerMode.DormantAmbush;
        bool wide = _mode == EyeStalkerMode.AmbushOpening || _mode == EyeStalkerMode.Ambushing || _mode == EyeStalkerMode.WarpOut;
        _rig.Animate(dt, hidden, wide, _stalk / 100f, _ambushIsFinal);
    }

    /// <summary>
    /// Turns the eye toward the current look target, clamped around its facing; relaxes it while dormant.
    /// </summary>
    internal void ApplyEyeLook()
    {
        if (_eye == null || _eye.eyeTransform == null)
        {
            return;
        }

        // While dormant the eye eases back to its rest rotation, covering 14·dt of the remaining
        // angle each frame, about a quarter at 60 fps.
        if (_mode == EyeStalkerMode.DormantAmbush)
        {
            _eye.eyeTransform.localRotation = Quaternion.Slerp(
                _eye.eyeTransform.localRotation,
                Quaternion.identity,
                14f * Time.deltaTime);
            return;
        }

        if (!_hasLookTarget)
        {
            return;
        }

        var dir = _lookWorldPoint - EyeOrigin;
        if (dir.sqrMagnitude <= 0.01f)
        {
            return;
        }

        // Limits the gaze to 38° around the eye's facing; the turn is capped at 260° per second,
        // so a full 38° swing takes about 0.15 s.
        var clamped = SemiFunc.ClampDirection(dir, _eye.transform.forward, 38f);
        if (clamped.sqrMagnitude <= 0.001f)
        {
            return;
        }

        _eye.eyeTransform.rotation = Quaternion.RotateTowards(
            _eye.eyeTransform.rotation,
            World.SafeLook(clamped, Vector3.up, _eye.transform.forward),
            260f * Time.deltaTime);
    }

    // ---- ceiling selection ----

    bool TryValidateCeiling(
        Vector3 probePoint,
        Vector3 excludeTubeCenter,
        float minTubePlanarDist,
        out Vector3 ceilingPos,
        out Quaternion ceilingRot,
        out Vector3 floorPos,
        bool allowLowCeiling = false,
        bool requireWideWaveClearance = true)
    {
        // Accepts a probe point only if a downward-facing surface lies above it, the spot just off
        // that surface is free, a floor lies below within a height window of the probe, the floor
        // has open space sideways, and no other ceiling eye is within 2.2 m. A non-zero tube
        // center with a positive distance also rejects probes and ceilings closer than that
        // horizontally. The outputs stay default unless true is returned.
        ceilingPos = default;
        ceilingRot = default;
        floorPos = default;

        if (excludeTubeCenter != Vector3.zero && minTubePlanarDist > 0f)
        {
            float dx = probePoint.x - excludeTubeCenter.x;
            float dz = probePoint.z - excludeTubeCenter.z;
            if ((dx * dx + dz * dz) < minTubePlanarDist * minTubePlanarDist)
            {
                return false;
            }
        }

        // Extraction rooms are often short: the low-ceiling pose uses a smaller start offset, a lower hit gate
        // and a shorter minimum floor distance.
        float upProbe    = allowLowCeiling ? 30f : 24f;
        float minUp      = allowLowCeiling ? 0.65f : 1.1f;
        float nudge      = allowLowCeiling ? 0.24f : 0.36f;
        float clearR     = allowLowCeiling ? 0.14f : 0.2f;
        float floorTrace = allowLowCeiling ? 1.45f : 1.85f;

        // Casts a 0.12 m sphere upward from 0.35 m above the probe in low mode or 0.65 m
        // otherwise.
        if (!Physics.SphereCast(
                probePoint + Vector3.up * (allowLowCeiling ? 0.35f : 0.65f),
                0.12f, Vector3.up, out var ceilingHit,
                upProbe, Layers.Default, QueryTriggerInteraction.Ignore))
        {
            return false;
        }

        // The hit must face down (normal y at most -0.55, within about 57° of straight down) and
        // lie at least 1.1 m along the cast, or 0.65 m in low mode.
        if (ceilingHit.normal.y > -0.55f || ceilingHit.distance < minUp)
        {
            return false;
        }

        if (excludeTubeCenter != Vector3.zero && minTubePlanarDist > 0f)
        {
            float dx = ceilingHit.point.x - excludeTubeCenter.x;
            float dz = ceilingHit.point.z - excludeTubeCenter.z;
            if ((dx * dx + dz * dz) < minTubePlanarDist * minTubePlanarDist)
            {
                return false;
            }
        }

        // The candidate sits 0.36 m out from the surface (0.24 m low) and needs a free sphere of
        // 0.2 m (0.14 m low) there.
        var candidatePos = ceilingHit.point + ceilingHit.normal * nudge;
        if (Physics.CheckSphere(candidatePos, clearR, Layers.Default, QueryTriggerInteraction.Ignore))
        {
            return false;
        }

        // A real ceiling has a floor below it.
        var downHits = Physics.RaycastAll(
            candidatePos,
            Vector3.down,
            maxDistance: upProbe + 2f,
            Layers.Default,
            QueryTriggerInteraction.Ignore);
        float best = float.MaxValue;
        RaycastHit floorHit = default;
        bool found = false;
        for (int i = 0; i < downHits.Length; i++)
        {
            var h = downHits[i];
            if (h.collider == null)
            {
                continue;
            }

            if (Root != null && h.collider.transform.IsChildOf(Root))
            {
                continue;
            }

            // Floor hits closer than 1.85 m (1.45 m low) or steeper than about 57° are skipped, as
            // are this enemy's own colliders.
            if (h.distance < floorTrace || h.normal.y < 0.55f)
            {
                continue;
            }

            if (h.distance < best)
            {
                best = h.distance;
                floorHit = h;
                found = true;
            }
        }

        if (!found)
        {
            return false;
        }

        // With the probe at y 0, the floor must lie between y 0.75 and y -2.2, or -3.5 in low
        // mode; a floor at -3 passes only in low mode.
        if (floorHit.point.y > probePoint.y + 0.75f || floorHit.point.y < probePoint.y - (allowLowCeiling ? 3.5f : 2.2f))
        {
            // Floor above the probe origin (bad mesh) or a very distant floor (open shaft).
            return false;
        }

        // Open floor around the wave origin: enough of the four horizontal directions must be clear.
        float wideClearance = requireWideWaveClearance ? 1.25f : 1f;
        // The strict form needs two of four 1.25 m rays clear at 0.65 m above the floor; the
        // relaxed form needs one of four 1 m rays.
        int wideNeeded = requireWideWaveClearance ? 2 : 1;
        var broadcastOrigin = floorHit.point + Vector3.up * 0.65f;
        int wideClear = 0;
        if (!World.Blocked(broadcastOrigin, broadcastOrigin + Vector3.forward * wideClearance, Root)) wideClear++;
        if (!World.Blocked(broadcastOrigin, broadcastOrigin + Vector3.back * wideClearance, Root)) wideClear++;
        if (!World.Blocked(broadcastOrigin, broadcastOrigin + Vector3.right * wideClearance, Root)) wideClear++;
        if (!World.Blocked(broadcastOrigin, broadcastOrigin + Vector3.left * wideClearance, Root)) wideClear++;
        if (wideClear < wideNeeded)
        {
            return false;
        }

        // Rejects ceilings within 2.2 m of another active ceiling eye in this eye's list.
        if (_eye!.otherEnemies != null)
        {
            for (int i = 0; i < _eye!.otherEnemies.Count; i++)
            {
                var other = _eye!.otherEnemies[i];
                if (other == null || other == _eye || !other.isActiveAndEnabled)
                {
                    continue;
                }

                if (Vector3.Distance(other.transform.position, ceilingHit.point) <= 2.2f)
                {
                    return false;
                }
            }
        }

        ceilingPos = ceilingHit.point;
        // Faces the eye along the surface normal, downward from the ceiling.
        ceilingRot = World.SafeLook(ceilingHit.normal, Vector3.forward, Vector3.down);
        floorPos = floorHit.point;
        return true;
    }

    /// <summary>
    /// Picks a ceiling in an extraction room and returns that room's module for entry detection.
    /// Per candidate it tries path points in the same room, then ring probes around the tube; after
    /// all candidates, any level path point nearest the first candidate's tube.
    /// </summary>
    bool TryPickExtractionCeiling(out Vector3 ceilingPos, out Quaternion ceilingRot, out Vector3 floorPos, out Module? module)
    {
        ceilingPos = default;
        ceilingRot = default;
        floorPos = default;
        module = null;

        // Prefer extraction points that are not complete and have no living player within 5 m;
        // candidates are tried in random order.
        var candidates = new List<(ExtractionPoint ep, bool notComplete, float distToLiveExtr)>();
        // Uses the round director's extraction list when it can be read, otherwise every active
        // ExtractionPoint in the scene.
        var extractionGos = (RoundDirector.instance != null
            ? Native.Read<List<GameObject>>(Native.RoundExtractionPoints, RoundDirector.instance)
            : null) ?? FindObjectsByType<ExtractionPoint>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).Select(e => e != null ? e.gameObject : null).ToList()!;
        // Drops null objects and objects without an ExtractionPoint.
        var extractionPoints = extractionGos.Select(go => go != null ? go!.GetComponent<ExtractionPoint>() : null).Where(e => e != null).ToList();

        foreach (var ep in extractionPoints)
        {
            if (ep == null)
            {
                continue;
            }

            // A missing state hook yields null, which the pattern below counts as not complete.
            var state = Native.ExtractionState?.GetValue(ep);
            bool isComplete = state is ExtractionPoint.State s && s == ExtractionPoint.State.Complete;
            // Stays infinite with no living players, so every point then passes the 5 m filter.
            float distLive = float.PositiveInfinity;
            foreach (var player in World.Players)
            {
                if (World.Alive(player))
                {
                    distLive = Mathf.Min(distLive, Vector3.Distance(World.Chest(player), ep.transform.position));
                }
            }

            candidates.Add((ep, !isComplete, distLive));
        }

        if (candidates.Count == 0)
        {
            return false;
        }

        // Incomplete points are preferred; if all are complete, all stay. Points with a living
        // player within 5 m are then dropped unless that would drop every one, so ordered is never
        // empty.
        var preferred = candidates.Where(c => c.notComplete).ToList();
        if (preferred.Count == 0)
        {
            preferred = candidates;
        }

        var nearbyExclusion = preferred.Where(c => c.distToLiveExtr > 5f).ToList();
        var ordered = nearbyExclusion.Count > 0 ? nearbyExclusion : preferred;
        // Fisher–Yates shuffle: each swap picks j from 0..i, giving every order an equal chance.
        for (int i = ordered.Count - 1; i > 0; i--)
        {
            int j = UnityEngine.Random.Range(0, i + 1);
            (ordered[j], ordered[i]) = (ordered[i], ordered[j]);
        }

        var levelPoints = LevelGenerator.Instance?.LevelPathPoints;
        foreach (var (ep, _, _) in ordered)
        {
            var epMod = ep.GetComponentInParent<Module>();
            var tubeCenter = ep.platform != null ? ep.platform!.position : ep.transform.position;

            if (epMod != null && levelPoints != null)
            {
                var sameRoomPts = levelPoints.Where(lp => lp != null && lp!.Room != null && lp!.Room!.Module == epMod).ToList();
                // Same-room path points within 12 m of the tube are tried in shuffled order, then
                // farther ones from nearest outward.
                var tubeRing = sameRoomPts.Where(lp => Vector3.Distance(lp!.transform.position, tubeCenter) <= 12f)
                    .ToList();
                for (int i = tubeRing.Count - 1; i > 0; i--)
                {
                    int j = UnityEngine.Random.Range(0, i + 1);
                    (tubeRing[j], tubeRing[i]) = (tubeRing[i], tubeRing[j]);
                }

                var spread = sameRoomPts.Where(lp => Vector3.Distance(lp!.transform.position, tubeCenter) > 12f)
                    .OrderBy(lp => (lp!.transform.position - tubeCenter).sqrMagnitude);

                foreach (var lp in tubeRing.Concat(spread))
                {
                    // Keeps 2 m of horizontal clearance from the tube and allows low ceilings.
                    if (TryValidateCeiling(lp!.transform.position, tubeCenter, minTubePlanarDist: 2f,
                            out ceilingPos, out ceilingRot, out floorPos, allowLowCeiling: true))
                    {
                        module = epMod;
                        return true;
                    }
                }
            }

            // Outward rings around the tube.
            foreach (float ring in new[] { 2.8f, 3.8f, 4.8f, 6.0f, 2.2f })
            {
                // Each ring radius is probed in eight 45° steps from a random start; a start of 3
                // tries 135°, 180°, and so on, ending at 90°.
                int startAngle = UnityEngine.Random.Range(0, 8);
                for (int r = 0; r < 8; r++)
                {
                    float a = (startAngle + r) % 8 * (Mathf.PI / 4f);
                    var probe = tubeCenter + new Vector3(Mathf.Cos(a) * ring, 0.1f, Mathf.Sin(a) * ring);
                    if (TryValidateCeiling(probe, tubeCenter, minTubePlanarDist: 1.85f,
                            out ceilingPos, out ceilingRot, out floorPos, allowLowCeiling: true))
                    {
                        module = epMod;
                        return true;
                    }
                }
            }
        }

        // At least one candidate exists here, so the first one can always be taken.
        if (levelPoints != null)
        {
            // Last resort: any path point in the level, nearest to the first candidate's tube first.
            var (bestEp, _, _) = ordered[0];
            var epMod = bestEp.GetComponentInParent<Module>();
            var tubeCenter = bestEp.platform != null ? bestEp.platform!.position : bestEp.transform.position;
            foreach (var lp in levelPoints.Where(lp => lp != null)
                         .OrderBy(lp => (lp!.transform.position - tubeCenter).sqrMagnitude))
            {
                if (TryValidateCeiling(lp!.transform.position, tubeCenter, minTubePlanarDist: 1.85f,
                        out ceilingPos, out ceilingRot, out floorPos, allowLowCeiling: true))
                {
                    // The first candidate's module is used only when the winning path point has no
                    // room module.
                    module = lp!.Room?.Module ?? epMod;
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Picks a ceiling in or near the truck room through three tiers and a final stalk-ceiling
    /// fallback, recording which tier won in LastTruckPickDetail.
    /// </summary>
    bool TryPickTruckCeiling(out Vector3 ceilingPos, out Quaternion ceilingRot, out Vector3 floorPos, out Module? module)
    {
        ceilingPos = default;
        ceilingRot = default;
        floorPos = default;
        module = null;

        var safety = TruckSafetySpawnPoint.instance;
        var lg = LevelGenerator.Instance;
        var levelPoint = lg != null ? lg!.LevelPathTruck : null;
        // The start module comes from the truck path point's room, else the safety spawn's parent
        // module, else a StartRoom.
        Module? startModule = (levelPoint != null ? levelPoint!.Room?.Module : null)
                              ?? (safety != null ? safety!.GetComponentInParent<Module>() : null)
                              ?? FindFirstObjectByType<StartRoom>()?.GetComponent<Module>();

        // A zero anchor turns off the distance filters, the anchor rings and tier 3 below.
        var truckAnchor = levelPoint != null
            ? levelPoint!.transform.position
            : safety != null
                ? safety!.transform.position
                : Vector3.zero;

        // Tier 1 — path points in the start room / truck module: non-truck points near the truck first
        // (shuffled), then farther ones, then the truck points themselves.
        if (lg?.LevelPathPoints != null)
        {
            var truckModulePts = lg!.LevelPathPoints.Where(lp =>
                    lp != null && (Native.Get(Native.LevelPointInStartRoom, lp, false) ||
                                   (startModule != null && lp!.Room?.Module == startModule)))
                .ToList();

            // Without an anchor every non-truck point counts as adjacent and the farther group
            // stays empty.
            var adjacent = truckModulePts.Where(lp => !lp!.Truck &&
                                                      (truckAnchor == Vector3.zero ||
                                                       Vector3.Distance(lp!.transform.position, truckAnchor) <= 14f))
                .ToList();
            for (int i = adjacent.Count - 1; i > 0; i--)
            {
                int j = UnityEngine.Random.Range(0, i + 1);
                (adjacent[j], adjacent[i]) = (adjacent[i], adjacent[j]);
            }

            var farther = truckModulePts.Where(lp => !lp!.Truck && truckAnchor != Vector3.zero &&
                                                     Vector3.Distance(lp!.transform.position, truckAnchor) > 14f)
                .OrderBy(lp => (lp!.transform.position - truckAnchor).sqrMagnitude);

            var truckPts = truckModulePts.Where(lp => lp!.Truck)
                .OrderBy(lp => truckAnchor != Vector3.zero ? (lp!.transform.position - truckAnchor).sqrMagnitude : 0f);

            var ordered = adjacent.Concat(farther).Concat(truckPts).ToList();
            // Every tier-1 point is tried first with the strict wide-clearance test, then again
            // with the relaxed one.
            foreach (bool wide in new[] { true, false })
            {
                foreach (var lp in ordered)
                {
                    if (TryValidateCeiling(lp!.transform.position, Vector3.zero, 0f,
                            out ceilingPos, out ceilingRot, out floorPos, allowLowCeiling: true,
                            requireWideWaveClearance: wide))
                    {
                        module = startModule ?? lp!.Room?.Module;
                        LastTruckPickDetail = $"Tier1(wide={wide},startPts={truckModulePts.Count},lvl={lg?.Level?.name ?? "null"})";
                        return true;
                    }
                }
            }
        }

        // Tier 2 — rings around the truck anchor and the truck safety spawn point.
        var anchors = new List<Vector3>();
        if (truckAnchor != Vector3.zero)
        {
            anchors.Add(truckAnchor);
        }

        // The safety spawn is a second ring anchor only if it is more than 1.5 m from the truck
        // anchor; when it already is the anchor the distance is 0 and it is not added twice.
        if (safety != null && Vector3.Distance(safety.transform.position, truckAnchor) > 1.5f)
        {
            anchors.Add(safety.transform.position);
        }

        foreach (var anchor in anchors)
        {
            foreach (float ring in new[] { 2.5f, 4.2f, 6.2f, 8.5f, 11f, 14f, 0f })
            {
                // Radius 0 comes last and probes the anchor itself.
                if (ring == 0f)
                {
                    if (TryValidateCeiling(anchor, Vector3.zero, 0f,
                            out ceilingPos, out ceilingRot, out floorPos, allowLowCeiling: true,
                            requireWideWaveClearance: false))
                    {
                        module = startModule;
                        LastTruckPickDetail = $"Tier2(r=0.0,lvl={(lg?.Level?.name ?? "null")})";
                        return true;
                    }

                    continue;
                }

                // Twelve 30° steps per ring from a random start.
                int startAngle = UnityEngine.Random.Range(0, 12);
                for (int r = 0; r < 12; r++)
                {
                    float a = (startAngle + r) % 12 * (Mathf.PI / 6f);
                    var probe = anchor + new Vector3(Mathf.Cos(a) * ring, 0f, Mathf.Sin(a) * ring);
                    if (TryValidateCeiling(probe, Vector3.zero, 0f,
                            out ceilingPos, out ceilingRot, out floorPos, allowLowCeiling: true,
                            requireWideWaveClearance: false))
                    {
                        module = startModule;
                        LastTruckPickDetail = $"Tier2(r={ring:F1},lvl={lg?.Level?.name ?? "null"})";
                        return true;
                    }
                }
            }
        }

        // Tier 3 — any path point in the level, nearest to the truck anchor first.
        if (lg?.LevelPathPoints != null && truckAnchor != Vector3.zero)
        {
            // Tries every level path point nearest the anchor first, with relaxed checks and no
            // cap on attempts.
            var nearest = lg!.LevelPathPoints.Where(lp => lp != null)
                .OrderBy(lp => (lp!.transform.position - truckAnchor).sqrMagnitude)
                .ToList();
            foreach (var lp in nearest)
            {
                if (TryValidateCeiling(lp!.transform.position, Vector3.zero, 0f,
                        out ceilingPos, out ceilingRot, out floorPos, allowLowCeiling: true,
                        requireWideWaveClearance: false))
                {
                    module = lp!.Room?.Module ?? startModule;
                    LastTruckPickDetail = $"Tier3(lpDist={Vector3.Distance(lp!.transform.position, truckAnchor):F1},lvl={lg?.Level?.name ?? "null"})";
                    return true;
                }
            }
        }

        // Last resort: a regular stalk ceiling.
        if (TryPickStalkCeiling(out ceilingPos, out ceilingRot, out floorPos))
        {
            module = startModule;
            LastTruckPickDetail = $"FallbackStalk(lvl={lg?.Level?.name ?? "null"})";
            return true;
        }

        LastTruckPickDetail = $"None(lvl={lg?.Level?.name ?? "null"})";
        return false;
    }

    /// <summary>
    /// Picks an ordinary ceiling for stalking. Path points in truck, start or extraction areas and
    /// those within 4 m of the eye are excluded; if none remain, any point over 2 m away is used.
    /// With living players, points 6.5–30 m from the nearest one are preferred when any exist. Up
    /// to 20 shuffled points are tried with the strict validator.
    /// </summary>
    bool TryPickStalkCeiling(out Vector3 ceilingPos, out Quaternion ceilingRot, out Vector3 floorPos, bool preferredNearPlayer = true)
    {
        ceilingPos = default;
        ceilingRot = default;
        floorPos = default;

        var paths = LevelGenerator.Instance?.LevelPathPoints;
        if (paths == null || paths.Count == 0)
        {
            return false;
        }

        var currentPos = _eye!.transform.position;
        // Chest points of living players, used for the preferred-distance filter.
        var living = World.Players.Where(World.Alive).Select(World.Chest).ToList();

        var pool = paths.Where(lp => lp != null && !lp!.Truck &&
                                     !(lp.Room != null && (lp.Room.Extraction || lp.Room.Truck)) &&
                                     !Native.Get(Native.LevelPointInStartRoom, lp, false) &&
                                     Vector3.Distance(lp!.transform.position, currentPos) > 4f).ToList();
        if (pool.Count == 0)
        {
            pool = paths.Where(lp => lp != null && Vector3.Distance(lp!.transform.position, currentPos) > 2f).ToList();
        }

        if (pool.Count == 0)
        {
            return false;
        }

        if (preferredNearPlayer && living.Count > 0)
        {
            var near = pool.Where(lp =>
            {
                // Distance to the closest living player; a point 5 m from one player and 20 m from
                // another is dropped because its nearest is 5 m.
                float d = living.Min(p => Vector3.Distance(lp!.transform.position, p));
                return d >= 6.5f && d <= 30f;
            }).ToList();
            if (near.Count > 0)
            {
                pool = near;
            }
        }

        for (int i = pool.Count - 1; i > 0; i--)
        {
            int j = UnityEngine.Random.Range(0, i + 1);
            (pool[j], pool[i]) = (pool[i], pool[j]);
        }

        // Caps validator calls, each made of several physics queries, at 20 per pick.
        int tries = Mathf.Min(20, pool.Count);
        for (int i = 0; i < tries; i++)
        {
            if (TryValidateCeiling(pool[i]!.transform.position, Vector3.zero, 0f, out ceilingPos, out ceilingRot, out floorPos, allowLowCeiling: false, requireWideWaveClearance: true))
            {
                return true;
            }
        }

        return false;
    }

    // ---- visual cleanup ----

    void StopSigil()
    {
        // Deactivates before Destroy so the sigil stops showing at once, since Unity completes
        // Destroy at the end of the frame.
        if (_activeSigil != null)
        {
            _activeSigil!.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(_activeSigil!.gameObject);
            _activeSigil = null;
        }
    }

    /// <summary>
    /// Destroys every wave still alive, skips entries already destroyed, then empties the list.
    /// </summary>
    void StopWaves()
    {
        for (int i = 0; i < _activeWaves.Count; i++)
        {
            if (_activeWaves[i] != null)
            {
                _activeWaves[i]!.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(_activeWaves[i]!.gameObject);
            }
        }

        _activeWaves.Clear();
    }

    /// <summary>
    /// Cancels visuals and falls back to stalking. An interrupted opening, ambush or warp-out loses
    /// the whole meter; any other mode halves it, so 80 becomes 40. The anchor is recast on the
    /// next tick.
    /// </summary>
    protected override void Interrupted()
    {
        _wasPausedOrSpawn = true;
        StopSigil();
        StopWaves();
        if (_mode == EyeStalkerMode.AmbushOpening || _mode == EyeStalkerMode.Ambushing || _mode == EyeStalkerMode.WarpOut)
        {
            _stalk = 0f;
        }
        else
        {
            _stalk *= 0.5f;
        }

        _mode = EyeStalkerMode.Stalking;
        _wavesRemaining = 0;
        _waveTellSent = false;
        _hasLookTarget = false;
        UpdateAuraSuppression();
    }

    /// <summary>
    /// Death listener: removes sigil and waves, suppresses the aura and deactivates the rig, inside
    /// a guard.
    /// </summary>
    void OnDeath()
    {
        Guard("eyestalker death", () =>
        {
            StopSigil();
            StopWaves();
            if (_aura != null)
            {
                _aura!.Suppressed = true;
            }

            _rig?.ApplyActive(false);
        });
    }

    /// <summary>
    /// Restores a fresh stalking state, reactivates the rig and marks the anchor for recasting on
    /// the next tick.
    /// </summary>
    internal void NewLife()
    {
        Guard("eyestalker respawn", () =>
        {
            StopSigil();
            StopWaves();
            _stalk = 0f;
            _secondsSinceSeen = 0f;
            _cumulativeStalkDamage = 0;
            _mode = EyeStalkerMode.Stalking;
            _ambushIsFinal = false;
            _ambushIsTruckRoom = false;
            _ambushModule = null;
            _hasLookTarget = false;
            _wavesRemaining = 0;
            _wavesEmitted = 0;
            _waveTellSent = false;
            _wasPausedOrSpawn = true;
            _rig?.ApplyActive(true);
            UpdateAuraSuppression();
        });
    }

    /// <summary>
    /// Unhooks the death listener, destroys any sigil and waves, and disposes the rig.
    /// </summary>
    void OnDestroy()
    {
        if (Health != null)
        {
            Health.onDeathStart.RemoveListener(OnDeath);
        }

        StopSigil();
        StopWaves();
        _rig?.Dispose();
    }
}
