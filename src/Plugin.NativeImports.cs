/*
 * Declares the entry points of the two native libraries with matching signatures: Dx for the
 * Direct3D 11 build and Vk for the Vulkan build. Apart from Vk.VFG_SetRefreshRate, which only the
 * Vulkan build has, these are reached through the wrappers in Plugin.Native.cs, which choose by
 * OnVulkan. Every import uses the C calling convention. A missing library or entry point surfaces
 * at the first call as DllNotFoundException or EntryPointNotFoundException, which OnFrameStart and
 * CheckAbi catch.
 */
using System;
using System.Runtime.InteropServices;

namespace ValheimFrameGen
{
    public partial class Plugin
    {
        /// <summary>
        /// The Direct3D 11 build of the native part.
        /// </summary>
        private static class Dx
        {
            private const string Lib = "ValheimFrameGen.Native";
            /// <summary>
            /// Layout version of the data shared with the plugin; CheckAbi compares it with
            /// NativeAbi before anything else runs.
            /// </summary>
            [DllImport(Lib, EntryPoint = "VFG_Abi", CallingConvention = CallingConvention.Cdecl)]
            public static extern int VFG_Abi();
            /// <summary>
            /// 1 makes the mod active; TellProblem reads -1 as neither upscaler nor frame generator
            /// starting.
            /// </summary>
            [DllImport(Lib, EntryPoint = "VFG_Ready", CallingConvention = CallingConvention.Cdecl)]
            public static extern int VFG_Ready();
            /// <summary>
            /// Indices into Technologies and FrameTechnologies, as SendTechnology computes them.
            /// </summary>
            [DllImport(Lib, EntryPoint = "VFG_SetTechnology", CallingConvention = CallingConvention.Cdecl)]
            public static extern void VFG_SetTechnology(int upscaling, int frameGen);
            /// <summary>
            /// What actually runs: 0 none, 1 NVIDIA DLSS, 2 AMD FSR, the order SendTechnology logs
            /// them in.
            /// </summary>
            [DllImport(Lib, EntryPoint = "VFG_InUse", CallingConvention = CallingConvention.Cdecl)]
            public static extern void VFG_InUse(out int upscaling, out int frameGen);
            /// <summary>
            /// The count in force now: Request sends 0 while a menu, loading or a missing player
            /// stops frame generation.
            /// </summary>
            [DllImport(Lib, EntryPoint = "VFG_SetFrameGen", CallingConvention = CallingConvention.Cdecl)]
            public static extern void VFG_SetFrameGen(int frames);
            /// <summary>
            /// The setting's count whatever the menus; SendSetting sends it only when it changes.
            /// </summary>
            [DllImport(Lib, EntryPoint = "VFG_SetFrameGenSetting", CallingConvention = CallingConvention.Cdecl)]
            public static extern void VFG_SetFrameGenSetting(int frames);
            /// <summary>
            /// Returns a problem code (0 for none) and fills buf with a NUL-terminated ASCII detail
            /// that TellProblem reads up to the first zero byte.
            /// </summary>
            [DllImport(Lib, EntryPoint = "VFG_FrameGenProblem", CallingConvention = CallingConvention.Cdecl)]
            public static extern int VFG_FrameGenProblem(byte[] buf, int len);
            /// <summary>
            /// Index into ReflexModes.
            /// </summary>
            [DllImport(Lib, EntryPoint = "VFG_SetReflex", CallingConvention = CallingConvention.Cdecl)]
            public static extern void VFG_SetReflex(int mode);
            /// <summary>
            /// 1 for Auto, 0 for Off.
            /// </summary>
            [DllImport(Lib, EntryPoint = "VFG_SetFrameLimit", CallingConvention = CallingConvention.Cdecl)]
            public static extern void VFG_SetFrameLimit(int automatic);
            /// <summary>
            /// TellSmoothMotion treats 1 as Smooth Motion being on.
            /// </summary>
            [DllImport(Lib, EntryPoint = "VFG_SmoothMotion", CallingConvention = CallingConvention.Cdecl)]
            public static extern int VFG_SmoothMotion();
            /// <summary>
            /// Opens the frame with this number; OnFrameStart calls it once per active frame, right
            /// after advancing _frame.
            /// </summary>
            [DllImport(Lib, EntryPoint = "VFG_FrameBegin", CallingConvention = CallingConvention.Cdecl)]
            public static extern void VFG_FrameBegin(uint frame);
            /// <summary>
            /// Markers 1 to 3 are SimulationEnd, RenderSubmitStart and RenderSubmitEnd, tagged with
            /// the current frame.
            /// </summary>
            [DllImport(Lib, EntryPoint = "VFG_Marker", CallingConvention = CallingConvention.Cdecl)]
            public static extern void VFG_Marker(int marker, uint frame);
            /// <summary>
            /// Copies n floats of per-frame constants (86 from SetConstants); results 0 and -2 are
            /// not counted as refusals.
            /// </summary>
            [DllImport(Lib, EntryPoint = "VFG_SetConstants", CallingConvention = CallingConvention.Cdecl)]
            public static extern int VFG_SetConstants(uint frame, float[] d, int n);
            /// <summary>
            /// Callback for IssuePluginEventAndData; the event ids used are 1 inputs, 2 HUD-less
            /// colour, 3 upscale and 4 frame number.
            /// </summary>
            [DllImport(Lib, EntryPoint = "VFG_GetRenderEventFunc", CallingConvention = CallingConvention.Cdecl)]
            public static extern IntPtr VFG_GetRenderEventFunc();
            /// <summary>
            /// Number of the last frame that produced an upscaled picture, or a negative value when
            /// upscaling cannot run at all.
            /// </summary>
            [DllImport(Lib, EntryPoint = "VFG_Upscaled", CallingConvention = CallingConvention.Cdecl)]
            public static extern int VFG_Upscaled();
            /// <summary>
            /// Running totals; the overlay divides the difference between two reads by the time
            /// between them.
            /// </summary>
            [DllImport(Lib, EntryPoint = "VFG_Overlay", CallingConvention = CallingConvention.Cdecl)]
            public static extern void VFG_Overlay(out long presents, out long shown, out float latencyMs);
        }

