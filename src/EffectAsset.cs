/*
 * Holds one effect's parsed definition, its native program handles per pass, its compile state and
 * messages, and its textures per slot. Version counts source changes and CompiledVersion records
 * the last version compiled, so a mismatch means a compile is due.
 */
using System.Linq;
using UnityEngine;

namespace ShaderStudio
{
    public class EffectAsset
    {
        public ShaderDef Def;
        public int[] Programs = new int[0];
        public CompileStatus Status;
        public string Errors = "";
        public string Warnings = "";
        public int Version;          // bumped when the source changes
        public int CompiledVersion = -1;
        public bool Wanted;          // user wants it run; the manager decides how many stay live

        public readonly Texture2D[] Textures = new Texture2D[ShaderDef.MaxTextures];
        public readonly System.IntPtr[] TexturePtrs = new System.IntPtr[ShaderDef.MaxTextures];
        public readonly string[] TextureFiles = new string[ShaderDef.MaxTextures];

        public string Id { get { return Def.Id; } }
        /// <summary>
        /// Ready needs one positive handle per pass, so a definition with zero passes is never
        /// ready.
        /// </summary>
        public bool Ready { get { return Programs.Length == Def.Passes.Count && Programs.Length > 0 && Programs.All(p => p > 0); } }
    }
}
