// Stands in for the Windows-only SharpDX.DXGI assembly (dxgi.dll): one factory with one adapter and one output,
// and swap chains whose back buffer is a process-memory Texture2D of the window's client size.
using System;
using System.Linq;
using SharpDX.Mathematics.Interop;
using Texture2D = SharpDX.Direct3D11.Texture2D;

namespace SharpDX.DXGI
{
	public enum Format
	{
		Unknown = 0, R32G32B32A32_Float = 2, R32G32B32_Float = 6, R32G32_Float = 16, R32_Float = 41, D24_UNorm_S8_UInt = 45,
		R16_UInt = 57, BC1_UNorm = 71, BC3_UNorm = 77, B8G8R8A8_UNorm = 87
	}

	[Flags] public enum Usage { RenderTargetOutput = 0x20 }
	public enum SwapEffect { Discard = 0 }
	[Flags] public enum SwapChainFlags { None = 0, AllowModeSwitch = 2 }
	[Flags] public enum PresentFlags { None = 0 }
	[Flags] public enum DisplayModeEnumerationFlags { None = 0 }

	public sealed class ResultCode
	{
		public static readonly ResultDescriptor NotFound = new ResultDescriptor(unchecked((int)0x887A0002), "SharpDX.DXGI", "DXGI_ERROR_NOT_FOUND", "NotFound");
		public static readonly ResultDescriptor DeviceRemoved = new ResultDescriptor(unchecked((int)0x887A0005), "SharpDX.DXGI", "DXGI_ERROR_DEVICE_REMOVED", "DeviceRemoved");
	}

	public struct Rational
	{
		public int Numerator, Denominator;
		public Rational(int numerator, int denominator) { Numerator = numerator; Denominator = denominator; }
	}

	public struct ModeDescription
	{
		public int Width, Height;
		public Rational RefreshRate;
		public Format Format;
		public ModeDescription(int width, int height, Rational refreshRate, Format format) { Width = width; Height = height; RefreshRate = refreshRate; Format = format; }
	}

	public struct SampleDescription
	{
		public int Count, Quality;
		public SampleDescription(int count, int quality) { Count = count; Quality = quality; }
	}

	public struct SwapChainDescription
	{
		public ModeDescription ModeDescription;
		public SampleDescription SampleDescription;
		public Usage Usage;
		public int BufferCount;
		public IntPtr OutputHandle;
		public RawBool IsWindowed;
		public SwapEffect SwapEffect;
		public SwapChainFlags Flags;
	}

	public struct AdapterDescription { public string Description; }

	public class Factory : ComObject
	{
		/// <summary>
		/// Only index 0 gives an adapter, whatever hardware the machine has; the library enumerates
		/// the real adapters and throws NotFound only past the last one.
		/// </summary>
		public Adapter GetAdapter(int index) => index == 0 ? new Adapter() : throw new SharpDXException(ResultCode.NotFound);
	}

	public class Factory1 : Factory
	{
	}

	public class Adapter : ComObject
	{
		public AdapterDescription Description => new AdapterDescription { Description = "SharpDX stand-in adapter (process memory, no rasterisation)" };

		public Output GetOutput(int index) => index == 0 ? new Output() : throw new SharpDXException(ResultCode.NotFound);
	}

	/// <summary>The one display; it shows the bytes of the last presented back buffer.</summary>
	public class Output : ComObject
	{
		private static readonly ModeDescription[] Modes =
		{
			new ModeDescription(640, 480, new Rational(60, 1), Format.Unknown),
			new ModeDescription(1280, 720, new Rational(59940, 1000), Format.Unknown),
			new ModeDescription(1920, 1080, new Rational(60, 1), Format.Unknown),
			new ModeDescription(1920, 1080, new Rational(144000, 1000), Format.Unknown)
		};
		private static readonly object ScreenLock = new object();
		private static byte[] _screen = new byte[0];
		private static int _screenPitch, _screenRows;

