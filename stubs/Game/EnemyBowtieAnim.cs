// Stand-in for the game's animation part of EnemyBowtie (the game is not available here): its sounds.
using UnityEngine;

public class EnemyBowtieAnim : MonoBehaviour
{
	public Sound moveLongSound = new Sound();
	public Sound landSound = new Sound();
	public Sound noticeSound = new Sound();
	public Sound yellStartSound = new Sound();
	public Sound yellStartSoundGlobal = new Sound();
	public Sound YellLoopSound = new Sound();
	public Sound YellLoopSoundGlobal = new Sound();
	public Sound yellEndSound = new Sound();
	public Sound yellEndSoundGlobal = new Sound();
	public Sound GroanLoopSound = new Sound();
}
