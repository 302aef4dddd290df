// Stand-in for the game's EnemySlowWalker (the slow walker enemy's controller; the game is not available here):
// keeps its state, target and facing; Update runs the attack state, which times out back to idle.
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnemySlowWalker : MonoBehaviour
{
	public enum State { Spawn, Idle, GoToPlayer, Attack, StuckAttack }

	public State currentState = State.Spawn;
	public EnemySlowWalkerAnim animator;
	public Enemy enemy;
	private PlayerAvatar targetPlayer;
	private Quaternion rotationTarget = Quaternion.identity;
	private SpringQuaternion horizontalRotationSpring = new SpringQuaternion();
	private float stateTimer;
	private bool stateImpulse;

	private void Awake()
	{
		if (enemy == null) enemy = GetComponent<Enemy>();
		if (animator == null) animator = GetComponentInChildren<EnemySlowWalkerAnim>(true);
	}

	private void Update()
	{
		switch (currentState)
		{
			case State.Spawn: StateSpawn(); break;
			case State.Attack: StateAttack(); break;
		}
	}

	// A fresh spawn rests a moment, then idles.
	private void StateSpawn()
	{
		if (stateImpulse) { stateImpulse = false; stateTimer = 1f; }
		stateTimer -= Time.deltaTime;
		if (stateTimer <= 0f) UpdateState(State.Idle);
	}

	// The attack ends after its swing time.
	[MethodImpl(MethodImplOptions.NoInlining)]
	private void StateAttack()
	{
		if (stateImpulse) { stateImpulse = false; stateTimer = 2.5f; }
		stateTimer -= Time.deltaTime;
		if (stateTimer <= 0f) UpdateState(State.Idle);
	}

	private void UpdateState(State _state)
	{
		currentState = _state;
		stateImpulse = true;
		stateTimer = 0f;
	}

	public void OnSpawn() { UpdateState(State.Spawn); }
}
