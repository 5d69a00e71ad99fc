using System;

namespace Halfling.Graphics
{
	/// <summary>
	/// Returned by <see cref="GraphicsManager.BeginDraw"/>; disposing it ends drawing.
	/// </summary>
	public readonly struct DrawEnder : IDisposable
	{
		private readonly GraphicsManager _gfx;

		internal DrawEnder(GraphicsManager gfx)
		{
			_gfx = gfx;
		}

		public void Dispose() => _gfx.EndDraw();
	}
}