        /// <summary>
        /// The Vulkan build: the same entry points plus VFG_SetRefreshRate.
        /// </summary>
        private static class Vk
        {
            private const string Lib = "ValheimFrameGen.Vulkan";
            [DllImport(Lib, EntryPoint = "VFG_Abi", CallingConvention = CallingConvention.Cdecl)]
            public static extern int VFG_Abi();
            [DllImport(Lib, EntryPoint = "VFG_Ready", CallingConvention = CallingConvention.Cdecl)]
            public static extern int VFG_Ready();
            [DllImport(Lib, EntryPoint = "VFG_SetTechnology", CallingConvention = CallingConvention.Cdecl)]
            public static extern void VFG_SetTechnology(int upscaling, int frameGen);
            [DllImport(Lib, EntryPoint = "VFG_InUse", CallingConvention = CallingConvention.Cdecl)]
            public static extern void VFG_InUse(out int upscaling, out int frameGen);
            [DllImport(Lib, EntryPoint = "VFG_SetFrameGen", CallingConvention = CallingConvention.Cdecl)]
            public static extern void VFG_SetFrameGen(int frames);
            [DllImport(Lib, EntryPoint = "VFG_SetFrameGenSetting", CallingConvention = CallingConvention.Cdecl)]
            public static extern void VFG_SetFrameGenSetting(int frames);
            [DllImport(Lib, EntryPoint = "VFG_FrameGenProblem", CallingConvention = CallingConvention.Cdecl)]
            public static extern int VFG_FrameGenProblem(byte[] buf, int len);
            [DllImport(Lib, EntryPoint = "VFG_SetReflex", CallingConvention = CallingConvention.Cdecl)]
            public static extern void VFG_SetReflex(int mode);
            [DllImport(Lib, EntryPoint = "VFG_SetFrameLimit", CallingConvention = CallingConvention.Cdecl)]
            public static extern void VFG_SetFrameLimit(int automatic);
            /// <summary>
            /// Monitor refresh rate in whole hertz, sent by SendFrameLimit only when it changes.
            /// </summary>
            [DllImport(Lib, EntryPoint = "VFG_SetRefreshRate", CallingConvention = CallingConvention.Cdecl)]
            public static extern void VFG_SetRefreshRate(int hz);
            [DllImport(Lib, EntryPoint = "VFG_SmoothMotion", CallingConvention = CallingConvention.Cdecl)]
            public static extern int VFG_SmoothMotion();
            [DllImport(Lib, EntryPoint = "VFG_FrameBegin", CallingConvention = CallingConvention.Cdecl)]
            public static extern void VFG_FrameBegin(uint frame);
            [DllImport(Lib, EntryPoint = "VFG_Marker", CallingConvention = CallingConvention.Cdecl)]
            public static extern void VFG_Marker(int marker, uint frame);
            [DllImport(Lib, EntryPoint = "VFG_SetConstants", CallingConvention = CallingConvention.Cdecl)]
            public static extern int VFG_SetConstants(uint frame, float[] d, int n);
            [DllImport(Lib, EntryPoint = "VFG_GetRenderEventFunc", CallingConvention = CallingConvention.Cdecl)]
            public static extern IntPtr VFG_GetRenderEventFunc();
            [DllImport(Lib, EntryPoint = "VFG_Upscaled", CallingConvention = CallingConvention.Cdecl)]
            public static extern int VFG_Upscaled();
            [DllImport(Lib, EntryPoint = "VFG_Overlay", CallingConvention = CallingConvention.Cdecl)]
            public static extern void VFG_Overlay(out long presents, out long shown, out float latencyMs);
        }
    }
}
