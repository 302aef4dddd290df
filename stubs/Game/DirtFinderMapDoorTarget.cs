// Stand-in for the game's DirtFinderMapDoorTarget (the game is not available here): marks what a map door
// follows.
using UnityEngine;

public class DirtFinderMapDoorTarget : MonoBehaviour
{
}
