/*
 * Stores one chain entry's values per uniform, filling any missing value from the uniform's
 * default on demand, and writes them into a fixed float buffer laid out by each uniform's slot
 * number.
 */
using System;
using System.Collections.Generic;

namespace ShaderStudio
{
    /// <summary>A single effect in the render manager's ordered chain.</summary>
    public class EffectInstance
    {
        public string AssetId;
        /// <summary>Per-instance uid for stable ImGui IDs.</summary>
        public int Uid = ++uidCounter;
        public bool Enabled = true;
        public float Mix = 1f;
        public readonly Dictionary<string, float[]> Values = new Dictionary<string, float[]>();
        [NonSerialized] public float[] Packed = new float[ShaderDef.MaxUniformSlots * 4];
        public bool Expanded;

        static int uidCounter;

        public float[] Get(UniformDef u)
        {
            float[] v;
            // A missing, null or shorter-than-four entry is replaced by a copy of the default, so
            // edits never write into the definition's own Default array.
            if (!Values.TryGetValue(u.Name, out v) || v == null || v.Length < 4)
            {
                v = (float[])u.Default.Clone();
                Values[u.Name] = v;
            }
            return v;
        }

        public void ResetToDefaults(ShaderDef def)
        {
            Values.Clear();
            foreach (var u in def.Uniforms) Get(u);
        }

        /// <summary>Pack everything except texture slots into the 128-float parameter buffer.</summary>
        public float[] Pack(ShaderDef def)
        {
            // Clearing first leaves unused slots and texture slots at zero rather than holding
            // values from an earlier pack.
            System.Array.Clear(Packed, 0, Packed.Length);
            foreach (var u in def.Uniforms)
            {
                if (u.Type == UType.Texture) continue;
                var v = Get(u);
                // Each slot spans four floats, so a uniform in slot 3 fills indices 12 to 15.
                int at = u.Slot * 4;
                for (int i = 0; i < 4; i++) Packed[at + i] = v[i];
            }
            return Packed;
        }

        public EffectInstance Clone()
        {
            var c = new EffectInstance { AssetId = AssetId, Enabled = Enabled, Mix = Mix, Expanded = Expanded };
            // Value arrays are cloned so that editing the copy leaves the original instance
            // unchanged.
            foreach (var kv in Values) c.Values[kv.Key] = (float[])kv.Value.Clone();
            return c;
        }
    }
}
