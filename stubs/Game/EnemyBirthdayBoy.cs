// Stand-in for the class of another enemy mod, EnemyBirthdayBoy (not available here): an enemy that
// places balloons around the level and turns on the player who pops them. It keeps its state, its
// target and its balloons (by key position).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class EnemyBirthdayBoy : MonoBehaviour
{
	public enum State { Spawn, Idle, Roam, GoToBalloonPlacement, PlaceBalloon, WalkPlaceWait, Investigate, Watch, CreepyStare, StandUp, TargetPlayer, Guarding, LostPlayer, Hold, Stun, Despawn }

	public State currentState = State.Spawn;
	public EnemyBirthdayBoyAnim anim;
	public PlayerAvatar playerTarget;
	public GameObject balloonPopEffect;
	public Transform headPivot;
	public Dictionary<Vector3, GameObject> balloons = new Dictionary<Vector3, GameObject>();

	internal Enemy enemy;
	internal PhotonView photonView;
	internal float balloonInterval = 10f;
	internal Vector3 targetPosition;
	internal bool angrySpawn;
	internal float stateTimer;

	void Awake()
	{
		enemy = GetComponent<Enemy>();
		photonView = GetComponent<PhotonView>();
		if (anim == null) anim = GetComponentInChildren<EnemyBirthdayBoyAnim>(true);
	}

	void Update()
	{
		if (stateTimer > 0f) stateTimer -= Time.deltaTime;
		// A fresh spawn settles for a moment, then idles.
		if (currentState == State.Spawn && stateTimer <= 0f) UpdateState(State.Idle);
		if (enemy != null && enemy.IsStunned()) UpdateState(State.Stun);
		else if (currentState == State.Stun) UpdateState(State.Idle);
	}

	public void UpdateState(State _state)
	{
		if (currentState == _state) return;
		currentState = _state;
		stateTimer = 0f;
	}

	public bool AttackState() => currentState == State.StandUp || currentState == State.TargetPlayer;

	void UpdatePlayerTarget(PlayerAvatar _player)
	{
		playerTarget = _player;
	}

	public void OnSpawn()
	{
		playerTarget = null;
		UpdateState(angrySpawn ? State.TargetPlayer : State.Spawn);
		stateTimer = 1f;
		angrySpawn = false;
	}

	public void OnVision()
	{
		if (enemy == null || enemy.Vision == null || !AttackState()) return;
		UpdatePlayerTarget(enemy.Vision.onVisionTriggeredPlayer);
	}

	public void OnInvestigate()
	{
		if (AttackState()) return;
		targetPosition = enemy.StateInvestigate.onInvestigateTriggeredPosition;
		UpdateState(State.Investigate);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void OnDeath()
	{
		foreach (Vector3 key in new List<Vector3>(balloons.Keys)) RemoveBalloon(key, true);
		UpdateState(State.Despawn);
	}

	[PunRPC]
	void SpawnBalloonRPC(Vector3 _keyPos, PhotonMessageInfo _info)
	{
		if (balloons.ContainsKey(_keyPos)) return;
		GameObject balloon = new GameObject("Balloon");
		balloon.transform.position = _keyPos;
		balloons[_keyPos] = balloon;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	void RemoveBalloon(Vector3 _position, bool _manualRemove)
	{
		if (!balloons.TryGetValue(_position, out GameObject balloon)) return;
		balloons.Remove(_position);
		if (balloon == null) return;
		if (balloonPopEffect != null) Instantiate(balloonPopEffect, balloon.transform.position, Quaternion.identity);
		Destroy(balloon);
	}
}
