/*
 * Creates a Direct3D 11 device on a chosen adapter and a one-buffer swap chain over a Win32
 * window's client area, presents it at the end of each frame, and rebuilds the back buffer when
 * the client area resizes. ContextLock is held by EndFrame while presenting and by the resize
 * handler while it replaces the back buffer. The four events let rendering code drop and recreate
 * whatever depends on the back buffer around frames and resizes.
 */
using System;
using System.Linq;
using Halfling.Async;
using Halfling.Geometry;
using Halfling.Windows.Win32;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Device = SharpDX.Direct3D11.Device;

namespace Halfling.Windows.D3D11
{
	/// <summary>
	/// A window with a Direct3D 11 device and a swap chain presenting into its client area.
	/// </summary>
	public class D3D11Window : Win32BaseWindow
	{
		private readonly Factory1 _factory;
		private readonly Adapter _adapter;
		private readonly VSyncMode _vSync;
		private IntVector2D _swapChainSize;
		private bool _disposed;

		internal Device Device { get; }
		internal SwapChain SwapChain { get; }
		internal Texture2D? BackBuffer { get; private set; }
		internal LockObject ContextLock { get; } = new LockObject();
		public AntialiasMode AntialiasMode { get; }

		public event Action? FrameBeginning;
		public event Action? FrameEnded;
		public event Action? SwapChainResizing;
		public event Action? SwapChainResized;

		public D3D11Window(Platform platform, WindowMode windowMode, IntVector2D windowedLocation, IntVector2D windowedSize,
		                   ScreenMode fullScreenMode, bool maximized, VSyncMode vSync, AntialiasMode antialiasMode,
		                   int adapterIndex, int monitorIndex, string caption, string? iconFile, bool ignoreDisplayDpi,
		                   bool gfxDebug)
			: base(windowMode, windowedLocation, windowedSize, maximized, monitorIndex, caption, iconFile, ignoreDisplayDpi)
		{
			_vSync = vSync;
			AntialiasMode = antialiasMode;
			_factory = new Factory1();
			_adapter = _factory.GetAdapter(adapterIndex);
			Device = new Device(_adapter, gfxDebug ? DeviceCreationFlags.Debug : DeviceCreationFlags.None);
			_swapChainSize = ClientSize;
			// The windowed mode matches the current client size, in the same B,G,R,A layout as
			// IntColor.
			var mode = new ModeDescription(_swapChainSize.X, _swapChainSize.Y, new Rational(0, 1), Format.B8G8R8A8_UNorm);
			// An output is opened only for full screen, and the using frees it when the
			// constructor ends.
			using var output = windowMode == WindowMode.FULLSCREEN ? _adapter.GetOutput(monitorIndex) : null;
			if (output != null && !fullScreenMode.Equals(default(ScreenMode)))
			{
				mode = output.GetDisplayModeList(Format.B8G8R8A8_UNorm, DisplayModeEnumerationFlags.None)
				             .FirstOrDefault(m => m.ToScreenMode().Equals(fullScreenMode));
				// FirstOrDefault gives a zero-width mode when no display mode matches; the
				// constructor disposes itself before throwing, while SwapChain is still null.
				if (mode.Width == 0)
				{
					Dispose(true);
					throw new ArgumentException("The monitor does not support this screen mode.", nameof(fullScreenMode));
				}
			}
			// AntialiasMode values are sample counts, so MSAA_4X asks for 4; the quality is one
			// less than the count of levels the device reports, the highest valid index.
			int samples = (int)antialiasMode;
			SwapChain = new SwapChain(_factory, Device, new SwapChainDescription
			{
				BufferCount = 1,
				ModeDescription = mode,
				IsWindowed = true,
				OutputHandle = Form.Handle,
				SampleDescription = new SampleDescription(samples, Device.CheckMultisampleQualityLevels(Format.B8G8R8A8_UNorm, samples) - 1),
				SwapEffect = SwapEffect.Discard,
				Usage = Usage.RenderTargetOutput,
				Flags = SwapChainFlags.AllowModeSwitch
			});
			// The swap chain is created windowed and only then switched to full screen on the
			// chosen monitor.
			if (output != null)
				SwapChain.SetFullscreenState(true, output);
			BackBuffer = SwapChain.GetBackBuffer<Texture2D>(0);
			Form.ClientSizeChanged += OnClientSizeChanged;
		}

		public override void BeginFrame()
		{
			base.BeginFrame();
			FrameBeginning?.Invoke();
		}

		public override void EndFrame()
		{
			lock (ContextLock)
			{
				SwapChain.Present((int)_vSync, PresentFlags.None);
			}
			FrameEnded?.Invoke();
			base.EndFrame();
		}

		private void OnClientSizeChanged(object sender, EventArgs e)
		{
			var size = ClientSize;
			// A zero-sized client area keeps the old buffers, since the resize would otherwise
			// request zero-sized ones.
			if (size == _swapChainSize || size.X == 0 || size.Y == 0)
				return;
			lock (ContextLock)
			{
				// Listeners release their own back-buffer references here, because ResizeBuffers
				// fails while any remain.
				SwapChainResizing?.Invoke();
				BackBuffer!.Dispose();
				SwapChain.ResizeBuffers(1, size.X, size.Y, Format.B8G8R8A8_UNorm, SwapChainFlags.AllowModeSwitch);
				BackBuffer = SwapChain.GetBackBuffer<Texture2D>(0);
				_swapChainSize = size;
				SwapChainResized?.Invoke();
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (!_disposed && disposing)
			{
				Form.ClientSizeChanged -= OnClientSizeChanged;
				// DXGI requires a swap chain to leave full screen before it is released.
				if (SwapChain?.IsFullScreen == true)
					SwapChain.SetFullscreenState(false, null);
				BackBuffer?.Dispose();
				BackBuffer = null;
				SwapChain?.Dispose();
				Device.Dispose();
				_adapter.Dispose();
				_factory.Dispose();
				base.Dispose(disposing);
				_disposed = true;
			}
		}
	}
}
