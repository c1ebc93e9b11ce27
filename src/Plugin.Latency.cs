/*
 * Pushes the latency and frame-limit settings to the native part once per active frame, from
 * OnFrameStart after SendTechnology and UpdateUpscaling. Each value goes out only when it differs
 * from the last one sent, kept in _reflexSent and _frameLimitSent; these start at -1, so the first
 * call always sends.
 */
using System;

namespace ValheimFrameGen
{
    public partial class Plugin
    {
        private static void SendReflex()
        {
            // frame generation needs Reflex next to DLSS, however it is otherwise set
            var mode = Math.Max(0, Array.IndexOf(ReflexModes, _reflex.Value));
            // Off is raised to On (index 1) while any frames are generated, so the native part
            // gets 1 although the setting says Off; the log line below then adds the reason.
            if (mode == 0 && GeneratedFrames() > 0) mode = 1;
            if (mode == _reflexSent) return;
            _reflexSent = mode;
            VFG_SetReflex(mode);
            _self.Logger.LogInfo("Reflex " + ReflexModes[mode]
                + (mode != Array.IndexOf(ReflexModes, _reflex.Value) ? " (frame generation needs it)" : ""));
        }

        private static void SendFrameLimit()
        {
            // the monitor's refresh rate, once it is known
            if (OnVulkan && UnityEngine.Time.frameCount % 60 == 1)
            {
                // On Vulkan only, every 60th frame, the refresh rate is rounded to whole hertz
                // (59.94 becomes 60) and sent only when it differs from the last value sent.
                var hz = (int)Math.Round(UnityEngine.Screen.currentResolution.refreshRateRatio.value);
                if (hz != _refreshSent) { _refreshSent = hz; Vk.VFG_SetRefreshRate(hz); }
            }
            // Any value but Off counts as automatic (1).
            var mode = _frameLimit.Value == "Off" ? 0 : 1;
            if (mode == _frameLimitSent) return;
            _frameLimitSent = mode;
            VFG_SetFrameLimit(mode);
            _self.Logger.LogInfo("Frame limit " + _frameLimit.Value);
        }
    }
}
