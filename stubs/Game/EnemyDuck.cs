// Stand-in for the game's EnemyDuck controller (the game is not available here): the duck that
// follows a player and, when provoked, turns into an attacking form. It keeps its state and target.
using UnityEngine;

public class EnemyDuck : MonoBehaviour
{
	public enum State
	{
		Spawn, Idle, IdleBreak, Roam, Investigate, Notice, GoToPlayer, GoToPlayerOver, GoToPlayerUnder, MoveBackToNavmesh,
		AttackStart, Transform, ChaseInitiate, Chase, ChaseNavmesh, ChaseTowards, ChaseMoveBack, ChaseTurn, ChaseTurnAttack, ChaseCharge, ChaseChargeExit,
		ChaseAttack, ChaseAttackHit, ChaseAttackMiss, LeapAttack, DeTransform, Leave, Stun, Despawn
	}

	public State currentState = State.Spawn;
	public EnemyDuckAnim anim;
	public Enemy enemy;

	internal PlayerAvatar playerTarget;
	internal float stateTimer;
	internal float idleBreakerTimer;

	void Awake()
	{
		if (enemy == null) enemy = GetComponent<Enemy>();
		if (anim == null) anim = GetComponentInChildren<EnemyDuckAnim>(true);
		if (anim != null) anim.controller = this;
	}

	void Update()
	{
		if (stateTimer > 0f) stateTimer -= Time.deltaTime;
		// A fresh spawn settles for a moment, then idles.
		if (currentState == State.Spawn && stateTimer <= 0f) UpdateState(State.Idle);
		// An idle break quacks once its timer runs out.
		if (idleBreakerTimer > 0f && (idleBreakerTimer -= Time.deltaTime) <= 0f && anim != null) anim.Quack();
		if (enemy != null && enemy.IsStunned()) UpdateState(State.Stun);
		else if (currentState == State.Stun) UpdateState(State.Idle);
	}

	void UpdateState(State _state)
	{
		if (currentState == _state) return;
		currentState = _state;
		stateTimer = 0f;
	}

	// Restarts the idle breaker: the duck quacks when it runs out, not in this call.
	public void IdleBreakerSet()
	{
		idleBreakerTimer = 2f;
	}

	public void OnSpawn()
	{
		playerTarget = null;
		UpdateState(State.Spawn);
		stateTimer = 1f;
	}

	public void OnVision()
	{
		if (enemy == null || enemy.Vision == null || currentState != State.Idle && currentState != State.Roam && currentState != State.Investigate) return;
		playerTarget = enemy.Vision.onVisionTriggeredPlayer;
		UpdateState(State.Notice);
	}

	public void OnHurt()
	{
		if (currentState != State.Transform && currentState < State.ChaseInitiate) UpdateState(State.Transform);
	}

	public void OnDeath()
	{
		UpdateState(State.Despawn);
	}
}
