// Stand-in for the game's PrefabRef (the game is not available here): a reference to a prefab by name and
// resource path.
using UnityEngine;

public class PrefabRef
{
	public GameObject Prefab;
	public string PrefabName;
	public string ResourcePath;
}
