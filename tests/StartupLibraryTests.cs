/*
 * Tests what a start writes and keeps, the menu key with its cursor and player freeze, library
 * browsing and filtering, creating and deleting shaders, and picking up shader files changed on
 * disk. W seeds files before the game starts, Fx builds a minimal shader with a name and category,
 * R reads a file back, and InOrder checks that substrings appear in order.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ShaderStudio.Tests;

public class StartupLibraryTests
{
    static void W(string dir, string file, string text)
    {
        // The folder is created first, because it may not exist before the game's first start.
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, file), text);
    }

    static string Fx(string name, string cat = "Custom") => "// @name " + name + "\n// @category " + cat + "\nfloat4 effect(float2 uv) { return scene(uv); }\n";
    static string R(string dir, string file) => File.ReadAllText(Path.Combine(dir, file));

    /// <summary>
    /// Each search starts one character after the previous match's start, so parts may overlap. For
    /// example, InOrder("abc", "ab", "b") passes, and a part that is absent or earlier fails.
    /// </summary>
    internal static void InOrder(string s, params string[] parts)
    {
        int at = -1;
        foreach (var p in parts) { at = s.IndexOf(p, at + 1); Assert.True(at >= 0, p + " missing or out of order in:\n" + s); }
    }

    [Fact]
    public void First_start_binds_the_cfg_writes_the_user_folder_and_logs_the_menu_key()
    {
        using var g = new TestGame();
        // The first start writes the cfg with these sections and defaults in this order;
        // TargetCamera is left empty.
        var cfg = File.ReadAllText(Path.Combine(g.ConfigDir, "com.telsavan.shaderstudio.cfg"));
        InOrder(cfg, "[Hotkeys]", "OpenMenu = F8", "ToggleEffects = F9", "[Interface]", "UIScale = 1", "EditorFontSize = 15",
            "LockPlayerWhileMenuOpen = True", "[Rendering]", "EffectsEnabled = True", "FlipY = False", "TargetCamera =");
        Assert.True(Directory.Exists(Path.Combine(g.UserDir, "presets")));
        // API_REFERENCE.hlsl is rewritten on every start, while the other user files are written
        // only when missing.
        Assert.StartsWith("// This file is regenerated every launch", R(g.UserShaders, "API_REFERENCE.hlsl"));
        Assert.Contains("// @name My First Shader", R(g.UserShaders, "my_first_shader.hlsl"));
        Assert.StartsWith("Shader Studio user folder", R(g.UserDir, "README.txt"));
        Assert.Contains("Shader Studio 1.2.0 loaded. Press F8 to open the menu.", g.Log);

        g.Run("key F8");
        Assert.Contains("DX11 ready", g.Screen); // the native renderer
        g.Run("click Library");
        InOrder(g.Screen, "label \"Fog\"", "label \"My First Shader\"");
        // The scene command loads a scene; the window is still there afterwards.
        g.Run("scene"); // the studio object outlives scene loads
        Assert.StartsWith("window", g.Screen);
    }

    [Fact]
    public void Next_start_keeps_user_files_uses_the_cfg_and_restores_the_setup()
    {
        using var g = new TestGame(t =>
        {
            // The seeded cfg moves the menu key to F7, turns the freeze off and turns effects off.
            W(t.ConfigDir, "com.telsavan.shaderstudio.cfg", "[Hotkeys]\nOpenMenu = F7\n[Interface]\nLockPlayerWhileMenuOpen = False\n[Rendering]\nEffectsEnabled = False\n");
            W(t.UserShaders, "my_first_shader.hlsl", Fx("Mine Already"));
            W(t.UserShaders, "API_REFERENCE.hlsl", "old");
            W(t.UserDir, "README.txt", "keep me");
            W(Path.Combine(t.UserDir, "presets"), "my_look.json", "{\"name\":\"My Look\",\"effects\":[]}");
            W(t.UserDir, "current_setup.json", "{\"name\":\"current\",\"effects\":[{\"shader\":\"fog\",\"enabled\":true,\"mix\":0.25,\"values\":{\"density\":[0.1,0,0,0]}}]}");
        });
        Assert.Equal("keep me", R(g.UserDir, "README.txt"));
        Assert.Contains("// @name Mine Already", R(g.UserShaders, "my_first_shader.hlsl"));
        // The stale "old" reference has been replaced, while the README and the user's shader are
        // kept.
        Assert.Contains("samplePass", R(g.UserShaders, "API_REFERENCE.hlsl"));
        Assert.Contains("Press F7 to open the menu.", g.Log);

        g.Run("key F8");
        Assert.Contains("no window", g.Screen);
        g.Run("key F7");
        // Effects start off, as the cfg asks.
        InOrder(g.Screen, "F7 close", "toggle \" Effects ON (F9)\" = off");
        g.Run("click 1. Fog"); // restored collapsed
        // Expanding the restored Fog shows the mix and density read from current_setup.json.
        InOrder(g.Screen, "button \"▼  1. Fog\"", "label \"Mix\"", "field \"0.25\"", "label \"Density\"", "field \"0.1\"");
        // freeze off: the cursor is freed but the game's input flags are left alone
        InOrder(g.State, "cursor: lockState=None visible=True", "lockPlayerInput=False showCursor=False");

        g.Run("click Library");
        Assert.Contains("label \"Mine Already\"", g.Screen);
        // The user's my_first_shader.hlsl replaces the starter entry under its own name.
        Assert.DoesNotContain("My First Shader", g.Screen);
        g.Run("click Presets");
        InOrder(g.Screen, "Built-in presets", "label \"Misty Morning\"", "Your presets", "label \"My Look\"");
    }

    [Fact]
    public void Menu_key_frees_the_cursor_freezes_the_player_saves_on_close_and_F9_switches_effects()
    {
        using var g = new TestGame();
        g.Run("key F8");
        Assert.StartsWith("window", g.Screen);
        // Opening the menu frees the cursor and sets the game's lock and cursor flags.
        InOrder(g.State, "cursor: lockState=None visible=True", "lockPlayerInput=True showCursor=True");

        // the first Add is saved at once, the second falls inside the 1.5 s throttle
        g.Run("click Library", "click Add", "click Add", "key F8");
        Assert.Contains("no window", g.Screen);
        InOrder(g.State, "cursor: lockState=Locked visible=False", "lockPlayerInput=False showCursor=False");
        // Closing the menu writes the pending change, so both Fog entries reach the file.
        Assert.Equal(2, Regex.Matches(R(g.UserDir, "current_setup.json"), "\"shader\": \"fog\"").Count);

        g.Run("key F8", "click Effects");
        // The wait lets both effects compile before F9 is tested.
        g.Until(() => g.Screen.Contains("2 active"));
        g.Run("key F9");
        InOrder(g.Screen, "toggle \" Effects ON (F9)\" = off", "0 active");
        g.Run("key F9");
        Assert.Contains("toggle \" Effects ON (F9)\" = on", g.Screen);
    }

    [Fact]
    public void Freeze_gives_back_only_what_it_changed_even_when_unticked_while_open()
    {
        using var g = new TestGame();
        // The flags are already true before the menu opens, so the freeze changes nothing and
        // gives nothing back.
        CL_GameManager.gMan.lockPlayerInput = CL_GameManager.showCursor = true; // the game's own pause
        g.Run("key F8", "key F8");
        Assert.Contains("lockPlayerInput=True showCursor=True", g.State);

        CL_GameManager.gMan.lockPlayerInput = CL_GameManager.showCursor = false;
        // The freeze sets the flags when the menu opens. Unticking it while open must still clear
        // them on close.
        g.Run("key F8", "click Settings & Help", "click Freeze the player", "key F8");
        Assert.Contains("lockPlayerInput=False showCursor=False", g.State);
    }

    [Fact]
    public void Library_lists_by_category_and_name_filters_adds_and_opens_code()
    {
        using var g = new TestGame(t =>
        {
            W(t.UserShaders, "b.hlsl", Fx("Zeta", "Atmosphere"));
            W(t.UserShaders, "a.hlsl", Fx("Alpha", "Zoo"));
        });
        g.Run("key F8", "click Library");
        var s = g.Screen;
        // Category cells follow All and Yours in alphabetical order. Entries sort by category,
        // then by name: Fog and Zeta (Atmosphere), My First Shader (Custom), Alpha (Zoo).
        InOrder(s, "cell \"All\" = selected", "cell \"Yours\"", "cell \"Atmosphere\"", "cell \"Custom\"", "cell \"Zoo\"",
            "label \"Fog\"", "label \"Zeta\"", "label \"My First Shader\"", "label \"Alpha\"");
        Assert.Equal(3, Regex.Matches(s, "button \"Delete\"").Count); // only your own shaders

        string[] all = { "Fog", "Zeta", "My First Shader", "Alpha" };
        // Shows fails unless each of the four names is visible exactly when it is listed.
        void Shows(params string[] names)
        {
            var sc = g.Screen;
            foreach (var n in all) Assert.True(sc.Contains("label \"" + n + "\"") == names.Contains(n), n + ":\n" + sc);
        }
        g.Run("click Yours"); Shows("Zeta", "My First Shader", "Alpha");
        g.Run("click Atmosphere"); Shows("Fog", "Zeta");
        // #10 is the search field, and it matches the category regardless of case.
        g.Run("click All", "set #10 ZOO"); Shows("Alpha");            // category
        g.Run("set #10 distance"); Shows("Fog");                        // description
        g.Run("set #10 first"); Shows("My First Shader");               // name
        // The search is cleared so the following clicks see the full list.
        g.Run("set #10 ");

        g.Run("click View code");
        InOrder(g.Screen, "fog.hlsl  (built-in, read-only)", "area \"// @name Fog\\n");
        g.Run("click Library", "click Edit code");
        // The built-in Fog offers View code, so the first Edit code belongs to Zeta, whose file is
        // b.hlsl.
        Assert.Contains("b.hlsl", g.Line("label \"Zeta"));
        // Fog's Add comes first, so "Add 2" adds Zeta.
        g.Run("click Library", "click Add 2", "click Effects");
        Assert.Contains("button \"▼  1. Zeta\"", g.Screen);
    }

    [Fact]
    public void New_shader_rescan_open_folder_and_delete_with_confirmation()
    {
        using var g = new TestGame();
        g.Run("key F8", "click Library");
        // a forced scan: the timed one waits a second after start
        File.WriteAllText(Path.Combine(g.UserShaders, "late.hlsl"), Fx("Late One"));
        g.Run("click Rescan");
        Assert.Contains("label \"Late One\"", g.Screen);

        g.Run("click Open folder");
        Assert.EndsWith(g.UserShaders.Replace('\\', '/'), UnityEngine.Player.OpenedUrls.Last());

        string Created(string typed, string file)
        {
            // #11 is the new-shader name field. The file name is the name lowercased with other
            // characters turned into underscores, so "Cool FX!" gives cool_fx.
            g.Run("click Library", "set #11 " + typed, "click New shader");
            Assert.Contains(file + "</color>", g.Screen); // opened in the editor
            return R(g.UserShaders, file);
        }
        Assert.StartsWith("// @name My Shader\n", Created("My Shader", "my_shader.hlsl"));
        Assert.StartsWith("// @name Cool FX!\n", Created("Cool FX!", "cool_fx.hlsl"));
        // A blank name falls back to "My Shader", and because my_shader.hlsl exists the file gets
        // a _2 suffix.
        Assert.StartsWith("// @name My Shader\n", Created("  ", "my_shader_2.hlsl"));

        var cool = Path.Combine(g.UserShaders, "cool_fx.hlsl");
        g.Run("click Library", "set #10 cool", "click Delete");
        Assert.Contains("button \"Sure?\"", g.Screen);
        Assert.True(File.Exists(cool));
        g.Host.Frames(200); // the question lapses after 3 s
        Assert.Contains("button \"Delete\"", g.Screen);
        g.Run("click Delete", "click Sure?");
        Assert.False(File.Exists(cool));
        Assert.DoesNotContain("Cool FX!", g.Screen);
    }

    [Fact]
    public void Hot_reload_picks_up_added_changed_and_removed_files_in_both_folders()
    {
        using var g = new TestGame();
        string builtIn = Path.Combine(g.PluginDir, "shaders");
        g.Run("key F8", "click Library");
        // Lib waits past the timed scan interval before reading the screen.
        string Lib() { g.Host.Wait(1.2f); return g.Screen; }

        W(g.UserShaders, "hot.hlsl", Fx("Hot One"));
        // Files starting with an underscore are helpers and never listed, and neither is
        // API_REFERENCE in either folder.
        W(g.UserShaders, "_helper.hlsl", Fx("Helper"));
        W(builtIn, "extra.hlsl", Fx("Extra"));
        W(builtIn, "_common.hlsl", Fx("Common"));
        var s = Lib();
        InOrder(s, "label \"Extra\"", "label \"Hot One\"");
        Assert.DoesNotMatch("Helper|Common|API_REFERENCE", s);

        W(g.UserShaders, "hot.hlsl", Fx("Hot Two"));
        W(builtIn, "extra.hlsl", Fx("Extra Two"));
        // A user fog.hlsl takes the place of the built-in Fog, which has the same file name.
        W(g.UserShaders, "fog.hlsl", Fx("My Fog", "Atmosphere"));
        s = Lib();
        InOrder(s, "label \"My Fog\"", "label \"Extra Two\"", "label \"Hot Two\"");
        Assert.DoesNotMatch("Hot One|label \"Fog\"", s);

        File.Delete(Path.Combine(g.UserShaders, "hot.hlsl"));
        File.Delete(Path.Combine(g.UserShaders, "fog.hlsl"));
        File.Delete(Path.Combine(builtIn, "extra.hlsl"));
        s = Lib();
        Assert.DoesNotMatch("Hot Two|Extra|My Fog", s);
        // Once the user file is gone, the built-in Fog returns with its category label.
        InOrder(s, "label \"Fog\"", "label \"Atmosphere  ·  3D\""); // the built-in again
    }
}
