/*
 * Describes a preset as Json.NET reads and writes it, with the public field names as JSON keys.
 * Path and BuiltIn are left out of the JSON.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ShaderStudio
{
    /// <summary>JSON-serialisable effect preset.</summary>
    public class PresetData
    {
        public string name = "";
        public string description = "";
        public List<PresetEffect> effects = new List<PresetEffect>();
        /// <summary>
        /// Fields without an initializer stay null when the key is absent from the JSON.
        /// </summary>
        public RenderingSettings rendering;
        /// <summary>
        /// The weight stays 1 when the key is absent, because Json.NET only overwrites fields that
        /// are present.
        /// </summary>
        public float unityFxWeight = 1f;
        public bool unityFxEnabled;
        public Dictionary<string, FxEffectData> unityFx;
        [JsonIgnore] public string Path;
        [JsonIgnore] public bool BuiltIn;
    }

    public class PresetEffect
    {
        public string shader;
        public bool enabled = true;
        public float mix = 1f;
        public Dictionary<string, float[]> values = new Dictionary<string, float[]>();
    }

    public class FxEffectData
    {
        public bool enabled = true;
        public Dictionary<string, FxParamData> p = new Dictionary<string, FxParamData>();
    }

    public class FxParamData
    {
        public bool o;
        public float[] v;
    }
}
