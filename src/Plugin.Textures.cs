/*
 * Owns the screen-sized render textures and the command buffers that carry an upscale. MakeOutput
 * creates the upscaler's output; MakeOutputPost creates the post-processing input and the final
 * picture; AttachOpaqueCopy copies the camera's colour before transparent geometry; Upscale writes
 * one native event and runs the blits around the plugin call. RunAtOutput calls MakeOutputPost,
 * then Upscale, then runs post-processing from _postIn into _final, and Show puts _final on the
 * game's stretch image. Textures are recreated only when sizes change, and their native pointers
 * are read again right after Create.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using HarmonyLib;
using UnityEngine;
using UnityEngine.PostProcessing;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace ValheimFrameGen
{
    public partial class Plugin
    {
        private static void MakeOutput()
        {
            // Rebuilt only when the screen size changes; the native pointer is refreshed with it.
            if (_srOut && _srOut.width == Screen.width && _srOut.height == Screen.height) return;
            if (_srOut) { _srOut.Release(); Object.Destroy(_srOut); }
            // Random write lets the native side write the output as an unordered-access texture.
            _srOut = new RenderTexture(Screen.width, Screen.height, 0, RenderTextureFormat.ARGBHalf,
                RenderTextureReadWrite.Linear)
            { name = "ValheimFrameGen DLSS output", enableRandomWrite = true };
            _srOut.Create();
            _srOutPtr = _srOut.GetNativeTexturePtr();
        }

        private static RenderTexture _postIn, _final;

        private static void MakeOutputPost()
        {
            // Both textures are sized together, so checking _final also covers _postIn.
            if (_final && _final.width == Screen.width && _final.height == Screen.height) return;
            if (_postIn) { _postIn.Release(); Object.Destroy(_postIn); }
            if (_final) { _final.Release(); Object.Destroy(_final); }
            _postIn = new RenderTexture(Screen.width, Screen.height, 0,
                RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear)
            { name = "ValheimFrameGen post input" };
            _final = new RenderTexture(Screen.width, Screen.height, 0,
                RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear)
            { name = "ValheimFrameGen picture" };
            _postIn.Create();
            _final.Create();
        }

        private static RenderTexture _opaque;
        private static IntPtr _opaquePtr;
        private static CommandBuffer _opaqueCb;
        private static Camera _opaqueCam;

        private static void AttachOpaqueCopy(Camera cam)
        {
            // Nothing to do when already attached to this camera at its current pixel size.
            if (_opaqueCam == cam && _opaque
                && _opaque.width == cam.pixelWidth && _opaque.height == cam.pixelHeight) return;
            if (_opaqueCb == null)
            {
                _opaqueCb = new CommandBuffer { name = "ValheimFrameGen opaque colour" };
            }
            // The blit names the texture itself, so a new texture means recording the buffer
            // again.
            var changed = !_opaque || _opaque.width != cam.pixelWidth || _opaque.height != cam.pixelHeight;
            if (changed)
            {
                if (_opaque) { _opaque.Release(); Object.Destroy(_opaque); }
                _opaque = new RenderTexture(cam.pixelWidth, cam.pixelHeight, 0,
                    RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear)
                { name = "ValheimFrameGen opaque colour" };
                _opaque.Create();
                _opaquePtr = _opaque.GetNativeTexturePtr();
                _opaqueCb.Clear();
                // The camera target at BeforeForwardAlpha holds the opaque geometry only.
                _opaqueCb.Blit(BuiltinRenderTextureType.CameraTarget, _opaque);
            }
            // The buffer is removed from the previous camera first, so it never sits on two
            // cameras and is never added twice to the same one.
            if (_opaqueCam) _opaqueCam.RemoveCommandBuffer(CameraEvent.BeforeForwardAlpha, _opaqueCb);
            cam.AddCommandBuffer(CameraEvent.BeforeForwardAlpha, _opaqueCb);
            _opaqueCam = cam;
        }

        private static void DetachOpaqueCopy()
        {
            if (_opaqueCam && _opaqueCb != null)
                _opaqueCam.RemoveCommandBuffer(CameraEvent.BeforeForwardAlpha, _opaqueCb);
            _opaqueCam = null;
        }

        private static CommandBuffer _postCb;

        private static void Upscale(RenderTexture source)
        {
            if (!_srIn || _srIn.width != source.width || _srIn.height != source.height)
            {
                if (_srIn) { _srIn.Release(); Object.Destroy(_srIn); }
                _srIn = new RenderTexture(source.width, source.height, 0,
                    RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear)
                { name = "ValheimFrameGen DLSS input" };
                _srIn.Create();
                _srInPtr = _srIn.GetNativeTexturePtr();
            }
            // Eight slots used in turn: a slot written now is not overwritten until seven more
            // upscales, while the render thread reads it later from the executed command buffer.
            if (_upscaleEvents == IntPtr.Zero)
                _upscaleEvents = Marshal.AllocHGlobal(8 * UpscaleEventSize);
            var at = _upscaleEvents + (_nextUpscale++ % 8) * UpscaleEventSize;
            // Resets history when SetConstants flagged no reprojection (slot 84) or on the frame
            // where upscaling or the technology last changed.
            var reset = _constants[84] != 0 || _frame == _upscaleFrom;
            Marshal.WriteInt32(at, 0, (int)_frame);
            // Flags: 1 reset, 2 reversed depth, 4 always set. The layout follows UpscaleEventSize:
            // offsets 0, 4, 8, 16, 24, 32 (two floats), 40 and 44, 48 bytes in all.
            Marshal.WriteInt32(at, 4, (reset ? 1 : 0) | (SystemInfo.usesReversedZBuffer ? 2 : 0) | 4);
            Marshal.WriteIntPtr(at, 8, _srInPtr);
            Marshal.WriteIntPtr(at, 16, _srOutPtr);
            // DLSS's auto-exposure reads the game's colour before the transparent effects
            Marshal.WriteIntPtr(at, 24,
                _opaque && _opaque.width == source.width && _opaque.height == source.height
                    ? _opaquePtr : IntPtr.Zero);
            // Jitter in pixels, from SetConstants' slots 64 and 65.
            _jitter[0] = _constants[64]; _jitter[1] = _constants[65];
            Marshal.Copy(_jitter, 0, at + 32, 2);
            Marshal.WriteInt32(at, 40, _quality);
            Marshal.WriteInt32(at, 44, _presetValue);
            if (_postCb == null) _postCb = new CommandBuffer { name = "ValheimFrameGen DLSS" };
            _postCb.Clear();
            // Copied into _srIn flipped vertically (scale y -1, offset 1).
            _postCb.Blit(source, _srIn, new Vector2(1f, -1f), new Vector2(0f, 1f));
            // A plain stretch of the input fills the screen-sized output before event 3 runs on
            // it.
            _postCb.Blit(_srIn, _srOut);
            _postCb.IssuePluginEventAndData(_renderEvent, 3, at);
            // Flipped back into _postIn, the post-processing input at the screen's size.
            _postCb.Blit(_srOut, _postIn, new Vector2(1f, -1f), new Vector2(0f, 1f));
            Graphics.ExecuteCommandBuffer(_postCb);
        }

        private static Camera MainCamera()
        {
            // Null when there is no game camera; every caller checks for that.
            if (!GameCamera.instance) return null;
            return GameCamera.instance.GetComponent<Camera>();
        }

        /// <summary>
        /// Reflection handles to post-processing's private OnRenderImage and its motion blur and
        /// TAA fields.
        /// </summary>
        private static readonly MethodInfo PostOnRenderImage = AccessTools.Method(
            typeof(PostProcessingBehaviour), "OnRenderImage");
        private static readonly AccessTools.FieldRef<PostProcessingBehaviour, MotionBlurComponent> MotionBlur
            = AccessTools.FieldRefAccess<PostProcessingBehaviour, MotionBlurComponent>("m_MotionBlur");
        private static readonly AccessTools.FieldRef<PostProcessingBehaviour, TaaComponent> PostTaa
            = AccessTools.FieldRefAccess<PostProcessingBehaviour, TaaComponent>("m_Taa");

        private static readonly int TempId = Shader.PropertyToID("_TempRT");
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        // image effects after the post-processing behaviour, by type (null: not an image effect)
        private static readonly Dictionary<Type, MethodInfo> _laterPatched
            = new Dictionary<Type, MethodInfo>();
        /// <summary>
        /// Methods already patched with SkipAtRenderSize; ImageEffectMethod can return a base
        /// type's method, so types that share it are patched once.
        /// </summary>
        private static readonly HashSet<MethodInfo> _effectsPatched = new HashSet<MethodInfo>();
        /// <summary>
        /// Types whose patch threw; an enabled one among them makes FindLaterEffects refuse the
        /// output-size path.
        /// </summary>
        private static readonly HashSet<Type> _effectsFailed = new HashSet<Type>();
        /// <summary>
        /// This frame's enabled effects after post-processing, in component order.
        /// </summary>
        private static readonly List<MonoBehaviour> _later = new List<MonoBehaviour>();
        private static readonly List<MonoBehaviour> _behaviours = new List<MonoBehaviour>();
        /// <summary>
        /// One argument array reused for every Invoke, so no array is allocated per call.
        /// </summary>
        private static readonly object[] _effectArgs = { null, null };
    }
}
