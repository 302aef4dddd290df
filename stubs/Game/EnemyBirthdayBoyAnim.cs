// Stand-in for the animation part of another enemy mod's EnemyBirthdayBoy (not available here): its
// animator and balloon pop sound.
using UnityEngine;

public class EnemyBirthdayBoyAnim : MonoBehaviour
{
	public Animator animator;
	public Sound balloonPopSound = new Sound();
}
