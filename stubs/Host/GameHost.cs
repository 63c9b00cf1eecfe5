// The host program: stands in for the game and its player. It starts BepInEx plugins the way the
// loader does (from <game>/BepInEx/plugins, with config in <game>/BepInEx/config), builds a scene
// as the game has one, and runs the Unity stand-in's player loop on typed commands: keys, clicks,
// typing, mouse, frames, and print-outs of the screen and of the engine state.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Text;
using System.Threading;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

namespace GameHost
{
    public class GameHost
    {
        public const float FrameTime = 1f / 60f;
        public readonly string GameDir;
        public readonly List<BaseUnityPlugin> Plugins = new List<BaseUnityPlugin>();
        public bool Quit { get; private set; }

        public static string DefaultGameDir
        {
            get { return typeof(GameHost).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "GameDir").Value; }
        }

        public GameHost(string gameDir)
        {
            GameDir = Path.GetFullPath(gameDir);
            Player.Reset();
            CL_GameManager.showCursor = false;
            Paths.BepInExRootPath = Path.Combine(GameDir, "BepInEx");
            Paths.ConfigPath = Path.Combine(Paths.BepInExRootPath, "config");
            Directory.CreateDirectory(Paths.ConfigPath);
            File.Delete(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"));
            BuildScene();
            LoadPlugins();
        }

        /// <summary>Each plugin folder gets a load context of its own; engine assemblies come from the host.</summary>
        class PluginContext : AssemblyLoadContext
        {
            readonly string dir;
            public PluginContext(string dir) : base(dir) { this.dir = dir; }
            protected override Assembly Load(AssemblyName name)
            {
                var path = Path.Combine(dir, name.Name + ".dll");
                return File.Exists(path) ? LoadFromAssemblyPath(path) : null;
            }
        }

        void LoadPlugins()
        {
            var root = Path.Combine(Paths.BepInExRootPath, "plugins");
            if (!Directory.Exists(root)) return;
            foreach (var dir in Directory.GetDirectories(root))
            {
                var context = new PluginContext(dir);
                foreach (var dll in Directory.GetFiles(dir, "*.dll"))
                {
                    AssemblyName name;
                    try { name = AssemblyName.GetAssemblyName(dll); } catch (BadImageFormatException) { continue; } // native
                    foreach (var type in context.LoadFromAssemblyName(name).GetTypes())
                    {
                        var meta = type.GetCustomAttribute<BepInPlugin>();
                        if (meta == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                        Console.WriteLine("[Message:   BepInEx] Loading [" + meta.Name + " " + meta.Version + "]");
                        Plugins.Add((BaseUnityPlugin)new GameObject(meta.Name).AddComponent(type));
                    }
                }
            }
        }

        /// <summary>The game's scene: two cameras, the sun, a lamp and the game manager.</summary>
        static void BuildScene()
        {
            var main = new GameObject("Main Camera") { tag = "MainCamera" };
            main.transform.position = new Vector3(0f, 1.7f, 0f);
            main.AddComponent<Camera>().fieldOfView = 75f;
            main.AddComponent<PostProcessLayer>().volumeLayer = 1 << 8;
            ScriptableObject.CreateInstance<PostProcessResources>();
            var overlay = new GameObject("Overlay Camera").AddComponent<Camera>();
            overlay.fieldOfView = 40f;
            var sun = new GameObject("Sun").AddComponent<Light>();
            sun.type = LightType.Directional; sun.intensity = 1.2f; sun.shadows = LightShadows.Soft;
            sun.color = new Color(1f, 0.95f, 0.85f);
            sun.transform.forward = new Vector3(-0.3f, -1f, -0.2f).normalized;
            var lamp = new GameObject("Lamp").AddComponent<Light>();
            lamp.intensity = 2f; lamp.range = 8f; lamp.shadows = LightShadows.Hard;
            lamp.transform.position = new Vector3(2f, 2.5f, 3f);
            new GameObject("GameManager").AddComponent<CL_GameManager>();
        }

        // ---- commands ----

        public const string Help =
            "commands: frames N | wait SECONDS | key [ctrl+|cmd+|shift+]NAME | click TEXT [N] | click #N | set #N VALUE |\n" +
            "          hover #N | mouse down|drag|up X Y | screen | state | scene | quit\n" +
            "input commands run two frames, so the game has run on a moment when the next screen shows.";

        /// <summary>Runs one command line and returns what it prints.</summary>
        public string Run(string line)
        {
            var parts = line.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || parts[0].StartsWith("#")) return "";
            string arg = parts.Length > 1 ? parts[1].Trim() : "";
            switch (parts[0].ToLowerInvariant())
            {
                case "frames": Frames(int.Parse(arg, CultureInfo.InvariantCulture)); return "";
                case "wait": Wait(float.Parse(arg, CultureInfo.InvariantCulture)); return "";
                case "key": Key(arg); break;
                case "click": Player.Click(Find(arg)); break;
                case "set":
                {
                    var a = arg.Split(new[] { ' ' }, 2);
                    Player.Set(Find(a[0]), a.Length > 1 ? a[1].Replace("\\n", "\n") : "");
                    break;
                }
                case "hover": Player.Hover(Find(arg)); break;
                case "mouse":
                {
                    var a = arg.Split(' ');
                    var type = (EventType)Enum.Parse(typeof(EventType), "Mouse" + a[0], true);
                    Player.MouseEvent(type, float.Parse(a[1], CultureInfo.InvariantCulture), float.Parse(a[2], CultureInfo.InvariantCulture));
                    break;
                }
                case "screen": return Screen();
                case "state": return State();
                case "scene": Player.LoadScene("Level", BuildScene); break;
                case "quit": Player.Quit(); Quit = true; return "quit";
                default: throw new ArgumentException("unknown command '" + parts[0] + "'\n" + Help);
            }
            Frames(2);
            return "";
        }

        public void Frames(int n) { for (int i = 0; i < n; i++) Player.Frame(FrameTime); }

        /// <summary>Runs frames in real time for this many seconds.</summary>
        public void Wait(float seconds)
        {
            var start = DateTime.UtcNow;
            var last = start;
            while ((DateTime.UtcNow - start).TotalSeconds < seconds)
            {
                Thread.Sleep(15);
                var now = DateTime.UtcNow;
                Player.Frame((float)(now - last).TotalSeconds);
                last = now;
            }
        }

        static void Key(string arg)
        {
            bool ctrl = false, cmd = false, shift = false;
            var name = arg;
            for (int plus; (plus = name.IndexOf('+')) > 0; name = name.Substring(plus + 1))
            {
                var mod = name.Substring(0, plus).ToLowerInvariant();
                if (mod == "ctrl" || mod == "control") ctrl = true;
                else if (mod == "cmd" || mod == "command") cmd = true;
                else if (mod == "shift") shift = true;
                else throw new ArgumentException("unknown modifier '" + mod + "'");
            }
            var key = (KeyCode)Enum.Parse(typeof(KeyCode), name, true);
            char c = key == KeyCode.Tab ? '\t' : key == KeyCode.Return ? '\n' : key == KeyCode.Space ? ' '
                : key >= KeyCode.A && key <= KeyCode.Z ? (char)(shift ? key - 32 : key) : '\0';
            Player.Key(key, c, ctrl, cmd, shift);
        }

        /// <summary>"#N" is the Nth control of the last screen; otherwise TEXT [occurrence], exact text first.</summary>
        public static int Find(string what)
        {
            if (what.StartsWith("#")) return int.Parse(what.Substring(1), CultureInfo.InvariantCulture);
            int occurrence = 1, n;
            var words = what.Split(' ');
            if (words.Length > 1 && int.TryParse(words[words.Length - 1], out n)) { occurrence = n; what = string.Join(" ", words.Take(words.Length - 1)); }
            var drawn = Player.Drawn.Where(c => c.Kind != "label" && c.Kind != "box").ToList();
            var hits = drawn.Where(c => c.Text.Trim() == what).ToList();
            if (hits.Count == 0) hits = drawn.Where(c => c.Text.Contains(what)).ToList();
            if (hits.Count < occurrence) throw new ArgumentException("no control '" + what + "'" + (occurrence > 1 ? " #" + occurrence : "") + " on the screen");
            return hits[occurrence - 1].Index;
        }

        static string Show(string s)
        {
            s = (s ?? "").Replace("\n", "\\n");
            return s.Length > 160 ? s.Substring(0, 160) + "..." : s;
        }

        public string Screen()
        {
            var sb = new StringBuilder();
            sb.AppendLine(Player.Window.HasValue ? "window " + Player.Window.Value : "no window");
            foreach (var c in Player.Drawn)
            {
                sb.Append('#').Append(c.Index).Append(' ').Append(c.Kind).Append(" \"").Append(Show(c.Text)).Append('"');
                if (c.Value != null) sb.Append(" = ").Append(c.Value);
                if (!string.IsNullOrEmpty(c.Tooltip)) sb.Append("  (tip: ").Append(Show(c.Tooltip)).Append(')');
                if (!c.Enabled) sb.Append("  [disabled]");
                sb.AppendLine();
            }
            sb.Append("tooltip: ").AppendLine(Show(Player.Tooltip));
            return sb.ToString();
        }

        public string State()
        {
            var sb = new StringBuilder();
            sb.AppendLine("quality: shadows=" + QualitySettings.shadows + " resolution=" + QualitySettings.shadowResolution + " distance=" + F(QualitySettings.shadowDistance) +
                " cascades=" + QualitySettings.shadowCascades + " pixelLights=" + QualitySettings.pixelLightCount + " aniso=" + QualitySettings.anisotropicFiltering +
                " lodBias=" + F(QualitySettings.lodBias) + " msaa=" + QualitySettings.antiAliasing);
            sb.AppendLine("render: ambient=" + RenderSettings.ambientLight + " sky=" + RenderSettings.ambientSkyColor + " equator=" + RenderSettings.ambientEquatorColor +
                " ground=" + RenderSettings.ambientGroundColor + " ambientIntensity=" + F(RenderSettings.ambientIntensity) + " fog=" + RenderSettings.fog +
                " fogColor=" + RenderSettings.fogColor + " fogDensity=" + F(RenderSettings.fogDensity) + " fogMode=" + RenderSettings.fogMode +
                " reflections=" + F(RenderSettings.reflectionIntensity));
            foreach (var cam in UnityEngine.Object.FindObjectsByType<Camera>(FindObjectsSortMode.None))
                sb.AppendLine("camera \"" + cam.name + "\": fov=" + F(cam.fieldOfView) + " hdr=" + cam.allowHDR + " msaa=" + cam.allowMSAA + " depth=" + cam.depthTextureMode +
                    " components=" + string.Join(",", cam.gameObject.GetComponents().Select(c => c.GetType().Name +
                        (c is PostProcessLayer l ? "(volumeLayer=" + l.volumeLayer.value + ")" : ""))));
            foreach (var l in UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
                sb.AppendLine("light \"" + l.name + "\": " + l.type + " intensity=" + F(l.intensity) + " range=" + F(l.range) + " color=" + l.color +
                    " shadows=" + l.shadows + " strength=" + F(l.shadowStrength));
            sb.AppendLine("cursor: lockState=" + Cursor.lockState + " visible=" + Cursor.visible);
            if (CL_GameManager.gMan != null)
                sb.AppendLine("game manager: lockPlayerInput=" + CL_GameManager.gMan.lockPlayerInput + " showCursor=" + CL_GameManager.showCursor);
            foreach (var v in Resources.FindObjectsOfTypeAll<PostProcessVolume>())
            {
                sb.AppendLine("volume \"" + v.name + "\": enabled=" + v.enabled + " global=" + v.isGlobal + " layer=" + v.gameObject.layer +
                    " priority=" + F(v.priority) + " weight=" + F(v.weight));
                if (v.sharedProfile == null) continue;
                foreach (var s in v.sharedProfile.settings)
                {
                    sb.Append("  " + s.GetType().Name + ": enabled=" + s.enabled.value);
                    foreach (var f in s.GetType().GetFields().Where(f => typeof(ParameterOverride).IsAssignableFrom(f.FieldType) && f.Name != "enabled"))
                    {
                        var p = (ParameterOverride)f.GetValue(s);
                        sb.Append(" " + f.Name + "=" + Convert.ToString(p.GetType().GetField("value").GetValue(p), CultureInfo.InvariantCulture) + (p.overrideState ? "(override)" : ""));
                    }
                    sb.AppendLine();
                }
            }
            sb.AppendLine("frame: " + Time.frameCount + " blits=" + Player.Blits);
            return sb.ToString();
        }

        static string F(float v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            var host = new GameHost(args.Length > 0 ? args[0] : GameHost.DefaultGameDir);
            Console.WriteLine("Game started from " + host.GameDir + ". " + GameHost.Help);
            host.Frames(1);
            string line;
            while (!host.Quit && (line = Console.ReadLine()) != null)
            {
                try
                {
                    var output = host.Run(line);
                    if (output.Length > 0) Console.WriteLine(output.TrimEnd());
                }
                catch (Exception e) when (e is ArgumentException || e is FormatException || e is IndexOutOfRangeException)
                { Console.WriteLine("? " + e.Message); }
            }
            if (!host.Quit) host.Run("quit");
            return 0;
        }
    }
}
