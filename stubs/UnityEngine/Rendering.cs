// Stand-in for the Unity engine's rendering side: cameras, lights, textures (no GPU: a texture is its
// size and a handle the native renderer can tell apart), Graphics.Blit, GL.IssuePluginEvent (calls
// the native render-event function), shader globals and scene loading.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Imitates Unity's rendering and scene types closely enough for the tests to drive cameras,
    /// lights, textures, shader globals, native render events and scene-load callbacks without a
    /// graphics device.
    /// </summary>
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, Direct3D12 = 18, Vulkan = 21 }
}

namespace UnityEngine
{
    [Flags]
    public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderTextureFormat { ARGB32 = 0, ARGBHalf = 2, RFloat = 14 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull;

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.1f;
        public float farClipPlane { get; set; } = 1000f;
        /// <summary>
        /// Read-only here and always the screen's width over its height, where Unity's aspect can
        /// also be set.
        /// </summary>
        public float aspect { get { return (float)Screen.width / Screen.height; } }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public DepthTextureMode depthTextureMode { get; set; }

        public static Camera[] allCameras
        {
            get { return Object.live.OfType<Camera>().Where(c => c.isActiveAndEnabled).ToArray(); }
        }

        public static Camera main { get { return allCameras.FirstOrDefault(c => c.gameObject.tag == "MainCamera"); } }

        /// <summary>Camera space looks down -Z; the stand-in's cameras are not rotated.</summary>
        public Matrix4x4 cameraToWorldMatrix { get { return Matrix4x4.Translate(transform.position) * Matrix4x4.Scale(new Vector3(1f, 1f, -1f)); } }
        public Matrix4x4 worldToCameraMatrix
        {
            get { var p = transform.position; return Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.Translate(new Vector3(-p.x, -p.y, -p.z)); }
        }

        public Matrix4x4 projectionMatrix
        {
            get
            {
                float f = 1f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad), n = nearClipPlane, fa = farClipPlane;
                var m = new Matrix4x4();
                m[0, 0] = f / aspect; m[1, 1] = f;
                m[2, 2] = -(fa + n) / (fa - n); m[2, 3] = -2f * fa * n / (fa - n);
                m[3, 2] = -1f;
                return m;
            }
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public Color color { get; set; } = Color.white;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
    }

    public class Texture : Object
    {
        static long nextHandle = 0x1000;
        readonly IntPtr handle = new IntPtr(nextHandle += 0x10);
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        /// <summary>A distinct handle for each texture, standing for the D3D11 resource pointer.</summary>
        public IntPtr GetNativeTexturePtr() { return handle; }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : this(width, height) { }

        /// <summary>
        /// SetPixel and both Apply overloads do nothing in this stub, where Unity writes the pixel
        /// and uploads the texture.
        /// </summary>
        public void SetPixel(int x, int y, Color color) { }
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        /// <summary>Decodes PNG or JPEG data and takes its size; false when the data is no image.</summary>
        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            try
            {
                var img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
                width = img.Width; height = img.Height;
                return true;
            }
            catch (Exception) { return false; }
        }
    }

    public sealed class RenderTexture : Texture
    {
        bool created;
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        { this.width = width; this.height = height; }
        public bool Create() { created = true; return true; }
        public bool IsCreated() { return created; }
        /// <summary>
        /// Create and Release only flip a flag here, where Unity allocates and frees the texture's
        /// GPU memory.
        /// </summary>
        public void Release() { created = false; }
    }

    public static class Graphics
    {
        /// <summary>Copies src into dst: with no pixels here, only counted for the state print-out.</summary>
        public static void Blit(Texture source, RenderTexture dest) { Player.Blits++; }
    }

    public static class GL
    {
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void RenderEvent(int eventId);

        /// <summary>Runs the native plugin's render-event function with the event id, as the render thread would.</summary>
        public static void IssuePluginEvent(IntPtr callback, int eventID)
        {
            if (callback == IntPtr.Zero) return;
            // Runs at once on the calling thread, where Unity queues the event for its render
            // thread.
            Marshal.GetDelegateForFunctionPointer<RenderEvent>(callback)(eventID);
        }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        internal static readonly Dictionary<int, Texture> globalTextures = new Dictionary<int, Texture>();

        public static int PropertyToID(string name)
        {
            lock (ids) { int id; if (!ids.TryGetValue(name, out id)) ids[name] = id = ids.Count + 1; return id; }
        }

        public static Texture GetGlobalTexture(int nameID) { Texture t; return globalTextures.TryGetValue(nameID, out t) ? t : null; }
        public static void SetGlobalTexture(string name, Texture value) { globalTextures[PropertyToID(name)] = value; }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        /// <summary>
        /// This stub always raises the event with LoadSceneMode.Single, unlike Unity, which passes
        /// the mode the scene was loaded with.
        /// </summary>
        public static event Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>Called by the player when a scene has been built.</summary>
        internal static void RaiseLoaded(string name) { sceneLoaded?.Invoke(new Scene { name = name }, LoadSceneMode.Single); }
        internal static void Reset() { sceneLoaded = null; }
    }
}
