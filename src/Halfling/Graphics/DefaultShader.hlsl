// Draws vertices transformed by Transform, coloured by the vertex colour times the texture.
cbuffer Constants
{
	float4x4 Transform;
};

Texture2D Texture;
SamplerState Texture_SS;

struct VertexIn
{
	float3 Position : POSITION;
	float4 Color : COLOR;
	float2 TexCoord : TEXCOORD;
};

struct PixelIn
{
	float4 Position : SV_POSITION;
	float4 Color : COLOR;
	float2 TexCoord : TEXCOORD;
};

PixelIn vert(VertexIn input)
{
	PixelIn output;
	output.Position = mul(Transform, float4(input.Position, 1));
	output.Color = input.Color;
	output.TexCoord = input.TexCoord;
	return output;
}

float4 pix(PixelIn input) : SV_TARGET
{
	return Texture.Sample(Texture_SS, input.TexCoord) * input.Color;
}
