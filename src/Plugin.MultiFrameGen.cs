/*
 * Decides whether the Frame Generation setting lists 3x and 4x: true with dlssg_for_sm86
 * installed, on a device named Blackwell, or on a GeForce RTX of series 50 or higher.
 */
using System;
using UnityEngine;

namespace ValheimFrameGen
{
    public partial class Plugin
    {
        // whether the card or dlssg_for_sm86 reaches the higher frame generation counts
        private static bool MultiFrameGen()
        {
            if (Sm86Installed()) return true;
            var name = SystemInfo.graphicsDeviceName ?? "";
            if (name.IndexOf("Blackwell", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            // GeForce RTX 50 and newer
            var match = System.Text.RegularExpressions.Regex.Match(name, @"GeForce RTX (\d\d)\d\d", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Example: "NVIDIA GeForce RTX 5080" gives group 50 and passes; "RTX 4090" gives 40
            // and fails.
            return match.Success && int.Parse(match.Groups[1].Value) >= 50;
        }
    }
}
