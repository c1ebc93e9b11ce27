/*
 * Tables for the upscaling modes and presets, and the state UpdateUpscaling derives from them.
 */
namespace ValheimFrameGen
{
    public partial class Plugin
    {
        private static uint _renderHeight;
        private static int _quality, _presetValue;

        /// <summary>
        /// Each mode's native quality value and height scale. Off and Auto have no row, so they
        /// leave upscaling off.
        /// </summary>
        private static readonly (string Name, int Quality, float Scale)[] ModeTable =
        {
            ("Quality", 2, 0.6666667f),
            ("Balanced", 1, 0.58f),
            ("Performance", 0, 0.5f),
            ("Ultra Performance", 3, 1f / 3),
            ("DLAA", 5, 1f),
        };

        /// <summary>
        /// Native preset value for each entry of Presets, by position.
        /// </summary>
        private static readonly int[] PresetValues = { 0, 11, 12, 13, 10, 5 };

        private static bool _upscaling, _superResOff;
        private static uint _upscaleFrom;
    }
}
