// Stand-in for the game's EnemyHeartHugger controller (the game is not available here): the enemy
// that lures players with gas and bites those caught in it. It keeps its state, target, parts and
// the players in its gas.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnemyHeartHugger : MonoBehaviour
{
	public enum State { Spawn, Idle, Roam, Investigate, Grow, Awake, LookForPlayer, LookAtPlayer, Lure, Chomp, Degrow, Stun, Despawn }

	// A player caught in the gas.
	public class PlayersInGas
	{
		public PlayerAvatar playerAvatar;
		public float timer;
	}

	public State currentState = State.Spawn;
	public Collider biteHurtCollider;
	public GameObject gasChecker;
	public ParticleSystem gasParticles;
	public Transform followTarget;
	public Transform headCenterTransform;
	public Transform headLook;
	public Transform mouthTransform;
	public Sound soundGrow = new Sound();
	public Sound soundChompBite = new Sound();
	public Sound soundChompThrust = new Sound();

	internal Enemy enemy;
	internal PlayerAvatar currentTarget;
	internal List<PlayersInGas> playersInGas = new List<PlayersInGas>();
	internal float stateTimer;
	internal float lookAtActiveTimer;

	void Awake()
	{
		enemy = GetComponent<Enemy>();
		if (headCenterTransform == null) headCenterTransform = transform;
		if (mouthTransform == null) mouthTransform = transform;
	}

	void Update()
	{
		if (stateTimer > 0f) stateTimer -= Time.deltaTime;
		// A fresh spawn settles for a moment, then idles.
		if (currentState == State.Spawn && stateTimer <= 0f) StateSet(State.Idle);
		if (lookAtActiveTimer > 0f) lookAtActiveTimer -= Time.deltaTime;
		if (enemy != null && enemy.IsStunned()) StateSet(State.Stun);
		else if (currentState == State.Stun) StateSet(State.Idle);
		if (currentState == State.Lure) StateLure();
		ShootGasLogic();
		LookAtTarget();
		foreach (PlayersInGas caught in playersInGas.ToArray())
		{
			caught.timer -= Time.deltaTime;
			if (caught.timer <= 0f || caught.playerAvatar == null) RemovePlayerFromGas(caught.playerAvatar);
		}
	}

	public void StateSet(State _state)
	{
		if (currentState == _state) return;
		currentState = _state;
		stateTimer = 0f;
	}

	// Pulls the caught player closer while the lure lasts.
	[MethodImpl(MethodImplOptions.NoInlining)]
	void StateLure()
	{
		if (playersInGas.Count == 0) StateSet(State.LookForPlayer);
	}

	// Gas flows while luring or looking at a player.
	[MethodImpl(MethodImplOptions.NoInlining)]
	void ShootGasLogic()
	{
		if (gasParticles == null) return;
		bool gassing = currentState == State.LookAtPlayer || currentState == State.Lure;
		if (gassing && !gasParticles.isPlaying) gasParticles.Play();
		else if (!gassing && gasParticles.isPlaying) gasParticles.Stop();
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	void LookAtTarget()
	{
		if (headLook == null || currentTarget == null || lookAtActiveTimer <= 0f) return;
		headLook.LookAt(currentTarget.transform.position);
	}

	// A player was reached by the gas: they are caught and lured.
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void PlayerInGas(PlayerAvatar _player)
	{
		PlayersInGas caught = playersInGas.Find(p => p.playerAvatar == _player);
		if (caught == null) playersInGas.Add(caught = new PlayersInGas { playerAvatar = _player });
		caught.timer = 1f;
		currentTarget = _player;
		lookAtActiveTimer = 1f;
		if (currentState == State.LookAtPlayer || currentState == State.LookForPlayer) StateSet(State.Lure);
	}

	public void RemovePlayerFromGas(PlayerAvatar _player)
	{
		playersInGas.RemoveAll(p => p.playerAvatar == _player);
		if (currentTarget == _player) currentTarget = null;
	}

	public void OnSpawn()
	{
		currentTarget = null;
		playersInGas.Clear();
		StateSet(State.Spawn);
		stateTimer = 1f;
	}

	public void OnVision()
	{
		if (enemy == null || enemy.Vision == null || currentState == State.Stun) return;
		currentTarget = enemy.Vision.onVisionTriggeredPlayer;
		lookAtActiveTimer = 1f;
		if (currentState == State.Idle || currentState == State.Awake || currentState == State.LookForPlayer) StateSet(State.LookAtPlayer);
	}

	public void OnDeath()
	{
		playersInGas.Clear();
		StateSet(State.Despawn);
	}
}
