// Stand-in for the game's EnemyBangFuse component (the game is not available here): the burning fuse
// on the exploding pack enemy's head; only switched on and off.
using UnityEngine;

public class EnemyBangFuse : MonoBehaviour
{
}
