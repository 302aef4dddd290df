// Stand-in for the game's EnemyBeamer controller (the game is not available here): the laser enemy.
// It keeps its state, target, aim and melee fields; the senses set its target and state, and the
// attack states fire its laser at the target; a melee kick winds up, kicks and returns to idle.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class EnemyBeamer : MonoBehaviour
{
	public enum State { Spawn, Idle, Roam, Investigate, Seek, AttackStart, Attack, AttackEnd, MeleeStart, Melee, Stun, Leave, Despawn }

	public State currentState = State.Spawn;
	public EnemyBeamerAnim anim;
	public SemiLaser laser;
	public Transform laserStartTransform;

	internal Enemy enemy;
	internal PlayerAvatar playerTarget;
	internal Vector3 seekDestination;
	internal Vector3 meleeTarget;
	internal bool meleePlayer;
	internal Vector3 hitPosition;
	internal Quaternion horizontalRotationTarget = Quaternion.identity;
	internal Quaternion aimHorizontalTarget = Quaternion.identity;
	internal float aimHorizontalResult;
	internal float aimHorizontalLerp;
	internal SpringQuaternion horizontalRotationSpring = new SpringQuaternion();
	internal float stateTimer;
	internal bool stateImpulse;

	void Awake()
	{
		enemy = GetComponent<Enemy>();
		if (anim == null) anim = GetComponentInChildren<EnemyBeamerAnim>(true);
		if (laserStartTransform == null) laserStartTransform = transform;
	}

	void Update()
	{
		if (stateTimer > 0f) stateTimer -= Time.deltaTime;
		// A fresh spawn settles for a moment, then idles.
		if (currentState == State.Spawn && stateTimer <= 0f) UpdateState(State.Idle);
		if (enemy != null && enemy.IsStunned()) UpdateState(State.Stun);
		else if (currentState == State.Stun) UpdateState(State.Idle);
		switch (currentState)
		{
			case State.AttackStart: StateAttackStart(); break;
			case State.Attack: StateAttack(); break;
			case State.AttackEnd: StateAttackEnd(); break;
			case State.MeleeStart: StateMeleeStart(); break;
			case State.Melee: StateMelee(); break;
		}
		RotationLogic();
	}

	void UpdateState(State _state)
	{
		if (currentState == _state) return;
		currentState = _state;
		stateImpulse = true;
		stateTimer = 0f;
	}

	// The target as the master chose it, passed to every client.
	void NetworkTargetQueue(PlayerAvatar _player)
	{
		playerTarget = _player;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	void StateAttackStart()
	{
		if (stateImpulse) { stateImpulse = false; stateTimer = 1f; }
		if (stateTimer <= 0f) UpdateState(State.Attack);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	void StateAttack()
	{
		if (stateImpulse) { stateImpulse = false; stateTimer = 2f; }
		LaserLogic();
		if (stateTimer <= 0f) UpdateState(State.AttackEnd);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	void StateAttackEnd()
	{
		if (stateImpulse) { stateImpulse = false; stateTimer = 1f; }
		if (stateTimer <= 0f) UpdateState(State.Idle);
	}

	// The kick's wind-up, then the kick, then back to idle.
	[MethodImpl(MethodImplOptions.NoInlining)]
	void StateMeleeStart()
	{
		if (stateImpulse) { stateImpulse = false; stateTimer = 0.5f; }
		if (stateTimer <= 0f) UpdateState(State.Melee);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	void StateMelee()
	{
		if (stateImpulse) { stateImpulse = false; stateTimer = 0.5f; }
		if (stateTimer <= 0f) UpdateState(State.Idle);
	}

	// The beam runs from the gun to the target.
	[MethodImpl(MethodImplOptions.NoInlining)]
	void LaserLogic()
	{
		if (laser == null || playerTarget == null) return;
		hitPosition = playerTarget.transform.position;
		laser.LaserActive(laserStartTransform.position, hitPosition, false, 1f, 1f, 1f);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	void RotationLogic()
	{
		if (playerTarget != null && currentState != State.Idle && currentState != State.Roam)
		{
			Vector3 direction = playerTarget.transform.position - transform.position;
			direction.y = 0f;
			if (direction.sqrMagnitude > 0.0001f) horizontalRotationTarget = Quaternion.LookRotation(direction);
		}
		transform.rotation = SemiFunc.SpringQuaternionGet(horizontalRotationSpring, horizontalRotationTarget);
	}

	public void OnSpawn()
	{
		playerTarget = null;
		UpdateState(State.Spawn);
		stateTimer = 1f;
	}

	public void OnVision()
	{
		if (enemy == null || enemy.Vision == null || currentState == State.Stun) return;
		NetworkTargetQueue(enemy.Vision.onVisionTriggeredPlayer);
		if (currentState == State.Idle || currentState == State.Roam || currentState == State.Investigate || currentState == State.Seek)
			UpdateState(State.AttackStart);
	}

	public void OnInvestigate()
	{
		if (currentState != State.Idle && currentState != State.Roam) return;
		seekDestination = enemy.StateInvestigate.onInvestigateTriggeredPosition;
		UpdateState(State.Investigate);
	}

	public void OnDeath()
	{
		UpdateState(State.Despawn);
	}
}
