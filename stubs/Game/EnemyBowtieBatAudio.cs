// Stand-in for the game's EnemyBowtieBatAudio component (the game is not available here): the bat
// loop sound on the yelling enemy's body.
using UnityEngine;

public class EnemyBowtieBatAudio : MonoBehaviour
{
	public Sound batLoop = new Sound();
}
