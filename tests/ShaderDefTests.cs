/*
 * Tests for ShaderDef.Parse and ShaderDef.Generate. Each test feeds shader source text and checks
 * the parsed uniforms, passes, metadata, depth flag and diagnostics, or the shader text that
 * Generate produces. The helpers P, S and Lines keep the sources short and make float comparisons
 * independent of the machine's culture. No game runs here, so these tests cover only the parser
 * and the code generator.
 */
using System.Globalization;
using System.Linq;
using Xunit;

namespace ShaderStudio.Tests
{
    public class ShaderDefTests
    {
        /// <summary>
        /// Fx is the smallest valid body. Its entry name "effect" is the pass that Parse assumes
        /// when no #pass line is given.
        /// </summary>
        const string Fx = "float4 effect(float2 uv) { return 0; }";
        /// <summary>
        /// P passes a null path, so diagnostics carry the name "shader.hlsl", as the overflow test
        /// expects.
        /// </summary>
        static ShaderDef P(string src) => ShaderDef.Parse(src, null, false);
        /// <summary>
        /// InvariantCulture keeps "0.25" from becoming "0,25". That matters because the defaults
        /// are joined with commas before they are compared.
        /// </summary>
        static string S(float f) => f.ToString(CultureInfo.InvariantCulture);
        /// <summary>
        /// Lines("uniform float f", 2) yields "uniform float f0;\nuniform float f1;\n". Each
        /// declaration sits on its own line, so declaration i is on line i + 1.
        /// </summary>
        static string Lines(string prefix, int n) => string.Concat(Enumerable.Range(0, n).Select(i => prefix + i + ";\n"));

        /// <summary>
        /// Each row gives the source type keyword, the UType expected, the static declaration
        /// expected in the output, and the read from the parameter array P. Textures become a
        /// #define to a texture slot and get no read.
        /// </summary>
        [Theory]
        [InlineData("float", UType.Float, "static float u;", "u = P[1].x;")]
        [InlineData("half", UType.Float, "static float u;", "u = P[1].x;")]
        [InlineData("float2", UType.Float2, "static float2 u;", "u = P[1].xy;")]
        [InlineData("vec2", UType.Float2, "static float2 u;", "u = P[1].xy;")]
        [InlineData("vec3", UType.Float3, "static float3 u;", "u = P[1].xyz;")]
        [InlineData("float4", UType.Float4, "static float4 u;", "u = P[1];")]
        [InlineData("color", UType.Float4, "static float4 u;", "u = P[1];")]
        [InlineData("int", UType.Int, "static int u;", "u = (int)round(P[1].x);")]
        [InlineData("uint", UType.Int, "static int u;", "u = (int)round(P[1].x);")]
        [InlineData("bool", UType.Bool, "static bool u;", "u = P[1].x > 0.5;")]
        [InlineData("Texture2D", UType.Texture, "#define u _Tex0", null)]
        public void Each_type_declares_its_static_and_reads_its_slot(string type, UType t, string decl, string read)
        {
            // The float a takes slot 0, so u always lands in slot 1 and every read indexes P[1].
            var d = P("uniform float a;\nuniform " + type + " u;\n" + Fx);
            Assert.Null(d.ParseError);
            Assert.Equal(t, d.Uniforms[1].Type);
            Assert.Equal(type == "color", d.Uniforms[1].IsColor);
            // Pass 0 is generated with an empty prelude and, with false, without a #line
            // directive.
            string g = d.Generate(0, "", false);
            // The surrounding newlines make this a whole-line match, not a substring of a longer
            // line.
            Assert.Contains("\n" + decl + "\n", g);
            // Reads are emitted four spaces deep inside the generated main, so the indent is part
            // of the expected text.
            if (read != null) Assert.Contains("\n    " + read + "\n", g);
            else Assert.DoesNotContain("\n    u = ", g);
        }

