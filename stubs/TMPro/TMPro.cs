// Stand-in for TMPro (the text library is not available here): a UI text component that keeps the text
// and the settings the settings panel gives it (nothing is laid out or drawn), font assets made from a
// Font with their fallback list, and the enums with the members the code uses.
using System.Collections.Generic;
using UnityEngine;

namespace TMPro
{
	public enum TextAlignmentOptions { TopLeft = 257, MidlineLeft = 4097, Center = 514, MidlineRight = 4100 }

	[System.Flags]
	public enum FontStyles { Normal = 0, Bold = 1 }

	public enum TextOverflowModes { Overflow = 0, Ellipsis = 1 }

	public enum TextWrappingModes { NoWrap = 0, Normal = 1 }

	public class TMP_FontAsset : ScriptableObject
	{
		public Font sourceFontFile { get; private set; }
		public List<TMP_FontAsset> fallbackFontAssetTable;

		public static TMP_FontAsset CreateFontAsset(Font font)
		{
			var asset = CreateInstance<TMP_FontAsset>();
			asset.sourceFontFile = font;
			asset.name = font.name;
			asset.fallbackFontAssetTable = new List<TMP_FontAsset>();
			return asset;
		}
	}

	public class TextMeshProUGUI : UnityEngine.UI.Graphic
	{
		public string text { get; set; } = "";
		public TMP_FontAsset font { get; set; }
		public float fontSize { get; set; } = 36f;
		public float fontSizeMin { get; set; } = 18f;
		public float fontSizeMax { get; set; } = 72f;
		public bool enableAutoSizing { get; set; }
		public FontStyles fontStyle { get; set; }
		public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
		public TextOverflowModes overflowMode { get; set; }
		public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
		public bool richText { get; set; } = true;
	}
}
