// Stand-in for the game's ItemGrenadeDuctTaped (the game is not available here): a grenade that bursts into
// smaller grenades when it detonates.
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemGrenadeDuctTaped : MonoBehaviour
{
	private void Awake()
	{
		ItemGrenade grenade = GetComponent<ItemGrenade>();
		if (grenade != null) grenade.onDetonate.AddListener(Explosion);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void Explosion()
	{
		// The small grenades it throws out are prefabs this stand-in does not have.
	}
}
