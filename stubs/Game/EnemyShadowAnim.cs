// Stand-in for the game's EnemyShadowAnim (the shadow enemy's animation part; the game is not available here):
// holds the sounds the mod borrows.
using UnityEngine;

public class EnemyShadowAnim : MonoBehaviour
{
	public Sound clapSound = new Sound();
	public Sound backCrackLong = new Sound();
}
