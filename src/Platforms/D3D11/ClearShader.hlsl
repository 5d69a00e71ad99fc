// Fills the drawn area with the vertex colour.
cbuffer Constants
{
	float4x4 Transform;
};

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
};

PixelIn vert(VertexIn input)
{
	PixelIn output;
	output.Position = mul(Transform, float4(input.Position, 1));
	output.Color = input.Color;
	return output;
}

float4 pix(PixelIn input) : SV_TARGET
{
	return input.Color;
}
