// ============================================================================
//  Shader Studio prelude: everything an effect can use.
//
//  This code is placed in front of every effect before it is compiled, so all
//  of it is available in your .hlsl files. Names that start with an
//  underscore are plumbing; the rest are meant for you.
//
//  An effect is one function that returns a pixel's new colour:
//      float4 effect(float2 uv) { return scene(uv); }
//  uv runs from (0,0) at the bottom left to (1,1) at the top right. The entry
//  may return float, float2, float3 or float4 (see _SS_ToF4 below).
// ============================================================================

// ---------------------------------------------------------------- per frame
// Filled once per frame by the plugin (96 floats, in this order).
cbuffer SSGlobals : register(b0)
{
    float4 _Time;          // x seconds since start (unscaled), y frame delta, z frame count, w random 0..1
    float4 _ScreenSize;    // xy game image size in pixels, zw 1 / size
    float4 _ZBufferParams; // as Unity's: x 1-far/near, y far/near, z x/far, w y/far (reversed Z: x -1+far/near, y 1)
    float4 _LensParams;    // x tan(half horizontal FOV), y tan(half vertical FOV), z near, w far
    // Matrices are stored column by column: use them as mul(M, float4(v, 1)).
    // View space is Unity's: x right, y up, the camera looks down -z.
    column_major float4x4 _CameraToWorld;   // view space -> world space
    column_major float4x4 _WorldToCamera;   // world space -> view space
    column_major float4x4 _ViewProj;        // world space -> clip space (this frame)
    column_major float4x4 _PrevViewProj;    // world space -> clip space (last frame)
    float4 _CameraPos;     // xyz camera position in world space
    float4 _Flags;         // x 1 = depth available, y 1 = linear colour space, z 1 = image flipped in Y
    float4 _SunDir;        // xyz direction the sunlight travels (world), w 1 = a sun was found
    float4 _SunColor;      // rgb sun colour * intensity, w 1 = a sun was found
};

// ---------------------------------------------------------------- per pass
cbuffer SSPass : register(b1)
{
    float4 P[32];          // uniform values, one float4 per slot (filled in for you)
    float4 _OutSize;       // xy size of this pass's target in pixels, zw 1 / size
    float4 _Mix;           // x effect mix (the final pass blends with scene() by it)
};

// ---------------------------------------------------------------- textures
SamplerState _Linear  : register(s0);    // bilinear, clamped at the edges
Texture2D _Scene      : register(t0);    // the game image (before this effect)
Texture2D _History    : register(t1);    // the previous frame's output
Texture2D _Depth      : register(t2);    // the raw depth buffer (use the depth helpers)
Texture2D _Tex0 : register(t3);  Texture2D _Tex1 : register(t4);   // uniform texture2D slots
Texture2D _Tex2 : register(t5);  Texture2D _Tex3 : register(t6);
// Output of the earlier passes of this effect (pass 0 = the first #pass).
Texture2D _Pass0  : register(t7);   Texture2D _Pass1  : register(t8);   Texture2D _Pass2  : register(t9);
Texture2D _Pass3  : register(t10);  Texture2D _Pass4  : register(t11);  Texture2D _Pass5  : register(t12);
Texture2D _Pass6  : register(t13);  Texture2D _Pass7  : register(t14);  Texture2D _Pass8  : register(t15);
Texture2D _Pass9  : register(t16);  Texture2D _Pass10 : register(t17);  Texture2D _Pass11 : register(t18);
Texture2D _Pass12 : register(t19);  Texture2D _Pass13 : register(t20);  Texture2D _Pass14 : register(t21);
Texture2D _Pass15 : register(t22);

// ---------------------------------------------------------------- basics
#define TIME  (_Time.x)          // seconds since the game started
#define RES   (_ScreenSize.xy)   // game image size in pixels (_OutSize.xy is this pass's size)
#define TEXEL (_ScreenSize.zw)   // one game-image pixel in uv units
static float2 PIXEL;             // this pixel's position in pixels of the current pass

float4 scene(float2 uv)   { return _Scene.SampleLevel(_Linear, uv, 0); }    // the game image
float4 history(float2 uv) { return _History.SampleLevel(_Linear, uv, 0); }  // last frame's result
float4 tex(Texture2D t, float2 uv) { return t.SampleLevel(_Linear, uv, 0); } // a uniform texture2D

