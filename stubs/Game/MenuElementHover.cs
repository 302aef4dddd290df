// Stand-in for the game's MenuElementHover (the game is not available here): whether a menu element is
// hovered (properties read by name).
using UnityEngine;

public class MenuElementHover : MonoBehaviour
{
	public bool hasHoverEffect = true;

	private bool hovering;
	private bool hoveringPrevious;

	public bool isHovering => hovering;
	public bool JustBecameCurrentTarget => hovering && !hoveringPrevious;

	private void LateUpdate() { hoveringPrevious = hovering; }
}
