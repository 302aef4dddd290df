// Stand-in for REPOLib.Modules (the modding library is not available here): registries of network
// prefabs (kept by id and handed to Photon's prefab pool, so PhotonNetwork instantiates them by that id),
// items and enemies, and the spawn calls over them. Outside multiplayer a spawn is a plain Instantiate,
// as the callers expect (they bind such copies themselves, with no Photon callback).
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace REPOLib.Modules
{
	public static class NetworkPrefabs
	{
		static readonly Dictionary<string, PrefabRef> prefabs = new Dictionary<string, PrefabRef>();

		// What the mod registered, by id (the start example lists it).
		public static IReadOnlyDictionary<string, PrefabRef> Registered => prefabs;

		// Null when the id is taken: the callers look an id up first and treat null as failure.
		public static PrefabRef RegisterNetworkPrefab(string prefabId, GameObject prefab)
		{
			if (prefab == null || prefabs.ContainsKey(prefabId)) return null;
			var reference = new PrefabRef { Prefab = prefab, PrefabName = prefab.name, ResourcePath = prefabId };
			prefabs.Add(prefabId, reference);
			PhotonNetwork.PrefabPool.ResourceCache[prefabId] = prefab;
			return reference;
		}

		public static bool TryGetNetworkPrefabRef(string prefabId, out PrefabRef prefabRef) => prefabs.TryGetValue(prefabId, out prefabRef);

		public static GameObject SpawnNetworkPrefab(PrefabRef prefabRef, Vector3 position, Quaternion rotation, byte group = 0, params object[] data)
		{
			if (prefabRef == null || prefabRef.Prefab == null) return null;
			if (SemiFunc.IsMultiplayer()) return PhotonNetwork.InstantiateRoomObject(prefabRef.ResourcePath, position, rotation, group, data);
			return Object.Instantiate(prefabRef.Prefab, position, rotation);
		}
	}

	public static class Items
	{
		static readonly List<Item> registered = new List<Item>();

		// Every item of the game (the game stand-in fills it) and those registered here.
		public static List<Item> AllItems { get; } = new List<Item>();
		public static IReadOnlyList<Item> RegisteredItems => registered;

		public static PrefabRef RegisterItem(ItemAttributes itemAttributes)
		{
			GameObject prefab = itemAttributes.gameObject;
			PrefabRef reference = NetworkPrefabs.RegisterNetworkPrefab("Items/" + prefab.name, prefab);
			if (reference == null) return null;
			registered.Add(itemAttributes.item);
			AllItems.Add(itemAttributes.item);
			return reference;
		}
	}

	public static class Enemies
	{
		// Every enemy setup of the game (the game stand-in fills it).
		public static List<EnemySetup> AllEnemies { get; } = new List<EnemySetup>();

		// Copies each of the setup's prefabs to the point; each EnemyParent then sets itself up and
		// spawns as in the game, whether or not it starts despawned.
		public static List<EnemyParent> SpawnEnemy(EnemySetup enemySetup, Vector3 position, Quaternion rotation, bool spawnDespawned = true)
		{
			var parents = new List<EnemyParent>();
			foreach (PrefabRef prefab in enemySetup.spawnObjects)
			{
				GameObject spawned = SemiFunc.IsMultiplayer()
					? PhotonNetwork.InstantiateRoomObject(prefab.ResourcePath, position, rotation, 0, null)
					: Object.Instantiate(prefab.Prefab, position, rotation);
				EnemyParent parent = spawned != null ? spawned.GetComponent<EnemyParent>() : null;
				if (parent != null) parents.Add(parent);
			}
			return parents;
		}
	}
}
