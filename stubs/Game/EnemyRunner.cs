// Stand-in for the game's EnemyRunner (the runner enemy's controller; the game is not available here): keeps
// its state, target and facing; state changes do what their name says.
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnemyRunner : MonoBehaviour
{
	public enum State { Spawn, Idle, Roam, Wander, Vision, ScanWait, ScanExit, Chase, Sticky, GetUp, StuckWait, StuckEscape }

	public State currentState = State.Spawn;
	public EnemyRunnerAnim animator;
	public Transform feetTransform;
	public HurtCollider hurtCollider;
	internal Enemy enemy;
	private PlayerAvatar targetPlayer;
	private Quaternion rotationTarget = Quaternion.identity;
	private SpringQuaternion rotationSpring = new SpringQuaternion();
	private float stateTimer;
	private bool stateImpulse;

	private void Awake()
	{
		enemy = GetComponent<Enemy>();
		if (animator == null) animator = GetComponentInChildren<EnemyRunnerAnim>(true);
		if (feetTransform == null) feetTransform = transform;
		if (hurtCollider == null) hurtCollider = GetComponentInChildren<HurtCollider>(true);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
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

	public void OnSpawn() { UpdateState(State.Spawn); }
}
