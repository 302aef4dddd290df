// Stand-in for the game's EnemyHeartHuggerGasChecker (the game is not available here): one puff of
// gas. It drifts, grows to its size and lives its time; a player it reaches with nothing in between
// is caught in the owner's gas.
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnemyHeartHuggerGasChecker : MonoBehaviour
{
	internal EnemyHeartHugger enemyHeartHugger;
	internal Vector3 velocity;
	internal float scaleTarget = 1f;
	internal float lifeTimeMax = 2f;
	internal float lifeTime;

	[MethodImpl(MethodImplOptions.NoInlining)]
	void Update()
	{
		transform.position += velocity * Time.deltaTime;
		transform.localScale = Vector3.MoveTowards(transform.localScale, Vector3.one * scaleTarget, Time.deltaTime * 2f);
		lifeTime += Time.deltaTime;
		if (lifeTime >= lifeTimeMax || enemyHeartHugger == null)
		{
			Destroy(gameObject);
			return;
		}
		float radius = transform.localScale.x * 0.5f;
		foreach (PlayerAvatar player in GameDirector.instance.PlayerList)
		{
			if (player == null) continue;
			Vector3 delta = player.transform.position - transform.position;
			if (delta.magnitude > radius) continue;
			if (Physics.Raycast(transform.position, delta.normalized, delta.magnitude, (int)SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore)) continue;
			enemyHeartHugger.PlayerInGas(player);
		}
	}
}
