// Stand-in for the game's EnemySnatcher (the snatcher enemy's controller; the game is not available here):
// keeps its state, target, parts and death tuning; sight and the tongue-attack state changes do what their
// names say.
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnemySnatcher : MonoBehaviour
{
	public enum State
	{
		Spawn, Idle, FindNearbyValuable, Chase, TongueAttackTellPlayer, TongueAttackTellPhysObject, Attack,
		Disappointed, Frustrated, RiderPanic
	}

	public State currentState = State.Spawn;
	public Enemy enemy;
	public Transform mouthTransform;
	public float deathTime = 2f;
	public Vector2 deathZapSpeed = new Vector2(2f, 8f);
	public float deathSpinSpeed = 360f;
	public Vector2 deathBuildUpPitch = new Vector2(0.8f, 1.6f);
	public float deathLiftDistance = 1f;
	public float deathLiftMultiplier = 1f;
	public ParticleSystem particleBits;
	public ParticleSystem particleImpact;
	public Sound soundDeath = new Sound();
	public Sound soundDeathBuildUpLoop = new Sound();
	public Sound soundDespawn = new Sound();
	private PlayerAvatar playerTarget;
	private float stateTimer;
	private bool stateImpulse;

	private bool CeilingAttached { get; set; }

	private void Awake()
	{
		if (enemy == null) enemy = GetComponent<Enemy>();
		if (mouthTransform == null) mouthTransform = transform;
	}

	private void Update()
	{
		// A fresh spawn rests a moment, then idles.
		if (currentState != State.Spawn) return;
		if (stateImpulse) { stateImpulse = false; stateTimer = 1f; }
		stateTimer -= Time.deltaTime;
		if (stateTimer <= 0f) UpdateState(State.Idle);
	}

	private void UpdateState(State _state)
	{
		currentState = _state;
		stateImpulse = true;
		stateTimer = 0f;
	}

	private Transform TongueOriginTransform() { return mouthTransform; }

	// Seen when nothing that blocks sight (not the player's own body, not a room's trigger) stands between the mouth and
	// the player's head (the feet lie on the floor, which would block the line).
	private bool PlayerVisible(PlayerAvatar _player)
	{
		if (_player == null) return false;
		return !Physics.Linecast(TongueOriginTransform().position, _player.PlayerVisionTarget.VisionTransform.position, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private bool SetStateTongueAttackTellPlayer()
	{
		if (!PlayerVisible(playerTarget)) return false;
		UpdateState(State.TongueAttackTellPlayer);
		return true;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private bool SetStateTongueAttackTellPhysObject()
	{
		UpdateState(State.TongueAttackTellPhysObject);
		return true;
	}

	public void OnSpawn() { UpdateState(State.Spawn); }
}
