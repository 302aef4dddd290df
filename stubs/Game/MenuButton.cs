// Stand-in for the game's MenuButton (the game is not available here): a menu button; whether it is
// disabled (read by name).
using UnityEngine;

public class MenuButton : MonoBehaviour
{
	private bool disabled;
}
