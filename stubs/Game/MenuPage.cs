// Stand-in for the game's MenuPage (the game is not available here): one menu page; its header and whether
// it takes input.
using TMPro;
using UnityEngine;

public class MenuPage : MonoBehaviour
{
	public TextMeshProUGUI menuHeader;

	private bool pageIsInteractable = true;

	public bool isInteractable => pageIsInteractable && isActiveAndEnabled;
}
