/*
 * Turns a duck enemy into a host-driven noise source that draws other enemies toward the player it
 * hunts. Tick runs on the host: it quacks on a cadence while the duck follows a live target,
 * charges a runner alarm when a sprinting target stays close and in sight, and roars repeatedly
 * once the duck is in a transformed chase state. Each quack, warning, alarm and roar calls Alert
 * and then broadcasts an event of points and ids, which OnEvent turns into sounds and
 * QuackbackWave rings. Native duck quacks come in through the Harmony postfix and share the same
 * quack cooldown.
 */
using HarmonyLib;
using Lorrato.MutantEnemies.Core;
using Photon.Pun;
using UnityEngine;

namespace Lorrato.MutantEnemies.Mutations;

public sealed class Quackback : Mutation
{
    internal const int Id = 39;
    internal const string Title = "Quackback";
    internal static readonly Color32 Tint = new(228, 212, 86, 255);

    internal const float QuackRadius = 9.5f;
    /// <summary>
    /// AlarmWarning is the delay in seconds between a broadcast warning and its confirmed alarm,
    /// and OnEvent also uses it as the age limit for showing the warning.
    /// </summary>
    internal const float AlarmRadius = 8.5f, AlarmHearing = 22.5f, ChargeTime = 1.65f, AlarmWarning = 1.10f;
    private const float AlarmCooldown = 6.5f, HearRunnerDistance = 10.5f;

    /// <summary>
    /// CancelEvent carries no payload, so OnEvent handles it before it validates points and ids.
    /// </summary>
    private const int QuackEvent = 1, WarningEvent = 2, AlarmEvent = 3, CancelEvent = 4, PredatorEvent = 5;

    private PlayerAvatar _followed;
    private Vector3 _alarmPoint;
    /// <summary>
    /// _charge counts seconds of runner exposure toward ChargeTime, and _nextCrowdScanAt throttles
    /// the cart physics query.
    /// </summary>
    private float _charge, _activeQuackTimer, _predatorPulseTimer, _nextCrowdScanAt;
    private bool _cachedCrowdNear, _wasPredator;
    /// <summary>
    /// These are World.Now timestamps; _alarmAt set to 0 means no warning is pending.
    /// </summary>
    private double _quackReady, _alarmReady, _alarmAt;
    /// <summary>
    /// The buffer is shared by every instance; any overlap past 24 colliders is not reported.
    /// </summary>
    private static readonly Collider[] CrowdCols = new Collider[24];
    private static int _crowdMask = -1;
    /// <summary>
    /// The layer mask is read from Layers once, on first use, and cached in the static field.
    /// </summary>
    private static int CrowdMask => _crowdMask < 0 ? _crowdMask = Layers.PropsCart : _crowdMask;
    private QuackbackWave _marker;

    public override string MutationName => Title;
    protected override Color? AuraColor => Tint;
    protected override float HealthScale => 1.5f;
    internal Transform OwnerRoot => Root;
    internal Vector3 Origin => Enemy?.CenterTransform != null ? Enemy.CenterTransform.position : transform.position;
    private bool Following
    {
        get
        {
            string state = Brain.StateName;
            return state == "Notice" || state == "GoToPlayer" || state == "GoToPlayerOver" || state == "GoToPlayerUnder";
        }
    }
    private bool InPredatorForm
    {
        get
        {
            string state = Brain.StateName;
            return state == "Transform" || state == "ChaseNavmesh" || state == "ChaseTowards" || state == "ChaseMoveBack";
        }
    }

    protected override void Setup()
    {
        // Warm up the expanding-ring visuals and their audio before one is first needed,
        // so the first reveal doesn't hitch mid-fight.
        QuackbackWave.Prewarm();
        QuackbackWave.WarmAudio();
    }

