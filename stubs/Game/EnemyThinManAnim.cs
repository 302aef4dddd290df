// Stand-in for the game's EnemyThinManAnim (the thin man enemy's animation part; the game is not available
// here): holds the sounds the mod borrows.
using UnityEngine;

public class EnemyThinManAnim : MonoBehaviour
{
	public Sound zoom = new Sound();
	public Sound notice = new Sound();
}
