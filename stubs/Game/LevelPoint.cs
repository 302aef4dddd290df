// Stand-in for the game's LevelPoint (the game is not available here): a navigation point of the level, in
// a room, linked to its neighbours.
using System.Collections.Generic;
using UnityEngine;

public class LevelPoint : MonoBehaviour
{
	public RoomVolume Room;
	public List<LevelPoint> ConnectedPoints = new List<LevelPoint>();
	public bool Truck;
	public bool ModuleConnect;

	internal bool inStartRoom;
}
