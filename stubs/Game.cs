// Stand-in for the game's own classes that the plug-in names: plain objects with the members it calls.
// The frame buffer classes size the camera's target from the render-scale height as the game does, in
// the shape the plug-in's transpilers look for.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public sealed class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    public bool m_dead, m_inBed, m_teleporting, m_intro;
    public Transform m_attachPoint;
    private void Awake() => m_localPlayer = this;
    public bool IsDead() => m_dead;
    public GameObject GetRagdoll() => null;
    public bool IsAttached() => m_attachPoint != null;
    public Transform GetAttachCameraPoint() => m_attachPoint;
    public bool InBed() => m_inBed;
    public bool IsTeleporting() => m_teleporting;
    public bool InIntro() => m_intro;
    public bool InCutscene() => false;
}

public sealed class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center }
    public static MessageHud instance;
    private void Awake() => instance = this;
    public void ShowMessage(MessageType type, string text) => Console.WriteLine($"[HUD {type}] {text}");
}

public sealed class Menu : MonoBehaviour
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public sealed class Settings : MonoBehaviour
{
    public static Settings instance;
    private void Awake() => instance = this;
}

public sealed class Minimap : MonoBehaviour
{
    public static bool m_largeOpen;
    public static bool IsOpen() => m_largeOpen;
}

public sealed class Hud : MonoBehaviour
{
    public static Hud instance;
    public CanvasGroup m_loadingScreen;
    private void Awake() => instance = this;
}

public sealed class Game : MonoBehaviour
{
    public static Game instance;
    public static bool m_paused;
    private void Awake() => instance = this;
    public static bool IsPaused() => m_paused;
}

public sealed class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public static bool m_freeFly;
    private void Awake() => instance = this;
    public static bool InFreeFly() => m_freeFly;
}

public sealed class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    private void Awake() => instance = this;
}

public sealed class ZDO
{
    public Func<GameObject> m_prefab;
}

public sealed class ZNetView : MonoBehaviour { }

public sealed class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private void Awake() => instance = this;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject CreateObject(ZDO zdo)
    {
        var go = zdo.m_prefab();
        m_instances[zdo] = go.GetComponent<ZNetView>() ?? go.AddComponent<ZNetView>();
        return go;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        foreach (var view in m_instances.Values) Destroy(view.gameObject);
        m_instances.Clear();
    }
}

public sealed class CameraEffects : MonoBehaviour
{
    public static CameraEffects instance;
    private void Awake() => instance = this;
}

public sealed class AmplifyOcclusionEffect : MonoBehaviour
{
    public bool Downsample = true;
}

// the game's render scale: the camera renders into a smaller texture that FrameBufferScaler stretches
public sealed class UpscaledFrameBuffer : MonoBehaviour
{
    public static uint m_targetResolutionVertical = (uint)Screen.height;
    public static RenderTexture m_texture;

    private void Update() => UpdateCameraTarget();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCameraTarget()
    {
        var camera = GameCamera.instance ? GameCamera.instance.GetComponent<Camera>() : null;
        if (!camera) return;
        if ((int)m_targetResolutionVertical < Screen.height)
        {
            ReassignTextureIfNeeded();
            camera.targetTexture = m_texture;
        }
        else camera.targetTexture = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ReassignTextureIfNeeded()
    {
        if (m_texture && m_texture.height == m_targetResolutionVertical) return;
        if (m_texture) m_texture.Release();
        var height = (int)m_targetResolutionVertical;
        m_texture = new RenderTexture(Screen.width * height / Screen.height, height, 24) { name = "UpscaledFrameBuffer" };
        m_texture.Create();
        foreach (var scaler in Resources.FindObjectsOfTypeAll<FrameBufferScaler>()) scaler.OnBufferCreated(m_texture);
    }
}

public sealed class FrameBufferScaler : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnBufferCreated(RenderTexture texture)
    {
        var image = GetComponent<UnityEngine.UI.RawImage>();
        if (image) image.texture = texture;
    }
}
