// Stand-in for the game's SlowWalkerAttack (the game is not available here): the slow walker's attack
// volume, owned by its enemy; its impact effect and sounds.
using System.Runtime.CompilerServices;
using UnityEngine;

public class SlowWalkerAttack : MonoBehaviour
{
	public Enemy enemy;
	public GameObject attackImpact;
	public Sound soundVacuumBuildup;
	public Sound soundImpact;

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void Update()
	{
		if (enemy == null) enemy = GetComponentInParent<EnemyParent>()?.GetComponentInChildren<Enemy>(true);
	}
}
