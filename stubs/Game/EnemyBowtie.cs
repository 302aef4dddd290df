// Stand-in for the game's EnemyBowtie controller (the game is not available here): the yelling enemy.
// It keeps its state and target; a sighting starts its yell.
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnemyBowtie : MonoBehaviour
{
	public enum State { Spawn, Idle, Roam, Investigate, MoveShort, MoveLong, Jump, Land, Notice, Yell, YellEnd, Stun, Leave, Despawn }

	public State currentState = State.Spawn;
	public EnemyBowtieAnim anim;

	internal Enemy enemy;
	internal PlayerAvatar playerTarget;
	internal float stateTimer;

	void Awake()
	{
		enemy = GetComponent<Enemy>();
		if (anim == null) anim = GetComponentInChildren<EnemyBowtieAnim>(true);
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
		playerTarget = null;
		UpdateState(State.Spawn);
		stateTimer = 1f;
	}

	public void OnVision()
	{
		if (enemy == null || enemy.Vision == null || currentState == State.Notice || currentState == State.Yell) return;
		playerTarget = enemy.Vision.onVisionTriggeredPlayer;
		UpdateState(State.Notice);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void OnHurt()
	{
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void OnDeath()
	{
		UpdateState(State.Despawn);
	}
}
