// Stand-in for the game's EnemySlowMouth (the slow mouth enemy's controller; the game is not available here):
// keeps its state, target, parts and idle-puke cooldown; Update and FixedUpdate run the state method of the
// current state, whose plain bodies do nothing more, so the mod's patches on them run.
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnemySlowMouth : MonoBehaviour
{
	public enum State
	{
		Spawn, Idle, Walking, Look, Blink, IdlePuke, Spotted, LookingAround, Investigate, InspectLost,
		MoveToPlayer, GoToPlayer, GoToPlayerOver, GoToPlayerUnder, Chase, Attack, AttackOver,
		Attached, AttachedChew, AttachedEnd, Detach, Return, ReturnOver, Hurt, Stunned, Leave
	}

	public State currentState = State.Spawn;
	public SemiPuke semiPuke;
	internal Enemy enemy;
	private EnemySlowMouthAnim enemySlowMouthAnim;
	private Transform enemyVisuals;
	private Collider enemyCollider;
	private Transform mouthTransform;
	private Transform followTarget;
	private PlayerAvatar playerTarget;
	private float idlePukeCooldown = 10f;
	private float stateTimer;
	private bool stateImpulse;

	private void Awake()
	{
		enemy = GetComponent<Enemy>();
		if (semiPuke == null) semiPuke = GetComponentInChildren<SemiPuke>(true);
		if (enemySlowMouthAnim == null) enemySlowMouthAnim = GetComponentInChildren<EnemySlowMouthAnim>(true) ?? AnimPart();
		if (enemyCollider == null) enemyCollider = GetComponentInChildren<Collider>(true);
		if (enemyVisuals == null) enemyVisuals = enemySlowMouthAnim != null ? enemySlowMouthAnim.transform : transform;
		if (mouthTransform == null) mouthTransform = transform;
		if (followTarget == null) followTarget = transform;
	}

	// The prefab's animated part: a child holding the EnemySlowMouthAnim.
	private EnemySlowMouthAnim AnimPart()
	{
		GameObject part = new GameObject("SlowMouthAnim");
		part.transform.SetParent(transform, false);
		return part.AddComponent<EnemySlowMouthAnim>();
	}

	private void Update() { StateMachine(false); }

	private void FixedUpdate() { StateMachine(true); }

	private void StateMachine(bool fixedUpdate)
	{
		switch (currentState)
		{
			case State.Spawn: if (!fixedUpdate) StateSpawn(); break;
			case State.Idle: if (!fixedUpdate) StateIdle(); break;
			case State.GoToPlayer: StateGoToPlayer(fixedUpdate); break;
			case State.GoToPlayerOver: StateGoToPlayerOver(fixedUpdate); break;
			case State.GoToPlayerUnder: StateGoToPlayerUnder(fixedUpdate); break;
			case State.Attack: StateAttack(fixedUpdate); break;
		}
	}

	// A fresh spawn rests a moment, then idles.
	private void StateSpawn()
	{
		if (stateImpulse) { stateImpulse = false; stateTimer = 1f; }
		stateTimer -= Time.deltaTime;
		if (stateTimer <= 0f) UpdateState(State.Idle);
	}

	private void StateIdle()
	{
		if (IdlePukeLogic()) IdlePukeExecute();
	}

	[MethodImpl(MethodImplOptions.NoInlining)] private void StateGoToPlayer(bool fixedUpdate) { }
	[MethodImpl(MethodImplOptions.NoInlining)] private void StateGoToPlayerOver(bool fixedUpdate) { }
	[MethodImpl(MethodImplOptions.NoInlining)] private void StateGoToPlayerUnder(bool fixedUpdate) { }
	[MethodImpl(MethodImplOptions.NoInlining)] private void StateAttack(bool fixedUpdate) { }

	// The idle puke is due once its cooldown has run out.
	[MethodImpl(MethodImplOptions.NoInlining)]
	private bool IdlePukeLogic()
	{
		idlePukeCooldown -= Time.deltaTime;
		return idlePukeCooldown <= 0f;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void IdlePukeExecute()
	{
		idlePukeCooldown = 10f;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void AttachToPlayer()
	{
		UpdateState(State.Attached);
		SpawnPlayerJaw(playerTarget);
	}

	// The jaw that rides on the player: a child of the player holding EnemySlowMouthAttached.
	[MethodImpl(MethodImplOptions.NoInlining)]
	private void SpawnPlayerJaw(PlayerAvatar _targetPlayerAvatar)
	{
		if (_targetPlayerAvatar == null) return;
		GameObject jaw = new GameObject("Slow Mouth Attached");
		jaw.transform.SetParent(_targetPlayerAvatar.transform, false);
		jaw.AddComponent<EnemySlowMouthAttached>().Setup(this, _targetPlayerAvatar);
	}

	private void UpdateState(State _state)
	{
		currentState = _state;
		stateImpulse = true;
		stateTimer = 0f;
	}

	private void UpdatePlayerTarget(PlayerAvatar _player) { playerTarget = _player; }

	// Leaves once its target is gone.
	private void LeaveCheck()
	{
		if (playerTarget == null && currentState != State.Leave) UpdateState(State.Leave);
	}

	public void OnSpawn() { UpdateState(State.Spawn); }
}
