/*
 * Turns off the ambient occlusion effect's downsampling while upscaling runs and gives it back
 * afterwards. It only switches back a Downsample flag that it turned off itself.
 */
namespace ValheimFrameGen
{
    public partial class Plugin
    {
        private static AmplifyOcclusionEffect _ssao;
        private static bool _ssaoDownsampleTaken;
        private static bool _ssaoFullSize = true;

        private static void UpdateSsao()
        {
            var ssao = CameraEffects.instance ? CameraEffects.instance.GetComponent<AmplifyOcclusionEffect>() : null;

            if (ssao != _ssao)
            {
                // A new or vanished effect instance clears the taken flag, so a flag taken from
                // one component is never given back to a different one.
                _ssao = ssao;
                _ssaoDownsampleTaken = false;
            }

            if (!ssao) return;

            var wantFullSize = _upscaling && _ssaoFullSize;

            // Downsampling is taken only when it is on; _ssaoDownsampleTaken records that, so
            // stopping gives back exactly what was taken.
            if (wantFullSize && ssao.Downsample)
            {
                ssao.Downsample = false;
                _ssaoDownsampleTaken = true;
            }
            else if (!wantFullSize && _ssaoDownsampleTaken)
            {
                ssao.Downsample = true;
                _ssaoDownsampleTaken = false;
            }
        }
    }
}
