// Stand-in for the game's LocalizationManager (the game is not available here): the current language and
// the callbacks run when it changes.
using System;
using System.Collections.Generic;
using UnityEngine;

public class LocalizationManager : MonoBehaviour
{
	public static LocalizationManager instance;

	internal string localeCode = "en";
	private readonly List<Action> localizationChangedCallbacks = new List<Action>();

	private void Awake() { instance = this; }

	public void AddLocalizationChangedCallback(Action callback) { localizationChangedCallbacks.Add(callback); }

	public void RemoveLocalizationChangedCallback(Action callback) { localizationChangedCallbacks.Remove(callback); }
}
