namespace Halfling.Graphics
{
	/// <summary>
	/// How texture pixels are stored: 32-bit B,G,R,A bytes, or block-compressed.
	/// </summary>
	public enum TextureFormat
	{
		BGRA8,
		BC1,
		BC3
	}
}
