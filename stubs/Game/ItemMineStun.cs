// Stand-in for the game's ItemMineStun (the game is not available here): the stun mine's effect and sound.
using UnityEngine;

public class ItemMineStun : MonoBehaviour
{
	public ParticleSystem particleLightning;
	public Sound soundElectricity;
}
