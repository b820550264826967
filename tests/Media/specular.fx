// Test placeholder: declares the parameters the scene manager sets; the stand-in renderer draws nothing.
float4x4 g_mWorld;
float4x4 g_mView;
float4x4 g_mProj;
float4 g_vLight;
float4 Diffuse;
float Opacity;
texture g_txScene;
technique Specular { pass P0 { } }
