// Fifa_ChannelLogo.fx: the channel logo that the launcher saves, in the top right corner.

texture BackBufferTex : COLOR;
sampler BackBuffer { Texture = BackBufferTex; };

// One triangle that covers the screen.
void FullScreenVS(in uint id : SV_VertexID, out float4 position : SV_Position, out float2 uv : TEXCOORD)
{
    uv.x = (id == 2) ? 2.0 : 0.0;
    uv.y = (id == 1) ? 2.0 : 0.0;
    position = float4(uv * float2(2.0, -2.0) + float2(-1.0, 1.0), 0.0, 1.0);
}

// 256 x 256, see-through around the logo, which is fitted in the middle
texture LogoTex < source = "FIFA08_ChannelLogo.png"; > { Width = 256; Height = 256; Format = RGBA8; };
sampler Logo { Texture = LogoTex; };

uniform float LogoShape < ui_label = "Logo width / height"; > = 1.0;

float4 ChannelLogoPS(float4 position : SV_Position, float2 uv : TEXCOORD) : SV_Target
{
    float3 color = tex2D(BackBuffer, uv).rgb;
    float2 box = float2(0.12 * LogoShape * BUFFER_HEIGHT * BUFFER_RCP_WIDTH, 0.12);
    float2 inBox = (uv - float2(0.97 - box.x, 0.04)) / box;
    if (inBox.x >= 0.0 && inBox.y >= 0.0 && inBox.x <= 1.0 && inBox.y <= 1.0)
    {
        // only the logo's own part of the square, so that its shape is kept
        float2 part = float2(min(LogoShape, 1.0), min(1.0 / LogoShape, 1.0));
        float4 logo = tex2D(Logo, 0.5 + (inBox - 0.5) * part);
        color = lerp(color, logo.rgb, logo.a * 0.9);
    }
    return float4(color, 1.0);
}

technique Fifa_ChannelLogo
{
    pass
    {
        VertexShader = FullScreenVS;
        PixelShader = ChannelLogoPS;
    }
}