// samplePass(index, uv): the result of an earlier pass (0 = first #pass).
float4 samplePass(int index, float2 uv)
{
#define _SS_PASS(n) case n: return _Pass##n.SampleLevel(_Linear, uv, 0);
    switch (index)
    {
        _SS_PASS(0)  _SS_PASS(1)  _SS_PASS(2)  _SS_PASS(3)  _SS_PASS(4)  _SS_PASS(5)
        _SS_PASS(6)  _SS_PASS(7)  _SS_PASS(8)  _SS_PASS(9)  _SS_PASS(10) _SS_PASS(11)
        _SS_PASS(12) _SS_PASS(13) _SS_PASS(14) _SS_PASS(15)
        default: return float4(0, 0, 0, 0);
    }
#undef _SS_PASS
}

// Turns whatever the entry function returns into a colour.
float4 _SS_ToF4(float v)  { return float4(v, v, v, 1.0); }
float4 _SS_ToF4(float2 v) { return float4(v, 0.0, 1.0); }
float4 _SS_ToF4(float3 v) { return float4(v, 1.0); }
float4 _SS_ToF4(float4 v) { return v; }

// ---------------------------------------------------------------- depth
// Effects that use any of these get the depth buffer automatically. Without
// depth (_Flags.x == 0) every pixel reads as sky.

// Depth buffer value as stored (reversed Z: 1 near, 0 far; otherwise 0 near, 1 far).
float rawDepth(float2 uv)
{
    if (_Flags.x < 0.5) return _ZBufferParams.x > 0.0 ? 0.0 : 1.0;
    int2 p = clamp(int2(uv * _ScreenSize.xy), int2(0, 0), int2(_ScreenSize.xy) - 1);
    return _Depth.Load(int3(p, 0)).r;
}
// 0..1 from the camera to the far plane (near/far at the near plane, 1 at the far plane).
float linearDepth(float2 uv) { return 1.0 / (_ZBufferParams.x * rawDepth(uv) + _ZBufferParams.y); }
// Distance along the view direction in world units (near .. far).
float eyeDepth(float2 uv)    { return 1.0 / (_ZBufferParams.z * rawDepth(uv) + _ZBufferParams.w); }
// True where nothing was drawn (the far plane).
bool isSky(float2 uv)        { return linearDepth(uv) > 0.9999; }
// Position in view space (x right, y up, -z forward); length() is the distance from the camera.
float3 viewPos(float2 uv)
{
    float e = eyeDepth(uv);
    return float3((uv * 2.0 - 1.0) * _LensParams.xy * e, -e);
}
// Position in world space.
float3 worldPos(float2 uv) { return mul(_CameraToWorld, float4(viewPos(uv), 1.0)).xyz; }
// Surface normal in view space, from the neighbouring pixels (the flatter side wins at edges).
float3 viewNormal(float2 uv)
{
    float3 c = viewPos(uv);
    float2 t = _ScreenSize.zw;
    float3 r = viewPos(uv + float2(t.x, 0)) - c, l = c - viewPos(uv - float2(t.x, 0));
    float3 u = viewPos(uv + float2(0, t.y)) - c, d = c - viewPos(uv - float2(0, t.y));
    float3 dx = abs(r.z) < abs(l.z) ? r : l;
    float3 dy = abs(u.z) < abs(d.z) ? u : d;
    return normalize(cross(dx, dy));
}
// Surface normal in world space.
float3 worldNormal(float2 uv) { return normalize(mul((float3x3)_CameraToWorld, viewNormal(uv))); }
// Tip: last frame's uv of a world position p:
//   float4 c = mul(_PrevViewProj, float4(p, 1)); float2 prevUv = c.xy / c.w * 0.5 + 0.5;

