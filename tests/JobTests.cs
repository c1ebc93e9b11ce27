using System;
using System.Linq;
using Xunit;

// one test a job, through the plug-in as the example host starts and runs it
public class JobTests
{
    [Fact]
    public void StartBindsPatchesAndInstallsTheLoop()
    {
        using var run = new Run().Start();
        var loop = run.Call("UnityEngine.LowLevel.PlayerLoop", "GetCurrentPlayerLoop");
        var steps = ((Array)run.Get(loop, "subSystemList")).Cast<object>()
            .SelectMany(s => ((Array)run.Get(s, "subSystemList") ?? Array.Empty<object>()).Cast<object>())
            .Select(s => ((Type)run.Get(s, "type")).Name).ToArray();
        Assert.Equal(new[] { "FrameStart", "ScriptRunBehaviourUpdate", "SimEnd", "SubmitStart", "FinishFrameRendering", "SubmitEnd" },
            steps.Skip(1));
        var harmony = run["_harmony"];
        var patched = ((System.Collections.Generic.IEnumerable<System.Reflection.MethodBase>)run.Call(harmony, "GetPatchedMethods"))
            .Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
        Assert.Contains("UpscaledFrameBuffer.UpdateCameraTarget", patched);
        Assert.Contains("PostProcessingBehaviour.OnRenderImage", patched);
        run.Frames(1);
        Assert.True((bool)run["_abiChecked"]);
        Assert.False((bool)run["_abiMismatch"]);
        Assert.NotNull(AppDomain.CurrentDomain.GetData("ValheimMods.Shared.SettingsWindow.calls"));
        Assert.DoesNotContain("[Error", run.Log);
    }
}
