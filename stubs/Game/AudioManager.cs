// Stand-in for the game's AudioManager (the game is not available here): present once audio may play.
using UnityEngine;

public class AudioManager : MonoBehaviour
{
	public static AudioManager instance;

	private void Awake() { instance = this; }
}
