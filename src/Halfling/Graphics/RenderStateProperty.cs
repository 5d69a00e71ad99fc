namespace Halfling.Graphics
{
	/// <summary>
	/// A render state of a graphics manager that has changed.
	/// </summary>
	public enum RenderStateProperty
	{
		Shader,
		Viewport,
		Scissor,
		RenderTarget,
		TargetBlendMode,
		DepthBufferMode,
		StencilBufferMode
	}
}
