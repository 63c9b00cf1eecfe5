// Stand-in for the Unity player's loop: what the engine does each frame for the scripts in the scene
// (Update, LateUpdate, camera rendering with OnRenderImage, OnGUI once per queued input event and
// once for Repaint), the clock, scene loading and quitting. The host program drives it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace UnityEngine
{
    public static class Player
    {
        internal static readonly Stopwatch clock = Stopwatch.StartNew();
        static readonly Queue<Event> input = new Queue<Event>();
        static readonly Dictionary<Camera, RenderTexture[]> cameraTargets = new Dictionary<Camera, RenderTexture[]>();

        /// <summary>The controls of the last Repaint, in draw order.</summary>
        public static List<GuiControl> Drawn { get; private set; } = new List<GuiControl>();
        /// <summary>The window rect of the last Repaint; null when no window was drawn.</summary>
        public static Rect? Window { get; private set; }
        public static string Tooltip { get; private set; } = "";
        public static Vector2 Mouse { get; private set; }
        public static int Blits { get; internal set; }
        public static readonly List<string> OpenedUrls = new List<string>();

        /// <summary>Forgets every object and engine setting, as a fresh start of the game.</summary>
        public static void Reset()
        {
            Object.live.Clear();
            cameraTargets.Clear();
            input.Clear();
            Camera.onPreCull = null;
            SceneManagement.SceneManager.Reset();
            QualitySettings.Reset();
            RenderSettings.Reset();
            Shader.globalTextures.Clear();
            GUI.Reset();
            Time.unscaledTime = 0f; Time.unscaledDeltaTime = 0f; Time.frameCount = 0;
            Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false;
            Drawn = new List<GuiControl>(); Window = null; Tooltip = ""; Blits = 0; OpenedUrls.Clear();
        }

        /// <summary>Unloads every object not kept with DontDestroyOnLoad and the scene's render settings, builds the new scene, then raises sceneLoaded.</summary>
        public static void LoadScene(string name, Action build)
        {
            foreach (var go in Object.live.OfType<GameObject>().Where(g => !g.keepOnLoad).ToList()) Object.Destroy(go);
            RenderSettings.Reset(); // lighting and fog belong to the scene
            build();
            SceneManagement.SceneManager.RaiseLoaded(name);
        }

        // ---- input, delivered at the next frame's OnGUI ----

        public static void Key(KeyCode key, char character, bool control, bool command, bool shift)
        {
            foreach (var t in new[] { EventType.KeyDown, EventType.KeyUp })
                input.Enqueue(new Event(t) { keyCode = key, character = t == EventType.KeyDown ? character : '\0', control = control, command = command, shift = shift, screenMouse = Mouse });
        }

        /// <summary>A click on the control with this index in the last screen.</summary>
        public static void Click(int control) { input.Enqueue(new Event(EventType.MouseUp) { target = control, screenMouse = Mouse }); }

        /// <summary>Text typed into a field (which focuses it), or a value set on a slider.</summary>
        public static void Set(int control, string value) { input.Enqueue(new Event(EventType.MouseUp) { target = control, input = value, screenMouse = Mouse }); }

        public static void Hover(int control) { GUI.hovered = control; }

        public static void MouseEvent(EventType type, float x, float y)
        {
            Mouse = new Vector2(x, y);
            GUI.hovered = -1;
            input.Enqueue(new Event(type) { screenMouse = Mouse });
        }

        // ---- the frame ----

        static List<MonoBehaviour> Scripts()
        {
            return Object.live.OfType<MonoBehaviour>().Where(b => b.isActiveAndEnabled).ToList();
        }

        public static void Frame(float deltaTime)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            foreach (var b in Scripts()) if (b.isActiveAndEnabled) b.SendMessage("Update");
            foreach (var b in Scripts()) if (b.isActiveAndEnabled) b.SendMessage("LateUpdate");
            foreach (var cam in Camera.allCameras) Render(cam);
            while (input.Count > 0) GuiPass(input.Dequeue());
            var repaint = new Event(EventType.Repaint) { screenMouse = Mouse };
            GUI.windowRect = null;
            GuiPass(repaint);
            Drawn = GUI.record.OrderBy(c => c.Index).ToList();
            Window = GUI.windowRect;
            Tooltip = GUI.tooltip;
        }

        static void GuiPass(Event e)
        {
            Event.current = e;
            GUI.BeginPass();
            foreach (var b in Scripts()) { GUI.BeginCall(); b.SendMessage("OnGUI"); GUI.EndCall(); }
        }

        /// <summary>
        /// onPreCull, then the camera's image effects in component order, each writing the next one's
        /// source; a camera whose depth mode has Depth gets _CameraDepthTexture as a global texture.
        /// </summary>
        static void Render(Camera cam)
        {
            Camera.onPreCull?.Invoke(cam);
            RenderTexture[] rts;
            if (!cameraTargets.TryGetValue(cam, out rts))
                cameraTargets[cam] = rts = Enumerable.Range(0, 3).Select(i => new RenderTexture(Screen.width, Screen.height, 24, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear) { name = cam.name + (i == 2 ? " depth" : " target " + i) }).ToArray();
            Shader.SetGlobalTexture("_CameraDepthTexture", (cam.depthTextureMode & DepthTextureMode.Depth) != 0 ? rts[2] : null);
            int n = 0;
            foreach (var b in cam.gameObject.GetComponents().OfType<Behaviour>().Where(b => b.isActiveAndEnabled))
                if (b.SendMessage("OnRenderImage", rts[n % 2], rts[(n + 1) % 2])) n++;
        }

        public static void Quit()
        {
            foreach (var b in Scripts()) b.SendMessage("OnApplicationQuit");
        }
    }
}