// ---------------------------------------------------------------- colour
// Brightness (Rec. 709 weights).
float luma(float3 c) { return dot(c, float3(0.2126, 0.7152, 0.0722)); }
float luma(float4 c) { return luma(c.rgb); }
// Contrast around mid-grey: amount 1 = unchanged, 0 = flat grey, 2 = twice as strong.
float3 contrast(float3 c, float amount)
{
    float mid = _Flags.y > 0.5 ? 0.18 : 0.5;    // mid-grey in linear / gamma colour space
    return max((c - mid) * amount + mid, 0.0);
}
// Saturation: 0 = grey, 1 = unchanged, 2 = twice as colourful.
float3 saturation(float3 c, float amount) { return max(lerp(luma(c).xxx, c, amount), 0.0); }
// RGB <-> hue, saturation, value (each 0..1).
float3 rgb2hsv(float3 c)
{
    float mx = max(c.r, max(c.g, c.b)), d = mx - min(c.r, min(c.g, c.b));
    float h = 0.0;
    if (d > 1e-6)
    {
        if (mx == c.r)      h = (c.g - c.b) / d;
        else if (mx == c.g) h = 2.0 + (c.b - c.r) / d;
        else                h = 4.0 + (c.r - c.g) / d;
        h = frac(h / 6.0);
    }
    return float3(h, mx > 1e-6 ? d / mx : 0.0, mx);
}
float3 hsv2rgb(float3 c)
{
    float3 k = saturate(abs(frac(c.x + float3(0.0, 2.0 / 3.0, 1.0 / 3.0)) * 6.0 - 3.0) - 1.0);
    return c.z * lerp(float3(1, 1, 1), k, c.y);
}

// ---------------------------------------------------------------- noise & patterns
// Random 0..1 from a 2D value (the same input always gives the same result).
float hash12(float2 p)
{
    uint h = asuint(p.x) * 0x8da6b343u ^ asuint(p.y) * 0xd8163841u;
    h ^= h >> 16; h *= 0x7feb352du; h ^= h >> 15; h *= 0x846ca68bu; h ^= h >> 16;
    return float(h >> 8) * (1.0 / 16777216.0);
}
// Smooth noise 0..1, one feature per unit of p.
float valueNoise(float2 p)
{
    float2 i = floor(p), f = frac(p), u = f * f * (3.0 - 2.0 * f);
    float a = hash12(i), b = hash12(i + float2(1, 0));
    float c = hash12(i + float2(0, 1)), d = hash12(i + float2(1, 1));
    return lerp(lerp(a, b, u.x), lerp(c, d, u.x), u.y);
}
// Layered value noise 0..1 ("clouds"); more octaves = more fine detail.
float fbm(float2 p, int octaves = 5)
{
    float sum = 0.0, amp = 0.5, total = 0.0;
    for (int i = 0; i < octaves; i++)
    {
        sum += valueNoise(p) * amp; total += amp;
        p = mul(float2x2(1.6, -1.2, 1.2, 1.6), p) + 17.0;   // scale x2, rotate, shift
        amp *= 0.5;
    }
    return sum / max(total, 1e-6);
}
// Cell pattern: x = distance to the nearest cell centre, y = that cell's random id 0..1.
float2 voronoi(float2 p)
{
    float2 i = floor(p), f = frac(p);
    float best = 8.0, id = 0.0;
    for (int y = -1; y <= 1; y++)
        for (int x = -1; x <= 1; x++)
        {
            float2 g = i + float2(x, y);
            float2 r = float2(x, y) + float2(hash12(g), hash12(g + 71.3)) - f;
            float dd = dot(r, r);
            if (dd < best) { best = dd; id = hash12(g + 19.7); }
        }
    return float2(sqrt(best), id);
}
// Ordered-dither threshold 0..1 from an 8x8 Bayer matrix; pass PIXEL.
float bayer8(float2 pixel)
{
    uint2 q = uint2(int2(floor(pixel)) & 7);
    uint z = q.x ^ q.y;
    uint v = ((z & 1u) << 5) | ((q.x & 1u) << 4) | ((z & 2u) << 2) | ((q.x & 2u) << 1) | ((z & 4u) >> 1) | ((q.x & 4u) >> 2);
    return (float(v) + 0.5) / 64.0;
}
// 2D rotation by angle (radians, counter-clockwise): mul(rot2(a), v).
float2x2 rot2(float a) { float s = sin(a), c = cos(a); return float2x2(c, -s, s, c); }
// Soft round blur of the game image; radius in game-image pixels.
float4 discBlur(float2 uv, float radius)
{
    float4 acc = 0.0;
    for (int i = 0; i < 24; i++)
    {
        float a = i * 2.3999632, r = sqrt((i + 0.5) / 24.0) * radius;   // golden-angle spiral
        acc += scene(uv + float2(cos(a), sin(a)) * r * TEXEL);
    }
    return acc / 24.0;
}
