// Stand-in for Unity's Post Processing Stack v2 runtime (UnityEngine.Rendering.PostProcessing), as the
// plugin's Unity FX tab calls it: the manager's list of effect types, effect settings with their
// parameter overrides, profiles, volumes and the camera layer. Nothing is rendered. The effect
// settings types at the end stand for what a game's profile offers; together their parameters cover
// every value kind the tab edits.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering.PostProcessing
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class DisplayNameAttribute : Attribute
    {
        public readonly string displayName;
        public DisplayNameAttribute(string displayName) { this.displayName = displayName; }
    }

    public abstract class ParameterOverride
    {
        public bool overrideState;
    }

    [Serializable]
    public class ParameterOverride<T> : ParameterOverride
    {
        public T value;
    }

    [Serializable] public sealed class FloatParameter : ParameterOverride<float> { }
    [Serializable] public sealed class IntParameter : ParameterOverride<int> { }
    [Serializable] public sealed class BoolParameter : ParameterOverride<bool> { }
    [Serializable] public sealed class ColorParameter : ParameterOverride<Color> { }
    [Serializable] public sealed class Vector2Parameter : ParameterOverride<Vector2> { }
    [Serializable] public sealed class Vector3Parameter : ParameterOverride<Vector3> { }
    [Serializable] public sealed class Vector4Parameter : ParameterOverride<Vector4> { }

    public class PostProcessEffectSettings : ScriptableObject
    {
        public BoolParameter enabled = new BoolParameter { value = false };
    }

    public sealed class PostProcessResources : ScriptableObject { }

    public sealed class PostProcessProfile : ScriptableObject
    {
        public List<PostProcessEffectSettings> settings = new List<PostProcessEffectSettings>();

        public PostProcessEffectSettings AddSettings(Type type)
        {
            if (settings.Any(s => s.GetType() == type)) throw new InvalidOperationException("Effect already exists in the stack");
            var s = (PostProcessEffectSettings)CreateInstance(type);
            s.hideFlags = HideFlags.HideInInspector | HideFlags.HideInHierarchy;
            s.name = type.Name;
            settings.Add(s);
            return s;
        }

        public void RemoveSettings(Type type)
        {
            int i = settings.FindIndex(s => s.GetType() == type);
            if (i < 0) throw new InvalidOperationException("No effect of type " + type + " in the stack");
            settings.RemoveAt(i);
        }
    }

    public sealed class PostProcessVolume : MonoBehaviour
    {
        public bool isGlobal;
        public float priority;
        public float weight = 1f;
        public PostProcessProfile sharedProfile;
    }

    public sealed class PostProcessLayer : MonoBehaviour
    {
        public LayerMask volumeLayer;
        public PostProcessResources resources;
        public void Init(PostProcessResources resources) { this.resources = resources; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PostProcessAttribute : Attribute
    {
        public readonly string menuItem;
        public PostProcessAttribute(string menuItem) { this.menuItem = menuItem; }
    }

    /// <summary>Collects every effect settings type from the loaded assemblies once.</summary>
    public sealed class PostProcessManager
    {
        static PostProcessManager s_Instance;
        public static PostProcessManager instance { get { return s_Instance ?? (s_Instance = new PostProcessManager()); } }

        public readonly Dictionary<Type, PostProcessAttribute> settingsTypes = new Dictionary<Type, PostProcessAttribute>();

        PostProcessManager()
        {
            foreach (var t in typeof(PostProcessEffectSettings).Assembly.GetTypes())
            {
                var attr = (PostProcessAttribute)Attribute.GetCustomAttribute(t, typeof(PostProcessAttribute));
                if (attr != null && !t.IsAbstract && typeof(PostProcessEffectSettings).IsAssignableFrom(t)) settingsTypes[t] = attr;
            }
        }
    }

    // ---- effect settings types a game's profile offers ----

    public enum VignetteMode { Classic, Masked }
    [Serializable] public sealed class VignetteModeParameter : ParameterOverride<VignetteMode> { }

    [PostProcess("Unity/Bloom")]
    public sealed class Bloom : PostProcessEffectSettings
    {
        [Min(0f), Tooltip("Strength of the bloom filter.")]
        public FloatParameter intensity = new FloatParameter { value = 0f };
        [Range(0f, 1f)]
        public FloatParameter softKnee = new FloatParameter { value = 0.5f };
        public ColorParameter color = new ColorParameter { value = Color.white };
        [DisplayName("Fast Mode")]
        public BoolParameter fastMode = new BoolParameter { value = false };
    }

    [PostProcess("Unity/Vignette")]
    public sealed class Vignette : PostProcessEffectSettings
    {
        public VignetteModeParameter mode = new VignetteModeParameter { value = VignetteMode.Classic };
        public Vector2Parameter center = new Vector2Parameter { value = new Vector2(0.5f, 0.5f) };
        [Range(0f, 1f)]
        public FloatParameter intensity = new FloatParameter { value = 0f };
    }

    [PostProcess("Unity/Ambient Occlusion")]
    public sealed class AmbientOcclusion : PostProcessEffectSettings
    {
        [Tooltip("Number of sample points.")]
        public IntParameter sampleCount = new IntParameter { value = 8 };
        public Vector3Parameter direction = new Vector3Parameter { value = new Vector3(0f, 1f, 0f) };
        public Vector4Parameter weights = new Vector4Parameter { value = new Vector4(1f, 1f, 1f, 1f) };
    }
}
