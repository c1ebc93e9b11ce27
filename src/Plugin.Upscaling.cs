/*
 * Decides each frame whether the main camera renders at a reduced height for upscaling, and wires
 * the game to that. UpdateUpscaling resolves the mode, sets _renderHeight, _quality and
 * _presetValue, and switches upscaling on when the camera renders into a target texture. It then
 * sizes the outputs and the opaque copy, sets the stretch image, texture mip bias and ambient
 * occlusion. Transpilers make the game's buffer sizing read RenderHeight instead of its own
 * render-scale height. The projection is jittered along a Halton sequence before culling and reset
 * after rendering. When the native part yields no picture for too long, _superResOff falls back to
 * the game's anti-aliasing until one of the three upscaling settings changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.PostProcessing;

namespace ValheimFrameGen
{
    public partial class Plugin
    {
        private static readonly Dictionary<Texture2D, float> _biased = new Dictionary<Texture2D, float>();
        private static readonly HashSet<Texture2D> _biasLeft = new HashSet<Texture2D>();
        private static readonly HashSet<Material> _biasSeen = new HashSet<Material>();
        private static readonly List<Texture2D> _biasGone = new List<Texture2D>();
        private static readonly List<int> _textureIds = new List<int>();

        private void BindUpscaling()
        {
            // Changing any of the three settings clears the fallback; a technology change also
            // restarts the staleness count from the current frame.
            _superRes.SettingChanged += (_, __) => _superResOff = false;
            _preset.SettingChanged += (_, __) => _superResOff = false;
            _srTech.SettingChanged += (_, __) =>
            {
                _superResOff = false;
                _upscaleFrom = _frame;
            };
            _harmony = new HarmonyLib.Harmony(Guid);
            _harmony.CreateClassProcessor(typeof(UpscalingPatches)).Patch();
            // Must run after patching, because the transpilers record their findings in _sizeReads
            // while they are applied.
            UpscalingPatches.KeepSizeReadsTogether();
            _harmony.CreateClassProcessor(typeof(OutputPostPatches)).Patch();
            Camera.onPostRender += OnPostRender;
        }

        private static void StopUpscaling()
        {
            // Undoes UpdateUpscaling. The stretch image goes back to the camera's target, and
            // UpdateMipBias(1) yields a wanted bias of 0 because _upscaling is now false, so
            // original biases are restored. Ambient occlusion gets its downsampling back, and then
            // every patch is removed.
            _upscaling = false;
            _renderHeight = 0;
            DetachOpaqueCopy();
            Show(null);
            UpdateMipBias(1f);
            UpdateSsao();
            Camera.onPostRender -= OnPostRender;
            _harmony?.UnpatchAll(_harmony.Id);
        }

        private static void UpdateUpscaling()
        {
            var camera = _active ? MainCamera() : null;
            var upscaled = _active ? VFG_Upscaled() : 0;
            // Two ways to fall back. A negative report means upscaling cannot run at all.
            // Otherwise it falls back when more than 30 frames have passed since upscaling started
            // and the last upscaled frame is more than 30 behind, for example frame 500 with the
            // last picture at 460.
            if (_active && _upscaling && !_superResOff
                && (upscaled < 0 || _frame - _upscaleFrom > StaleFrames && (uint)((int)_frame - upscaled) > StaleFrames))
            {
                _superResOff = true;
                _self.Logger.LogWarning(upscaled < 0
                    ? "upscaling cannot run here (the native log says why): the game's anti-aliasing and render scale"
                    : $"upscaling gave no picture since frame {upscaled} (now {_frame}): the game's anti-aliasing and render scale until a setting changes");
            }
            // Off when inactive, after a fallback, or without a camera.
            var mode = _active && !_superResOff && camera ? ResolvedMode() : "Off";
            var index = Array.FindIndex(ModeTable, m => m.Name == mode);
            // Example: Quality on a 1440-row screen gives round(1440 × 0.6667) = 960 rows, never
            // fewer than 8. Off, or any name not in ModeTable, gives 0, which makes RenderHeight
            // return the game's own height.
            _renderHeight = (uint)(index < 0 ? 0 : Mathf.Max(8, Mathf.RoundToInt(Screen.height * ModeTable[index].Scale)));
            _quality = index < 0 ? 0 : ModeTable[index].Quality;
            // Presets and PresetValues pair by position; an unknown preset takes the first entry.
            _presetValue = PresetValues[Math.Max(0, Array.IndexOf(Presets, _preset.Value))];
            var shown = index < 0 ? "Off" : $"{mode} ({_renderHeight} of {Screen.height} rows, preset {_preset.Value})";
            if (_active && shown != _modeShown)
            {
                _modeShown = shown;
                _self.Logger.LogInfo("Super Resolution: " + shown + (_superRes.Value == "Auto" ? " by Auto" : ""));
            }
            var target = camera ? camera.targetTexture : null;
            // Upscaling runs only when the camera renders into a target texture and a mode
            // resolved.
            var on = target && index >= 0;
            if (on != _upscaling)
            {
                _upscaling = on;
                // Marks the switch, so Upscale resets its history on this frame and the staleness
                // check waits 30 frames.
                _upscaleFrom = _frame;
                _self.Logger.LogInfo(on
                    ? $"upscaling on ({target.width}x{target.height} to {Screen.width}x{Screen.height})"
                    : "upscaling off");
            }
            if (on)
            {
                MakeOutput();
                AttachOpaqueCopy(camera);
            }
            else DetachOpaqueCopy();
            Show(on ? target : null);
            UpdateMipBias(on ? ModeTable[index].Scale : 1f);
            UpdateSsao();
        }

        private static void UpdateMipBias(float scale)
        {
            // Example: Performance (scale 0.5) gives log2(0.5) − 1 = −2, Quality about −1.58, DLAA
            // −1, and not upscaling gives 0.
            var want = _upscaling ? Mathf.Log(scale, 2f) - 1f : 0f;
            var changed = Mathf.Abs(want - _bias) > 0.001f;
            // With the bias unchanged, a scan for new materials runs at most every 5 s; at 0 there
            // is nothing to scan.
            if (!changed && (want == 0f || Time.realtimeSinceStartup < _nextBiasScan)) return;
            _nextBiasScan = Time.realtimeSinceStartup + 5f;
            var oldBias = _bias;
            _bias = want;
            _biasGone.Clear();
            // Each tracked texture keeps its bias from before; a destroyed texture is dropped, and
            // a new target is applied as that original plus the new bias.
            foreach (var entry in _biased)
            {
                if (!entry.Key) _biasGone.Add(entry.Key);
                else if (changed)
                {
                    // the game set the texture's bias itself since: leave it theirs
                    if (Mathf.Abs(entry.Key.mipMapBias - (entry.Value + oldBias)) > 0.001f)
                    {
                        // Kept out of later scans through _biasLeft until the bias goes back to 0.
                        _biasLeft.Add(entry.Key);
                        _biasGone.Add(entry.Key);
                    }
                    else entry.Key.mipMapBias = entry.Value + want;
                }
            }
            // Removed after the loop, because a dictionary cannot change while it is enumerated.
            foreach (var texture in _biasGone) _biased.Remove(texture);
            if (want == 0f)
            {
                if (changed)
                    _self.Logger.LogInfo($"texture mip bias: {_biased.Count} textures restored, {_biasLeft.Count} changed by others left as they are");
                _biased.Clear();
                // When the bias returns to 0, the tracked textures have already been given back
                // their original plus 0.
                _biasLeft.Clear(); // a later downgrade judges the others' setting afresh
                _biasSeen.Clear();
                return;
            }
            var timed = Stopwatch.StartNew();
            // Destroyed materials and textures leave the sets, so the sets do not grow without
            // bound.
            _biasSeen.RemoveWhere(m => !m);
            _biasLeft.RemoveWhere(t => !t);
            var materials = Resources.FindObjectsOfTypeAll<Material>();
            var fresh = 0;
            foreach (var material in materials)
            {
                // Each material is scanned once until the bias returns to 0; materials loaded
                // later get the current bias on the next scan.
                if (!_biasSeen.Add(material)) continue;
                fresh++;
                material.GetTexturePropertyNameIDs(_textureIds);
                foreach (var id in _textureIds)
                {
                    // Only mipmapped, non-point-filtered 2D textures that are neither tracked yet
                    // nor left to others get the bias.
                    if (!(material.GetTexture(id) is Texture2D texture) || texture.mipmapCount <= 1
                        || texture.filterMode == FilterMode.Point || _biased.ContainsKey(texture)
                        || _biasLeft.Contains(texture)) continue;
                    // The original is stored, so a later change or a restore works from it rather
                    // than stacking.
                    _biased[texture] = texture.mipMapBias;
                    texture.mipMapBias += want;
                }
            }
            if (changed) _self.Logger.LogInfo($"texture mip bias {want:0.00} on {_biased.Count} textures");
            // Only the first three scans log their duration.
            if (_biasScansTimed < 3)
            {
                _biasScansTimed++;
                _self.Logger.LogInfo($"texture mip bias: a scan of {materials.Length} materials ({fresh} new) took {timed.Elapsed.TotalMilliseconds:0.00} ms");
            }
        }

        // the mode the settings land on: Auto picks by the screen, anything else is what it says
        private static string ResolvedMode()
        {
            if (_superRes.Value != "Auto") return _superRes.Value;
            // The product is computed as long. Example: 2560×1440 (3,686,400 pixels) lands on
            // Quality, and 3440×1440 (4,953,600) on Performance.
            var pixels = (long)Screen.width * Screen.height;
            if (pixels < 1920L * 1080) return "Off";
            if (pixels <= 2560L * 1440) return "Quality";
            if (pixels <= 3840L * 2160) return "Performance";
            return "Ultra Performance";
        }

        /// <summary>
        /// Stands in for the game's field read in its buffer methods; 0 gives back the game's own
        /// target height.
        /// </summary>
        private static uint RenderHeight() =>
            _renderHeight != 0 ? _renderHeight : UpscaledFrameBuffer.m_targetResolutionVertical;

        /// <summary>
        /// Stands in for the screen height in the game's comparison. While a mode is on it is one
        /// more than the screen, so a render height equal to the screen's (DLAA) still compares as
        /// smaller.
        /// </summary>
        private static int ScaledBelow() => _renderHeight != 0 ? Screen.height + 1 : Screen.height;

        private static void Show(RenderTexture scaled)
        {
            // The stretch image is looked up only when there is a picture to show, and once found
            // it is kept.
            if (!_screen && scaled)
            {
                var scaler = UnityEngine.Object.FindAnyObjectByType<FrameBufferScaler>();
                _screen = scaler ? scaler.GetComponent<UnityEngine.UI.RawImage>() : null;
                if (_screen) _self.Logger.LogInfo($"the game's stretch: '{_screen.name}' on canvas '{(_screen.canvas ? _screen.canvas.name : "-")}' ({(_screen.canvas ? _screen.canvas.renderMode.ToString() : "-")})");
            }
            if (!_screen) return;
            if (scaled)
            {
                MakeOutputPost();
                // Assigned only when it differs, so the image is not reset every frame.
                if (_screen.texture != _final)
                {
                    _screen.texture = _final;
                    _screen.uvRect = new Rect(0f, 0f, 1f, 1f);
                }
            }
            else if (_final && _screen.texture == _final)
            {
                var camera = MainCamera();
                _screen.texture = camera ? camera.targetTexture : null;
                _screen.uvRect = new Rect(0f, 0f, 1f, 1f);
            }
        }

        // Halton (2, 3), its cycle growing with the square of the upscaling factor
        private static Vector2 NextJitter(int renderHeight)
        {
            // Example: 1440 screen rows over 720 render rows is scale 2, so 8 × 4 = 32, made odd
            // by | 1 to give 33. 960 rows gives ceil(18) = 18, so 19, and full size gives 9.
            var scale = (float)Screen.height / renderHeight;
            var count = Mathf.Max(8, Mathf.CeilToInt(8 * scale * scale)) | 1;
            // Indices start at 1, because index 0 gives 0 in both radices.
            var i = _jitterIndex++ % count + 1;
            return new Vector2(Halton(i, 2) - 0.5f, Halton(i, 3) - 0.5f);
        }

        /// <summary>
        /// Radical inverse: the digits of index in base radix mirrored behind the point. Example: 3
        /// in base 2 is 11, giving 0.5 + 0.25 = 0.75.
        /// </summary>
        private static float Halton(int index, int radix)
        {
            float result = 0;
            float fraction = 1f / radix;
            while (index > 0)
            {
                result += (index % radix) * fraction;
                index /= radix;
                fraction /= radix;
            }
            return result;
        }

        private static void OnPostRender(Camera cam)
        {
            // Nothing to reset when TAA was active, because Jitter then left _jittered false.
            if (!_jittered || cam != MainCamera()) return;
            _jittered = false;
            cam.ResetProjectionMatrix();
        }

        private static class UpscalingPatches
        {
            /// <summary>
            /// Runs after post-processing's OnPreCull and shifts the projection by a sub-pixel
            /// Halton step. With TAA active it starts from the non-jittered matrix, so TAA's jitter
            /// is replaced rather than added to.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPatch(typeof(PostProcessingBehaviour), "OnPreCull")]
            private static void Jitter(PostProcessingBehaviour __instance)
            {
                if (!_upscaling) return;
                var camera = MainCamera();
                if (!camera || __instance.gameObject != camera.gameObject || !camera.targetTexture) return;
                var taa = PostTaa(__instance);
                var taaOn = taa != null && taa.active;
                var projection = taaOn ? camera.nonJitteredProjectionMatrix : camera.projectionMatrix;
                var jitter = NextJitter(camera.pixelHeight);
                var jittered = projection;
                // Pixels become clip-space offsets as 2 × jitter / size. Example: 0.25 px on a
                // 1280-wide target adds 0.000390625 to m02.
                jittered.m02 += 2f * jitter.x / camera.pixelWidth;
                jittered.m12 += 2f * jitter.y / camera.pixelHeight;
                camera.nonJitteredProjectionMatrix = projection;
                camera.projectionMatrix = jittered;
                camera.useJitteredProjectionMatrixForTransparentRendering = true;
                // Only this jitter is reset in OnPostRender; a TAA-driven projection is left to
                // TAA.
                _jittered = !taaOn;
            }

            /// <summary>
            /// Swaps the buffer's render-height read for RenderHeight, and the screen height
            /// compared with it for ScaledBelow.
            /// </summary>
            [HarmonyTranspiler]
            [HarmonyPatch(typeof(UpscaledFrameBuffer), "UpdateCameraTarget")]
            private static IEnumerable<CodeInstruction> ScaleByMode(IEnumerable<CodeInstruction> code, MethodBase original)
                => ReadRenderHeight(code, original, true);

            /// <summary>
            /// Here only the two render-height reads are swapped.
            /// </summary>
            [HarmonyTranspiler]
            [HarmonyPatch(typeof(UpscaledFrameBuffer), "ReassignTextureIfNeeded")]
            private static IEnumerable<CodeInstruction> SizeByMode(IEnumerable<CodeInstruction> code, MethodBase original)
                => ReadRenderHeight(code, original, false);

            // both size reads are replaced or neither
            internal static void KeepSizeReadsTogether()
            {
                // Both transpilers are kept only when both found the expected shape. Otherwise
                // both are removed, so the size check and the texture's size go by the same
                // height.
                if (_sizeReads.TryGetValue("UpdateCameraTarget", out var target) && target
                    && _sizeReads.TryGetValue("ReassignTextureIfNeeded", out var reassign) && reassign) return;
                _harmony.Unpatch(AccessTools.Method(typeof(UpscaledFrameBuffer), "UpdateCameraTarget"),
                    AccessTools.Method(typeof(UpscalingPatches), nameof(ScaleByMode)));
                _harmony.Unpatch(AccessTools.Method(typeof(UpscaledFrameBuffer), "ReassignTextureIfNeeded"),
                    AccessTools.Method(typeof(UpscalingPatches), nameof(SizeByMode)));
                _self.Logger.LogWarning("the game's render texture sizing is not as expected: neither method changed, DLSS's modes keep the game's render scale");
            }

            private static List<CodeInstruction> ReadRenderHeight(IEnumerable<CodeInstruction> code, MethodBase original, bool compared)
            {
                var height = AccessTools.Field(typeof(UpscaledFrameBuffer), "m_targetResolutionVertical");
                var screen = AccessTools.PropertyGetter(typeof(Screen), "height");
                var list = new List<CodeInstruction>(code);
                var reads = list.FindAll(c => c.LoadsField(height)).Count;
                var screenReads = list.FindAll(c => c.Calls(screen)).Count;
                // UpdateCameraTarget must read each value once with a comparison right after;
                // ReassignTextureIfNeeded must read the render height exactly twice.
                var expected = compared
                    ? reads == 1 && screenReads == 1
                        && Compares(list, list.FindIndex(c => c.LoadsField(height)), list.FindIndex(c => c.Calls(screen)))
                    : reads == 2;
                _sizeReads[original.Name] = expected;
                if (!expected)
                {
                    _self.Logger.LogWarning($"{original.Name} reads the render height {reads} times and the screen height {screenReads}"
                        + (compared && reads == 1 && screenReads == 1 ? ", not compared with each other" : ""));
                    // For an unexpected shape the code goes back unchanged, and
                    // KeepSizeReadsTogether then takes both patches out.
                    return list;
                }
                foreach (var instruction in list)
                {
                    if (instruction.LoadsField(height))
                    {
                        // The static field load becomes a call to a static method with no
                        // arguments that returns the same uint, so the stack stays as it was.
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = AccessTools.Method(typeof(Plugin), nameof(RenderHeight));
                    }
                    else if (compared && instruction.Calls(screen))
                        instruction.operand = AccessTools.Method(typeof(Plugin), nameof(ScaledBelow));
                }
                return list;
            }

            // the screen's height is read right after the render height and compared with it
            private static bool Compares(List<CodeInstruction> list, int read, int screen)
            {
                // The screen read must come one or two instructions after the render-height read,
                // with a compare or branch within the next two instructions.
                if (screen <= read || screen - read > 2) return false;
                for (var i = screen + 1; i < list.Count && i <= screen + 2; i++)
                {
                    var op = list[i].opcode;
                    if (op == OpCodes.Clt || op == OpCodes.Clt_Un || op == OpCodes.Cgt || op == OpCodes.Cgt_Un
                        || op == OpCodes.Blt || op == OpCodes.Blt_S || op == OpCodes.Blt_Un || op == OpCodes.Blt_Un_S
                        || op == OpCodes.Bge || op == OpCodes.Bge_S || op == OpCodes.Bge_Un || op == OpCodes.Bge_Un_S)
                        return true;
                }
                return false;
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(FrameBufferScaler), "OnBufferCreated")]
            private static void KeepPicture(FrameBufferScaler __instance)
            {
                // When the game recreates its buffer, the stretch image is pointed back at _final
                // while upscaling runs.
                if (!_upscaling || !_final) return;
                var image = __instance.GetComponent<UnityEngine.UI.RawImage>();
                if (image) image.texture = _final;
            }

            /// <summary>
            /// Transpiler results by method name, read by KeepSizeReadsTogether.
            /// </summary>
            private static readonly Dictionary<string, bool> _sizeReads = new Dictionary<string, bool>();
        }
    }
}
