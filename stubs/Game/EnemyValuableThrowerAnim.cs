// Stand-in for the game's EnemyValuableThrowerAnim (the valuable thrower enemy's animation part; the game is
// not available here): holds its impact particles and the sounds the mod borrows.
using UnityEngine;

public class EnemyValuableThrowerAnim : MonoBehaviour
{
	public Sound jumpSound = new Sound();
	public Sound landSound = new Sound();
	public Sound noticeSound = new Sound();
	public Sound pickupIntroSound = new Sound();
	public Sound pickupOutroTellSound = new Sound();
	public Sound pickupOutroThrowSound = new Sound();
	public ParticleSystem particleImpact;
}
