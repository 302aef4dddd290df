// Stand-in for the game's EnemyCeilingEye controller (the game is not available here): an eye on the
// ceiling that stares at a player it has seen and hurts them while it holds its gaze.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class EnemyCeilingEye : MonoBehaviour
{
	public enum State { Spawn, Dormant, Idle, Move, Waiting, Active, HasTarget, TargetLost, Bonk, Stun, Despawn }

	public State currentState = State.Spawn;
	public EnemyCeilingEyeAnim eyeAnim;
	public Transform eyeTransform;
	public EnemyCeilingEyeBeam eyeBeamLeft;
	public EnemyCeilingEyeBeam eyeBeamRight;
	public List<EnemyCeilingEye> otherEnemies = new List<EnemyCeilingEye>();

	internal Enemy enemy;
	internal PlayerAvatar targetPlayer;
	internal float stateTimer;
	internal bool stateImpulse;
	internal float hurtTimer;
	internal int hurtDamage = 10;

	void Awake()
	{
		enemy = GetComponent<Enemy>();
		if (eyeAnim == null) eyeAnim = GetComponentInChildren<EnemyCeilingEyeAnim>(true);
		if (eyeAnim != null) eyeAnim.controller = this;
		if (eyeTransform == null) eyeTransform = transform;
	}

	void Start()
	{
		foreach (EnemyCeilingEye other in FindObjectsByType<EnemyCeilingEye>(FindObjectsSortMode.None))
			if (other != this && !otherEnemies.Contains(other)) otherEnemies.Add(other);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	void Update()
	{
		if (stateTimer > 0f) stateTimer -= Time.deltaTime;
		// A fresh spawn settles for a moment, then idles.
		if (currentState == State.Spawn && stateTimer <= 0f) UpdateState(State.Idle);
		if (enemy != null && enemy.IsStunned()) UpdateState(State.Stun);
		else if (currentState == State.Stun) UpdateState(State.Idle);
		switch (currentState)
		{
			case State.Idle: StateIdle(); break;
			case State.HasTarget: StateHasTarget(); break;
		}
		RotationAnimation();
	}

	void UpdateState(State _state)
	{
		if (currentState == _state) return;
		currentState = _state;
		stateImpulse = true;
		stateTimer = 0f;
	}

	[PunRPC]
	void UpdatePositionRPC(Vector3 _position, Quaternion _rotation, PhotonMessageInfo _info)
	{
		transform.SetPositionAndRotation(_position, _rotation);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	void StateIdle()
	{
		stateImpulse = false;
	}

	// While the eye holds its gaze on the target it hurts them at a steady rate.
	[MethodImpl(MethodImplOptions.NoInlining)]
	void StateHasTarget()
	{
		if (stateImpulse) { stateImpulse = false; stateTimer = 5f; hurtTimer = 0f; }
		TargetFailSafe();
		if (targetPlayer == null) return;
		hurtTimer -= Time.deltaTime;
		if (hurtTimer <= 0f)
		{
			hurtTimer = 1f;
			targetPlayer.playerHealth.HurtOther(hurtDamage, targetPlayer.transform.position, false, SemiFunc.EnemyGetIndex(enemy), false);
		}
		if (stateTimer <= 0f) UpdateState(State.TargetLost);
	}

	public void TargetFailSafe()
	{
		if (targetPlayer == null && currentState == State.HasTarget) UpdateState(State.TargetLost);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void RotationAnimation()
	{
		if (eyeTransform == null || targetPlayer == null || currentState != State.HasTarget) return;
		Vector3 direction = targetPlayer.transform.position - eyeTransform.position;
		if (direction.sqrMagnitude > 0.0001f) eyeTransform.rotation = Quaternion.LookRotation(direction);
	}

	public void OnSpawn()
	{
		targetPlayer = null;
		UpdateState(State.Spawn);
		stateTimer = 1f;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void OnVisionTrigger()
	{
		if (enemy == null || enemy.Vision == null || currentState == State.HasTarget || enemy.IsStunned()) return;
		targetPlayer = enemy.Vision.onVisionTriggeredPlayer;
		UpdateState(State.HasTarget);
	}

	public void OnDeath()
	{
		UpdateState(State.Despawn);
	}
}
