/*
 * Drives the game through TestGame with user shader files written before start-up, and checks what
 * the effects menu shows and what the native renderer logs. Game writes the files, Run sends menu
 * commands, and Until and Host.Wait give background compiles time to finish. Rows, At and Set turn
 * the numbered control lines of the screen into plain text and control addresses. The tests cover
 * how uniforms become rows, how bad definitions are reported without compiling, how passes render
 * at their scale and mix, and how compiler errors, recompiles and stale results are handled.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ShaderStudio.Tests;

public class CompileTests
{
    /// <summary>
    /// Smallest valid effect, appended after the headers so that only the lines before it are under
    /// test.
    /// </summary>
    const string Fx = "float4 effect(float2 uv) { return scene(uv); }\n";

    /// <summary>A game with these files in the user shaders folder (a .png given in base64).</summary>
    static TestGame Game(params (string file, string text)[] files) => new TestGame(t =>
    {
        // CreateDirectory does nothing if the folder already exists; .png entries are written from
        // their base64 bytes, everything else as UTF-8 text.
        Directory.CreateDirectory(t.UserShaders);
        foreach (var (f, text) in files)
            File.WriteAllBytes(Path.Combine(t.UserShaders, f), f.EndsWith(".png") ? Convert.FromBase64String(text) : System.Text.Encoding.UTF8.GetBytes(text));
    });

    /// <summary>The screen's controls joined by '|', without numbers, "label " and empty slider texts.</summary>
    static string Rows(TestGame g) => Regex.Replace(g.Screen, @"(?m)^#\d+ (label )?", "").Replace("slider \"\"", "slider").Replace("\n", "|");
    /// <summary>
    /// Number of the first control whose line starts with the given text, e.g. a screen line '#12
    /// label "K"' gives 12; when nothing matches the group is empty and int.Parse throws.
    /// </summary>
    static int At(TestGame g, string line) => int.Parse(Regex.Match(g.Screen, "#(\\d+) " + Regex.Escape(line)).Groups[1].Value);
    /// <summary>
    /// Sets the control offset places after a label: with the 'Count' label at #20, the default
    /// offset 1 targets its slider #21, and an offset of 2 reaches the type-in field after it.
    /// </summary>
    static void Set(TestGame g, string label, string value, int offset = 1) => g.Run("set #" + (At(g, "label \"" + label + "\"") + offset) + " " + value);
    /// <summary>
    /// The part is escaped, so brackets, dots and quotes in it count literally.
    /// </summary>
    static int Count(string s, string part) => Regex.Matches(s, Regex.Escape(part)).Count;

    [Fact]
    public void Each_uniform_gets_its_row_in_the_stack_with_its_default_and_range()
    {
        // lut.png is written but gone's nope.png never is, so the card is expected to report it
        // missing; linearDepth is the only depth call, and the card is expected to end with 'uses
        // depth'.
        using var g = Game(("lut.png", "iVBORw0KGgoAAAANSUhEUgAAAAMAAAACCAIAAAASFvFNAAAAEElEQVR4nGP4z8AAQQxwFgBB0gX7h/C5SAAAAABJRU5ErkJggg=="), ("rows.hlsl",
            "// @name Rows\n// @category Testing\n// @description First line\n// @description and more.\n// @author Me\n" +
            "uniform float amount : range(0, 2, 0.5) = 1;  // how much\nuniform float k = 3;\nuniform int count = 2;\n" +
            "uniform int mode : enum(\"Soft\", \"Hard\", \"Wild\") = 1;\nuniform bool invert = true;\nuniform float2 offset = float2(0.5, -1);\n" +
            "uniform float3 tint : color = float3(0.1, 0.2, 0.3);\nuniform color glow = float4(0.4, 0.5, 0.6, 0.7);\n" +
            "uniform texture2D lut : file(\"lut.png\");\nuniform texture2D gone : file(\"nope.png\");\n" +
            "float4 effect(float2 uv) { return scene(uv) * amount + tex(lut, uv) * linearDepth(uv) + tex(gone, uv); }\n"));
        // The library entry shows the @category and 'yours', as the file sits in the user folder.
        g.Run("key F8", "click Library");
        Assert.Contains("label \"Testing  ·  yours  ·  3D\"", g.Screen);
        g.Run("click Testing", "click Add", "click Effects");
        g.Until(() => g.Screen.Contains("label \"ready\""));
        Assert.Contains("button \"▼  1. Rows\"|\"Testing\"|\"ready\"", Rows(g));
        // The two @description lines are joined with a space, and the trailing comment on amount
        // becomes its tip.
        Assert.Contains("\"First line and more.\"|\"Mix\"", Rows(g));
        // Rows follow declaration order: float and int get a slider and a field, the enum a cell
        // per name, the bool a toggle, the float2 a slider per axis, the color-typed ones an
        // R/G/B(/A) slider each, and the textures their file status.
        Assert.Contains("\"Amount\"  (tip: how much)|slider = 1|field \"1\"|\"K\"|slider = 3|field \"3\"|\"Count\"|slider = 2|field \"2\"|" +
            "\"Mode\"|cell \"Soft\"|cell \"Hard\" = selected|cell \"Wild\"|\"Invert\"|toggle \" on\" = on|" +
            "\"Offset\"|\"      x\"|slider = 0.5|field \"0.5\"|\"      y\"|slider = -1|field \"-1\"|" +
            "\"Tint\"|\"R\"|slider = 0.1|\"G\"|slider = 0.2|\"B\"|slider = 0.3|\"Glow\"|\"R\"|slider = 0.4|\"G\"|slider = 0.5|\"B\"|slider = 0.6|\"A\"|slider = 0.7|" +
            "\"Lut\"|\"lut.png  ✓ 3x2\"|\"Gone\"|\"nope.png  (not found - put it next to the .hlsl)\"|button \"Reset values\"|\"uses depth\"", Rows(g));

        // Clicking 'on' flips the toggle, so its text then reads ' off'.
        g.Run("click Wild", "click on");
        Assert.Contains("cell \"Wild\" = selected|\"Invert\"|toggle \" off\" = off", Rows(g));
        // slider ranges: the given one with its step, derived from the default, 0..10 for an int
        Set(g, "Amount", "0.7");
        // Amount keeps its range(0, 2, 0.5), so 0.7 snaps to the 0.5 step; K has no range, so one
        // is derived from its default 3 and 100 is expected to clamp to 6.
        Set(g, "K", "100");
        // Count is an int with 0..10, so 3.4 is expected to come back as 3.
        Set(g, "Count", "3.4");
        // Offset's y defaults to -1, so its derived range stops at -2 and -9 clamps there.
        Set(g, "      y", "-9");
        Assert.Contains("(tip: how much)|slider = 0.5|field \"0.5\"|\"K\"|slider = 6|field \"6\"|\"Count\"|slider = 3|field \"3\"", Rows(g));
        Assert.Contains("\"      y\"|slider = -2|field \"-2\"", Rows(g));
    }

    [Fact]
    public void Bad_definitions_show_their_diagnostics_in_the_card_without_compiling()
    {
        string Head(string name) => "// @name " + name + "\n// @category Bad\n";
        // Repeats a format n times with the index; the pass format doubles its braces so that
        // string.Format leaves single braces in the code.
        string Many(string fmt, int n) => string.Concat(Enumerable.Range(0, n).Select(i => string.Format(fmt, i)));
        using var g = Game(
            ("badline.hlsl", Head("B1") + "uniform float x\n" + Fx),
            ("badtype.hlsl", Head("B2") + "uniform float3x3 m;\n" + Fx),
            ("manytex.hlsl", Head("B3") + Many("uniform texture2D t{0};\n", 5) + Fx),
            ("manyuni.hlsl", Head("B4") + Many("uniform float u{0};\n", 33) + Fx),
            ("manypass.hlsl", Head("B5") + Many("#pass p{0}\nfloat4 p{0}(float2 uv) {{ return scene(uv); }}\n", 18)));
        g.Run("key F8", "click Library", "click Bad");
        // Add buttons are numbered in the Bad category's order, so all five cards go on the stack.
        for (int i = 1; i <= 5; i++) g.Run("click Add " + i);
        g.Run("click Effects");
        // reported at once: no background compile ran
        StartupLibraryTests.InOrder(Rows(g), "\"badline.hlsl(3): could not parse uniform declaration\"", "\"badtype.hlsl(3): unsupported uniform type 'float3x3'\"", "\"manytex.hlsl(7): too many textures (max 4)\"",
            "\"manyuni.hlsl(35): too many uniforms (max 32)\"", "\"manypass.hlsl: too many passes (max 17)\"");
        // Every card shows 'compile error' straight away.
        Assert.Equal(5, Count(g.Screen, "label \"compile error\""));
        // Half a second leaves time for a background compile, so a clean log shows that none was
        // started.
        g.Host.Wait(0.5f);
        Assert.DoesNotContain("failed to compile", g.Log);
    }

    [Fact]
    public void Starter_fog_and_a_two_pass_shader_compile_and_render_at_their_scale_and_mix()
    {
        // blur is declared at scale 0.5 and combine at the default, so at 1920x1080 the first pass
        // is expected at 960x540 and the second at full size as the final one; samplePass(0, uv)
        // reads the blur result.
        using var g = Game(("twopass.hlsl", "// @name Two Pass\n// @category Test\nuniform float amount : range(0, 2) = 1.0;\n#pass blur 0.5\n" +
            "float4 blur(float2 uv) { return scene(uv) * amount; }\n#pass combine\nfloat4 combine(float2 uv) { return samplePass(0, uv) + scene(uv); }\n"));
        g.Run("key F8", "click Library", "click Edit code 2");
        Assert.Contains("label \"compiling...\"", g.Screen); // open in the editor is enough
        g.Until(() => g.Screen.Contains("label \"ready\""));

        g.Run("click Add to stack", "click Library", "click Add 1", "click Add 2", "click Effects");
        // One 'ready' per card: the two-pass file plus the two entries added after it.
        g.Until(() => Count(g.Screen, "label \"ready\"") == 3);
        Assert.Contains("3 active", g.Screen);
        StartupLibraryTests.InOrder(g.Screen, "1. Two Pass", "label \"2 passes\"", "2. Fog", "3. My First Shader");
        g.Host.Wait(0.2f);
        Assert.Matches(@"\[native\]   pass 1: program \d+ 960x540 mix=1\.00 params=1,.*\n.*pass 2: program \d+ 1920x1080 final mix=1\.00", g.Log);

        Set(g, "Mix", "0.5", 2); // the first card's type-in box
        g.Host.Wait(0.2f);
        // Lowering the card's Mix to 0.5 shows in both of its passes.
        Assert.Matches(@"pass 1: program \d+ 960x540 mix=0\.50 .*\n.*pass 2: program \d+ 1920x1080 final mix=0\.50", g.Log);
    }

    [Fact]
    public void Compiler_errors_show_under_their_pass_in_the_card_and_as_lines_in_the_editor_and_a_fixed_file_recompiles()
    {
        using var g = Game(("broken.hlsl", "// @name Broken\nfloat4 effect(float2 uv)\n{\n    return undefinedThing(uv);\n}\n"),
            ("nocombine.hlsl", "// @name No Combine\n#pass blur 0.5\nfloat4 blur(float2 uv) { return scene(uv); }\n#pass combine\n"),
            ("idle.hlsl", "// @name Idle\nfloat4 effect(float2 uv) { return nope; }\n"));
        // Only two of the three files go on the stack; Idle stays in the library.
        g.Run("key F8", "click Library", "click Add 2", "click Add 5", "click Effects");
        g.Until(() => Count(g.Screen, "label \"compile error\"") == 2);
        // Card errors carry the pass name and the compiler's file(line,column) form.
        Assert.Matches(@"label ""\[pass effect]\\nbroken.hlsl\(4,\d+\): error: 'undefinedThing'", g.Screen);
        Assert.Contains("label \"[pass combine]\\nnocombine.hlsl(", g.Screen);

        g.Run("click Code");
        Assert.Contains("label \"[pass effect]\\nLine 4: error - 'undefinedThing'", g.Screen);

        // Fixing the file on disk is enough: after a wait for the change to be noticed, the card
        // recompiles and the editor's line error goes away.
        File.WriteAllText(Path.Combine(g.UserShaders, "broken.hlsl"), "// @name Broken\n" + Fx);
        g.Host.Wait(1.2f);
        g.Until(() => g.Screen.Contains("label \"ready\""));
        Assert.DoesNotContain("Line 4", g.Screen);
        Assert.DoesNotContain("'Idle'", g.Log); // neither on the stack nor in the editor: never compiled
    }

    [Fact]
    public void A_result_for_replaced_source_is_dropped_and_a_broken_edit_keeps_the_old_version_running()
    {
        // Twelve passes make the compile slow enough to still be running when the file changes.
        string slow = "// @name Slow\n// @category Test\n" + string.Concat(Enumerable.Range(0, 12).Select(i => "#pass p" + i + "\nfloat4 p" + i + "(float2 uv) { return scene(uv); }\n"));
        const string bad = "float4 oops(float2 uv) { return nope; }\n";
        using var g = Game(("slow.hlsl", slow));
        string file = Path.Combine(g.UserShaders, "slow.hlsl");
        g.Run("key F8", "click Library", "click Add 3");
        // the twelve passes are still compiling when the source changes
        File.WriteAllText(file, slow + bad);
        // Rescan picks up the changed file while the first compile is still in flight.
        g.Run("click Rescan", "click Effects");
        g.Until(() => g.Screen.Contains("error"));
        // Waiting lets the first, outdated compile finish; the card must still show the error from
        // the newer source, so that late result was dropped.
        g.Host.Wait(2f);
        Assert.Contains("label \"compile error\"", g.Screen);

        File.WriteAllText(file, "// @name Slow\n" + Fx);
        g.Host.Wait(1.2f);
        g.Until(() => g.Screen.Contains("label \"ready\""));
        // Breaking a source that compiled before keeps the last good version on the stack, shown
        // as 'error (old ver.)' and still counted active.
        File.WriteAllText(file, "// @name Slow\n" + Fx + bad);
        g.Host.Wait(1.2f);
        g.Until(() => g.Screen.Contains("label \"error (old ver.)\""));
        Assert.Contains("1 active", g.Screen);
    }
}
