// Fifa_Disco.fx: the disco pitch, the picture lit by colours that sweep across it.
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

float4 DiscoPS(float4 position : SV_Position, float2 uv : TEXCOORD) : SV_Target
{
    float3 color = tex2D(BackBuffer, uv).rgb;
    float t = Timer * 0.001;
    float3 light = 0.5 + 0.5 * cos(6.2831853 * (t * 0.5 + uv.x * 0.6 - uv.y * 0.3 + float3(0.0, 0.33, 0.67)));
    return float4(saturate(lerp(color, color * light * 1.8, 0.6)), 1.0);
}

technique Fifa_Disco
{
    pass
    {
        VertexShader = FullScreenVS;
        PixelShader = DiscoPS;
    }
}
