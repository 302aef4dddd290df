// Stand-in for Photon.Pun.PhotonNetwork (the networking library is not available here): one offline room
// in which the local player (actor 1) is alone and the master client. InstantiateRoomObject copies the
// prefab registered under that id in PrefabPool (REPOLib's registry adds to it), hands out view ids and
// instantiation data, and calls OnPhotonInstantiate; room and player property changes reach the
// registered callback targets at once.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
	public static class PhotonNetwork
	{
		// View ids are creator actor * 1000 + n; 0 is the room, as in the library.
		internal const int MaxViewIds = 1000;

		public static Player LocalPlayer { get; } = new Player(1, true);
		public static Room CurrentRoom { get; } = OfflineRoom();
		public static bool InRoom => CurrentRoom != null;
		public static Player MasterClient => CurrentRoom?.MasterClient;
		public static bool IsMasterClient => MasterClient == LocalPlayer;
		public static double Time => UnityEngine.Time.timeAsDouble;
		public static DefaultPool PrefabPool { get; set; } = new DefaultPool();

		static readonly List<object> callbackTargets = new List<object>();

		static Room OfflineRoom()
		{
			var room = new Room { MasterClient = LocalPlayer };
			room.Players.Add(LocalPlayer.ActorNumber, LocalPlayer);
			return room;
		}

		public static void AddCallbackTarget(object target) { if (!callbackTargets.Contains(target)) callbackTargets.Add(target); }
		public static void RemoveCallbackTarget(object target) => callbackTargets.Remove(target);

		internal static void RaiseInRoom(Action<IInRoomCallbacks> call)
		{
			foreach (object target in callbackTargets.ToArray())
				if (target is IInRoomCallbacks callbacks) call(callbacks);
		}

		public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
		{
			// The copy comes back inactive, so its views carry their ids and data before Awake runs.
			GameObject go = PrefabPool.Instantiate(prefabName, position, rotation, out bool wasActive);
			if (go == null) return null;
			PhotonView[] views = go.GetComponentsInChildren<PhotonView>(true);
			foreach (PhotonView view in views)
			{
				view.InstantiationData = data;
				view.ViewID = AllocateRoomViewID();
			}
			if (wasActive) go.SetActive(true);
			var info = new PhotonMessageInfo(LocalPlayer, Time, views.Length > 0 ? views[0] : null);
			foreach (IPunInstantiateMagicCallback callback in go.GetComponents<IPunInstantiateMagicCallback>())
				callback.OnPhotonInstantiate(info);
			return go;
		}

		static int AllocateRoomViewID()
		{
			for (int id = 1; id < MaxViewIds; id++)
				if (PhotonView.Find(id) == null) return id;
			throw new InvalidOperationException("No free room view id.");
		}

		public static void Destroy(GameObject targetGo) => UnityEngine.Object.Destroy(targetGo);

		// Buffered RPCs are kept only for clients that join later, and none joins this offline room.
		public static void RemoveBufferedRPCs(int viewId = 0, string methodName = null) { }
	}

	// The prefab registry behind InstantiateRoomObject: ids to prefabs (REPOLib and the game stand-in add to it).
	public class DefaultPool
	{
		public readonly Dictionary<string, GameObject> ResourceCache = new Dictionary<string, GameObject>();

		internal GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation, out bool wasActive)
		{
			wasActive = false;
			if (!ResourceCache.TryGetValue(prefabId, out GameObject prefab) || prefab == null)
			{
				Console.WriteLine("[Error  :Photon] DefaultPool failed to load \"" + prefabId + "\": no prefab is registered under that id.");
				return null;
			}
			wasActive = prefab.activeSelf;
			if (wasActive) prefab.SetActive(false);
			try { return UnityEngine.Object.Instantiate(prefab, position, rotation); }
			finally { if (wasActive) prefab.SetActive(true); }
		}
	}
}
