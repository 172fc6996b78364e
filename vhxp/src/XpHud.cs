/*
 * Builds and drives an overlay XP bar for the local player. Show creates the UI lazily from the
 * current config, Refresh copies level and progress from XpSystem.Instance into the bar width and
 * label, and Destroy drops every reference so the next Show rebuilds it. The shared static fields
 * stay null until Create succeeds, which needs a local player. The other methods check them first,
 * so calls made before the player spawns do nothing.
 */
using UnityEngine;
using UnityEngine.UI;

namespace VhXp
{
    /// <summary>
    /// The XP bar on screen: a canvas holding a panel with the background, a bar as wide as the level progress, and a text with level and XP
    /// </summary>
    public static class XpHud
    {
        private const float Width = 300f;
        private static GameObject? _root;
        private static Image? _bar;
        private static Text? _text;

        public static void Show()
        {
            // Create returns early when there is no local player, leaving _root null, which is why
            // the calls below are null-conditional.
            if (_root == null)
                Create();
            _root?.SetActive(true);
            Refresh();
        }

        public static void Hide()
        {
            _root?.SetActive(false);
        }

        public static void RecreateHud()
        {
            // Visibility is remembered so that a rebuild picks up changed config values but only
            // reappears if the HUD was shown.
            bool shown = _root != null && _root.activeSelf;
            Destroy();
            if (shown)
                Show();
        }

        public static void Destroy()
        {
            if (_root != null)
                Object.Destroy(_root);
            _root = null;
            _bar = null;
            _text = null;
        }

        public static void Refresh()
        {
            if (_root == null || _bar == null || _text == null)
                return;
            var xp = XpSystem.Instance;
            // The bar stretches over the panel, so its right anchor is the filled fraction: a
            // progress of 0.25 fills the left quarter of the 300-unit panel.
            _bar.rectTransform.anchorMax = new Vector2(xp.GetXpProgress(), 1f);
            _text.text = $"Level {xp.GetLevel()}  {xp.GetCurrentXp()} / {xp.GetXpForNextLevel()} XP";
        }

        private static void Create()
        {
            if (Player.m_localPlayer == null)
                return;

            _root = new GameObject("VhXpHud");
            Object.DontDestroyOnLoad(_root);
            _root.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;

            var panel = Child("XpPanel", _root.transform);
            var rect = panel.GetComponent<RectTransform>();
            // With min, max and pivot on one point, anchoredPosition is an offset from that screen
            // point and sizeDelta is the panel's absolute size.
            rect.anchorMin = rect.anchorMax = rect.pivot = AnchorPoint(Plugin.XpHudAnchor.Value);
            rect.anchoredPosition = Plugin.XpHudPosition.Value;
            rect.sizeDelta = new Vector2(Width, Plugin.XpHudHeight.Value);
            rect.localScale = Vector3.one * Plugin.XpHudScale.Value;

            var background = panel.AddComponent<Image>();
            // The word none, in any letter case and with surrounding spaces, makes the background
            // transparent; an unparsable value falls back to a dark default.
            background.color = Plugin.XpBackgroundColor.Value.Trim().ToLowerInvariant() == "none" ? Color.clear : ParseColor(Plugin.XpBackgroundColor.Value, new Color(0.18f, 0.09f, 0f));

            _bar = Child("XpBar", rect).AddComponent<Image>();
            _bar.color = ParseColor(Plugin.XpBarColor.Value, Color.white);

            // The label is added after the bar, so it draws on top of it.
            _text = Child("XpText", rect).AddComponent<Text>();
            _text.font = Font.CreateDynamicFontFromOSFont(Plugin.XpHudFont.Value, Plugin.XpHudFontSize.Value);
            _text.fontSize = Plugin.XpHudFontSize.Value;
            _text.alignment = TextAnchor.MiddleCenter;
            _text.color = Color.white;
        }

        /// <summary>A UI object under the parent, filling it</summary>
        private static GameObject Child(string name, Transform parent)
        {
            var go = new GameObject(name);
            var rect = go.AddComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            // A zero size delta between anchors at 0 and 1 makes the child exactly the parent's
            // rect.
            rect.sizeDelta = Vector2.zero;
            return go;
        }

        private static Color ParseColor(string hex, Color fallback)
        {
            return ColorUtility.TryParseHtmlString(hex, out var color) ? color : fallback;
        }

        private static Vector2 AnchorPoint(HudAnchor anchor)
        {
            switch (anchor)
            {
                case HudAnchor.TopLeft: return new Vector2(0f, 1f);
                case HudAnchor.TopRight: return new Vector2(1f, 1f);
                case HudAnchor.BottomLeft: return new Vector2(0f, 0f);
                case HudAnchor.BottomRight: return new Vector2(1f, 0f);
                // Bottom and BottomCenter share a point; Top, TopCenter and any other value fall
                // to the top-centre default.
                case HudAnchor.Bottom:
                case HudAnchor.BottomCenter: return new Vector2(0.5f, 0f);
                case HudAnchor.Center: return new Vector2(0.5f, 0.5f);
                case HudAnchor.LeftCenter: return new Vector2(0f, 0.5f);
                case HudAnchor.RightCenter: return new Vector2(1f, 0.5f);
                default: return new Vector2(0.5f, 1f);
            }
        }
    }
}
