// Stand-in for the Unity engine (UnityEngine, UI, LowLevel player loop): plain objects with only the
// members the plug-in calls, so its code runs outside the game. It draws nothing; time, screen and
// device facts are fields the host sets.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> All = new List<Object>();
        private static int _nextId;
        private readonly int _id = ++_nextId;
        internal bool Destroyed;
        public string name { get; set; } = "";
        public Object() { All.Add(this); }
        public int GetInstanceID() => _id;
        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.Destroyed;
        /// <summary>
        /// Destroy acts at once in this stub: it sends OnDestroy, marks and removes the object and
        /// its components in the same call. Unity waits until after the current Update loop.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (!o) return;
            if (o is MonoBehaviour b) b.SendMessage("OnDestroy");
            o.Destroyed = true;
            All.Remove(o);
            if (o is GameObject go) foreach (var c in go.Components.ToArray()) Destroy(c);
        }
        /// <summary>
        /// Does nothing in this stub, which has no scenes. Unity moves the object to a scene that
        /// is kept across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }
        /// <summary>
        /// Finds inactive objects too in this stub, unlike Unity, whose FindAnyObjectByType skips
        /// inactive objects by default.
        /// </summary>
        public static T FindAnyObjectByType<T>() where T : Object => All.OfType<T>().FirstOrDefault();
        public override string ToString() => name;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.All.OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        public int layer { get; set; }
        public bool activeSelf { get; private set; } = true;
        public Transform transform => (Transform)Components[0];
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            foreach (var type in components) if (type != typeof(RectTransform)) AddComponent(type);
        }
        /// <summary>
        /// Only sets the flag here. Unity also sends OnEnable or OnDisable to the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type) => Attach((Component)Activator.CreateInstance(type, true));
        private Component Attach(Component c)
        {
            c.gameObject = this;
            c.name = name;
            Components.Add(c);
            // the engine's message to a new behaviour
            if (c is MonoBehaviour) c.SendMessage("Awake");
            return c;
        }
        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            Collect(transform, includeInactive, result);
        }
        private static void Collect<T>(Transform t, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !t.gameObject.activeSelf) return;
            result.AddRange(t.gameObject.Components.OfType<T>());
            foreach (var child in t.Children) Collect(child, includeInactive, result);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.Components.OfType<T>().ToArray();
        public void GetComponents<T>(List<T> result) { result.Clear(); result.AddRange(GetComponents<T>()); }
        /// <summary>
        /// Calls the method on this one component only, unlike Unity's SendMessage, which reaches
        /// every MonoBehaviour on the GameObject.
        /// </summary>
        internal void SendMessage(string message, params object[] args)
        {
            for (var t = GetType(); t != null && t != typeof(Component); t = t.BaseType)
            {
                var m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, args.Select(a => a.GetType()).ToArray(), null);
                if (m != null) { m.Invoke(this, args); return; }
            }
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        /// <summary>
        /// Checks activeSelf, so an inactive parent does not count here. Unity uses
        /// activeInHierarchy.
        /// </summary>
        public bool isActiveAndEnabled => enabled && gameObject.activeSelf && this;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Started;
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;
        /// <summary>
        /// The position is stored as given and ignores the parent, unlike Unity, where the world
        /// position follows the parent's transform.
        /// </summary>
        public Vector3 position { get; set; }
        public Vector3 forward { get; set; } = new Vector3(0, 0, 1);
        /// <summary>
        /// up is always world up in this stub, whatever forward is. In Unity it follows the
        /// rotation.
        /// </summary>
        public Vector3 up => new Vector3(0, 1, 0);
        public Vector3 right => Vector3.Cross(up, forward).normalized;
        public Transform parent
        {
            get => _parent;
            set { _parent?.Children.Remove(this); _parent = value; value?.Children.Add(this); }
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 pivot { get; set; }
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
    }

    public enum KeyCode { None, Backspace = 8, Return = 13, Space = 32, F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>(), Down = new HashSet<KeyCode>();
        /// <summary>The host's key press, seen as down through the next frame.</summary>
        public static void Press(KeyCode key) => Pressed.Add(key);
        internal static void NextFrame() { Down.Clear(); Down.UnionWith(Pressed); Pressed.Clear(); }
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        /// <summary>
        /// Same as GetKeyDown in this stub: true only in the frame after Press. In Unity, GetKey
        /// stays true every frame the key is held.
        /// </summary>
        public static bool GetKey(KeyCode key) => Down.Contains(key);
    }

    public static class PlayerPrefs
    {
        /// <summary>
        /// Values live only in memory for the life of the process, unlike Unity, which writes
        /// PlayerPrefs to disk.
        /// </summary>
        private static readonly Dictionary<string, string> Values = new Dictionary<string, string>();
        public static void SetString(string key, string value) => Values[key] = value;
        public static string GetString(string key, string fallback) => Values.TryGetValue(key, out var v) ? v : fallback;
    }

    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    public struct RefreshRate { public uint numerator, denominator; public double value => (double)numerator / denominator; }

    public struct Resolution { public int width, height; public RefreshRate refreshRateRatio; }

    public static class Screen
    {
        public static int width { get; set; } = 2560;
        public static int height { get; set; } = 1440;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        public static RefreshRate refreshRate { get; set; } = new RefreshRate { numerator = 60000, denominator = 1001 };
        public static Resolution currentResolution => new Resolution { width = width, height = height, refreshRateRatio = refreshRate };
    }

    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Direct3D11;
        public static string graphicsDeviceName { get; set; } = "Stand-in GPU";
        public static bool usesReversedZBuffer => graphicsDeviceType != GraphicsDeviceType.OpenGLCore;
    }

    public static class Time
    {
        public static int frameCount { get; set; }
        public static float unscaledTime { get; set; }
        public static float realtimeSinceStartup { get; set; }
    }

    public static class Application
    {
        public static int targetFrameRate { get; set; } = -1;
        public static bool isFocused { get; set; } = true;
    }

    public static class QualitySettings { public static int vSyncCount { get; set; } = 1; }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1);
    }

    public struct Rect { public float x, y, width, height; public Rect(float x, float y, float w, float h) { this.x = x; this.y = y; width = w; height = h; } }

    public struct Bounds { public Vector3 center; }

    public static class Mathf
    {
        public const float Deg2Rad = (float)(Math.PI / 180);
        public static int Max(int a, int b) => Math.Max(a, b);
        /// <summary>
        /// An empty list throws here from Enumerable.Min, unlike Unity, which returns 0.
        /// </summary>
        public static int Min(params int[] values) => values.Min();
        public static float Abs(float v) => Math.Abs(v);
        public static float Log(float v, float b) => (float)Math.Log(v, b);
        public static int RoundToInt(float v) => (int)Math.Round(v, MidpointRounding.ToEven);
        public static int CeilToInt(float v) => (int)Math.Ceiling(v);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        /// <summary>
        /// Only an exactly zero vector is returned unchanged here. Unity returns the zero vector
        /// for any magnitude below 1e-5.
        /// </summary>
        public Vector3 normalized => magnitude > 0 ? this * (1 / magnitude) : this;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float f) => new Vector3(a.x * f, a.y * f, a.z * f);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static float Angle(Vector3 a, Vector3 b)
        {
            var d = a.magnitude * b.magnitude;
            return d == 0 ? 0 : (float)(Math.Acos(Math.Max(-1, Math.Min(1, Dot(a, b) / d))) * 180 / Math.PI);
        }
        public static implicit operator Vector3(Vector4 v) => new Vector3(v.x, v.y, v.z);
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public struct Matrix4x4
    {
        public float m00, m10, m20, m30, m01, m11, m21, m31, m02, m12, m22, m32, m03, m13, m23, m33;
        public float this[int row, int column]
        {
            get => this[row + column * 4];
            set => this[row + column * 4] = value;
        }
        private float this[int i]
        {
            get
            {
                switch (i)
                {
                    case 0: return m00; case 1: return m10; case 2: return m20; case 3: return m30;
                    case 4: return m01; case 5: return m11; case 6: return m21; case 7: return m31;
                    case 8: return m02; case 9: return m12; case 10: return m22; case 11: return m32;
                    // Any index outside 0 to 14 lands on m33 in this stub, unlike Unity, which
                    // throws IndexOutOfRangeException for indices outside 0 to 15.
                    case 12: return m03; case 13: return m13; case 14: return m23; default: return m33;
                }
            }
            set
            {
                switch (i)
                {
                    case 0: m00 = value; break; case 1: m10 = value; break; case 2: m20 = value; break; case 3: m30 = value; break;
                    case 4: m01 = value; break; case 5: m11 = value; break; case 6: m21 = value; break; case 7: m31 = value; break;
                    case 8: m02 = value; break; case 9: m12 = value; break; case 10: m22 = value; break; case 11: m32 = value; break;
                    case 12: m03 = value; break; case 13: m13 = value; break; case 14: m23 = value; break; default: m33 = value; break;
                }
            }
        }
        public static Matrix4x4 identity => new Matrix4x4 { m00 = 1, m11 = 1, m22 = 1, m33 = 1 };
        public Vector4 GetColumn(int c) => new Vector4(this[0, c], this[1, c], this[2, c], this[3, c]);
        public Vector4 GetRow(int r) => new Vector4(this[r, 0], this[r, 1], this[r, 2], this[r, 3]);
        public void SetColumn(int c, Vector4 v) { this[0, c] = v.x; this[1, c] = v.y; this[2, c] = v.z; this[3, c] = v.w; }
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            var m = new Matrix4x4();
            for (var r = 0; r < 4; r++)
                for (var c = 0; c < 4; c++)
                    for (var k = 0; k < 4; k++) m[r, c] += a[r, k] * b[k, c];
            return m;
        }
        public static Matrix4x4 Perspective(float fov, float aspect, float near, float far)
        {
            var f = 1f / (float)Math.Tan(fov * Mathf.Deg2Rad / 2);
            return new Matrix4x4 { m00 = f / aspect, m11 = f, m22 = (far + near) / (near - far), m23 = 2 * far * near / (near - far), m32 = -1 };
        }
        // Gauss-Jordan elimination with partial pivoting
        public Matrix4x4 inverse
        {
            get
            {
                var a = this;
                var inv = identity;
                for (var c = 0; c < 4; c++)
                {
                    var p = c;
                    for (var r = c + 1; r < 4; r++) if (Math.Abs(a[r, c]) > Math.Abs(a[p, c])) p = r;
                    if (a[p, c] == 0) return new Matrix4x4();
                    for (var k = 0; k < 4; k++)
                    {
                        var t = a[c, k]; a[c, k] = a[p, k]; a[p, k] = t;
                        t = inv[c, k]; inv[c, k] = inv[p, k]; inv[p, k] = t;
                    }
                    var d = a[c, c];
                    for (var k = 0; k < 4; k++) { a[c, k] /= d; inv[c, k] /= d; }
                    for (var r = 0; r < 4; r++)
                    {
                        if (r == c) continue;
                        var f = a[r, c];
                        for (var k = 0; k < 4; k++) { a[r, k] -= f * a[c, k]; inv[r, k] -= f * inv[c, k]; }
                    }
                }
                return inv;
            }
        }
    }

    public struct Plane
    {
        public Vector3 normal;
        public float distance;
        public float GetDistanceToPoint(Vector3 p) => Vector3.Dot(normal, p) + distance;
    }

    public static class GeometryUtility
    {
        // the planes of the camera's view volume, from the rows of projection × view
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes)
        {
            var m = camera.projectionMatrix * camera.cameraToWorldMatrix.inverse;
            Vector4 r0 = m.GetRow(0), r1 = m.GetRow(1), r2 = m.GetRow(2), r3 = m.GetRow(3);
            var rows = new[] { Add(r3, r0, 1), Add(r3, r0, -1), Add(r3, r1, 1), Add(r3, r1, -1), Add(r3, r2, 1), Add(r3, r2, -1) };
            for (var i = 0; i < 6; i++)
            {
                var n = new Vector3(rows[i].x, rows[i].y, rows[i].z);
                planes[i] = new Plane { normal = n * (1 / n.magnitude), distance = rows[i].w / n.magnitude };
            }
        }
        private static Vector4 Add(Vector4 a, Vector4 b, float s) => new Vector4(a.x + s * b.x, a.y + s * b.y, a.z + s * b.z, a.w + s * b.w);
    }

    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderTextureFormat { ARGB32, Depth, ARGBHalf, RGHalf = 13 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public class Texture : Object
    {
        private static long _nextPtr = 0x1000;
        internal IntPtr Native;
        public int width { get; protected set; }
        public int height { get; protected set; }
        public float mipMapBias { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public IntPtr GetNativeTexturePtr() => Native;
        internal void MakeNative() => Native = new IntPtr(_nextPtr += 0x100);
    }

    public sealed class Texture2D : Texture
    {
        public int mipmapCount { get; }
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            mipmapCount = (int)Math.Log(Math.Max(width, height), 2) + 1;
            MakeNative();
        }
    }

    public sealed class RenderTexture : Texture
    {
        public bool enableRandomWrite { get; set; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.ARGB32,
            RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default) { this.width = width; this.height = height; }
        public bool Create() { MakeNative(); return true; }
        public void Release() => Native = IntPtr.Zero;
        /// <summary>
        /// A new texture is made on every call here, unlike Unity, which reuses textures from a
        /// pool. ReleaseTemporary below destroys the texture instead of returning it to a pool.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depth = 0, RenderTextureFormat format = RenderTextureFormat.ARGB32,
            RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            var rt = new RenderTexture(width, height, depth, format, readWrite) { name = "temporary" };
            rt.Create();
            return rt;
        }
        public static void ReleaseTemporary(RenderTexture rt) { if (rt) { rt.Release(); Destroy(rt); } }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        private static readonly Dictionary<int, object> Globals = new Dictionary<int, object>();
        private static readonly Dictionary<string, Shader> Found = new Dictionary<string, Shader>();
        public bool isSupported => SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;
        private Shader(string name) { this.name = name; }
        /// <summary>
        /// A shader of any name is made and cached here, unlike Unity, where Find gives null for a
        /// shader it does not have.
        /// </summary>
        public static Shader Find(string name) => Found.TryGetValue(name, out var s) && s ? s : Found[name] = new Shader(name);
        internal static Shader Named(string name) => new Shader(name);
        public static int PropertyToID(string name) => Ids.TryGetValue(name, out var id) ? id : Ids[name] = Ids.Count + 1;
        private static T Global<T>(int id) => Globals.TryGetValue(id, out var v) && v is T t ? t : default;
        public static Vector4 GetGlobalVector(int id) => Global<Vector4>(id);
        public static void SetGlobalVector(int id, Vector4 v) => Globals[id] = v;
        public static float GetGlobalFloat(int id) => Global<float>(id);
        public static Texture GetGlobalTexture(int id) => Global<Texture>(id);
        public static void SetGlobalTexture(int id, Texture t) => Globals[id] = t;
        public static void SetGlobalTexture(string name, Texture t) => Globals[PropertyToID(name)] = t;
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<int, Texture> _textures = new Dictionary<int, Texture>();
        public Shader shader { get; set; }
        public bool enableInstancing { get; set; }
        public Material(Shader shader) { this.shader = shader; name = shader ? shader.name : ""; }
        public void SetTexture(string name, Texture t) => _textures[Shader.PropertyToID(name)] = t;
        public Texture GetTexture(int id) => _textures.TryGetValue(id, out var t) ? t : null;
        /// <summary>
        /// Lists only the textures set on this material, unlike Unity, which lists every texture
        /// property the shader declares.
        /// </summary>
        public void GetTexturePropertyNameIDs(List<int> ids) { ids.Clear(); ids.AddRange(_textures.Keys); }
        public void CopyPropertiesFromMaterial(Material m) { foreach (var p in m._textures) _textures[p.Key] = p.Value; }
    }

    public sealed class Mesh : Object { }

    public sealed class MaterialPropertyBlock { }

    public class Renderer : Component
    {
        public Material[] sharedMaterials { get; set; } = new Material[0];
        /// <summary>
        /// These bounds are only the transform's position as the center, with no size, unlike
        /// Unity's world-space box around the mesh.
        /// </summary>
        public Bounds bounds => new Bounds { center = transform.position };
        /// <summary>
        /// Settable in this stub. In Unity, isVisible is read-only and set by culling.
        /// </summary>
        public bool isVisible { get; set; } = true;
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class AssetBundle : Object
    {
        private static readonly HashSet<string> Loaded = new HashSet<string>();
        // as Unity: a bundle whose content is already loaded does not load again (null, and an error logged)
        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            var content = Convert.ToBase64String(binary);
            if (!Loaded.Add(content))
            {
                Console.WriteLine("[Error  :   Unity] The AssetBundle can't be loaded because another AssetBundle with the same files is already loaded.");
                return null;
            }
            return new AssetBundle();
        }
        // the stand-in holds no art: an asset is a shader named after it
        public T LoadAsset<T>(string name) where T : Object => typeof(T) == typeof(Shader) ? (T)(Object)Shader.Named(name) : null;
    }

    public static class Graphics
    {
        /// <summary>
        /// Copies nothing in this stub. Unity draws source into dest.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void ExecuteCommandBuffer(CommandBuffer buffer) => buffer.Execute();
        // the stand-in draws nothing; the call is the game's, and patches see it
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count,
            MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows, int layer, Camera camera,
            LightProbeUsage lightProbeUsage, LightProbeProxyVolume lightProbeProxyVolume) { }
    }

    public static class GL
    {
        /// <summary>
        /// Returns proj unchanged in this stub, unlike Unity, which adjusts it for the graphics
        /// API's depth range and, when rendering into a texture, for a flipped y.
        /// </summary>
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture) => proj;
    }

    public sealed class LightProbeProxyVolume : Behaviour { }

    public enum RenderingPath { UsePlayerSettings = -1, VertexLit, Forward, DeferredLighting, DeferredShading }
    public enum CameraClearFlags { Skybox = 1, SolidColor, Depth, Nothing }
    [Flags] public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreRender, onPostRender;
        private readonly Dictionary<CameraEvent, List<CommandBuffer>> _buffers = new Dictionary<CameraEvent, List<CommandBuffer>>();
        private Matrix4x4? _projection, _nonJittered;
        private RenderTexture _depth, _motion;
        public RenderTexture targetTexture { get; set; }
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.1f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public RenderingPath renderingPath { get; set; } = RenderingPath.Forward;
        /// <summary>
        /// Gives renderingPath as set, even UsePlayerSettings, unlike Unity, which reports the path
        /// the camera actually uses.
        /// </summary>
        public RenderingPath actualRenderingPath => renderingPath;
        public DepthTextureMode depthTextureMode { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;
        public bool useJitteredProjectionMatrixForTransparentRendering { get; set; }
        public int pixelWidth => targetTexture ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture ? targetTexture.height : Screen.height;
        public float aspect => (float)pixelWidth / pixelHeight;
        public Matrix4x4 projectionMatrix
        {
            get => _projection ?? Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
            set => _projection = value;
        }
        public Matrix4x4 nonJitteredProjectionMatrix { get => _nonJittered ?? projectionMatrix; set => _nonJittered = value; }
        public void ResetProjectionMatrix() { _projection = null; _nonJittered = null; }
        // camera space looks down -z, as in Unity
        public Matrix4x4 cameraToWorldMatrix
        {
            get
            {
                var t = transform;
                Vector3 r = t.right, u = Vector3.Cross(t.forward, r), b = -t.forward, p = t.position;
                var m = Matrix4x4.identity;
                m.SetColumn(0, new Vector4(r.x, r.y, r.z, 0));
                m.SetColumn(1, new Vector4(u.x, u.y, u.z, 0));
                m.SetColumn(2, new Vector4(b.x, b.y, b.z, 0));
                m.SetColumn(3, new Vector4(p.x, p.y, p.z, 1));
                return m;
            }
        }
        private List<CommandBuffer> At(CameraEvent e) => _buffers.TryGetValue(e, out var l) ? l : _buffers[e] = new List<CommandBuffer>();
        public void AddCommandBuffer(CameraEvent e, CommandBuffer buffer) => At(e).Add(buffer);
        public void RemoveCommandBuffer(CameraEvent e, CommandBuffer buffer) => At(e).Remove(buffer);
        public CommandBuffer[] GetCommandBuffers(CameraEvent e) => At(e).ToArray();
        private void Run(CameraEvent e) { foreach (var b in At(e).ToArray()) b.Execute(); }

        // one frame of this camera: culling, the command buffers at their stages, the image effects in
        // component order, then the post-render callbacks
        public void Render()
        {
            foreach (var b in GetComponents<MonoBehaviour>()) if (b.isActiveAndEnabled) b.SendMessage("OnPreCull");
            onPreRender?.Invoke(this);
            Run(CameraEvent.BeforeForwardAlpha);
            if ((depthTextureMode & DepthTextureMode.Depth) != 0)
                Shader.SetGlobalTexture("_CameraDepthTexture", _depth = Sized(_depth, "depth"));
            if ((depthTextureMode & DepthTextureMode.MotionVectors) != 0)
                Shader.SetGlobalTexture("_CameraMotionVectorsTexture", _motion = Sized(_motion, "motion vectors"));
            Run(CameraEvent.BeforeImageEffects);
            var effects = GetComponents<MonoBehaviour>().Where(b => b.isActiveAndEnabled && OnRenderImage(b) != null).ToList();
            var source = RenderTexture.GetTemporary(pixelWidth, pixelHeight);
            for (var i = 0; i < effects.Count; i++)
            {
                var dest = i == effects.Count - 1 ? targetTexture : RenderTexture.GetTemporary(pixelWidth, pixelHeight);
                OnRenderImage(effects[i]).Invoke(effects[i], new object[] { source, dest });
                RenderTexture.ReleaseTemporary(source);
                source = dest;
            }
            if (source != targetTexture) RenderTexture.ReleaseTemporary(source);
            Run(CameraEvent.AfterEverything);
            onPostRender?.Invoke(this);
        }
        private static MethodInfo OnRenderImage(MonoBehaviour b) => b.GetType().GetMethod("OnRenderImage",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(RenderTexture), typeof(RenderTexture) }, null);
        private RenderTexture Sized(RenderTexture rt, string what)
        {
            if (rt && rt.width == pixelWidth && rt.height == pixelHeight) return rt;
            rt = new RenderTexture(pixelWidth, pixelHeight, 24) { name = name + " " + what };
            rt.Create();
            return rt;
        }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public sealed class CanvasGroup : Behaviour { public float alpha { get; set; } = 1f; }
}

