// Stand-in for the game's EnemyStateInvestigate component (the game is not available here): an
// enemy's hearing. Set records where to go and tells the controller (OnInvestigate).
using UnityEngine;

public class EnemyStateInvestigate : MonoBehaviour
{
	public float rangeMultiplier = 1f;

	internal Vector3 onInvestigateTriggeredPosition;
	internal bool onInvestigateTriggeredPathfindOnly;

	Enemy enemy;

	void Awake()
	{
		enemy = GetComponent<Enemy>();
	}

	public void Set(Vector3 position, bool pathfindOnly)
	{
		onInvestigateTriggeredPosition = position;
		onInvestigateTriggeredPathfindOnly = pathfindOnly;
		if (enemy == null) return;
		if (enemy.CurrentState == EnemyState.Roaming || enemy.CurrentState == EnemyState.Investigate) enemy.CurrentState = EnemyState.Investigate;
		enemy.Send("OnInvestigate");
	}
}
