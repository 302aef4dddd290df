// Stand-in for Photon.Realtime's Player and Room (the networking library is not available here): the one
// offline room, its players keyed by actor number, and their custom properties. SetCustomProperties
// merges (a null value removes the key) and raises the in-room callbacks at once.
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;

namespace Photon.Realtime
{
	public class Player
	{
		internal Player(int actorNumber, bool isLocal) { ActorNumber = actorNumber; IsLocal = isLocal; }

		public int ActorNumber { get; }
		public bool IsLocal { get; }
		public bool IsInactive { get; internal set; }
		public Hashtable CustomProperties { get; } = new Hashtable();

		public bool SetCustomProperties(Hashtable propertiesToSet)
		{
			if (propertiesToSet == null) return false;
			Room.Merge(CustomProperties, propertiesToSet);
			PhotonNetwork.RaiseInRoom(target => target.OnPlayerPropertiesUpdate(this, propertiesToSet));
			return true;
		}

		public override string ToString() => $"#{ActorNumber:00}";
	}

	public class Room
	{
		public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
		public Hashtable CustomProperties { get; } = new Hashtable();
		internal Player MasterClient;

		public bool SetCustomProperties(Hashtable propertiesToSet)
		{
			if (propertiesToSet == null) return false;
			Merge(CustomProperties, propertiesToSet);
			PhotonNetwork.RaiseInRoom(target => target.OnRoomPropertiesUpdate(propertiesToSet));
			return true;
		}

		internal static void Merge(Hashtable into, Hashtable changes)
		{
			foreach (KeyValuePair<object, object> change in changes)
				if (change.Value == null) into.Remove(change.Key);
				else into[change.Key] = change.Value;
		}
	}

	public interface IInRoomCallbacks
	{
		void OnPlayerEnteredRoom(Player newPlayer);
		void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged);
		void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps);
	}
}
