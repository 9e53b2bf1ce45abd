// Fifa_Snow.fx: the weather SNOW, light flakes drifting down over the picture.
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

// Flakes on a grid that scrolls down and sways; each cell holds a flake or not.
float Snow(float2 uv, float density, float speed, float size)
{
    float t = Timer * 0.001;
    float2 p = float2(uv.x * BUFFER_WIDTH * BUFFER_RCP_HEIGHT, uv.y);
    float snow = 0.0;
    for (int i = 0; i < 3; i++)
    {
        float scale = density * (1.0 + i * 0.6);
        float2 q = p * scale + float2(sin(t * 0.7 + i * 2.1) * 0.6, -t * speed * (1.0 - i * 0.25));
        float2 cell = floor(q);
        float2 offset = float2(Hash(cell + i * 17.0), Hash(cell + i * 31.0 + 5.0)) - 0.5;
        float d = length(frac(q) - 0.5 - offset * 0.6);
        float there = step(0.55, Hash(cell + i * 7.0 + 11.0));
        snow += there * smoothstep(size, size * 0.3, d) * (1.0 - i * 0.25);
    }
    return saturate(snow);
}

float4 SnowPS(float4 position : SV_Position, float2 uv : TEXCOORD) : SV_Target
{
    float3 color = tex2D(BackBuffer, uv).rgb;
    color = lerp(color, float3(0.85, 0.88, 0.92), 0.12);      // a colder, paler day
    return float4(lerp(color, 1.0, 0.85 * Snow(uv, 24.0, 0.8, 0.1)), 1.0);
}

technique Fifa_Snow
{
    pass
    {
        VertexShader = FullScreenVS;
        PixelShader = SnowPS;
    }
}
