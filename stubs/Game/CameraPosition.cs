// Stand-in for the game's CameraPosition (the game is not available here): the object the local camera
// sits on.
using UnityEngine;

public class CameraPosition : MonoBehaviour
{
	public static CameraPosition instance;

	private void Awake() { instance = this; }
}
