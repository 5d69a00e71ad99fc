using System;
using Halfling.Performance;
using SharpDX.Direct3D11;

namespace Halfling.Graphics.D3D11
{
	/// <summary>
	/// A graphics array the CPU writes often: each upload discards the buffer and writes it whole.
	/// </summary>
	internal class D3D11DynamicGraphicsArray<T> : D3D11BaseGraphicsArray<T> where T : unmanaged
	{
		internal D3D11DynamicGraphicsArray(D3D11GraphicsManager gfx, int size, T[]? initData)
			: base(gfx, size, initData, PerformanceMode.Dynamic, ResourceUsage.Dynamic)
		{
		}

		protected override void Upload(IntPtr data, int start, int end)
		{
			UploadMapped(MapMode.WriteDiscard, data, 0, Length);
		}
	}
}
