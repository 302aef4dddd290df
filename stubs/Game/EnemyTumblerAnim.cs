// Stand-in for the game's EnemyTumblerAnim (the tumbler enemy's animation part; the game is not available
// here): holds the sounds the mod borrows.
using UnityEngine;

public class EnemyTumblerAnim : MonoBehaviour
{
	public Sound sfxCleaverSwing = new Sound();
	public Sound sfxHurtColliderImpactAny = new Sound();
}
