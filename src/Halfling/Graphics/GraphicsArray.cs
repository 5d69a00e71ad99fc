using System;
using Halfling.Performance;

namespace Halfling.Graphics
{
	/// <summary>
	/// A fixed-length array of primitives kept on the graphics device, drawn with <see cref="GraphicsManager.Draw{T}(GraphicsArray{T}, int, int)"/>.
	/// </summary>
	public abstract class GraphicsArray<T> : IDisposable where T : unmanaged
	{
		public int Length { get; }
		public PerformanceMode PerformanceMode { get; }

		protected GraphicsArray(int length, PerformanceMode perfMode)
		{
			Length = length;
			PerformanceMode = perfMode;
		}

		/// <summary>
		/// Gets or sets one primitive; a set primitive is uploaded before the array is next drawn.
		/// </summary>
		public abstract T this[int index] { get; set; }

		/// <summary>
		/// Copies <paramref name="data"/> into the array from index <paramref name="start"/> on.
		/// </summary>
		public abstract void SetData(T[] data, int start);

		public void Dispose() => Dispose(true);

		protected abstract void Dispose(bool disposing);
	}
}
