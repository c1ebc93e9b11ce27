/*
 * Checks single rules and failure paths of the plug-in, using the same Run helper as the job
 * tests. Each case sets a config text or engine values such as screen size, device name, graphics
 * API or full-screen mode, either before or after Start. It then checks a setting, a plug-in
 * static, a method's result or the captured log. Theory cases pass their arguments to
 * Child.Spawned, and the body runs only when that returns false.
 */
using System.IO;
using Xunit;

// the rules, branches and error paths the jobs rest on
public class RuleTests
{
    [Theory]
    [InlineData(1280, 720, "Off")]
    [InlineData(2560, 1440, "Quality")]
    [InlineData(3440, 1440, "Performance")]
    [InlineData(5120, 2880, "Ultra Performance")]
    public void AutoPicksTheModeByTheScreen(int width, int height, string mode)
    {
        // The screen size is changed after Start, so ResolvedMode must work from the size at the
        // time of the call rather than from the start.
        if (Child.Spawned(width, height, mode)) return;
        using var run = new Run().Start();
        run.Set("UnityEngine.Screen", "width", width);
        run.Set("UnityEngine.Screen", "height", height);
        Assert.Equal(mode, run.Call("ValheimFrameGen.Plugin", "ResolvedMode"));
    }

    [Theory]
    [InlineData("NVIDIA GeForce RTX 5080", "4x", "4x")]
    [InlineData("NVIDIA GeForce RTX 4090", "4x", "2x")]
    [InlineData("NVIDIA GeForce RTX 4090", "8x", "Off")]
    public void FrameGenerationIsCappedByTheGpu(string gpu, string file, string loaded)
    {
        if (Child.Spawned(gpu, file, loaded)) return;
        // The device name must be set before Start, because the cap applies while the setting
        // loads. A 4x request stays 4x on the 5080 name, drops to 2x on the 4090 name, and an 8x
        // request there gives Off.
        using var run = new Run("[DLSS]\nFrame Generation = " + file + "\n");
        run.Set("UnityEngine.SystemInfo", "graphicsDeviceName", gpu);
        run.Start();
        Assert.Equal(loaded, run.Setting("_frameGen"));
    }

    [Theory]
    [InlineData("Off", null, "Off")]
    [InlineData("Ultra", null, "On")]
    [InlineData("Off", "On + Boost", "On + Boost")]
    public void TheOldLatencyKeyIsCopiedOnlyWhenValidAndNew(string legacy, string current, string result)
    {
        // A null current is passed on as an empty string.
        if (Child.Spawned(legacy, current ?? "", result)) return;
        // The new key line is written only when current is non-empty, so ("Off", null) writes just
        // the old line while ("Off", "On + Boost") writes both. Then the new value wins, and an
        // old value of "Ultra" ends up as On.
        var cfg = "[Latency]\nNVIDIA Reflex Low Latency = " + legacy + "\n" + (string.IsNullOrEmpty(current) ? "" : "Low Latency = " + current + "\n");
        using var run = new Run(cfg).Start();
        Assert.Equal(result, run.Setting("_reflex"));
        // In every case the old key must be gone from the file afterwards.
        Assert.DoesNotContain("NVIDIA Reflex Low Latency =", File.ReadAllText(run.Cfg));
    }

    [Theory]
    [InlineData(false, false, "officially needs a GeForce RTX 40")]
    [InlineData(true, false, "официально только на GeForce RTX 40")]
    [InlineData(false, true, "did not turn on with dlssg_for_sm86 either (x)")]
    public void ProblemTextsFollowTheLanguageAndTheCard(bool russian, bool sm86, string text)
    {
        if (Child.Spawned(russian, sm86, text)) return;
        // The Run is built without Start so the dlssg_sm86 folder and the empty ini can be placed
        // in its root before the plug-in looks.
        using var run = new Run();
        if (sm86)
        {
            Directory.CreateDirectory(Path.Combine(run.Root, "dlssg_sm86"));
            File.WriteAllText(Path.Combine(run.Root, "dlssg_sm86.ini"), "");
        }
        run.Set("UnityEngine.SystemInfo", "graphicsDeviceName", "NVIDIA GeForce RTX 3080");
        run.Start();
        // ProblemText is called directly with the language flag, and its "x" argument must appear
        // in the sm86 text.
        Assert.Contains(text, (string)run.Call("ValheimFrameGen.Plugin", "ProblemText", 1, "x", russian));
    }

    [Fact]
    public void AnOtherNativeLayoutKeepsTheModOff()
    {
        if (Child.Spawned()) return;
        // Redirecting the plug-in's native library to libc.so.6 makes the layout check report 0
        // against the plug-in's 2, and upscaling must stay off.
        using var run = new Run { NativeInstead = "libc.so.6" };
        run.Start().Frames(60);
        Assert.Contains("the native part's data layout is 0 and this plugin's 2", run.Log);
        Assert.Contains("[HUD Center] ValheimFrameGen's files are from different versions", run.Log);
        Assert.False((bool)run["_upscaling"]);
    }

