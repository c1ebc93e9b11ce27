/*
 * Starts the plugin and hooks its per-frame work into Unity's player loop. Awake binds the
 * settings and upscaling, inserts four steps and registers OnPreRender; OnDestroy undoes them. One
 * step starts the frame at the head of Initialization and drives OnFrameStart. The other three are
 * timing markers in PostLateUpdate: simulation end at its head, and render submit start and end
 * around FinishFrameRendering. The steps are recognised by their marker types, so RemoveLoop
 * filters them from whatever loop is current.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimFrameGen
{
    public partial class Plugin
    {
        /// <summary>
        /// Marker ids passed to VFG_Marker.
        /// </summary>
        private const int SimulationEnd = 1;
        private const int RenderSubmitStart = 2;
        private const int RenderSubmitEnd = 3;

        private void Awake()
        {
            _self = this;
            if (Sm86Installed())
                Logger.LogInfo("dlssg_for_sm86 is beside the game: frame generation through its runtime, up to 4x");
            // Settings must be bound before BindUpscaling subscribes to their change events.
            BindSettings();
            BindUpscaling();
            InstallLoop();
            Camera.onPreRender += OnPreRender;
        }

        private void OnDestroy()
        {
            StopUpscaling();
            Camera.onPreRender -= OnPreRender;
            // The inputs buffer is taken off the camera it was attached to.
            if (_cam && _cb != null) _cam.RemoveCommandBuffer(CameraEvent.BeforeImageEffects, _cb);
            if (_hudlessCam) Object.Destroy(_hudlessCam.gameObject); // its command buffer rides along
            RemoveLoop();
        }

        // the frame's start in Initialization; simulation end and render submit start and end in PostLateUpdate
        private static readonly System.Type[] LoopSteps =
        {
            typeof(FrameStart), typeof(SimEnd), typeof(SubmitStart), typeof(SubmitEnd),
        };

        private static void InstallLoop()
        {
            // Removes earlier copies first, so installing again does not add the steps twice.
            RemoveLoop();
            var loop = UnityEngine.LowLevel.PlayerLoop.GetCurrentPlayerLoop();
            for (var i = 0; i < loop.subSystemList.Length; i++)
            {
                // Subsystems without children start from an empty list.
                var list = new System.Collections.Generic.List<UnityEngine.LowLevel.PlayerLoopSystem>(loop.subSystemList[i].subSystemList ?? new UnityEngine.LowLevel.PlayerLoopSystem[0]);
                var type = loop.subSystemList[i].type;
                if (type == typeof(UnityEngine.PlayerLoop.Initialization))
                {
                    list.Insert(0, Step<FrameStart>(OnFrameStart));
                }
                else if (type == typeof(UnityEngine.PlayerLoop.PostLateUpdate))
                {
                    list.Insert(0, Step<SimEnd>(() => Mark(SimulationEnd)));
                    var finish = list.FindIndex(s => s.type == typeof(UnityEngine.PlayerLoop.PostLateUpdate.FinishFrameRendering));
                    if (finish >= 0)
                    {
                        // The end step is inserted first: the start's insert at the same index
                        // then gives start, FinishFrameRendering, end.
                        list.Insert(finish + 1, Step<SubmitEnd>(() => Mark(RenderSubmitEnd)));
                        list.Insert(finish, Step<SubmitStart>(() => Mark(RenderSubmitStart)));
                    }
                    else _self.Logger.LogWarning("no FinishFrameRendering in the player loop: no render submit markers");
                }
                // The list is written back into the array element, because PlayerLoopSystem is a
                // struct.
                loop.subSystemList[i].subSystemList = list.ToArray();
            }
            UnityEngine.LowLevel.PlayerLoop.SetPlayerLoop(loop);
        }

        private static void RemoveLoop()
        {
            var loop = UnityEngine.LowLevel.PlayerLoop.GetCurrentPlayerLoop();
            var changed = false;
            for (var i = 0; i < loop.subSystemList.Length; i++)
            {
                var subs = loop.subSystemList[i].subSystemList;
                // Subsystems without any of these steps are left untouched.
                if (subs == null || !System.Array.Exists(subs,
                    s => System.Array.IndexOf(LoopSteps, s.type) >= 0)) continue;
                loop.subSystemList[i].subSystemList = System.Array.FindAll(subs,
                    s => System.Array.IndexOf(LoopSteps, s.type) < 0);
                changed = true;
            }
            if (changed) UnityEngine.LowLevel.PlayerLoop.SetPlayerLoop(loop);
        }

        private static UnityEngine.LowLevel.PlayerLoopSystem Step<T>(UnityEngine.LowLevel.PlayerLoopSystem.UpdateFunction f) =>
            new UnityEngine.LowLevel.PlayerLoopSystem { type = typeof(T), updateDelegate = f };

        private static void Mark(int marker)
        {
            // Markers go out only while active, tagged with the current frame.
            if (_active) VFG_Marker(marker, _frame);
        }
    }
}
