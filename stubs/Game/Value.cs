// Stand-in for the game's Value asset (the game is not available here): the price range of an item.
using UnityEngine;

public class Value : ScriptableObject
{
	public float valueMin;
	public float valueMax;
}
