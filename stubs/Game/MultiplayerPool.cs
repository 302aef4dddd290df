// Stand-in for the game's MultiplayerPool (the game is not available here): the resources cached for a
// networked run, by path.
using System.Collections.Generic;
using UnityEngine;

public class MultiplayerPool
{
	public Dictionary<string, GameObject> ResourceCache = new Dictionary<string, GameObject>();
}
