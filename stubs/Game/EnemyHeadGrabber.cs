// Stand-in for the game's EnemyHeadGrabber controller (the game is not available here): the enemy
// that takes a dead player's head and carries it about. It keeps its state, target, the head it
// holds, its facing and where it walks.
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnemyHeadGrabber : MonoBehaviour
{
	public enum State { Spawn, Idle, Roam, Investigate, LookAtPlayer, Approaching, BegPlayer, Chase, LookUnder, Persecuting, GrabHead, ReleaseHead, DropKickGrabbedPlayer, CantReach, Return, Stun, Despawn }

	public State currentState = State.Spawn;
	public EnemyHeadGrabberAnim anim;
	public Transform headTargetPositionTransform;
	public SpringQuaternion horizontalRotationSpring = new SpringQuaternion();

	internal Enemy enemy;
	internal PlayerAvatar playerTarget;
	internal PlayerDeathHead headTarget;
	internal bool headTargetActive;
	internal Quaternion horizontalRotationTarget = Quaternion.identity;
	internal Vector3 agentDestination;
	internal float stateTimer;

	void Awake()
	{
		enemy = GetComponent<Enemy>();
		if (anim == null) anim = GetComponentInChildren<EnemyHeadGrabberAnim>(true);
		if (anim != null) anim.controller = this;
		if (headTargetPositionTransform == null) headTargetPositionTransform = transform;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	void Update()
	{
		if (stateTimer > 0f) stateTimer -= Time.deltaTime;
		// A fresh spawn settles for a moment, then idles.
		if (currentState == State.Spawn && stateTimer <= 0f) UpdateState(State.Idle);
		if (enemy != null && enemy.IsStunned()) UpdateState(State.Stun);
		else if (currentState == State.Stun) UpdateState(State.Idle);
		if (headTargetActive && headTarget != null) headTarget.transform.position = headTargetPositionTransform.position;
		transform.rotation = SemiFunc.SpringQuaternionGet(horizontalRotationSpring, horizontalRotationTarget);
	}

	void UpdateState(State _state)
	{
		if (currentState == _state) return;
		currentState = _state;
		stateTimer = 0f;
	}

	// Lets go of the head it holds.
	public void DeathHeadRelease()
	{
		headTargetActive = false;
		headTarget = null;
	}

	public void OnSpawn()
	{
		playerTarget = null;
		DeathHeadRelease();
		UpdateState(State.Spawn);
		stateTimer = 1f;
	}

	public void OnVision()
	{
		if (enemy == null || enemy.Vision == null || currentState == State.Stun) return;
		playerTarget = enemy.Vision.onVisionTriggeredPlayer;
		if (currentState == State.Idle || currentState == State.Roam || currentState == State.Investigate) UpdateState(State.LookAtPlayer);
	}

	public void OnInvestigate()
	{
		if (currentState != State.Idle && currentState != State.Roam) return;
		agentDestination = enemy.StateInvestigate.onInvestigateTriggeredPosition;
		UpdateState(State.Investigate);
	}

	public void OnDeath()
	{
		DeathHeadRelease();
		UpdateState(State.Despawn);
	}
}