		public ModeDescription[] GetDisplayModeList(Format format, DisplayModeEnumerationFlags flags)
		{
			// The four modes are fixed and flags is ignored. Only B8G8R8A8_UNorm yields them, and
			// any other format gives an empty list, whereas the library asks the display itself.
			return format == Format.B8G8R8A8_UNorm ? Modes.Select(m => new ModeDescription(m.Width, m.Height, m.RefreshRate, format)).ToArray() : new ModeDescription[0];
		}

		public void CopyDisplaySurfaceTo(Surface destination)
		{
			lock (ScreenLock)
				destination.Texture.Write(0, _screen, _screenPitch, _screenRows);
		}

		internal static void Show(Texture2D backBuffer)
		{
			lock (ScreenLock)
				_screen = backBuffer.Read(0, out _screenPitch, out _screenRows);
		}
	}

	public class Surface : ComObject
	{
		internal readonly Texture2D Texture;

		internal Surface(Texture2D texture)
		{
			Texture = texture;
		}
	}

	public class SwapChain : ComObject
	{
		private SwapChainDescription _desc;
		private Texture2D _backBuffer;

		public SwapChainDescription Description => _desc;
		public bool IsFullScreen { get; set; }
		public Output ContainingOutput => new Output();

		public SwapChain(Factory factory, ComObject device, SwapChainDescription description)
		{
			_desc = description;
			IsFullScreen = !description.IsWindowed;
			CreateBackBuffer();
		}

		public T GetBackBuffer<T>(int index) where T : ComObject => (T)(object)_backBuffer;

		/// <summary>
		/// This only records the flag: no display mode changes and targetRef is ignored.
		/// </summary>
		public void SetFullscreenState(RawBool isFullscreen, Output targetRef) => IsFullScreen = isFullscreen;

		/// <summary>
		/// Present does not wait on syncInterval and ignores flags; it only copies the back buffer
		/// into the screen bytes.
		/// </summary>
		public Result Present(int syncInterval, PresentFlags flags)
		{
			Output.Show(_backBuffer);
			return Result.Ok;
		}

		public void ResizeBuffers(int bufferCount, int width, int height, Format newFormat, SwapChainFlags swapChainFlags)
		{
			if (bufferCount != 0)
				_desc.BufferCount = bufferCount;
			if (newFormat != Format.Unknown)
				_desc.ModeDescription.Format = newFormat;
			_desc.ModeDescription.Width = width;
			_desc.ModeDescription.Height = height;
			_desc.Flags = swapChainFlags;
			_backBuffer.FreeMemory();
			CreateBackBuffer();
		}

		protected override void Dispose(bool disposing)
		{
			_backBuffer?.FreeMemory();
			base.Dispose(disposing);
		}

		private void CreateBackBuffer()
		{
			ref var mode = ref _desc.ModeDescription;
			if (mode.Width == 0 || mode.Height == 0)
			{
				var size = GetClientSize(_desc.OutputHandle);
				mode.Width = mode.Width == 0 ? Math.Max(1, size.Width) : mode.Width;
				mode.Height = mode.Height == 0 ? Math.Max(1, size.Height) : mode.Height;
			}
			_backBuffer = new Texture2D(new Direct3D11.Texture2DDescription
			{
				Width = mode.Width,
				Height = mode.Height,
				MipLevels = 1,
				ArraySize = 1,
				Format = mode.Format,
				SampleDescription = _desc.SampleDescription,
				BindFlags = Direct3D11.BindFlags.RenderTarget | Direct3D11.BindFlags.ShaderResource
			}, true);
		}

		// The window behind the handle is a WinForms control of the calling program.
		private static System.Drawing.Size GetClientSize(IntPtr handle)
		{
			var controlType = AppDomain.CurrentDomain.GetAssemblies()
				.Select(a => a.GetType("System.Windows.Forms.Control")).FirstOrDefault(t => t != null);
			var control = controlType?.GetMethod("FromHandle").Invoke(null, new object[] { handle });
			if (control == null)
				throw Direct3D11.Errors.InvalidArg("The output handle is not a window.");
			return (System.Drawing.Size)controlType.GetProperty("ClientSize").GetValue(control);
		}
	}
}
