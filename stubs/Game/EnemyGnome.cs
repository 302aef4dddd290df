// Stand-in for the game's EnemyGnome controller (the game is not available here): one of a pack of
// small enemies steered by EnemyGnomeDirector. It joins the pack on Start and passes its senses to
// the director.
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnemyGnome : MonoBehaviour
{
	public enum State { Spawn, Idle, Move, Investigate, Notice, AttackMove, Attack, AttackDone, Stun, Despawn }

	public Enemy enemy;

	internal State currentState = State.Spawn;
	internal int directorIndex = -1;
	internal float stateTimer;

	void Awake()
	{
		if (enemy == null) enemy = GetComponent<Enemy>();
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	void Start()
	{
		if (EnemyGnomeDirector.instance != null) EnemyGnomeDirector.instance.SetupSingle(this);
	}

	void Update()
	{
		if (stateTimer > 0f) stateTimer -= Time.deltaTime;
		// A fresh spawn settles for a moment, then idles.
		if (currentState == State.Spawn && stateTimer <= 0f) UpdateState(State.Idle);
		if (enemy != null && enemy.IsStunned()) UpdateState(State.Stun);
		else if (currentState == State.Stun) UpdateState(State.Idle);
	}

	void UpdateState(State _state)
	{
		if (currentState == _state) return;
		currentState = _state;
		stateTimer = 0f;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void OnSpawn()
	{
		UpdateState(State.Spawn);
		stateTimer = 1f;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void OnVision()
	{
		if (EnemyGnomeDirector.instance != null && enemy.Vision != null)
			EnemyGnomeDirector.instance.SetTarget(enemy.Vision.onVisionTriggeredPlayer);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void OnInvestigate()
	{
		if (EnemyGnomeDirector.instance != null && enemy.StateInvestigate != null)
			EnemyGnomeDirector.instance.Investigate(enemy.StateInvestigate.onInvestigateTriggeredPosition);
	}

	public void OnDeath()
	{
		UpdateState(State.Despawn);
	}
}
