// Stand-in for EnemyTricycle, the class of another enemy mod (not available here): keeps its state, target and
// attack/bell timers; turning and state changes do what their names say; Update runs the aggro roam step.
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnemyTricycle : MonoBehaviour
{
	public enum State { Spawn, RoamIdle, RoamAggro, TurnTowardsTarget, ApproachTarget, CustomAggroState, BellRing, SpinAttack, Stun }

	public State currentState = State.Spawn;
	internal Enemy enemy;
	private PlayerAvatar playerTarget;
	private float attackTimer;
	private float attackTimerMax = 3f;
	private float lastSeenPlayerTimer;
	private float bellRingDelay = 1f;
	private float attackCooldown = 2f;
	private float stateTimer;
	private bool stateImpulse;

	private void Awake() { enemy = GetComponent<Enemy>(); }

	private void Update()
	{
		switch (currentState)
		{
			case State.Spawn:
				// A fresh spawn rests a moment, then roams.
				if (stateImpulse) { stateImpulse = false; stateTimer = 1f; }
				stateTimer -= Time.deltaTime;
				if (stateTimer <= 0f) SetState(State.RoamIdle);
				break;
			case State.RoamAggro: StateRoamAggro(); break;
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining)] private void StateRoamAggro() { }

	private void SetState(State _state)
	{
		currentState = _state;
		stateImpulse = true;
		stateTimer = 0f;
	}

	private void FollowTargetRotateTowards(Quaternion _rotation, float _speed)
	{
		transform.rotation = Quaternion.RotateTowards(transform.rotation, _rotation, _speed * Time.deltaTime);
	}

	private void DoBellRing() { }

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void GotoBellState(bool _increaseFirst) { SetState(State.BellRing); }

	public void OnSpawn() { SetState(State.Spawn); }
}
