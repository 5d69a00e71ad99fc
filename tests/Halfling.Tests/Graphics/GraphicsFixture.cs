using System;
using System.Collections.Generic;
using Halfling.Geometry;
using Halfling.Graphics.D3D11;
using Halfling.Windows;
using Halfling.Windows.D3D11;
using SharpDX.Direct3D11;

namespace Halfling.Tests.Graphics
{
	/// <summary>
	/// One 160x120 window with a graphics manager on it, shared by the tests of a class.
	/// </summary>
	public sealed class GraphicsFixture : IDisposable
	{
		/// <summary>
		/// The window is created in the field initializer, so it always exists before the
		/// constructor builds the graphics manager on it.
		/// </summary>
		internal D3D11Window Window { get; } = NewWindow(WindowMode.WINDOWED, default);
		internal D3D11GraphicsManager Gfx { get; }
		internal DeviceContext Context => Gfx.Context;
		internal List<DrawCall> Draws => Gfx.Context.DrawCalls;

		public GraphicsFixture()
		{
			Gfx = new D3D11GraphicsManager(Window);
		}

		/// <summary>
		/// Shared with other tests that need a window in another mode, such as full screen; the
		/// caller owns and disposes the result.
		/// </summary>
		internal static D3D11Window NewWindow(WindowMode mode, ScreenMode screenMode) =>
			new D3D11Window(null, mode, default, new IntVector2D(160, 120), screenMode, false, VSyncMode.IMMEDIATE, AntialiasMode.NO_AA,
			                0, 0, "Halfling tests", null, false, false);

		/// <summary>
		/// The bytes of a resource's first subresource, read through a map.
		/// </summary>
		internal unsafe byte[] Read(Resource resource, int subresource = 0)
		{
			var box = Context.MapSubresource(resource, subresource, MapMode.Read, MapFlags.None);
			// SlicePitch covers every row of the mapped 2D subresource, so one copy returns the
			// whole level.
			var bytes = new byte[box.SlicePitch];
			System.Runtime.InteropServices.Marshal.Copy(box.DataPointer, bytes, 0, bytes.Length);
			// Unmap only after copying, because the mapped pointer is no longer valid once the
			// subresource is unmapped.
			Context.UnmapSubresource(resource, subresource);
			return bytes;
		}

		public void Dispose()
		{
			// The manager goes first because it was built on the window.
			Gfx.Dispose();
			Window.Dispose();
		}
	}
}
