// Stand-in for the game's EnemyTick (the tick enemy's controller; the game is not available here): keeps its
// state, target and Enemy; state changes do what their name says.
using UnityEngine;

public class EnemyTick : MonoBehaviour
{
	public enum State { Spawn, Idle, Tumble, TumbleEnd, RideVehicle, RunAway, RunAwayIdle }

	public State currentState = State.Spawn;
	public Enemy enemy;
	private PlayerAvatar playerTarget;
	private float stateTimer;
	private bool stateImpulse;

	private void Awake()
	{
		if (enemy == null) enemy = GetComponent<Enemy>();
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

	public void OnSpawn() { UpdateState(State.Spawn); }
}
