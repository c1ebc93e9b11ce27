/*
 * Gathers what the native part needs for each rendered frame of the main camera. OnPreRender
 * attaches a command buffer at BeforeImageEffects and writes the camera constants through
 * SetConstants. QueueInputs then records a depth and motion event and, while frame generation is
 * wanted, a HUD-less colour event run by a separate camera after everything else. Events are small
 * structs in unmanaged rings of eight, written here and read by the native render event later.
 * Request switches frame generation on or off with a reason, and CameraMode detects cuts that make
 * reprojection reset.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace ValheimFrameGen
{
    public partial class Plugin
    {
        /// <summary>
        /// Must equal what VFG_Abi returns, otherwise CheckAbi turns the mod off.
        /// </summary>
        private const int NativeAbi = 2;

        /// <summary>
        /// Assumed loaded until a native call fails.
        /// </summary>
        private static bool _native = true;
        /// <summary>
        /// -1, so the first value of each is always sent.
        /// </summary>
        private static int _techSent = -1, _inUseShown = -1, _wanted = -1, _reflexSent = -1, _frameLimitSent = -1;
        private static Camera _cam;
        private static CommandBuffer _cb;
        private static CommandBuffer _hudlessCb;
        private static Camera _hudlessCam;
        private static RenderTexture _hudlessRt;
        private static IntPtr _hudlessPtr;
        private static IntPtr _renderEvent, _events;
        private static int _nextEvent;
        private static IntPtr _hudlessEvents;
        private static int _nextHudlessEvent;
        private const int InputEventSize = 24; // uint frame, int flags, IntPtr depth, IntPtr motion
        private const int HudlessEventSize = 16; // uint frame, pad 4, IntPtr source
        private const int UpscaleEventSize = 48; // uint frame, int flags, IntPtr source, IntPtr output, IntPtr opaque, float[2] jitter, int quality + int preset

        private static Texture _depth, _motion;
        private static IntPtr _depthPtr, _motionPtr;
        /// <summary>
        /// Frames since the native pointers were last fetched.
        /// </summary>
        private static int _ptrAge;

        private static Matrix4x4 _prevProj, _prevCameraToWorld;
        private static uint _prevFrame;
        private static int _constantFailures;
        private static uint _chainLogAt;
        private static CommandBuffer _frameCb;

        private static readonly int DepthId = Shader.PropertyToID("_CameraDepthTexture");
        private static readonly int MotionId = Shader.PropertyToID("_CameraMotionVectorsTexture");

        /// <summary>
        /// A jump of more than 5 m or a turn of more than 45° within one frame counts as a cut.
        /// </summary>
        private const float CutDistance = 5f;
        private const float CutAngle = 45f;

        private static void Request(string offReason)
        {
            // Example: 2x with no reason requests 1; any reason, such as a menu, requests 0. Only
            // changes reach the native part and the log.
            var factor = offReason == null ? GeneratedFrames() : 0;
            if (factor == _wanted) return;
            _wanted = factor;
            VFG_SetFrameGen(factor);
            _self.Logger.LogInfo("frame generation " + (offReason == null
                ? $"requested ({factor} generated per rendered frame)" : "off (" + offReason + ")"));
        }

        // the frame's number for the render thread (Vulkan)
        private static void TellRenderThreadFrame()
        {
            // Direct3D 11 passes the frame number with the HUD-less event instead.
            if (!OnVulkan) return;
            if (_frameCb == null) _frameCb = new CommandBuffer { name = "ValheimFrameGen frame number" };
            _frameCb.Clear();
            // Event 4 carries the frame number as the data pointer itself.
            _frameCb.IssuePluginEventAndData(VFG_GetRenderEventFunc(), 4, new IntPtr(_frame));
            Graphics.ExecuteCommandBuffer(_frameCb);
        }

        private static void OnPreRender(Camera cam)
        {
            // Only the main camera, on active frames.
            if (!_active || cam != MainCamera()) return;
            Attach(cam);
            // Logged again once, 600 frames after attaching.
            if (_frame == _chainLogAt) LogCameraChain(cam);
            SetConstants(cam);
            QueueInputs();
        }

        private static readonly int PlayerPositionId = Shader.PropertyToID("_PlayerPosition");
        private static readonly int PlayerOldPositionId = Shader.PropertyToID("_PlayerOldPosition");
        private static readonly int PlayerBeforeId = Shader.PropertyToID("_VfgPlayerBefore");
        private static readonly int PlayerOldBeforeId = Shader.PropertyToID("_VfgPlayerOldBefore");
        private static readonly int VegetationMotionOffId = Shader.PropertyToID("_VfgVegetationMotionOff");
        private static void Attach(Camera cam)
        {
            // The first call creates the buffer, the event ring and the HUD-less camera; later
            // calls only move the buffer to the new camera.
            if (cam == _cam) return;
            if (_cb == null)
            {
                _cb = new CommandBuffer { name = "ValheimFrameGen inputs" };
                _renderEvent = VFG_GetRenderEventFunc();
                _events = Marshal.AllocHGlobal(8 * InputEventSize);
                MakeHudlessCamera();
            }
            if (_cam) _cam.RemoveCommandBuffer(CameraEvent.BeforeImageEffects, _cb);
            cam.AddCommandBuffer(CameraEvent.BeforeImageEffects, _cb);
            _cam = cam;
            // With no previous frame for the new camera, SetConstants treats the next frame as a
            // cut.
            _prevFrame = 0;
            _self.Logger.LogInfo($"inputs from camera '{cam.name}' ({cam.pixelWidth}x{cam.pixelHeight}, " +
                                 $"{cam.actualRenderingPath}, depth texture mode {cam.depthTextureMode})");
            LogCameraChain(cam);
            _chainLogAt = _frame + 600; // a loaded world can change it
        }

        private static void MakeHudlessCamera()
        {
            var go = new GameObject("ValheimFrameGen HUD-less");
            Object.DontDestroyOnLoad(go);
            _hudlessCam = go.AddComponent<Camera>();
            _hudlessCam.cullingMask = 0; // draws nothing itself: the commands carry everything
            _hudlessCam.clearFlags = CameraClearFlags.Nothing;
            // Depth 1000 orders it after the game's cameras, so AfterEverything sees the finished
            // frame.
            _hudlessCam.depth = 1000f;
            _hudlessCam.renderingPath = RenderingPath.Forward;
            _hudlessCam.allowHDR = false;
            _hudlessCam.allowMSAA = false;
            _hudlessCam.useOcclusionCulling = false;
            _hudlessCb = new CommandBuffer { name = "ValheimFrameGen HUD-less colour" };
            _hudlessCam.AddCommandBuffer(CameraEvent.AfterEverything, _hudlessCb);
        }

        private static void QueueInputs()
        {
            _cb.Clear();
            _hudlessCb.Clear();
            // Unity's globals for the camera's depth and motion-vector textures.
            var depth = Shader.GetGlobalTexture(DepthId);
            var motion = Shader.GetGlobalTexture(MotionId);
            if (!depth || !motion) return; // menus and loading screens: no gameplay frame to interpolate
            // a world's render textures can be recreated between frames
            if (depth != _depth || motion != _motion || ++_ptrAge >= 240)
            {
                // Every 240 frames the pointers are fetched again, even for the same texture
                // objects.
                _depth = depth; _motion = motion; _ptrAge = 0;
                _depthPtr = depth.GetNativeTexturePtr();
                _motionPtr = motion.GetNativeTexturePtr();
            }
            if (_depthPtr == IntPtr.Zero || _motionPtr == IntPtr.Zero) return;
            var wanted = _wanted > 0;
            // When neither frame generation nor upscaling needs inputs, the vegetation state is
            // forgotten so stale positions are not used later.
            if (!wanted && !_upscaling)
            {
                ForgetVegetationFrame();
                return;
            }
            QueueVegetationMotion(_cam);
            // Event layout: frame, flags (1 when upscaling on Vulkan), then the depth and motion
            // pointers.
            var at = _events + (_nextEvent++ % 8) * InputEventSize;
            Marshal.WriteInt32(at, 0, (int)_frame);
            Marshal.WriteInt32(at, 4, OnVulkan && _upscaling ? 1 : 0);
            Marshal.WriteIntPtr(at, 8, _depthPtr);
            Marshal.WriteIntPtr(at, 16, _motionPtr);
            _cb.IssuePluginEventAndData(_renderEvent, 1, at);
            // Upscaling alone stops here, with no HUD-less copy.
            if (!wanted) return;
            var target = _cam.targetTexture;
            // A copy is kept when the camera renders into a texture or on Vulkan; otherwise the
            // event follows with the camera target bound.
            if (target || OnVulkan)
            {
                if (!_hudlessRt || _hudlessRt.width != Screen.width || _hudlessRt.height != Screen.height)
                {
                    if (_hudlessRt) { _hudlessRt.Release(); Object.Destroy(_hudlessRt); }
                    _hudlessRt = new RenderTexture(Screen.width, Screen.height, 0, RenderTextureFormat.ARGB32,
                        RenderTextureReadWrite.sRGB)
                    { name = "ValheimFrameGen HUD-less" };
                    _hudlessRt.Create();
                    // Only Vulkan passes the texture pointer; Direct3D 11's event carries just the
                    // frame number, after SetRenderTarget binds the copy.
                    _hudlessPtr = OnVulkan ? _hudlessRt.GetNativeTexturePtr() : IntPtr.Zero;
                }
                if (target)
                    // the picture being shown by now: ours when the scaled path runs, else the game's own image is it
                    _hudlessCb.Blit(_upscaling && _final ? _final : target, _hudlessRt,
                        new Vector2(1f, -1f), new Vector2(0f, 1f));
                else _hudlessCb.Blit(BuiltinRenderTextureType.CameraTarget, _hudlessRt);
                _hudlessCb.SetRenderTarget(_hudlessRt);
            }
            else
            {
                if (_hudlessRt) { _hudlessRt.Release(); Object.Destroy(_hudlessRt); _hudlessRt = null; }
                _hudlessCb.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
            }
            if (!OnVulkan)
            {
                _hudlessCb.IssuePluginEventAndData(_renderEvent, 2, new IntPtr(_frame));
                return;
            }
            // The Vulkan HUD-less ring is allocated on first use; each slot holds frame, padding
            // and the texture pointer.
            if (_hudlessEvents == IntPtr.Zero) _hudlessEvents = Marshal.AllocHGlobal(8 * HudlessEventSize);
            var hudlessAt = _hudlessEvents + (_nextHudlessEvent++ % 8) * HudlessEventSize;
            Marshal.WriteInt32(hudlessAt, 0, (int)_frame);
            Marshal.WriteInt32(hudlessAt, 4, 0);
            Marshal.WriteIntPtr(hudlessAt, 8, _hudlessPtr);
            _hudlessCb.IssuePluginEventAndData(_renderEvent, 2, hudlessAt);
        }

        private static int _prevCameraMode;

        // what places the camera outside the player's own movement; a change of mode is a cut
        private static int CameraMode()
        {
            var player = Player.m_localPlayer;
            if (GameCamera.InFreeFly()) return 1;
            if (!player) return 2;
            if (player.IsDead() && player.GetRagdoll()) return 3;
            var attach = player.IsAttached() ? player.GetAttachCameraPoint() : null;
            // The instance id is shifted, so each attach point gives its own mode and moving
            // between two of them counts as a cut.
            if (attach) return 4 ^ (attach.GetInstanceID() << 4);
            // Example: walking gives 5, in bed 21 (5 | 16); sitting at an attach point with
            // instance id 7 gives 4 ^ 112 = 116.
            return 5 | (player.InBed() ? 16 : 0) | (player.IsTeleporting() ? 32 : 0) | (player.InIntro() || player.InCutscene() ? 64 : 0);
        }

        /// <summary>
        /// Four 4×4 matrices (0–63), jitter (64–65), two fixed values (66–67), position, up, right
        /// and forward (68–79), near, far, vertical field of view in radians and aspect (80–83),
        /// the no-reprojection flag (84) and reversed depth (85).
        /// </summary>
        private static readonly float[] _constants = new float[86];

        // the constants the native part reads: both projections, the clip-to-clip of the camera's move across
        // two frames and its inverse, the jitter in pixels, and the camera's place, basis and planes
        private static void SetConstants(Camera cam)
        {
            var a = _constants;
            var gpuProj = GL.GetGPUProjectionMatrix(cam.nonJitteredProjectionMatrix, false);
            var cameraToWorld = cam.cameraToWorldMatrix;
            var camPos = (Vector3)cameraToWorld.GetColumn(3);
            var tr = cam.transform;
            var mode = CameraMode();
            var cut = mode != _prevCameraMode;
            // A cut is logged only between consecutive frames; a gap is not reported as a cut.
            if (cut && _prevFrame + 1 == _frame)
                _self.Logger.LogInfo($"camera cut: mode {_prevCameraMode:X} -> {mode:X}");
            _prevCameraMode = mode;
            // No reprojection after a frame gap, a mode change, a jump over 5 m or a turn over
            // 45°. Setting the previous matrices to this frame's then makes the clip-to-clip
            // matrix the identity.
            var noReprojection = _prevFrame + 1 != _frame || cut
                || Vector3.Distance(camPos, (Vector3)_prevCameraToWorld.GetColumn(3)) > CutDistance
                || Vector3.Angle(tr.forward, -(Vector3)_prevCameraToWorld.GetColumn(2)) > CutAngle;
            if (noReprojection)
            {
                _prevProj = gpuProj;
                _prevCameraToWorld = cameraToWorld;
            }
            // Both matrices are made relative to this frame's position: the current one keeps only
            // its rotation, and the previous one carries the position difference.
            var rot = cameraToWorld; rot.SetColumn(3, new Vector4(0f, 0f, 0f, 1f));
            var rotPrev = _prevCameraToWorld;
            var dPos = (Vector3)_prevCameraToWorld.GetColumn(3) - camPos;
            rotPrev.SetColumn(3, new Vector4(dPos.x, dPos.y, dPos.z, 1f));
            var projInv = gpuProj.inverse;
            // This frame's clip space to the previous frame's: unproject, camera to world, world
            // to the previous camera, project.
            var clipToClip = _prevProj * rotPrev.inverse * rot * projInv;
            Write(a, 0, gpuProj);
            Write(a, 16, projInv);
            Write(a, 32, clipToClip);
            Write(a, 48, clipToClip.inverse);
            var prj = cam.projectionMatrix;
            var nonJit = cam.nonJitteredProjectionMatrix;
            // The jitter is recovered from the projection's offset in pixels, the inverse of
            // Jitter's 2 × jitter / size. Example: 0.000390625 at width 1280 gives −0.25, as x is
            // negated.
            a[64] = -(prj.m02 - nonJit.m02) * cam.pixelWidth * 0.5f;
            a[65] = (prj.m12 - nonJit.m12) * cam.pixelHeight * 0.5f;
            a[66] = -1f;
            a[67] = 1f;
            var up = tr.up; var right = tr.right; var fwd = tr.forward;
            a[68] = camPos.x; a[69] = camPos.y; a[70] = camPos.z;
            a[71] = up.x; a[72] = up.y; a[73] = up.z;
            a[74] = right.x; a[75] = right.y; a[76] = right.z;
            a[77] = fwd.x; a[78] = fwd.y; a[79] = fwd.z;
            a[80] = cam.nearClipPlane; a[81] = cam.farClipPlane;
            a[82] = cam.fieldOfView * Mathf.Deg2Rad;
            a[83] = cam.aspect;
            a[84] = noReprojection ? 1 : 0;
            a[85] = SystemInfo.usesReversedZBuffer ? 1 : 0;
            var constantsReady = VFG_SetConstants(_frame, a, a.Length);
            // 0 and -2 are accepted; any other result is logged at most four times.
            if (constantsReady != 0 && constantsReady != -2 && _constantFailures++ < 4)
                _self.Logger.LogWarning($"frame {_frame}: constants refused ({constantsReady})");
            // Kept for the next frame's reprojection.
            _prevProj = gpuProj;
            _prevCameraToWorld = cameraToWorld;
            _prevFrame = _frame;
        }

        private static void Write(float[] d, int offset, Matrix4x4 m)
        {
            for (var r = 0; r < 4; r++)
                for (var c = 0; c < 4; c++)
                    d[offset + r * 4 + c] = m[c, r]; // HLSL rows are Unity columns
        }
    }
}