    internal void NativeQuack()
    {
        // The postfix calls this on every machine, but only the host goes on to quack.
        if (!Host || !isActiveAndEnabled || Faulted || !SemiFunc.RunIsLevel()) return;
        Guard("quack", () =>
        {
            Brain.Refresh();
            // The 1.15 s _quackReady gate is shared with cadence quacks, so a native quack and a
            // cadence quack cannot fire back to back.
            if (!Active || !Following || !World.Alive(Target) || World.Now < _quackReady) return;
            FireQuack(false);
        });
    }
    private void FireQuack(bool playNativeQuack)
    {
        _quackReady = World.Now + 1.15;
        _activeQuackTimer = 0f;
        Vector3 point = Origin;
        Alert(point, 16f);
        // An id of 0 tells receivers that there is no live followed player.
        int followedId = World.Alive(Target) ? World.Id(Target) : 0;
        // The second id flags whether receivers play the full quack, which is 1 only for cadence
        // quacks.
        Broadcast(QuackEvent, [point], [followedId, playNativeQuack ? 1 : 0]);
    }
    private void FirePredatorRoar(bool initialBurst)
    {
        _predatorPulseTimer = 0f;
        Vector3 point = Origin;
        // The opening burst is heard further and expands wider than the repeating roar.
        float hearing = initialBurst ? 20f : 16f;
        float quackRange = initialBurst ? AlarmRadius : 6.8f;
        Alert(point, hearing);
        Broadcast(PredatorEvent, [point], [initialBurst ? 1 : 0], [quackRange]);
    }

