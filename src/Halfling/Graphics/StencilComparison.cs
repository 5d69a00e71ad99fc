namespace Halfling.Graphics
{
	/// <summary>
	/// When a pixel passes the stencil test, comparing the reference with the stored value.
	/// </summary>
	public enum StencilComparison
	{
		Always,
		Never,
		Equal,
		NotEqual,
		Less,
		LessEqual,
		Greater,
		GreaterEqual
	}
}
