namespace Halfling.Graphics
{
	/// <summary>
	/// What texture coordinates outside 0..1 sample.
	/// </summary>
	public enum TextureUVMode
	{
		Wrap,
		Clamp
	}
}
