namespace Halfling.Graphics
{
	/// <summary>
	/// What happens to the stored stencil value of a pixel that passes.
	/// </summary>
	public enum StencilModification
	{
		Keep,
		Zero,
		Replace,
		Increment,
		Decrement,
		Invert
	}
}
