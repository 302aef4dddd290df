/*
 * Adds a natural-spawn settings panel for mutants to the game's settings page. A Harmony postfix
 * on MenuPageSettings.Start attaches MutantSettingsController. The controller builds a tab button
 * and a hidden panel once from MutantToggleConfig.Entries: one chip per entry in a three-column
 * grid, plus ALL ON, ALL OFF and CLOSE buttons. Chip clicks change config values. The Changed
 * event, a language switch polled in Update, and opening the panel all lead to Refresh, which
 * rewrites every label, count and colour from the current config. Other patches close the panel
 * when a settings sub page opens or Back is used.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using BepInEx.Configuration;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Lorrato.MergedEnemyMod;

namespace Lorrato.MutantEnemies.Core
{
    internal sealed class MutantSettingsController : MonoBehaviour
    {
        /// <summary>
        /// Reflection handle on a private field. Attach reads the page through it and falls back to
        /// GetComponent when the field is null or holds no MenuPage.
        /// </summary>
        private static readonly FieldInfo PageField = AccessTools.Field(typeof(MenuPageSettings), "menuPage");
        private static readonly FieldInfo LastHoverIdField = AccessTools.Field(typeof(MenuManager), "lastHoverMenuID");

        /// <summary>
        /// _mutantChips and _mutantNames are parallel lists: index i in both belongs to Entries[i]
        /// as it stood at build time. ClickMutant and Refresh rely on this pairing.
        /// </summary>
        private readonly List<MutantUiChip> _mutantChips = new List<MutantUiChip>();
        private readonly List<string> _mutantNames = new List<string>();

        private MenuPageSettings _settings;
        private MenuPage _menuPage;
        private RectTransform _pageRect;
        private TMP_FontAsset _uiFont;
        private MutantUiChip _tabButton;
        private RectTransform _panel;
        private TextMeshProUGUI _titleLabel;
        private MutantUiChip _allOnChip;
        private MutantUiChip _allOffChip;
        private MutantUiChip _closeChip;
        private TextMeshProUGUI _hintLabel;
        /// <summary>
        /// Checked first by every method that touches the UI objects. It is set at the start of
        /// BuildIfNeeded, so the controls are built once per component.
        /// </summary>
        private bool _built;
        /// <summary>
        /// Language seen at the last check in Update. A difference from the current language
        /// triggers Refresh.
        /// </summary>
        private bool _wasJapanese;
        /// <summary>
        /// Hint from the hovered chip. When it is null or empty, UpdateHintText shows the default
        /// text.
        /// </summary>
        private string _hoverHint;

        /// <summary>
        /// Set by the latest Attach. OnDestroy clears it only if it still points at this instance,
        /// so destroying an older controller does not unset a newer one.
        /// </summary>
        internal static MutantSettingsController ActiveInstance { get; private set; }
        /// <summary>
        /// False before building, since _panel stays null until BuildIfNeeded runs.
        /// </summary>
        internal bool IsOpen => _panel != null && _panel.gameObject.activeSelf;
        internal RectTransform TabButtonRect => _tabButton.Rect;
        internal RectTransform PanelRect => _panel;
        internal IReadOnlyList<MutantUiChip> MutantChips => _mutantChips;
        internal MutantUiChip AllOnChip => _allOnChip;
        internal MutantUiChip AllOffChip => _allOffChip;
        internal MutantUiChip CloseChip => _closeChip;

        /// <summary>
        /// Binds the controller to a settings page. It may run again on the same component: the UI
        /// is still built only once, and each call closes the panel and redraws it.
        /// </summary>
        internal void Attach(MenuPageSettings settings)
        {
            ActiveInstance = this;
            _settings = settings;
            _menuPage = PageField?.GetValue(settings) as MenuPage ?? settings.GetComponent<MenuPage>();
            _pageRect = settings.GetComponent<RectTransform>();
            // The font is taken from the page header, else from any TMP text under the settings
            // page (inactive ones included), else from any under MenuManager. It may end up null.
            _uiFont = _menuPage?.menuHeader?.font
                ?? settings.GetComponentInChildren<TextMeshProUGUI>(true)?.font
                ?? MenuManager.instance?.GetComponentInChildren<TextMeshProUGUI>(true)?.font;
            MutantUiFactory.EnsureJapaneseFallback(_uiFont);

            BuildIfNeeded();
            // Start closed and without a sound, then fill labels and counts from the current
            // config.
            ClosePanel(silent: true);
            Refresh();
            // Removing before adding keeps a single subscription when Attach runs more than once.
            MutantToggleConfig.Changed -= OnConfigChanged;
            MutantToggleConfig.Changed += OnConfigChanged;
        }

        private void OnDisable()
        {
            // Hiding the settings page also hides the panel, so the panel is closed when the page
            // shows again.
            ClosePanel(silent: true);
        }

        private void OnDestroy()
        {
            MutantToggleConfig.Changed -= OnConfigChanged;
            if (ActiveInstance == this)
            {
                ActiveInstance = null;
            }
        }

        private void Update()
        {
            if (!_built)
            {
                return;
            }
            // The language is polled every frame, and Refresh runs only on the frame it changes.
            bool ja = MutantLanguage.IsJapanese;
            if (ja != _wasJapanese)
            {
                _wasJapanese = ja;
                Refresh();
            }
        }

        private void OnConfigChanged()
        {
            // Any config change redraws the whole panel, not only the chip that was clicked.
            Refresh();
        }

        // -------------------------------------------------------------
        // 構築
        // -------------------------------------------------------------

        private void BuildIfNeeded()
        {
            if (_built)
            {
                return;
            }
            // Set before building, so every later call returns at the check above.
            _built = true;
            _wasJapanese = MutantLanguage.IsJapanese;

            // タブボタンは既存の項目と重ならない位置に配置
            var placement = ComputePlacement();

            // Refresh replaces this text with the live enabled/total counts. Clicking the tab
            // opens or closes the panel.
            _tabButton = MutantUiFactory.CreateChip(_pageRect, "MutantSettings_TabButton", _uiFont,
                "MUTANTS (34/34)", placement.X, placement.Y, placement.Size, 12.5f, _menuPage,
                TogglePanel);
            _tabButton.NormalBg = new Color(0.11f, 0.16f, 0.25f, 0.94f);
            // The active colours show while the panel is open, because Refresh sets IsActiveState
            // from IsOpen.
            _tabButton.ActiveBg = new Color(0.76f, 0.44f, 0.09f, 0.98f);
            _tabButton.NormalBorder = new Color(0.36f, 0.52f, 0.72f, 0.92f);
            _tabButton.ActiveBorder = new Color(1f, 0.82f, 0.34f, 1f);

            // パネル配置（1280x720）：補助サブメニューの右側
            float panelLeftEdge = Mathf.Clamp(Mathf.Max(280f, placement.Right + 12f), 280f, 300f);
            // The panel's left edge sits 12 units right of the widest left-side item, held between
            // 280 and 300. For example, right=180 gives 280 and right=300 gives 300. With the
            // right edge at 716, the width is therefore 436 or 416.
            float panelRightEdge = 716f;
            float panelWidth = panelRightEdge - panelLeftEdge;
            float panelHeight = 348f;
            float panelCx = (panelLeftEdge + panelRightEdge) * 0.5f;
            float panelCy = 188f;

            _panel = MutantUiFactory.CreatePanel(_pageRect, "MutantSettings_Panel", panelCx, panelCy,
                new Vector2(panelWidth, panelHeight), new Color(0.043f, 0.059f, 0.09f, 0.985f), new Color(0.24f, 0.34f, 0.48f, 0.95f));

            // Children are positioned in the panel's own coordinates, with y rising from the
            // bottom. The header row's centre line is 19 below the top.
            float headerTop = panelHeight - 19f;
            MutantUiFactory.CreateSolidRect(_panel, "HeaderDivider", panelWidth * 0.5f, panelHeight - 36f,
                new Vector2(panelWidth - 14f, 1f), new Color(0.24f, 0.32f, 0.46f, 0.85f));

            // タイトル（専用バー内に配置）
            var titleBar = MutantUiFactory.CreateSolidRect(_panel, "HeaderTitleRect", 108f, headerTop, new Vector2(204f, 22f), new Color(0, 0, 0, 0));
            _titleLabel = MutantUiFactory.CreateLabel(titleBar.rectTransform, "Title", _uiFont, "MUTANTS", 11.2f,
                new Color(0.95f, 0.97f, 1f, 1f), TextAlignmentOptions.MidlineLeft, Vector2.zero, Vector2.zero);
            _titleLabel.enableAutoSizing = true;
            _titleLabel.fontSizeMin = 8.5f;
            _titleLabel.fontSizeMax = 11.5f;
            _titleLabel.fontStyle = FontStyles.Bold;

            // ヘッダー右端：常に表示されているナビゲーションボタン（CLOSE / ALL OFF / ALL ON）
            // タイトル行内に配置し、項目数による動的なリフローの影響を受けない完全固定レイアウトとする
            float rightEdge = panelWidth - 7f;

            // Header buttons are laid out right to left. Each centre is half its width left of
            // rightEdge, then rightEdge moves left by that width plus a 5-unit gap (62+5, then
            // 70+5).
            _closeChip = MakeActionChip("CloseBtn", rightEdge - 31f, headerTop, new Vector2(62f, 21f),
                new Color(0.22f, 0.14f, 0.16f, 0.96f), new Color(0.58f, 0.32f, 0.36f, 0.95f), () => ClosePanel());
            rightEdge -= 67f;

            _allOffChip = MakeActionChip("AllOffBtn", rightEdge - 35f, headerTop, new Vector2(70f, 21f),
                new Color(0.18f, 0.12f, 0.14f, 0.96f), new Color(0.52f, 0.28f, 0.32f, 0.95f), () =>
                {
                    MutantToggleConfig.SetAllLocal(false);
                    // ALL OFF plays the deny sound and ALL ON the confirm sound; the panel itself
                    // is redrawn through the Changed handler.
                    MutantUiFactory.PlayDeny();
                });
            rightEdge -= 75f;

            _allOnChip = MakeActionChip("AllOnBtn", rightEdge - 34f, headerTop, new Vector2(68f, 21f),
                new Color(0.11f, 0.21f, 0.16f, 0.96f), new Color(0.25f, 0.56f, 0.38f, 0.95f), () =>
                {
                    MutantToggleConfig.SetAllLocal(true);
                    MutantUiFactory.PlayConfirm();
                });

            // 変異体チップ - 3列グリッド（最低10行）
            var entries = MutantToggleConfig.Entries;
            int columns = 3;
            // Rows are ceil(count/3) but never fewer than 10, so short lists keep the same chip
            // height. For example, 30 entries give 10 rows and 34 give 12.
            int rows = Mathf.Max(10, (entries.Count + columns - 1) / columns);
            float marginX = 7f;
            float gapX = 5f;
            // From 12 rows on, the vertical gap shrinks to 3 to give the chips more height.
            float gapY = rows >= 12 ? 3f : 3.5f;
            // With a panel width of 436: (436 - 14 - 10) / 3 ≈ 137.3 per chip.
            float chipWidth = (panelWidth - marginX * 2f - gapX * (columns - 1)) / columns;
            // 下部のヒントバーの上にチップの最下行が収まるようにする
            float contentTop = panelHeight - 42f;
            float contentBottom = 26f;
            // Chips share the height between the header divider and the hint bar. With 12 rows:
            // (306 - 26 - 3 × 11) / 12 ≈ 20.6 per chip.
            float chipHeight = (contentTop - contentBottom - gapY * (rows - 1)) / rows;

            _mutantChips.Clear();
            _mutantNames.Clear();
            for (int index = 0; index < entries.Count; index++)
            {
                // 行優先レイアウト: 1行目が 1,2,3 → 2行目が 4,5,6
                var entry = entries[index];
                // Index 4 gives column 1, row 1, i.e. the middle of the second row.
                int col = index % columns;
                int row = index / columns;
                float cx = marginX + col * (chipWidth + gapX) + chipWidth * 0.5f;
                float cy = contentTop - row * (chipHeight + gapY) - chipHeight * 0.5f;
                // The click closure captures this name, so each chip toggles its own entry by
                // name.
                string canonical = entry.Definition.Name;

                var chip = MutantUiFactory.CreateChip(_panel, "MutantToggle_" + canonical.Replace(" ", ""),
                    _uiFont, "", cx, cy, new Vector2(chipWidth, chipHeight), 9.5f, _menuPage,
                    () =>
                    {
                        // Tick sound when ToggleLocal returns true, deny sound otherwise.
                        if (MutantToggleConfig.ToggleLocal(canonical))
                        {
                            MutantUiFactory.PlayTick();
                        }
                        else
                        {
                            MutantUiFactory.PlayDeny();
                        }
                    });
                chip.Label.alignment = TextAlignmentOptions.MidlineLeft;
                chip.Label.enableAutoSizing = true;
                chip.Label.fontSizeMin = 6.8f;
                chip.Label.fontSizeMax = 9.5f;
                RectTransform labelRt = chip.Label.rectTransform;
                // Label insets leave 9 units on the left for the colour swatch and 28 on the right
                // for the ON/OFF status.
                labelRt.offsetMin = new Vector2(9f, 1f);
                labelRt.offsetMax = new Vector2(-28f, -1f);

                // 左端のミュータントカラー スウォッチ
                Color swatchColor = entry.Definition.Color;
                chip.AccentSwatch = MutantUiFactory.CreateSolidRect(chip.Rect, "Accent", 4.5f, chipHeight * 0.5f,
                    new Vector2(4f, chipHeight - 6f), swatchColor);

                // 右端のON/OFFステータスラベル
                var statusRect = MutantUiFactory.CreateSolidRect(chip.Rect, "StatusRect", chipWidth - 14f, chipHeight * 0.5f, new Vector2(24f, chipHeight - 2f), new Color(0, 0, 0, 0));
                chip.StatusLabel = MutantUiFactory.CreateLabel(statusRect.rectTransform, "Status", _uiFont, "ON",
                    8.8f, new Color(0.29f, 0.87f, 0.50f, 1f), TextAlignmentOptions.MidlineRight, Vector2.zero, Vector2.zero);
                chip.StatusLabel.fontStyle = FontStyles.Bold;

                // The hint is built at hover time, so it shows the current language and value.
                chip.HintProvider = () => FormatMutantHint(entry);
                // Hover start passes the chip's hint and hover end passes null, which brings back
                // the default hint text.
                chip.SetHoverCallback(hint =>
                {
                    _hoverHint = hint;
                    UpdateHintText();
                });

                // Both lists are added at the same index so they stay parallel.
                _mutantChips.Add(chip);
                _mutantNames.Add(canonical);
            }

            // 常設ヒントバー（下部）
            var hintBarRect = MutantUiFactory.CreateSolidRect(_panel, "HintBarRect", panelWidth * 0.5f, 13f,
                new Vector2(panelWidth - 14f, 20f), new Color(0.06f, 0.09f, 0.14f, 0.90f));
            // Hover hints and the default help text are written into this label.
            _hintLabel = MutantUiFactory.CreateLabel(hintBarRect.rectTransform, "HintText", _uiFont, "", 9.5f,
                new Color(0.76f, 0.83f, 0.92f, 1f), TextAlignmentOptions.MidlineLeft, new Vector2(6f, 0f), new Vector2(-6f, 0f));
        }

        /// <summary>
        /// Builds a header button with empty text until Refresh sets its localized label. Only the
        /// normal colours are overridden; hover and active colours keep the chip defaults.
        /// </summary>
        private MutantUiChip MakeActionChip(string name, float cx, float cy, Vector2 size, Color bg, Color border, Action onClick)
        {
            var chip = MutantUiFactory.CreateChip(_panel, name, _uiFont, "", cx, cy, size, 10.5f, _menuPage, onClick);
            chip.NormalBg = bg;
            chip.NormalBorder = border;
            chip.Label.fontStyle = FontStyles.Bold;
            return chip;
        }

        /// <summary>
        /// 既存の項目と重ならないタブ位置を推定する。
        /// 最も下の項目とその次の項目の間に十分な隙間があればその中央を使い、
        /// なければ固定の代替位置を使う。
        /// </summary>
        private (float X, float Y, Vector2 Size, float Right) ComputePlacement()
        {
            // Element bounds are measured from the page's bottom-left corner, after converting
            // their world corners into page space.
            Rect page = _pageRect.rect;
            const float tabHeight = 24f;
            // Starts at 180 and only grows, to the right edge of the widest element considered.
            // The panel's left edge is derived from it.
            float right = 180f;
            float lowestBottom = float.MaxValue;
            float nextBottom = float.MaxValue;
            float lowestTop = 0f;
            float gapUpper = 0f;
            float centerX = 118f;

            // Includes inactive elements. Chips carrying MutantUiChip are skipped, so this mod's
            // own buttons are never measured.
            var selectables = _settings.GetComponentsInChildren<MenuSelectableElement>(true);
            Vector3[] corners = new Vector3[4];
            for (int i = 0; i < selectables.Length; i++)
            {
                MenuSelectableElement sel = selectables[i];
                if (sel == null || sel.GetComponent<MutantUiChip>() != null)
                {
                    continue;
                }
                RectTransform rt = sel.GetComponent<RectTransform>();
                if (rt == null)
                {
                    continue;
                }
                rt.GetWorldCorners(corners);

                float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue, maxY = float.MinValue;
                for (int c = 0; c < 4; c++)
                {
                    Vector3 p = _pageRect.InverseTransformPoint(corners[c]);
                    float x = p.x - page.xMin;
                    float y = p.y - page.yMin;
                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                    if (y < minY) minY = y;
                    if (y > maxY) maxY = y;
                }

                // 右端が320を超える項目は無視する
                if (maxX > 320f)
                {
                    continue;
                }
                if (maxX > right)
                {
                    right = maxX;
                }
                // 最も下の項目と、その次に下の項目を記録する
                if (minY < lowestBottom)
                {
                    // A new lowest element pushes the previous lowest into second place. gapUpper
                    // always ends up equal to nextBottom, the bottom edge of the second-lowest
                    // element.
                    nextBottom = lowestBottom;
                    gapUpper = nextBottom;
                    lowestBottom = minY;
                    lowestTop = maxY;
                    centerX = (minX + maxX) * 0.5f;
                }
                else if (minY < nextBottom)
                {
                    nextBottom = minY;
                    gapUpper = minY;
                }
            }

            // The tab is placed in the gap between the lowest element's top and the second-lowest
            // element's bottom, if that gap is at least 38. For example, if the lowest spans 40–64
            // and the next starts at 120, the gap is 56 and the tab is centred at y 92,
            // horizontally under the lowest element's centre.
            if (lowestBottom < float.MaxValue && nextBottom < float.MaxValue && (gapUpper - lowestTop) >= 38f)
            {
                return (centerX, (gapUpper + lowestTop) * 0.5f, new Vector2(146f, tabHeight), right);
            }
            // Otherwise a fixed position and a wider tab are used. This is also the result when
            // fewer than two elements qualify.
            return (631f, 383f, new Vector2(166f, tabHeight), right);
        }

        // -------------------------------------------------------------
        // 動作
        // -------------------------------------------------------------

        internal void TogglePanel()
        {
            if (IsOpen)
            {
                ClosePanel();
            }
            else
            {
                OpenPanel();
            }
        }

        internal void OpenPanel()
        {
            if (!_built)
            {
                return;
            }
            // 上に重なったページを閉じてからパネルを表示（パネルが下層へ隠れない）
            try
            {
                // Pages added on top are closed first so they cannot cover the panel. Any
                // exception from that call is ignored, so the panel still opens.
                MenuManager.instance?.PageCloseAllAddedOnTop();
            }
            catch { }
            // Clears a stale hover hint, so the default text shows until a chip is hovered.
            _hoverHint = null;
            _panel.gameObject.SetActive(true);
            MutantUiFactory.PlayConfirm();
            // Refresh also marks the tab as active, since IsOpen is now true.
            Refresh();
        }

        /// <summary>
        /// Safe to call when already closed. The deny sound plays only if the panel was visible and
        /// silent is false, but the tab is reset to its inactive look on every call.
        /// </summary>
        internal void ClosePanel(bool silent = false)
        {
            if (!_built)
            {
                return;
            }
            _hoverHint = null;
            if (_panel != null && _panel.gameObject.activeSelf)
            {
                _panel.gameObject.SetActive(false);
                if (!silent)
                {
                    MutantUiFactory.PlayDeny();
                }
            }
            if (_tabButton != null)
            {
                _tabButton.IsActiveState = false;
                _tabButton.RefreshVisualInstant();
            }
        }

        internal bool ClickMutant(string name)
        {
            // Both sides pass through Plugin.NormalizeMutantName. The first matching chip is
            // clicked and true is returned; false means no match, or the panel has not been built.
            string normalized = Lorrato.MergedEnemyMod.Plugin.NormalizeMutantName(name);
            for (int i = 0; i < _mutantNames.Count; i++)
            {
                if (Lorrato.MergedEnemyMod.Plugin.NormalizeMutantName(_mutantNames[i]) == normalized)
                {
                    _mutantChips[i].InvokeClick();
                    return true;
                }
            }
            return false;
        }

        internal void ClickAllOn()
        {
            // Runs the same handler as a real click, sound included.
            _allOnChip.InvokeClick();
        }

        internal void ClickAllOff()
        {
            _allOffChip.InvokeClick();
        }

        internal void ClickClose()
        {
            _closeChip.InvokeClick();
        }

        // -------------------------------------------------------------
        // 表示リフレッシュ
        // -------------------------------------------------------------

        internal void Refresh()
        {
            if (!_built)
            {
                return;
            }
            bool ja = MutantLanguage.IsJapanese;
            int n = _mutantChips.Count;
            // The count shows enabled entries from config against the number of chips built.
            int on = MutantToggleConfig.EnabledCountLocal;

            _tabButton.IsActiveState = IsOpen;
            _tabButton.SetText(ja ? $"変異体設定 ({on}/{n})" : $"MUTANTS ({on}/{n})");
            _tabButton.RefreshVisualInstant();

            _titleLabel.text = ja
                ? $"変異体の自然出現  <color=#8FB5D8>[有効: {on} / {n}]</color>"
                : $"NATURAL MUTANT SPAWNS  <color=#8FB5D8>[ON: {on} / {n}]</color>";

            _allOnChip.SetText(ja ? "すべてON" : "ALL ON");
            _allOffChip.SetText(ja ? "すべてOFF" : "ALL OFF");
            _closeChip.SetText(ja ? "閉じる" : "CLOSE");

            var entries = MutantToggleConfig.Entries;
            // Chips are matched to entries by index. The loop stops at the shorter list if the
            // number of entries changed after building.
            for (int i = 0; i < _mutantChips.Count && i < entries.Count; i++)
            {
                var item = entries[i];
                var chip = _mutantChips[i];
                bool enabled = item.Entry.Value;
                string displayName = MutantLanguage.Text(item.Definition.Name, ja);
                string baseName = ja ? item.BaseJa : item.BaseEn;
                Color mutantColor = item.Definition.Color;

                // The base enemy's name follows in smaller text, greyer when the mutant is
                // disabled.
                chip.SetText(displayName + " <size=80%><color=" + (enabled ? "#9AB0C8" : "#646E7A") + ">" + baseName + "</color></size>");

                if (chip.StatusLabel != null)
                {
                    chip.StatusLabel.text = enabled ? "ON" : "OFF";
                    chip.StatusLabel.color = enabled ? new Color(0.29f, 0.87f, 0.50f, 1f) : new Color(0.97f, 0.44f, 0.44f, 1f);
                }

                if (chip.AccentSwatch != null)
                {
                    Color swatch = mutantColor;
                    // A disabled mutant keeps its colour but fades to 0.25 alpha.
                    swatch.a = enabled ? 0.95f : 0.25f;
                    chip.AccentSwatch.color = swatch;
                }

                chip.NormalBg = enabled ? new Color(0.082f, 0.122f, 0.184f, 0.96f) : new Color(0.036f, 0.047f, 0.067f, 0.90f);
                // The enabled border moves the default blue 48% toward the mutant's colour. For a
                // pure red (1,0,0), r = 0.24 + 0.76 × 0.48 ≈ 0.60, g = 0.32 × 0.52 ≈ 0.17 and b =
                // 0.45 × 0.52 ≈ 0.23.
                chip.NormalBorder = enabled
                    ? new Color(Mathf.Lerp(0.24f, mutantColor.r, 0.48f), Mathf.Lerp(0.32f, mutantColor.g, 0.48f), Mathf.Lerp(0.45f, mutantColor.b, 0.48f), 0.92f)
                    : new Color(0.24f, 0.15f, 0.18f, 0.85f);
                chip.NormalText = enabled ? new Color(0.93f, 0.96f, 1f, 1f) : new Color(0.55f, 0.58f, 0.64f, 0.90f);
                chip.RefreshVisualInstant();
            }

            UpdateHintText();
        }

        private string FormatMutantHint(MutantToggleEntry item)
        {
            bool ja = MutantLanguage.IsJapanese;
            string display = MutantLanguage.Text(item.Definition.Name, ja);
            string baseName = ja ? item.BaseJa : item.BaseEn;
            string statusText = item.Entry.Value
                ? (ja ? "<color=#4ADE80>自然出現: ON</color>" : "<color=#4ADE80>Natural spawn: ON</color>")
                : (ja ? "<color=#F87171>自然出現: OFF (除外中)</color>" : "<color=#F87171>Natural spawn: OFF (Excluded)</color>");
            // Gives "name (base) — status", with the status in green for ON or red for OFF.
            return display + " (" + baseName + ") — " + statusText;
        }

        private void UpdateHintText()
        {
            if (_hintLabel == null)
            {
                return;
            }
            // A hover hint takes priority over both default texts.
            if (!string.IsNullOrEmpty(_hoverHint))
            {
                _hintLabel.text = _hoverHint;
                return;
            }
            bool ja = MutantLanguage.IsJapanese;
            // Guests in a multiplayer session see a note about the host's list instead of the
            // usual help text.
            if (SemiFunc.IsMultiplayer() && !PhotonNetwork.IsMasterClient)
            {
                _hintLabel.text = ja
                    ? "ゲスト参加中はホストの設定が優先されます（ローカル設定への保存は行われます）"
                    : "In multiplayer, the lobby host's list applies (edits still save locally).";
                return;
            }
            _hintLabel.text = ja
                ? "クリックで自然出現ON/OFF切替・即保存（ハウスエッジの出目は除く / ロビーから有効）"
                : "Click a mutant to toggle natural spawns & save immediately (Host controls lobby; excludes natural spawns).";
        }
    }

    // =================================================================
    // 設定ページへのパネル追加と、サブページ遷移・戻る操作でのパネルの自動クローズ。
    // =================================================================
    [HarmonyPatch(typeof(MenuPageSettings))]
    internal static class MutantSettingsMenuPatches
    {
        /// <summary>
        /// Reuses a controller already on the page object, so a repeated Start re-attaches instead
        /// of adding a second component.
        /// </summary>
        [HarmonyPatch("Start")]
        [HarmonyPostfix]
        private static void StartPostfix(MenuPageSettings __instance)
        {
            if (__instance == null)
            {
                return;
            }
            var controller = __instance.GetComponent<MutantSettingsController>()
                ?? __instance.gameObject.AddComponent<MutantSettingsController>();
            controller.Attach(__instance);
        }

        [HarmonyPatch("ButtonEventGameplay")]
        [HarmonyPatch("ButtonEventGraphics")]
        [HarmonyPatch("ButtonEventAudio")]
        [HarmonyPatch("ButtonEventControls")]
        [HarmonyPatch("ButtonEventGamepad")]
        [HarmonyPatch("ButtonEventLanguage")]
        [HarmonyPostfix]
        private static void SubPageOpenedPostfix(MenuPageSettings __instance)
        {
            // Opening a settings sub page hides the panel without a sound.
            __instance?.GetComponent<MutantSettingsController>()?.ClosePanel(silent: true);
        }

        // Harmony takes only the last of the stacked targets above, so the other sub pages get their own postfix.
        [HarmonyPatch("ButtonEventGameplay"), HarmonyPostfix] private static void GameplayPostfix(MenuPageSettings __instance) => SubPageOpenedPostfix(__instance);
        [HarmonyPatch("ButtonEventGraphics"), HarmonyPostfix] private static void GraphicsPostfix(MenuPageSettings __instance) => SubPageOpenedPostfix(__instance);
        [HarmonyPatch("ButtonEventAudio"), HarmonyPostfix] private static void AudioPostfix(MenuPageSettings __instance) => SubPageOpenedPostfix(__instance);
        [HarmonyPatch("ButtonEventControls"), HarmonyPostfix] private static void ControlsPostfix(MenuPageSettings __instance) => SubPageOpenedPostfix(__instance);
        [HarmonyPatch("ButtonEventGamepad"), HarmonyPostfix] private static void GamepadPostfix(MenuPageSettings __instance) => SubPageOpenedPostfix(__instance);

        [HarmonyPatch("ButtonEventBack")]
        [HarmonyPrefix]
        private static bool BackPrefix(MenuPageSettings __instance)
        {
            // Returning true lets the original Back handler run; it always does when the panel is
            // closed or missing.
            var controller = __instance != null ? __instance.GetComponent<MutantSettingsController>() : null;
            if (controller == null || !controller.IsOpen)
            {
                return true;
            }
            // ESC: パネルだけ閉じ、ページは閉じない
            bool escape = SemiFunc.InputDown(InputKey.Back);
            // If the Back key is down this frame, the panel closes with a sound and the original
            // is skipped, so the page stays open. For any other Back trigger, the panel closes
            // silently and the page closes as usual.
            controller.ClosePanel(silent: !escape);
            return !escape;
        }
    }
}
