// Fifa_Fireworks.fx: the goal party FIREWORKS, bursts of sparks over the picture.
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

float3 Hue(float h)
{
    return saturate(abs(frac(h + float3(0.0, 2.0 / 3.0, 1.0 / 3.0)) * 6.0 - 3.0) - 1.0);
}

float4 FireworksPS(float4 position : SV_Position, float2 uv : TEXCOORD) : SV_Target
{
    float3 color = tex2D(BackBuffer, uv).rgb;
    float aspect = BUFFER_WIDTH * BUFFER_RCP_HEIGHT;
    float2 p = float2(uv.x * aspect, uv.y);
    float t = Timer * 0.001;
    // Five bursts, each starting again every 2.5 s at a new place in the upper half.
    for (int k = 0; k < 5; k++)
    {
        float life = t / 2.5 + k * 0.2;
        float burst = floor(life), age = frac(life);
        float2 centre = float2((0.1 + 0.8 * Hash(float2(k, burst))) * aspect, 0.1 + 0.35 * Hash(float2(burst, k + 3.0)));
        float3 spark = Hue(Hash(float2(k * 5.0, burst)));
        for (int j = 0; j < 24; j++)
        {
            float angle = j * 6.2831853 / 24.0;
            float2 at = centre + float2(cos(angle), sin(angle)) * age * 0.22 + float2(0.0, age * age * 0.08);
            float glow = smoothstep(0.008, 0.0, length(p - at)) * (1.0 - age);
            color += spark * glow;
        }
    }
    return float4(saturate(color), 1.0);
}

technique Fifa_Fireworks
{
    pass
    {
        VertexShader = FullScreenVS;
        PixelShader = FireworksPS;
    }
}
