// Stand-in for ValheimMods.Shared, the settings window that several mods share: it binds settings,
// takes the mods' offers, elects one window and publishes its calls in the AppDomain's data, reads the
// game's language, and builds labels in the game's look. It draws no window.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace ValheimMods.Shared
{
    public sealed class SettingsLayout
    {
        /// <summary>Category, subcategory, note and the section/key names it shows.</summary>
        public (string, string, string, string[])[] Categories { get; set; }
        /// <summary>Keys that hold this machine's choices.</summary>
        public HashSet<string> Machine { get; } = new HashSet<string>();
        public ConfigEntry<T> Bind<T>(ConfigFile config, string section, string key, T defaultValue, ConfigDescription description)
            => config.Bind(section, key, defaultValue, description);
    }

    public sealed class SettingsOffer
    {
        public string Guid, Name, Version;
        public ConfigFile Config;
        public IDictionary<string, string> Words;
        public int[] UndoReferences;
        public int Select;
    }

    public static class SettingsHub
    {
        public const string CallsKey = "ValheimMods.Shared.SettingsWindow.calls";
        public static readonly List<SettingsOffer> Offers = new List<SettingsOffer>();
        private static bool _open;

        public static void Offer(string guid, string name, string version, ConfigFile config,
            IDictionary<string, string> words = null, int[] undoReferences = null, int select = 0)
            => Offers.Add(new SettingsOffer { Guid = guid, Name = name, Version = version, Config = config, Words = words, UndoReferences = undoReferences, Select = select });

        // the first mod to elect publishes the window: open, close, is it open
        public static void Elect()
        {
            if (AppDomain.CurrentDomain.GetData(CallsKey) is object[]) return;
            AppDomain.CurrentDomain.SetData(CallsKey, new object[]
            {
                (Action)(() => _open = true), (Action)(() => _open = false), (Func<bool>)(() => _open),
            });
        }
    }

    public static class SettingsLanguage
    {
        public static bool Russian { get; internal set; }
    }

    public static class SettingsText
    {
        // the game keeps its language in the player's preferences
        public static void ReadLanguage() => SettingsLanguage.Russian = PlayerPrefs.GetString("language", "English") == "Russian";
    }

    public static class Theme
    {
        public static Color Label { get; } = new Color(1f, 0.631f, 0.235f);
        public static bool Resolved { get; private set; }
        public static void Resolve() => Resolved = true;
        public static void GameScale(GameObject root) { }
        public static TMPro.TextMeshProUGUI Text(Transform parent, string text, float size, Color color,
            TMPro.TextAlignmentOptions align = TMPro.TextAlignmentOptions.TopLeft)
        {
            var go = new GameObject("Text", typeof(RectTransform));
            go.transform.parent = parent;
            var label = go.AddComponent<TMPro.TextMeshProUGUI>();
            label.text = text;
            label.fontSize = size;
            label.color = color;
            label.alignment = align;
            return label;
        }
        public static void Contour(TMPro.TextMeshProUGUI label) => label.outlineWidth = 0.2f;
    }
}
