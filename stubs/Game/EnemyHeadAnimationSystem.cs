// Stand-in for the game's EnemyHeadAnimationSystem (the game is not available here): the floating
// head enemy's sounds.
using UnityEngine;

public class EnemyHeadAnimationSystem : MonoBehaviour
{
	public Sound TeethChatter = new Sound();
	public Sound BiteStart = new Sound();
	public Sound BiteEnd = new Sound();
	public Sound MoveShort = new Sound();
	public Sound Hurt = new Sound();
	public Sound Despawn = new Sound();
}
