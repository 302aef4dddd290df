// Stand-in for the game's EnemyBombThrower controller (the game is not available here): the body
// that grows a head and launches it at players; it keeps the head and where it spawns.
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnemyBombThrower : MonoBehaviour
{
	public EnemyBombThrowerHead head;
	public Transform headSpawnTransform;

	internal Enemy enemy;
	internal bool headGrown;

	void Awake()
	{
		enemy = GetComponent<Enemy>();
		if (head == null) head = GetComponentInChildren<EnemyBombThrowerHead>(true);
		if (head != null) head.controller = this;
		if (headSpawnTransform == null) headSpawnTransform = transform;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void OnSpawn()
	{
		headGrown = false;
		if (head != null) head.UpdateState(EnemyBombThrowerHead.State.Disabled);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void OnDeath()
	{
		if (head != null) head.UpdateState(EnemyBombThrowerHead.State.Disabled);
	}
}
