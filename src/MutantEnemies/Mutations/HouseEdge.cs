/*
 * A mutation for EnemySpinny that replaces the wheel's stock outcome with a summon chosen from the
 * mutation catalog. When the native select method runs, the host draws the choices, a winning
 * index and 2 to 4 extra spins, then broadcasts them as a SpinEvent. Each receiver rebuilds the
 * wheel face from those ids and sets the stop angle. Tick follows the native state machine until
 * Teleport, when the host retries a summon near the enemy for up to 1.6 s and then broadcasts
 * SummonedEvent for the sound. The Harmony patches below route selection, colour, tongue,
 * lighting, per-frame state and explosions through this component while a round is active.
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
/// An order of 8500 makes this component update after scripts with lower order values, including
/// default-order ones, in each frame.
/// </summary>
[DefaultExecutionOrder(8500)]
public sealed class HouseEdge : Mutation
{
	private const int SpinEvent = 1;
	private const int SummonedEvent = 2;

	public override string MutationName => "House Edge";

    protected override Color? AuraColor => new Color(0.22f, 0.145f, 0.05f);

    /// <summary>
    /// True from an accepted SpinEvent until Tick or Interrupted ends the round.
    /// </summary>
    internal bool MutantRound => _round && !Faulted;
    internal bool CustomFace => _face != null && !Faulted;
    internal IReadOnlyList<MutationDefinition> Slots => _slots;
    internal int Winner => _winner;
    internal EnemyParent LastSummon { get; private set; }
    /// <summary>
    /// The native interrupt explosion may run while PlayDeathExplosion is invoking it, or before
    /// death while still Ready. Once Played, or when dead in Ready, it is blocked.
    /// </summary>
    internal bool AllowsInterruptExplosion
        => _deathBlast == DeathBlastState.Playing || _deathBlast == DeathBlastState.Ready && !Dead;

    /// <summary>
    /// Throws when the wheel parts, the slice-colour count, the summon helper or any reflected
    /// member is missing, so later code can dereference them without checks.
    /// </summary>
    protected override void Setup()
    {
        _spinny = GetComponent<EnemySpinny>();
        if (_spinny.spinnyWheel == null || _spinny.playerLockPoint == null
            || _spinny.pieces == null || _spinny.pieces.Length != _spinny.SliceColours.Length
            || !HouseEdgeSummon.Ready || Native.SpinnySelect == null || Native.SpinnyEffectDone == null
            || Native.SpinnyJinglePlayed == null || Native.SpinnyMoneyPending == null)
            throw new InvalidOperationException("Gambit's native wheel or summon API has changed.");
    }

	/// <summary>
	/// Returns true only when this host started a mutant round, which makes the select patch skip
	/// the native selection.
	/// </summary>
	internal bool BeginWheel()
	{
		if (!Host || Faulted || !base.isActiveAndEnabled || Dead || Enemy == null || Enemy.IsStunned())
			return false;
		var started = false;
		Guard("prepare wheel", () =>
		{
			var choices = MutationCatalog.Summonable();
			// With no summonable choices the round is not started, and native selection proceeds.
			if (choices.Count == 0) return;
			_hostChoices = choices;
			var winner = UnityEngine.Random.Range(0, choices.Count);
			Broadcast(SpinEvent, ids: choices.Select(choice => choice.Definition.Id).ToArray(),
				values: [winner, UnityEngine.Random.Range(2, 5)]);
			// Read after the broadcast. It is true only if OnEvent has already accepted the
			// SpinEvent here; a Guard failure also leaves it false.
			started = MutantRound;
		});
		return started;
	}

    /// <summary>
    /// _round spans the whole round. _entered records that the roulette has actually started, so
    /// the round cannot end before spinning begins.
    /// </summary>
    protected override void Tick()
    {
        if (!_round)
            return;
        if (_spinny.RouletteGoingOn())
            _entered = true;
        // Teleport is handled once per round. Only the host schedules the summon, with a 1.6 s
        // retry window.
        if (!_settled && _spinny.currentState == EnemySpinny.State.Teleport)
        {
            _settled = true;
            if (Host)
            {
                _retryUntil = Time.time + 1.6f;
                _pending = true;
            }
        }
        if (_pending && Host)
			TrySummon();
        // The round ends only after the roulette has run, no summon is pending, and the roulette
        // has stopped.
        if (_entered && !_pending && !_spinny.RouletteGoingOn())
            _round = false;
    }

	private void TrySummon()
	{
		// A missing or out-of-range winner drops the pending summon without trying.
		if (_hostChoices == null || _winner < 0 || _winner >= _hostChoices.Count)
		{
			_pending = false;
			return;
		}
		var choice = _hostChoices[_winner];
		var source = Enemy.transform.position;
		var toward = _spinny.playerLockPoint.position - source;
		if (!HouseEdgeSummon.TryPosition(source, toward, out var point, choice.Definition.Controller))
		{
			// A failed placement is retried on every Tick until _retryUntil passes, then abandoned
			// with a warning.
			if (Time.time <= _retryUntil) return;
			_pending = false;
			Log.Warn($"House Edge could not find a safe spawn near Gambit for {choice.Definition.Name}.");
			return;
		}
		_pending = false;
		var look = _spinny.playerLockPoint.position - point;
		// Flattening to yaw keeps the summon upright. The 0.02 threshold avoids LookRotation on a
		// near-zero vector, using identity instead.
		look.y = 0;
		var rotation = look.sqrMagnitude > .02f ? Quaternion.LookRotation(look) : Quaternion.identity;
		LastSummon = HouseEdgeSummon.Create(choice, point, rotation);
		if (LastSummon != null)
			Broadcast(SummonedEvent, points: [point], ids: [choice.Definition.Id]);
	}

    protected override void OnEvent(in MutationEvent e)
    {
        if (e.Kind == SpinEvent && e.Ids.Length > 0 && e.Values.Length == 2)
        {
            var winner = (int)e.Values[0];
            var extraSpins = (int)e.Values[1];
            // The bounds match what the host draws: Random.Range(2, 5) yields 2, 3 or 4 extra
            // spins.
            if (winner < 0 || winner >= e.Ids.Length || extraSpins < 2 || extraSpins > 4)
                return;
            var choices = new List<MutationDefinition>(e.Ids.Length);
            foreach (var id in e.Ids)
            {
                var definition = MutationCatalog.Find(id);
                // An unknown or duplicate id rejects the whole event and leaves the previous round
                // state untouched.
                if (definition == null || choices.Contains(definition))
                    return;
                choices.Add(definition);
            }
            ClearEffects();
            _slots.Clear();
            _slots.AddRange(choices);
            _face = Spawn<HouseEdgeWheel>("summon wheel");
            _face.Build(_spinny, _slots);
            _winner = winner;
            _spinny.extraSpins = extraSpins;
			// The stop angle is taken from the winner's slot among choices.Count equal slices.
			_spinny.targetAngleDegrees = HouseEdgeWheel.StopAt(winner, choices.Count);
			_round = true;
            // Per-round flags and tick tracking are reset so a new round does not inherit a
            // previous one's progress.
            _entered = _settled = _pending = false;
            _lastTick = -1;
            _nextTickSound = 0;
            LastSummon = null;
            return;
        }
        // The sound plays only while a round is active and the summoned id matches this round's
        // winning slot.
        if (e.Kind == SummonedEvent && _round && e.Points.Length == 1 && e.Ids.Length == 1
            && _winner >= 0 && _slots[_winner].Id == e.Ids[0])
            NativeSounds.Play(NativeSounds.Variant(
                "house-edge-summon", () => _spinny.enemySpinnyAnim.jingleWhite, .76f, .78f),
                e.Points[0], 1);
    }

    private void LateUpdate()
    {
        if (_face == null || _slots.Count == 0 || Faulted)
            return;
        var angle = _spinny.GetRotation360();
        // The winning definition is passed once the round is settled or the wheel is in Prepare;
        // otherwise null is passed.
        var settled = _settled || _spinny.currentState == EnemySpinny.State.Prepare;
        _face.Present(angle, settled ? _slots[_winner] : null);
    }

    /// <summary>
    /// Maps a wheel angle to its slot's colour. It needs at least one slot.
    /// </summary>
    internal Color ColorAt(float angle) => _slots[HouseEdgeWheel.IndexAt(angle, _slots.Count)].Color;

    internal void ResetDeathExplosion() => _deathBlast = DeathBlastState.Ready;

	internal void PlayDeathExplosion()
	{
		// Playing lets AllowsInterruptExplosion admit the native call during the invoke. The
		// finally block sets Played even on failure, so later native calls stay blocked.
		var method = Native.SpinnyInterruptExplosion;
		if (!Host || _deathBlast != DeathBlastState.Ready || method == null)
			return;
		_deathBlast = DeathBlastState.Playing;
		try { Guard("death explosion", () => method.Invoke(_spinny, null)); }
		finally { _deathBlast = DeathBlastState.Played; }
	}

    /// <summary>
    /// Plays the tick sounds each time the pointer enters a new slot, at most once every 0.065 s of
    /// unscaled time. The tongue tilt follows the offset within the current slot. With 4 slots,
    /// step is 90; at angle 50, Repeat(95, 90) is 5, so the tongue tilts 5°. The tilt is capped at
    /// 20°.
    /// </summary>
    internal void TongueTick(EnemySpinnyAnim animation)
    {
        var angle = _spinny.GetRotation360();
        var step = 360f / _slots.Count;
        var index = HouseEdgeWheel.IndexAt(angle, _slots.Count);
        if (_lastTick != index)
        {
            _lastTick = index;
            if (Time.unscaledTime >= _nextTickSound)
            {
                _nextTickSound = Time.unscaledTime + 0.065f;
                NativeSounds.Play(animation.tongueHitSound, animation.transform.position, 1);
                NativeSounds.Play(animation.tickSound, animation.transform.position, 1);
            }
        }
        var elapsed = Mathf.Repeat(angle + step * .5f, step);
        animation.tonguePivot.localRotation = Quaternion.Euler(0, 0, Mathf.Min(20, elapsed));
    }

    /// <summary>
    /// Drops all round state and the face reference, so the patches fall back to native behaviour.
    /// </summary>
    protected override void Interrupted()
    {
        _round = _entered = _settled = _pending = false;
        _slots.Clear();
        _hostChoices = null;
        _face = null;
        _winner = -1;
    }

	private EnemySpinny _spinny;
	private readonly List<MutationDefinition> _slots = [];
	private List<SummonChoice> _hostChoices;
    private HouseEdgeWheel _face;
    private int _winner = -1;
    private int _lastTick = -1;
	private bool _round, _entered, _settled, _pending;
    private DeathBlastState _deathBlast;
    private float _retryUntil, _nextTickSound;

    /// <summary>
    /// Ready is restored on each spawn. Played blocks any further interrupt explosion until then.
    /// </summary>
    private enum DeathBlastState
    {
        Ready,
        Playing,
        Played
    }
}

/// <summary>
/// Re-arms the death explosion each time the enemy spawns.
/// </summary>
[HarmonyPatch(typeof(EnemySpinny), "OnSpawn")]
internal static class HouseEdgeSpawnPatch
{
    private static void Prefix(EnemySpinny __instance)
        => __instance.GetComponent<HouseEdge>()?.ResetDeathExplosion();
}

/// <summary>
/// Fires the explosion before the native OnDeath runs.
/// </summary>
[HarmonyPatch(typeof(EnemySpinny), "OnDeath")]
internal static class HouseEdgeDeathPatch
{
    private static void Prefix(EnemySpinny __instance)
        => __instance.GetComponent<HouseEdge>()?.PlayDeathExplosion();
}

/// <summary>
/// Prepare returns false when the method was not found, so Harmony skips this patch. Enemies
/// without HouseEdge keep native behaviour through `?? true`.
/// </summary>
[HarmonyPatch]
internal static class HouseEdgeInterruptExplosionPatch
{
    private static bool Prepare() => Native.SpinnyInterruptExplosion != null;
    private static MethodBase TargetMethod() => Native.SpinnyInterruptExplosion;

    private static bool Prefix(EnemySpinny __instance)
        => __instance.GetComponent<HouseEdge>()?.AllowsInterruptExplosion ?? true;
}

/// <summary>
/// The native selection is skipped only when BeginWheel reports a started mutant round.
/// </summary>
[HarmonyPatch]
internal static class HouseEdgeSelectPatch
{
	private static bool Prepare() => Native.SpinnySelect != null;
	private static MethodBase TargetMethod() => Native.SpinnySelect;

	private static bool Prefix(EnemySpinny __instance)
		=> __instance.GetComponent<HouseEdge>()?.BeginWheel() != true;
}

/// <summary>
/// During a mutant round, before the native Update runs, the flags are set so the jingle counts as
/// played in Prepare. In Teleport, the effect counts as done with no money pending.
/// </summary>
[HarmonyPatch(typeof(EnemySpinny), "Update")]
internal static class HouseEdgeNativeOutcomePatch
{
	private static void Prefix(EnemySpinny __instance)
	{
		if (__instance.GetComponent<HouseEdge>()?.MutantRound != true)
			return;
		if (__instance.currentState == EnemySpinny.State.Prepare)
			Native.SpinnyJinglePlayed.SetValue(__instance, true);
		if (__instance.currentState == EnemySpinny.State.Teleport)
		{
			Native.SpinnyEffectDone.SetValue(__instance, true);
			Native.SpinnyMoneyPending.SetValue(__instance, false);
		}
	}
}

[HarmonyPatch(typeof(EnemySpinny), "GetCurrentColorColor")]
internal static class HouseEdgeColorPatch
{
    /// <summary>
    /// An angle of -1 means the wheel's current rotation.
    /// </summary>
    private static void Postfix(EnemySpinny __instance, float _angle, ref Color __result)
    {
        var effect = __instance.GetComponent<HouseEdge>();
        if (effect?.CustomFace == true)
            __result = effect.ColorAt(_angle == -1 ? __instance.GetRotation360() : _angle);
    }
}

[HarmonyPatch(typeof(EnemySpinnyAnim), "AnimateTongue")]
internal static class HouseEdgeTonguePatch
{
    /// <summary>
    /// While the custom face is shown, TongueTick replaces the native tongue animation entirely.
    /// </summary>
    private static bool Prefix(EnemySpinnyAnim __instance)
    {
        var effect = __instance.enemySpinny?.GetComponent<HouseEdge>();
        if (effect?.CustomFace != true)
            return true;
        effect.TongueTick(__instance);
        return false;
    }
}

[HarmonyPatch(typeof(EnemySpinnyAnim), "LightUpWheel")]
internal static class HouseEdgeStockFacePatch
{
    /// <summary>
    /// The stock wheel lighting is suppressed while the custom face is shown. It runs normally when
    /// the anim has no enemy reference.
    /// </summary>
    private static bool Prefix(EnemySpinnyAnim __instance)
        => __instance.enemySpinny == null
            || __instance.enemySpinny.GetComponent<HouseEdge>()?.CustomFace != true;
}
