/*
 * OnFrameStart runs at the head of every frame and drives the mod. It logs frame-limit changes,
 * reports takeovers and problems, and checks the native layout once. On active frames it numbers
 * the frame, sends every setting and then decides whether frame generation is wanted.
 */
using System;

namespace ValheimFrameGen
{
    public partial class Plugin
    {
        private static int _fgInUse;
        /// <summary>
        /// Frame counter, advanced only on active frames; 0 before the first.
        /// </summary>
        private static uint _frame;

        private static void OnFrameStart()
        {
            LogFrameLimit();
            TellTakeOver();
            // Without the native part only the problem message runs.
            if (!_native)
            {
                TellProblem(); // not loaded: the message says why
                return;
            }
            try
            {
                // The layout check runs once; a mismatch keeps the mod off.
                if (!_abiChecked && !CheckAbi()) return;
                _active = VFG_Ready() == 1;
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                // A missing library or entry point switches native calls off until the game
                // restarts.
                _native = false;
                _active = false;
                _self.Logger.LogInfo("the native part is not loaded (DLSS Off in the settings at the start, or -vfg-off): DLSS off until a restart");
                return;
            }
            TellProblem();
            TellSmoothMotion();
            AvoidExclusiveFullScreen();
            if (!_active)
            {
                // Inactive: _wanted -1 makes the next activation send the request again, the
                // HUD-less camera stops, and UpdateUpscaling switches upscaling off.
                _wanted = -1;
                if (_hudlessCam) _hudlessCam.enabled = false;
                UpdateUpscaling();
                return;
            }
            // The frame is numbered before anything that tags events or constants with it.
            _frame++;
            VFG_FrameBegin(_frame);
            TellRenderThreadFrame();
            SendTechnology();
            UpdateUpscaling();
            SendReflex();
            SendFrameLimit();
            SendSetting();
            // Reasons are checked in order: setting Off, no local player or camera, then a
            // full-screen UI; a null from FullScreenUi turns frame generation on.
            Request(GeneratedFrames() == 0 ? "the setting"
                : !Player.m_localPlayer || !MainCamera() ? "not in the world" : FullScreenUi());
            // The HUD-less camera runs only while frames are requested.
            if (_hudlessCam) _hudlessCam.enabled = _wanted > 0;
        }
    }
}
