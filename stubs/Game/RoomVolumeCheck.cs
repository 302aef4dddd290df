// Stand-in for the game's RoomVolumeCheck (the game is not available here): the rooms something is in, and
// whether that is the truck or an extraction point (read by name).
using System.Collections.Generic;
using UnityEngine;

public class RoomVolumeCheck : MonoBehaviour
{
	public List<RoomVolume> CurrentRooms = new List<RoomVolume>();

	private bool inTruck;
	private bool inExtractionPoint;

	// The rooms whose volume holds this position.
	private void Update()
	{
		CurrentRooms.Clear();
		foreach (RoomVolume room in FindObjectsByType<RoomVolume>(FindObjectsSortMode.None))
		{
			Collider volume = room.GetComponent<Collider>();
			if (volume != null && volume.bounds.Contains(transform.position)) CurrentRooms.Add(room);
		}
		inTruck = CurrentRooms.Exists(room => room.Truck);
		inExtractionPoint = CurrentRooms.Exists(room => room.Extraction);
	}
}
