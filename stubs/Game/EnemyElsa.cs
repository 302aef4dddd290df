// Stand-in for the class of another enemy mod, EnemyElsa (not available here): a small pet-like enemy
// that grows into a big pursuer when angered. It keeps its state, size and target.
using UnityEngine;

public class EnemyElsa : MonoBehaviour
{
	public enum State { Spawn, Idle, Roam, Investigate, PetSmall, AggroSmall, SmallToBig, Transform, Pursue, Attack, TransformBigToSmall, Stun, Despawn }

	public State currentState = State.Spawn;
	public Enemy enemy;

	internal PlayerAvatar playerTarget;
	internal bool big;
	internal float stateTimer;

	void Awake()
	{
		if (enemy == null) enemy = GetComponent<Enemy>();
	}

	void Update()
	{
		if (stateTimer > 0f) stateTimer -= Time.deltaTime;
		// A fresh spawn settles for a moment, then idles.
		if (currentState == State.Spawn && stateTimer <= 0f) UpdateState(State.Idle);
		if (currentState == State.SmallToBig || currentState == State.Transform) big = true;
		else if (currentState == State.TransformBigToSmall || currentState == State.Spawn) big = false;
	}

	void UpdateState(State _state)
	{
		if (currentState == _state) return;
		currentState = _state;
		stateTimer = 0f;
	}

	bool IsBig() => big;

	public void OnSpawn()
	{
		playerTarget = null;
		UpdateState(State.Spawn);
		stateTimer = 1f;
	}

	public void OnVision()
	{
		if (enemy == null || enemy.Vision == null) return;
		playerTarget = enemy.Vision.onVisionTriggeredPlayer;
		if (big && currentState != State.Pursue) UpdateState(State.Pursue);
	}

	public void OnHurt()
	{
		if (!big) UpdateState(State.AggroSmall);
	}

	public void OnDeath()
	{
		UpdateState(State.Despawn);
	}
}
