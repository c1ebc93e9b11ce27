/*
 * Adds the sway of trees and grass to the camera's motion vectors, which the inputs event hands to
 * the native part. Tree renderers that use the game's vegetation shader are registered as the
 * scene creates objects, each with a motion material for every vegetation submesh. Each frame,
 * QueueInputs calls QueueVegetationMotion before recording its event; that call records draws of
 * nearby visible trees and of this frame's captured grass into the motion-vectors target. Last
 * call's player shader positions are published as _VfgPlayerBefore and _VfgPlayerOldBefore for the
 * motion shaders. The shaders come from an embedded asset bundle loaded on first use; if loading
 * fails, vegetation motion stays off.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace ValheimFrameGen
{
    public partial class Plugin
    {
        private static Shader _vegetationMotion;
        private static bool _vegetationTried;
        private static Vector4 _playerBefore, _playerOldBefore;
        private static bool _playerKnown;
        internal static int VegetationDrawn;

        private static bool VegetationReady()
        {
            // Attempted once; the result holds for the session.
            if (_vegetationTried) return _vegetationMotion != null;
            _vegetationTried = true;
            var failure = LoadMotionShader();
            if (failure != null)
            {
                _vegetationMotion = null;
                _self.Logger.LogWarning("trees' and grass's sway left out of the motion vectors: " + failure);
                return false;
            }
            // The patches go in only after the shaders load, so nothing is captured without a
            // material to draw it with.
            _harmony.CreateClassProcessor(typeof(VegetationPatches)).Patch();
            // Objects spawned before the patches are picked up from the scene's instance table.
            if (ZNetScene.instance != null)
                foreach (var view in ZNetSceneViews(ZNetScene.instance).Values)
                    if (view) RegisterVegetation(view.gameObject);
            _self.Logger.LogInfo($"trees' and grass's sway in the motion vectors within {VegetationReach:0} m ({Vegetation.Count} tree renderers so far)");
            return true;
        }

        private static string LoadMotionShader()
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ValheimFrameGen.motion.bundle"))
            {
                // The bundle is a manifest resource, copied into memory to load.
                if (stream == null) return "the embedded motion.bundle is missing";
                using (var memory = new MemoryStream())
                {
                    stream.CopyTo(memory);
                    var bundle = AssetBundle.LoadFromMemory(memory.ToArray());
                    if (bundle == null) return "motion.bundle does not load";
                    _vegetationMotion = bundle.LoadAsset<Shader>("Assets/Shaders/VegetationMotion.shader");
                    _grassMotion = bundle.LoadAsset<Shader>("Assets/Shaders/GrassMotion.shader");
                }
            }
            // Both shaders must load and be supported on the current graphics API.
            if (_vegetationMotion == null || _grassMotion == null) return "a shader is missing from motion.bundle";
            if (!_vegetationMotion.isSupported || !_grassMotion.isSupported)
                return $"the shaders are not supported on {SystemInfo.graphicsDeviceType}";
            return null;
        }

        /// <summary>
        /// A tree renderer's vegetation submeshes, each paired with its motion material; Position
        /// is the bounds centre at registration and serves the reach test.
        /// </summary>
        private sealed class VegetationItem
        {
            public Renderer Renderer;
            public Vector3 Position;
            public int[] Submeshes;
            public Material[] Materials;
        }

        private static void RegisterVegetation(GameObject go)
        {
            if (!go) return;
            go.GetComponentsInChildren(true, RendererScratch);
            foreach (var renderer in RendererScratch)
            {
                // Only mesh renderers, and each renderer only once.
                if (!(renderer is MeshRenderer) || VegetationKnown.Contains(renderer)) continue;
                var materials = renderer.sharedMaterials;
                List<int> submeshes = null;
                List<Material> paired = null;
                for (var i = 0; i < materials.Length; i++)
                {
                    var material = materials[i];
                    var shader = material ? material.shader : null;
                    if (shader == null) continue;
                    // The shader-name check is cached per shader.
                    if (!IsVegetationShader.TryGetValue(shader, out var isVeg))
                        IsVegetationShader[shader] = isVeg = shader.name == "Custom/Vegetation";
                    if (!isVeg) continue;
                    // One motion material per source material, shared by every renderer that uses
                    // it; it copies the source's properties once, when created.
                    if (!MotionMaterials.TryGetValue(material, out var motion))
                    {
                        motion = new Material(_vegetationMotion) { name = material.name + " (ValheimFrameGen motion)" };
                        motion.CopyPropertiesFromMaterial(material);
                        MotionMaterials[material] = motion;
                    }
                    (submeshes ??= new List<int>()).Add(i);
                    (paired ??= new List<Material>()).Add(motion);
                }
                // Renderers without vegetation materials are not tracked.
                if (submeshes == null) continue;
                VegetationKnown.Add(renderer);
                Vegetation.Add(new VegetationItem
                {
                    Renderer = renderer,
                    Position = renderer.bounds.center,
                    Submeshes = submeshes.ToArray(),
                    Materials = paired.ToArray(),
                });
            }
            // Cleared so the scratch list holds no renderers between calls.
            RendererScratch.Clear();
        }

        private static readonly List<Renderer> RendererScratch = new List<Renderer>();
        /// <summary>
        /// Starts at the limit, so the first frame builds the nearby list.
        /// </summary>
        private static int _vegetationNearAge = VegetationNearEvery;

        private static void RefreshVegetationNear(Vector3 eye)
        {
            VegetationNear.Clear();
            // Compared squared: 50 m reach is 2500.
            var reach = VegetationReach * VegetationReach;
            // Walks backward and swap-removes destroyed renderers: the item moved into the hole
            // comes from the end, which was already visited, so no item is skipped.
            for (var i = Vegetation.Count - 1; i >= 0; i--)
            {
                var item = Vegetation[i];
                if (!item.Renderer) // pooled and destroyed copies
                {
                    VegetationKnown.Remove(item.Renderer);
                    Vegetation[i] = Vegetation[Vegetation.Count - 1];
                    Vegetation.RemoveAt(Vegetation.Count - 1);
                }
                else if ((item.Position - eye).sqrMagnitude <= reach) VegetationNear.Add(item);
            }
        }

        private static void ForgetVegetationFrame()
        {
            // Used on frames that need no inputs, so a later frame does not take stale positions
            // as last frame's.
            _playerKnown = false;
            VegetationDrawn = 0;
            GrassDrawn = 0;
            GrassDraws.Clear();
        }

        private static void QueueVegetationMotion(Camera cam)
        {
            var before = Shader.GetGlobalVector(PlayerPositionId);
            var oldBefore = Shader.GetGlobalVector(PlayerOldPositionId);
            // Publishes the positions read on the previous call as the before values; on the first
            // call after a reset both take this frame's values, so their difference is zero.
            Shader.SetGlobalVector(PlayerBeforeId, _playerKnown ? _playerBefore : before);
            Shader.SetGlobalVector(PlayerOldBeforeId, _playerKnown ? _playerOldBefore : oldBefore);
            _playerBefore = before;
            _playerOldBefore = oldBefore;
            _playerKnown = true;
            VegetationDrawn = 0;
            GrassDrawn = 0;
            // A shader global above 0.5, or a failed shader load, turns the pass off; the captured
            // grass is dropped then.
            if (Shader.GetGlobalFloat(VegetationMotionOffId) > 0.5f || !VegetationReady())
            {
                GrassDraws.Clear();
                return;
            }
            // The nearby list is rebuilt every 30 frames from the camera's position.
            if (++_vegetationNearAge >= VegetationNearEvery)
            {
                _vegetationNearAge = 0;
                RefreshVegetationNear(cam.transform.position);
            }
            var init = false;
            foreach (var item in VegetationNear)
            {
                var renderer = item.Renderer;
                if (!renderer || !renderer.isVisible) continue;
                // The motion-vectors target, with the camera target's depth, is bound only if
                // something draws, and is reset to the camera target at the end.
                if (!init)
                {
                    _cb.SetRenderTarget(BuiltinRenderTextureType.MotionVectors, BuiltinRenderTextureType.CameraTarget);
                    init = true;
                }
                for (var i = 0; i < item.Submeshes.Length; i++)
                    _cb.DrawRenderer(renderer, item.Materials[i], item.Submeshes[i], 0);
                VegetationDrawn++;
            }
            // Captured grass is used only if it was drawn this frame.
            if (GrassDraws.Count > 0 && _grassFrame == Time.frameCount)
            {
                var eye = cam.transform.position;
                // Grass reach adds the patch radius, (50 + 12)² = 3844; patches more than 12 m
                // outside any frustum plane are skipped.
                var reach = (VegetationReach + GrassPatchRadius) * (VegetationReach + GrassPatchRadius);
                GeometryUtility.CalculateFrustumPlanes(cam, FrustumPlanes);
                foreach (var draw in GrassDraws)
                {
                    if (!draw.Mesh) continue;
                    // The patch centre is the first instance's translation.
                    var matrix = draw.Matrices[0];
                    var patch = new Vector3(matrix.m03, matrix.m13, matrix.m23);
                    if ((patch - eye).sqrMagnitude > reach || !InFrustum(patch, GrassPatchRadius)) continue;
                    if (!init)
                    {
                        _cb.SetRenderTarget(BuiltinRenderTextureType.MotionVectors, BuiltinRenderTextureType.CameraTarget);
                        init = true;
                    }
                    _cb.DrawMeshInstanced(draw.Mesh, draw.Submesh, draw.Material, 0, draw.Matrices, draw.Count);
                    GrassDrawn++;
                }
            }
            // Cleared on every call, so grass is never replayed twice.
            GrassDraws.Clear();
            if (init) _cb.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
        }

        private static bool InFrustum(Vector3 at, float radius)
        {
            foreach (var plane in FrustumPlanes)
                if (plane.GetDistanceToPoint(at) < -radius) return false;
            return true;
        }

        private static void ResetVegetation()
        {
            Vegetation.Clear();
            VegetationKnown.Clear();
            VegetationNear.Clear();
            // Motion materials are destroyed when the scene shuts down, and new ones are made for
            // the next world.
            foreach (var material in MotionMaterials.Values) if (material) Object.Destroy(material);
            MotionMaterials.Clear();
            foreach (var material in GrassMotionMaterials.Values) if (material) Object.Destroy(material);
            GrassMotionMaterials.Clear();
            GrassDraws.Clear();
            _playerKnown = false;
        }

        private static readonly Dictionary<Shader, bool> IsVegetationShader = new Dictionary<Shader, bool>();
        private static readonly List<VegetationItem> Vegetation = new List<VegetationItem>();
        private static readonly HashSet<Renderer> VegetationKnown = new HashSet<Renderer>();
        private static readonly List<VegetationItem> VegetationNear = new List<VegetationItem>();
        private static readonly Dictionary<Material, Material> MotionMaterials = new Dictionary<Material, Material>();
        private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> ZNetSceneViews
            = AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances");

        private static class VegetationPatches
        {
            /// <summary>
            /// Every object the scene creates is checked for tree renderers.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPatch(typeof(ZNetScene), "CreateObject")]
            private static void Created(GameObject __result)
            {
                RegisterVegetation(__result);
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(ZNetScene), "Shutdown")]
            private static void Shutdown()
            {
                ResetVegetation();
            }

            /// <summary>
            /// Only this overload of DrawMeshInstanced is watched; the postfix hands what it needs
            /// to SeenGrassDraw.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPatch(typeof(Graphics), "DrawMeshInstanced", new[]
            {
                typeof(Mesh), typeof(int), typeof(Material), typeof(Matrix4x4[]), typeof(int), typeof(MaterialPropertyBlock),
                typeof(ShadowCastingMode), typeof(bool), typeof(int), typeof(Camera), typeof(LightProbeUsage), typeof(LightProbeProxyVolume),
            })]
            private static void DrewInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count, Camera camera)
            {
                SeenGrassDraw(mesh, submeshIndex, material, matrices, count, camera);
            }
        }
    }
}
