namespace Halfling.Graphics
{
	/// <summary>
	/// What a vertex field means to a shader.
	/// </summary>
	public enum Semantic
	{
		Position,
		Normal,
		TextureCoordinate,
		Tangent,
		PositionTransformed,
		Color,
		Fog
	}
}
