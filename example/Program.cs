// Starts the plug-in in a game folder (the first argument, or a temporary one), runs frames, and prints
// the plug-in's log and its config file. --frames N sets the frames (120); --press-overlay presses the
// configured overlay key at frame 10.
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

var root = args.FirstOrDefault(a => !a.StartsWith("--") && !int.TryParse(a, out _))
    ?? Directory.CreateTempSubdirectory("ValheimFrameGen").FullName;
var at = Array.IndexOf(args, "--frames");
var frames = at >= 0 ? int.Parse(args[at + 1]) : 120;
Console.WriteLine("game folder: " + root);
var plugin = Host.Start(root);
var key = plugin.Config.Bind("Latency", "Overlay key", KeyboardShortcut.Empty).Value;
for (var frame = 1; frame <= frames; frame++)
{
    if (frame == 10 && args.Contains("--press-overlay")) Input.Press(key.MainKey);
    Host.Frame();
}
var overlay = UnityEngine.Object.FindAnyObjectByType<TMPro.TextMeshProUGUI>();
if (overlay && overlay.transform.parent.gameObject.activeSelf)
    Console.WriteLine($"overlay at {overlay.alignment}: {overlay.text}");
UnityEngine.Object.Destroy(plugin);
Console.WriteLine("--- " + plugin.Config.ConfigFilePath);
Console.WriteLine(File.ReadAllText(plugin.Config.ConfigFilePath));
