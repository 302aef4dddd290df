// Stand-in for the game's EnemyRobeAnim (the robe enemy's animation part; the game is not available here):
// holds the sounds the mod borrows; its particle burst does nothing here.
using UnityEngine;

public class EnemyRobeAnim : MonoBehaviour
{
	public Sound sfxIdleBreak = new Sound();
	public Sound sfxHurt = new Sound();
	public Sound sfxStunStart = new Sound();
	public Sound sfxAttack = new Sound();
	public Sound sfxAttackGlobal = new Sound();

	public void SpawnParticlesImpulse() { }
}
