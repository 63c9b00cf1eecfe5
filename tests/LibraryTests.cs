/*
 * Checks how Library merges a built-in and a user shader folder by id, and how it builds file-safe
 * ids and free user paths. Each test instance works under its own temporary root, which Dispose
 * removes.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ShaderStudio.Tests
{
    public sealed class LibraryTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps tests from sharing files.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "ss-lib-" + Guid.NewGuid().ToString("N"));
        string Bi => Path.Combine(root, "builtin");
        string User => Path.Combine(root, "user");

        string W(string dir, string file, string name = "x")
        {
            Directory.CreateDirectory(dir);
            string p = Path.Combine(dir, file);
            File.WriteAllText(p, "// @name " + name + "\nfloat4 effect(float2 uv) { return 0; }\n");
            return p;
        }

        Library Lib()
        {
            var lib = new Library();
            lib.Init(Bi, User, "");
            lib.Scan(true);
            return lib;
        }

        /// <summary>
        /// An IOException during cleanup is ignored, so cleanup cannot fail a test.
        /// </summary>
        public void Dispose() { try { Directory.Delete(root, true); } catch (IOException) { } }

        [Fact]
        public void User_file_replaces_a_built_in_until_it_goes_and_removed_files_drop()
        {
            W(Bi, "bloom.hlsl", "Built Bloom");
            string vignette = W(Bi, "vignette.hlsl");
            W(Bi, "_common.hlsl");
            // Upper-case BLOOM still takes over the built-in bloom id, so ids match
            // case-insensitively.
            string mine = W(User, "BLOOM.hlsl", "My Bloom");
            W(User, "API_REFERENCE.hlsl");
            W(User, "_scratch.hlsl");

            var lib = Lib();
            // Files starting with '_' and API_REFERENCE are expected to be skipped, leaving only
            // bloom and vignette.
            Assert.Equal(new[] { "bloom", "vignette" }, lib.Assets.Keys.Select(k => k.ToLowerInvariant()).OrderBy(k => k));
            Assert.Equal(("My Bloom", false), (lib.Get("bloom").Def.Name, lib.Get("bloom").Def.BuiltIn));
            var def = lib.Get("bloom").Def;
            lib.Scan(true); // nothing is reloaded: the built-in does not take the id back
            Assert.Same(def, lib.Get("bloom").Def);

            File.Delete(mine);
            lib.Scan(true);
            Assert.Equal(("Built Bloom", true), (lib.Get("bloom").Def.Name, lib.Get("bloom").Def.BuiltIn));

            File.Delete(vignette);
            lib.Scan(true);
            Assert.Null(lib.Get("vignette"));
            Assert.Single(lib.Assets);
        }

        [Fact]
        public void UniqueUserPath_uses_a_safe_id_and_skips_taken_ones()
        {
            W(Bi, "glow.hlsl");
            W(User, "my_fx.hlsl");
            var lib = Lib();
            // Ids are lower-cased with words joined by '_'; a name whose id is already taken by a
            // user or built-in file gets '_2'.
            Assert.Equal(Path.Combine(User, "new_one.hlsl"), lib.UniqueUserPath("New one"));
            Assert.Equal(Path.Combine(User, "my_fx_2.hlsl"), lib.UniqueUserPath("My FX!"));
            Assert.Equal(Path.Combine(User, "glow_2.hlsl"), lib.UniqueUserPath("Glow"));

            // Each character that is not a letter or digit becomes '_' with runs kept, as '..'
            // gives '__'; outer '_' are trimmed, and null or an empty result gives 'shader'.
            Assert.Equal("bloom_glow", Library.SafeId(" Bloom+Glow "));
            Assert.Equal("a__b", Library.SafeId("__A..b_"));
            Assert.Equal("shader", Library.SafeId(null));
            Assert.Equal("shader", Library.SafeId("+-!"));
        }
    }
}
