namespace Halfling.Graphics
{
	/// <summary>
	/// How source and destination colours are combined.
	/// </summary>
	public enum BlendOperator
	{
		Add,
		Subtract,
		ReverseSubtract,
		Min,
		Max
	}
}
