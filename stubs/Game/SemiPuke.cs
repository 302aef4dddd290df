// Stand-in for the game's SemiPuke (the slow mouth's vomit effect; the game is not available here): holds the
// sound the mod borrows.
using UnityEngine;

public class SemiPuke : MonoBehaviour
{
	public Sound soundPukeStart = new Sound();
}
