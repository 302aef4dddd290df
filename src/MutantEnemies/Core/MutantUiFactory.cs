/*
 * Builds the uGUI and TextMeshPro pieces for the mod's lobby list and dialogs, in the game's menu
 * style. A cached white sprite backs every panel, rect and chip. Every label's font gets an
 * OS-font fallback for Japanese text. Private menu state, such as hover, page interactability and
 * button disabled, is read through reflection getters that may be null; each check returns a fixed
 * answer when its getter is missing. Placement uses offsets from the parent's bottom-left corner,
 * turned into pivot-relative anchored positions.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Lorrato.MutantEnemies.Core
{
    /// <summary>Factory helpers for the lobby list and dialogs.</summary>
    internal static class MutantUiFactory
    {
        /// <summary>
        /// Created once and shared. HideAndDontSave keeps it alive across scene loads and out of
        /// the hierarchy.
        /// </summary>
        private static Sprite _whiteSprite;

        /// <summary>
        /// Instance ids of fonts already handled. Each font is added before the attempt, so a
        /// failed attempt is not retried for that font.
        /// </summary>
        private static readonly HashSet<int> PatchedFonts = new HashSet<int>();

        /// <summary>
        /// Each getter is null if the member does not exist. The wrapper methods below turn a null
        /// getter into a fixed result.
        /// </summary>
        private static readonly Func<MenuElementHover, bool> HoverIsHovering =
            CreatePropGetter<MenuElementHover, bool>("isHovering");
        private static readonly Func<MenuElementHover, bool> HoverJustBecame =
            CreatePropGetter<MenuElementHover, bool>("JustBecameCurrentTarget");
        private static readonly Func<MenuPage, bool> PageIsInteractable =
            CreatePropOrFieldGetter<MenuPage, bool>("isInteractable");
        private static readonly System.Reflection.FieldInfo ButtonDisabledField =
            AccessTools.Field(typeof(MenuButton), "disabled");

        internal static Sprite GetWhiteSprite()
        {
            if (_whiteSprite != null) return _whiteSprite;
            // A 2x2 opaque white texture. Image.color tints it to any solid colour. Point
            // filtering and clamping keep its edges hard.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "MutantUi_WhitePixel" };
            texture.filterMode = FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.hideFlags = HideFlags.HideAndDontSave;
            var c32 = new Color32(255, 255, 255, 255);
            texture.SetPixels32(new[] { c32, c32, c32, c32 });
            texture.Apply(false, false);
            _whiteSprite = Sprite.Create(texture, new Rect(0, 0, 2, 2), new Vector2(0.5f, 0.5f), 100f);
            _whiteSprite.hideFlags = HideFlags.HideAndDontSave;
            return _whiteSprite;
        }

        /// <summary>
        /// One shared fallback asset is appended to each font's fallback table.
        /// </summary>
        private static TMP_FontAsset _cachedJaFallback;

        internal static void EnsureJapaneseFallback(TMP_FontAsset font)
        {
            if (font == null) return;
            if (!PatchedFonts.Add(font.GetInstanceID())) return;
            try
            {
                if (_cachedJaFallback == null)
                {
                    // The first installed font in the list is used, at size 28, with Arial last in
                    // line.
                    var overrideFont = Font.CreateDynamicFontFromOSFont(new[] { "Yu Gothic UI Bold",
                        "Yu Gothic UI", "Meiryo UI", "Meiryo", "MS Gothic", "Arial" }, 28);
                    if (overrideFont != null)
                    {
                        overrideFont.hideFlags = HideFlags.HideAndDontSave;
                        _cachedJaFallback = TMP_FontAsset.CreateFontAsset(overrideFont);
                        if (_cachedJaFallback != null)
                        {
                            _cachedJaFallback.name = "MutantUi_DynamicCJKFallback";
                            _cachedJaFallback.hideFlags = HideFlags.HideAndDontSave;
                        }
                    }
                }

                if (_cachedJaFallback != null)
                {
                    // Creates the fallback table if it is missing, and adds the fallback only
                    // once.
                    font.fallbackFontAssetTable ??= new List<TMP_FontAsset>();
                    if (!font.fallbackFontAssetTable.Contains(_cachedJaFallback))
                        font.fallbackFontAssetTable.Add(_cachedJaFallback);
                }
            }
            catch (Exception ex) { Log.Once("ui-cjk-fallback", "Japanese UI font fallback skipped: " + ex.Message); }
        }

        /// <summary>
        /// Prefers the font on the menu's own text, then the game director's, then any loaded TMP
        /// font asset. The chosen font is given the Japanese fallback before it is returned.
        /// </summary>
        internal static TMP_FontAsset ResolveUiFont()
        {
            var font = (MenuManager.instance?.GetComponentInChildren<TextMeshProUGUI>(true)?.font)
                       ?? (GameDirector.instance?.GetComponentInChildren<TextMeshProUGUI>(true)?.font)
                       ?? Resources.FindObjectsOfTypeAll<TMP_FontAsset>()?[0];
            EnsureJapaneseFallback(font);
            return font;
        }

        /// <summary>
        /// Binds the getter as an open-instance delegate, so each call takes the target object
        /// directly.
        /// </summary>
        private static Func<T, TResult> CreatePropGetter<T, TResult>(string propName)
        {
            var info = AccessTools.PropertyGetter(typeof(T), propName);
            return info != null ? (Func<T, TResult>)Delegate.CreateDelegate(typeof(Func<T, TResult>), info) : null;
        }

        /// <summary>
        /// Tries a property first, then a field. The field path calls reflection on every read.
        /// </summary>
        private static Func<T, TResult> CreatePropOrFieldGetter<T, TResult>(string memberName)
        {
            var prop = AccessTools.PropertyGetter(typeof(T), memberName);
            if (prop != null) return (Func<T, TResult>)Delegate.CreateDelegate(typeof(Func<T, TResult>), prop);
            var field = AccessTools.Field(typeof(T), memberName);
            return field != null
                ? (T obj) => (TResult)field.GetValue(obj)
                : null;
        }

        /// <summary>
        /// A missing member reads as not hovering.
        /// </summary>
        internal static bool IsHovering(MenuElementHover hover)
        {
            return hover != null && HoverIsHovering != null && HoverIsHovering(hover);
        }

        /// <summary>
        /// A missing member reads as not just targeted.
        /// </summary>
        internal static bool JustBecameCurrentTarget(MenuElementHover hover)
        {
            return hover != null && HoverJustBecame != null && HoverJustBecame(hover);
        }

        /// <summary>
        /// Unlike the hover checks, a missing member counts as interactable, so only a null page is
        /// refused.
        /// </summary>
        internal static bool IsPageInteractable(MenuPage page)
        {
            return page != null && (PageIsInteractable == null || PageIsInteractable(page));
        }

        /// <summary>
        /// Counts as disabled only when the button is active in the hierarchy and its private field
        /// is a true bool.
        /// </summary>
        internal static bool IsNativeButtonDisabled(MenuButton button)
        {
            return button != null && button.gameObject.activeInHierarchy
                && ButtonDisabledField != null && ButtonDisabledField.GetValue(button) is bool disabled && disabled;
        }

        /// <summary>
        /// Sound failures are swallowed so a menu action never fails because of audio.
        /// </summary>
        internal static void PlayConfirm()
        {
            try { MenuManager.instance?.MenuEffectClick(MenuManager.MenuClickEffectType.Confirm, null, 1f, 1f, false, true); }
            catch { }
        }

        internal static void PlayTick()
        {
            // Same call as the others except for the two numeric arguments.
            try { MenuManager.instance?.MenuEffectClick(MenuManager.MenuClickEffectType.Tick, null, 1.35f, 0.55f, false, true); }
            catch { }
        }

        internal static void PlayDeny()
        {
            try { MenuManager.instance?.MenuEffectClick(MenuManager.MenuClickEffectType.Deny, null, 1f, 1f, false, true); }
            catch { }
        }

        /// <summary>
        /// Anchors both sit at the parent's pivot, so anchoredPosition is measured from the pivot,
        /// and rect.xMin and yMin are negative edge offsets. For example, a 400-wide parent with
        /// pivot 0.5 has xMin -200, so centerFromLeft 50 gives x -150, which is 50 units from the
        /// left edge.
        /// </summary>
        internal static void PositionInParent(RectTransform child, RectTransform parent, float centerFromLeft, float centerFromBottom, Vector2 size)
        {
            Rect r = parent.rect;
            child.anchorMin = parent.pivot;
            child.anchorMax = parent.pivot;
            child.pivot = new Vector2(0.5f, 0.5f);
            child.anchoredPosition = new Vector2(r.xMin + centerFromLeft, r.yMin + centerFromBottom);
            child.sizeDelta = size;
            child.localScale = Vector3.one;
        }

        internal static RectTransform CreatePanel(RectTransform parent, string name, float centerFromLeft, float centerFromBottom, Vector2 size, Color bgColor, Color borderColor)
        {
            // Outline with distance (1,-1) draws the border shifted right and down. raycastTarget
            // is off so the panel never blocks clicks.
            var go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Outline));
            go.layer = parent.gameObject.layer;
            var rt = go.GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            PositionInParent(rt, parent, centerFromLeft, centerFromBottom, size);
            var img = go.GetComponent<Image>();
            img.sprite = GetWhiteSprite();
            img.color = bgColor;
            img.raycastTarget = false;
            var outline = go.GetComponent<Outline>();
            outline.effectColor = borderColor;
            outline.effectDistance = new Vector2(1, -1);
            return rt;
        }

        /// <summary>
        /// Same as a panel but without a border.
        /// </summary>
        internal static Image CreateSolidRect(RectTransform parent, string name, float centerFromLeft, float centerFromBottom, Vector2 size, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.layer = parent.gameObject.layer;
            var rt = go.GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            PositionInParent(rt, parent, centerFromLeft, centerFromBottom, size);
            var img = go.GetComponent<Image>();
            img.sprite = GetWhiteSprite();
            img.color = color;
            img.raycastTarget = false;
            return img;
        }

        /// <summary>
        /// Stretches across the parent. A zero offset means the default 4-unit side inset, so an
        /// explicit zero inset cannot be requested. Text stays on one line and ends in an ellipsis
        /// when it is too long.
        /// </summary>
        internal static TextMeshProUGUI CreateLabel(RectTransform parent, string name, TMP_FontAsset font, string text, float fontSize, Color color, TextAlignmentOptions align, Vector2 offsetMin = default, Vector2 offsetMax = default)
        {
            EnsureJapaneseFallback(font);
            var go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
            go.layer = parent.gameObject.layer;
            var rt = go.GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = offsetMin == default ? new Vector2(4, 0) : offsetMin;
            rt.offsetMax = offsetMax == default ? new Vector2(-4, 0) : offsetMax;
            rt.localScale = Vector3.one;
            var tm = go.GetComponent<TextMeshProUGUI>();
            if (font != null) tm.font = font;
            tm.text = text;
            tm.fontSize = fontSize;
            tm.color = color;
            tm.alignment = align;
            tm.textWrappingMode = TextWrappingModes.NoWrap;
            tm.overflowMode = TextOverflowModes.Ellipsis;
            tm.richText = true;
            tm.raycastTarget = false;
            return tm;
        }

        /// <summary>
        /// The image colour and outline colour are not set here; they are left to
        /// MutantUiChip.Init. The image ignores raycasts. The menu's selectable and hover
        /// components are added with the built-in hover effect off, then everything is passed to
        /// the chip together with the page and click callback.
        /// </summary>
        internal static MutantUiChip CreateChip(RectTransform parent, string name, TMP_FontAsset font, string label, float centerFromLeft, float centerFromBottom, Vector2 size, float fontSize, MenuPage parentPage, Action onClick)
        {
            var root = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Outline));
            root.layer = parent.gameObject.layer;
            var rt = root.GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            PositionInParent(rt, parent, centerFromLeft, centerFromBottom, size);

            var img = root.GetComponent<Image>();
            img.sprite = GetWhiteSprite();
            img.raycastTarget = false;
            var outline = root.GetComponent<Outline>();
            outline.effectDistance = new Vector2(1, -1);

            var labelTm = CreateLabel(rt, "Label", font, label, fontSize, Color.white, TextAlignmentOptions.Center);

            var selectable = root.AddComponent<MenuSelectableElement>();
            var hover = root.AddComponent<MenuElementHover>();
            hover.hasHoverEffect = false;
            var chip = root.AddComponent<MutantUiChip>();
            chip.Init(rt, img, outline, labelTm, hover, selectable, parentPage, onClick);
            return chip;
        }
    }
}