        /// <summary>
        /// The slider bounds follow the default: with no range, the data give 0..1 for no default,
        /// 0..2x the default (0.25 gives 0..0.5), and plus or minus 2x the largest magnitude
        /// (float3(1,-3,2) gives -6..6). A one-argument range(5) = 2 yields 0..4, the same as an
        /// unranged default of 2.
        /// </summary>
        [Theory]
        [InlineData("float a", "0,0,0,0", 0f, 1f)]
        [InlineData("float2 a = 0.25", "0.25,0.25,0.25,0.25", 0f, 0.5f)]
        [InlineData("float a = -2", "-2,0,0,0", -4f, 4f)]
        [InlineData("float3 a = float3(1, -3, 2)", "1,-3,2,0", -6f, 6f)]
        [InlineData("int a = 3", "3,0,0,0", 0f, 10f)]
        [InlineData("float a : range(-1, 2) = 1", "1,0,0,0", -1f, 2f)]
        [InlineData("float a : range(5) = 2", "2,0,0,0", 0f, 4f)]
        [InlineData("bool a = true", "1,0,0,0", 0f, 1f)]
        [InlineData("bool a = 1", "1,0,0,0", 0f, 1f)]
        [InlineData("float3 a : color", "1,1,1,1", 0f, 1f)]
        [InlineData("float3 a : source_color = 0.5", "0.5,0.5,0.5,1", 0f, 1f)]
        [InlineData("float3 a : color = float3(0.1, 0.2, 0.3)", "0.1,0.2,0.3,1", 0f, 1f)]
        [InlineData("float4 a : color = float4(0.1, 0.2, 0.3, 0.4)", "0.1,0.2,0.3,0.4", 0f, 1f)]
        public void Defaults_and_slider_ranges(string decl, string defaults, float min, float max)
        {
            // A lone uniform line needs no entry function to parse.
            var u = P("uniform " + decl + ";").Uniforms.Single();
            // A colour without a default is white; a colour's fourth component defaults to 1
            // unless it is given.
            Assert.Equal(defaults, string.Join(",", u.Default.Select(S)));
            Assert.Equal((min, max), (u.Min, u.Max));
            // Both the color and source_color hints set IsColor, so one Contains check covers
            // both.
            Assert.Equal(decl.Contains("color"), u.IsColor);
        }

        [Fact]
        public void Enums_steps_files_and_tooltips()
        {
            // Covers a quoted enum with a trailing comment, a bare-word enum on a float, an empty
            // enum, a three-argument hint_range, and file() both quoted and unquoted on two
            // texture spellings.
            var d = P("uniform int m : enum(\"Soft light\", \"Hard\") = 1; // blend mode\n" +
                      "uniform float b : enum(Low, Mid, High);\n" +
                      "uniform int e : enum();\n" +
                      "uniform float s : hint_range(0, 2, 0.05);\n" +
                      "uniform Texture2D lut : file(\"luts/warm.png\");\n" +
                      "uniform texture noise : file(noise.png);\n" + Fx);
            var u = d.Uniforms;
            // Quotes are stripped, but spaces inside a name are kept.
            Assert.Equal(new[] { "Soft light", "Hard" }, u[0].EnumNames);
            // An enum forces Int, with Max equal to the name count minus 1. The trailing //
            // comment becomes the tooltip.
            Assert.Equal((UType.Int, 0f, 1f, 1f, "blend mode"), (u[0].Type, u[0].Min, u[0].Max, u[0].Default[0], u[0].Tooltip));
            Assert.Equal(new[] { "Low", "Mid", "High" }, u[1].EnumNames);
            Assert.Equal((UType.Int, 2f), (u[1].Type, u[1].Max));
            // The float declared with an enum is emitted as an int static.
            Assert.Contains("static int b;", d.Generate(0, "", false));
            // An empty enum gives Max 0, not -1.
            Assert.Equal((0, 0f), (u[2].EnumNames.Length, u[2].Max));
            // The third hint_range argument is the slider step.
            Assert.Equal((true, 0f, 2f, 0.05f), (u[3].HasRange, u[3].Min, u[3].Max, u[3].Step));
            // Textures number their slots apart from the value uniforms, so the first texture is
            // slot 0 even after three uniforms.
            Assert.Equal(("luts/warm.png", 0), (u[4].File, u[4].Slot));
            Assert.Equal(("noise.png", 1), (u[5].File, u[5].Slot));
            Assert.Null(d.ParseError);
        }

        [Fact]
        public void Overflowing_uniform_and_texture_slots_are_dropped_with_a_diagnostic()
        {
            // This creates 33 float uniforms against a limit of 32, then 5 textures against a
            // limit of 4.
            var d = P(Lines("uniform float f", 33) + Lines("uniform Texture2D t", 5) + Fx);
            Assert.Equal(Enumerable.Range(0, 32), d.Uniforms.Where(u => u.Type == UType.Float).Select(u => u.Slot));
            Assert.Equal(Enumerable.Range(0, 4), d.Uniforms.Where(u => u.Type == UType.Texture).Select(u => u.Slot));
            // The 33rd float (f32) and the 5th texture (t4) are left out entirely, not merely left
            // without a slot.
            Assert.DoesNotContain(d.Uniforms, u => u.Name == "f32" || u.Name == "t4");
            Assert.Equal("shader.hlsl(33): too many uniforms (max 32)\nshader.hlsl(38): too many textures (max 4)\n", d.ParseError.Replace("\r", ""));
        }

