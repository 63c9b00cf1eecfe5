/*
 * Keeps the set of effect assets found as .hlsl files in a built-in folder and a user folder,
 * keyed case-insensitively, and rescans those folders at most once a second. Tick, called each
 * frame from a Unity thread, rescans, starts thread-pool compile jobs for wanted assets whose
 * compiled version is behind, and applies finished results from a queue shared under a lock. A
 * result whose version is outdated, or whose asset has left the set, is dropped and its native
 * programs are released. Textures named by texture uniforms are loaded per slot and destroyed when
 * they are replaced or when the asset is removed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;

namespace ShaderStudio
{
    public class Library
    {
        public readonly Dictionary<string, EffectAsset> Assets = new Dictionary<string, EffectAsset>(StringComparer.OrdinalIgnoreCase);
        public string BuiltInDir, UserDir, Prelude = "";
        /// <summary>
        /// Unscaled time before which a scan that is not forced returns at once.
        /// </summary>
        float nextScan;

        public void Init(string builtInDir, string userDir, string prelude)
        {
            BuiltInDir = builtInDir; UserDir = userDir; Prelude = prelude;
            // Creating the user folder up front gives later scans and UniqueUserPath a folder that
            // exists.
            Directory.CreateDirectory(UserDir);
            Scan(true);
        }

        public IEnumerable<EffectAsset> Sorted
        {
            get { return Assets.Values.OrderBy(a => a.Def.Category).ThenBy(a => a.Def.Name); }
        }

        public EffectAsset Get(string id)
        {
            EffectAsset a;
            // A null id returns null here, since TryGetValue would throw on a null key.
            return id != null && Assets.TryGetValue(id, out a) ? a : null;
        }

        // ---------- scanning ----------

        public void Scan(bool force)
        {
            if (!force && Time.unscaledTime < nextScan) return;
            // Unscaled time keeps the once-a-second rescan running even when the game's timeScale
            // is zero.
            nextScan = Time.unscaledTime + 1f;

            // Ids seen in this scan; at the end, every asset whose id is not here is removed.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var files = new List<KeyValuePair<string, bool>>(); // path, builtIn
            // Listing errors are swallowed, so a missing or unreadable folder just adds no files.
            try { if (Directory.Exists(BuiltInDir)) foreach (var f in Directory.GetFiles(BuiltInDir, "*.hlsl")) files.Add(new KeyValuePair<string, bool>(f, true)); }
            catch { }
            try { if (Directory.Exists(UserDir)) foreach (var f in Directory.GetFiles(UserDir, "*.hlsl")) files.Add(new KeyValuePair<string, bool>(f, false)); }
            catch { }

            foreach (var kv in files)
            {
                string path = kv.Key;
                string fn = Path.GetFileName(path);
                // Skipped files are not added to seen, so an asset with such an id would be
                // removed.
                if (fn.StartsWith("_") || fn.Equals("API_REFERENCE.hlsl", StringComparison.OrdinalIgnoreCase)) continue;
                string id = Path.GetFileNameWithoutExtension(path);
                seen.Add(id);

                DateTime mt;
                // If the write time can't be read, the file is skipped but its id is already in
                // seen, so the loaded asset is kept.
                try { mt = File.GetLastWriteTimeUtc(path); } catch { continue; }

                EffectAsset existing;
                if (Assets.TryGetValue(id, out existing))
                {
                    bool sameFile = string.Equals(existing.Def.Path, path, StringComparison.OrdinalIgnoreCase);
                    if (sameFile && existing.Def.LastWrite == mt) continue;
                    // Built-in files are listed before user files, so here a built-in file meets
                    // an asset loaded from a user file; while that user file exists, the built-in
                    // one does not replace it.
                    if (!sameFile && !existing.Def.BuiltIn && kv.Value && File.Exists(existing.Def.Path)) continue; // user one wins
                }
                LoadFile(path, kv.Value, mt);
            }

            // The key list is copied because Assets is changed inside the loop.
            foreach (var id in Assets.Keys.Where(k => !seen.Contains(k)).ToList())
            {
                ReleasePrograms(Assets[id]);
                foreach (var t in Assets[id].Textures) if (t != null) UnityEngine.Object.Destroy(t);
                Assets.Remove(id);
            }
        }

        void LoadFile(string path, bool builtIn, DateTime mt)
        {
            string src;
            try { src = File.ReadAllText(path); }
            catch (Exception e) { Plugin.Log.LogWarning("Could not read " + path + ": " + e.Message); return; }
            SetSource(path, builtIn, src, mt);
        }

        /// <summary>Install source text for an effect (used by the editor without waiting for file events).</summary>
        public EffectAsset SetSource(string path, bool builtIn, string src, DateTime mt)
        {
            var def = ShaderDef.Parse(src, path, builtIn);
            def.LastWrite = mt;

            EffectAsset asset;
            // An existing asset object is reused, so Wanted, the current Programs and loaded
            // textures carry over until a new compile result or texture replaces them.
            if (!Assets.TryGetValue(def.Id, out asset))
            {
                asset = new EffectAsset();
                Assets[def.Id] = asset;
            }
            asset.Def = def;
            // Bumping Version makes CompiledVersion stale so Tick compiles again, and it marks any
            // job still running for the old source as outdated.
            asset.Version++;
            asset.Status = asset.Wanted ? CompileStatus.Waiting : CompileStatus.NotCompiled;
            LoadTextures(asset);
            return asset;
        }

        void LoadTextures(EffectAsset a)
        {
            foreach (var u in a.Def.Uniforms)
            {
                if (u.Type != UType.Texture) continue;
                // A texture file is looked up next to the effect, then in the user folder, then in
                // the built-in folder; if none exists, texPath keeps the first candidate.
                string f = u.File ?? "";
                string dir = Path.GetDirectoryName(a.Def.Path) ?? "";
                string texPath = Path.IsPathRooted(f) ? f : Path.Combine(dir, f);
                if (!File.Exists(texPath))
                {
                    string user = Path.Combine(UserDir, f);
                    if (File.Exists(user)) texPath = user;
                }
                if (!File.Exists(texPath))
                {
                    string bi = Path.Combine(BuiltInDir, f);
                    if (File.Exists(bi)) texPath = bi;
                }
                // A slot whose resolved path is unchanged keeps its loaded texture, so editing the
                // source does not reload the image.
                if (a.TextureFiles[u.Slot] == texPath && a.Textures[u.Slot] != null) continue;
                a.TextureFiles[u.Slot] = texPath;
                // The old texture is destroyed before the new load; if the new file is missing,
                // the slot stays empty.
                if (a.Textures[u.Slot] != null) { UnityEngine.Object.Destroy(a.Textures[u.Slot]); a.Textures[u.Slot] = null; a.TexturePtrs[u.Slot] = IntPtr.Zero; }
                if (!File.Exists(texPath)) continue;
                Texture2D tex = null;
                try
                {
                    // LoadImage resizes this 2x2 texture; the last argument marks it linear, so no
                    // sRGB conversion is applied.
                    tex = new Texture2D(2, 2, TextureFormat.RGBA32, false, true);
                    if (tex.LoadImage(File.ReadAllBytes(texPath), false))
                    {
                        tex.wrapMode = TextureWrapMode.Repeat;
                        tex.filterMode = FilterMode.Bilinear;
                        // Apply uploads the pixels without regenerating mipmaps and keeps the CPU
                        // copy readable.
                        tex.Apply(false, false);
                        a.Textures[u.Slot] = tex;
                        a.TexturePtrs[u.Slot] = tex.GetNativeTexturePtr();
                    }
                    else UnityEngine.Object.Destroy(tex);
                }
                catch (Exception ex) { if (a.Textures[u.Slot] != tex) UnityEngine.Object.Destroy(tex); Plugin.Log.LogWarning("Texture load failed " + texPath + ": " + ex.Message); }
            }
        }

        static void ReleasePrograms(EffectAsset a)
        {
            // The handles are freed only when the native library is loaded, but the array is
            // emptied either way.
            if (Native.Loaded)
                foreach (var p in a.Programs) if (p > 0) Native.SS_Release(p);
            a.Programs = new int[0];
        }

        // ---------- compilation queue ----------

        struct Job { public EffectAsset Asset; public int Version; public string[] Sources; public ShaderDef Def; }
        /// <summary>
        /// Each result carries the version its job was built from, so Tick can tell whether the
        /// source changed meanwhile.
        /// </summary>
        struct Result { public EffectAsset Asset; public int Version; public int[] Programs; public string Errors, Warnings; }

        readonly Queue<Result> results = new Queue<Result>();
        readonly object resultLock = new object();

        /// <summary>Call every frame from a Unity thread.</summary>
        public void Tick(bool nativeReady)
        {
            Scan(false);

            if (nativeReady)
            {
                // A snapshot is used so the loop is not enumerating the live dictionary.
                foreach (var a in Assets.Values.ToList())
                {
                    if (!a.Wanted) continue;
                    // A version already compiled, whether it succeeded or failed, is not retried
                    // until Version changes.
                    if (a.CompiledVersion == a.Version) continue;
                    // SetSource and ForceRecompile reset Status, so a newer job can start while an
                    // older one is still running; the older result is then dropped as stale.
                    if (a.Status == CompileStatus.Compiling) continue;
                    if (a.Def.ParseError != null)
                    {
                        // A parse error becomes the compile error without a native call, and
                        // setting CompiledVersion stops it from being retried each frame.
                        a.Status = CompileStatus.Error; a.Errors = a.Def.ParseError; a.CompiledVersion = a.Version;
                        continue;
                    }
                    var job = new Job
                    {
                        Asset = a, Version = a.Version, Def = a.Def,
                        Sources = new string[a.Def.Passes.Count],
                    };
                    for (int p = 0; p < job.Sources.Length; p++)
                        job.Sources[p] = a.Def.Generate(p, Prelude, true);
                    a.Status = CompileStatus.Compiling;
                    // Job is a struct, so the closure captures its own copy of the job's fields.
                    ThreadPool.QueueUserWorkItem(delegate { RunJob(job); });
                }
            }

            lock (resultLock)
            {
                while (results.Count > 0)
                {
                    var r = results.Dequeue();
                    EffectAsset a = r.Asset;
                    // RunJob stops at the first failing pass and leaves the later handles at zero,
                    // so one zero means failure.
                    bool ok = r.Programs.All(p => p > 0);
                    if (r.Version != a.Version || !Assets.ContainsValue(a))
                    {
                        // source changed (or asset removed) while compiling -> drop it
                        foreach (var p in r.Programs) if (p > 0) Native.SS_Release(p);
                        continue;
                    }
                    // CompiledVersion is set even on failure, so a broken version is not
                    // recompiled until the source changes or ForceRecompile is called.
                    a.CompiledVersion = r.Version;
                    a.Warnings = r.Warnings;
                    if (ok)
                    {
                        // Old programs are released only once a full new set exists, so a failing
                        // edit leaves the last working programs in use.
                        ReleasePrograms(a);
                        a.Programs = r.Programs;
                        a.Status = CompileStatus.Ok;
                        a.Errors = "";
                    }
                    else
                    {
                        foreach (var p in r.Programs) if (p > 0) Native.SS_Release(p);
                        a.Status = CompileStatus.Error;
                        a.Errors = r.Errors;
                        Plugin.Log.LogWarning("Shader '" + a.Def.Name + "' failed to compile:\n" + r.Errors);
                    }
                }
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread and compiles each pass in order, treating a thrown
        /// exception like a zero handle, stopping at the first failure and labelling its messages
        /// with that pass's entry name. Only pass 0's messages count as warnings.
        /// </summary>
        void RunJob(Job job)
        {
            var programs = new int[job.Sources.Length];
            var sb = new System.Text.StringBuilder();
            var warn = new System.Text.StringBuilder();
            for (int i = 0; i < job.Sources.Length; i++)
            {
                string msgs;
                try { programs[i] = Native.Compile(job.Sources[i], job.Def.FileName, out msgs); }
                catch (Exception e) { programs[i] = 0; msgs = e.Message; }
                if (programs[i] == 0) { sb.AppendLine("[pass " + job.Def.Passes[i].Entry + "]"); sb.AppendLine(msgs); break; }
                if (!string.IsNullOrEmpty(msgs) && i == 0) warn.AppendLine(msgs);
            }
            lock (resultLock)
                results.Enqueue(new Result { Asset = job.Asset, Version = job.Version, Programs = programs, Errors = sb.ToString(), Warnings = warn.ToString() });
        }

        /// <summary>Mark for recompilation without changing the source.</summary>
        public void ForceRecompile(EffectAsset a)
        {
            // Tick ignores assets that are not Wanted, so this takes effect once the asset is
            // wanted.
            a.Version++;
            a.Status = CompileStatus.Waiting;
        }

        public string UniqueUserPath(string baseId)
        {
            string safe = SafeId(baseId);
            string p = Path.Combine(UserDir, safe + ".hlsl");
            int n = 2;
            // The loop continues while the file exists or its id already belongs to an asset from
            // another path; for example, "My FX" gives my_fx.hlsl, then my_fx_2.hlsl, then
            // my_fx_3.hlsl.
            while (File.Exists(p) || (Assets.ContainsKey(Path.GetFileNameWithoutExtension(p)) && !string.Equals(Assets[Path.GetFileNameWithoutExtension(p)].Def.Path, p, StringComparison.OrdinalIgnoreCase)))
            { p = Path.Combine(UserDir, safe + "_" + n + ".hlsl"); n++; }
            return p;
        }

        public static string SafeId(string s)
        {
            var sb = new System.Text.StringBuilder();
            s = (s ?? "shader").Trim().ToLowerInvariant();
            // For example, "  Bloom+Glow! " becomes "bloom+glow!", then "bloom_glow_", and then
            // "bloom_glow" after the underscores are trimmed; char.IsLetterOrDigit also keeps
            // non-ASCII letters.
            foreach (char c in s) sb.Append(char.IsLetterOrDigit(c) ? c : '_');
            string r = sb.ToString().Trim('_');
            // Input that trims to nothing, or null input, yields "shader".
            return r.Length == 0 ? "shader" : r;
        }
    }
}
