// Stand-in for Unity's legacy post-processing stack (UnityEngine.PostProcessing) and TMPro: the members
// the plug-in calls and patches, with no image work. Patched members are kept out of line so the
// patches apply.
using System.Runtime.CompilerServices;
using UnityEngine.Rendering;

namespace UnityEngine.PostProcessing
{
    public sealed class PostProcessingProfile
    {
        public MotionBlurModel motionBlur = new MotionBlurModel();
        public AntialiasingModel antialiasing = new AntialiasingModel();
    }

    public sealed class AntialiasingModel
    {
        public enum Method { Fxaa, Taa }
        public bool enabled;
        public Method method = Method.Taa;
    }

    public sealed class MotionBlurModel
    {
        public struct Settings { public float shutterAngle; public int sampleCount; public float frameBlending; }
        public bool enabled;
        public Settings settings = new Settings { shutterAngle = 270f, sampleCount = 10, frameBlending = 0f };
    }

    public sealed class MaterialFactory
    {
        /// <summary>
        /// Makes a new material on every call; the stack's factory caches one per shader name and
        /// throws ArgumentException when the shader is not found.
        /// </summary>
        public Material Get(string shaderName) => new Material(Shader.Find(shaderName));
    }

    public sealed class PostProcessingContext
    {
        public PostProcessingProfile profile;
        public Camera camera;
        public MaterialFactory materialFactory = new MaterialFactory();
        public int width { [MethodImpl(MethodImplOptions.NoInlining)] get => camera.pixelWidth; }
        public int height { [MethodImpl(MethodImplOptions.NoInlining)] get => camera.pixelHeight; }
    }

    public sealed class TaaComponent
    {
        public PostProcessingContext context;
        public AntialiasingModel model;
        public bool active
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => model.enabled && model.method == AntialiasingModel.Method.Taa;
        }
        public void ResetHistory() { }
    }

    public sealed class FxaaComponent
    {
        public AntialiasingModel model;
        public bool active
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => model.enabled && model.method == AntialiasingModel.Method.Fxaa;
        }
    }

    public sealed class ReconstructionFilter
    {
        /// <summary>The shutter angle the last blur was made with.</summary>
        public float LastShutterAngle;
        /// <summary>
        /// Fixed at true; the stack checks what the graphics device supports.
        /// </summary>
        public bool IsSupported() => true;
        /// <summary>
        /// Draws nothing and only records the shutter angle; the stack renders the blur passes into
        /// the command buffer.
        /// </summary>
        public void ProcessImage(PostProcessingContext context, CommandBuffer cb, ref MotionBlurModel.Settings settings,
            RenderTargetIdentifier source, RenderTargetIdentifier destination, Material material) => LastShutterAngle = settings.shutterAngle;
    }

    public sealed class FrameBlendingFilter
    {
        /// <summary>
        /// Both bodies are empty; the stack blends and keeps previous frames.
        /// </summary>
        public void BlendFrames(CommandBuffer cb, float strength, RenderTargetIdentifier source, RenderTargetIdentifier destination, Material material) { }
        public void PushFrame(CommandBuffer cb, RenderTargetIdentifier source, int width, int height, Material material) { }
    }

    public sealed class MotionBlurComponent
    {
        public PostProcessingContext context;
        public MotionBlurModel model;
        public ReconstructionFilter reconstructionFilter = new ReconstructionFilter();
        public FrameBlendingFilter frameBlendingFilter = new FrameBlendingFilter();
        public bool active
        {
            // Leaves out the stack's further conditions, such as the reconstruction filter's
            // support and the context's interrupted flag.
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => model.enabled && (model.settings.shutterAngle > 0f || model.settings.frameBlending > 0f);
        }
        /// <summary>
        /// Calls only the reconstruction filter; the stack also blends frames when frameBlending is
        /// above zero.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PopulateCommandBuffer(CommandBuffer cb)
        {
            var settings = model.settings;
            reconstructionFilter.ProcessImage(context, cb, ref settings, BuiltinRenderTextureType.CameraTarget, BuiltinRenderTextureType.CameraTarget, null);
        }
    }

    public sealed class PostProcessingBehaviour : MonoBehaviour
    {
        public PostProcessingProfile profile;
        private PostProcessingContext m_Context;
        private MotionBlurComponent m_MotionBlur;
        private TaaComponent m_Taa;
        private FxaaComponent m_Fxaa;
        private CommandBuffer m_Blur;
        private string m_Antialiased;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnPreCull()
        {
            if (profile == null) return;
            m_Context = new PostProcessingContext { profile = profile, camera = GetComponent<Camera>() };
            m_MotionBlur = new MotionBlurComponent { context = m_Context, model = profile.motionBlur };
            m_Taa = new TaaComponent { context = m_Context, model = profile.antialiasing };
            m_Fxaa = new FxaaComponent { model = profile.antialiasing };
            m_Blur = m_Blur ?? new CommandBuffer { name = "Motion Blur" };
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnRenderImage(RenderTexture source, RenderTexture destination)
        {
            // Only copies source to destination; the stack renders its enabled effects there.
            if (m_Context == null) { Graphics.Blit(source, destination); return; }
            var size = m_Context.width * m_Context.height;
            if (m_MotionBlur.active && size > 0) m_MotionBlur.PopulateCommandBuffer(m_Blur);
            m_Antialiased = m_Taa.active ? "TAA" : m_Fxaa.active ? "FXAA" : null;
            Graphics.Blit(source, destination);
        }
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, TopRight = 260, Left = 513, BottomLeft = 1025, Bottom = 1026, BottomRight = 1028 }
    public enum TextOverflowModes { Overflow, Ellipsis }

    public sealed class TextMeshProUGUI : UnityEngine.MonoBehaviour
    {
        public string text { get; set; }
        public float fontSize { get; set; }
        public UnityEngine.Color color { get; set; }
        public float outlineWidth { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public UnityEngine.RectTransform rectTransform => (UnityEngine.RectTransform)transform;
    }
}
