/*
 * Holds a vertex buffer filled once from its initial data. MarkDirty throws for every write, so no
 * dirty range ever forms and Upload never has work.
 */
using System;
using Halfling.Performance;
using SharpDX.Direct3D11;

namespace Halfling.Graphics.D3D11
{
	/// <summary>
	/// A graphics array fixed at creation; writes are refused.
	/// </summary>
	internal class D3D11ImmutableGraphicsArray<T> : D3D11BaseGraphicsArray<T> where T : unmanaged
	{
		internal D3D11ImmutableGraphicsArray(D3D11GraphicsManager gfx, T[] initData)
			: base(gfx, initData.Length, initData, PerformanceMode.Immutable, ResourceUsage.Immutable)
		{
		}

		protected override void MarkDirty(int start, int end)
		{
			throw new InvalidOperationException("Cannot write to an immutable graphics array.");
		}

		protected override void Upload(IntPtr data, int start, int end)
		{
		}
	}
}
