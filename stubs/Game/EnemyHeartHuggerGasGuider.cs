// Stand-in for the game's EnemyHeartHuggerGasGuider (the game is not available here): leads a caught
// player's lure towards the owner's mouth while they stay in the gas.
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnemyHeartHuggerGasGuider : MonoBehaviour
{
	internal EnemyHeartHugger enemyHeartHugger;
	internal PlayerAvatar player;

	[MethodImpl(MethodImplOptions.NoInlining)]
	void Update()
	{
		if (enemyHeartHugger == null || player == null || !enemyHeartHugger.playersInGas.Exists(p => p.playerAvatar == player))
		{
			Destroy(gameObject);
			return;
		}
		transform.position = Vector3.MoveTowards(transform.position, enemyHeartHugger.mouthTransform.position, Time.deltaTime);
	}
}
