// Stand-in for the game's EnemyTumbler (the tumbler enemy's controller; the game is not available here): keeps
// its state, target and parts; Update runs the tumble state, whose plain body does nothing more.
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnemyTumbler : MonoBehaviour
{
	public enum State { Spawn, Idle, Chase, Tell, Dash, Tumble, TumbleEnd, Scream }

	public State currentState = State.Spawn;
	public EnemyTumblerAnim enemyTumblerAnim;
	public Transform headTransform;
	public Transform hatTransform;
	public HurtCollider hurtCollider;
	internal Enemy enemy;
	private PlayerAvatar targetPlayer;
	private float stateTimer;
	private bool stateImpulse;

	private void Awake()
	{
		enemy = GetComponent<Enemy>();
		if (enemyTumblerAnim == null) enemyTumblerAnim = GetComponentInChildren<EnemyTumblerAnim>(true);
		if (headTransform == null) headTransform = transform;
		if (hatTransform == null) hatTransform = headTransform;
		if (hurtCollider == null) hurtCollider = GetComponentInChildren<HurtCollider>(true);
	}

	private void Update()
	{
		switch (currentState)
		{
			case State.Spawn:
				// A fresh spawn rests a moment, then idles.
				if (stateImpulse) { stateImpulse = false; stateTimer = 1f; }
				stateTimer -= Time.deltaTime;
				if (stateTimer <= 0f) UpdateState(State.Idle);
				break;
			case State.Tumble: StateTumble(); break;
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining)] private void StateTumble() { }

	private void UpdateState(State _state)
	{
		currentState = _state;
		stateImpulse = true;
		stateTimer = 0f;
	}

	public void OnSpawn() { UpdateState(State.Spawn); }
}
