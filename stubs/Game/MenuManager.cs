// Stand-in for the game's MenuManager (the game is not available here): the menus' shared effects; keeps
// the last effect asked for.
using UnityEngine;

public class MenuManager : MonoBehaviour
{
	public enum MenuClickEffectType { Confirm, Tick, Deny }

	public static MenuManager instance;

	private int lastHoverMenuID = -1;
	private MenuClickEffectType lastClickEffect;

	private void Awake() { instance = this; }

	// Clicks have no sound device here; the effect is only remembered.
	public void MenuEffectClick(MenuClickEffectType effectType, MenuPage parentPage = null, float pitch = -1f, float volume = -1f, bool soundOnly = false, bool forceSound = false)
	{
		lastClickEffect = effectType;
	}

	public void MenuEffectHover(float pitch = -1f, float volume = -1f) { }

	// No menu opens pages on top of others here, so there is none to close.
	public void PageCloseAllAddedOnTop() { }
}
