using System;
using Halfling.Performance;
using SharpDX;
using SharpDX.Direct3D11;

namespace Halfling.Graphics.D3D11
{
	/// <summary>
	/// A graphics array in GPU memory, written by copying the changed range in (UpdateSubresource).
	/// </summary>
	internal unsafe class D3D11StaticGraphicsArray<T> : D3D11BaseGraphicsArray<T> where T : unmanaged
	{
		internal D3D11StaticGraphicsArray(D3D11GraphicsManager gfx, int size, T[]? initData)
			: base(gfx, size, initData, PerformanceMode.Static, ResourceUsage.Default)
		{
		}

		protected override void Upload(IntPtr data, int start, int end)
		{
			_gfx.Context.UpdateSubresource(new DataBox(data + start * sizeof(T)), _vertices, 0,
			                               new ResourceRegion(start * sizeof(T), 0, 0, end * sizeof(T), 1, 1));
		}
	}
}
