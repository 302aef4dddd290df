// Stand-in for the game's EnemyBang controller (the game is not available here): one of a pack of
// small exploding enemies steered by EnemyBangDirector. It keeps its state, its parts and its place
// in the pack; the senses pass on to the director, and ExplodeRPC blows it up.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class EnemyBang : MonoBehaviour
{
	public enum State { Spawn, Idle, Roam, Investigate, Charge, Fuse, Stunned, Despawn }

	public State currentState = State.Spawn;
	public EnemyBangAnim anim;
	public Transform rotationTransform;
	public Transform headLookAtSource;
	public Transform talkTopSource;
	public Transform talkBottomSource;
	public List<GameObject> headObjects = new List<GameObject>();
	public List<ParticleSystem> deathEffects = new List<ParticleSystem>();
	public SpringQuaternion horizontalRotationSpring = new SpringQuaternion();

	internal Enemy enemy;
	internal int directorIndex = -1;
	internal ParticlePrefabExplosion explosionScript;
	internal float stateTimer;

	void Awake()
	{
		enemy = GetComponent<Enemy>();
		if (anim == null) anim = GetComponentInChildren<EnemyBangAnim>(true);
		if (rotationTransform == null) rotationTransform = transform;
	}

	void Start()
	{
		if (EnemyBangDirector.instance != null) EnemyBangDirector.instance.SetupSingle(this);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	void Update()
	{
		if (stateTimer > 0f) stateTimer -= Time.deltaTime;
		// A fresh spawn settles for a moment, then idles.
		if (currentState == State.Spawn && stateTimer <= 0f) UpdateState(State.Idle);
		if (enemy == null) return;
		if (enemy.IsStunned()) UpdateState(State.Stunned);
		else if (currentState == State.Stunned) UpdateState(State.Idle);
	}

	void UpdateState(State _state)
	{
		if (currentState == _state) return;
		currentState = _state;
		stateTimer = 0f;
	}

	public void OnSpawn()
	{
		UpdateState(State.Spawn);
		stateTimer = 1f;
	}

	public void OnInvestigate()
	{
		if (EnemyBangDirector.instance != null && enemy.StateInvestigate != null)
			EnemyBangDirector.instance.Investigate(enemy.StateInvestigate.onInvestigateTriggeredPosition);
	}

	public void OnVision()
	{
		if (EnemyBangDirector.instance != null && enemy.Vision != null)
			EnemyBangDirector.instance.SetTarget(enemy.Vision.onVisionTriggeredPlayer);
	}

	public void OnDeath()
	{
		foreach (ParticleSystem effect in deathEffects)
			if (effect != null) effect.Play();
		UpdateState(State.Despawn);
	}

	[PunRPC]
	void ExplodeRPC(PhotonMessageInfo _info)
	{
		UpdateState(State.Despawn);
		if (SemiFunc.IsMasterClientOrSingleplayer() && enemy != null && enemy.Health != null)
			enemy.Health.Death(Vector3.zero);
	}

	// The explosion hit another enemy.
	[MethodImpl(MethodImplOptions.NoInlining)]
	void OnExplodeHitEnemy()
	{
	}
}
