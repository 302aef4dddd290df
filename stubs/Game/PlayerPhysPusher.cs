// Stand-in for the game's PlayerPhysPusher (the game is not available here): the collider that pushes
// objects away from a player.
using UnityEngine;

public class PlayerPhysPusher : MonoBehaviour
{
	public PlayerAvatar Player;
}
