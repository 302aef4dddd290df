// Stand-in for the game's EnemyFloaterAnim component (the game is not available here): the floating
// enemy's sounds.
using UnityEngine;

public class EnemyFloaterAnim : MonoBehaviour
{
	public Sound sfxMoveShort = new Sound();
	public Sound sfxMoveLong = new Sound();
	public Sound sfxChargeAttackStart = new Sound();
	public Sound sfxChargeAttackLoop = new Sound();
	public Sound sfxAttackUpLocal = new Sound();
	public Sound sfxAttackDownLocal = new Sound();
}
