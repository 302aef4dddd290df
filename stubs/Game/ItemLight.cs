// Stand-in for the game's ItemLight (the game is not available here): an item's light.
using UnityEngine;

public class ItemLight : MonoBehaviour
{
	public Light itemLight;
}