namespace UnityEngine.UI
{
    public sealed class RawImage : Behaviour
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; }
        public Canvas canvas
        {
            get
            {
                for (var t = transform; t != null; t = t.parent)
                    if (t.GetComponent<Canvas>() is Canvas c) return c;
                return null;
            }
        }
    }
}

namespace UnityEngine.LowLevel
{
    public struct PlayerLoopSystem
    {
        public delegate void UpdateFunction();
        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;
    }

    public static class PlayerLoop
    {
        private static PlayerLoopSystem? _current;
        public static PlayerLoopSystem GetCurrentPlayerLoop() => Copy(_current ?? GetDefaultPlayerLoop());
        public static void SetPlayerLoop(PlayerLoopSystem loop) => _current = Copy(loop);
        private static PlayerLoopSystem Copy(PlayerLoopSystem s)
        {
            s.subSystemList = s.subSystemList?.Select(Copy).ToArray();
            return s;
        }
        // the engine's own steps: time, the behaviours' Start and Update, and rendering the cameras
        public static PlayerLoopSystem GetDefaultPlayerLoop() => new PlayerLoopSystem
        {
            subSystemList = new[]
            {
                System<UnityEngine.PlayerLoop.TimeUpdate>(Step<UnityEngine.PlayerLoop.TimeUpdate.WaitForLastPresentationAndUpdateTime>(AdvanceTime)),
                System<UnityEngine.PlayerLoop.Initialization>(),
                System<UnityEngine.PlayerLoop.Update>(Step<UnityEngine.PlayerLoop.Update.ScriptRunBehaviourUpdate>(RunUpdate)),
                System<UnityEngine.PlayerLoop.PostLateUpdate>(Step<UnityEngine.PlayerLoop.PostLateUpdate.FinishFrameRendering>(RenderCameras)),
            },
        };
        private static PlayerLoopSystem System<T>(params PlayerLoopSystem[] steps) => new PlayerLoopSystem { type = typeof(T), subSystemList = steps };
        private static PlayerLoopSystem Step<T>(PlayerLoopSystem.UpdateFunction f) => new PlayerLoopSystem { type = typeof(T), updateDelegate = f };
        /// <summary>
        /// Each frame adds a fixed 1/60 second to both clocks, unlike Unity, where
        /// realtimeSinceStartup follows the real clock.
        /// </summary>
        private static void AdvanceTime()
        {
            Time.frameCount++;
            Time.unscaledTime += 1f / 60;
            Time.realtimeSinceStartup += 1f / 60;
            Input.NextFrame();
        }
        private static void RunUpdate()
        {
            foreach (var b in Object.All.OfType<MonoBehaviour>().ToArray())
            {
                if (!b.isActiveAndEnabled) continue;
                if (!b.Started) { b.Started = true; b.SendMessage("Start"); }
                b.SendMessage("Update");
            }
        }
        private static void RenderCameras()
        {
            foreach (var c in Object.All.OfType<Camera>().Where(c => c.isActiveAndEnabled).OrderBy(c => c.depth).ToArray()) c.Render();
        }
    }
}

namespace UnityEngine.PlayerLoop
{
    public struct TimeUpdate { public struct WaitForLastPresentationAndUpdateTime { } }
    public struct Initialization { }
    public struct Update { public struct ScriptRunBehaviourUpdate { } }
    public struct PostLateUpdate { public struct FinishFrameRendering { } }
}
