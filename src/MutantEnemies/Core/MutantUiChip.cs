/*
 * A clickable menu chip that this mod places in the game's menus. Each frame, Update checks
 * whether the parent page is interactable and the chip is hovered. On hover start it plays the
 * menu hover sound and reports the hint through the hover callback, and on hover end it reports
 * null. It then eases its colours toward the hover, active or normal set and runs the click action
 * on a UI click. Before Init, ApplyVisuals does nothing because its references are null.
 */
using System;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Lorrato.MergedEnemyMod;

namespace Lorrato.MutantEnemies.Core
{
    internal sealed class MutantUiChip : MonoBehaviour
    {
        /// <summary>
        /// ApplyVisuals picks from these colour sets: hover wins over IsActiveState, which wins
        /// over normal.
        /// </summary>
        internal Color NormalBg = new Color(0.09f, 0.13f, 0.20f, 0.96f);
        internal Color HoverBg = new Color(0.20f, 0.29f, 0.44f, 0.99f);
        internal Color ActiveBg = new Color(0.14f, 0.24f, 0.36f, 0.98f);
        internal Color NormalBorder = new Color(0.32f, 0.42f, 0.56f, 0.90f);
        internal Color HoverBorder = new Color(1f, 0.84f, 0.32f, 1f);
        internal Color ActiveBorder = new Color(0.95f, 0.68f, 0.2f, 0.95f);
        internal Color NormalText = new Color(0.92f, 0.95f, 0.99f, 1f);
        internal Color HoverText = Color.white;

        internal bool IsActiveState;
        /// <summary>
        /// Called only when hover starts; its result is passed to the hover callback.
        /// </summary>
        internal Func<string> HintProvider;

        private MenuPage _parentPage;
        private Action _onClick;
        private Action<string> _onHoverChanged;
        /// <summary>
        /// Seconds left before another click is accepted. It is set to 0.14 after each click and
        /// counted down with unscaled time, so Time.timeScale does not affect it.
        /// </summary>
        private float _cooldown;
        private bool _wasHovering;

        public RectTransform Rect { get; private set; }
        public Image Background { get; private set; }
        public Outline Border { get; private set; }
        public TextMeshProUGUI Label { get; private set; }
        public TextMeshProUGUI StatusLabel { get; set; }
        public Image AccentSwatch { get; set; }
        public MenuElementHover Hover { get; private set; }
        public MenuSelectableElement Selectable { get; private set; }

        internal void Init(RectTransform rt, Image bg, Outline border, TextMeshProUGUI label,
            MenuElementHover hover, MenuSelectableElement selectable, MenuPage parentPage, Action onClick)
        {
            Rect = rt;
            Background = bg;
            Border = border;
            Label = label;
            Hover = hover;
            Selectable = selectable;
            _parentPage = parentPage;
            _onClick = onClick;
            ApplyVisuals(false, true);
        }

        internal void SetHoverCallback(Action<string> callback)
        {
            _onHoverChanged = callback;
        }

        internal void SetText(string text)
        {
            // Assigns only when the text actually differs.
            if (Label != null && Label.text != text)
            {
                Label.text = text;
            }
        }

        internal void RefreshVisualInstant()
        {
            // Snaps colours straight to their targets, used after colours or IsActiveState are
            // changed from outside.
            ApplyVisuals(MutantUiFactory.IsHovering(Hover), true);
        }

        internal void InvokeClick()
        {
            // Skips the hover, cooldown and input checks that Update applies.
            _onClick?.Invoke();
        }

        private void Update()
        {
            if (_cooldown > 0f)
            {
                _cooldown -= Time.unscaledDeltaTime;
            }

            bool interactable = MutantUiFactory.IsPageInteractable(_parentPage);
            bool hovering = interactable && MutantUiFactory.IsHovering(Hover);

            if (hovering && !_wasHovering)
            {
                try
                {
                    // The hover sound's pitch comes from the chip's vertical position; any
                    // exception from this call is ignored.
                    MenuManager.instance?.MenuEffectHover(SemiFunc.MenuGetPitchFromYPos(Rect), -1f);
                }
                catch { }
                _onHoverChanged?.Invoke(HintProvider?.Invoke());
            }
            else if (!hovering && _wasHovering)
            {
                _onHoverChanged?.Invoke(null);
            }
            _wasHovering = hovering;

            ApplyVisuals(hovering, false);

            // A click needs the chip to be hovered, not just made the current target this frame,
            // and the cooldown to have run out.
            if (!hovering || Hover == null || MutantUiFactory.JustBecameCurrentTarget(Hover) || _cooldown > 0f)
            {
                return;
            }
            if (SemiFunc.InputUIClick())
            {
                _cooldown = 0.14f;
                _onClick?.Invoke();
            }
        }

        private void ApplyVisuals(bool hovering, bool instant)
        {
            if (Background == null || Border == null || Label == null)
            {
                return;
            }

            Color nextBg = hovering ? HoverBg : (IsActiveState ? ActiveBg : NormalBg);
            Color nextBorder = hovering ? HoverBorder : (IsActiveState ? ActiveBorder : NormalBorder);
            // Text uses HoverText both when hovered and when active.
            Color nextText = hovering || IsActiveState ? HoverText : NormalText;

            if (instant)
            {
                Background.color = nextBg;
                Border.effectColor = nextBorder;
                Label.color = nextText;
                return;
            }

            // Frame-rate based easing. At 60 fps, t ≈ 0.3, so each frame closes about 30% of the
            // remaining gap; at 18 fps or slower, t reaches 1 and colours snap.
            float t = Mathf.Clamp01(Time.unscaledDeltaTime * 18f);
            Background.color = Color.Lerp(Background.color, nextBg, t);
            Border.effectColor = Color.Lerp(Border.effectColor, nextBorder, t);
            Label.color = Color.Lerp(Label.color, nextText, t);
        }
    }
}
