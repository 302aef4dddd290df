// Stand-in for the game's LocalizedAsset (the game is not available here): a text with one entry per
// language; gives the entry for the current language.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class LocalizedAsset : ScriptableObject
{
	public Dictionary<string, string> entries = new Dictionary<string, string>();

	[MethodImpl(MethodImplOptions.NoInlining)]
	public string GetLocalizedString()
	{
		string code = SemiFunc.LocaleGetCode();
		return entries.TryGetValue(code, out string text) ? text : entries.TryGetValue("en", out text) ? text : "";
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public bool IsValid() => entries.Count > 0;

	[MethodImpl(MethodImplOptions.NoInlining)]
	public bool ExistsForLocale(string localeCode) => entries.ContainsKey(localeCode);
}
