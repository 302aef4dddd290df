// Stand-in for the game's EnemyHeadController (the game is not available here): the floating head
// enemy, which moves through the shared EnemyState kept on its Enemy; it holds its animation part.
using UnityEngine;

public class EnemyHeadController : MonoBehaviour
{
	public EnemyHeadAnimationSystem AnimationSystem;

	void Awake()
	{
		if (AnimationSystem == null) AnimationSystem = GetComponentInChildren<EnemyHeadAnimationSystem>(true);
	}
}
