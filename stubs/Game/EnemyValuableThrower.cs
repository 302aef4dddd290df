// Stand-in for the game's EnemyValuableThrower (the valuable thrower enemy's controller; the game is not
// available here): keeps its state, target, valuable and timers; Update runs the state method of the current
// state and the failsafes, whose plain bodies do nothing more, so the mod's patches on them run; state changes
// go through the state RPC and a throw flings the held valuable at the target.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class EnemyValuableThrower : MonoBehaviour
{
	public enum State
	{
		Spawn, Idle, Roam, Investigate, PlayerNotice, GetValuable, GoToTarget, PickUpTarget, TargetPlayer, Throw, Leave
	}

	public State currentState = State.Spawn;
	public EnemyValuableThrowerAnim anim;
	public Transform pickupTarget;
	internal Enemy enemy;
	private PhotonView photonView;
	private PlayerAvatar playerTarget;
	private PhysGrabObject valuableTarget;
	private float stateTimer;
	private bool stateImpulse;

	private void Awake()
	{
		enemy = GetComponent<Enemy>();
		photonView = GetComponent<PhotonView>();
		if (anim == null) anim = GetComponentInChildren<EnemyValuableThrowerAnim>(true);
		if (pickupTarget == null)
		{
			pickupTarget = new GameObject("Pickup Target").transform;
			pickupTarget.SetParent(transform, false);
			pickupTarget.localPosition = new Vector3(0f, 1.5f, 0.5f);
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void Update()
	{
		if (enemy != null && enemy.IsStunned()) DropOnStun();
		switch (currentState)
		{
			case State.Spawn:
				// A fresh spawn rests a moment, then idles.
				if (stateImpulse) { stateImpulse = false; stateTimer = 1f; }
				stateTimer -= Time.deltaTime;
				if (stateTimer <= 0f) UpdateState(State.Idle);
				break;
			case State.GetValuable: StateGetValuable(); break;
			case State.GoToTarget: StateGoToTarget(); break;
			case State.PickUpTarget: StatePickUpTarget(); break;
			case State.TargetPlayer: StateTargetPlayer(); break;
			case State.Throw: StateThrow(); break;
		}
		ValuableFailsafe();
		TargetFailsafe();
	}

	private void FixedUpdate()
	{
		ValuableTargetFollow();
		PlayerLookAt();
	}

	[MethodImpl(MethodImplOptions.NoInlining)] private void StateGetValuable() { }
	[MethodImpl(MethodImplOptions.NoInlining)] private void StateGoToTarget() { }
	[MethodImpl(MethodImplOptions.NoInlining)] private void StatePickUpTarget() { }
	[MethodImpl(MethodImplOptions.NoInlining)] private void StateTargetPlayer() { }

	// The throw happens once on entering the state.
	[MethodImpl(MethodImplOptions.NoInlining)]
	private void StateThrow()
	{
		if (!stateImpulse) return;
		stateImpulse = false;
		Throw();
	}

	[MethodImpl(MethodImplOptions.NoInlining)] private void ValuableFailsafe() { }
	[MethodImpl(MethodImplOptions.NoInlining)] private void TargetFailsafe() { }
	[MethodImpl(MethodImplOptions.NoInlining)] private void ValuableTargetFollow() { }
	[MethodImpl(MethodImplOptions.NoInlining)] private void PlayerLookAt() { }

	// A stunned thrower lets go of what it holds.
	[MethodImpl(MethodImplOptions.NoInlining)]
	private void DropOnStun() { valuableTarget = null; }

	// Flings the held valuable at the target and lets go of it.
	[MethodImpl(MethodImplOptions.NoInlining)]
	private void Throw()
	{
		if (valuableTarget == null) return;
		if (valuableTarget.rb != null)
		{
			Vector3 aim = playerTarget != null ? playerTarget.transform.position - pickupTarget.position : transform.forward;
			valuableTarget.rb.AddForce(aim.normalized * 20f, ForceMode.Impulse);
		}
		valuableTarget = null;
	}

	private void UpdateState(State _state)
	{
		if (SemiFunc.IsMultiplayer()) photonView.RPC("UpdateStateRPC", RpcTarget.All, _state);
		else UpdateStateRPC(_state);
	}

	[PunRPC]
	private void UpdateStateRPC(State _state)
	{
		currentState = _state;
		stateImpulse = true;
		stateTimer = 0f;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void OnSpawn() { UpdateState(State.Spawn); }

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void OnVisionTriggered() { }

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void OnInvestigate() { }
}
