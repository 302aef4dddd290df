// Stand-in for the game's EnemyHunter controller (the game is not available here): the enemy that
// shoots at what it hears. It keeps its state and gun parts; ShootRPC fires a shot at a point.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class EnemyHunter : MonoBehaviour
{
	public enum State { Spawn, Idle, Roam, Investigate, Aim, Shoot, ShootEnd, Attack, Leave, Stun, Despawn }

	public State currentState = State.Spawn;
	public Enemy enemy;
	public EnemyHunterAlwaysActive enemyHunterAlwaysActive;
	public Transform gunTipTransform;
	public Transform shootEffectTransform;
	public List<ParticleSystem> shootEffects = new List<ParticleSystem>();
	public HurtCollider hurtCollider;
	public LineRenderer lineRenderer;
	public Sound soundShoot = new Sound();
	public Sound soundShootGlobal = new Sound();
	public Sound soundHit = new Sound();

	internal Vector3 investigatePoint;
	internal float stateTimer;

	void Awake()
	{
		if (enemy == null) enemy = GetComponent<Enemy>();
		if (gunTipTransform == null) gunTipTransform = transform;
		if (shootEffectTransform == null) shootEffectTransform = gunTipTransform;
	}

	void Update()
	{
		if (stateTimer > 0f) stateTimer -= Time.deltaTime;
		// A fresh spawn settles for a moment, then idles.
		if (currentState == State.Spawn && stateTimer <= 0f) UpdateState(State.Idle);
		if (enemy != null && enemy.IsStunned()) UpdateState(State.Stun);
		else if (currentState == State.Stun) UpdateState(State.Idle);
		// It aims at what it heard, the master fires the shot to everyone, then it rests.
		else if (currentState == State.Aim && stateTimer <= 0f) UpdateState(State.Shoot);
		else if (currentState == State.Shoot && SemiFunc.IsMasterClientOrSingleplayer())
		{
			GetComponent<PhotonView>().RPC("ShootRPC", RpcTarget.All, investigatePoint);
			UpdateState(State.ShootEnd);
			stateTimer = 1f;
		}
		else if (currentState == State.ShootEnd && stateTimer <= 0f) UpdateState(State.Idle);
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
		UpdateState(State.Spawn);
		stateTimer = 1f;
	}

	public void OnInvestigate()
	{
		if (currentState != State.Idle && currentState != State.Roam && currentState != State.Investigate) return;
		investigatePoint = enemy.StateInvestigate.onInvestigateTriggeredPosition;
		UpdateState(State.Aim);
		stateTimer = 1f;
	}

	public void OnDeath()
	{
		UpdateState(State.Despawn);
	}

	[PunRPC]
	public void ShootRPC(Vector3 _hitPosition, PhotonMessageInfo _info)
	{
		shootEffectTransform.SetPositionAndRotation(gunTipTransform.position, gunTipTransform.rotation);
		foreach (ParticleSystem effect in shootEffects)
			if (effect != null) effect.Play();
		if (lineRenderer != null)
		{
			lineRenderer.SetPosition(0, gunTipTransform.position);
			lineRenderer.SetPosition(1, _hitPosition);
		}
		if (hurtCollider != null) hurtCollider.transform.position = _hitPosition;
		soundShoot?.Play(gunTipTransform.position);
		soundShootGlobal?.Play(gunTipTransform.position);
		soundHit?.Play(_hitPosition);
		if (enemyHunterAlwaysActive != null) enemyHunterAlwaysActive.Trigger();
		UpdateState(State.ShootEnd);
	}
}
