using System;
using Halfling.Performance;
using SharpDX.Direct3D11;

namespace Halfling.Graphics.D3D11
{
	/// <summary>
	/// A graphics array the CPU fills as a stream: primitives written past those written since the last discard
	/// go in without disturbing them (NoOverwrite); writing over them discards the buffer and writes it whole.
	/// </summary>
	internal class D3D11DynamicStreamingGraphicsArray<T> : D3D11BaseGraphicsArray<T> where T : unmanaged
	{
		private int _writtenEnd;

		internal D3D11DynamicStreamingGraphicsArray(D3D11GraphicsManager gfx, int size, T[]? initData)
			: base(gfx, size, initData, PerformanceMode.DynamicCpuStreaming, ResourceUsage.Dynamic)
		{
			_writtenEnd = initData is null ? 0 : size;
		}

		protected override void Upload(IntPtr data, int start, int end)
		{
			if (start >= _writtenEnd)
				UploadMapped(MapMode.NoOverwrite, data, start, end);
			else
				UploadMapped(MapMode.WriteDiscard, data, 0, Length);
			_writtenEnd = end;
		}
	}
}
