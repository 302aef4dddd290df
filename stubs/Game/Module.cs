// Stand-in for the game's Module (the game is not available here): one placed piece of the level, holding
// its rooms.
using UnityEngine;

public class Module : MonoBehaviour
{
}
