// Stand-in for the game's Enemy component (the game is not available here): the body every enemy
// shares. It keeps the shared state, the target and the links to its parts, and passes the
// spawn, hurt, death and sense messages on to the enemy's own controller.
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine;

public class Enemy : MonoBehaviour
{
	internal EnemyParent EnemyParent;
	public Transform CenterTransform;
	public EnemyState CurrentState = EnemyState.Spawn;
	public bool EnemyNearMusic;
	public bool SightingStinger;

	internal PlayerAvatar TargetPlayerAvatar;
	internal EnemyRigidbody Rigidbody;
	internal EnemyNavMeshAgent NavMeshAgent;
	internal EnemyVision Vision;
	internal EnemyHealth Health;
	internal EnemyGrounded Grounded;
	internal EnemyStateInvestigate StateInvestigate;
	internal EnemyStateStunned StateStunned;
	internal bool MasterClient;
	internal float DisableChaseTimer;
	internal float FreezeTimer;
	internal float SpawnTimer;

	void Awake()
	{
		EnemyParent = GetComponentInParent<EnemyParent>();
		Rigidbody = GetComponentInChildren<EnemyRigidbody>(true);
		NavMeshAgent = GetComponent<EnemyNavMeshAgent>();
		Vision = GetComponent<EnemyVision>();
		Health = GetComponent<EnemyHealth>();
		Grounded = GetComponentInChildren<EnemyGrounded>(true);
		StateInvestigate = GetComponent<EnemyStateInvestigate>();
		StateStunned = GetComponent<EnemyStateStunned>();
		if (CenterTransform == null) CenterTransform = transform;
		MasterClient = SemiFunc.IsMasterClientOrSingleplayer();
	}

	void Update()
	{
		if (DisableChaseTimer > 0f) DisableChaseTimer -= Time.deltaTime;
		if (FreezeTimer > 0f) FreezeTimer -= Time.deltaTime;
		// A fresh spawn settles for a moment, then roams.
		if (CurrentState == EnemyState.Spawn && (SpawnTimer -= Time.deltaTime) <= 0f) CurrentState = EnemyState.Roaming;
	}

	public bool IsStunned() => CurrentState == EnemyState.StunnedInit || CurrentState == EnemyState.Stunned;

	public void Spawn()
	{
		CurrentState = EnemyState.Spawn;
		SpawnTimer = 1f;
		TargetPlayerAvatar = null;
		Send("OnSpawn");
	}

	public void EnemyTeleported(Vector3 _teleportPosition)
	{
		transform.position = _teleportPosition;
		if (Rigidbody != null) Rigidbody.Teleported(_teleportPosition);
		if (NavMeshAgent != null) NavMeshAgent.Warp(_teleportPosition);
	}

	public void Freeze(float _time) { FreezeTimer = _time; }

	// A player joined: the senses start tracking them.
	public void PlayerAdded(int _photonID)
	{
		if (Vision == null) return;
		Vision.VisionTriggered[_photonID] = false;
		Vision.VisionsTriggered[_photonID] = 0;
	}

	public void SetChaseTarget(PlayerAvatar _player)
	{
		if (_player == null || DisableChaseTimer > 0f) return;
		TargetPlayerAvatar = _player;
		if (CurrentState != EnemyState.Chase) CurrentState = EnemyState.ChaseBegin;
	}

	// The game wires each controller's OnSpawn/OnHurt/OnDeath/OnVision/... to the enemy's events in
	// its prefabs; here each part of the enemy is called by the first of the given names it has.
	internal void Send(params string[] messages)
	{
		foreach (MonoBehaviour behaviour in GetComponents<MonoBehaviour>())
		{
			// Only the game's own parts are wired; the mod's components keep their own methods.
			if (behaviour is Enemy || behaviour.GetType().Assembly != typeof(Enemy).Assembly) continue;
			foreach (string message in messages)
			{
				MethodInfo method = behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, System.Type.EmptyTypes, null);
				if (method == null) continue;
				try { method.Invoke(behaviour, null); }
				catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
				break;
			}
		}
	}
}
