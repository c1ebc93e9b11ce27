/*
 * SeenGrassDraw narrows the watched DrawMeshInstanced calls to the game's grass shader, keeps only
 * the current frame's draws and pairs each with an instancing-enabled motion material.
 * QueueVegetationMotion replays the list only when _grassFrame equals the current frame.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimFrameGen
{
    public partial class Plugin
    {
        // Grass: the game draws it with Graphics.DrawMeshInstanced for every camera; each such draw of this frame
        // is kept and drawn again into the motion vectors with a motion copy of its material.
        private const float GrassPatchRadius = 12f;
        internal static int GrassDrawn;
        private static Shader _grassMotion;
        private static readonly Dictionary<Shader, bool> IsGrassShader = new Dictionary<Shader, bool>();
        private static readonly Dictionary<Material, Material> GrassMotionMaterials = new Dictionary<Material, Material>();
        private static readonly List<GrassDraw> GrassDraws = new List<GrassDraw>();
        private static readonly Plane[] FrustumPlanes = new Plane[6];
        /// <summary>
        /// -1, so the first captured draw starts a new frame.
        /// </summary>
        private static int _grassFrame = -1;

        private struct GrassDraw
        {
            public Mesh Mesh;
            public int Submesh;
            public Material Material;
            public Matrix4x4[] Matrices;
            public int Count;
        }

        private static void SeenGrassDraw(Mesh mesh, int submesh, Material material, Matrix4x4[] matrices, int count, Camera camera)
        {
            // Only draws for every camera (camera null) that carry instances.
            if (camera != null || count <= 0 || mesh == null || material == null || matrices == null) return;
            var shader = material.shader;
            if (shader == null) return;
            if (!IsGrassShader.TryGetValue(shader, out var isGrass))
                IsGrassShader[shader] = isGrass = shader.name == "Custom/Grass";
            if (!isGrass) return;
            // The first grass draw of a new frame drops the previous frame's list.
            if (_grassFrame != Time.frameCount)
            {
                _grassFrame = Time.frameCount;
                GrassDraws.Clear();
            }
            if (!GrassMotionMaterials.TryGetValue(material, out var motion))
            {
                motion = new Material(_grassMotion) { name = material.name + " (ValheimFrameGen motion)", enableInstancing = true };
                motion.CopyPropertiesFromMaterial(material);
                GrassMotionMaterials[material] = motion;
            }
            // The matrices array is kept by reference, so the replay reads whatever it holds at
            // that point.
            GrassDraws.Add(new GrassDraw
            {
                Mesh = mesh,
                Submesh = submesh,
                Material = motion,
                Matrices = matrices,
                Count = Mathf.Min(count, matrices.Length, 1023),
            });
        }
    }
}
