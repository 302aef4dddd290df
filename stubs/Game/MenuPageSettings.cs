// Stand-in for the game's MenuPageSettings (the game is not available here): the settings page; its
// buttons open the sub pages or go back.
using System.Runtime.CompilerServices;
using UnityEngine;

public class MenuPageSettings : MonoBehaviour
{
	private MenuPage menuPage;
	private string openedSubPage;

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void Start() { menuPage = GetComponent<MenuPage>(); }

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void ButtonEventGameplay() { openedSubPage = "Gameplay"; }

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void ButtonEventGraphics() { openedSubPage = "Graphics"; }

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void ButtonEventAudio() { openedSubPage = "Audio"; }

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void ButtonEventControls() { openedSubPage = "Controls"; }

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void ButtonEventGamepad() { openedSubPage = "Gamepad"; }

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void ButtonEventLanguage() { openedSubPage = "Language"; }

	// Leaves the page.
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void ButtonEventBack()
	{
		openedSubPage = null;
		gameObject.SetActive(false);
	}
}
