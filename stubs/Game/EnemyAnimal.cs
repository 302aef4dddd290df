// Stand-in for the game's EnemyAnimal (the animal enemy's controller; the game is not available here):
// keeps its state and target; Update runs the state method of the current state, whose plain bodies do nothing
// more, so the mod's patches on them run.
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnemyAnimal : MonoBehaviour
{
	public enum State { Spawn, Idle, Roam, Investigate, PlayerNotice, GoToPlayer, WreakHavoc, Leave }

	public State currentState = State.Spawn;
	public EnemyAnimalAnim enemyAnimalAnim;
	internal Enemy enemy;
	private PlayerAvatar playerTarget;
	private float stateTimer;
	private bool stateImpulse;

	private void Awake()
	{
		enemy = GetComponent<Enemy>();
		if (enemyAnimalAnim == null) enemyAnimalAnim = GetComponentInChildren<EnemyAnimalAnim>(true);
	}

	private void Update()
	{
		switch (currentState)
		{
			case State.Spawn: StateSpawn(); break;
			case State.Idle: StateIdle(); break;
			case State.Roam: StateRoam(); break;
			case State.Investigate: StateInvestigate(); break;
			case State.PlayerNotice: StatePlayerNotice(); break;
			case State.GoToPlayer: StateGoToPlayer(); break;
			case State.WreakHavoc: StateWreakHavoc(); break;
		}
	}

	// A fresh spawn rests a moment, then idles.
	private void StateSpawn()
	{
		if (stateImpulse) { stateImpulse = false; stateTimer = 1f; }
		stateTimer -= Time.deltaTime;
		if (stateTimer <= 0f) UpdateState(State.Idle);
	}

	[MethodImpl(MethodImplOptions.NoInlining)] private void StateIdle() { }
	[MethodImpl(MethodImplOptions.NoInlining)] private void StateRoam() { }
	[MethodImpl(MethodImplOptions.NoInlining)] private void StateInvestigate() { }
	[MethodImpl(MethodImplOptions.NoInlining)] private void StatePlayerNotice() { }
	[MethodImpl(MethodImplOptions.NoInlining)] private void StateGoToPlayer() { }
	[MethodImpl(MethodImplOptions.NoInlining)] private void StateWreakHavoc() { }

	private void UpdateState(State _state)
	{
		currentState = _state;
		stateImpulse = true;
		stateTimer = 0f;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void OnSpawn() { UpdateState(State.Spawn); }

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void OnVision() { }

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void OnGrabbed() { }

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void OnInvestigate() { }
}
