/*
 * Applies the overrides in Settings to Unity's global quality settings, the scene's render
 * settings, one camera and the scene lights, each time Tick is called. Quality and render settings
 * are captured the first time any override in their group turns on. On each later call they get
 * either the override or the captured value. The capture is dropped once the whole group is off,
 * so the next activation re-reads the game's values. FOV is pushed from a Camera.onPreCull hook.
 * Lights are found by a throttled scan and kept with their originals in a dictionary that
 * ApplyLights works from.
 */
using UnityEngine;

namespace ShaderStudio
{
    /// Applies the Rendering tab's settings to the scene lighting, shadows and camera.
    /// Vanilla values are restored the moment a control returns to its game setting
    /// (checked fresh, with a light re-scan every 1s for spawned lights), so turning the
    /// studio off hands control back to the game completely.
    public class RenderingTweaks
    {
        /// <summary>
        /// Read again on every Tick and on every OnPreCull call, so changes to this object or a
        /// replacement take effect on the next call.
        /// </summary>
        public RenderingSettings Settings = new RenderingSettings();

        // Quality settings as the game left them, captured once.
        bool qsCaptured;
        /// <summary>
        /// These hold valid values only while qsCaptured is true; restore branches read them before
        /// any new capture.
        /// </summary>
        ShadowQuality oShadows; ShadowResolution oShadowRes;
        float oShadowDist; int oCascades, oPixelLights;
        AnisotropicFiltering oAniso; float oLodBias;
        int oAA;

        // Render settings (lighting / fog) as the scene had them, captured per scene.
        bool rsCaptured;
        Color oAmbient, oAmbSky, oAmbEq, oAmbGround;
        float oAmbIntensity;
        bool oFog; Color oFogColor; float oFogDensity; FogMode oFogMode;
        float oRefl;

        // Camera state, captured for the camera actually driven.
        Camera camCaptured;
        float oFov;
        bool oHdr, oMsaa;
        bool fovHooked;
        /// <summary>
        /// These flags hold the previous Tick's override state, so an original is written back once
        /// when an override turns off and the game is then left alone.
        /// </summary>
        bool hdrWas, msaaWas, lightsWas, shadowModeWas, strengthWas;

        struct LightOrig
        {
            public float intensity, range, shadowStrength;
            public LightShadows shadows;
            public Color color;
        }
        /// <summary>
        /// Removed lights are found with Unity's overloaded ==, which treats a destroyed Light key
        /// as null.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<Light, LightOrig> lights = new System.Collections.Generic.Dictionary<Light, LightOrig>();
        float nextLightScan;

        public RenderingTweaks()
        {
            // Render settings belong to the active scene, so a new one forces a fresh capture (an
            // additive load keeps it). Lights destroyed with the old scene are skipped and dropped
            // by the next light scan, and lights that survive the load keep their captured
            // originals. Quality settings are global and keep their capture.
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += (_, mode) =>
            {
                if (mode == UnityEngine.SceneManagement.LoadSceneMode.Single) rsCaptured = false;
            };
        }

        /// <summary>
        /// Converts a float array to a Color, with alpha 1 when only three values are given; {0.5,
        /// 1, 1} becomes (0.5, 1, 1, 1).
        /// </summary>
        static Color C(float[] a) { return new Color(a[0], a[1], a[2], a.Length > 3 ? a[3] : 1f); }

