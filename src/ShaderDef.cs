/*
 * Turns an .hlsl effect file into a ShaderDef and builds per-pass shader source from it. Parse
 * reads the text line by line. It collects @metadata, #pass entries and uniform declarations,
 * gives each uniform a P[n] or _TexN slot, and keeps every other line as Body. Generate then wraps
 * Body with static uniform variables and a _SS_Main fragment function. That function loads the
 * uniforms from their slots, calls the pass entry and, on the last pass, blends with the scene.
 * Problems found while parsing are gathered as text in ParseError, and parsing carries on past
 * them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace ShaderStudio
{
    /// <summary>
    /// One effect shader authored entirely as an .hlsl file:
    ///
    ///   // @name Bloom                       <- display name
    ///   // @category Atmosphere              <- menu category
    ///   // @description ...
    ///   // @author ...
    ///   uniform float  amount  : range(0, 1) = 0.5;   // UI row + a P[n] slot
    ///   uniform float3 tint    : color = float3(1,1,1);
    ///   uniform int    mode    : enum("A", "B");
    ///   uniform Texture2D lut;                        // bound as _Tex0.._Tex3
    ///
    ///   #pass bright scale=0.5                        // one entry function per pass
    ///   float4 bright(float2 uv) { ... }
    ///
    /// Without a #pass line the entry function is effect(uv).
    ///
    /// No compiler runs here: this produces shader source text that is
    /// compiled into a Shader elsewhere.
    /// </summary>
    public class ShaderDef
    {
        public string Id;                 // file name without extension
        public string Name;
        public string Category = "Custom";
        public string Description = "";
        public string Author = "";
        public string Path;               // disk path, null when none
        public bool BuiltIn;
        public DateTime LastWrite;
        public string Source = "";        // raw .hlsl text (for the editor)
        /// <summary>
        /// Kept in declaration order. Uniforms rejected by the parser are left out, so every entry
        /// here has a valid slot.
        /// </summary>
        public readonly List<UniformDef> Uniforms = new List<UniformDef>();
        public readonly List<PassDef> Passes = new List<PassDef>();
        public string Body = "";          // everything that is not a directive
        /// <summary>
        /// Set when Body mentions any depth identifier, even one inside a comment, because the
        /// check is a plain text match.
        /// </summary>
        public bool UsesDepth;
        /// <summary>
        /// Null when parsing produced no diagnostics; otherwise lines of the form "file(line):
        /// message".
        /// </summary>
        public string ParseError;         // non-fatal diagnostics from parsing
        /// <summary>
        /// Used as the prefix of every diagnostic and as the file name in the #line directive.
        /// </summary>
        public string FileName = "shader.hlsl";

        /// <summary>
        /// Caps non-texture uniforms. Int, bool and enum uniforms also use up one of these slots.
        /// </summary>
        public const int MaxUniformSlots = 32;   // P[0]..P[31]
        public const int MaxTextures = 4;        // _Tex0.._Tex3
        public const int MaxPasses = 17;

        /// <summary>
        /// Groups: 1 type, 2 name, 3 optional hint word such as range or color, 4 the hint's
        /// parenthesised arguments, 5 default value, 6 trailing // comment used as the tooltip.
        /// </summary>
        static readonly Regex RxUniform = new Regex(
            @"^\s*uniform\s+(\w+)\s+(\w+)\s*(?::\s*(\w+)\s*(?:\((.*?)\))?)?\s*(?:=\s*(.*?))?\s*;\s*(?://\s*(.*))?$",
            RegexOptions.Compiled);
        /// <summary>
        /// Group 1 is the entry function name. Group 2 is an optional scale, written either bare
        /// ("#pass bright 0.5") or as "scale=0.5".
        /// </summary>
        static readonly Regex RxPass = new Regex(@"^\s*#\s*pass\s+(\w+)(?:\s+(?:scale\s*=\s*)?([0-9]*\.?[0-9]+))?", RegexOptions.Compiled);
        static readonly Regex RxMeta = new Regex(@"^\s*//\s*@(\w+)\s+(.*)$", RegexOptions.Compiled);
        /// <summary>
        /// Matches signed integers or decimals with an optional exponent, for example "-1.5e2" or
        /// ".5".
        /// </summary>
        static readonly Regex RxNumber = new Regex(@"[-+]?(\d+\.?\d*|\.\d+)([eE][-+]?\d+)?", RegexOptions.Compiled);
        static readonly Regex RxDepth = new Regex(@"\b(rawDepth|linearDepth|eyeDepth|isSky|viewPos|worldPos|viewNormal|worldNormal|_Depth)\b", RegexOptions.Compiled);
        /// <summary>
        /// Captures the text between a pair of double quotes, as used in enum names and file paths.
        /// </summary>
        static readonly Regex RxString = new Regex("\"([^\"]*)\"", RegexOptions.Compiled);

        /// <summary>
        /// Parses with the invariant culture so "0.5" reads the same on every locale; text that
        /// does not parse yields 0.
        /// </summary>
        static float F(string s)
        {
            float v;
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0f;
        }

        public static ShaderDef Parse(string source, string path, bool builtIn)
        {
            // A null source is treated as empty text, which leaves the shader with one default
            // "effect" pass and no uniforms.
            var d = new ShaderDef { Path = path, BuiltIn = builtIn, Source = source ?? "" };
            d.FileName = path != null ? System.IO.Path.GetFileName(path) : "shader.hlsl";
            d.Id = path != null ? System.IO.Path.GetFileNameWithoutExtension(path) : "shader";
            d.Name = d.Id;

            var diag = new StringBuilder();
            // Line endings are normalised first so each array entry is one source line; i + 1 is
            // then the line number shown in diagnostics.
            string[] lines = d.Source.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            var body = new StringBuilder();
            // Float and texture slots are counted separately, so the first float uniform and the
            // first texture both get slot 0.
            int nextFloatSlot = 0;
            int nextTexSlot = 0;

            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];

                // @metadata
                Match m = RxMeta.Match(line);
                // There is no continue here, so metadata lines fall through and stay in Body as
                // ordinary HLSL comments.
                if (m.Success)
                {
                    string key = m.Groups[1].Value.ToLowerInvariant();
                    string val = m.Groups[2].Value.Trim();
                    if (key == "name") d.Name = val;
                    else if (key == "category") d.Category = val;
                    else if (key == "description") d.Description = (d.Description.Length > 0 ? d.Description + " " : "") + val;
                    else if (key == "author") d.Author = val;
                    // unknown @keys are ignored: comments are always safe
                }

                Match pm = RxPass.Match(line);
                if (pm.Success)
                {
                    var ps = new PassDef { Entry = pm.Groups[1].Value };
                    if (pm.Groups[2].Success)
                        ps.Scale = Mathf.Clamp(F(pm.Groups[2].Value), 0.001f, 4f);
                    d.Passes.Add(ps);
                    // The #pass line itself is replaced by an empty line rather than copied into
                    // Body.
                    body.Append('\n'); // keep line numbers aligned with the source
                    continue;
                }

                // uniforms become auto-generated properties and a UI row
                if (line.TrimStart().StartsWith("uniform ", StringComparison.Ordinal))
                {
                    // A trailing // comment is allowed after the semicolon; any other trailing
                    // text makes the match fail and produces a diagnostic.
                    Match um = RxUniform.Match(line);
                    if (!um.Success)
                    {
                        diag.AppendLine(d.FileName + "(" + (i + 1) + "): could not parse uniform declaration");
                        body.Append('\n');
                        continue;
                    }
                    var u = new UniformDef();
                    u.Name = um.Groups[2].Value;
                    string type = um.Groups[1].Value.ToLowerInvariant();
                    string meta = um.Groups[3].Success ? um.Groups[3].Value.ToLowerInvariant() : "";
                    string args = um.Groups[4].Success ? um.Groups[4].Value : "";
                    string deflt = um.Groups[5].Success ? um.Groups[5].Value.Trim() : "";
                    u.Tooltip = um.Groups[6].Success ? um.Groups[6].Value.Trim() : null;

                    switch (type)
                    {
                        case "float": case "half": u.Type = UType.Float; break;
                        case "float2": case "half2": case "vec2": u.Type = UType.Float2; break;
                        case "float3": case "half3": case "vec3": u.Type = UType.Float3; break;
                        case "float4": case "half4": case "vec4": case "color": // 'color' accepted as alias
                            u.Type = UType.Float4; u.IsColor = type == "color"; break;
                        case "int": case "uint": u.Type = UType.Int; break;
                        case "bool": u.Type = UType.Bool; break;
                        case "texture2d": case "sampler2d": case "texture": u.Type = UType.Texture; break;
                        default:
                            diag.AppendLine(d.FileName + "(" + (i + 1) + "): unsupported uniform type '" + type + "'");
                            body.Append('\n'); continue;
                    }

                    // A color or source_color hint marks the uniform as a color, whatever its
                    // declared vector type.
                    if (meta == "color" || meta == "source_color") u.IsColor = true;
                    if (meta == "range" || meta == "hint_range")
                    {
                        MatchCollection nums = RxNumber.Matches(args);
                        // Needs at least two numbers; range(0) alone sets no range, and a third
                        // number becomes the step.
                        if (nums.Count >= 2) { u.HasRange = true; u.Min = F(nums[0].Value); u.Max = F(nums[1].Value); }
                        if (nums.Count >= 3) u.Step = F(nums[2].Value);
                    }
                    // Enum values can be quoted names or, when there are no quotes, bare
                    // comma-separated names. The uniform becomes an Int ranging over the indices,
                    // so enum("A", "B") gives Min 0 and Max 1.
                    if (meta == "enum")
                    {
                        var names = new List<string>();
                        foreach (Match nm in RxString.Matches(args)) names.Add(nm.Groups[1].Value);
                        if (names.Count == 0)
                            foreach (string part in args.Split(','))
                                if (part.Trim().Length > 0) names.Add(part.Trim());
                        u.EnumNames = names.ToArray(); u.Type = UType.Int;
                        u.HasRange = true; u.Min = 0f; u.Max = Mathf.Max(0, names.Count - 1);
                    }
                    if (meta == "file")
                    {
                        Match fm = RxString.Match(args);
                        u.File = fm.Success ? fm.Groups[1].Value : args.Trim();
                    }

                    // A uniform that exceeds its slot limit is dropped with a diagnostic: it is
                    // not added to Uniforms and its line stays empty.
                    if (u.Type == UType.Texture)
                    {
                        if (nextTexSlot >= MaxTextures)
                        {
                            diag.AppendLine(d.FileName + "(" + (i + 1) + "): too many textures (max " + MaxTextures + ")");
                            body.Append('\n'); continue;
                        }
                        u.Slot = nextTexSlot++;
                    }
                    else
                    {
                        if (nextFloatSlot >= MaxUniformSlots)
                        {
                            diag.AppendLine(d.FileName + "(" + (i + 1) + "): too many uniforms (max " + MaxUniformSlots + ")");
                            body.Append('\n'); continue;
                        }
                        u.Slot = nextFloatSlot++;

                        // defaults
                        if (u.IsColor) { u.Default[0] = u.Default[1] = u.Default[2] = u.Default[3] = 1f; }
                        if (u.Type == UType.Bool)
                            u.Default[0] = (deflt.Trim().ToLowerInvariant() == "true" || deflt.Trim() == "1") ? 1f : 0f;
                        else if (deflt.Length > 0)
                        {
                            MatchCollection nums = RxNumber.Matches(deflt);
                            // float3(1,2,3) / float4(...): strip the ctor name first
                            string numText = deflt;
                            // The constructor name is removed before numbers are scanned.
                            // Otherwise the "3" in "float3(1.0, 0.7, 0.4)" would be read as the
                            // first component, giving 3, 1, 0.7, 0.4.
                            int op = deflt.IndexOf('(');
                            if (op >= 0) { numText = deflt.Substring(op + 1); nums = RxNumber.Matches(numText); }
                            // At most four numbers are used; extra values are ignored.
                            int n = Mathf.Min(4, nums.Count);
                            for (int k = 0; k < n; k++) u.Default[k] = F(nums[k].Value);
                            // a single number fills the other components
                            if (n == 1 && u.Components > 1 && !u.IsColor)
                                for (int k = 1; k < 4; k++) u.Default[k] = u.Default[0];
                            // A single value for a color becomes a grey: RGB all take it and alpha
                            // stays at 1.
                            if (n == 1 && u.IsColor) { u.Default[1] = u.Default[2] = u.Default[0]; }
                            if (n == 3 && u.IsColor) u.Default[3] = 1f;
                        }
                        // Int uniforms with no range hint get a slider from 0 to 10; bools get no
                        // range at all.
                        if (!u.HasRange && u.Type == UType.Int) { u.Min = 0; u.Max = 10; }
                        // Colors are skipped here because they are edited with a color control
                        // instead of a slider.
                        if (!u.HasRange && (u.Type == UType.Float || u.Type == UType.Float2 || u.Type == UType.Float3 || u.Type == UType.Float4) && !u.IsColor)
                        {
                            // derive a usable slider range from the default
                            float mag = 0f;
                            for (int k = 0; k < u.Components; k++) mag = Mathf.Max(mag, Mathf.Abs(u.Default[k]));
                            // For example, a default of 0.5 gives 0..1 and a default of 0 gives
                            // 0..1. A float2 of (-2, 1) gives a magnitude of 2, so the range is
                            // -4..4.
                            u.Min = 0f; u.Max = mag > 0f ? mag * 2f : 1f;
                            for (int k = 0; k < u.Components; k++) if (u.Default[k] < 0f) u.Min = -u.Max;
                        }
                    }
                    d.Uniforms.Add(u);
                    body.Append('\n');
                    continue;
                }

                body.Append(line).Append('\n');
            }

            d.Body = body.ToString();
            // Files without a #pass line get one pass that calls effect(uv).
            if (d.Passes.Count == 0) d.Passes.Add(new PassDef { Entry = "effect" });
            // Going over the limit only adds a diagnostic; all passes are still kept in Passes.
            if (d.Passes.Count > MaxPasses)
                diag.AppendLine(d.FileName + ": too many passes (max " + MaxPasses + ")");
            d.UsesDepth = RxDepth.IsMatch(d.Body);
            d.ParseError = diag.Length > 0 ? diag.ToString() : null;
            return d;
        }

        /// <summary>
        /// With the default single pass, index 0 is the final pass.
        /// </summary>
        public bool IsFinalPass(int i) => i == Passes.Count - 1;

        /// <summary>Generate the shader source for one pass.</summary>
        public string Generate(int passIndex, string prelude, bool lineDirectives)
        {
            // passIndex must be a valid index into Passes and prelude must not be null.
            var sb = new StringBuilder(prelude.Length + Body.Length + 2048);
            sb.Append(prelude).Append('\n');

            // declare every uniform as a variable that fetches from its property
            foreach (UniformDef u in Uniforms)
            {
                // The uniforms are declared as statics before Body so that user functions can read
                // them; _SS_Main assigns their values before it calls the entry function.
                switch (u.Type)
                {
                    case UType.Float: sb.Append("static float ").Append(u.Name).Append(";\n"); break;
                    case UType.Float2: sb.Append("static float2 ").Append(u.Name).Append(";\n"); break;
                    case UType.Float3: sb.Append("static float3 ").Append(u.Name).Append(";\n"); break;
                    case UType.Float4: sb.Append("static float4 ").Append(u.Name).Append(";\n"); break;
                    case UType.Int: sb.Append("static int ").Append(u.Name).Append(";\n"); break;
                    case UType.Bool: sb.Append("static bool ").Append(u.Name).Append(";\n"); break;
                    case UType.Texture:
                        // Texture names become macros for _TexN, so user code that samples lut
                        // actually uses the bound texture slot.
                        sb.Append("#define ").Append(u.Name).Append(" _Tex").Append(u.Slot).Append('\n');
                        break; // macro, so the auto-fetch below is skipped
                }
            }

            if (lineDirectives)
                sb.Append("#line 1 \"").Append(FileName.Replace("\"", "")).Append("\"\n");
            sb.Append(Body);

            sb.Append("\nfloat4 _SS_Main(float4 _ss_pos : SV_Position) : SV_Target\n{\n");
            // The pixel position is multiplied by _OutSize.zw to get uv, and PIXEL multiplies uv
            // back by _OutSize.xy.
            sb.Append("    float2 _ss_uv = _ss_pos.xy * _OutSize.zw;\n");
            // When _Flags.z is above 0.5, v is flipped so uv runs the other way vertically.
            sb.Append("    if (_Flags.z > 0.5) _ss_uv.y = 1.0 - _ss_uv.y;\n");
            sb.Append("    PIXEL = _ss_uv * _OutSize.xy;\n");
            // Texture uniforms are left out of this loop; they have no P slot and are reached
            // through their macro.
            foreach (UniformDef u in Uniforms)
            {
                string prop = "P[" + u.Slot + "]";
                switch (u.Type)
                {
                    case UType.Float: sb.Append("    ").Append(u.Name).Append(" = ").Append(prop).Append(".x;\n"); break;
                    case UType.Float2: sb.Append("    ").Append(u.Name).Append(" = ").Append(prop).Append(".xy;\n"); break;
                    case UType.Float3: sb.Append("    ").Append(u.Name).Append(" = ").Append(prop).Append(".xyz;\n"); break;
                    case UType.Float4: sb.Append("    ").Append(u.Name).Append(" = ").Append(prop).Append(";\n"); break;
                    // Int values are rounded before the cast, so a stored 1.6 becomes 2 and not 1.
                    case UType.Int: sb.Append("    ").Append(u.Name).Append(" = (int)round(").Append(prop).Append(".x);\n"); break;
                    case UType.Bool: sb.Append("    ").Append(u.Name).Append(" = ").Append(prop).Append(".x > 0.5;\n"); break;
                }
            }

            // Every pass passes its entry's result through _SS_ToF4 before it is returned.
            sb.Append("    float4 _ss_c = _SS_ToF4(").Append(Passes[passIndex].Entry).Append("(_ss_uv));\n");
            if (IsFinalPass(passIndex))
                sb.Append("    _ss_c = lerp(scene(_ss_uv), _ss_c, _Mix.x);\n");
            sb.Append("    return _ss_c;\n}\n");
            return sb.ToString();
        }

        /// <summary>A starter file the user sees in the editor.</summary>
        public static string NewShaderTemplate(string name)
        {
            // The template has no #pass line, so it defines effect(uv), the entry used by default.
            // Its uniforms show the range and color hints and a tooltip comment.
            return
"// @name " + name + "\n" +
"// @category Custom\n" +
"// @description My own effect. Edit me, then press Save & Compile (Ctrl+S).\n" +
"\n" +
"uniform float strength : range(0, 1) = 0.5;     // how strong the effect is\n" +
"uniform float3 tint : color = float3(1.0, 0.7, 0.4);\n" +
"uniform float speed : range(0, 5) = 1.0;\n" +
"\n" +
"float4 effect(float2 uv)\n" +
"{\n" +
"    // wobble the image a little\n" +
"    float2 offset = float2(sin(uv.y * 30.0 + TIME * speed), cos(uv.x * 30.0 + TIME * speed)) * 0.003 * strength;\n" +
"    float3 col = scene(uv + offset).rgb;\n" +
"\n" +
"    // tint the shadows\n" +
"    float l = luma(col);\n" +
"    col = lerp(col, col * tint, strength * (1.0 - l));\n" +
"\n" +
"    return float4(col, 1.0);\n" +
"}\n";
        }
    }
}
