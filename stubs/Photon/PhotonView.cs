// Stand-in for Photon.Pun's PhotonView and its companions (the networking library is not available here).
// A view's RPC calls the [PunRPC] method of that name on its GameObject's components at once when the
// target includes this client (every target but Others); a last PhotonMessageInfo parameter gets one.
// As in the library, the components are looked up once and again on RefreshRpcMonoBehaviourCache.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
	public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

	[AttributeUsage(AttributeTargets.Method)]
	public class PunRPC : Attribute { }

	public struct PhotonMessageInfo
	{
		public readonly Player Sender;
		public readonly PhotonView photonView;

		internal PhotonMessageInfo(Player sender, double sentServerTime, PhotonView view)
		{
			Sender = sender; SentServerTime = sentServerTime; photonView = view;
		}

		public double SentServerTime { get; }
	}

	public interface IPunInstantiateMagicCallback
	{
		void OnPhotonInstantiate(PhotonMessageInfo info);
	}

	public class PhotonView : MonoBehaviour
	{
		static readonly Dictionary<int, PhotonView> views = new Dictionary<int, PhotonView>();
		static readonly Dictionary<(Type, string), MethodInfo[]> rpcMethods = new Dictionary<(Type, string), MethodInfo[]>();

		int viewId;
		List<MonoBehaviour> rpcBehaviours;

		public int ViewID
		{
			get => viewId;
			set
			{
				if (views.TryGetValue(viewId, out PhotonView registered) && ReferenceEquals(registered, this)) views.Remove(viewId);
				viewId = value;
				if (value != 0) views[value] = this;
			}
		}

		public object[] InstantiationData { get; set; }
		// Ids below 1000 belong to the room (scene objects and room objects), owned by the master client.
		public bool IsRoomView => viewId / PhotonNetwork.MaxViewIds == 0;
		public bool IsMine => IsRoomView ? PhotonNetwork.IsMasterClient : viewId / PhotonNetwork.MaxViewIds == PhotonNetwork.LocalPlayer.ActorNumber;

		public static PhotonView Find(int viewID) => views.TryGetValue(viewID, out PhotonView view) && view != null ? view : null;

		void OnDestroy()
		{
			if (views.TryGetValue(viewId, out PhotonView registered) && ReferenceEquals(registered, this)) views.Remove(viewId);
		}

		public void RefreshRpcMonoBehaviourCache() => rpcBehaviours = GetComponents<MonoBehaviour>().ToList();

		public void RPC(string methodName, RpcTarget target, params object[] parameters)
		{
			// This client is alone in the room, so "others" reach nobody.
			if (target == RpcTarget.Others || target == RpcTarget.OthersBuffered) return;
			Execute(methodName, parameters ?? new object[0]);
		}

		public void RPC(string methodName, Player targetPlayer, params object[] parameters)
		{
			if (targetPlayer != null && targetPlayer.IsLocal) Execute(methodName, parameters ?? new object[0]);
		}

		void Execute(string methodName, object[] parameters)
		{
			if (rpcBehaviours == null) RefreshRpcMonoBehaviourCache();
			var info = new PhotonMessageInfo(PhotonNetwork.LocalPlayer, PhotonNetwork.Time, this);
			int received = 0;
			foreach (MonoBehaviour behaviour in rpcBehaviours.ToArray())
			{
				if (behaviour == null) continue;
				foreach (MethodInfo method in RpcMethods(behaviour.GetType(), methodName))
				{
					ParameterInfo[] declared = method.GetParameters();
					object[] args = parameters;
					if (declared.Length == parameters.Length + 1 && declared[declared.Length - 1].ParameterType == typeof(PhotonMessageInfo))
						args = parameters.Append(info).ToArray();
					if (!Fits(declared, args)) continue;
					received++;
					try { method.Invoke(behaviour, args); }
					catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
				}
			}
			if (received == 0)
				Console.WriteLine($"[Error  :Photon] PhotonView with ID {viewId} has no method \"{methodName}\" marked with [PunRPC] that takes these arguments: {string.Join(", ", parameters.Select(p => p?.GetType().Name ?? "null"))}");
		}

		static bool Fits(ParameterInfo[] declared, object[] args)
		{
			if (declared.Length != args.Length) return false;
			for (int i = 0; i < args.Length; i++)
			{
				Type type = declared[i].ParameterType;
				if (args[i] == null ? type.IsValueType && Nullable.GetUnderlyingType(type) == null : !type.IsInstanceOfType(args[i])) return false;
			}
			return true;
		}

		static MethodInfo[] RpcMethods(Type type, string name)
		{
			if (rpcMethods.TryGetValue((type, name), out MethodInfo[] found)) return found;
			var list = new List<MethodInfo>();
			// Private methods of base classes are only visible on the class that declares them.
			for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
				foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					if (m.Name == name && m.IsDefined(typeof(PunRPC), true) && !list.Any(o => o.GetBaseDefinition() == m.GetBaseDefinition()))
						list.Add(m);
			return rpcMethods[(type, name)] = list.ToArray();
		}
	}

	// Keeps transforms in step between clients; with no other client there is nothing to send.
	public class PhotonTransformView : MonoBehaviour { }

	public class MonoBehaviourPunCallbacks : MonoBehaviour, IInRoomCallbacks
	{
		PhotonView view;

		public PhotonView photonView => view != null ? view : view = GetComponent<PhotonView>();

		public virtual void OnEnable() => PhotonNetwork.AddCallbackTarget(this);
		public virtual void OnDisable() => PhotonNetwork.RemoveCallbackTarget(this);

		public virtual void OnPlayerEnteredRoom(Player newPlayer) { }
		public virtual void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged) { }
		public virtual void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps) { }
	}
}
