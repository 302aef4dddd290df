/*
 * Turns a Bowtie enemy's cry into a gravity well that pulls nearby players and loose valuables,
 * items and carts toward it, then hurls the gathered objects at players. Tick reads the Bowtie
 * state on every peer, but only the host begins or releases a cast, by broadcasting numbered
 * events (0 clear, 1 gather, 2 tether, 3 release, 4 death) whose values are clamped before sending
 * and range-checked again in OnEvent. During a tether, FixedUpdate has each peer pull its own
 * local player, while only the host scans for objects and shoves them. Harmony prefixes on the
 * Bowtie's hurt, death and spawn hooks stop the cast and arm or reset the death pulse.
 */
using System.Collections.Generic;
using Lorrato.MergedEnemyMod;
using Lorrato.MutantEnemies.Core;
using UnityEngine;
using UnityEngine.Audio;

namespace Lorrato.MutantEnemies.Mutations;

public class Singularity : Mutation
{
    private EnemyBowtie _bowtie; private EnemyBowtie.State _lastState;
    private bool _seenState, _suppressYell;
    private int _mode; // 1 gather, 2 tether, 3 release
    private double _started, _queryAt;
    private float _radius, _pull, _orbit, _launch, _impact;
    /// <summary>
    /// Objects held by the current tether, filled only by the host's scans; Release throws each
    /// eligible one, and the release event handler empties the set.
    /// </summary>
    private readonly HashSet<PhysGrabObject> _captured = new();
    private readonly List<PhysGrabObject> _remove = [];
    private readonly List<PlayerAvatar> _targets = [];
    /// <summary>
    /// Reused buffer for the overlap query; colliders beyond 192 in one scan are not seen.
    /// </summary>
    private readonly Collider[] _overlap = new Collider[192];
    private readonly HashSet<PhysGrabObject> _unique = [];
    /// <summary>
    /// A local player within CoreRadius of the center takes CoreDamage at most once per CoreEvery
    /// seconds; the release burst deals BurstDamage within BurstRadius.
    /// </summary>
    internal const float CoreRadius = 2.4f, CoreEvery = 0.6f, BurstRadius = 4.5f;
    internal const int CoreDamage = 6, BurstDamage = 15;
    private double _coreNext; private SingularityField _field;
    internal SingularityDeathPulse DeathPulse { get; private set; }
    /// <summary>
    /// _deathSent keeps the host from broadcasting the death event twice; _deathReceived keeps each
    /// peer from building a second pulse. ResetDeath clears both.
    /// </summary>
    private bool _deathSent, _deathReceived;
    internal int Mode => _mode;
    internal int CapturedCount => _captured.Count;
    internal SingularityField Field => _field;
    internal Vector3 Center => Enemy != null ? Enemy.CenterTransform.position : transform.position;
    internal Vector3 BodyForward
    {
        get
        {
            var body = Native.Read<EnemyRigidbody>(Native.EnemyBody, Enemy);
            return body is not null ? body.transform.forward : transform.forward;
        }
    }
    internal Transform OwnerRoot => Root;
    /// <summary>
    /// Picks the first candidate Bowtie sound in the stage's list that has at least one non-null
    /// clip: stage 1 prefers the long-move sound, 2 the yell start, 3 the yell end, and any other
    /// stage falls back to the loop sounds. Returns null when no candidate has a clip.
    /// </summary>
    internal Sound Cue(int stage)
    {
        var a = _bowtie.anim;
        foreach (var s in stage == 1
                     ? new[] { a.moveLongSound, a.noticeSound, a.yellStartSoundGlobal }
                     : stage == 2
                         ? new[] { a.yellStartSound, a.yellStartSoundGlobal, a.noticeSound }
                         : stage == 3
                             ? new[] { a.yellEndSound, a.yellEndSoundGlobal, a.landSound }
                             : new[] { a.GroanLoopSound, a.YellLoopSound, a.YellLoopSoundGlobal,
                                 a.GetComponent<EnemyBowtieBatAudio>()?.batLoop })
            if (s?.Sounds != null)
                foreach (var c in s.Sounds) if (c != null) return s;
        return null;
    }
    public override string MutationName => "Singularity";
    internal int CoreHits { get; private set; }
    internal int BurstHits { get; private set; }
    protected override Color? AuraColor => new(0.35f, 0.05f, 0.75f);
    protected override void Setup()
    {
        _bowtie = GetComponent<EnemyBowtie>();
        PonyDeathProjection.Prewarm(gameObject.scene, transform.position);
        NativeSounds.Preload("singularity.gather", () => Cue(1), 0.65f, 0.38f);
        NativeSounds.Preload("singularity.engage", () => Cue(2), 0.65f, 0.38f);
        NativeSounds.Preload("singularity.release", () => Cue(3), 0.7f, 0.65f);
        // The listener is removed again in OnDestroy.
        if (Health != null) Health.onDeathStart.AddListener(BeginDeath);
    }
    /// <summary>
    /// Called from the spawn prefix so a respawned enemy can send and receive a fresh death pulse.
    /// </summary>
    internal void ResetDeath() { _deathSent = _deathReceived = false; DeathPulse = null; }
    internal void BeginDeath()
    {
        // Only the host sends the death event, and only once until ResetDeath.
        if (!Host || _deathSent || Faulted || Health == null) return;
        Guard("death collapse", () =>
        {
            _deathSent = true; StopCast();
            var a = NativeSounds.EnemyPart<EnemySnatcher>() ??
                    throw new System.InvalidOperationException("Native Pony death effects unavailable.");
            // Reads the freeze time from EnemyHealth by reflection; a non-float result falls back
            // to 0.2 seconds, and any value is clamped into 0 to 2 so it passes the check in
            // OnEvent.
            var freeze = HarmonyLib.AccessTools.Field(typeof(EnemyHealth), "deathFreezeTime").GetValue(Health) is float t
                ? Mathf.Clamp(t, 0, 2) : 0.2f;
            // Payload order is freeze, death time, pull radius, zap speed; each clamp matches the
            // range OnEvent accepts for kind 4, so an out-of-range setting cannot make peers drop
            // the event.
            Broadcast(4, [Center, BodyForward],
                null,
                [freeze, Mathf.Clamp(a.deathTime, .2f, 3),
                 Mathf.Clamp(Lorrato.MergedEnemyMod.Plugin.SingularityPullRadius.Value, .5f, 40),
                 Mathf.Clamp(a.deathZapSpeed.y, 1, 20)]);
        });
    }
    protected override void Tick()
    {
        var s = _bowtie.currentState;
        // A state counts as changed on the first tick, so an enemy already in MoveLong starts a
        // gather.
        var changed = !_seenState || _lastState != s;
        _seenState = true; _lastState = s;
        // Leaving Notice lifts the suppression set by StopCast, so the next cry can tether again.
        if (s != EnemyBowtie.State.Notice) _suppressYell = false;
        if (Host)
        {
            // Gather fires only on entering MoveLong; tether is rebroadcast each tick while in
            // Notice until the event sets mode 2, unless a stop during Notice suppressed it.
            // Leaving Notice from a tether releases only on landing, otherwise it cancels.
            if (changed && s == EnemyBowtie.State.MoveLong) Begin(1);
            else if (s == EnemyBowtie.State.Notice && _mode != 2 && !_suppressYell) Begin(2);
            else if (_mode == 2 && s != EnemyBowtie.State.Notice)
            {
                if (s == EnemyBowtie.State.Land) Release();
                else StopCast();
            }
            else if (_mode == 1 && s != EnemyBowtie.State.MoveLong
                     && s != EnemyBowtie.State.Notice) StopCast();
        }
        // Runs on every peer; the field animates from the time elapsed since the event's start.
        if (_field != null) _field.Animate(Center, BodyForward, _mode, (float)(World.Now - _started));
        // The release state lasts 0.55 seconds before the cast is cleared.
        if (_mode == 3 && World.Now - _started > 0.55) ClearCast();
    }
    private void Begin(int mode)
    {
        // Values are pull radius, pull force, orbit force, launch force and impact multiplier,
        // clamped to the same ranges OnEvent checks.
        Broadcast(mode, null, null,
            [
                Mathf.Clamp(Lorrato.MergedEnemyMod.Plugin.SingularityPullRadius.Value, 0.5f, 40),
                Mathf.Clamp(Lorrato.MergedEnemyMod.Plugin.SingularityPullForce.Value, 0, 100),
                Mathf.Clamp(Lorrato.MergedEnemyMod.Plugin.SingularityOrbitForce.Value, 0, 100),
                Mathf.Clamp(Lorrato.MergedEnemyMod.Plugin.SingularityLaunchForce.Value, 1, 100),
                Mathf.Clamp(Lorrato.MergedEnemyMod.Plugin.SingularityImpactMultiplier.Value, 1, 30)
            ]);
    }
    protected override void OnEvent(in MutationEvent e)
    {
        // Kind 0 is the stop signal that StopCast broadcasts from the host.
        if (e.Kind == 0) { ClearCast(); return; }
        if (e.Kind == 4)
        {
            // Rejects a repeat, a malformed payload, or an event more than 5 seconds old or more
            // than 1 second ahead.
            if (_deathReceived || e.Points.Length != 2 || e.Values.Length != 4 ||
                e.Age < -1 || e.Age > 5 || e.Values[0] is < 0 or > 2 ||
                e.Values[1] is < 0.2f or > 3 || e.Values[2] is < 0.5f or > 40 ||
                e.Values[3] is < 1 or > 20) return;
            _deathReceived = true; ClearCast();
            // The pulse is given the event's send time plus the freeze delay as its start, not the
            // time of arrival.
            DeathPulse = SingularityDeathPulse.Create(this, _bowtie.anim.transform,
                e.Points[0], e.Points[1], e.Time + e.Values[0], e.Values[1],
                e.Values[2], e.Values[3]);
            return;
        }
        // Cast events are ignored while inactive or stunned, or outside the -1 to 6 second age
        // window.
        if (!Active || Enemy == null || Enemy.IsStunned() || e.Age > 6 || e.Age < -1) return;
        if (e.Kind is 1 or 2)
        {
            // A tether event is dropped on a peer whose Bowtie is no longer in Notice.
            if (_suppressYell || e.Kind == 2 && _bowtie.currentState != EnemyBowtie.State.Notice)
                return;
            if (e.Values.Length != 5 || e.Values[0] is < .5f or > 40 ||
                e.Values[1] is < 0 or > 100 || e.Values[2] is < 0 or > 100 ||
                e.Values[3] is < 1 or > 100 || e.Values[4] is < 1 or > 30) return;
            // Any previous cast and its field are cleared first, and a _queryAt of 0 lets the
            // host's first object scan run on the next physics step.
            ClearCast(); _mode = e.Kind; _started = e.Time; _queryAt = 0;
            _radius = e.Values[0]; _pull = e.Values[1]; _orbit = e.Values[2];
            _launch = e.Values[3]; _impact = e.Values[4];
            _field = Spawn<SingularityField>("faceted gravity well");
            _field.Build(this, _radius); _field.Animate(Center, BodyForward, _mode, e.Age);
            // Copies the kind into a local for the sound callback.
            var mode = e.Kind;
            NativeSounds.Play(NativeSounds.Variant(
                mode == 1 ? "singularity.gather" : "singularity.engage",
                () => Cue(mode),
                .65f, .38f), Center);
        }
        else if (e.Kind == 3 && _mode == 2)
        {
            _mode = 3; _started = e.Time; _field?.Release();
            NativeSounds.Play(NativeSounds.Variant("singularity.release", () => Cue(3), .7f, .65f),
                Center);
            // Every peer empties its captured set; the burst runs only when the event is under a
            // second old.
            _captured.Clear(); if (e.Age < 1) Burst();
        }
    }
    private void FixedUpdate()
    {
        // Pull runs only during a tether while the Bowtie is still in Notice, and stops 5.5
        // seconds after it began.
        if (!Active || Enemy == null || Enemy.IsStunned() || _mode != 2 ||
            _bowtie.currentState != EnemyBowtie.State.Notice || World.Now - _started > 5.5) return;
        Guard("gravity", Pull);
    }
    private void Pull()
    {
        var center = Center;
        foreach (var player in World.Players)
        {
            // Each peer pushes only its own player, using the tumble body while tumbling and the
            // controller body otherwise.
            if (!World.Alive(player) || !World.IsLocal(player)) continue;
            var tumbling = Native.Get(Native.PlayerTumbling, player);
            var rb = tumbling ? FusionShared.GetPlayerPhysGrabObject(player)?.rb : PlayerController.instance?.rb;
            if (rb == null || rb.isKinematic) continue;
            var delta = center - World.Chest(player);
            float dist = delta.magnitude;
            if (dist <= .1f || dist > _radius || World.Blocked(center, World.Chest(player), Root)) continue;
            // The pull grows toward the center: the factor is 0.45 at the edge and 1.15 at the
            // center; with radius 10 and distance 5 it is 0.8, so a pull of 20 gives an
            // acceleration of 16.
            rb.AddForce(delta.normalized * _pull * Mathf.Lerp(.45f, 1.15f, 1 - dist / _radius), ForceMode.Acceleration);
            // One timer covers all players in the loop, so core damage is dealt at most once per
            // 0.6 seconds.
            if (dist <= CoreRadius && World.Now >= _coreNext)
            {
                _coreNext = World.Now + CoreEvery; CoreHits++; World.Hurt(player, CoreDamage, Enemy);
            }
        }
        // Only the host scans for objects, at most every 0.08 seconds, first dropping captured
        // objects that became ineligible.
        if (!Host || World.Now < _queryAt) return;
        _queryAt = World.Now + .08; _remove.Clear();
        foreach (var obj in _captured) if (!Eligible(obj, center)) _remove.Add(obj);
        foreach (var obj in _remove) _captured.Remove(obj);
        int count = Physics.OverlapSphereNonAlloc(center, _radius, _overlap,
            Layers.PhysGrabObject, QueryTriggerInteraction.Ignore);
        _unique.Clear();
        for (int j = 0; j < count; j++)
        {
            var obj = _overlap[j]?.GetComponentInParent<PhysGrabObject>();
            // _unique skips an object met through a second collider; once 48 are captured, new
            // objects are skipped, but those already captured keep getting pushed.
            if (obj == null || !_unique.Add(obj) || !Eligible(obj, center) ||
                !_captured.Contains(obj) && _captured.Count >= 48) continue;
            _captured.Add(obj);
            var toward = (center - obj.rb.worldCenterOfMass).normalized;
            obj.OverrideZeroGravity(.12f);
            // Each scan adds a velocity change of 0.08 times the inward pull plus a horizontal
            // sideways orbit: with pull 20 and orbit 10 that is 1.6 inward and 0.8 sideways. The
            // 0.12 second zero-gravity override outlasts the 0.08 second scan interval.
            obj.rb.AddForce((toward * _pull + Vector3.Cross(Vector3.up, toward).normalized * _orbit) * .08f, ForceMode.VelocityChange);
        }
    }
    /// <summary>
    /// Only unheld, non-kinematic valuables, items and carts count, never enemy bodies, player
    /// parts or dolls, and only within the radius with a clear line to the center.
    /// </summary>
    private bool Eligible(PhysGrabObject obj, Vector3 center)
        => obj != null && obj.isActiveAndEnabled && obj.rb != null && !obj.rb.isKinematic &&
           !obj.grabbed && obj.GetComponent<EnemyRigidbody>() == null &&
           obj.GetComponent<PlayerTumble>() == null &&
           obj.GetComponentInParent<PlayerAvatar>() == null &&
           obj.GetComponent<RobeDoll>() == null &&
           (obj.GetComponentInParent<ValuableObject>() != null || obj.GetComponent<ItemAttributes>() != null || obj.GetComponent<PhysGrabCart>() != null) &&
           Vector3.Distance(center, obj.rb.worldCenterOfMass) <= _radius &&
           !World.Blocked(center, obj.rb.worldCenterOfMass, Root);
    private void Release()
    {
        // Counts launches so targets are spread round robin; each object recomputes which players
        // it can see.
        int target = 0;
        foreach (var obj in _captured)
        {
            if (!Eligible(obj, Center)) continue;
            _targets.Clear();
            foreach (var p in World.Players)
                if (World.Alive(p) && !World.Blocked(obj.rb.worldCenterOfMass, World.Chest(p), Root)) _targets.Add(p);
            if (_targets.Count == 0) continue;
            // The counter is taken modulo this object's own target list, so with the same two
            // visible players, successive objects alternate between them.
            var dir = (World.Chest(_targets[target++ % _targets.Count]) - obj.rb.worldCenterOfMass).normalized;
            obj.ResetMass(); obj.ResetIndestructible(); obj.rb.linearVelocity *= .15f;
            // The impulse scales with mass, treating mass as at least 0.5 and capped at 140:
            // launch 30 gives 15 for mass 0.2, 60 for mass 2 and 140 for mass 10.
            obj.rb.AddForce(dir * Mathf.Min(_launch * Mathf.Max(.5f, obj.rb.mass), 140), ForceMode.Impulse);
            FusionShared.BoostThrownImpact(obj, _impact, 3.5f);
        }
        // Objects are thrown before the release event, whose handler clears _captured.
        Broadcast(3);
    }
    private void Burst()
    {
        var center = Center;
        foreach (var player in World.Players)
        {
            if (!World.Alive(player) || !World.IsLocal(player)) continue;
            var delta = World.Chest(player) - center;
            // Damage applies whenever the player is in range and visible; only the tumble push is
            // skipped when no tumble body can be read.
            if (delta.magnitude > BurstRadius || World.Blocked(center, World.Chest(player), Root)) continue;
            BurstHits++; World.Hurt(player, BurstDamage, Enemy);
            var tumble = Native.Read<PlayerTumble>(Native.AvatarTumble, player);
            var rb = tumble == null ? null : Native.Read<Rigidbody>(Native.TumbleBody, tumble);
            var dir = Vector3.ProjectOnPlane(delta, Vector3.up);
            if (dir.sqrMagnitude < .01f) dir = transform.forward;
            if (tumble == null || rb == null) continue;
            tumble.TumbleRequest(true, false); tumble.TumbleOverrideTime(1.2f);
            // Knocks the player horizontally away from the center, falling back to the enemy's
            // forward when nearly straight above or below; the force is scaled by body mass.
            tumble.TumbleForce((dir.normalized * 7.5f + Vector3.up * 3) * rb.mass);
        }
    }
    internal void StopCast()
    {
        // A stop during Notice suppresses the tether until the Bowtie leaves Notice, so Tick does
        // not restart it at once.
        _suppressYell = _bowtie != null && _bowtie.currentState == EnemyBowtie.State.Notice;
        // On the host with a cast running, clearing is left to the kind 0 event; otherwise the
        // cast is cleared directly.
        if (Host && _mode != 0) Broadcast(0);
        else ClearCast();
    }
    private void ClearCast()
    {
        _captured.Clear(); _mode = 0; _field?.StopAudio(); _field = null; ClearEffects();
    }
    protected override void Interrupted() => StopCast();
    /// <summary>
    /// Unhooks the death listener and drops the field.
    /// </summary>
    private void OnDestroy()
    {
        if (Health != null) Health.onDeathStart.RemoveListener(BeginDeath);
        ClearCast();
    }
}
/// <summary>
/// Being hurt cancels the cast.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(EnemyBowtie), nameof(EnemyBowtie.OnHurt))]
static class SingularityHurtPatch
{
    static void Prefix(EnemyBowtie __instance)
    { __instance.GetComponent<Singularity>()?.StopCast(); }
}
[HarmonyLib.HarmonyPatch(typeof(EnemyBowtie), nameof(EnemyBowtie.OnDeath))]
static class SingularityDeathPatch
{
    static void Prefix(EnemyBowtie __instance)
    {
        var mutation = __instance.GetComponent<Singularity>();
        mutation?.StopCast();
        // After stopping the cast, a dead mutation sends the death pulse; BeginDeath's own checks
        // keep it from sending twice.
        if (mutation is { Dead: true }) mutation.BeginDeath();
    }
}
/// <summary>
/// Clears the death flags on each spawn.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(EnemyBowtie), nameof(EnemyBowtie.OnSpawn))]
static class SingularitySpawnPatch
{ static void Prefix(EnemyBowtie __instance) { __instance.GetComponent<Singularity>()?.ResetDeath(); } }
