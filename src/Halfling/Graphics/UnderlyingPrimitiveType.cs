namespace Halfling.Graphics
{
	/// <summary>
	/// The primitives a custom primitive is drawn as.
	/// </summary>
	public enum UnderlyingPrimitiveType
	{
		Point,
		Line,
		Triangle
	}
}
