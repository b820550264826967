// Test placeholder: declares the parameters the scene manager sets; the stand-in renderer draws nothing.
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
float Bumpy;
float Opacity;
float4 DiffuseColor;
texture colorTexture;
texture normalTexture;
texture envTexture;
technique NormalMap { pass P0 { } }
