/*
 * Drives Unity's post-processing stack through a hidden global volume whose profile holds effect
 * overrides. Each enabled Tick finds or adds a PostProcessLayer on the camera, creates the profile
 * and volume once, and puts the volume on a layer the camera's volume mask includes. Params
 * describes each effect's ParameterOverride fields by reflection. Capture and Restore convert the
 * profile to and from data, with values flattened to float arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

namespace ShaderStudio {
public class UnityFxController {
    public bool Enabled;
    public float Weight = 1f;
    public PostProcessProfile Profile;
    public PostProcessLayer Layer;

    private PostProcessVolume volume;
    private GameObject volumeGO;
    /// <summary>
    /// Data given to Restore before Profile existed; Tick applies and clears it, and Capture
    /// returns it in the meantime.
    /// </summary>
    private Dictionary<string, FxEffectData> pendingRestore;
    private bool weAddedLayer;
    public string Status = "";

    /// <summary>
    /// Filled once by EnsureTypes and sorted by name; Restore matches saved entries against these
    /// names.
    /// </summary>
    public readonly List<Type> EffectTypes = new List<Type>();
    /// <summary>
    /// Params results per type; the same list instance is returned to every caller.
    /// </summary>
    private readonly Dictionary<Type, List<ParamInfo>> paramCache = new Dictionary<Type, List<ParamInfo>>();

    /// <summary>
    /// Tries the manager's registered settings types first. If that throws or yields none, it scans
    /// every loaded assembly for concrete PostProcessEffectSettings subclasses, keeping the
    /// loadable types when some fail to load. If both find nothing, the list stays empty and the
    /// scan repeats on the next call.
    /// </summary>
    private void EnsureTypes() {
        if (EffectTypes.Count > 0) return;
        try {
            foreach (var t in PostProcessManager.instance.settingsTypes.Keys) EffectTypes.Add(t);
        } catch {}
        if (EffectTypes.Count == 0) {
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies()) {
                Type[] ts; try { ts = a.GetTypes(); } catch (ReflectionTypeLoadException e) { ts = e.Types.Where(x => x != null).ToArray(); }
                foreach (var t in ts) {
                    if (t != null && !t.IsAbstract && typeof(PostProcessEffectSettings).IsAssignableFrom(t)) EffectTypes.Add(t);
                }
            }
        }
        EffectTypes.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.Ordinal));
    }

    public class ParamInfo {
        public FieldInfo Field;
        public string Label;
        public string Tooltip;
        public float Min, Max;
        public bool HasRange;
        public Type ValueType;
    }
    /// <summary>
    /// Keeps public ParameterOverride fields other than enabled that have a value field, whose type
    /// becomes ValueType. A Range attribute gives the bounds; otherwise a Min attribute, matched by
    /// type name, gives Min to Min + 10, e.g. min 0 gives 0 to 10. A non-empty DisplayName replaces
    /// the generated label.
    /// </summary>
    public List<ParamInfo> Params(Type t) {
        if (paramCache.TryGetValue(t, out var l)) return l;
        l = new List<ParamInfo>();
        foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public)) {
            if (!typeof(ParameterOverride).IsAssignableFrom(f.FieldType)) continue;
            if (f.Name == "enabled") continue;
            var valueField = f.FieldType.GetField("value");
            if (valueField == null) continue;
            var pi = new ParamInfo { Field = f, ValueType = valueField.FieldType, Label = Nice(f.Name) };
            var rng = f.GetCustomAttributes(typeof(RangeAttribute), true).FirstOrDefault() as RangeAttribute;
            if (rng != null) { pi.HasRange = true; pi.Min = rng.min; pi.Max = rng.max; }
            var min = f.GetCustomAttributes(true).FirstOrDefault(a => a.GetType().Name == "MinAttribute");
            if (min != null && !pi.HasRange) {
                var minField = min.GetType().GetField("min");
                if (minField != null) { pi.Min = Convert.ToSingle(minField.GetValue(min)); pi.Max = pi.Min + 10f; pi.HasRange = true; }
            }
            var dnAttr = f.GetCustomAttributes(true).FirstOrDefault(a => a.GetType().Name == "DisplayNameAttribute");
            if (dnAttr != null) {
                var nm = dnAttr.GetType().GetField("displayName");
                if (nm != null) { var s = nm.GetValue(dnAttr) as string; if (!string.IsNullOrEmpty(s)) pi.Label = s; }
            }
            var tt = f.GetCustomAttributes(typeof(TooltipAttribute), true).FirstOrDefault() as TooltipAttribute;
            if (tt != null) pi.Tooltip = tt.tooltip;
            l.Add(pi);
        }
        paramCache[t] = l;
        return l;
    }
    /// <summary>
    /// Underscores become spaces, a space goes before an uppercase letter that follows a
    /// non-uppercase one, and the first character is uppercased. So ambientOnly becomes Ambient
    /// Only, while HDRMode stays HDRMode because its capitals run together.
    /// </summary>
    public static string Nice(string s) {
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < s.Length; i++) {
            char c = s[i];
            if (c == '_') { sb.Append(' '); continue; }
            if (i > 0 && char.IsUpper(c) && !char.IsUpper(s[i - 1])) sb.Append(' ');
            sb.Append(i == 0 ? char.ToUpperInvariant(c) : c);
        }
        return sb.ToString().Trim();
    }

    /// <summary>
    /// While disabled, only the volume is switched off; the layer and profile stay in place.
    /// </summary>
    public void Tick(Camera cam) {
        if (!Enabled) { if (volume != null) volume.enabled = false; return; }
        EnsureTypes();
        if (cam == null) { Status = "No camera yet."; return; }
        if (Layer == null || Layer.gameObject != cam.gameObject) {
            Layer = cam.GetComponent<PostProcessLayer>();
            weAddedLayer = false;
            if (Layer == null) {
                var res = Resources.FindObjectsOfTypeAll<PostProcessResources>().FirstOrDefault();
                if (res == null) { Status = "This camera has no post-processing layer and no resources were found."; return; }
                Layer = cam.gameObject.AddComponent<PostProcessLayer>();
                Layer.Init(res);
                // This mask has only the top bit set, so the volume goes on layer 31.
                Layer.volumeLayer = unchecked((int)0x80000000);
                weAddedLayer = true;
            }
        }
        if (Profile == null) { Profile = ScriptableObject.CreateInstance<PostProcessProfile>(); Profile.name = "ShaderStudio"; Profile.hideFlags = HideFlags.HideAndDontSave; }
        if (volumeGO == null) {
            volumeGO = new GameObject("ShaderStudio_UnityFX");
            UnityEngine.Object.DontDestroyOnLoad(volumeGO);
            volumeGO.hideFlags = HideFlags.HideAndDontSave;
            volume = volumeGO.AddComponent<PostProcessVolume>();
            volume.isGlobal = true; volume.priority = 100000f; volume.sharedProfile = Profile;
        }
        // The volume counts only if its GameObject's layer is in the camera's volume mask, so the
        // lowest set bit is taken: mask 8 (bit 3) gives layer 3. An empty mask is reset to the top
        // bit, which matches the default of 31.
        int mask = Layer.volumeLayer.value;
        int layer = 31;
        for (int i = 0; i < 32; i++) if ((mask & (1 << i)) != 0) { layer = i; break; }
        if (mask == 0) Layer.volumeLayer = unchecked((int)0x80000000);
        if (volumeGO.layer != layer) volumeGO.layer = layer;
        volume.enabled = true;
        volume.weight = Weight;

        // The field is cleared before the call because Restore stores the data again when Profile
        // is null; Profile is set by now, so the data is applied.
        if (pendingRestore != null) { var d = pendingRestore; pendingRestore = null; Restore(d); }
        Status = "Overrides active on camera '" + cam.name + "' (volume layer " +
                 LayerMask.LayerToName(layer) + " #" + layer + ")" + (weAddedLayer ? " - layer added by Shader Studio" : "");
    }

    public PostProcessEffectSettings GetSettings(Type t) {
        if (Profile == null) return null;
        foreach (var s in Profile.settings) if (s != null && s.GetType() == t) return s;
        return null;
    }
    /// <summary>
    /// An existing entry is returned unchanged. A new one is switched on, but its parameters start
    /// with override off, so none of them overrides its value yet.
    /// </summary>
    public PostProcessEffectSettings AddOverride(Type t) {
        var existing = GetSettings(t);
        if (existing != null) return existing;
        if (Profile == null) return null;
        var s = Profile.AddSettings(t);
        s.enabled.overrideState = true; s.enabled.value = true;
        foreach (var p in Params(t)) {
            var ov = p.Field.GetValue(s) as ParameterOverride;
            if (ov != null) ov.overrideState = false;
        }
        Studio.I.Dirty = true;
        return s;
    }
    public void RemoveOverride(Type t) {
        if (Profile == null || GetSettings(t) == null) return;
        Profile.RemoveSettings(t);
        Studio.I.Dirty = true;
    }

    /// <summary>
    /// Gives one float for scalars, bools and enums, two to four for vectors, and four for Color in
    /// rgba order; other types, such as textures, give null.
    /// </summary>
    private static float[] ToArray(object v) {
        if (v == null) return null;
        if (v is float f) return new[] {f};
        if (v is int i) return new float[] {i};
        if (v is bool b) return new[] {b ? 1f : 0f};
        if (v is Color c) return new[] {c.r, c.g, c.b, c.a};
        if (v is Vector2 v2) return new[] {v2.x, v2.y};
        if (v is Vector3 v3) return new[] {v3.x, v3.y, v3.z};
        if (v is Vector4 v4) return new[] {v4.x, v4.y, v4.z, v4.w};
        if (v.GetType().IsEnum) return new float[] { Convert.ToInt32(v) };
        return null;
    }
    /// <summary>
    /// Missing components read as 0, except Color alpha, which defaults to 1. Ints and enums are
    /// rounded, and bool is true above 0.5. Empty input and unsupported types give null.
    /// </summary>
    private static object FromArray(Type t, float[] a) {
        if (a == null || a.Length == 0) return null;
        float g(int i) { return i < a.Length ? a[i] : 0f; }
        if (t == typeof(float)) return a[0];
        if (t == typeof(int)) return Mathf.RoundToInt(a[0]);
        if (t == typeof(bool)) return a[0] > 0.5f;
        if (t == typeof(Color)) return new Color(g(0), g(1), g(2), a.Length > 3 ? a[3] : 1f);
        if (t == typeof(Vector2)) return new Vector2(g(0), g(1));
        if (t == typeof(Vector3)) return new Vector3(g(0), g(1), g(2));
        if (t == typeof(Vector4)) return new Vector4(g(0), g(1), g(2), g(3));
        if (t.IsEnum) return Enum.ToObject(t, Mathf.RoundToInt(a[0]));
        return null;
    }

    /// <summary>
    /// Entries are keyed by type name and parameters by field name, each with its override state
    /// and flattened value; values that ToArray cannot flatten are left out.
    /// </summary>
    public Dictionary<string, FxEffectData> Capture() {
        if (Profile == null) { if (pendingRestore != null) return pendingRestore; return new Dictionary<string, FxEffectData>(); }
        var d = new Dictionary<string, FxEffectData>();
        foreach (var s in Profile.settings) {
            if (s == null) continue;
            var t = s.GetType();
            var o = new FxEffectData { enabled = s.enabled.value };
            foreach (var p in Params(t)) {
                var ov = p.Field.GetValue(s) as ParameterOverride;
                if (ov == null) continue;
                var arr = ToArray(ov.GetType().GetField("value").GetValue(ov));
                if (arr == null) continue;
                o.p[p.Field.Name] = new FxParamData { o = ov.overrideState, v = arr };
            }
            d[t.Name] = o;
        }
        return d;
    }
    public void Restore(Dictionary<string, FxEffectData> data) {
        if (Profile == null) { pendingRestore = data; return; }
        EnsureTypes();
        // Every known effect is removed first, so the data replaces the profile contents and null
        // leaves the profile empty.
        foreach (var t in EffectTypes.ToList()) if (GetSettings(t) != null) Profile.RemoveSettings(t);
        if (data == null) return;
        foreach (var kv in data) {
            var t = EffectTypes.FirstOrDefault(x => x.Name == kv.Key);
            // Unknown effect names are skipped.
            if (t == null) continue;
            var s = AddOverride(t);
            if (s == null) continue;
            s.enabled.value = kv.Value.enabled;
            foreach (var p in Params(t)) {
                FxParamData pd;
                if (kv.Value.p == null || !kv.Value.p.TryGetValue(p.Field.Name, out pd)) continue;
                var ov = p.Field.GetValue(s) as ParameterOverride;
                if (ov == null) continue;
                var val = FromArray(p.ValueType, pd.v);
                // If conversion fails, the current value stays, but the saved override state is
                // still applied.
                if (val != null) ov.GetType().GetField("value").SetValue(ov, val);
                ov.overrideState = pd.o;
            }
        }
    }
}
}
