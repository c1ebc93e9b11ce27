/*
 * Wraps each native entry point in one static method that chooses Vk or Dx by OnVulkan, so the
 * rest of the plugin calls one name whatever the graphics API. Only the chosen library is touched,
 * because P/Invoke loads a library at its first call.
 */
using System;

namespace ValheimFrameGen
{
    public partial class Plugin
    {
        /// <summary>
        /// The first native call, from CheckAbi; a missing entry point there reads as layout 0.
        /// </summary>
        private static int VFG_Abi()
        {
            if (OnVulkan) return Vk.VFG_Abi();
            return Dx.VFG_Abi();
        }
        private static int VFG_Ready()
        {
            if (OnVulkan) return Vk.VFG_Ready();
            return Dx.VFG_Ready();
        }
        private static void VFG_SetTechnology(int upscaling, int frameGen)
        {
            if (OnVulkan) Vk.VFG_SetTechnology(upscaling, frameGen);
            else Dx.VFG_SetTechnology(upscaling, frameGen);
        }
        private static void VFG_InUse(out int upscaling, out int frameGen)
        {
            if (OnVulkan) Vk.VFG_InUse(out upscaling, out frameGen);
            else Dx.VFG_InUse(out upscaling, out frameGen);
        }
        private static void VFG_SetFrameGen(int frames)
        {
            if (OnVulkan) Vk.VFG_SetFrameGen(frames); else Dx.VFG_SetFrameGen(frames);
        }
        private static void VFG_SetFrameGenSetting(int frames)
        {
            if (OnVulkan) Vk.VFG_SetFrameGenSetting(frames); else Dx.VFG_SetFrameGenSetting(frames);
        }
        private static int VFG_FrameGenProblem(byte[] buf, int len)
            => OnVulkan ? Vk.VFG_FrameGenProblem(buf, len) : Dx.VFG_FrameGenProblem(buf, len);
        private static void VFG_SetReflex(int mode)
        {
            if (OnVulkan) Vk.VFG_SetReflex(mode); else Dx.VFG_SetReflex(mode);
        }
        private static void VFG_SetFrameLimit(int automatic)
        {
            if (OnVulkan) Vk.VFG_SetFrameLimit(automatic); else Dx.VFG_SetFrameLimit(automatic);
        }
        private static int VFG_SmoothMotion() => OnVulkan ? Vk.VFG_SmoothMotion() : Dx.VFG_SmoothMotion();
        private static void VFG_FrameBegin(uint frame)
        {
            if (OnVulkan) Vk.VFG_FrameBegin(frame); else Dx.VFG_FrameBegin(frame);
        }
        private static void VFG_Marker(int marker, uint frame)
        {
            if (OnVulkan) Vk.VFG_Marker(marker, frame); else Dx.VFG_Marker(marker, frame);
        }
        private static int VFG_SetConstants(uint frame, float[] d, int n)
            => OnVulkan ? Vk.VFG_SetConstants(frame, d, n) : Dx.VFG_SetConstants(frame, d, n);
        private static IntPtr VFG_GetRenderEventFunc()
            => OnVulkan ? Vk.VFG_GetRenderEventFunc() : Dx.VFG_GetRenderEventFunc();
        private static int VFG_Upscaled() => OnVulkan ? Vk.VFG_Upscaled() : Dx.VFG_Upscaled();
        private static void VFG_Overlay(out long presents, out long shown, out float latencyMs)
        {
            if (OnVulkan) Vk.VFG_Overlay(out presents, out shown, out latencyMs);
            else Dx.VFG_Overlay(out presents, out shown, out latencyMs);
        }
    }
}
