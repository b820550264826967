// Placeholder: textured surface with diffuse and specular light from the camera direction.
float4x4 g_mWorld;
float4x4 g_mView;
float4x4 g_mProj;
float4 g_vLight;
float4 Diffuse;
float Opacity;
texture g_txScene;

sampler2D sceneSampler = sampler_state { Texture = <g_txScene>; };

struct VSOut
{
    float4 Position : POSITION0;
    float2 Tex : TEXCOORD0;
    float3 Normal : TEXCOORD1;
};

VSOut VS(float4 position : POSITION0, float3 normal : NORMAL0, float2 tex : TEXCOORD0)
{
    VSOut o;
    o.Position = mul(mul(mul(position, g_mWorld), g_mView), g_mProj);
    o.Tex = tex;
    o.Normal = normalize(mul(normal, (float3x3)g_mWorld));
    return o;
}

float4 PS(VSOut i) : COLOR0
{
    float d = saturate(dot(i.Normal, -g_vLight.xyz));
    float s = pow(d, 16);
    float3 color = tex2D(sceneSampler, i.Tex).rgb * Diffuse.rgb * d + s;
    return float4(color, Opacity);
}

technique Specular
{
    pass P0
    {
        VertexShader = compile vs_2_0 VS();
        PixelShader = compile ps_2_0 PS();
    }
}
