// The host's part, as BepInEx in the game does it: lays the game folder, sets out a small world of the
// game's objects, creates the plug-in (the engine sends Awake, then Start before its first Update)
// and runs frames through the engine's player loop.
using System.IO;
using BepInEx;
using UnityEngine;
using UnityEngine.LowLevel;
using UnityEngine.PostProcessing;
using ValheimFrameGen;

public static class Host
{
    public static Plugin Start(string root)
    {
        Paths.GameRootPath = root;
        Directory.CreateDirectory(Paths.ConfigPath);
        World();
        return new GameObject("BepInEx_Manager").AddComponent<Plugin>();
    }

    // one frame: every step of the player loop in order (time, the plug-in's steps, Update, rendering)
    public static void Frame()
    {
        foreach (var system in PlayerLoop.GetCurrentPlayerLoop().subSystemList)
            foreach (var step in system.subSystemList ?? new PlayerLoopSystem[0])
                step.updateDelegate?.Invoke();
    }

    private static void World()
    {
        var camera = new GameObject("Main Camera", typeof(Camera), typeof(GameCamera), typeof(CameraEffects),
            typeof(AmplifyOcclusionEffect), typeof(UpscaledFrameBuffer), typeof(PostProcessingBehaviour));
        camera.transform.position = new Vector3(0, 1.8f, 0);
        camera.GetComponent<Camera>().depthTextureMode = DepthTextureMode.Depth | DepthTextureMode.MotionVectors;
        var profile = new PostProcessingProfile();
        profile.motionBlur.enabled = true;
        profile.antialiasing.enabled = true;
        camera.GetComponent<PostProcessingBehaviour>().profile = profile;
        var gui = new GameObject("GUI", typeof(Canvas));
        new GameObject("FrameBuffer", typeof(UnityEngine.UI.RawImage), typeof(FrameBufferScaler)).transform.parent = gui.transform;
        var game = new GameObject("_GameMain", typeof(Game), typeof(MessageHud), typeof(ZNetScene), typeof(Grass));
        game.AddComponent<Hud>().m_loadingScreen = new GameObject("LoadingGUI", typeof(CanvasGroup)).GetComponent<CanvasGroup>();
        game.GetComponent<Hud>().m_loadingScreen.gameObject.SetActive(false);
        new GameObject("Player", typeof(Player)).transform.position = new Vector3(0, 0, 0);
        for (var i = 0; i < 3; i++) game.GetComponent<ZNetScene>().CreateObject(Zdo(i * 10 - 10));
    }

    // a tree the world holds, 20 m ahead
    public static ZDO Zdo(float x) => new ZDO { m_prefab = () => Tree(new Vector3(x, 0, 20)) };

    private static GameObject Tree(Vector3 at)
    {
        var bark = new Material(Shader.Find("Custom/Vegetation")) { name = "beech_bark" };
        bark.SetTexture("_MainTex", new Texture2D(1024, 1024));
        var tree = new GameObject("Beech", typeof(MeshRenderer));
        tree.transform.position = at;
        tree.GetComponent<MeshRenderer>().sharedMaterials = new[] { bark };
        return tree;
    }

    // the game's grass: instanced draws for every camera, once a frame
    private sealed class Grass : MonoBehaviour
    {
        private readonly Mesh _mesh = new Mesh();
        private readonly Material _material = new Material(Shader.Find("Custom/Grass"));
        private readonly Matrix4x4[] _patch = { Matrix4x4.identity, Matrix4x4.identity };

        private void Update()
        {
            _patch[0].m23 = _patch[1].m23 = 8f;
            Graphics.DrawMeshInstanced(_mesh, 0, _material, _patch, _patch.Length, null,
                UnityEngine.Rendering.ShadowCastingMode.Off, false, 0, null, UnityEngine.Rendering.LightProbeUsage.Off, null);
        }
    }
}
