// Fifa_Weather.fx: fog, mist, haze or smoke over the picture; the launcher writes Kind.
uniform float Timer < source = "timer"; >;     // milliseconds since ReShade started

texture BackBufferTex : COLOR;
sampler BackBuffer { Texture = BackBufferTex; };

// One triangle that covers the screen.
void FullScreenVS(in uint id : SV_VertexID, out float4 position : SV_Position, out float2 uv : TEXCOORD)
{
    uv.x = (id == 2) ? 2.0 : 0.0;
    uv.y = (id == 1) ? 2.0 : 0.0;
    position = float4(uv * float2(2.0, -2.0) + float2(-1.0, 1.0), 0.0, 1.0);
}

float Hash(float2 p)
{
    return frac(sin(dot(p, float2(12.9898, 78.233))) * 43758.5453);
}

uniform int Kind < ui_type = "combo"; ui_items = "Fog\0Mist\0Haze\0Smoke\0"; > = 0;

// Smooth noise: the hashes of a cell's corners, blended.
float Noise(float2 p)
{
    float2 i = floor(p), f = frac(p);
    f = f * f * (3.0 - 2.0 * f);
    return lerp(lerp(Hash(i), Hash(i + float2(1.0, 0.0)), f.x),
                lerp(Hash(i + float2(0.0, 1.0)), Hash(i + 1.0), f.x), f.y);
}

float4 WeatherPS(float4 position : SV_Position, float2 uv : TEXCOORD) : SV_Target
{
    float3 color = tex2D(BackBuffer, uv).rgb;
    float t = Timer * 0.001;
    float drift = Noise(uv * 3.0 + float2(t * 0.03, 0.0)) * 0.5 + Noise(uv * 7.0 - float2(t * 0.05, 0.0)) * 0.5;
    float far = 1.0 - uv.y * 0.5;                               // the far side of the pitch, at the top, goes first
    if (Kind == 0)          // fog: thick and grey
        color = lerp(color, float3(0.72, 0.74, 0.76), saturate(0.45 * far + 0.15 * drift));
    else if (Kind == 1)     // mist: thin, white and moving
        color = lerp(color, float3(0.9, 0.92, 0.95), saturate(0.2 * far + 0.2 * drift));
    else if (Kind == 2)     // haze: warm and flat
        color = lerp(color, float3(0.92, 0.82, 0.62), 0.3 * far);
    else                    // smoke: dark clouds drifting across
        color = lerp(color, float3(0.3, 0.3, 0.32), saturate(drift * drift * 0.9));
    return float4(color, 1.0);
}

technique Fifa_Weather
{
    pass
    {
        VertexShader = FullScreenVS;
        PixelShader = WeatherPS;
    }
}
