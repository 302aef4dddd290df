// Stand-in for the game's ColorPresets asset (the game is not available here): an item's colours.
using UnityEngine;

public class ColorPresets : ScriptableObject
{
	public Color colorMain = Color.white;
	public Color colorLight = Color.white;
	public Color colorDark = Color.gray;
}
