// Stand-in for the game's ItemGrenadeHuman (the game is not available here): a small grenade thrown out by
// a bigger one; Spawn, called by the grenade that throws it, arms it.
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemGrenadeHuman : MonoBehaviour
{
	[MethodImpl(MethodImplOptions.NoInlining)]
	internal void Spawn()
	{
		ItemGrenade grenade = GetComponent<ItemGrenade>();
		if (grenade != null) grenade.isSpawnedGrenade = true;
	}
}
