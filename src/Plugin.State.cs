/*
 * Declares the BepInEx plugin's identity and the static state the other partial files share. This
 * includes the Harmony instance, the upscaler's input and output textures with their native
 * pointers, the ring of upscale events, the jitter and mip-bias bookkeeping, and the vegetation
 * reach constants.
 */
using System;
using BepInEx;
namespace ValheimFrameGen
{
    [BepInPlugin(Guid, Name, Version)]
    public partial class Plugin : BaseUnityPlugin
    {
        public const string Guid = "ru.renvitia.valheimframegen";
        public const string Name = "ValheimFrameGen";
        public const string Version = "1.0.0";
        private const string Dlss = "DLSS";
        private static Plugin _self;
        // frames without an upscaled picture before the upscaler counts as failed
        private const int StaleFrames = 30;
        private static HarmonyLib.Harmony _harmony;
        private static string _modeShown;
        private static int _jitterIndex;
        private static bool _jittered;
        private static UnityEngine.UI.RawImage _screen;
        private static UnityEngine.RenderTexture _srIn, _srOut;
        private static IntPtr _srInPtr, _srOutPtr;
        /// <summary>
        /// Unmanaged block of eight upscale events, allocated by the first Upscale and then used in
        /// turn.
        /// </summary>
        private static IntPtr _upscaleEvents;
        private static int _nextUpscale;
        private static readonly float[] _jitter = new float[2];
        private static float _bias, _nextBiasScan;
        private static int _biasScansTimed;
        /// <summary>
        /// Metres from the camera within which tree renderers get motion; grass adds its patch
        /// radius to this.
        /// </summary>
        private const float VegetationReach = 50f;
        /// <summary>
        /// Frames between rebuilds of the nearby-tree list.
        /// </summary>
        private const int VegetationNearEvery = 30;
    }
}
