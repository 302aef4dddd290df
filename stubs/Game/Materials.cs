// Stand-in for the game's Materials (the game is not available here): surface materials; the sound weight
// of a step.
using UnityEngine;

public class Materials : MonoBehaviour
{
	public enum SoundType { Light, Medium }
}
