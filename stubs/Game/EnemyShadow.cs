// Stand-in for the game's EnemyShadow (the shadow enemy's controller; the game is not available here): keeps
// its state, target, slap time and stuck-attack point; the hurt-collider step runs each frame with an empty body.
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnemyShadow : MonoBehaviour
{
	public enum State { Spawn, Idle, ChooseTarget, Follow, Attack, Charge, Stuck, CoolDown, Leave, Despawn }

	public State currentState = State.Spawn;
	public EnemyShadowAnim anim;
	public GameObject hurtCollider;
	public GameObject hurtColliderWave;
	internal Enemy enemy;
	private PlayerAvatar playerTarget;
	private double slapStartTimeNetwork;
	private Vector3 stuckAttackTarget;
	private bool isStuckAttacking;
	private float stateTimer;
	private bool stateImpulse;

	private void Awake()
	{
		enemy = GetComponent<Enemy>();
		if (anim == null) anim = GetComponentInChildren<EnemyShadowAnim>(true);
		if (hurtCollider == null) hurtCollider = Part("Hurt Collider");
		if (hurtColliderWave == null) hurtColliderWave = Part("Hurt Collider Wave");
	}

	// The prefab's hurt areas: inactive children until an attack turns them on.
	private GameObject Part(string _name)
	{
		GameObject part = new GameObject(_name);
		part.transform.SetParent(transform, false);
		part.SetActive(false);
		return part;
	}

	private void Update()
	{
		HurtColliderLogic();
		// A fresh spawn rests a moment, then idles.
		if (currentState != State.Spawn) return;
		if (stateImpulse) { stateImpulse = false; stateTimer = 1f; }
		stateTimer -= Time.deltaTime;
		if (stateTimer <= 0f) UpdateState(State.Idle);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void HurtColliderLogic() { }

	private void UpdateState(State _state)
	{
		if (_state == State.Attack) slapStartTimeNetwork = Time.timeAsDouble;
		currentState = _state;
		stateImpulse = true;
		stateTimer = 0f;
	}

	private void UpdatePlayerTarget(PlayerAvatar _player) { playerTarget = _player; }

	public void OnSpawn() { UpdateState(State.Spawn); }
}
