/*
 * Binds every setting through the shared layout and offers them to the shared settings window;
 * Start then elects it. Frame generation's allowed values depend on the GPU: only Off and 2x
 * unless MultiFrameGen finds a capable card or dlssg_for_sm86. The old name of the latency key is
 * carried over once from BepInEx's orphaned entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimFrameGen
{
    public partial class Plugin
    {
        private static readonly string[] Technologies = { "Auto", "NVIDIA DLSS", "AMD FSR" };
        /// <summary>
        /// Frame generation adds a fourth choice, so its index 3 has no upscaling counterpart.
        /// </summary>
        private static readonly string[] FrameTechnologies = Technologies.Concat(new[] { "AMD FSR (async)" }).ToArray();
        private static readonly string[] ReflexModes = { "Off", "On", "On + Boost" };
        private static readonly string[] FrameLimitModes = { "Auto", "Off" };

        private void BindSettings()
        {
            // Every key in the layout is registered before any Bind.
            foreach (var (_, _, _, settings) in Layout.Categories)
                foreach (var key in settings) Layout.Machine.Add(key);
            _superRes = Layout.Bind(Config, Dlss, "Super Resolution", "Auto",
                new ConfigDescription(
                    "Upscaling in place of the game's anti-aliasing: the game renders fewer pixels and NVIDIA DLSS Super Resolution or AMD FSR Upscaling rebuilds the picture at the screen's size. "
                    + "Auto picks the mode by the screen (Off below 1920x1080, Quality up to 2560x1440, Performance up to 3840x2160, Ultra Performance above). "
                    + "DLAA renders every pixel and only replaces the anti-aliasing (with AMD FSR: Native AA). While a mode is on, the game's render scale setting is not used. "
                    + "With this and Frame Generation both Off the mod loads nothing at the game's start; turning either on then takes a restart.",
                    new AcceptableValueList<string>(SuperResModes)));
            _srTech = Layout.Bind(Config, Dlss, "Upscaling technology", "Auto",
                new ConfigDescription("Which upscaler runs. Auto: NVIDIA DLSS on an NVIDIA RTX GPU, AMD FSR on any other. AMD FSR runs on any GPU.",
                    new AcceptableValueList<string>(Technologies)));
            _preset = Layout.Bind(Config, Dlss, "Model preset", "Default",
                new ConfigDescription(
                    "The DLSS model (NVIDIA DLSS only). Default: NVIDIA's pick for the mode (transformer presets: K for DLAA, Quality and Balanced, M for Performance, L for Ultra Performance). "
                    + "K: the quality modes' transformer. "
                    + "L: sharper and steadier, less ghosting, slower (best on RTX 40 and newer). "
                    + "M: close to L's look at close to K's speed. "
                    + "J: like K, a little less ghosting and more flicker. "
                    + "CNN: the older convolutional model (preset E, deprecated by NVIDIA).",
                    new AcceptableValueList<string>(Presets)));
            _frameGen = Layout.Bind(Config, Dlss, "Frame Generation", "2x",
                new ConfigDescription(
                    "Frame generation in gameplay: 2x renders one frame and generates one; 3x and 4x generate two and three "
                    + "(NVIDIA DLSS on Direct3D 11 only; 2x on Vulkan) and are listed on the RTX 50 series or with dlssg_for_sm86 installed. "
                    + "NVIDIA DLSS Frame Generation needs an RTX 40 or newer; RTX 20 and 30 with the third-party dlssg_for_sm86 (github.com/sdli1995/dlssg_for_sm86/releases). "
                    + "AMD FSR Frame Generation runs on any GPU and generates one frame (2x); it looks best from about 60 rendered frames per second.",
                    new AcceptableValueListCapped(MultiFrameGen() ? FrameGenModes : FrameGenModes.Take(2).ToArray())));
            _self.Logger.LogInfo($"Frame Generation modes on {SystemInfo.graphicsDeviceName}: {string.Join(", ", ((AcceptableValueList<string>)_frameGen.Description.AcceptableValues).AcceptableValues)}; set to {_frameGen.Value}");
            _fgTech = Layout.Bind(Config, Dlss, "Frame Generation technology", "Auto",
                new ConfigDescription(
                    "Which frame generation runs. Auto: NVIDIA DLSS Frame Generation where it runs (RTX 40 and newer, or RTX 20 and 30 with dlssg_for_sm86), AMD FSR Frame Generation on any other GPU. "
                    + "AMD FSR (async) tries to generate a frame while the GPU renders the next one. It can be slower on some GPUs and uses more VRAM. "
                    + "If no separate queue is available, regular FSR runs instead.",
                    new AcceptableValueList<string>(FrameTechnologies)));
            // BepInEx keeps entries read from the file but not yet bound in its OrphanedEntries
            // property; it is read by reflection and is null if absent.
            var orphaned = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")?.GetValue(Config)
                as Dictionary<ConfigDefinition, string>;
            // Checked before Low Latency is bound: a value already stored under the new name wins
            // over the old key.
            var latencyBound = orphaned != null && orphaned.ContainsKey(new ConfigDefinition(Latency, "Low Latency"));
            _reflex = Layout.Bind(Config, Latency, "Low Latency", "On",
                new ConfigDescription(
                    "NVIDIA Reflex on an NVIDIA GPU, AMD Anti-Lag 2 on an AMD Radeon: less system latency, the game more responsive. "
                    + "On + Boost (NVIDIA Reflex only) saves slightly more, mostly when the CPU limits the frame rate, at a little FPS and GPU power. "
                    + "While frame generation is on, Off acts as On: NVIDIA DLSS Frame Generation needs Reflex, and the frame limit (Auto) runs through it or Anti-Lag 2.",
                    new AcceptableValueList<string>(ReflexModes)));
            _frameLimit = Layout.Bind(Config, Latency, "Frame limit", "Auto",
                new ConfigDescription(
                    "While frame generation is on, Auto keeps the shown frames just under the monitor's refresh rate (as NVIDIA does with G-SYNC), through NVIDIA Reflex or AMD Anti-Lag 2: " +
                    "no frames the screen cannot show, a smoother picture and less latency. Off: no limit from the mod (the game's own FPS limit still applies).",
                    new AcceptableValueList<string>(FrameLimitModes)));
            _overlayKey = Layout.Bind(Config, Latency, "Overlay key", KeyboardShortcut.Empty,
                new ConfigDescription(
                    "Shows or hides a small overlay: the frames shown per second, in brackets those the game rendered while frame generation adds the " +
                    "others, and, with NVIDIA Reflex, the PC latency in milliseconds (from the frame's start to the GPU's end of it, as NVIDIA measures it). No key by default."));
            _overlayPlace = Layout.Bind(Config, Latency, "Overlay position", "Top",
                new ConfigDescription("Where on the screen the overlay stands.",
                    new AcceptableValueList<string>(OverlayPlaces)));
            _overlayColor = Layout.Bind(Config, Latency, "Overlay color", ValheimMods.Shared.Theme.Label,
                new ConfigDescription("The overlay's letters; the units and the rendered frames in a paler shade of it."));
            // the earlier name of Low Latency carries over once
            if (orphaned != null)
            {
                var reflexKey = new ConfigDefinition(Latency, "NVIDIA Reflex Low Latency");
                if (orphaned.TryGetValue(reflexKey, out var legacy))
                {
                    // The old value is copied only if it is a valid mode and no new key existed;
                    // the old key is dropped either way and the file saved.
                    if (!latencyBound && Array.IndexOf(ReflexModes, legacy) >= 0) _reflex.Value = legacy;
                    orphaned.Remove(reflexKey);
                    Config.Save();
                    _self.Logger.LogInfo($"Latency: NVIDIA Reflex Low Latency = {legacy} carried over to Low Latency = {_reflex.Value}");
                }
            }
            // No settings window is offered without a graphics device.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
            try
            {
                ValheimMods.Shared.SettingsHub.Offer(Guid, Name, Version, Config, words: SettingsRussian.Words,
                    undoReferences: new[] { 0x76E300, 0x3D5500 },
                    select: 50);
            }
            catch (Exception e) { _self.Logger.LogWarning("The settings window could not be offered: " + e.Message); }
        }

        private void Start()
        {
            try { ValheimMods.Shared.SettingsHub.Elect(); }
            catch (Exception e) { _self.Logger.LogWarning("The settings window could not be elected: " + e.Message); }
        }

        private sealed class AcceptableValueListCapped : AcceptableValueList<string>
        {
            public AcceptableValueListCapped(string[] values) : base(values) { }
            /// <summary>
            /// An invalid 3x or 4x falls to 2x, and anything else to the first value, Off. Example:
            /// a file with 4x on a card offering only Off and 2x loads as 2x.
            /// </summary>
            public override object Clamp(object value) => IsValid(value) ? value
                : Array.IndexOf(FrameGenModes, value as string) > 1 ? "2x" : AcceptableValues[0];
        }
    }
}
