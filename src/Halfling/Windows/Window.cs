using System;
using Halfling.Geometry;

namespace Halfling.Windows
{
	/// <summary>
	/// A window that the game draws into; one BeginFrame/EndFrame pair surrounds each frame.
	/// </summary>
	public abstract class Window : IDisposable
	{
		public abstract IntVector2D ClientSize { get; }
		public abstract bool IsMinimized { get; }

		public abstract void BeginFrame();
		public abstract void EndFrame();

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected abstract void Dispose(bool disposing);
	}
}
