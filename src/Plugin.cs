using System.Reflection;
namespace ValheimFrameGen
{
    public partial class Plugin
    {
        private static bool _atOutput;
        private static int _contextReads;
        private static bool _contextLogged;
        // the motion blur at the screen's size, on the upscaled picture (the main camera's own is off while upscaling)
        private static void MotionBlurAtOutput(UnityEngine.PostProcessing.PostProcessingBehaviour post)
        {
            var blur = MotionBlur(post);
            if (blur == null || blur.model == null || !blur.model.enabled || blur.context == null) return;
            var settings = BlurForFrameGen(blur.model.settings);
            var reconstruction = settings.shutterAngle > 0f && blur.reconstructionFilter.IsSupported();
            var frameBlending = settings.frameBlending > 0f;
            if (!reconstruction && !frameBlending) return;
            var context = blur.context;
            var sheet = context.materialFactory.Get("Hidden/Post FX/Motion Blur");
            var copy = context.materialFactory.Get("Hidden/Post FX/Blit");
            UnityEngine.Rendering.RenderTargetIdentifier source = _postIn;
            _postCb.Clear();
            _postCb.GetTemporaryRT(TempId, _postIn.width, _postIn.height, 0,
                UnityEngine.FilterMode.Bilinear, UnityEngine.RenderTextureFormat.ARGBHalf);
            if (reconstruction && frameBlending)
            {
                blur.reconstructionFilter.ProcessImage(context, _postCb, ref settings, source, TempId, sheet);
                blur.frameBlendingFilter.BlendFrames(_postCb, settings.frameBlending, TempId, source, sheet);
                blur.frameBlendingFilter.PushFrame(_postCb, TempId, _postIn.width, _postIn.height, sheet);
            }
            else
            {
                _postCb.SetGlobalTexture(MainTexId, source);
                _postCb.Blit(source, TempId, copy, 0);
                if (reconstruction)
                    blur.reconstructionFilter.ProcessImage(context, _postCb, ref settings, TempId, source, sheet);
                else
                {
                    blur.frameBlendingFilter.BlendFrames(_postCb, settings.frameBlending, TempId, source, sheet);
                    blur.frameBlendingFilter.PushFrame(_postCb, TempId, _postIn.width, _postIn.height, sheet);
                }
            }
            _postCb.ReleaseTemporaryRT(TempId);
            UnityEngine.Graphics.ExecuteCommandBuffer(_postCb);
        }
        // halved while frame generation runs: its generated frames would smear too
        private static UnityEngine.PostProcessing.MotionBlurModel.Settings BlurForFrameGen(
            UnityEngine.PostProcessing.MotionBlurModel.Settings settings)
        {
            if (_wanted <= 0 || _fgInUse == 0) return settings;
            settings.shutterAngle *= 0.5f;
            // FrameBlending adds the previous frame's image in, so it goes too
            settings.frameBlending *= 0.5f;
            return settings;
        }
        // the type's own OnRenderImage, the derived one first; behaviours without one are not image effects
        private static System.Reflection.MethodInfo ImageEffectMethod(System.Type type)
        {
            var arguments = new[] { typeof(UnityEngine.RenderTexture), typeof(UnityEngine.RenderTexture) };
            for (var t = type; t != null && t != typeof(UnityEngine.MonoBehaviour); t = t.BaseType)
            {
                var method = t.GetMethod("OnRenderImage",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic
                    | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly,
                    null, arguments, null);
                if (method != null && method.ReturnType == typeof(void)) return method;
            }
            return null;
        }
        // components after the post-processing behaviour that will run at the screen's size; false when one of
        // them cannot run that way (enabled, but not an image effect this mod can run again)
        private static bool FindLaterEffects(UnityEngine.PostProcessing.PostProcessingBehaviour post)
        {
            _later.Clear();
            var seen = false;
            post.GetComponents(_behaviours);
            foreach (var component in _behaviours)
            {
                if (component == post) { seen = true; continue; }
                if (!seen || !component) continue;
                var type = component.GetType();
                if (_effectsFailed.Contains(type)) { if (component.isActiveAndEnabled) return false; continue; }
                System.Reflection.MethodInfo method;
                if (!_laterPatched.TryGetValue(type, out method))
                {
                    method = ImageEffectMethod(type);
                    if (method != null && !_effectsPatched.Contains(method))
                    {
                        // the prefix reads the arguments by position (__0, __1), whatever the effect names them
                        try
                        {
                            _harmony.Patch(method,
                                prefix: new HarmonyLib.HarmonyMethod(typeof(Plugin), nameof(SkipAtRenderSize)));
                        }
                        catch (System.Exception e)
                        {
                            _effectsFailed.Add(type);
                            _self.Logger.LogWarning($"DLSS: '{type.FullName}' cannot run after the upscaler ({e.Message})");
                            if (component.isActiveAndEnabled) return false;
                            continue;
                        }
                        _effectsPatched.Add(method);
                        _self.Logger.LogInfo($"DLSS: '{type.FullName}' runs after the upscaler, at the screen's size");
                    }
                    _laterPatched[type] = method;
                }
                if (method == null || !component.isActiveAndEnabled) continue;
                _later.Add(component);
            }
            return true;
        }
        private static bool SkipAtRenderSize(UnityEngine.MonoBehaviour __instance,
            UnityEngine.RenderTexture __0, UnityEngine.RenderTexture __1)
        {
            if (_atOutput || !_upscaling || !__instance) return true;
            var camera = MainCamera();
            if (!camera || __instance.gameObject != camera.gameObject) return true;
            UnityEngine.Graphics.Blit(__0, __1);
            return false;
        }
        private static bool RunAtOutput(UnityEngine.PostProcessing.PostProcessingBehaviour post,
            UnityEngine.RenderTexture source)
        {
            if (!FindLaterEffects(post)) return false;
            MakeOutputPost();
            Upscale(source);
            _atOutput = true;
            UnityEngine.RenderTexture input = _postIn, output = null;
            try
            {
                MotionBlurAtOutput(post);
                for (var i = -1; i < _later.Count; i++)
                {
                    output = i == _later.Count - 1 ? _final
                        : UnityEngine.RenderTexture.GetTemporary(_final.width, _final.height, 0,
                            UnityEngine.RenderTextureFormat.ARGBHalf, UnityEngine.RenderTextureReadWrite.Linear);
                    _effectArgs[0] = input;
                    _effectArgs[1] = output;
                    if (i < 0) PostOnRenderImage.Invoke(post, _effectArgs);
                    else _laterPatched[_later[i].GetType()].Invoke(_later[i], _effectArgs);
                    if (input != _postIn) UnityEngine.RenderTexture.ReleaseTemporary(input);
                    input = output;
                    output = null;
                }
            }
            finally
            {
                _atOutput = false;
                if (output != null && output != _final) UnityEngine.RenderTexture.ReleaseTemporary(output);
                if (input != _postIn && input != _final) UnityEngine.RenderTexture.ReleaseTemporary(input);
            }
            PostTaa(post)?.ResetHistory();
            if (!_contextLogged && _contextReads > 0)
            {
                _contextLogged = true;
                _self.Logger.LogInfo($"DLSS: post-processing at {_final.width}x{_final.height} (its size read {_contextReads} times), "
                                     + $"{_later.Count} image effect(s) after it");
            }
            return true;
        }
        private static class OutputPostPatches
        {
            [HarmonyLib.HarmonyPrefix]
            [HarmonyLib.HarmonyPatch(typeof(UnityEngine.PostProcessing.PostProcessingBehaviour), "OnRenderImage")]
            private static bool TakeOver(UnityEngine.PostProcessing.PostProcessingBehaviour __instance,
                UnityEngine.RenderTexture source, UnityEngine.RenderTexture destination)
            {
                if (_atOutput || !_upscaling || !_srOut) return true;
                var camera = MainCamera();
                if (!camera || __instance.gameObject != camera.gameObject || __instance.profile == null) return true;
                bool done;
                try
                {
                    done = RunAtOutput(__instance, source);
                }
                catch (System.Exception e)
                {
                    done = false;
                    _self.Logger.LogError($"DLSS: the post-processing at the screen's size failed: {(e as TargetInvocationException)?.InnerException ?? e}");
                }
                if (!done)
                {
                    _superResOff = true;
                    _self.Logger.LogWarning("upscaling off for the camera's image effects: the game's anti-aliasing and render scale until a setting changes");
                    return true;
                }
                UnityEngine.Graphics.Blit(source, destination);
                return false;
            }
            [HarmonyLib.HarmonyPostfix]
            [HarmonyLib.HarmonyPatch(typeof(UnityEngine.PostProcessing.PostProcessingContext), "width", HarmonyLib.MethodType.Getter)]
            private static void OutputWidth(ref int __result)
            {
                if (!_atOutput) return;
                __result = _final.width;
                _contextReads++;
            }
            [HarmonyLib.HarmonyPostfix]
            [HarmonyLib.HarmonyPatch(typeof(UnityEngine.PostProcessing.PostProcessingContext), "height", HarmonyLib.MethodType.Getter)]
            private static void OutputHeight(ref int __result)
            {
                if (_atOutput) __result = _final.height;
            }
            [HarmonyLib.HarmonyPostfix]
            [HarmonyLib.HarmonyPatch(typeof(UnityEngine.PostProcessing.TaaComponent), "active", HarmonyLib.MethodType.Getter)]
            private static void NoTaaAtOutput(ref bool __result)
            {
                if (_atOutput) __result = false;
            }
            [HarmonyLib.HarmonyPostfix]
            [HarmonyLib.HarmonyPatch(typeof(UnityEngine.PostProcessing.FxaaComponent), "active", HarmonyLib.MethodType.Getter)]
            private static void NoFxaaAtOutput(ref bool __result)
            {
                if (_atOutput) __result = false;
            }
            [HarmonyLib.HarmonyPostfix]
            [HarmonyLib.HarmonyPatch(typeof(UnityEngine.PostProcessing.MotionBlurComponent), "active", HarmonyLib.MethodType.Getter)]
            private static void NotBeforeUpscale(UnityEngine.PostProcessing.MotionBlurComponent __instance, ref bool __result)
            {
                if (!__result || !_upscaling) return;
                var camera = MainCamera();
                if (camera && __instance.context?.camera == camera) __result = false;
            }
            [HarmonyLib.HarmonyPrefix]
            [HarmonyLib.HarmonyPatch(typeof(UnityEngine.PostProcessing.MotionBlurComponent), "PopulateCommandBuffer")]
            private static void HalveBlur(UnityEngine.PostProcessing.MotionBlurComponent __instance,
                out UnityEngine.PostProcessing.MotionBlurModel.Settings __state)
            {
                __state = __instance.model.settings;
                __instance.model.settings = BlurForFrameGen(__state);
            }
            [HarmonyLib.HarmonyPostfix]
            [HarmonyLib.HarmonyPatch(typeof(UnityEngine.PostProcessing.MotionBlurComponent), "PopulateCommandBuffer")]
            private static void RestoreBlur(UnityEngine.PostProcessing.MotionBlurComponent __instance,
                UnityEngine.PostProcessing.MotionBlurModel.Settings __state)
            {
                __instance.model.settings = __state;
            }
        }
        private static bool _abiChecked, _abiMismatch;
        private static bool CheckAbi()
        {
            _abiChecked = true;
            int abi;
            try { abi = VFG_Abi(); }
            catch (System.EntryPointNotFoundException) { abi = 0; }
            if (abi == NativeAbi) return true;
            _abiMismatch = true;
            _native = false;
            _active = false;
            _self.Logger.LogError($"the native part's data layout is {abi} and this plugin's {NativeAbi}: ValheimFrameGen's files are from different versions, reinstall it. Off until then");
            return false;
        }
        private static bool _active;
        private static string _tookOver = System.Environment.GetEnvironmentVariable("VALHEIMFRAMEGEN_TOOK_OVER");
        // a mod this one replaced in its settings says so on its next launch
        private static void TellTakeOver()
        {
            if (string.IsNullOrEmpty(_tookOver)) return;
            if (!Player.m_localPlayer || !MessageHud.instance) return;
            var mods = _tookOver.Split('|');
            _tookOver = null;
            var names = new System.Collections.Generic.List<string>();
            var restart = false;
            foreach (var item in mods)
            {
                restart |= item.StartsWith("!");
                var detail = item.TrimStart('!');
                names.Add(detail.Substring(0, System.Math.Max(0, detail.IndexOf(':'))));
                _self.Logger.LogWarning("switched off in another mod's settings (two upscalers or frame generators break both): " + detail);
            }
            ValheimMods.Shared.SettingsText.ReadLanguage();
            var ru = ValheimMods.Shared.SettingsLanguage.Russian;
            var listed = string.Join(", ", names.ToArray());
            var line = ru
                ? "ValheimFrameGen: DLSS и генерация кадров теперь только у него; в настройках " + listed + " они выключены"
                : "ValheimFrameGen: DLSS and frame generation are now its alone; turned off in the settings of " + listed;
            if (restart) line += ru ? ". Перезапустите игру один раз" : ". Restart the game once";
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, line);
        }
        private static readonly byte[] _problemText = new byte[256];
        // a GeForce RTX 20 or 30 series card
        private static bool Rtx2030()
            => System.Text.RegularExpressions.Regex.IsMatch(
                UnityEngine.SystemInfo.graphicsDeviceName ?? "",
                @"RTX\s*[23]0\d\d", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        private static string ProblemText(int code, string detail, bool ru)
        {
            var suffix = detail.Length > 0 ? " (" + detail + ")" : "";
            switch (code)
            {
                case -4: return ru
                    ? "Файлы ValheimFrameGen из разных версий: переустановите мод (подробности в BepInEx/LogOutput.log)"
                    : "ValheimFrameGen's files are from different versions: reinstall the mod (see BepInEx/LogOutput.log)";
                case -3:
                    return ru
                        ? $"ValheimFrameGen работает на Direct3D 11 и Vulkan, а игра запущена на {UnityEngine.SystemInfo.graphicsDeviceType}: уберите -force-d3d12 / -force-glcore из параметров запуска"
                        : $"ValheimFrameGen works on Direct3D 11 and Vulkan, and the game runs {UnityEngine.SystemInfo.graphicsDeviceType}: remove -force-d3d12 / -force-glcore from the launch options";
                case -2: return ru
                    ? "ValheimFrameGen включится после перезапуска игры (при запуске масштабирование и генерация кадров были выключены в настройках или параметром -vfg-off)"
                    : "ValheimFrameGen turns on after a restart of the game (upscaling and frame generation were Off in the settings or -vfg-off was given at the start)";
                case -1: return ru
                    ? "ValheimFrameGen: ни NVIDIA Streamline, ни AMD FSR не запустились (подробности в BepInEx/ValheimFrameGen.log)"
                    : "ValheimFrameGen: neither NVIDIA Streamline nor AMD FSR could start (see BepInEx/ValheimFrameGen.log)";
                case 8: return (ru
                    ? "AMD FSR Frame Generation не запустилась"
                    : "AMD FSR Frame Generation could not start") + suffix + (ru
                    ? " (подробности в BepInEx/ValheimFrameGen.log)"
                    : " (see BepInEx/ValheimFrameGen.log)");
                case 1:
                case 5:
                    if (!OnVulkan && Rtx2030())
                    {
                        if (Sm86Installed()) return ru
                            ? "DLSS Frame Generation не включился и через dlssg_for_sm86" + suffix + ": нужен драйвер NVIDIA R580 или новее и включённое аппаратное планирование GPU в Windows (подробности в dlssg_sm86\\logs\\dlssg_sm86.log рядом с valheim.exe)"
                            : "DLSS Frame Generation did not turn on with dlssg_for_sm86 either" + suffix + ": it needs NVIDIA driver R580 or newer and hardware-accelerated GPU scheduling on in Windows (see dlssg_sm86\\logs\\dlssg_sm86.log beside valheim.exe)";
                        return ru
                            ? "DLSS Frame Generation официально только на GeForce RTX 40 и новее. На RTX 20/30 его включает сторонний dlssg_for_sm86 (github.com/sdli1995/dlssg_for_sm86/releases): положите version.dll, dlssg_sm86.ini и папку dlssg_sm86 рядом с valheim.exe и перезапустите игру"
                            : "DLSS Frame Generation officially needs a GeForce RTX 40 series or newer. On RTX 20/30 the third-party dlssg_for_sm86 turns it on (github.com/sdli1995/dlssg_for_sm86/releases): put version.dll, dlssg_sm86.ini and the dlssg_sm86 folder beside valheim.exe and restart the game";
                    }
                    if (code == 1) return ru
                        ? "DLSS Frame Generation не поддерживается этой видеокартой" + suffix
                            + ": нужна GeForce RTX 40 или новее. AMD FSR Frame Generation работает на любой: «Технология генерации кадров» — «Авто» или «AMD FSR»"
                        : "DLSS Frame Generation is not supported by this GPU" + suffix
                            + ": it needs a GeForce RTX 40 series or newer. AMD FSR Frame Generation runs on any: Frame Generation technology Auto or AMD FSR";
                    return ru ? "DLSS Frame Generation недоступна" + suffix : "DLSS Frame Generation is unavailable" + suffix;
                case 2: return ru
                    ? "DLSS Frame Generation: драйвер NVIDIA устарел" + suffix + ", обновите его"
                    : "DLSS Frame Generation: the NVIDIA driver is too old" + suffix + ", update it";
                case 3: return ru
                    ? "DLSS Frame Generation: версия Windows устарела" + suffix
                    : "DLSS Frame Generation: this Windows version is too old" + suffix;
                case 4: return ru
                    ? "DLSS Frame Generation: включите «Аппаратное ускорение планирования GPU» в настройках графики Windows и перезагрузите компьютер"
                    : "DLSS Frame Generation: turn on Hardware-accelerated GPU scheduling in Windows graphics settings and restart";
                case 6: return ru
                    ? "DLSS Frame Generation выключилась из-за ошибки" + suffix
                    : "DLSS Frame Generation turned off after an error" + suffix;
                case 7: return ru
                    ? "DLSS Frame Generation: окно игры слишком маленькое" + suffix
                    : "DLSS Frame Generation: the game window is too small" + suffix;
                default:
                    return ru ? "DLSS Frame Generation недоступна" + suffix : "DLSS Frame Generation is unavailable" + suffix;
            }
        }
        private static int _settingSent = -1, _refreshSent = -1, _limitKey = int.MinValue;
        private static void AvoidExclusiveFullScreen()
        {
            if (UnityEngine.Screen.fullScreenMode != UnityEngine.FullScreenMode.ExclusiveFullScreen) return;
            _self.Logger.LogInfo("exclusive full screen -> full screen in a window (the bridge's chain is flip-model)");
            UnityEngine.Screen.fullScreenMode = UnityEngine.FullScreenMode.FullScreenWindow;
        }
        // the driver's own frame generation next to this one: two frame generators at once
        private static bool _smoothMotionChecked;
        private static void TellSmoothMotion()
        {
            if (_smoothMotionChecked || GeneratedFrames() == 0
                || !Player.m_localPlayer || !MessageHud.instance) return;
            _smoothMotionChecked = true;
            if (VFG_SmoothMotion() != 1) return;
            ValheimMods.Shared.SettingsText.ReadLanguage();
            var ru = ValheimMods.Shared.SettingsLanguage.Russian;
            _self.Logger.LogWarning("NVIDIA Smooth Motion is on for Valheim in the driver's settings: two frame generators at once");
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, ru
                ? "ValheimFrameGen: для Valheim включён NVIDIA Smooth Motion - вместе с генерацией кадров мода он даёт артефакты и задержку. Выключите его в NVIDIA App, раздел «Графика» (у Valheim или в глобальных параметрах)"
                : "ValheimFrameGen: NVIDIA Smooth Motion is on for Valheim - together with the mod's frame generation it brings artifacts and latency. Turn it off in the NVIDIA App, Graphics (Valheim's or the global settings)");
        }
        private static string _told;
        private static void TellProblem()
        {
            var feature = GeneratedFrames() > 0 || (!_native && _superRes.Value != "Off");
            if (UnityEngine.Time.frameCount % 60 != 0 || !feature
                || !Player.m_localPlayer || !MessageHud.instance) return;
            var code = UnityEngine.SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Direct3D11
                && !OnVulkan ? -3
                : _abiMismatch ? -4
                : !_native ? -2
                : VFG_Ready() == -1 ? -1
                : VFG_FrameGenProblem(_problemText, _problemText.Length);
            var detail = code > 0 ? System.Text.Encoding.ASCII.GetString(_problemText, 0,
                System.Math.Max(0, System.Array.IndexOf(_problemText, (byte)0))) : "";
            var told = code + " " + detail;
            if (code == 0 || told == _told) return;
            _told = told;
            ValheimMods.Shared.SettingsText.ReadLanguage();
            var line = ProblemText(code, detail, ValheimMods.Shared.SettingsLanguage.Russian);
            _self.Logger.LogWarning("frame generation unavailable: " + ProblemText(code, detail, false));
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, line);
        }
        private static void SendTechnology()
        {
            var upscaling = System.Math.Max(0, System.Array.IndexOf(Technologies, _srTech.Value));
            var frameGen = System.Math.Max(0, System.Array.IndexOf(FrameTechnologies, _fgTech.Value));
            var key = upscaling * FrameTechnologies.Length + frameGen;
            if (key != _techSent)
            {
                _techSent = key;
                VFG_SetTechnology(upscaling, frameGen);
            }
            VFG_InUse(out var usedUpscaling, out var usedFrameGen);
            _fgInUse = usedFrameGen;
            var shown = usedUpscaling * 3 + usedFrameGen;
            if (shown != _inUseShown)
            {
                _inUseShown = shown;
                var names = new[] { "none", "NVIDIA DLSS", "AMD FSR" };
                _self.Logger.LogInfo("in use: upscaling " + names[usedUpscaling] + ", frame generation " + names[usedFrameGen]
                    + " (set: " + _srTech.Value + ", " + _fgTech.Value + ")");
            }
        }
        private static void SendSetting()
        {
            var frames = GeneratedFrames();
            if (frames == _settingSent) return;
            _settingSent = frames;
            VFG_SetFrameGenSetting(frames);
        }
        private static string FullScreenUi()
        {
            if (Menu.IsVisible()) return "menu";
            if (Settings.instance) return "the game's settings";
            if (Minimap.IsOpen()) return "the large map";
            var loading = Hud.instance ? Hud.instance.m_loadingScreen : null;
            if (loading && loading.gameObject.activeSelf && loading.alpha > 0f) return "a black or loading screen";
            if (Game.IsPaused()) return "paused";
            if (SettingsWindowOpen()) return "the settings window";
            return null;
        }
        private static System.Func<bool> _windowOpen;
        private static bool SettingsWindowOpen()
        {
            if (_windowOpen == null)
                _windowOpen = (System.AppDomain.CurrentDomain.GetData("ValheimMods.Shared.SettingsWindow.calls") as object[])?[2] as System.Func<bool>;
            return _windowOpen != null && _windowOpen();
        }
        private static int _limitChanges;
        private static void LogFrameLimit()
        {
            var target = UnityEngine.Application.targetFrameRate;
            var vsync = UnityEngine.QualitySettings.vSyncCount;
            var paused = Game.IsPaused();
            var focused = UnityEngine.Application.isFocused;
            var key = target * 64 + vsync * 4 + (paused ? 2 : 0) + (focused ? 1 : 0);
            if (key == _limitKey) return;
            _limitKey = key;
            if (_limitChanges++ < 64)
                _self.Logger.LogInfo($"game frame limit: target frame rate {target}, vsync count {vsync}, paused {paused}, focused {focused}");
        }
        private static readonly string[] SuperResModes = { "Off", "Auto", "Quality", "Balanced", "Performance", "Ultra Performance", "DLAA" };
        private static readonly string[] Presets = { "Default", "K", "L", "M", "J", "CNN" };
        private static readonly string[] FrameGenModes = { "Off", "2x", "3x", "4x" };
        private static int GeneratedFrames()
        {
            // Vulkan here chains just one generated frame
            var modeFg = System.Math.Max(0, System.Array.IndexOf(FrameGenModes, _frameGen.Value));
            return OnVulkan ? System.Math.Min(modeFg, 1) : modeFg;
        }
        private static bool Sm86Installed() => System.IO.Directory.Exists(System.IO.Path.Combine(BepInEx.Paths.GameRootPath, "dlssg_sm86"))
            && System.IO.File.Exists(System.IO.Path.Combine(BepInEx.Paths.GameRootPath, "dlssg_sm86.ini"));
    }
}
