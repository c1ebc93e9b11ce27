/*
 * Writes one log line listing the main camera's image effects and the command buffers at each
 * camera event. Attach calls it, and OnPreRender calls it once more 600 frames later.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimFrameGen
{
    public partial class Plugin
    {
        /// <summary>
        /// Fixed once, when the type is initialised; every native wrapper and every Vulkan-only
        /// branch switches on it.
        /// </summary>
        private static readonly bool OnVulkan = UnityEngine.SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Vulkan;

        // the camera's image effects and command buffers, for the log
        private static void LogCameraChain(Camera cam)
        {
            var effects = new List<string>();
            foreach (var behaviour in cam.GetComponents<MonoBehaviour>())
            {
                // Only behaviours with their own OnRenderImage count as effects; disabled ones are
                // still listed, marked (off).
                if (behaviour && ImageEffectMethod(behaviour.GetType()) != null)
                    effects.Add(behaviour.GetType().FullName + (behaviour.enabled ? "" : " (off)"));
            }
            var buffers = new List<string>();
            // Every CameraEvent value is queried; stages with no buffers are left out of the line.
            foreach (CameraEvent stage in Enum.GetValues(typeof(CameraEvent)))
            {
                var list = cam.GetCommandBuffers(stage);
                if (list.Length != 0)
                    buffers.Add($"{stage}: {string.Join(", ", Array.ConvertAll(list, b => b.name))}");
            }
            _self.Logger.LogInfo("camera '" + cam.name + "' image effects: " + string.Join(", ", effects)
                + "; command buffers: " + string.Join("; ", buffers));
        }
    }
}
