// Stand-in for the game's LevelGenerator (the game is not available here): the generated level; its path
// points, the truck's point and whether generation is done. StandInLevel lays a level out.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class LevelGenerator : MonoBehaviour
{
	public static LevelGenerator Instance;

	public Level Level;
	public bool Generated;
	public List<LevelPoint> LevelPathPoints = new List<LevelPoint>();
	public LevelPoint LevelPathTruck;

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void Awake() { Instance = this; }
}
