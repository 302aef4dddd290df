// Stand-in for the game's SemiTentacle (the game is not available here): a drawn tentacle (the whip's);
// its material and look.
using UnityEngine;

public class SemiTentacle : MonoBehaviour
{
	public Material material;
	public float radius = 0.05f;
	public Color shadowColor = Color.black;
}