        [Fact]
        public void Bad_uniforms_are_reported_by_file_and_line_and_take_no_slot()
        {
            var d = ShaderDef.Parse("uniform float = 2;\nuniform matrix m;\nuniform float x = 1\nuniform float ok;\n" + Fx, "/tmp/fx.hlsl", false);
            Assert.Equal("fx.hlsl(1): could not parse uniform declaration\nfx.hlsl(2): unsupported uniform type 'matrix'\nfx.hlsl(3): could not parse uniform declaration\n",
                d.ParseError.Replace("\r", ""));
            // Rejected declarations take no slot, so ok gets slot 0.
            Assert.Equal(("ok", 0), (d.Uniforms.Single().Name, d.Uniforms.Single().Slot));
        }

        [Fact]
        public void Passes_scales_and_the_final_mix()
        {
            // A pass takes either scale= or a bare number and defaults to 1. "# pass" with a space
            // is also accepted, and scales are clamped: 9 becomes 4, and 0.0 becomes 0.001.
            var d = P("#pass a scale=0.5\n#pass b 0.25\n#pass c\n#pass d scale=9\n# pass e scale=0.0\n" + Fx);
            Assert.Equal("a:0.5 b:0.25 c:1 d:4 e:0.001", string.Join(" ", d.Passes.Select(p => p.Entry + ":" + S(p.Scale))));
            Assert.Equal(Fx, d.Body.Split('\n')[5]); // pass lines keep line numbers aligned
            for (int i = 0; i < 5; i++)
            {
                string g = d.Generate(i, "", false);
                Assert.Contains("_SS_ToF4(" + d.Passes[i].Entry + "(_ss_uv))", g);
                // Only the last pass blends its result with the scene through _Mix.x.
                Assert.Equal(i == 4, g.Contains("_ss_c = lerp(scene(_ss_uv), _ss_c, _Mix.x);"));
            }
            // Source without #pass lines gets a single pass named effect at full scale.
            var one = P(Fx).Passes.Single();
            Assert.Equal(("effect", 1f), (one.Entry, one.Scale));
            // The limit is 17 passes. At 18 the error carries no line number, and unlike uniforms
            // all 18 passes are kept.
            Assert.Null(P(Lines("#pass p", 17)).ParseError);
            var many = P(Lines("#pass p", 18));
            Assert.Equal(18, many.Passes.Count);
            Assert.Contains("shader.hlsl: too many passes (max 17)", many.ParseError);
        }

        [Fact]
        public void Depth_words_in_the_body_turn_on_depth()
        {
            // Depth words count anywhere in the body, comments included.
            Assert.True(P("// needs linearDepth\n" + Fx).UsesDepth);
            Assert.True(P("float4 effect(float2 uv) { return isSky(uv); }").UsesDepth);
            Assert.False(P(Fx).UsesDepth);
            // The match is on whole identifiers, so myrawDepth does not count.
            Assert.False(P("float4 effect(float2 uv) { float myrawDepth = 0; return 0; }").UsesDepth);
            // None of these uniform lines, whether valid or rejected, turns depth on.
            Assert.False(P("uniform float3 worldPos;\nuniform matrix viewPos;\nuniform float = _Depth;\n" + Fx).UsesDepth);
        }

        [Fact]
        public void Metadata_lines_fill_the_header_and_stay_in_the_body()
        {
            // The name value is trimmed, keys match regardless of case, and a repeated description
            // is appended with a space.
            var d = P("// @name  Film Grain \n// @category Film\n// @description Adds grain.\n// @DESCRIPTION More.\n// @author Me\n// @version 2\n" + Fx);
            Assert.Equal(("Film Grain", "Film", "Adds grain. More.", "Me"), (d.Name, d.Category, d.Description, d.Author));
            // The metadata comments stay in Body, which keeps line numbers aligned.
            Assert.StartsWith("// @name  Film Grain \n// @category Film\n", d.Body);
            var plain = P(Fx);
            // Without metadata the name is "shader", the category is "Custom" and the description
            // is empty.
            Assert.Equal(("shader", "Custom", ""), (plain.Name, plain.Category, plain.Description));
        }

        [Fact]
        public void Generate_puts_prelude_statics_and_line_directive_before_the_body()
        {
            // The path contains a quote, which must not leak into the #line string.
            var d = ShaderDef.Parse("uniform float a;\nuniform Texture2D lut;\n" + Fx, "/x/my\"fx.hlsl", false);
            string g = d.Generate(0, "PRELUDE", true);
            Assert.StartsWith("PRELUDE\nstatic float a;\n#define lut _Tex0\n#line 1 \"myfx.hlsl\"\n" + d.Body + "\nfloat4 _SS_Main(", g);
            // Uniform values are loaded from P before the entry function is called.
            Assert.True(g.IndexOf("    a = P[0].x;") < g.IndexOf("_SS_ToF4(effect(_ss_uv))"));
            Assert.DoesNotContain("#line", d.Generate(0, "PRELUDE", false));
        }
    }
}
