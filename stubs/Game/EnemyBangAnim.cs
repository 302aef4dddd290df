// Stand-in for the game's EnemyBangAnim component (the game is not available here): the sounds of
// the exploding pack enemy.
using UnityEngine;

public class EnemyBangAnim : MonoBehaviour
{
	public Sound soundFuseIgnite = new Sound();
	public Sound soundFuseLoop = new Sound();
	public Sound soundFuseTell = new Sound();
	public Sound soundExplosionTell = new Sound();
	public Sound soundJumpSFX = new Sound();
	public Sound soundLandSFX = new Sound();
	public Sound soundImpactHeavy = new Sound();
	public Sound soundDeathSFX = new Sound();
	public Sound soundDeathVO = new Sound();
}
