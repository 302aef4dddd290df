// Stand-in for the game's EnemyAnimalAnim (the animal enemy's animation part; the game is not available here):
// holds the sounds the mod borrows.
using UnityEngine;

public class EnemyAnimalAnim : MonoBehaviour
{
	public Sound attackStopSound = new Sound();
	public Sound moveShortSound = new Sound();
	public Sound moveLongSound = new Sound();
	public Sound landSound = new Sound();
	public Sound noticeSound = new Sound();
}
