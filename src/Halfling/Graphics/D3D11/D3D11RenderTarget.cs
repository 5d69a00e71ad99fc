/*
 * Creates a colour texture and a depth/stencil texture of the same size and sample settings, each
 * with its view. The sample count comes from the window's antialias mode. Dispose removes the
 * target's registration with the graphics manager, then releases the views before the textures
 * they were made from.
 */
using System;
using Halfling.Geometry;
using SharpDX.Direct3D11;
using SharpDX.DXGI;

namespace Halfling.Graphics.D3D11
{
	/// <summary>
	/// A colour and a depth/stencil texture drawn to together, with the window's sample count so back-buffer regions copy into them.
	/// </summary>
	internal class D3D11RenderTarget : RenderTarget
	{
		private readonly D3D11GraphicsManager _gfx;
		private WeakReference<IDisposable>? _ownerRef;

		internal Texture2D RgbaTexture { get; }
		internal RenderTargetView RenderTargetView { get; }
		internal Texture2D DepthStencilTexture { get; }
		internal DepthStencilView DepthStencilView { get; }

		internal D3D11RenderTarget(D3D11GraphicsManager gfx, IntVector2D size) : base(size)
		{
			_gfx = gfx;
			RgbaTexture = CreateTexture(Format.B8G8R8A8_UNorm, BindFlags.RenderTarget);
			RenderTargetView = new RenderTargetView(gfx.Device, RgbaTexture);
			DepthStencilTexture = CreateTexture(Format.D24_UNorm_S8_UInt, BindFlags.DepthStencil);
			DepthStencilView = new DepthStencilView(gfx.Device, DepthStencilTexture);
			gfx.AddOwnedDisposable(this, out _ownerRef);
		}

		private Texture2D CreateTexture(Format format, BindFlags bindFlags)
		{
			int samples = (int)_gfx.Window.AntialiasMode;
			// Quality is the highest level the device reports for this sample count on the colour
			// format, and it is used for both textures. For example, with 3 levels reported the
			// quality is 2.
			return new Texture2D(_gfx.Device, new Texture2DDescription
			                                  {
				                                  ArraySize = 1,
				                                  BindFlags = bindFlags,
				                                  CpuAccessFlags = CpuAccessFlags.None,
				                                  Format = format,
				                                  Width = Size.X,
				                                  Height = Size.Y,
				                                  MipLevels = 1,
				                                  OptionFlags = ResourceOptionFlags.None,
				                                  SampleDescription = new SampleDescription(samples, _gfx.Device.CheckMultisampleQualityLevels(Format.B8G8R8A8_UNorm, samples) - 1),
				                                  Usage = ResourceUsage.Default
			                                  });
		}

		protected override void Dispose(bool disposing)
		{
			// A null _ownerRef skips the release, and non-disposing calls do nothing.
			if (disposing && _ownerRef is not null)
			{
				_gfx.RemoveOwnedDisposable(ref _ownerRef);
				RenderTargetView.Dispose();
				RgbaTexture.Dispose();
				DepthStencilView.Dispose();
				DepthStencilTexture.Dispose();
			}
		}
	}
}
