// Stand-in for the game's StartRoom (the game is not available here): marks the module the run starts in.
using UnityEngine;

public class StartRoom : MonoBehaviour
{
}
