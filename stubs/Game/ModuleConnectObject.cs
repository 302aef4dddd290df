// Stand-in for the game's ModuleConnectObject (the game is not available here): the doorway between two
// modules; whether it connects them.
using UnityEngine;

public class ModuleConnectObject : MonoBehaviour
{
	public bool ModuleConnecting;
}
