// Stand-in for the game's ItemGrenadeHuman (the game is not available here): a small grenade thrown out by
// a bigger one; Spawn arms it.
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemGrenadeHuman : MonoBehaviour
{
	private void Start() { Spawn(); }

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void Spawn()
	{
		ItemGrenade grenade = GetComponent<ItemGrenade>();
		if (grenade != null) grenade.isSpawnedGrenade = true;
	}
}
