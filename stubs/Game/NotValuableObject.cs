// Stand-in for the game's NotValuableObject (the game is not available here): a breakable prop that is not
// loot; its physics preset and health.
using UnityEngine;

public class NotValuableObject : MonoBehaviour
{
	public PhysAttribute physAttributePreset;
	public bool hasHealth;
	public int healthMax = 1;
	public int healthLossOnBreakLight;
	public int healthLossOnBreakMedium;
	public int healthLossOnBreakHeavy;
	public Gradient particleColors;
}
