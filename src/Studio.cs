/*
 * Applies user HLSL effects to a game camera through a native DirectX 11 renderer, and manages the
 * effect stack, presets and the saved setup around it. Setup must run first: it sets the static I,
 * binds config, creates the user folders, loads the native library and the shader library, then
 * restores the last setup. Each Update marks which library assets are wanted, ticks the modules,
 * finds the target camera and saves changes at a limited rate. StudioCamera's OnRenderImage hands
 * every frame of its camera to Process. Process copies the image, and depth when needed, into
 * textures, fills a 96-float globals block and queues every pass of every active effect. A plugin
 * event then runs them, and the result is blitted to the output. Presets and the saved setup share
 * CaptureState and ApplyPreset through JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Rendering;

namespace ShaderStudio
{
    /// <summary>
    /// FindCamera attaches this to the target camera; it forwards every rendered frame of its own
    /// camera to Studio.Process, which passes frames from any other camera through unchanged.
    /// </summary>
    [RequireComponent(typeof(Camera))]
    public class StudioCamera : MonoBehaviour
    {
        private Camera cam;
        void Awake() { cam = GetComponent<Camera>(); }

        void OnRenderImage(RenderTexture src, RenderTexture dst)
        {
            var s = Studio.I;
            // Until Setup has assigned Studio.I, frames pass straight through.
            if (s == null) { Graphics.Blit(src, dst); return; }
            try { s.Process(cam, src, dst); }
            catch (Exception e)
            {
                // LogProcessError logs only the first failure, and the blit below still fills dst
                // so the screen keeps the game image.
                s.LogProcessError(e);
                Graphics.Blit(src, dst); // fail safe: never leave black
            }
        }
    }

    public class Studio : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Setup and read by StudioCamera on every rendered frame; null before that.
        /// </summary>
        public static Studio I;

        // ---------------------------------------------------------------- config
        public ConfigEntry<KeyCode> MenuKey;
        public ConfigEntry<KeyCode> ToggleKey;
        public ConfigEntry<float> UIScale;
        public ConfigEntry<bool> FlipY;
        public ConfigEntry<bool> EffectsOn;
        public ConfigEntry<bool> LockInputWhileOpen;
        /// <summary>
        /// When empty or when no enabled camera has this name, FindCamera falls back to
        /// Camera.main.
        /// </summary>
        public ConfigEntry<string> TargetCameraName;
        public ConfigEntry<int> EditorFontSize;

        public string PluginDir;
        public string ConfigDir;
        public string UserShaderDir;
        public string UserPresetDir;
        public string BuiltInShaderDir;
        public string BuiltInPresetDir;
        public string StatePath;

        // ---------------------------------------------------------------- modules
        public readonly Library Lib = new Library();
        public RenderingTweaks Rendering;
        public UnityFxController UnityFx;
        public StudioUI UI;

        // ---------------------------------------------------------------- state
        public readonly List<EffectInstance> Stack = new List<EffectInstance>();
        public readonly List<PresetData> Presets = new List<PresetData>();
        public bool MenuOpen;
        public bool Dirty;
        public string EditorAssetId;

        // ---------------------------------------------------------------- native
        public bool NativeOk;
        public bool NativeFailed;
        public string NativeStatus = "Waiting for the first frame...";
        public readonly List<string> NativeLog = new List<string>();
        /// <summary>
        /// Frame id handed to SS_EndFrame and to the plugin event; it starts at 1 and goes back to
        /// 1 after reaching 1 &lt;&lt; 30, so it stays positive.
        /// </summary>
        private int serial = 1;
        private RenderTexture inRT;
        private RenderTexture outRT;
        private RenderTexture depthRT;
        /// <summary>
        /// Native texture pointers that EnsureRT keeps alongside inRT, outRT and depthRT; they are
        /// refreshed only when the matching texture is recreated.
        /// </summary>
        private IntPtr inPtr, outPtr, depthPtr;
        private IntPtr renderFunc;
        /// <summary>
        /// Layout filled by FillGlobals: 0-15 time, size, depth and frustum values, 16-79 four
        /// column-major matrices, 80-87 camera position and flags, 88-95 sun direction and colour.
        /// </summary>
        private readonly float[] globals = new float[96];
        /// <summary>
        /// Cleared on a camera change so the first frame uses the current view-projection as its
        /// own previous one.
        /// </summary>
        private bool havePrev;
        private Matrix4x4 prevViewProj = Matrix4x4.identity;

        // ---------------------------------------------------------------- camera
        public Camera TargetCamera;
        private Camera depthModeCam;
        /// <summary>
        /// Set only when this class turned on the Depth flag, so only a flag it added is ever
        /// removed, and only from depthModeCam.
        /// </summary>
        private bool weAddedDepth;
        private Light sun;
        private float nextSunSearch;
        /// <summary>
        /// Earliest time of the next debounced save in Update.
        /// </summary>
        private float nextSave;
        private bool loggedProcessError;
        public float LastFrameMs;

        private static readonly int DepthTexId = Shader.PropertyToID("_CameraDepthTexture");

        /// <summary>
        /// Order matters: the prelude is needed by the starter files and Lib.Init, and renderFunc
        /// exists only if the native library loaded. LoadState comes last because ApplyPreset uses
        /// Lib, Rendering, UnityFx and UI.
        /// </summary>
        public void Setup(ConfigFile cfg, string pluginDir)
        {
            I = this;
            MenuKey = cfg.Bind("Hotkeys", "OpenMenu", KeyCode.F8, "Opens / closes the Shader Studio menu.");
            ToggleKey = cfg.Bind("Hotkeys", "ToggleEffects", KeyCode.F9, "Turns all custom shader effects on/off (quick before/after).");
            UIScale = cfg.Bind("Interface", "UIScale", 1f, new ConfigDescription("Menu size multiplier.", new AcceptableValueRange<float>(0.6f, 2.5f)));
            EditorFontSize = cfg.Bind("Interface", "EditorFontSize", 15, "Code editor font size.");
            LockInputWhileOpen = cfg.Bind("Interface", "LockPlayerWhileMenuOpen", true, "Stops the player from moving/looking around while the menu is open.");
            EffectsOn = cfg.Bind("Rendering", "EffectsEnabled", true, "Master switch for custom shader effects.");
            FlipY = cfg.Bind("Rendering", "FlipY", false, "Flip the vertical image axis for shaders (only if effects look upside down).");
            TargetCameraName = cfg.Bind("Rendering", "TargetCamera", "", "Camera to apply effects to. Empty = the main camera.");

            PluginDir = pluginDir;
            ConfigDir = Path.Combine(Paths.ConfigPath, "ShaderStudio");
            UserShaderDir = Path.Combine(ConfigDir, "shaders");
            UserPresetDir = Path.Combine(ConfigDir, "presets");
            BuiltInShaderDir = Path.Combine(PluginDir, "shaders");
            BuiltInPresetDir = Path.Combine(PluginDir, "presets");
            StatePath = Path.Combine(ConfigDir, "current_setup.json");
            Directory.CreateDirectory(UserShaderDir);
            Directory.CreateDirectory(UserPresetDir);

            var prelude = LoadPrelude();
            WriteStarterFiles(prelude);

            // On failure NativeFailed stays set, so Process never starts the native renderer; the
            // other modules are still created and ticked.
            if (!Native.Load(PluginDir))
            {
                NativeFailed = true;
                NativeStatus = Native.LoadError;
                Plugin.Log.LogError(NativeStatus);
            }
            else
            {
                renderFunc = Native.SS_GetRenderEventFunc();
            }

            Lib.Init(BuiltInShaderDir, UserShaderDir, prelude);
            Rendering = new RenderingTweaks();
            UnityFx = new UnityFxController();
            UI = new StudioUI(this);
            LoadPresetList();
            LoadState();

            // Resolved by assembly-qualified name; if the type is absent the reflection members
            // stay null and SetMenuOpen skips input locking.
            var gtype = Type.GetType("CL_GameManager, Assembly-CSharp");
            if (gtype != null)
            {
                gManField = gtype.GetField("gMan", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                lockInputField = gtype.GetField("lockPlayerInput", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                showCursorProp = gtype.GetProperty("showCursor", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            }
        }

        /// <summary>
        /// Reads the prelude embedded in this assembly as text.
        /// </summary>
        private string LoadPrelude()
        {
            using (var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("ShaderStudio.Prelude.hlsl"))
            using (var r = new StreamReader(s)) return r.ReadToEnd();
        }

        /// <summary>
        /// The API reference is overwritten every launch, while the starter shader and README are
        /// written only when missing, so user edits to them survive. Any I/O error is logged as a
        /// warning and does not stop Setup.
        /// </summary>
        private void WriteStarterFiles(string prelude)
        {
            try
            {
                // Always-current API reference in the user folder
                File.WriteAllText(Path.Combine(UserShaderDir, "API_REFERENCE.hlsl"),
                    "// This file is regenerated every launch. It shows everything your shaders can use.\n"
                    + "// (Files starting with _ and this file are not loaded as effects.)\n\n" + prelude);

                var starter = Path.Combine(UserShaderDir, "my_first_shader.hlsl");
                if (!File.Exists(starter))
                    File.WriteAllText(starter, ShaderDef.NewShaderTemplate("My First Shader"));

                var readme = Path.Combine(ConfigDir, "README.txt");
                if (!File.Exists(readme))
                    File.WriteAllText(readme,
                        "Shader Studio user folder\n\n"
                        + "shaders/  - your .hlsl effects (hot-reloaded while the game runs)\n"
                        + "presets/  - your saved presets (.json)\n"
                        + "current_setup.json - the stack you had last time\n\n"
                        + "See shaders/API_REFERENCE.hlsl for every function and value you can use.\n");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Could not write starter files: " + e.Message); }
        }

        // ---------------------------------------------------------------- frame
        void Update()
        {
            // Checked every frame until it trips; after NativeFailed is set, native shaders stay
            // off for the rest of the session.
            if (!NativeFailed && SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Direct3D11)
            {
                NativeFailed = true;
                NativeStatus = "Custom shaders need DirectX 11, but the game is running on "
                    + SystemInfo.graphicsDeviceType + ". Add  -force-d3d11  to White Knuckle's "
                    + "Steam launch options. (Unity FX and Rendering tabs still work.)";
                Plugin.Log.LogWarning(NativeStatus);
            }
            // All Wanted flags are cleared and then set again for every asset in the stack plus
            // the one open in the editor, so Lib.Tick below sees the complete current set.
            foreach (var a in Lib.Assets.Values) a.Wanted = false;
            foreach (var inst in Stack)
            {
                var a = Lib.Get(inst.AssetId);
                if (a != null) a.Wanted = true;
            }
            var edit = Lib.Get(EditorAssetId);
            if (edit != null) edit.Wanted = true;

            Lib.Tick(NativeOk);
            PumpNativeLog();
            FindCamera();
            Rendering.Tick(TargetCamera);
            UnityFx.Tick(TargetCamera);

            // Update and LateUpdate both force the cursor free while the menu is open.
            if (MenuOpen)
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
            // At most one save per 1.5 seconds: if Dirty is set at t=10.0 with nextSave 0, it
            // saves at once and sets nextSave to 11.5, and a change at 10.2 waits until after
            // 11.5.
            if (Dirty && Time.unscaledTime > nextSave)
            {
                SaveState();
                Dirty = false;
                nextSave = Time.unscaledTime + 1.5f;
            }
        }

        /// <summary>
        /// LateUpdate repeats the cursor override from Update.
        /// </summary>
        void LateUpdate()
        {
            // Re-assert after the game's own cursor code, every frame the menu is open
            if (MenuOpen) { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }
        }

        /// <summary>
        /// Saves on quit whether or not Dirty is set.
        /// </summary>
        void OnApplicationQuit() { SaveState(); }

        // ---------------------------------------------------------------- UI + input
        void OnGUI()
        {
            // OnGUI runs several times per frame and key repeat sends repeated KeyDown events, so
            // the held flags make each press toggle only once; ev.Use consumes the key for other
            // GUI code.
            var ev = Event.current;
            if (ev.type == EventType.KeyDown && ev.keyCode == MenuKey.Value)
            {
                if (!menuKeyHeld) SetMenuOpen(!MenuOpen);
                menuKeyHeld = true;
                ev.Use();
            }
            else if (ev.type == EventType.KeyUp && ev.keyCode == MenuKey.Value) menuKeyHeld = false;

            if (ev.type == EventType.KeyDown && ev.keyCode == ToggleKey.Value)
            {
                if (!toggleKeyHeld) EffectsOn.Value = !EffectsOn.Value;
                toggleKeyHeld = true;
                ev.Use();
            }
            else if (ev.type == EventType.KeyUp && ev.keyCode == ToggleKey.Value) toggleKeyHeld = false;

            if (MenuOpen) UI.Draw();
        }

        /// <summary>
        /// Set on KeyDown and cleared on KeyUp of the matching hotkey.
        /// </summary>
        private bool menuKeyHeld, toggleKeyHeld;

        /// <summary>
        /// Does nothing when the state does not change, so the remembered cursor and input values
        /// are captured once per open. On open it sets the game's lockPlayerInput only if it was
        /// false and records that in weLockedInput, so closing unlocks only what this code locked.
        /// Reflection errors are swallowed and the defaults kept.
        /// </summary>
        public void SetMenuOpen(bool open)
        {
            if (open == MenuOpen) return;
            MenuOpen = open;
            // Freeze the player's movement/camera while editing, using the game's own
            // lockPlayerInput flag (restored on close).
            object gman = null;
            // gMan is read fresh on every call; if reading fails, gman stays null and the lock
            // steps are skipped.
            try { gman = gManField != null ? gManField.GetValue(null) : null; }
            catch { }
            if (open)
            {
                prevLock = Cursor.lockState;
                prevVisible = Cursor.visible;
                if (LockInputWhileOpen.Value && gman != null && lockInputField != null)
                {
                    try
                    {
                        var cur = (bool)lockInputField.GetValue(gman);
                        if (!cur) { lockInputField.SetValue(gman, true); weLockedInput = true; }
                        if (showCursorProp != null)
                        {
                            prevShowCursor = (bool)showCursorProp.GetValue(null, null);
                            showCursorProp.SetValue(null, true, null);
                            weSetCursor = true;
                        }
                    }
                    catch { /* keep defaults */ }
                }
            }
            else
            {
                try
                {
                    if (weLockedInput && gman != null && lockInputField != null) lockInputField.SetValue(gman, false);
                    if (showCursorProp != null && weSetCursor)
                        showCursorProp.SetValue(null, prevShowCursor, null);
                }
                catch { }
                // The flags are cleared so the next open starts from the game's state at that
                // time.
                weLockedInput = weSetCursor = false;
                Cursor.lockState = prevLock;
                Cursor.visible = prevVisible;
                // Closing the menu writes the setup right away, without waiting for the Dirty
                // debounce.
                SaveState();
            }
        }

        // Game has no public API for its input-lock flags, so reach in once.
        private System.Reflection.FieldInfo gManField, lockInputField;
        private System.Reflection.PropertyInfo showCursorProp;
        /// <summary>
        /// Record which game flags this class changed and the showCursor value it replaced.
        /// </summary>
        private bool weLockedInput, prevShowCursor, weSetCursor;
        private CursorLockMode prevLock;
        private bool prevVisible;

        // ---------------------------------------------------------------- native log
        private void PumpNativeLog()
        {
            if (!Native.Loaded) return;
            var s = Native.PopLog();
            if (string.IsNullOrEmpty(s)) return;
            foreach (var line in s.Split('\n'))
            {
                if (line.Trim().Length == 0) continue;
                Plugin.Log.LogInfo("[native] " + line);
                NativeLog.Add(line);
            }
            while (NativeLog.Count > 60) NativeLog.RemoveAt(0);
        }

        /// <summary>
        /// Uses the first enabled camera whose name matches, else Camera.main; with neither,
        /// nothing changes this frame. On a switch it removes the depth flag it added to the old
        /// camera and resets motion history. StudioCamera is added to the current camera whenever
        /// it is missing.
        /// </summary>
        private void FindCamera()
        {
            Camera cam = null;
            var n = TargetCameraName.Value;
            if (!string.IsNullOrEmpty(n))
            {
                foreach (var c in Camera.allCameras)
                    if (c.name == n) { cam = c; break; }
            }
            if (cam == null) cam = Camera.main;
            if (cam == null) return;                       // try again next frame
            if (cam != TargetCamera)
            {
                // Only a Depth flag this class added is removed; flags the game set itself are
                // left alone.
                if (depthModeCam != null && weAddedDepth)
                {
                    // Give back the depth-texture flag on the camera we changed
                    depthModeCam.depthTextureMode &= ~DepthTextureMode.Depth;
                    weAddedDepth = false;
                    depthModeCam = null;
                }
                TargetCamera = cam;
                havePrev = false;
            }
            if (cam.GetComponent<StudioCamera>() == null) cam.gameObject.AddComponent<StudioCamera>();
        }

        // ---------------------------------------------------------------- render
        public List<EffectInstance> ActiveInstances()
        {
            var list = new List<EffectInstance>();
            if (!EffectsOn.Value) return list;
            foreach (var inst in Stack)
            {
                if (!inst.Enabled || inst.Mix <= 0f) continue;
                var a = Lib.Get(inst.AssetId);
                if (a == null || !a.Ready) continue;
                list.Add(inst);
            }
            return list;
        }

        /// <summary>
        /// Recreates the texture when it is missing, its size differs or it is no longer created.
        /// The old one is released and destroyed, and ptr is refreshed. The result is linear, has
        /// no mips and no depth buffer, and uses bilinear clamp sampling.
        /// </summary>
        private static void EnsureRT(ref RenderTexture rt, ref IntPtr ptr, int w, int h, RenderTextureFormat fmt, string name)
        {
            if (rt == null || rt.width != w || rt.height != h || !rt.IsCreated())
            {
                if (rt != null) { rt.Release(); UnityEngine.Object.Destroy(rt); }
                rt = new RenderTexture(w, h, 0, fmt, RenderTextureReadWrite.Linear)
                {
                    name = name, useMipMap = false, autoGenerateMips = false,
                    filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp
                };
                rt.Create();
                ptr = rt.GetNativeTexturePtr();
            }
        }

        public void Process(Camera cam, RenderTexture src, RenderTexture dst)
        {
            // Only the target camera gets effects; for any other camera active stays null and the
            // frame is passed through.
            var active = cam == TargetCamera && !NativeFailed && Native.Loaded ? ActiveInstances() : null;
            bool needDepth = false;
            if (active != null)
                foreach (var i in active)
                    if (Lib.Get(i.AssetId).Def.UsesDepth) { needDepth = true; break; }

            UpdateDepthMode(cam, needDepth);

            // Late init: the graphics device is now certainly live
            if (!NativeOk && !NativeFailed && Native.Loaded && cam == TargetCamera)
            {
                EnsureRT(ref inRT, ref inPtr, src.width, src.height, RenderTextureFormat.ARGBHalf, "SS_In");
                if (Native.SS_Init(inPtr) == 1)
                {
                    NativeOk = true;
                    NativeStatus = "DirectX 11 shader compiler ready.";
                }
                else
                {
                    NativeFailed = true;
                    NativeStatus = "Native renderer failed to start: " + Native.PopLog();
                    Plugin.Log.LogError(NativeStatus);
                }
            }

            if (active == null || active.Count == 0 || !NativeOk)
            {
                Graphics.Blit(src, dst);
                return;
            }

            float t0 = Time.realtimeSinceStartup;
            int w = src.width, h = src.height;
            EnsureRT(ref inRT, ref inPtr, w, h, RenderTextureFormat.ARGBHalf, "SS_In");
            EnsureRT(ref outRT, ref outPtr, w, h, RenderTextureFormat.ARGBHalf, "SS_Out");

            // Native renderer reads the game's linear image as a raw shader resource
            Graphics.Blit(src, inRT);

            // If no global depth texture is set, depth stays unbound: the native side receives
            // IntPtr.Zero and g[84] is 0.
            bool depthBound = false;
            if (needDepth)
            {
                var depth = Shader.GetGlobalTexture(DepthTexId);
                if (depth != null)
                {
                    EnsureRT(ref depthRT, ref depthPtr, w, h, RenderTextureFormat.RFloat, "SS_Depth");
                    Graphics.Blit(depth, depthRT);
                    depthBound = true;
                }
            }

            FillGlobals(cam, w, h, depthBound);
            // The whole globals array is passed with its length.
            Native.SS_BeginFrame(inPtr, outPtr, depthBound ? depthPtr : IntPtr.Zero, w, h, globals, globals.Length);

            foreach (var inst in active)
            {
                var a = Lib.Get(inst.AssetId);
                var def = a.Def;
                // Every texture slot is set for each effect, with IntPtr.Zero where the asset has
                // no texture in that slot.
                for (int t = 0; t < ShaderDef.MaxTextures; t++)
                    Native.SS_SetUserTexture(t, a.Textures[t] != null ? a.TexturePtrs[t] : IntPtr.Zero);

                var parameters = inst.Pack(def);
                for (int p = 0; p < def.Passes.Count; p++)
                {
                    // The final pass always renders at full size; other passes scale by their own
                    // factor with a 1-pixel minimum. At 1920x1080 with Scale 0.5 that is 960x540;
                    // with Scale 0.0001 it is 1x1.
                    bool final = def.IsFinalPass(p);
                    float s = final ? 1f : def.Passes[p].Scale;
                    int pw = Mathf.Max(1, Mathf.RoundToInt(w * s));
                    int ph = Mathf.Max(1, Mathf.RoundToInt(h * s));
                    // ActiveInstances has already removed Mix at or below 0; the clamp caps values
                    // above 1.
                    Native.SS_AddPass(a.Programs[p], pw, ph, final ? 1 : 0,
                        Mathf.Clamp(inst.Mix, 0f, 1f), parameters, parameters.Length);
                }
            }

            // The frame is closed under serial, then GL.IssuePluginEvent runs the native render
            // function on Unity's render thread with the same id.
            Native.SS_EndFrame(serial);
            GL.IssuePluginEvent(renderFunc, serial);
            serial = serial >= 1 << 30 ? 1 : serial + 1;

            // LastFrameMs is the wall-clock time spent in this method after the pass-through
            // check.
            Graphics.Blit(outRT, dst);
            LastFrameMs = (Time.realtimeSinceStartup - t0) * 1000f;
        }

        /// <summary>
        /// Adds the Depth flag only when the camera lacks it and records that; it removes the flag
        /// only when this class added it to this same camera.
        /// </summary>
        private void UpdateDepthMode(Camera cam, bool need)
        {
            if (need && (cam.depthTextureMode & DepthTextureMode.Depth) == 0)
            {
                cam.depthTextureMode |= DepthTextureMode.Depth;
                weAddedDepth = true;
                depthModeCam = cam;
            }
            else if (!need && weAddedDepth && depthModeCam == cam)
            {
                cam.depthTextureMode &= ~DepthTextureMode.Depth;
                weAddedDepth = false;
                depthModeCam = null;
            }
        }

        // HLSL mul(M, v) with column vectors: M[r][c] = matrix[c*4 + r]
        private static void PutMatrix(float[] g, int o, Matrix4x4 m)
        {
            for (int c = 0; c < 4; c++)
                for (int r = 0; r < 4; r++)
                    g[o + c * 4 + r] = m[r, c];
        }

        /// <summary>
        /// Fills the globals block for the current frame; it runs once per processed frame and
        /// moves prevViewProj forward, so calling it twice in a frame would make both matrices
        /// equal.
        /// </summary>
        private void FillGlobals(Camera cam, int w, int h, bool hasDepth)
        {
            var g = globals;
            g[0] = Time.unscaledTime;
            g[1] = Time.unscaledDeltaTime;
            g[2] = Time.frameCount;
            g[3] = UnityEngine.Random.value;
            g[4] = w; g[5] = h;
            g[6] = 1f / w; g[7] = 1f / h;

            float near = cam.nearClipPlane, far = cam.farClipPlane;
            float zb, zs;
            // Same form as Unity's _ZBufferParams: with near 0.1 and far 1000, far/near is 10000,
            // giving x=-9999 and y=10000, or x=9999 and y=1 with reversed Z. Slots 10 and 11 are
            // those values divided by far.
            if (SystemInfo.usesReversedZBuffer) { zb = -1f + far / near; zs = 1f; }
            else { zb = 1f - far / near; zs = far / near; }
            g[8] = zb; g[9] = zs; g[10] = zb / far; g[11] = zs / far;

            // Tangent of half the vertical FOV: 90 degrees gives 1, so with a 16:9 aspect g[12] is
            // about 1.778 and g[13] is 1.
            float th = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            g[12] = th * cam.aspect; g[13] = th; g[14] = near; g[15] = far;

            // The matrices go in column-major order: camera-to-world at 16, world-to-camera at 32,
            // view-projection at 48 and last frame's view-projection at 64.
            PutMatrix(g, 16, cam.cameraToWorldMatrix);
            PutMatrix(g, 32, cam.worldToCameraMatrix);
            var viewProj = cam.projectionMatrix * cam.worldToCameraMatrix;
            PutMatrix(g, 48, viewProj);
            // With no history, after startup or a camera switch, the previous matrix equals the
            // current one.
            PutMatrix(g, 64, havePrev ? prevViewProj : viewProj);
            prevViewProj = viewProj;
            havePrev = true;

            var p = cam.transform.position;
            // Slot 83 and slot 87 are set to 0; slots 84-86 are 1/0 flags for bound depth, linear
            // colour space and FlipY.
            g[80] = p.x; g[81] = p.y; g[82] = p.z; g[83] = 0;
            g[84] = hasDepth ? 1 : 0;
            g[85] = QualitySettings.activeColorSpace == ColorSpace.Linear ? 1 : 0;
            g[86] = FlipY.Value ? 1 : 0;
            g[87] = 0;

            FindSun();
            if (sun != null)
            {
                var d = sun.transform.forward;                 // direction light travels
                // Colour is scaled by intensity, and w=1 marks a real sun.
                var c = sun.color * sun.intensity;
                g[88] = d.x; g[89] = d.y; g[90] = d.z; g[91] = 1;
                g[92] = c.r; g[93] = c.g; g[94] = c.b; g[95] = 1;
            }
            else
            {
                // With no directional light found, a fixed normalized direction and white colour
                // are used, and w=0 tells shaders this is not a real sun.
                var d = new Vector3(-0.35f, -1f, -0.25f).normalized;
                g[88] = d.x; g[89] = d.y; g[90] = d.z; g[91] = 0;
                g[92] = 1; g[93] = 1; g[94] = 1; g[95] = 0;    // w = no sun found
            }
        }

        /// <summary>
        /// Rescans at most every 2 seconds, or right away when the cached light has become inactive
        /// or disabled. It picks the brightest active directional light with intensity above 0, and
        /// leaves sun null when there is none.
        /// </summary>
        private void FindSun()
        {
            if (Time.unscaledTime < nextSunSearch && (sun == null || sun.isActiveAndEnabled)) return;
            nextSunSearch = Time.unscaledTime + 2f;
            sun = null;
            float best = 0;
            foreach (var l in FindObjectsByType<Light>(FindObjectsSortMode.None))
            {
                if (l.type != LightType.Directional || !l.isActiveAndEnabled) continue;
                if (l.intensity > best) { best = l.intensity; sun = l; }
            }
        }

        // ---------------------------------------------------------------- stack ops
        public EffectInstance AddEffect(string assetId)
        {
            var a = Lib.Get(assetId);
            if (a == null) return null;
            var inst = new EffectInstance { AssetId = assetId, Expanded = true };
            inst.ResetToDefaults(a.Def);
            Stack.Add(inst);
            Dirty = true;
            return inst;
        }

        // ---------------------------------------------------------------- presets
        public PresetData CaptureState(string name, bool includeRendering, bool includeUnityFx)
        {
            var p = new PresetData { name = name };
            foreach (var i in Stack)
            {
                var e = new PresetEffect { shader = i.AssetId, enabled = i.Enabled, mix = i.Mix };
                // Each stored array is a copy of the instance's own value array.
                foreach (var kv in i.Values) e.values[kv.Key] = (float[])kv.Value.Clone();
                p.effects.Add(e);
            }
            if (includeRendering) p.rendering = Rendering.Settings.Clone();
            if (includeUnityFx)
            {
                p.unityFxEnabled = UnityFx.Enabled;
                p.unityFxWeight = UnityFx.Weight;
                p.unityFx = UnityFx.Capture();
            }
            return p;
        }

        /// <summary>
        /// With append the current stack stays and the preset's rendering and Unity FX data are
        /// ignored; without it the stack is replaced and those are restored when present. Effects
        /// whose shader is not in the library are skipped and named in one toast.
        /// </summary>
        public void ApplyPreset(PresetData p, bool append)
        {
            if (!append) Stack.Clear();
            var missing = new List<string>();
            foreach (var e in p.effects)
            {
                var a = Lib.Get(e.shader);
                if (a == null) { missing.Add(e.shader); continue; }
                var inst = new EffectInstance { AssetId = e.shader, Enabled = e.enabled, Mix = e.mix };
                inst.ResetToDefaults(a.Def);
                // Only names the shader still defines are used, and at most four components are
                // copied: a stored [0.2, 0.3] sets the first two and leaves the rest at their
                // defaults.
                if (e.values != null)
                    foreach (var kv in e.values)
                        if (kv.Value != null && inst.Values.ContainsKey(kv.Key))
                        {
                            var v = inst.Values[kv.Key];
                            for (int i = 0; i < Math.Min(4, kv.Value.Length); i++) v[i] = kv.Value[i];
                        }
                Stack.Add(inst);
            }
            if (!append)
            {
                // Cloned so the live settings and the preset object do not share arrays.
                if (p.rendering != null) Rendering.Settings = p.rendering.Clone();
                if (p.unityFx != null)
                {
                    UnityFx.Enabled = p.unityFxEnabled;
                    UnityFx.Weight = p.unityFxWeight;
                    UnityFx.Restore(p.unityFx);
                }
            }
            if (missing.Count > 0) UI.Toast("Missing shaders: " + string.Join(", ", missing.ToArray()));
            Dirty = true;
        }

        /// <summary>
        /// Rebuilds the list with built-in presets first and then user presets, each folder sorted
        /// by path. A file that fails to parse is logged and skipped, and a preset without a name
        /// takes its file name.
        /// </summary>
        public void LoadPresetList()
        {
            Presets.Clear();
            foreach (var dir in new[] { BuiltInPresetDir, UserPresetDir })
            {
                if (!Directory.Exists(dir)) continue;
                foreach (var f in Directory.GetFiles(dir, "*.json").OrderBy(x => x))
                {
                    try
                    {
                        var p = JsonConvert.DeserializeObject<PresetData>(File.ReadAllText(f));
                        if (p == null) continue;
                        p.Path = f;
                        p.BuiltIn = dir == BuiltInPresetDir;
                        if (string.IsNullOrEmpty(p.name)) p.name = Path.GetFileNameWithoutExtension(f);
                        Presets.Add(p);
                    }
                    catch (Exception e) { Plugin.Log.LogWarning("Bad preset " + f + ": " + e.Message); }
                }
            }
        }

        /// <summary>
        /// The file name comes from Library.SafeId(name), so saving again under the same name
        /// overwrites that file. Write errors are not caught here. The list is reloaded so the new
        /// preset appears, and the written path is returned.
        /// </summary>
        public string SavePreset(string name, string description, bool includeRendering, bool includeUnityFx)
        {
            var p = CaptureState(name, includeRendering, includeUnityFx);
            p.description = description ?? "";
            var file = Path.Combine(UserPresetDir, Library.SafeId(name) + ".json");
            File.WriteAllText(file, JsonConvert.SerializeObject(p, Formatting.Indented));
            LoadPresetList();
            return file;
        }

        /// <summary>
        /// Captures everything, including rendering and Unity FX, under the name "current"; errors
        /// become a warning.
        /// </summary>
        public void SaveState()
        {
            try
            {
                var p = CaptureState("current", true, true);
                File.WriteAllText(StatePath, JsonConvert.SerializeObject(p, Formatting.Indented));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Could not save state: " + e.Message); }
        }

        /// <summary>
        /// Replaces the stack with the saved setup. Dirty is cleared afterwards because ApplyPreset
        /// sets it, and a restore alone should not trigger a save.
        /// </summary>
        private void LoadState()
        {
            try
            {
                if (File.Exists(StatePath))
                {
                    var p = JsonConvert.DeserializeObject<PresetData>(File.ReadAllText(StatePath));
                    if (p != null) ApplyPreset(p, false);
                    Dirty = false;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Could not load last setup: " + e.Message); }
        }

        public void LogProcessError(Exception e)
        {
            // The flag is never reset, so only the first render error of the session is logged.
            if (loggedProcessError) return;   // once, never every frame
            loggedProcessError = true;
            Plugin.Log.LogError("Shader Studio render error (effects bypassed this frame): " + e);
        }
    }
}