    [Fact]
    public void AMissingNativePartIsTold()
    {
        if (Child.Spawned()) return;
        // A path that does not exist makes the native load fail, which must be logged and shown on
        // the HUD.
        using var run = new Run { NativeInstead = "/nonexistent/libValheimFrameGen.Native.so" };
        run.Start().Frames(60);
        Assert.Contains("the native part is not loaded", run.Log);
        Assert.Contains("[HUD Center] ValheimFrameGen turns on after a restart", run.Log);
    }

    [Fact]
    public void AnOtherGraphicsApiIsTold()
    {
        if (Child.Spawned()) return;
        using var run = new Run();
        // The graphics API is changed before Start so the plug-in sees Direct3D12 from the first
        // frame.
        run.Set("UnityEngine.SystemInfo", "graphicsDeviceType", run.Enum("UnityEngine.Rendering.GraphicsDeviceType", "Direct3D12"));
        run.Start().Frames(60);
        Assert.Contains("and the game runs Direct3D12: remove -force-d3d12", run.Log);
    }

    [Fact]
    public void AMotionBundleThatDoesNotLoadLeavesVegetationOut()
    {
        if (Child.Spawned()) return;
        using var run = new Run();
        // The plug-in's own embedded motion.bundle is loaded once before Start, and the log then
        // must say the bundle does not load, with no vegetation drawn.
        using (var bundle = run.Type("ValheimFrameGen.Plugin").Assembly.GetManifestResourceStream("ValheimFrameGen.motion.bundle"))
        {
            var bytes = new byte[bundle.Length];
            // ReadExactly fills the whole array or throws, so the bundle is never loaded partly
            // read.
            bundle.ReadExactly(bytes);
            run.Call("UnityEngine.AssetBundle", "LoadFromMemory", bytes);
        }
        run.Start().Frames(3);
        Assert.Contains("trees' and grass's sway left out of the motion vectors: motion.bundle does not load", run.Log);
        Assert.Equal(0, run["VegetationDrawn"]);
    }

    [Fact]
    public void UpscalingThatCannotRunFallsBackUntilASettingChanges()
    {
        if (Child.Spawned()) return;
        // Asking for DLSS upscaling where it cannot run leaves _renderHeight at 0. Changing the
        // _srTech setting's Value to AMD FSR and running three more frames must turn upscaling on.
        using var run = new Run("[DLSS]\nUpscaling technology = NVIDIA DLSS\n").Start().Frames(3);
        Assert.Contains("upscaling cannot run here", run.Log);
        Assert.Equal(0u, run["_renderHeight"]);
        run.Set(run["_srTech"], "Value", "AMD FSR");
        run.Frames(3);
        Assert.True((bool)run["_upscaling"]);
    }

    [Theory]
    [InlineData("Menu", "m_visible", "menu")]
    [InlineData("Minimap", "m_largeOpen", "the large map")]
    [InlineData("Game", "m_paused", "paused")]
    public void FullScreenUiStopsFrameGeneration(string type, string field, string reason)
    {
        if (Child.Spawned(type, field, reason)) return;
        using var run = new Run().Start().Frames(2);
        // Each case sets one bool static on a game type, and a single frame must log the matching
        // reason.
        run.Set(type, field, true);
        run.Frames(1);
        Assert.Contains("frame generation off (" + reason + ")", run.Log);
    }

    [Fact]
    public void VulkanGeneratesOneFrameAndGetsTheRefreshRate()
    {
        if (Child.Spawned()) return;
        // Vulkan and a 5080 name with a 4x request must still log one generated frame per rendered
        // frame, and _refreshSent must read 60.
        using var run = new Run("[DLSS]\nFrame Generation = 4x\n");
        run.Set("UnityEngine.SystemInfo", "graphicsDeviceType", run.Enum("UnityEngine.Rendering.GraphicsDeviceType", "Vulkan"));
        run.Set("UnityEngine.SystemInfo", "graphicsDeviceName", "NVIDIA GeForce RTX 5080");
        run.Start().Frames(3);
        Assert.Contains("frame generation requested (1 generated per rendered frame)", run.Log);
        Assert.Equal(60, run["_refreshSent"]);
    }

    [Fact]
    public void TakeOverAndExclusiveFullScreenAreTold()
    {
        if (Child.Spawned()) return;
        // The log must name OtherMod, taken from this environment value.
        System.Environment.SetEnvironmentVariable("VALHEIMFRAMEGEN_TOOK_OVER", "!OtherMod:its DLSS");
        using var run = new Run();
        run.Set("UnityEngine.Screen", "fullScreenMode", run.Enum("UnityEngine.FullScreenMode", "ExclusiveFullScreen"));
        run.Start().Frames(2);
        Assert.Contains("turned off in the settings of OtherMod. Restart the game once", run.Log);
        // Exclusive full screen, set before Start, must be switched to FullScreenWindow.
        Assert.Equal("FullScreenWindow", run.Get("UnityEngine.Screen", "fullScreenMode").ToString());
    }
}
