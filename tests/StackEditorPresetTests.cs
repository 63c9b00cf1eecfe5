/*
 * Drives a whole TestGame through text commands ("key", "click", "set", "frames") and checks the
 * screen dump, log and state text it reports, along with the files it writes. Row and Set find a
 * control by its "#n kind" id below a label, and Game writes shader files into the user folder
 * before the game starts. The tests cover stack editing, the pass sequence the renderer logs, the
 * code editor, presets, per-copy values, and moving effects to another camera.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace ShaderStudio.Tests
{
    public class StackEditorPresetTests
    {
        // The nth control of this kind at or after the first screen line containing `after`.
        static string Row(TestGame g, string after, string kind, int nth = 1)
        {
            // Row splits the screen into lines, finds the first line containing after, and from
            // there keeps lines shaped like "#12 field ..."; nth picks among them, counting from
            // 1.
            var ls = g.Screen.Split('\n');
            int i = Array.FindIndex(ls, l => l.Contains(after));
            Assert.True(i >= 0, after + " not on screen:\n" + g.Screen);
            // If fewer than nth matching controls follow, ElementAt throws and the test fails.
            return ls.Skip(i).Where(l => Regex.IsMatch(l, "^#\\d+ " + kind + " ")).ElementAt(nth - 1);
        }

        /// <summary>
        /// The first space-separated token of the row is its "#n" id, so this runs "set #n value".
        /// </summary>
        static void Set(TestGame g, string after, string kind, string value, int nth = 1) =>
            g.Run("set " + Row(g, after, kind, nth).Split(' ')[0] + " " + value);

        /// <summary>
        /// Status is the renderer line, which also carries the active count and the CPU time.
        /// </summary>
        static string Status(TestGame g) => g.Line("DX11 ready");

        // A game whose user shader folder holds these files (text, or bytes as base64 for .png).
        static TestGame Game(params (string file, string text)[] files) => new TestGame(t =>
        {
            // The callback creates the folder first, because it may not exist before the first
            // start.
            Directory.CreateDirectory(t.UserShaders);
            foreach (var (f, s) in files)
                File.WriteAllBytes(Path.Combine(t.UserShaders, f), f.EndsWith(".png") ? Convert.FromBase64String(s) : System.Text.Encoding.UTF8.GetBytes(s));
        });

        [Fact]
        public void Stack_tab_edits_orders_and_clears_the_effects()
        {
            using var g = Game();
            // The first Add adds Fog and "Add 2" adds My First Shader, as the later screen checks
            // show.
            g.Run("key F8", "click Library", "click Add", "click Add 2", "click Effects");
            Assert.Contains("compiling 2...", Status(g));
            // The wait lasts until both effects have compiled. The final quote in the pattern is
            // the end of the label text.
            g.Until(() => Regex.IsMatch(Status(g), @"2 active  ·  CPU \d+\.\d\d ms"""));

            g.Run("click ▼");                                   // move Fog down
            Assert.Contains("\"▼  1. My First Shader\"", g.Screen);
            // "▲ 2" moves the second item back up. The next ▲ belongs to the item now on top and
            // changes nothing.
            g.Run("click ▲ 2", "click ▲");                       // back up; a move past the top is ignored
            Assert.Contains("\"▼  1. Fog\"", g.Screen);
            g.Run("click ▼  2. My First Shader");                // collapse
            Assert.Contains("\"▶  2. My First Shader\"", g.Screen);
            // The enable boxes are toggles with empty labels; the first one that is on belongs to
            // Fog.
            g.Run("click " + g.Line("toggle \"\" = on").Split(' ')[0]);   // Fog's enable box
            Assert.Contains("  1 active", Status(g));
            g.Run("click " + g.Line("toggle \"\" = off").Split(' ')[0]);
            // After Fog is re-enabled, Copy inserts a duplicate as item 2 and pushes My First
            // Shader down to 3.
            g.Run("click Copy");
            Assert.Contains("\"▼  2. Fog\"", g.Screen);
            Assert.Contains("\"▶  3. My First Shader\"", g.Screen);
            // Removing the second ✕ leaves two items, so no "3. " header remains.
            g.Run("click ✕ 2");
            Assert.DoesNotContain("3. ", g.Screen);

            // Moving the slider updates the matching text field.
            Set(g, "\"Density\"", "slider", "0.1");
            Assert.Contains("field \"0.1\"", Row(g, "\"Density\"", "field"));
            Set(g, "\"Density\"", "field", "0.5");              // typed: kept beyond the slider's 0..0.2
            // The slider shows the value clamped to its range while the stored value stays 0.5.
            Assert.EndsWith("= 0.2", Row(g, "\"Density\"", "slider").TrimEnd());
            Set(g, "\"Mix\"", "slider", "0.5");
            Assert.Contains("field \"0.5\"", Row(g, "\"Mix\"", "field"));
            g.Run("key F8");                                    // closing saves the setup
            // effects[0] is Fog. Its mix and the first component of density come from the saved
            // setup file.
            var fog = JObject.Parse(File.ReadAllText(Path.Combine(g.UserDir, "current_setup.json")))["effects"][0];
            Assert.Equal((0.5f, 0.5f), ((float)fog["mix"], (float)fog["values"]["density"][0]));

            g.Run("key F8", "click Reset values");
            // Reset values restores the shader defaults: density 0.03 and mix 1.
            Assert.Contains("field \"0.03\"", Row(g, "\"Density\"", "field"));
            Assert.Contains("field \"1\"", Row(g, "\"Mix\"", "field"));

            g.Run("click Code");                                // a built-in: your own copy
            // The copy is named after the built-in with " (Custom)", and the stack entry is
            // repointed to it.
            var copy = File.ReadAllText(Path.Combine(g.UserShaders, "fog_custom.hlsl"));
            Assert.StartsWith("// @name Fog (Custom)\n", copy);
            Assert.Contains("fog_custom.hlsl", g.Screen);       // the editor shows the copy
            g.Run("click Effects");
            Assert.Contains("\"▼  1. Fog (Custom)\"", g.Screen);

            g.Run("click Clear all");
            // The first Clear all only asks; the stack empties on the second click.
            Assert.Contains("\"Sure?\"", g.Screen);
            g.Run("click Sure?");
            Assert.Contains("Your effect stack is empty.", g.Screen);
            Assert.Contains("0 active", Status(g));
        }

        /// <summary>
        /// Image bytes written as lut.png for Probe's first file() texture.
        /// </summary>
        const string Lut = "iVBORw0KGgoAAAANSUhEUgAAAAIAAAADCAIAAAA2iEnWAAAAEElEQVR4nGP4z8AARAwoFABE0AX7pM/egAAAAABJRU5ErkJggg==";
        /// <summary>
        /// Probe has two passes: small at half scale, and outp, which reads pass 0 and the scene.
        /// One texture file exists and one is missing.
        /// </summary>
        const string Probe = "// @name Probe\nuniform float amount : range(0, 1) = 0.25;\nuniform Texture2D lut : file(\"lut.png\");\n" +
            "uniform Texture2D gone : file(\"gone.png\");\n#pass small 0.5\n#pass outp\n" +
            "float4 small(float2 uv) { return tex(lut, uv) * amount; }\nfloat4 outp(float2 uv) { return samplePass(0, uv) + scene(uv); }\n";

        [Fact]
        public void Render_runs_the_active_stack_on_the_target_camera_only()
        {
            using var g = Game(("probe.hlsl", Probe), ("lut.png", Lut));
            g.Run("key F8", "click Library");
            // Each name is typed into the search field and the first Add adds the match.
            foreach (var name in new[] { "Probe", "Fog" }) { Set(g, "\"Search\"", "field", name); g.Run("click Add"); }
            g.Run("click Effects");
            // Three passes in total: Probe's two plus Fog's one.
            g.Until(() => g.Log.Contains("passes=3"));
            g.Run("frames 3");
            // In the texture list, slot 0 is bound to a hex handle and the other three slots are
            // empty.
            var t = @"tex=\[0x[0-9a-f]+,-,-,-\]";
            // Pass 1 runs at half of 1920x1080 and is not final, while each effect's last pass is
            // final. Fog's pass gets its own defaults and no textures, and params=0.25 is Probe's
            // amount.
            Assert.Matches(@"frame 1920x1080 depth=on passes=3\n.*pass 1: program \d+ 960x540 mix=1.00 params=0.25,0,0,0 " + t +
                @"\n.*pass 2: program \d+ 1920x1080 final mix=1.00 params=0.25,0,0,0 " + t +
                @"\n.*pass 3: program \d+ 1920x1080 final mix=1.00 params=0.62,0.68,0.75,1 tex=\[-,-,-,-\]", g.Log);
            Assert.Contains("label \"lut.png  ✓ 2x3\"", g.Screen);
            Assert.Contains("label \"gone.png  (not found - put it next to the .hlsl)\"", g.Screen);
            // Only the target camera gets depth, the post-process layer and StudioCamera; the
            // overlay camera keeps its plain components.
            Assert.Contains("camera \"Main Camera\": fov=75 hdr=True msaa=True depth=Depth components=Transform,Camera,PostProcessLayer(volumeLayer=256),StudioCamera", g.State);
            Assert.Contains("camera \"Overlay Camera\": fov=40 hdr=True msaa=True depth=None components=Transform,Camera\n", g.State);

            g.Run("key F9");                                    // switched off: straight through
            Assert.Contains("0 active", Status(g));
            // With effects off, the mix change reaches no logged frame, and the camera's depth
            // mode goes back to None.
            Set(g, "\"Mix\"", "slider", "0.5");
            g.Run("frames 5");
            Assert.DoesNotContain("mix=0.50", g.Log);
            Assert.Contains("depth=None components=Transform,Camera,PostProcessLayer", g.State);
            g.Run("key F9");
            // Once effects are back on, the 0.50 mix from the first Mix slider shows up in frames.
            g.Until(() => g.Log.Contains("mix=0.50"));

            // Probe uses no depth word, so removing Fog turns depth off and gives the camera back
            // its None mode.
            g.Run("click ✕ 2");                                 // no effect needs depth any more
            g.Until(() => g.Log.Contains("depth=off passes=2"));
            Assert.Contains("depth=None components=Transform,Camera,PostProcessLayer", g.State);
            g.Run("click Settings & Help");
            // The renderer log is the text of the control drawn right after the "Renderer log"
            // heading.
            var log = Player.Drawn.SkipWhile(c => c.Text != "Renderer log").ElementAt(1).Text;
            // The last logged line is Probe's final pass carrying the mix set earlier.
            Assert.Matches(@"frame 1920x1080 depth=off passes=2\n.*\n.* final mix=0.50 [^\n]*$", log);
        }

        [Fact]
        public void Code_editor_types_saves_compiles_and_opens_files()
        {
            using var g = Game();
            var mine = Path.Combine(g.UserShaders, "my_first_shader.hlsl");
            g.Run("key F8", "click Library", "click Edit code");
            Assert.Contains("label \"1\\n2\\n3\\n4\\n", g.Screen);                        // line numbers
            // The pattern is verbatim, so it holds a literal backslash-n; the set command turns it
            // into a newline, as the saved file shows.
            Set(g, "my_first_shader.hlsl", "area", @"// @name Typed\nfloat4 effect(float2 uv) { return scene(uv); }");
            Assert.Contains("● unsaved", g.Screen);
            // The line-number gutter shrinks to the two lines that were typed.
            Assert.Contains("label \"1\\n2\\n\"", g.Screen);
            g.Run("key ctrl+S");                                // saved and installed at once
            Assert.Equal("// @name Typed\nfloat4 effect(float2 uv) { return scene(uv); }", File.ReadAllText(mine));
            Assert.Contains("Typed   <color=#7f8a99>my_first_shader.hlsl</color>", g.Screen);
            g.Until(() => g.Line("ready") != null);

            // Clicking the area puts the caret at its end, so Tab appends four spaces there.
            g.Run("click " + Row(g, "my_first_shader.hlsl", "area").Split(' ')[0], "key Tab");   // a click focuses the area
            Assert.Contains("area \"// @name Typed\\nfloat4 effect(float2 uv) { return scene(uv); }    \"", g.Screen);
            // Revert drops the unsaved Tab and clears the unsaved marker.
            g.Run("click Revert");
            Assert.Contains("area \"// @name Typed\\n", g.Screen);
            Assert.DoesNotContain("unsaved", g.Screen);

            // The return statement lacks its ';'.
            Set(g, "my_first_shader.hlsl", "area", @"// @name Typed\nuniform float k = 1;\nfloat4 effect(float2 uv)\n{\n    return scene(uv) * k\n}");
            g.Run("click Save & Compile (Ctrl+S)");
            g.Until(() => g.Line("[pass effect]") != null);
            Assert.Contains("label \"[pass effect]\\nLine 6: error - ", g.Line("[pass effect]"));   // the '}' after the missing ';'
            // The library marks the shader as failing while the last good compile stays in use.
            Assert.Contains("label \"error (old ver.)\"", g.Screen);

            g.Run("click Duplicate");
            // Duplicate writes a _custom file whose name ends in " (Custom)" and opens it in the
            // editor.
            Assert.StartsWith("// @name Typed (Custom)\n", File.ReadAllText(Path.Combine(g.UserShaders, "my_first_shader_custom.hlsl")));
            Assert.Contains("Typed (Custom)   <color=#7f8a99>my_first_shader_custom.hlsl", g.Screen);
            g.Run("click External editor", "click API reference");
            Assert.Equal(new[] { "file:///" + Path.Combine(g.UserShaders, "my_first_shader_custom.hlsl"), "file:///" + Path.Combine(g.UserShaders, "API_REFERENCE.hlsl") },
                Player.OpenedUrls.TakeLast(2));
            g.Run("click +");
            // Font size starts at 15, so + gives 16 and two - give 14, and each change is written
            // to the cfg at once.
            Assert.Contains("EditorFontSize = 16", File.ReadAllText(Path.Combine(g.ConfigDir, "com.telsavan.shaderstudio.cfg")));
            g.Run("click -", "click -");
            Assert.Contains("EditorFontSize = 14", File.ReadAllText(Path.Combine(g.ConfigDir, "com.telsavan.shaderstudio.cfg")));

            g.Run("click ▶ Open shader", "click Atmosphere / Fog");   // the picker
            // Built-ins open read-only in the editor.
            Assert.Contains("Fog   <color=#7f8a99>fog.hlsl  (built-in, read-only)", g.Screen);
            g.Run("click Add to stack", "click Effects");
            Assert.Contains("\"▼  1. Fog\"", g.Screen);
            // Saving from the editor while a built-in is open writes a custom copy instead.
            g.Run("click Code Editor", "key ctrl+S");         // saving a built-in makes your copy
            Assert.StartsWith("// @name Fog (Custom)\n", File.ReadAllText(Path.Combine(g.UserShaders, "fog_custom.hlsl")));
            Assert.Contains("Fog (Custom)   <color=#7f8a99>fog_custom.hlsl</color>", g.Screen);
        }

        [Fact]
        public void Presets_save_load_append_and_delete()
        {
            using var g = new TestGame();
            var dir = Path.Combine(g.UserDir, "presets");
            g.Run("key F8", "click Presets");
            // Built-in presets are listed even though no user presets exist yet.
            Assert.Matches("label \"Misty Morning\"\n.*label \"1 effects\"\n", g.Screen);
            Assert.Contains("None yet", g.Screen);
            g.Run("click Load", "click Effects", "click ▶  1. Fog");
            // Loading Misty Morning replaces the stack with a Fog whose density is 0.045.
            Assert.Contains("field \"0.045\"", Row(g, "\"Density\"", "field"));

            g.Run("click Presets");
            // The name "My Look!" is stored as typed, but the file becomes my_look.json.
            Set(g, "\"Name\"", "field", "My Look!");
            Set(g, "\"Description\"", "area", "Foggy day");
            g.Run("click  Include Unity FX settings", "click Save preset");
            var saved = JObject.Parse(File.ReadAllText(Path.Combine(dir, "my_look.json")));
            Assert.Equal(("My Look!", "Foggy day", "fog", 0.045f), ((string)saved["name"], (string)saved["description"],
                (string)saved["effects"][0]["shader"], (float)saved["effects"][0]["values"]["density"][0]));
            // The rendering settings are saved as an object, while unityFx is saved as null.
            Assert.Equal((JTokenType.Object, JTokenType.Null), (saved["rendering"].Type, saved["unityFx"].Type));
            // A user preset row shows its summary, then a Delete button, then its description.
            Assert.Matches("label \"My Look!\"\n.*label \"1 effects · rendering\"\n.*\n.*\n.*button \"Delete\"\n.*label \"Foggy day\"", g.Screen);

            // Hand-written preset: Fog with a one-element fogColor and an unknown value named
            // bogus, two shaders that do not exist, a field-of-view override of 100, and Unity FX
            // enabled with weight 0.5 and a Bloom intensity override.
            File.WriteAllText(Path.Combine(dir, "wide.json"), "{\"name\":\"Wide\",\"effects\":[{\"shader\":\"fog\",\"values\":{\"fogColor\":[0.1],\"bogus\":[3]}}," +
                "{\"shader\":\"a\"},{\"shader\":\"b\"}],\"rendering\":{\"fovOverride\":true,\"fov\":100},\"unityFxEnabled\":true,\"unityFxWeight\":0.5," +
                "\"unityFx\":{\"Bloom\":{\"p\":{\"intensity\":{\"o\":true,\"v\":[3]}}}}}");
            g.Run("click Refresh list");
            Assert.Contains("label \"3 effects · rendering · unity fx\"", g.Screen);
            // Append adds the file's effects after the current Fog and leaves camera and Unity FX
            // settings alone.
            g.Run("click Append 3", "click Effects");           // effects only
            Assert.Contains("\"▶  2. Fog\"", g.Screen);
            Assert.Contains("Main Camera\": fov=75", g.State);
            Assert.DoesNotContain("weight=0.5", g.State);
            // Load replaces the stack; a and b cannot be found, so only one Fog remains.
            g.Run("click Presets", "click Load 3");
            // The toast is captured right after loading, before the screen changes.
            var toast = g.Screen;
            Assert.Contains("Missing shaders: a, b", g.Log);
            g.Run("click Effects");
            Assert.DoesNotContain("2. Fog", g.Screen);
            // fogColor sets only the first component; the others keep their defaults.
            g.Until(() => g.Log.Contains("params=0.1,0.68,0.75,1 "));   // short array: the rest stays default
            Assert.Contains("Main Camera\": fov=100", g.State);
            Assert.Contains("weight=0.5\n  Bloom: enabled=True intensity=3(override)", g.State);
            // This Load picks the first listed preset, Misty Morning, whose lack of a rendering
            // section leaves fov at 100.
            g.Run("click Presets", "click Load");               // no rendering in it: kept
            Assert.Contains("Main Camera\": fov=100", g.State);

            // Delete also asks first; the file survives until Sure? is clicked.
            g.Run("click Delete");
            Assert.True(File.Exists(Path.Combine(dir, "my_look.json")));
            g.Run("click Sure?");
            Assert.False(File.Exists(Path.Combine(dir, "my_look.json")));
            Assert.DoesNotContain("label \"My Look!\"", g.Screen);
            Assert.Contains("box \"Missing shaders: a, b\"", toast);   // one toast for both
        }

        [Fact]
        public void Copies_keep_their_own_values_Code_repoints_every_copy_and_Sure_expires()
        {
            // fog_custom.hlsl already exists, so Code must choose another file name.
            using var g = Game(("fog_custom.hlsl", "// @name Taken\nfloat4 effect(float2 uv) { return scene(uv); }"));
            g.Run("key F8", "click Library", "click Add", "click Effects", "click Copy");
            // Under the copy's header the first field is its mix and the second its density, so
            // nth 2 sets the density.
            Set(g, "2. Fog", "field", "0.1", 2);                // the copy's density
            Set(g, "2. Fog", "field", "0");                     // the copy's mix: not active
            // The original Fog keeps its own density of 0.03.
            Assert.Contains("field \"0.03\"", Row(g, "\"Density\"", "field"));
            // A copy with mix 0 does not count as active.
            g.Until(() => Status(g).Contains("  1 active"));

            // Both Fog entries are repointed to fog_custom_2.hlsl, and the copy keeps its value of
            // 0.1.
            g.Run("click Code");                                // fog_custom is taken
            Assert.StartsWith("// @name Fog (Custom)", File.ReadAllText(Path.Combine(g.UserShaders, "fog_custom_2.hlsl")));
            g.Run("click Effects");
            Assert.Contains("\"▼  1. Fog (Custom)\"", g.Screen);
            Assert.Contains("\"▼  2. Fog (Custom)\"", g.Screen);
            Assert.Contains("field \"0.1\"", Row(g, "2. Fog", "field", 2));

            g.Run("click Clear all", "frames 190");             // "Sure?" lasts 3 s
            // Once the question lapses, the button reads Clear all again, and a fresh click must
            // ask once more.
            Assert.Contains("\"Clear all\"", g.Screen);
            g.Run("click Clear all");
            Assert.Contains("2. Fog", g.Screen);
            g.Run("click Sure?");
            Assert.Contains("Your effect stack is empty.", g.Screen);
        }

        [Fact]
        public void Another_target_camera_takes_the_effects_and_the_depth_mode_is_given_back()
        {
            using var g = new TestGame();
            g.Run("key F8", "click Library", "click Add", "click Settings & Help");
            // The wait lasts until the added Fog has put the main camera into depth mode.
            g.Until(() => g.State.Contains("\"Main Camera\": fov=75 hdr=True msaa=True depth=Depth"));
            g.Run("click  Overlay Camera", "frames 2");
            // Choosing the overlay camera moves StudioCamera and the depth mode there and gives
            // the main camera back None.
            Assert.Contains("\"Main Camera\": fov=75 hdr=True msaa=True depth=None", g.State);
            Assert.Contains("\"Overlay Camera\": fov=40 hdr=True msaa=True depth=Depth components=Transform,Camera,StudioCamera", g.State);
            g.Run("click  Main camera (auto)", "frames 2");
            // Choosing the automatic main camera reverses the move.
            Assert.Contains("\"Main Camera\": fov=75 hdr=True msaa=True depth=Depth", g.State);
            Assert.Contains("\"Overlay Camera\": fov=40 hdr=True msaa=True depth=None", g.State);
        }

        [Fact]
        public void Preset_list_skips_bad_files_names_unnamed_ones_and_one_id_is_one_file()
        {
            using var g = new TestGame(t =>
            {
                // bad.json is not valid JSON; anon.json is valid but has no name.
                var d = Directory.CreateDirectory(Path.Combine(t.UserDir, "presets")).FullName;
                File.WriteAllText(Path.Combine(d, "bad.json"), "{ nope");
                File.WriteAllText(Path.Combine(d, "anon.json"), "{\"effects\":[]}");
            });
            // The unreadable preset is logged at start and left out of the list.
            Assert.Contains("Bad preset", g.Log);
            g.Run("key F8", "click Presets");
            // An unnamed preset is listed under its file name.
            Assert.Matches("label \"anon\"\n.*label \"0 effects\"\n", g.Screen);
            // "My-Look" and "my look" both map to my_look.json, so the second save overwrites the
            // first.
            Set(g, "\"Name\"", "field", "My-Look");
            g.Run("click Save preset");
            Set(g, "\"Name\"", "field", "my look");
            g.Run("click Save preset");
            var file = Path.Combine(g.UserDir, "presets", "my_look.json");
            Assert.Equal("my look", (string)JObject.Parse(File.ReadAllText(file))["name"]);
            // Only three files remain: the bad file is kept on disk, and the two saves share one
            // file.
            Assert.Equal(new[] { "anon.json", "bad.json", "my_look.json" }, Directory.GetFiles(Path.GetDirectoryName(file)).Select(Path.GetFileName).OrderBy(f => f));
            Assert.DoesNotContain("My-Look", g.Screen);
        }
    }
}