    protected override void Tick()
    {
        if (!Host) return;
        if (!SemiFunc.RunIsLevel()) return;
        if (InPredatorForm)
        {
            // Once the host transforms, it opens with a wider burst and then keeps
            // roaring at a slower rhythm for as long as it stays transformed.
            ResetCharge();
            _followed = null;
            _activeQuackTimer = 0f;
            if (!_wasPredator)
            {
                _wasPredator = true;
                FirePredatorRoar(true);
            }
            else
            {
                _predatorPulseTimer += Time.deltaTime;
                // FirePredatorRoar resets the timer, so a roar repeats about every 2.6 s.
                if (_predatorPulseTimer >= 2.6f) FirePredatorRoar(false);
            }
            return;
        }
        _wasPredator = false;
        // When the target is lost or no follow state is active, target becomes null, which resets
        // the charge and cancels any pending warning below.
        PlayerAvatar target = Following && World.Alive(Target) ? Target : null;
        if (_followed != target)
        {
            ResetCharge();
            _followed = target;                       // a new hunt restarts every cadence
            _activeQuackTimer = 0f;
        }
        if (target == null) return;
        double now = World.Now;
        // While a warning is pending, cadence quacks and charging are suspended until the alarm
        // fires AlarmWarning (1.1 s) later.
        if (_alarmAt > 0)
        {
            _activeQuackTimer = 0f;
            if (now < _alarmAt) return;
            // The warning is cancelable; its confirmed alarm also owns the long cooldown.
            _alarmAt = 0;
            _alarmReady = now + AlarmCooldown;
            Alert(_alarmPoint, AlarmHearing);
            Broadcast(AlarmEvent, [_alarmPoint], [World.Id(target)]);
            return;
        }

        // While the follow state persists, the mutation keeps quacking on its own cadence
        // and restarts the native idle breaker alongside each quack.
        Vector3 chest = World.Chest(target);
        bool crouchApproach = Native.Get(Native.PlayerCrouching, target, false) ||
            Native.Get(Native.PlayerCrawling, target, false);
        bool runner = !crouchApproach && Native.Get(Native.PlayerSprinting, target, false) &&
            Native.Get(Native.PlayerMoving, target, false);
        bool bystanderNear = HasBystanderOrCartNear(target);
        _activeQuackTimer += Time.deltaTime;
        // The quack interval is chosen from whether the target is sprinting and whether a
        // bystander or cart is near.
        float cadence = QuackbackRules.ActiveCadence(runner, bystanderNear);
        if (_activeQuackTimer >= cadence && now >= _quackReady)
        {
            if (Brain.Controller is EnemyDuck duck && duck.currentState is
                EnemyDuck.State.GoToPlayer or EnemyDuck.State.GoToPlayerOver or EnemyDuck.State.GoToPlayerUnder)
                duck.IdleBreakerSet();
            FireQuack(true);
        }

        // The runner alarm charges only while a sprinting target is close and in sight;
        // otherwise the charge drains, faster for a crouching approach.
        if (now < _alarmReady) return;
        // This compares squared distances, so a target counts as near while within 10.5 m (110.25
        // squared).
        if (!runner || (chest - Origin).sqrMagnitude > HearRunnerDistance * HearRunnerDistance ||
            World.Blocked(Origin, chest, Root))
        {
            // A full 1.65 s charge drains in 0.75 s at 2.2/s when the target crouches, or in 2.75
            // s at 0.6/s otherwise.
            _charge = Mathf.Max(0f, _charge - Time.deltaTime * (crouchApproach ? 2.2f : 0.6f));
            return;
        }
        _charge += Time.deltaTime;
        if (_charge < ChargeTime) return;
        _charge = 0f;
        // The point is raised 0.55 m for the rings, and Alert subtracts the same 0.55 m, so
        // enemies investigate the target's own position.
        _alarmPoint = target.transform.position + Vector3.up * 0.55f;
        _alarmAt = now + AlarmWarning;
        Broadcast(WarningEvent, [_alarmPoint], [World.Id(target)]);
    }
    private bool HasBystanderOrCartNear(PlayerAvatar followed)
    {
        Vector3 origin = Origin;
        // Any other live player within 9.5 m counts at once, so the physics query below runs only
        // when no player qualifies.
        float range2 = 9.5f * 9.5f;
        foreach (var player in World.Players)
        {
            if (player == null || player == followed || !World.Alive(player)) continue;
            Vector3 delta = World.Chest(player) - origin;
            if (delta.sqrMagnitude <= range2) return true;
        }

        // Between scans, which run at most every 0.45 s of unscaled time, the last cart result is
        // reused.
        if (Time.unscaledTime < _nextCrowdScanAt) return _cachedCrowdNear;
        _nextCrowdScanAt = Time.unscaledTime + 0.45f;
        // The cart radius of 8.075 m is 0.85 of the 9.5 m player range.
        int count = Physics.OverlapSphereNonAlloc(origin, 8.075f, CrowdCols,
                                                  CrowdMask, QueryTriggerInteraction.Ignore);
        _cachedCrowdNear = false;
        for (int i = 0; i < count; i++)
        {
            Collider collider = CrowdCols[i];
            // The duck's own colliders are skipped; only colliders under a PhysGrabCart count.
            if (collider != null && !collider.transform.IsChildOf(Root) &&
                collider.GetComponentInParent<PhysGrabCart>() != null)
            {
                _cachedCrowdNear = true;
                break;
            }
        }
        return _cachedCrowdNear;
    }
    private void Alert(Vector3 point, float hearingRange)
    {
        EnemyDirector director = EnemyDirector.instance;
        if (director == null) return;
        float range2 = hearingRange * hearingRange;
        // Each spawned, unstunned, living enemy other than this one within the hearing range is
        // sent to investigate; an enemy without EnemyStateInvestigate is skipped silently.
        foreach (EnemyParent parent in director.enemiesSpawned)
        {
            if (parent == null || parent.transform == Root || !Native.Get(Native.ParentSpawned, parent, false)) continue;
            Enemy enemy = Native.Read<Enemy>(Native.ParentEnemy, parent);
            if (enemy == null || enemy.CenterTransform == null || enemy.IsStunned()) continue;
            if ((enemy.CenterTransform.position - point).sqrMagnitude > range2) continue;
            var health = parent.GetComponentInChildren<EnemyHealth>(true);
            if (Native.Get(Native.EnemyDead, health, false) || Native.Get(Native.EnemyDeadImpulse, health, false)) continue;
            enemy.GetComponent<EnemyStateInvestigate>()?.Set(point - Vector3.up * 0.55f, true);
        }
    }

