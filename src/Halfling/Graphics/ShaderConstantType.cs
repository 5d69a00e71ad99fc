namespace Halfling.Graphics
{
	/// <summary>
	/// The type of a shader constant.
	/// </summary>
	public enum ShaderConstantType
	{
		Bool,
		Int,
		Float,
		Vector2D,
		Vector3D,
		Vector4D,
		Color,
		Matrix,
		Texture
	}
}
