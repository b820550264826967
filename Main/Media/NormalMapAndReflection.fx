// Placeholder: normal-mapped, environment-reflecting surface lit by two directional lights.
float4x4 World;
float4x4 WorldIT;
float4x4 WorldViewProj;
float4x4 ViewInv;
float4 LightDirInverse1;
float4 LightDirInverse2;
float LightIntensity1;
float LightIntensity2;
float4 LightColor1;
float4 LightColor2;
float4 DiffuseColor;
float Opacity;
float Bumpy;
texture colorTexture;
texture normalTexture;
texture envTexture;

sampler2D colorSampler = sampler_state { Texture = <colorTexture>; };
sampler2D normalSampler = sampler_state { Texture = <normalTexture>; };
samplerCUBE envSampler = sampler_state { Texture = <envTexture>; };

struct VSOut
{
    float4 Position : POSITION0;
    float2 Tex : TEXCOORD0;
    float3 Normal : TEXCOORD1;
    float3 View : TEXCOORD2;
};

VSOut VS(float4 position : POSITION0, float3 normal : NORMAL0, float2 tex : TEXCOORD0)
{
    VSOut o;
    o.Position = mul(position, WorldViewProj);
    o.Tex = tex;
    o.Normal = normalize(mul(normal, (float3x3)WorldIT));
    o.View = ViewInv[3].xyz - mul(position, World).xyz;
    return o;
}

float4 PS(VSOut i) : COLOR0
{
    float3 bump = tex2D(normalSampler, i.Tex).xyz * 2 - 1;
    float3 n = normalize(i.Normal + Bumpy * bump);
    float light = LightIntensity1 * saturate(dot(n, LightDirInverse1.xyz)) * LightColor1.rgb
                + LightIntensity2 * saturate(dot(n, LightDirInverse2.xyz)) * LightColor2.rgb;
    float3 env = texCUBE(envSampler, reflect(-normalize(i.View), n)).rgb;
    float3 color = tex2D(colorSampler, i.Tex).rgb * DiffuseColor.rgb * light + 0.1 * env;
    return float4(color, Opacity);
}

technique NormalMapAndReflection
{
    pass P0
    {
        VertexShader = compile vs_2_0 VS();
        PixelShader = compile ps_2_0 PS();
    }
}
