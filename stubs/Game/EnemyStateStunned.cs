// Stand-in for the game's EnemyStateStunned component (the game is not available here): Set stuns
// the enemy for a time (unless stuns are overridden off); when the time runs out it roams again.
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnemyStateStunned : MonoBehaviour
{
	public float stunTimer;

	internal float overrideDisableTimer;

	Enemy enemy;

	void Awake()
	{
		enemy = GetComponent<Enemy>();
	}

	void Update()
	{
		if (overrideDisableTimer > 0f) overrideDisableTimer -= Time.deltaTime;
		if (stunTimer <= 0f) return;
		stunTimer -= Time.deltaTime;
		if (enemy == null) return;
		if (stunTimer > 0f) enemy.CurrentState = EnemyState.Stunned;
		else if (enemy.IsStunned()) enemy.CurrentState = EnemyState.Roaming;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void Set(float time)
	{
		if (overrideDisableTimer > 0f) return;
		stunTimer = Mathf.Max(stunTimer, time);
		if (enemy == null || enemy.CurrentState == EnemyState.Despawn) return;
		enemy.CurrentState = EnemyState.StunnedInit;
	}

	public void OverrideDisable(float time) { overrideDisableTimer = time; }
}
