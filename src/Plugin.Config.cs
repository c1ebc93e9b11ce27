/*
 * Holds the config entries the settings bind, the label alignments that pair by index with
 * OverlayPlaces, and the layout the shared settings window uses to group the DLSS and Latency keys
 * under one category.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace ValheimFrameGen
{
    public partial class Plugin
    {
        private static ConfigEntry<string> _superRes, _preset, _frameGen, _reflex, _frameLimit, _srTech, _fgTech;
        private static ConfigEntry<KeyboardShortcut> _overlayKey;
        private static ConfigEntry<string> _overlayPlace;
        private static ConfigEntry<Color> _overlayColor;

        /// <summary>
        /// Same order as OverlayPlaces; DrawOverlay indexes both by the position setting.
        /// </summary>
        private static readonly TMPro.TextAlignmentOptions[] OverlayAlign =
        {
            TMPro.TextAlignmentOptions.TopLeft, TMPro.TextAlignmentOptions.Top, TMPro.TextAlignmentOptions.TopRight,
            TMPro.TextAlignmentOptions.BottomLeft, TMPro.TextAlignmentOptions.Bottom, TMPro.TextAlignmentOptions.BottomRight,
        };

        /// <summary>
        /// Keys are written as section/name; BindSettings adds each listed key to Layout.Machine.
        /// </summary>
        private static readonly ValheimMods.Shared.SettingsLayout Layout = new ValheimMods.Shared.SettingsLayout
        {
            Categories = new[]
            {
                ("1 - DLSS / FSR", null as string, null as string, new[]
                {
                    "DLSS/Super Resolution", "DLSS/Upscaling technology", "DLSS/Model preset",
                    "DLSS/Frame Generation", "DLSS/Frame Generation technology",
                }),
                ("1 - DLSS / FSR", Latency, null as string, new[] { "Latency/Low Latency", "Latency/Frame limit", "Latency/Overlay key", "Latency/Overlay position", "Latency/Overlay color" }),
            },
        };

        // latency: NVIDIA Reflex on NVIDIA cards, AMD Anti-Lag 2 on AMD Radeon; under frame generation the
        // mod's own frame limit (Auto) keeps the shown frames under the monitor's refresh rate as G-SYNC does
        private const string Latency = "Latency";
    }
}
