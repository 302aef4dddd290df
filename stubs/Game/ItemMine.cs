// Stand-in for the game's ItemMine (the game is not available here): a mine; its trigger line and beep.
using UnityEngine;

public class ItemMine : MonoBehaviour
{
	public LineRenderer triggerLine;
	public Sound soundTriggereringBeep;
}