    protected override void OnEvent(in MutationEvent e)
    {
        if (e.Kind == CancelEvent) { ClearMarker(); return; }
        // Malformed payloads are dropped, and so are events whose age is below -0.2 s, meaning
        // more than 0.2 s in the future.
        if (!Active || e.Points.Length != 1 || e.Ids.Length < 1 || e.Age < -0.2f) return;
        Vector3 point = e.Points[0];
        int followedId = e.Ids[0];
        switch (e.Kind)
        {
            // Late events are skipped; 0.7037 s is QuackRadius 9.5 divided by 13.5, the same
            // radius-over-13.5 window used for roars.
            case QuackEvent when e.Age < 0.7037037f:
                // The full quack plays only for the mutation's own cadence; a native quack
                // already made its sound, so it only adds the low layer and the ring.
                if (e.Ids.Length >= 2 && e.Ids[1] != 0)
                    PlayQuack("quackback.quack", point, 1f, 0.95f);
                PlayQuack("quackback.sub", point, 0.68f, 0.55f);
                Spawn<QuackbackWave>("quack").Begin(this, point, e.Time, followedId, QuackRadius, false, false, false);
                break;
            case WarningEvent when followedId != 0 && e.Age < AlarmWarning:
                ClearMarker();
                _marker = Spawn<QuackbackWave>("alarm warning");
                _marker.Begin(this, point, e.Time, followedId, AlarmRadius, true, false, false);
                PlayQuack("quackback.warning", Origin, 1.24f, 0.78f);
                // Warn only the followed local player.
                if (World.Player(followedId) is { } watched && World.IsLocal(watched))
                    SemiFunc.UIFocusText(MutantLanguage.Text("Alarm calling! Leave this spot"), Tint,
                                         Color.black, 1.10f);
                break;
            case AlarmEvent when followedId != 0:
                ClearMarker();
                // The marker is cleared for any alarm, but sound and ring appear only within 8.5 /
                // 13.5 ≈ 0.63 s of the event.
                if (e.Age < 0.6296296f)
                {
                    PlayQuack("quackback.alarm", point, 0.7f, 1.05f);
                    Spawn<QuackbackWave>("alarm").Begin(this, point, e.Time, followedId, AlarmRadius, false, true, false);
                }
                break;
            case PredatorEvent:
                // The payload radius distinguishes the opening burst (8.5m) from the
                // repeating 6.8m roar.
                float quackRange = e.Values.Length > 0 ? e.Values[0] : AlarmRadius;
                // For example, the opening burst shows for 8.5 / 13.5 ≈ 0.63 s and a repeating
                // roar for 6.8 / 13.5 ≈ 0.50 s after it was sent.
                if (e.Age < quackRange / 13.5f)
                {
                    // For roars the first id holds the opening-burst flag rather than a player id.
                    bool initial = e.Ids[0] != 0;
                    // The opening burst plays louder than the repeating roars.
                    PlayTransformRoar(point, initial ? 1f : 0.78f);
                    PlayQuack("quackback.predator.quack", point, 0.6f, initial ? 1.05f : 0.85f);
                    Spawn<QuackbackWave>("predator roar").Begin(this, point, e.Time, 0, quackRange, false, false, true);
                }

                break;
        }
    }
    private void PlayQuack(string key, Vector3 point, float pitch, float volume)
    {
        EnemyDuck duck = (EnemyDuck)Brain.Controller;
        // The clip comes from the duck animation's quack sound, played with the given pitch and
        // volume at the point.
        NativeSounds.Play(NativeSounds.Preload(key, () => duck.anim.quackSound, pitch, volume), point, 1f);
    }
    private void PlayTransformRoar(Vector3 point, float volume)
    {
        EnemyDuck duck = (EnemyDuck)Brain.Controller;
        NativeSounds.Play(NativeSounds.Preload("quackback.predator.roar", () => duck.anim.transformSound, 0.88f, volume), point, 1f);
    }
    private void ClearMarker()
    {
        if (_marker != null)
        {
            // The object is deactivated first because Unity's Destroy takes effect only at the end
            // of the frame, so without this the marker would stay visible until then.
            _marker.gameObject.SetActive(false);
            Destroy(_marker.gameObject);
        }
        _marker = null;
    }
    private void ResetCharge()
    {
        // A pending warning must not outlive a lost target, so every client is told to clear it.
        if (_alarmAt > 0 && Host) Broadcast(CancelEvent);
        _alarmAt = 0;
        _charge = 0f;
        ClearMarker();
    }
    protected override void Interrupted()
    { ResetCharge(); _followed = null; _activeQuackTimer = 0f; _predatorPulseTimer = 0f; _wasPredator = false; }
}

// Every native quack is forwarded to the mutation, which acts on it only on the host.
[HarmonyPatch(typeof(EnemyDuckAnim), nameof(EnemyDuckAnim.Quack))]
internal static class QuackbackQuackPatch
{
    /// <summary>
    /// This runs after each EnemyDuckAnim.Quack; ducks without the mutation are skipped by the
    /// null-conditional calls.
    /// </summary>
    private static void Postfix(EnemyDuckAnim __instance) =>
        __instance.controller?.GetComponent<Quackback>()?.NativeQuack();
}
