// Stand-in for the game's ValuableCubeOfKnowledge (the game is not available here): a valuable with a
// build-up sound (read by name).
using UnityEngine;

public class ValuableCubeOfKnowledge : MonoBehaviour
{
	private Sound finalBuildUpLoop;
}
