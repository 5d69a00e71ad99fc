using System;
using Halfling.Geometry;

namespace Halfling.Graphics
{
	/// <summary>
	/// A surface that can be drawn to instead of the window.
	/// </summary>
	public abstract class RenderTarget : IDisposable
	{
		public IntVector2D Size { get; }

		protected RenderTarget(IntVector2D size)
		{
			Size = size;
		}

		public void Dispose() => Dispose(true);

		protected abstract void Dispose(bool disposing);
	}
}
