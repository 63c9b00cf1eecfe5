/*
 * Drives TestGame through its text commands to check the session file, the Unity FX override
 * volume, the Rendering group, the settings tab and the menu window itself. Most checks read
 * g.State, the engine state print-out, or g.Screen, the drawn controls, after clicks and sets
 * addressed through Do. A restart is a second GameHost on the same folder, which reads the saved
 * setup back. Rendering overrides are expected to change engine settings only while on and to give
 * the game's own values back when switched off.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ShaderStudio.Tests
{
    public class SessionFxRenderingWindowTests
    {
        /// <summary>Runs commands; "{Label|k}" stands for "#" + (index of the control drawn with that text + k).</summary>
        static void Do(TestGame g, params string[] commands)
        {
            // Each {Label|k} is replaced before running: the first screen line with "Label" in
            // quotes gives its #number, plus k; with Intensity at #40, {Intensity|1} becomes #41
            // and {Intensity|-1} the tick box #39.
            foreach (var c in commands)
                g.Run(Regex.Replace(c, @"\{(.+?)\|(-?\d+)\}", m => "#" + (int.Parse(Regex.Match(
                    g.Screen.Split('\n').First(l => l.Contains("\"" + m.Groups[1].Value + "\"")), @"^#(\d+)").Groups[1].Value) + int.Parse(m.Groups[2].Value))));
        }

        /// <summary>
        /// Cuts the print-out from the first volume line up to 'frame:', so two states compare on
        /// the Unity FX part only; Substring throws if no volume is printed.
        /// </summary>
        static string Fx(string state) => state.Substring(state.IndexOf("volume \"")).Split("frame:")[0];

        [Fact]
        public void Session_state_is_saved_throttled_on_close_and_on_quit_and_restored_at_the_next_start()
        {
            using (var g = new TestGame())
            {
                // Reads the file from disk each time, so every check sees what was last written.
                string Saved() => File.ReadAllText(Path.Combine(g.UserDir, "current_setup.json"));
                Do(g, "key F8", "click Library", "click Add", "click Rendering", "click Field of view");
                Assert.Contains("\"shader\": \"fog\"", Saved());          // first change: saved at once
                Assert.Contains("\"fovOverride\": false", Saved());       // next one waits out 1.5 s
                // Running frames past the 1.5 s wait lets the held-back change reach the file.
                g.Host.Frames(90);
                Assert.Contains("\"fovOverride\": true", Saved());
                Do(g, "click Unity FX", "click Override the game's", "key F8");
                Assert.Contains("\"unityFxEnabled\": true", Saved());     // menu close
                Do(g, "key F8", "click Rendering", "click Unity fog", "quit");
                Assert.Contains("\"fogOverride\": true", Saved());        // quit

                // A second host on the same game folder stands for the next start and must restore
                // the fov, fog, FX volume and stack from the file.
                var h = new GameHost.GameHost(g.Dir);
                h.Frames(2);
                var s = h.Run("state");
                Assert.Contains("\"Main Camera\": fov=90", s);
                Assert.Contains("fog=True", s);
                Assert.Contains("volume \"ShaderStudio_UnityFX\": enabled=True", s);
                h.Run("key F8");
                Assert.Contains("1. Fog", h.Run("screen"));
            }
        }

        [Fact]
        public void A_broken_session_file_is_reported_and_the_game_starts_with_an_empty_stack()
        {
            using (var g = new TestGame(t =>
            {
                Directory.CreateDirectory(t.UserDir);
                // Not valid JSON, so loading the setup fails at start-up.
                File.WriteAllText(Path.Combine(t.UserDir, "current_setup.json"), "{ broken");
            }))
            {
                Assert.Contains("Could not load last setup", g.Log);
                g.Run("key F8");
                Assert.Contains("Your effect stack is empty.", g.Screen);
            }
        }

        [Fact]
        public void Unity_fx_overrides_every_parameter_kind_and_keeps_them_in_presets_and_the_session()
        {
            using (var g = new TestGame())
            {
                Do(g, "key F8", "click Unity FX", "click Override the game's");
                // Switching the override on creates the global volume shown here, with weight 1
                // until the strength slider moves.
                Assert.Contains("volume \"ShaderStudio_UnityFX\": enabled=True global=True layer=8 priority=100000 weight=1", g.State);
                // The strength slider maps straight to the volume weight.
                Do(g, "set {Override strength|1} 0.25", "click Override 2");
                Assert.Contains("weight=0.25", g.State);
                Assert.Contains("Bloom: enabled=True intensity=0 softKnee=0.5 color=RGBA(1, 1, 1, 1) fastMode=False\n", g.State.Replace("\r", ""));
                Do(g, "set {Intensity|1} 3");                              // greyed out until its box is ticked
                Assert.Contains("intensity=0 ", g.State);
                Do(g, "click {Intensity|-1}", "set {Intensity|1} 20",      // Min(0): slider 0..10
                    "click {Soft Knee|-1}", "set {Soft Knee|1} 2",        // Range(0, 1)
                    "click {Color|-1}", "set {Color|2} 0.5",
                    "click {Fast Mode|-1}", "click {Fast Mode|1}", "click Effect ON",
                    "click Override", "click {Sample Count|-1}", "set {Sample Count|2} 12",
                    "click {Direction|-1}", "set {Direction|8} 0.5", "click {Weights|-1}", "set {Weights|11} 0.5",
                    "click Override 3", "click {Mode|-1}", "click Masked", "click {Center|-1}", "set {Center|2} 0.25");
                // Snapshot of the whole FX part, compared again after a preset load and after a
                // restart; Bloom is off because 'Effect ON' was clicked.
                var fx = Fx(g.State);
                Assert.Contains("Bloom: enabled=False intensity=10(override) softKnee=1(override) color=RGBA(0.5, 1, 1, 1)(override) fastMode=True(override)", fx);
                Assert.Contains("AmbientOcclusion: enabled=True sampleCount=12(override) direction=(0, 1, 0.5)(override) weights=(1, 1, 1, 0.5)(override)", fx);
                Assert.Contains("Vignette: enabled=True mode=Masked(override) center=(0.25, 0.5)(override) intensity=0\n", fx.Replace("\r", ""));

                // Collapsing the Vignette section hides its controls, so the Masked cell is no
                // longer drawn.
                Do(g, "click ▼  Vignette");
                Assert.DoesNotContain("\"Masked\"", g.Screen);
                // After saving a preset, turning the override off removes every effect from the
                // state.
                Do(g, "click Presets", "click Save preset", "click Unity FX", "click Override 2");
                Assert.DoesNotContain("Bloom", g.State);
                // Loading the preset brings back exactly the same overrides.
                Do(g, "click Presets", "click Load 2");
                Assert.Equal(fx, Fx(g.State));

                g.Run("quit");
                var h = new GameHost.GameHost(g.Dir);
                h.Frames(2);
                // The session file keeps them across a restart as well.
                Assert.Equal(fx, Fx(h.Run("state")));
            }
        }

        [Fact]
        public void Unity_fx_settings_kept_while_the_override_is_off_survive_a_save_and_apply_when_it_is_switched_on()
        {
            using (var g = new TestGame(t =>
            {
                Directory.CreateDirectory(t.UserDir);
                // Starts from a saved setup with the override off, weight 0.5 and a Bloom
                // intensity of 4 marked as overridden.
                File.WriteAllText(Path.Combine(t.UserDir, "current_setup.json"), "{\"unityFxEnabled\": false, \"unityFxWeight\": 0.5, " +
                    "\"unityFx\": {\"Bloom\": {\"enabled\": true, \"p\": {\"intensity\": {\"o\": true, \"v\": [4]}}}}}");
            }))
            {
                // Opening and closing the menu triggers a save, and the kept Bloom setting must
                // survive it though the override is off.
                Do(g, "key F8", "key F8");
                Assert.Contains("\"intensity\"", File.ReadAllText(Path.Combine(g.UserDir, "current_setup.json")));
                Do(g, "key F8", "click Unity FX", "click Override the game's");
                // Switching on applies the kept values at once.
                Assert.Contains("weight=0.5\n  Bloom: enabled=True intensity=4(override)", g.State.Replace("\r", ""));
                Do(g, "click Override the game's");                      // off: the volume is hidden, the profile kept
                Assert.Contains("enabled=False global=True layer=8 priority=100000 weight=0.5\n  Bloom", g.State.Replace("\r", ""));
            }
        }

        [Fact]
        public void Unity_fx_adds_a_layer_to_a_camera_without_one_once_resources_exist()
        {
            using (var g = new TestGame())
            {
                // Destroying every PostProcessResources leaves nothing to build a layer from.
                foreach (var r in UnityEngine.Resources.FindObjectsOfTypeAll<UnityEngine.Rendering.PostProcessing.PostProcessResources>())
                    UnityEngine.Object.Destroy(r);
                // Overlay Camera is picked as the target before the override is switched on.
                Do(g, "key F8", "click Settings & Help", "click Overlay Camera", "click Unity FX", "click Override the game's");
                Assert.Contains("no post-processing layer and no resources were found", g.Screen);
                Assert.DoesNotContain("volume \"", g.State);

                // Once resources exist, one frame is enough for the layer to be added to the
                // chosen camera.
                UnityEngine.ScriptableObject.CreateInstance<UnityEngine.Rendering.PostProcessing.PostProcessResources>();
                g.Host.Frames(1);
                Assert.Contains("Overrides active on camera 'Overlay Camera' (volume layer  #31) - layer added by Shader Studio", g.Screen);
                var s = g.State;
                // volumeLayer is the mask for layer 31: 1 << 31 overflows to int.MinValue,
                // -2147483648.
                Assert.Contains("PostProcessLayer(volumeLayer=-2147483648)", s.Split('\n').First(l => l.Contains("\"Overlay Camera\"")));
                Assert.Contains("layer=31", s);

                // Back on the main camera, its own layer with volume layer 8 is used and nothing
                // is added.
                Do(g, "click Settings & Help", "click Main camera (auto)", "click Unity FX");
                Assert.Contains("layer=8", g.State);
                Assert.Contains("Overrides active on camera 'Main Camera' (volume layer  #8)", g.Screen);
                Assert.DoesNotContain("layer added", g.Screen);            // the main camera had its own layer
            }
        }

        /// <summary>
        /// Each row gives the commands that switch an option on, state expected while on, state
        /// expected once off, and the commands to switch off, or null to repeat the first on
        /// command as a toggle; e.g. Lights with brightness and range 2 turn the Sun's 1.2 and 10
        /// into 2.4 and 20.
        /// </summary>
        [Theory]
        [InlineData("click Shadow quality", "resolution=VeryHigh distance=120 cascades=4", "resolution=Medium distance=60 cascades=2", null)]
        [InlineData("click All hard;click {Shadow darkness|-1};set {Shadow darkness|1} 0.5", "0.85, 1) shadows=Hard strength=0.5", "0.85, 1) shadows=Soft strength=1", "click Game default;click {Shadow darkness|-1}")]
        [InlineData("click Lights;set {Brightness|1} 2;set {Range|1} 2", "\"Sun\": Directional intensity=2.4 range=20", "\"Sun\": Directional intensity=1.2 range=10", null)]
        [InlineData("click Ambient light;set {Ambient multiplier|1} 2", "ambient=RGBA(0.4, 0.4, 0.5, 1)", "ambient=RGBA(0.2, 0.2, 0.25, 1)", null)]
        [InlineData("click Unity fog", "fog=True fogColor=RGBA(0.5, 0.55, 0.6, 1) fogDensity=0.02 fogMode=ExponentialSquared", "fog=False fogColor=RGBA(0.5, 0.5, 0.5, 1) fogDensity=0.01 fogMode=Exponential", null)]
        [InlineData("click Reflections;set {Reflection intensity|1} 2", "reflections=2", "reflections=1", null)]
        [InlineData("click Field of view", "\"Main Camera\": fov=90", "\"Main Camera\": fov=75", null)]
        [InlineData("click Anti-aliasing (MSAA)", "msaa=4", "msaa=0", null)]
        [InlineData("click HDR;click HDR camera", "hdr=False", "\"Main Camera\": fov=75 hdr=True", null)]
        [InlineData("click Detail", "pixelLights=8 aniso=ForceEnable lodBias=2", "pixelLights=4 aniso=Enable lodBias=1", null)]
        public void Rendering_group_changes_the_engine_while_on_and_gives_back_the_games_values_when_off(string on, string onState, string offState, string off)
        {
            using (var g = new TestGame())
            {
                Do(g, "key F8", "click Rendering");
                Do(g, on.Split(';'));
                Assert.Contains(onState, g.State);
                // The shadow row switches back by picking 'Game default' and unticking the
                // darkness box, since 'All hard' is not a toggle.
                Do(g, (off ?? on.Split(';')[0]).Split(';'));
                Assert.Contains(offState, g.State);
                // The on value must be gone, not only the off value present.
                Assert.DoesNotContain(onState, g.State);
            }
        }

        [Fact]
        public void Rendering_picks_up_new_lights_within_a_second_and_a_new_scene_afresh()
        {
            using (var g = new TestGame())
            {
                // Double brightness and the FOV override are on before any new light appears.
                Do(g, "key F8", "click Rendering", "click Lights", "set {Brightness|1} 2", "click Field of view");
                var torch = new UnityEngine.GameObject("Torch");
                torch.AddComponent<UnityEngine.Light>();
                UnityEngine.Object.DontDestroyOnLoad(torch);                // a light that survives scene loads
                g.Host.Wait(1.2f);
                // A light made after switching on is found within about a second and doubled from
                // its default 1 to 2.
                Assert.Contains("\"Torch\": Point intensity=2 ", g.State);
                // Loading a scene brings a fresh Sun, which is scaled again from its own value.
                g.Run("scene");
                g.Host.Wait(1.2f);
                Assert.Contains("\"Sun\": Directional intensity=2.4", g.State);
                Assert.Contains("\"Torch\": Point intensity=2 ", g.State);   // scaled from its original once, not twice
                Assert.Contains("\"Main Camera\": fov=90", g.State);
                // Switching off gives back Sun 1.2, Torch 1 and fov 75.
                Do(g, "click Lights", "click Field of view");
                Assert.Contains("\"Sun\": Directional intensity=1.2", g.State);
                Assert.Contains("\"Torch\": Point intensity=1 ", g.State);
                Assert.Contains("\"Main Camera\": fov=75", g.State);
            }
        }

        [Fact]
        public void Rendering_gives_back_a_quality_value_the_game_changed_after_the_override_was_off()
        {
            using (var g = new TestGame())
            {
                Do(g, "key F8", "click Rendering", "click Shadow quality", "click Shadow quality");
                UnityEngine.QualitySettings.shadowDistance = 33f;           // the game's own options change
                // Switching on and off again must give back the game's newer 33, not the value
                // taken the first time.
                Do(g, "click Shadow quality", "click Shadow quality");
                Assert.Contains("distance=33 ", g.State);
            }
        }

        [Fact]
        public void Settings_tab_changes_menu_size_font_freeze_flip_and_camera_and_shows_status_help_and_log()
        {
            using (var g = new TestGame())
            {
                Do(g, "key F8", "click Settings & Help");
                var s = g.Screen;
                // The status line names the chosen camera, the graphics API and the shader
                // compiler state.
                Assert.Contains("Current: Main Camera   ·   API: Direct3D11   ·   DirectX 11 shader compiler ready.", s);
                Assert.Contains("Every effect is a plain HLSL file", s);
                Assert.Contains("Renderer log", s);
                Assert.Contains("renderer ready", s);

                Do(g, "click Overlay Camera");
                Assert.Contains("Current: Overlay Camera", g.Screen);
                // The chosen camera carries a StudioCamera component next to its Camera.
                Assert.Contains("Camera,StudioCamera", g.State.Split('\n').First(l => l.Contains("\"Overlay Camera\"")));

                Do(g, "set {Menu size|1} 2.5", "set {Code font size|1} 20", "click Flip shaders vertically");
                Assert.StartsWith("window (x:0, y:0, width:768, height:432)", g.Screen);  // 1920x1080 at 2.5 = 768x432
                // All three settings are written to the config file straight away.
                var cfg = File.ReadAllText(Path.Combine(g.ConfigDir, "com.telsavan.shaderstudio.cfg"));
                Assert.Contains("UIScale = 2.5", cfg);
                Assert.Contains("EditorFontSize = 20", cfg);
                Assert.Contains("FlipY = True", cfg);

                // While the menu is open the player is frozen and the cursor shown by default.
                Assert.Contains("lockPlayerInput=True showCursor=True", g.State);
                Do(g, "click Freeze the player", "key F8");
                Assert.Contains("lockPlayerInput=False showCursor=False", g.State);   // given back on close
                Do(g, "key F8");
                Assert.Contains("lockPlayerInput=False showCursor=False", g.State);   // not frozen any more
            }
        }

        [Fact]
        public void Window_moves_by_its_title_resizes_by_its_grip_and_stays_on_screen_at_least_640x400()
        {
            using (var g = new TestGame())
            {
                // Dragging the title by +200,+100 moves the window from 60,60 to 260,160; its size
                // stays 1000x700.
                g.Run("key F8", "mouse down 100 70", "mouse drag 300 170", "mouse up 300 170");
                Assert.StartsWith("window (x:260, y:160, width:1000, height:700)", g.Screen);
                // Dragging far off screen stops where the window still fits: 1920 - 1000 = 920 and
                // 1080 - 700 = 380.
                g.Run("mouse down 300 170", "mouse drag 3000 3000", "mouse up 3000 3000");
                Assert.StartsWith("window (x:920, y:380, width:1000, height:700)", g.Screen);
                // The grip sits just inside the bottom-right corner at 1920,1080; shrinking by
                // 600x500 would give 400x200, which is raised to the 640x400 minimum.
                g.Run("mouse down 1910 1070", "mouse drag 1310 570", "mouse up 1310 570");      // grip: -600, -500
                Assert.StartsWith("window (x:920, y:380, width:640, height:400)", g.Screen);
                // The grip has moved with the corner to about 1560,780; growing by 100x50 gives
                // 740x450.
                g.Run("mouse down 1550 770", "mouse drag 1650 820", "mouse up 1650 820");       // grip: +100, +50
                Assert.StartsWith("window (x:920, y:380, width:740, height:450)", g.Screen);
            }
        }

        [Fact]
        public void Tooltips_follow_the_mouse_and_toasts_show_for_four_seconds()
        {
            using (var g = new TestGame())
            {
                // Offset 0 hovers the label itself, whose tooltip shows both as text and as a box.
                Do(g, "key F8", "click Unity FX", "hover {Override strength|0}");
                Assert.Contains("tooltip: How strongly your overrides replace the game's look.", g.Screen);
                Assert.Contains("box \"How strongly your overrides replace the game's look.\"", g.Screen);

                Do(g, "click Library", "click Rescan");
                Assert.Contains("box \"Shader folders rescanned.\"", g.Screen);
                // At 3.5 s the toast is still up; after 4.2 s in all it is gone, past its four
                // seconds.
                g.Host.Wait(3.5f);
                Assert.Contains("box \"Shader folders rescanned.\"", g.Screen);
                g.Host.Wait(0.7f);
                Assert.DoesNotContain("rescanned", g.Screen);
            }
        }
    }
}