        public void Tick(Camera cam)
        {
            var s = Settings;

            // ---- quality settings ----
            bool any = s.shadowsOverride || s.qualityOverride || s.msaaOverride;
            // Capture happens only on the change from no quality override to some, so later calls
            // never overwrite the originals with override values.
            if (any && !qsCaptured)
            {
                oShadows = QualitySettings.shadows; oShadowRes = QualitySettings.shadowResolution;
                oShadowDist = QualitySettings.shadowDistance; oCascades = QualitySettings.shadowCascades;
                oPixelLights = QualitySettings.pixelLightCount;
                oAniso = QualitySettings.anisotropicFiltering; oLodBias = QualitySettings.lodBias;
                oAA = QualitySettings.antiAliasing;
                qsCaptured = true;
            }
            if (qsCaptured)
            {
                if (s.shadowsOverride)
                {
                    // shadowQuality 0 disables shadows, 1 allows hard only, and any other number
                    // allows all.
                    Set(QualitySettings.shadows, s.shadowQuality == 0 ? ShadowQuality.Disable : s.shadowQuality == 1 ? ShadowQuality.HardOnly : ShadowQuality.All,
                        v => QualitySettings.shadows = v);
                    // Clamped into the enum's four values; a setting of 5 becomes 3.
                    Set(QualitySettings.shadowResolution, (ShadowResolution)Mathf.Clamp(s.shadowResolution, 0, 3),
                        v => QualitySettings.shadowResolution = v);
                    if (!Mathf.Approximately(QualitySettings.shadowDistance, s.shadowDistance))
                        QualitySettings.shadowDistance = s.shadowDistance;
                    // Maps to the cascade counts Unity accepts: 0 or 1 gives 0, 2 gives 2, and 3
                    // or more gives 4.
                    int cascades = s.shadowCascades <= 1 ? 0 : s.shadowCascades <= 2 ? 2 : 4;
                    if (QualitySettings.shadowCascades != cascades) QualitySettings.shadowCascades = cascades;
                }
                else
                {
                    // This runs on every call while another quality override keeps the capture
                    // alive, holding shadows at the game's values.
                    Set(QualitySettings.shadows, oShadows, v => QualitySettings.shadows = v);
                    Set(QualitySettings.shadowResolution, oShadowRes, v => QualitySettings.shadowResolution = v);
                    if (!Mathf.Approximately(QualitySettings.shadowDistance, oShadowDist)) QualitySettings.shadowDistance = oShadowDist;
                    if (QualitySettings.shadowCascades != oCascades) QualitySettings.shadowCascades = oCascades;
                }
                if (s.qualityOverride)
                {
                    if (QualitySettings.pixelLightCount != s.pixelLightCount) QualitySettings.pixelLightCount = s.pixelLightCount;
                    Set(QualitySettings.anisotropicFiltering, (AnisotropicFiltering)Mathf.Clamp(s.anisotropic, 0, 2),
                        v => QualitySettings.anisotropicFiltering = v);
                    if (!Mathf.Approximately(QualitySettings.lodBias, s.lodBias)) QualitySettings.lodBias = s.lodBias;
                }
                else
                {
                    if (QualitySettings.pixelLightCount != oPixelLights) QualitySettings.pixelLightCount = oPixelLights;
                    Set(QualitySettings.anisotropicFiltering, oAniso, v => QualitySettings.anisotropicFiltering = v);
                    if (!Mathf.Approximately(QualitySettings.lodBias, oLodBias)) QualitySettings.lodBias = oLodBias;
                }
                // Rounds down to a supported sample count: 6 gives 4, and 1 gives 0.
                int aa = s.msaaOverride ? (s.msaa >= 8 ? 8 : s.msaa >= 4 ? 4 : s.msaa >= 2 ? 2 : 0) : oAA;
                if (QualitySettings.antiAliasing != aa) QualitySettings.antiAliasing = aa;
                // On this call the branches above have already written every original back, so
                // dropping the capture stops further writes.
                if (!any) qsCaptured = false;
            }

            // ---- lighting / fog ----
            bool rsAny = s.ambientOverride || s.fogOverride || s.reflectionOverride;
            if (rsAny && !rsCaptured)
            {
                oAmbient = RenderSettings.ambientLight;
                oAmbSky = RenderSettings.ambientSkyColor; oAmbEq = RenderSettings.ambientEquatorColor; oAmbGround = RenderSettings.ambientGroundColor;
                oAmbIntensity = RenderSettings.ambientIntensity;
                oFog = RenderSettings.fog; oFogColor = RenderSettings.fogColor;
                oFogDensity = RenderSettings.fogDensity; oFogMode = RenderSettings.fogMode;
                oRefl = RenderSettings.reflectionIntensity;
                rsCaptured = true;
            }
            if (rsCaptured)
            {
                if (s.ambientOverride)
                {
                    // The tint is applied to the captured originals, not the current values, so
                    // repeated calls don't compound. A tint of (1, 0.5, 0.5) with multiplier 2
                    // turns ambient (0.2, 0.2, 0.2) into (0.4, 0.2, 0.2).
                    var tint = C(s.ambientTint) * s.ambientMultiplier;
                    RenderSettings.ambientLight = Mul(oAmbient, tint);
                    RenderSettings.ambientSkyColor = Mul(oAmbSky, tint);
                    RenderSettings.ambientEquatorColor = Mul(oAmbEq, tint);
                    RenderSettings.ambientGroundColor = Mul(oAmbGround, tint);
                    RenderSettings.ambientIntensity = oAmbIntensity * s.ambientMultiplier;
                }
                else
                {
                    RenderSettings.ambientLight = oAmbient; RenderSettings.ambientSkyColor = oAmbSky;
                    RenderSettings.ambientEquatorColor = oAmbEq; RenderSettings.ambientGroundColor = oAmbGround;
                    RenderSettings.ambientIntensity = oAmbIntensity;
                }
                if (s.fogOverride)
                {
                    RenderSettings.fog = s.fogEnabled;
                    RenderSettings.fogColor = C(s.fogColor);
                    // Exponential squared fog is driven by fogDensity alone, so the density
                    // setting has an effect whatever mode the scene used.
                    RenderSettings.fogMode = FogMode.ExponentialSquared;
                    RenderSettings.fogDensity = s.fogDensity;
                }
                else
                {
                    RenderSettings.fog = oFog; RenderSettings.fogColor = oFogColor;
                    RenderSettings.fogDensity = oFogDensity; RenderSettings.fogMode = oFogMode;
                }
                RenderSettings.reflectionIntensity = s.reflectionOverride ? s.reflectionIntensity : oRefl;
                if (!rsAny) rsCaptured = false;
            }

            // ---- camera ----
            if (cam != null)
            {
                // When Tick is given a different camera, the previous one gets its HDR, MSAA and
                // FOV back first. Only then are the new camera's values captured.
                if (camCaptured != cam) { if (camCaptured != null) RestoreCam(); camCaptured = cam; oFov = cam.fieldOfView; oHdr = cam.allowHDR; oMsaa = cam.allowMSAA; }
                if (s.hdrOverride) cam.allowHDR = s.hdr;
                else if (hdrWas) cam.allowHDR = oHdr;
                // MSAA shares msaaOverride with the quality anti-aliasing above, and a count of 0
                // also forbids MSAA on the camera.
                if (s.msaaOverride) cam.allowMSAA = s.msaa > 0;
                else if (msaaWas) cam.allowMSAA = oMsaa;
                hdrWas = s.hdrOverride; msaaWas = s.msaaOverride;
                // Applied just before each cull, after the frame's updates, so game scripts that
                // set the FOV every frame don't win.
                // The FOV is read again as the override switches on, so turning it off gives back
                // whatever the game set since.
                if (s.fovOverride && !fovHooked) { oFov = cam.fieldOfView; Camera.onPreCull += OnPreCull; fovHooked = true; }
                // Unhooking restores the FOV read when the hook was added, and only onto the
                // captured camera.
                if (!s.fovOverride && fovHooked)
                {
                    Camera.onPreCull -= OnPreCull; fovHooked = false;
                    if (camCaptured != null) camCaptured.fieldOfView = oFov;
                }
                // OnPreCull compares against this field, so only the camera last passed to Tick
                // gets the FOV; other cameras culling in the same frame are skipped.
                fovCam = cam;
            }

            // ---- lights (scan periodically so spawned objects get handled too) ----
            if (Time.unscaledTime > nextLightScan)
            {
                // Uses unscaled time, so the one-second throttle keeps running when timeScale is
                // 0.
                nextLightScan = Time.unscaledTime + 1f;
                // Originals are recorded only the first time a light is seen. A light first found
                // while an override is on is still recorded with its own values, since the
                // override is applied from these.
                foreach (var l in UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
                    if (!lights.ContainsKey(l))
                        lights[l] = new LightOrig { intensity = l.intensity, range = l.range, shadowStrength = l.shadowStrength, shadows = l.shadows, color = l.color };
                // Dead keys are collected first, because removing from a Dictionary while
                // enumerating it throws.
                var dead = new System.Collections.Generic.List<Light>();
                foreach (var kv in lights) if (kv.Key == null) dead.Add(kv.Key);
                foreach (var l in dead) lights.Remove(l);
            }
            // Runs on every call, not just on scans, so values the game resets on known lights are
            // overridden again.
            ApplyLights();
        }

        Camera fovCam;
        /// <summary>
        /// Reads Settings at cull time, so a value the game set during the frame's updates is
        /// replaced before rendering.
        /// </summary>
        void OnPreCull(Camera c) { if (c == fovCam && Settings.fovOverride) c.fieldOfView = Settings.fov; }

        void RestoreCam()
        {
            // Returns early when no camera has been captured, or the captured one has been
            // destroyed.
            if (camCaptured == null) return;
            camCaptured.allowHDR = oHdr; camCaptured.allowMSAA = oMsaa; camCaptured.fieldOfView = oFov;
        }

        void ApplyLights()
        {
            var s = Settings;
            bool any = s.lightsOverride, sh = s.lightShadowMode != 0, str = s.lightShadowStrengthOverride;
            // With every light override off now and on the last call, the loop is skipped entirely
            // and the lights stay under the game's control.
            if (!any && !lightsWas && !sh && !shadowModeWas && !str && !strengthWas) return;
            foreach (var kv in lights)
            {
                var l = kv.Key;
                if (l == null) continue;
                var orig = kv.Value;
                if (any || lightsWas)
                {
                    // Scales from the recorded original: intensity 2 with multiplier 1.5 gives 3,
                    // however many calls run.
                    float inten = any ? orig.intensity * s.lightIntensity : orig.intensity;
                    float rng = any ? orig.range * s.lightRange : orig.range;
                    Color col = any ? Mul(orig.color, C(s.lightTint)) : orig.color;
                    if (!Mathf.Approximately(l.intensity, inten)) l.intensity = inten;
                    if (!Mathf.Approximately(l.range, rng)) l.range = rng;
                    if (l.color != col) l.color = col;
                }
                if (sh || shadowModeWas)
                {
                    // Mode 1 is soft, 2 hard and 3 none; 0 only reaches here on the call after
                    // switching off, and it restores each light's original.
                    LightShadows mode = s.lightShadowMode == 1 ? LightShadows.Soft : s.lightShadowMode == 2 ? LightShadows.Hard
                        : s.lightShadowMode == 3 ? LightShadows.None : orig.shadows;
                    if (l.shadows != mode) l.shadows = mode;
                }
                if (str || strengthWas)
                {
                    float ss = str ? s.lightShadowStrength : orig.shadowStrength;
                    if (!Mathf.Approximately(l.shadowStrength, ss)) l.shadowStrength = ss;
                }
            }
            // Recorded after the loop, so the restore pass runs exactly once after an override
            // turns off.
            lightsWas = any; shadowModeWas = sh; strengthWas = str;
        }

        /// <summary>
        /// Keeps the first color's alpha and ignores the tint's.
        /// </summary>
        static Color Mul(Color a, Color b) { return new Color(a.r * b.r, a.g * b.g, a.b * b.b, a.a); }

        /// <summary>
        /// Writes only when the value differs by default equality, so an unchanged setting is not
        /// assigned again.
        /// </summary>
        static void Set<T>(T cur, T want, System.Action<T> set)
        {
            if (!System.Collections.Generic.EqualityComparer<T>.Default.Equals(cur, want)) set(want);
        }
    }
}
