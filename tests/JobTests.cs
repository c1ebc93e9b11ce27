/*
 * Tests whole jobs of the plug-in end to end. Each test builds a Run, optionally with a config
 * text, starts the host and advances frames. It then reads plug-in statics, engine objects and the
 * captured console log by reflection inside that Run's own load context. The helpers Steps,
 * Patched and MainCamera take a started Run for that reason. Each test returns at once when
 * Child.Spawned() is true, so its body runs only when it is false. The using declaration disposes
 * the Run afterwards, which restores the console and deletes its temporary folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

// one test a job, through the plug-in as the example host starts and runs it
public class JobTests
{
    /// <summary>
    /// Flattens the player loop one level down: for each top-level system it takes its
    /// subSystemList, treating a null list as empty, and returns the type names of the nested
    /// systems in loop order. The top-level systems' own names are not part of the result.
    /// </summary>
    internal static string[] Steps(Run run)
    {
        // A string as the first argument makes Call resolve the static GetCurrentPlayerLoop on the
        // type of that name inside this Run's load context.
        var loop = run.Call("UnityEngine.LowLevel.PlayerLoop", "GetCurrentPlayerLoop");
        return ((Array)run.Get(loop, "subSystemList")).Cast<object>()
            .SelectMany(s => ((Array)run.Get(s, "subSystemList") ?? Array.Empty<object>()).Cast<object>())
            .Select(s => ((Type)run.Get(s, "type")).Name).ToArray();
    }

    /// <summary>
    /// Lists each method the plug-in's _harmony instance reports as patched, written as
    /// DeclaringType.Name, so UpscaledFrameBuffer.UpdateCameraTarget is one entry. The list is
    /// empty once the patches are removed, which the destroy test relies on.
    /// </summary>
    internal static List<string> Patched(Run run)
        => ((IEnumerable<System.Reflection.MethodBase>)run.Call(run["_harmony"], "GetPatchedMethods"))
            .Select(m => m.DeclaringType.Name + "." + m.Name).ToList();

    /// <summary>
    /// Asks the plug-in for its camera through its own static MainCamera method, so the test reads
    /// the same camera the plug-in works on.
    /// </summary>
    internal static object MainCamera(Run run) => run.Call("ValheimFrameGen.Plugin", "MainCamera");

    [Fact]
    public void StartBindsPatchesAndInstallsTheLoop()
    {
        if (Child.Spawned()) return;
        using var run = new Run().Start();
        // Skip(1) drops the first nested system, and the rest must match these six names exactly
        // and in this order, so an extra, missing or moved step fails.
        Assert.Equal(new[] { "FrameStart", "ScriptRunBehaviourUpdate", "SimEnd", "SubmitStart", "FinishFrameRendering", "SubmitEnd" },
            Steps(run).Skip(1));
        Assert.Contains("UpscaledFrameBuffer.UpdateCameraTarget", Patched(run));
        Assert.Contains("PostProcessingBehaviour.OnRenderImage", Patched(run));
        // _abiChecked and _active are asserted only after one frame has run, not right after
        // Start.
        run.Frames(1);
        Assert.True((bool)run["_abiChecked"]);
        Assert.True((bool)run["_active"]);
        // The entry is read from AppDomain data, which is shared across load contexts, rather than
        // from a type inside the Run's context.
        Assert.NotNull(AppDomain.CurrentDomain.GetData("ValheimMods.Shared.SettingsWindow.calls"));
        Assert.DoesNotContain("[Error", run.Log);
    }

    [Fact]
    public void SettingsCarryTheOldKeyOverAndAreOfferedWithRussianWords()
    {
        if (Child.Spawned()) return;
        // The file holds only the old key. After Start the value must come back under the new key,
        // and the file on disk must no longer contain the old one.
        using var run = new Run("[Latency]\nNVIDIA Reflex Low Latency = On + Boost\n").Start();
        Assert.Equal("On + Boost", run.Setting("_reflex"));
        Assert.DoesNotContain("NVIDIA Reflex Low Latency", File.ReadAllText(run.Cfg));
        Assert.Contains("Low Latency = On + Boost", File.ReadAllText(run.Cfg));
        var offer = ((System.Collections.IEnumerable)run.Get("ValheimMods.Shared.SettingsHub", "Offers")).Cast<object>().Single();
        var words = (IDictionary<string, string>)run.Get(offer, "Words");
        // Each category is a tuple whose item at index 3 is a string array, and Split('/')[1]
        // keeps the part after the first slash, so "A/B" gives "B".
        var keys = ((Array)run.Get(run["Layout"], "Categories")).Cast<System.Runtime.CompilerServices.ITuple>()
            .SelectMany(c => (string[])c[3]).Select(k => k.Split('/')[1]);
        // Every choice in these four plug-in arrays also needs a translation, except DLAA, which
        // is filtered out here.
        var choices = new[] { "SuperResModes", "ReflexModes", "FrameLimitModes", "OverlayPlaces" }
            .SelectMany(f => (string[])run[f]).Where(c => c != "DLAA");
        // The missing word is passed as the message, so a failure names it.
        Assert.All(keys.Concat(choices), w => Assert.True(words.ContainsKey(w), w));
    }

    [Fact]
    public void UpscalingModeAndPresetReachTheNativePart()
    {
        if (Child.Spawned()) return;
        // Three frames let the plug-in hand the mode and preset on before the statics are read.
        using var run = new Run("[DLSS]\nSuper Resolution = DLAA\nModel preset = K\n").Start().Frames(3);
        Assert.Equal(5, run["_quality"]);
        Assert.Equal(11, run["_presetValue"]);
        // _renderHeight equals the full 1440 rows, matching the "1440 of 1440 rows" log line
        // below.
        Assert.Equal(1440u, run["_renderHeight"]);
        Assert.Contains("in use: upscaling AMD FSR, frame generation AMD FSR (set: Auto, Auto)", run.Log);
        Assert.Contains("Super Resolution: DLAA (1440 of 1440 rows, preset K)", run.Log);
    }

    [Fact]
    public void UpscalingRunsEveryFrame()
    {
        if (Child.Spawned()) return;
        using var run = new Run().Start().Frames(40);
        var camera = MainCamera(run);
        // With a 1440-row screen, 960 rows is two thirds, the same scale the bias check below
        // uses.
        Assert.Equal(960, run.Get(camera, "pixelHeight"));
        // VFG_Upscaled must report the same count as the plug-in's _frame, so every frame so far
        // was upscaled.
        Assert.Equal((int)(uint)run["_frame"], run.Call("ValheimFrameGen.Plugin", "VFG_Upscaled"));
        var stretch = run.Get(run["_screen"], "texture");
        // Assert.Same requires the screen to show the very _final object, not an equal copy.
        Assert.Same(run["_final"], stretch);
        Assert.Equal(2560, run.Get(stretch, "width"));
        var constants = (float[])run["_constants"];
        Assert.True(constants[64] != 0 || constants[65] != 0);
        // The expected bias is log2 of the 2/3 scale minus one: log2(2/3) ≈ -0.585, so -1.585,
        // compared to three decimals.
        Assert.Equal(Math.Log(2 / 3.0, 2) - 1, (float)run["_bias"], 3);
        Assert.Contains("post-processing at 2560x1440", run.Log);
        Assert.DoesNotContain("[Warning", run.Log);
        // a new screen size replaces the plug-in's textures and leaves none of the old ones behind
        var textures = Textures(run);
        // Width and height are both changed before the next frame runs, so the plug-in only ever
        // sees 1920x1080.
        run.Set("UnityEngine.Screen", "width", 1920);
        run.Set("UnityEngine.Screen", "height", 1080);
        run.Frames(2);
        Assert.Equal(1920, run.Get(run["_final"], "width"));
        // The count of the plug-in's live render textures must equal the count before the resize,
        // so each old texture was released when its replacement was made.
        Assert.Equal(textures, Textures(run));
    }

    // the plug-in's own render textures still alive
    private static int Textures(Run run) => ((object[])run.Type("UnityEngine.Resources").GetMethod("FindObjectsOfTypeAll")
        .MakeGenericMethod(run.Type("UnityEngine.RenderTexture")).Invoke(null, null)).Count(t => t.ToString().StartsWith("ValheimFrameGen"));

    [Fact]
    public void FrameGenerationFollowsTheGame()
    {
        if (Child.Spawned()) return;
        // Two frames are enough for frame generation to be requested and for the hudless camera to
        // be enabled.
        using var run = new Run().Start().Frames(2);
        Assert.Contains("frame generation requested (1 generated per rendered frame)", run.Log);
        Assert.True((bool)run.Get(run["_hudlessCam"], "enabled"));
        // Opening the menu and running one more frame must both log the reason and disable the
        // hudless camera.
        run.Set("Menu", "m_visible", true);
        run.Frames(1);
        Assert.Contains("frame generation off (menu)", run.Log);
        Assert.False((bool)run.Get(run["_hudlessCam"], "enabled"));
    }

    [Fact]
    public void LatencySettingsAndMarkersReachTheNativePart()
    {
        if (Child.Spawned()) return;
        // Low Latency is Off in the file, yet the log must say Reflex is On because frame
        // generation needs it.
        using var run = new Run("[Latency]\nLow Latency = Off\nFrame limit = Off\nOverlay key = F10\n").Start().Frames(2);
        Assert.Contains("Reflex On (frame generation needs it)", run.Log);
        Assert.Contains("Frame limit Off", run.Log);
        // After the key press, 40 frames give the overlay time to fill its text with a latency
        // figure.
        run.Press("F10");
        run.Frames(40);
        // the native part measures the latency from the frame's start to its render submit end marker
        Assert.Contains(" ms", (string)run["_overlayText"]);
    }

    [Fact]
    public void ProblemsAreToldInTheGamesLanguage()
    {
        if (Child.Spawned()) return;
        // The Run is built without Start so the language can be written to PlayerPrefs first, and
        // Start then picks up Russian.
        using var run = new Run("[DLSS]\nFrame Generation technology = NVIDIA DLSS\n");
        run.Call("UnityEngine.PlayerPrefs", "SetString", "language", "Russian");
        run.Start().Frames(60);
        // The same problem is expected twice: translated on the HUD and in English in the log.
        Assert.Contains("[HUD Center] DLSS Frame Generation не поддерживается этой видеокартой (no NVIDIA GPU)", run.Log);
        Assert.Contains("frame generation unavailable: DLSS Frame Generation is not supported by this GPU (no NVIDIA GPU)", run.Log);
    }

    [Fact]
    public void OverlayKeyShowsAndHidesTheFigures()
    {
        if (Child.Spawned()) return;
        // The color is eight hex digits whose green pair is FF, so the label's g component must be
        // 1.
        using var run = new Run("[Latency]\nOverlay key = F10\nOverlay position = Bottom right\nOverlay color = 00FF00FF\n").Start().Frames(2);
        run.Press("F10");
        run.Frames(40);
        var label = run["_overlayLabel"];
        // The text must start with "~", show 120 somewhere before "FPS", and 60 inside parentheses
        // after it.
        Assert.Matches(@"^~.*120.* FPS.*\(.*60.*\)", (string)run.Get(label, "text"));
        Assert.Equal("BottomRight", run.Get(label, "alignment").ToString());
        Assert.Equal(1f, run.Get(run.Get(label, "color"), "g"));
        Assert.True((bool)run.Get(run["_overlayRoot"], "activeSelf"));
        run.Press("F10");
        run.Frames(1);
        // A second press of the same key plus one frame must deactivate the overlay root again.
        Assert.False((bool)run.Get(run["_overlayRoot"], "activeSelf"));
    }

    [Fact]
    public void AmbientOcclusionRunsAtFullSizeWhileUpscaling()
    {
        if (Child.Spawned()) return;
        using var run = new Run().Start().Frames(3);
        var ssao = run["_ssao"];
        Assert.False((bool)run.Get(ssao, "Downsample"));
        // No frame runs between Destroy and the assert, so SSAO's Downsample must be restored
        // within the Destroy call itself.
        run.Call("UnityEngine.Object", "Destroy", run.Plugin);
        Assert.True((bool)run.Get(ssao, "Downsample"));
    }

    [Fact]
    public void PostProcessingRunsAtTheScreensSizeWithoutItsAntiAliasing()
    {
        if (Child.Spawned()) return;
        using var run = new Run().Start().Frames(3);
        var post = run.Find("UnityEngine.PostProcessing.PostProcessingBehaviour");
        Assert.Null(run.Get(post, "m_Antialiased"));
        // the main camera's own blur is off; the one at the output is halved under frame generation
        var blur = run.Get(post, "m_MotionBlur");
        Assert.False((bool)run.Get(blur, "active"));
        Assert.Equal(135f, run.Get(run.Get(blur, "reconstructionFilter"), "LastShutterAngle"));
    }

    [Fact]
    public void TreesAndGrassGetMotion()
    {
        if (Child.Spawned()) return;
        using var run = new Run().Start().Frames(3);
        Assert.Equal(3, run["VegetationDrawn"]);
        Assert.Equal(1, run["GrassDrawn"]);
        var scene = run.Find("ZNetScene");
        // One more object created through ZNetScene must join Vegetation, making four entries, and
        // Shutdown must then empty the collection.
        run.Call(scene, "CreateObject", run.Call("Host", "Zdo", 30f));
        Assert.Equal(4, ((System.Collections.ICollection)run["Vegetation"]).Count);
        run.Call(scene, "Shutdown");
        Assert.Empty((System.Collections.ICollection)run["Vegetation"]);
    }

    [Fact]
    public void DestroyRemovesPatchesLoopStepsAndCameraHooks()
    {
        if (Child.Spawned()) return;
        using var run = new Run().Start().Frames(3);
        var camera = MainCamera(run);
        run.Call("UnityEngine.Object", "Destroy", run.Plugin);
        Assert.Empty(Patched(run));
        // Because && binds tighter than ||, only names starting with Frame other than
        // FinishFrameRendering, plus any Sim or Submit name, fail the check, so
        // FinishFrameRendering may remain after Destroy.
        Assert.DoesNotContain(Steps(run), s => s.StartsWith("Frame") && s != "FinishFrameRendering" || s.StartsWith("Sim") || s.StartsWith("Submit"));
        // Both static camera callbacks must be null, so the plug-in's handlers were removed.
        Assert.Null(run.Get("UnityEngine.Camera", "onPreRender"));
        Assert.Null(run.Get("UnityEngine.Camera", "onPostRender"));
        Assert.Empty((Array)run.Call(camera, "GetCommandBuffers", run.Enum("UnityEngine.Rendering.CameraEvent", "BeforeImageEffects")));
        Assert.Empty((Array)run.Call(camera, "GetCommandBuffers", run.Enum("UnityEngine.Rendering.CameraEvent", "BeforeForwardAlpha")));
    }
}
