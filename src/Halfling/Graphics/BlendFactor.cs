namespace Halfling.Graphics
{
	/// <summary>
	/// What a colour is multiplied by before blending.
	/// </summary>
	public enum BlendFactor
	{
		Zero,
		One,
		SrcColor,
		OneMinusSrcColor,
		DstColor,
		OneMinusDstColor,
		SrcAlpha,
		OneMinusSrcAlpha,
		DstAlpha,
		OneMinusDstAlpha
	}
}
