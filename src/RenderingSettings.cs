/*
 * Holds one set of rendering values grouped by area, each group led by a bool whose name marks it
 * as an override for the values after it. Clone gives an independent copy, so presets and the live
 * settings can each keep their own.
 */
namespace ShaderStudio
{
    public class RenderingSettings
    {
        public bool shadowsOverride;
        public int shadowQuality = 2;
        public int shadowResolution = 3;
        public float shadowDistance = 120f;
        public int shadowCascades = 4;

        public bool lightShadowStrengthOverride;
        public float lightShadowStrength = 1f;
        public int lightShadowMode;

        public bool lightsOverride;
        public float lightIntensity = 1f;
        public float lightRange = 1f;
        /// <summary>
        /// Tints and colours are four-float arrays, read as RGBA going by their defaults; as
        /// reference types they need their own copy in Clone.
        /// </summary>
        public float[] lightTint = new[] { 1f, 1f, 1f, 1f };

        public bool ambientOverride;
        public float ambientMultiplier = 1f;
        public float[] ambientTint = new[] { 1f, 1f, 1f, 1f };

        public bool fogOverride;
        public bool fogEnabled = true;
        public float[] fogColor = new[] { 0.5f, 0.55f, 0.6f, 1f };
        public float fogDensity = 0.02f;

        public bool reflectionOverride;
        public float reflectionIntensity = 1f;

        public bool fovOverride;
        public float fov = 90f;

        public bool msaaOverride;
        public int msaa = 4;

        public bool hdrOverride;
        public bool hdr = true;

        public bool qualityOverride;
        public int pixelLightCount = 8;
        public int anisotropic = 2;
        public float lodBias = 2f;

        public RenderingSettings Clone()
        {
            // MemberwiseClone copies every value field but leaves the three arrays shared, so
            // changing a tint on the copy would also change the original; each array is cloned
            // below.
            var c = (RenderingSettings)MemberwiseClone();
            c.lightTint = (float[])lightTint.Clone();
            c.ambientTint = (float[])ambientTint.Clone();
            c.fogColor = (float[])fogColor.Clone();
            return c;
        }
    }
}
