// Stand-in for the game's EnemyFloater controller (the game is not available here): the floating
// enemy that lifts a player it has seen and slams them down. It keeps its state and target.
using UnityEngine;

public class EnemyFloater : MonoBehaviour
{
	public enum State { Spawn, Idle, Roam, Investigating, Notice, Chase, PositionForAttack, PreAttack, Attack, Leave, Stunned, Despawn }

	public State currentState = State.Spawn;
	public EnemyFloaterAnim animator;

	internal Enemy enemy;
	internal PlayerAvatar targetPlayer;
	internal float stateTimer;

	void Awake()
	{
		enemy = GetComponent<Enemy>();
		if (animator == null) animator = GetComponentInChildren<EnemyFloaterAnim>(true);
	}

	void Update()
	{
		if (stateTimer > 0f) stateTimer -= Time.deltaTime;
		// A fresh spawn settles for a moment, then idles.
		if (currentState == State.Spawn && stateTimer <= 0f) UpdateState(State.Idle);
		if (enemy != null && enemy.IsStunned()) UpdateState(State.Stunned);
		else if (currentState == State.Stunned) UpdateState(State.Idle);
	}

	void UpdateState(State _state)
	{
		if (currentState == _state) return;
		currentState = _state;
		stateTimer = 0f;
	}

	public void OnSpawn()
	{
		targetPlayer = null;
		UpdateState(State.Spawn);
		stateTimer = 1f;
	}

	public void OnVision()
	{
		if (enemy == null || enemy.Vision == null || currentState == State.Stunned) return;
		targetPlayer = enemy.Vision.onVisionTriggeredPlayer;
		if (currentState == State.Idle || currentState == State.Roam || currentState == State.Investigating) UpdateState(State.Notice);
	}

	public void OnInvestigate()
	{
		if (currentState == State.Idle || currentState == State.Roam) UpdateState(State.Investigating);
	}

	public void OnDeath()
	{
		UpdateState(State.Despawn);
	}
}
