// Stand-in for the game's RoomVolume (the game is not available here): the volume of one room of a module.
using UnityEngine;

public class RoomVolume : MonoBehaviour
{
	public Module Module;
	public bool Truck;
	public bool Extraction;
	public bool priorityVolume;
	public int priority;

	private void Awake() { if (Module == null) Module = GetComponentInParent<Module>(); }
}
