// Stand-in for the game's EnemyThinMan (the thin man enemy's controller; the game is not available here):
// keeps its state, target and teleport; spawning, teleporting and the state steps do what their names say.
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnemyThinMan : MonoBehaviour
{
	public enum State { Spawn, Stand, OnScreen, Zoom }

	public State currentState = State.Spawn;
	public EnemyThinManAnim anim;
	internal Enemy enemy;
	private PlayerAvatar playerTarget;
	private Vector3 teleportPosition;
	private bool teleporting;
	private float stateTimer;
	private bool stateImpulse;

	private void Awake()
	{
		enemy = GetComponent<Enemy>();
		if (anim == null) anim = GetComponentInChildren<EnemyThinManAnim>(true);
	}

	private void Update()
	{
		if (teleporting)
		{
			teleporting = false;
			if (enemy != null) enemy.EnemyTeleported(teleportPosition);
			else transform.position = teleportPosition;
		}
		switch (currentState)
		{
			case State.Spawn: StateSpawn(); break;
			case State.Stand: StateStand(); break;
			case State.OnScreen: StateOnScreen(); break;
		}
	}

	// A fresh spawn rests a moment, then stands.
	private void StateSpawn()
	{
		if (stateImpulse) { stateImpulse = false; stateTimer = 1f; }
		stateTimer -= Time.deltaTime;
		if (stateTimer <= 0f) UpdateState(State.Stand);
	}

	[MethodImpl(MethodImplOptions.NoInlining)] private void StateStand() { }
	[MethodImpl(MethodImplOptions.NoInlining)] private void StateOnScreen() { }

	private void UpdateState(State _state)
	{
		currentState = _state;
		stateImpulse = true;
		stateTimer = 0f;
	}

	private void SetTarget(PlayerAvatar _player) { playerTarget = _player; }

	// Picks a level point to appear at; the move happens on the next frame.
	private bool Teleport(bool _spawn, bool _leave)
	{
		LevelPoint point = _leave ? SemiFunc.LevelPointGet(transform.position, 20f, 999f) : SemiFunc.LevelPointGet(transform.position, 5f, 20f);
		if (point == null) return false;
		teleportPosition = point.transform.position;
		teleporting = true;
		return true;
	}

	public void SmokeEffect(Vector3 _position) { }

	// During the spawn idle pause it stays where it was placed; otherwise it moves on at once.
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void OnSpawn()
	{
		SetTarget(null);
		if (!SemiFunc.EnemySpawnIdlePause()) Teleport(true, false);
		UpdateState(State.Spawn);
	}
}
