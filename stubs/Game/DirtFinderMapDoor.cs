// Stand-in for the game's DirtFinderMapDoor (the game is not available here): marks a door shown on the
// map.
using UnityEngine;

public class DirtFinderMapDoor : MonoBehaviour
{
}
