/*
 * Shows an optional frame-rate and latency label. Update toggles it with the configured key and,
 * at most every half second of unscaled time, rebuilds the text from Unity's frame count and the
 * native present counters. DrawOverlay then creates the canvas on first use and places the label
 * at one of six positions. The counters are running totals, so each line is the difference since
 * the last sample divided by the seconds elapsed.
 */
namespace ValheimFrameGen
{
    public partial class Plugin
    {
        private const float OverlayPeriod = 0.5f;
        private const float OverlayFontSize = 22f;
        private const float OverlayMargin = 14f;
        private static readonly string[] OverlayPlaces = { "Top left", "Top", "Top right", "Bottom left", "Bottom", "Bottom right" };

        private void Update()
        {
            if (_overlayKey.Value.IsDown())
            {
                // Toggling restarts the sampling baseline, so the first line after a press covers
                // only the time since that press.
                _overlayOn = !_overlayOn;
                _overlayText = null;
                // the key can be pressed in any game's screen; the overlay is read outside the menu's paint
                ValheimMods.Shared.SettingsText.ReadLanguage();
                _overlayAt = UnityEngine.Time.unscaledTime;
                _overlayFrame = UnityEngine.Time.frameCount;
                // Latency is discarded here; only the counters serve as the new baseline.
                if (_native) VFG_Overlay(out _overlayPresents, out _overlayShown, out _);
            }
            // The root is shown only while the overlay is on and has text, so after a toggle it
            // stays hidden until the first half-second sample.
            if (_overlayRoot != null && _overlayRoot.activeSelf != (_overlayOn && _overlayText != null))
                _overlayRoot.SetActive(_overlayOn && _overlayText != null);
            if (!_overlayOn) return;
            var now = UnityEngine.Time.unscaledTime;
            var span = now - _overlayAt;
            // span is the real elapsed time, which can exceed 0.5 s on slow frames; the rates
            // below divide by it.
            if (span < OverlayPeriod) return;
            _overlayText = OverlayLine(span);
            _overlayAt = now;
            DrawOverlay();
        }

        // a small label of our own, drawn over the game's screen whatever it is showing
        private static void DrawOverlay()
        {
            if (_overlayRoot == null)
            {
                // Nothing is drawn until the start screen or a game exists.
                if (FejdStartup.instance == null && Game.instance == null) return;
                ValheimMods.Shared.Theme.Resolve();
                _overlayRoot = new UnityEngine.GameObject("ValheimFrameGen.Overlay",
                    typeof(UnityEngine.RectTransform)) { layer = 5 };
                UnityEngine.Object.DontDestroyOnLoad(_overlayRoot);
                var canvas = _overlayRoot.AddComponent<UnityEngine.Canvas>();
                canvas.renderMode = UnityEngine.RenderMode.ScreenSpaceOverlay;
                // A high sorting order keeps the label above the game's own screen-space canvases.
                canvas.sortingOrder = 29000;
                ValheimMods.Shared.Theme.GameScale(_overlayRoot);
                _overlayLabel = ValheimMods.Shared.Theme.Text(_overlayRoot.transform, "", OverlayFontSize,
                    UnityEngine.Color.white, align: TMPro.TextAlignmentOptions.Left);
                _overlayLabel.overflowMode = TMPro.TextOverflowModes.Overflow;
                ValheimMods.Shared.Theme.Contour(_overlayLabel);
            }
            // An unknown position gives index -1, which becomes 0 (Top left).
            var place = System.Math.Max(0, System.Array.IndexOf(OverlayPlaces, _overlayPlace.Value));
            // Places 0 to 2 are the top row and 3 to 5 the bottom; place % 3 gives pivot x 0, 0.5
            // or 1. Example: Bottom right (5) gives px 1 and py 0, so the anchor is (1, 0) and the
            // offset is (-14, 14), the margin pointing inward from both edges.
            var px = (place % 3) * 0.5f;
            var py = place < 3 ? 1f : 0f;
            var rect = _overlayLabel.rectTransform;
            rect.pivot = new UnityEngine.Vector2(px, py);
            rect.anchorMin = rect.anchorMax = new UnityEngine.Vector2(px, py);
            rect.anchoredPosition = new UnityEngine.Vector2(
                (1 - 2 * px) * OverlayMargin, (1 - 2 * py) * OverlayMargin);
            rect.sizeDelta = new UnityEngine.Vector2(600, 40);
            _overlayLabel.alignment = OverlayAlign[place];
            _overlayLabel.color = _overlayColor.Value;
            _overlayLabel.text = _overlayText;
            _overlayRoot.SetActive(true);
        }

        private static bool _overlayOn;
        private static float _overlayAt;
        private static int _overlayFrame;
        private static long _overlayPresents, _overlayShown;
        private static string _overlayText;
        private static UnityEngine.GameObject _overlayRoot;
        private static TMPro.TextMeshProUGUI _overlayLabel;

        private static string OverlayLine(float span)
        {
            // Game frames rendered since the last sample.
            var game = UnityEngine.Time.frameCount - _overlayFrame;
            _overlayFrame = UnityEngine.Time.frameCount;
            long presents = 0, shown = 0;
            float latencyMs = -1;
            if (_native) VFG_Overlay(out presents, out shown, out latencyMs);
            // generated comes from the shown counter and displayed from presents; both are deltas
            // since the last sample, and the new totals become the next baseline.
            var generated = shown - _overlayShown;
            var displayed = presents - _overlayPresents;
            _overlayPresents = presents;
            _overlayShown = shown;
            var rendered = game / span;
            // With no presents counted (the native part not loaded, or its counters still), the
            // shown rate falls back to the rendered rate. Example: over 0.5 s, 30 game frames and
            // shown rising by 60 give 120 FPS shown and 60 rendered.
            var frames = displayed > 0 ? generated / span : rendered;
            // The tilde is added on Direct3D 11 when the frame generation in use is AMD FSR (2).
            var line = (!OnVulkan && _fgInUse == 2 ? "~" : "") + Number(frames) + Pale + Small + " FPS" + SmallEnd;
            // The rendered rate appears in brackets only when the shown rate exceeds it by more
            // than 5%: 120 against 60 does, 61 against 60 does not.
            if (frames > rendered * 1.05f) line += " (" + Number(rendered) + ")";
            // A negative latency is left out; -1 remains when the native part is not loaded.
            if (latencyMs >= 0)
                line += "  ·  " + Full + Number(latencyMs) + Pale + Small + " "
                    + (ValheimMods.Shared.SettingsLanguage.Russian ? "мс" : "ms") + SmallEnd;
            return line;
        }

        /// <summary>
        /// Rounded to whole numbers inside a monospaced span, so the label's width stays steady as
        /// the digits change.
        /// </summary>
        private static string Number(float v) => $"{Digits}{v:0}{DigitsEnd}";
        private const string Digits = "<mspace=0.56em>", DigitsEnd = "</mspace>";
        /// <summary>
        /// TextMeshPro alpha tags: units and brackets go paler, and Full sets the latency figure
        /// back to full opacity.
        /// </summary>
        private const string Pale = "<alpha=#99>", Full = "<alpha=#FF>";
        private const string Small = "<size=72%>", SmallEnd = "</size>";
    }
}
