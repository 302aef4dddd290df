// Stand-in for the game's ItemGrenadeDuctTaped (the game is not available here): a grenade that bursts into
// smaller grenades when it detonates.
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemGrenadeDuctTaped : MonoBehaviour
{
	public GameObject smallGrenade;

	private void Awake()
	{
		ItemGrenade grenade = GetComponent<ItemGrenade>();
		if (grenade != null) grenade.onDetonate.AddListener(Explosion);
	}

	// The master throws out three small grenades around the blast, each armed as it is spawned.
	[MethodImpl(MethodImplOptions.NoInlining)]
	private void Explosion()
	{
		if (smallGrenade == null || !SemiFunc.IsMasterClientOrSingleplayer()) return;
		for (int i = 0; i < 3; i++)
		{
			Vector3 direction = Quaternion.Euler(0f, i * 120f, 0f) * new Vector3(0f, 1f, 1f).normalized;
			GameObject small = Instantiate(smallGrenade, transform.position + direction * 0.3f, Quaternion.identity);
			small.GetComponent<ItemGrenadeHuman>().Spawn();
			small.GetComponent<Rigidbody>().AddForce(direction * 3f, ForceMode.Impulse);
		}
	}
}
