// Stand-in for UnityEngine.Rendering: a command buffer records its commands and runs them when executed;
// the only command that does work here is the native plug-in event, which it really calls.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }
    public enum CameraEvent { BeforeForwardAlpha = 4, BeforeImageEffects = 12, AfterEverything = 18 }
    public enum BuiltinRenderTextureType { CameraTarget = 2, MotionVectors = 22 }
    public enum ShadowCastingMode { Off, On }
    public enum LightProbeUsage { Off, BlendProbes }

    public struct RenderTargetIdentifier
    {
        private readonly object _target;
        private RenderTargetIdentifier(object target) { _target = target; }
        public static implicit operator RenderTargetIdentifier(Texture t) => new RenderTargetIdentifier(t);
        public static implicit operator RenderTargetIdentifier(int id) => new RenderTargetIdentifier(id);
        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new RenderTargetIdentifier(type);
    }

    public sealed class CommandBuffer
    {
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void RenderEvent(int eventId, IntPtr data);
        private readonly List<Action> _commands = new List<Action>();
        public string name { get; set; } = "";
        public void Clear() => _commands.Clear();
        /// <summary>
        /// Commands run synchronously in recorded order over a snapshot, so commands added during
        /// Execute wait for the next run.
        /// </summary>
        internal void Execute() { foreach (var command in _commands.ToArray()) command(); }
        /// <summary>
        /// Unity invokes plug-in events on its render thread; this stub instead calls the callback
        /// on whichever thread calls Execute.
        /// </summary>
        public void IssuePluginEventAndData(IntPtr callback, int eventId, IntPtr data)
            => _commands.Add(() => Marshal.GetDelegateForFunctionPointer<RenderEvent>(callback)(eventId, data));
        // the stand-in holds no pixels: the drawing commands record nothing
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) { }
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Vector2 scale, Vector2 offset) { }
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material material, int pass) { }
        public void GetTemporaryRT(int id, int width, int height, int depth, FilterMode filter, RenderTextureFormat format) { }
        public void ReleaseTemporaryRT(int id) { }
        public void SetGlobalTexture(int id, RenderTargetIdentifier value) { }
        public void SetRenderTarget(RenderTargetIdentifier color) { }
        public void SetRenderTarget(RenderTargetIdentifier color, RenderTargetIdentifier depth) { }
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex, int shaderPass) { }
        public void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, int shaderPass, Matrix4x4[] matrices, int count)
            { }
    }
}
