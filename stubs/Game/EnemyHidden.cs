// Stand-in for the game's EnemyHidden controller (the game is not available here): the unseen enemy
// that picks a player up, carries them off and drops them. It keeps its state, target and facing.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class EnemyHidden : MonoBehaviour
{
	public enum State { Spawn, Idle, Roam, Investigate, PlayerNotice, PlayerGoTo, PlayerPickup, PlayerMove, PlayerRelease, PlayerReleaseWait, Leave, Reset, Stun, Despawn }

	public State currentState = State.Spawn;
	public SpringQuaternion rotationSpring = new SpringQuaternion();

	internal Enemy enemy;
	internal PlayerAvatar playerTarget;
	internal Quaternion rotationTarget = Quaternion.identity;
	internal float stateTimer;
	internal bool stateImpulse;

	void Awake()
	{
		enemy = GetComponent<Enemy>();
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
			case State.PlayerGoTo: StatePlayerGoTo(); break;
			case State.PlayerPickup: StatePlayerPickup(); break;
			case State.PlayerMove: StatePlayerMove(); break;
			case State.PlayerRelease: StatePlayerRelease(); break;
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

	[PunRPC]
	void UpdatePlayerTargetRPC(int _photonViewID)
	{
		PhotonView view = PhotonView.Find(_photonViewID);
		playerTarget = view != null ? view.GetComponent<PlayerAvatar>() : null;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	void StatePlayerGoTo()
	{
		if (playerTarget == null) { UpdateState(State.Leave); return; }
		if (Vector3.Distance(transform.position, playerTarget.transform.position) < 1.5f) UpdateState(State.PlayerPickup);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	void StatePlayerPickup()
	{
		if (stateImpulse) { stateImpulse = false; stateTimer = 1f; }
		if (stateTimer <= 0f) UpdateState(State.PlayerMove);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	void StatePlayerMove()
	{
		if (stateImpulse) { stateImpulse = false; stateTimer = 5f; }
		if (playerTarget != null) playerTarget.transform.position = transform.position + Vector3.up;
		if (stateTimer <= 0f) UpdateState(State.PlayerRelease);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	void StatePlayerRelease()
	{
		playerTarget = null;
		UpdateState(State.PlayerReleaseWait);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	void RotationLogic()
	{
		if (playerTarget != null)
		{
			Vector3 direction = playerTarget.transform.position - transform.position;
			direction.y = 0f;
			if (direction.sqrMagnitude > 0.0001f) rotationTarget = Quaternion.LookRotation(direction);
		}
		transform.rotation = SemiFunc.SpringQuaternionGet(rotationSpring, rotationTarget);
	}

	public void OnSpawn()
	{
		playerTarget = null;
		UpdateState(State.Spawn);
		stateTimer = 1f;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void OnVision()
	{
		if (enemy == null || enemy.Vision == null) return;
		if (currentState != State.Idle && currentState != State.Roam && currentState != State.Investigate) return;
		playerTarget = enemy.Vision.onVisionTriggeredPlayer;
		UpdateState(State.PlayerNotice);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void OnHurt()
	{
		if (currentState == State.PlayerMove || currentState == State.PlayerPickup) UpdateState(State.PlayerRelease);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void OnGrabbed()
	{
		if (currentState == State.PlayerMove) UpdateState(State.PlayerRelease);
	}

	public void OnDeath()
	{
		UpdateState(State.Despawn);
	}
}
