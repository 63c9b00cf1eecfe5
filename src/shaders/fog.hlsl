// @name Fog
// @category Atmosphere
// @description Depth fog that builds up with distance, can thin out with height
// @description and glows where the sun shines through it.
// @author Shader Studio

uniform float3 fogColor : color = float3(0.62, 0.68, 0.75);   // colour of the fog
uniform float density : range(0, 0.2) = 0.03;                  // how fast the fog thickens with distance
uniform float startDistance : range(0, 100) = 2.0;             // no fog closer than this (metres)
uniform int falloff : enum("Exponential", "Exponential squared", "Linear") = 0;   // how the fog builds up
uniform float heightFalloff : range(0, 1) = 0.0;               // fog thins out above Fog Height (0 = even fog)
uniform float fogHeight : range(-100, 100) = 0.0;              // world height where height fog is at full density
uniform float maxFog : range(0, 1) = 1.0;                      // upper limit of the fog amount
uniform float sunGlow : range(0, 2) = 0.5;                     // brighter fog looking toward the sun
uniform bool fogSky = true;                                    // also cover the sky

float4 effect(float2 uv)
{
    float4 col = scene(uv);
    if (_Flags.x < 0.5) return col;                  // no depth buffer: leave the image alone
    bool sky = isSky(uv);
    if (sky && !fogSky) return col;

    float3 p = worldPos(uv);
    float3 ray = p - _CameraPos.xyz;
    float dist = length(ray);

    // Fog along the ray: density * distance, scaled by the average height-fog density between
    // the camera and the point (exact for density * exp(-heightFalloff * (y - fogHeight))).
    float k = heightFalloff;
    float base = min(exp(-k * (_CameraPos.y - fogHeight)), 50.0);
    float t = k * ray.y;
    float avg = abs(t) > 1e-4 ? (1.0 - exp(-t)) / t : 1.0;
    float amount = density * max(dist - startDistance, 0.0) * base * avg;

    float f;
    if (falloff == 0)      f = 1.0 - exp(-amount);
    else if (falloff == 1) f = 1.0 - exp(-amount * amount);
    else                   f = saturate(amount);
    f = min(f, maxFog);

    // Picked colours are sRGB; the image is linear in a linear-colour-space game.
    float3 fc = _Flags.y > 0.5 ? pow(max(fogColor, 0.0), 2.2) : fogColor;
    float sun = pow(saturate(dot(ray / max(dist, 1e-4), -_SunDir.xyz)), 8.0) * sunGlow * _SunDir.w;
    fc += fc * _SunColor.rgb * sun;

    return float4(lerp(col.rgb, fc, f), col.a);
}
