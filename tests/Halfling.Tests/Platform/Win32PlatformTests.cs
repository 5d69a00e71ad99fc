/*
 * Tests of Win32Platform: the machine ID taken from the registry, the managers it creates, the
 * audio fallback, system info, the clipboard, special folders and exception classification. Tests
 * that change global state, such as the registry value or the static MasteringVoice.FailCreation
 * flag, restore it in finally blocks so later tests see the usual values.
 */
using System;
using Halfling.Audio.Null;
using Halfling.Audio.XA2;
using Halfling.Graphics.D3D11;
using Halfling.Input.Raw;
using Halfling.Platforms.Win32;
using Halfling.Windows.D3D11;
using Microsoft.Win32;
using SharpDX;
using SharpDX.XAudio2;
using Xunit;

namespace Halfling.Tests.Platform
{
	public class Win32PlatformTests
	{
		private const string CRYPTOGRAPHY_KEY = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography";

		private readonly Win32Platform _platform = new Win32Platform();

		[Fact]
		public void MachineIDIsMadeFromTheMachineGuid()
		{
			var guid = Guid.Parse((string)Registry.GetValue(CRYPTOGRAPHY_KEY, "MachineGuid", ""));
			byte[] bytes = guid.ToByteArray();
			// High holds the first 8 bytes of Guid.ToByteArray read as a little-endian UInt64, and
			// Low holds the last 8.
			Assert.Equal(BitConverter.ToUInt64(bytes, 0), _platform.MachineID.High);
			Assert.Equal(BitConverter.ToUInt64(bytes, 8), _platform.MachineID.Low);
		}

		[Theory]
		[InlineData("")]
		[InlineData("not-a-guid")]
		public void AMalformedMachineGuidFails(string value)
		{
			string saved = (string)Registry.GetValue(CRYPTOGRAPHY_KEY, "MachineGuid", "");
			Registry.SetValue(CRYPTOGRAPHY_KEY, "MachineGuid", value);
			try
			{
				// Both an empty value and a value that is not a GUID make the constructor throw
				// FormatException.
				Assert.Throws<FormatException>(() => new Win32Platform());
			}
			finally
			{
				// The real value is written back even when the assertion fails.
				Registry.SetValue(CRYPTOGRAPHY_KEY, "MachineGuid", saved);
			}
		}

		[Fact]
		public void CreatesTheWindowAndItsManagers()
		{
			using var window = _platform.CreateWindow(windowedSize: new Geometry.IntVector2D(200, 150));
			var d3dWindow = Assert.IsType<D3D11Window>(window);
			Assert.Equal(new Geometry.IntVector2D(200, 150), window.ClientSize);
			// The graphics manager is disposed before the window, which the outer using frees
			// last.
			using (var gfx = Assert.IsType<D3D11GraphicsManager>(_platform.CreateGraphicsManager(window)))
			{
				Assert.Same(d3dWindow, gfx.Window);
			}
			Assert.Same(window, Assert.IsType<RawInputManager>(_platform.CreateInputManager(window)).Window);
			using (var audio = _platform.CreateAudioManager())
			{
				Assert.IsType<XA2AudioManager>(audio);
			}
		}

		[Fact]
		public void AudioFallsBackToNullWhenUnavailable()
		{
			// The flag is static, so it stays set only inside this try.
			MasteringVoice.FailCreation = true;
			try
			{
				using var audio = _platform.CreateAudioManager();
				Assert.IsType<NullAudioManager>(audio);
			}
			finally
			{
				MasteringVoice.FailCreation = false;
			}
		}

		[Fact]
		public void SystemInfoNamesTheDxgiAdapter()
		{
			var info = _platform.GetSystemInfo();
			Assert.Contains("stand-in", info.GpuName);
			// Mono's System.Management has no WMI: those fields stay empty.
			Assert.Null(info.OSName);
			Assert.Equal(0UL, info.TotalMemory);
			Assert.Null(info.GpuDriverDate);
		}

		[Fact]
		public void ClipboardTextRoundTrips()
		{
			_platform.SetClipboardText("Halfling clipboard");
			Assert.Equal("Halfling clipboard", _platform.GetClipboardText());
			_platform.SetClipboardText("");
			// Setting empty text leaves the clipboard reading back as null, not as an empty
			// string.
			Assert.Null(_platform.GetClipboardText());
		}

		[Fact]
		public void FindsEverySpecialFolder()
		{
			string home = Environment.GetEnvironmentVariable("HOME");
			// Every SpecialFolder value must resolve to a rooted path.
			foreach (SpecialFolder folder in Enum.GetValues(typeof(SpecialFolder)))
			{
				Assert.True(_platform.TryGetSpecialFolder(folder, out var path), folder.ToString());
				Assert.True(System.IO.Path.IsPathRooted(path), path);
			}
			_platform.TryGetSpecialFolder(SpecialFolder.User, out var user);
			Assert.Equal(home, user.ToString());
			_platform.TryGetSpecialFolder(SpecialFolder.Temp, out var temp);
			Assert.Equal(System.IO.Path.GetFullPath(System.IO.Path.GetTempPath()), temp.ToString());
			// A value outside the enum returns false and a null path.
			Assert.False(_platform.TryGetSpecialFolder((SpecialFolder)99, out var none));
			Assert.Null(none);
		}

		[Fact]
		public void ClassifiesPlatformExceptions()
		{
			// Only SharpDX result codes are classified: out-of-memory and device-removed map to
			// their types, and a generic failure maps to NONE.
			Assert.Equal(PlatformExceptionType.OUT_OF_MEMORY_EXCEPTION,
				_platform.GetPlatformExceptionType(new SharpDXException(new ResultDescriptor(Result.OutOfMemory, "", "", ""))));
			Assert.Equal(PlatformExceptionType.DEVICE_REMOVED_EXCEPTION,
				_platform.GetPlatformExceptionType(new SharpDXException(SharpDX.DXGI.ResultCode.DeviceRemoved)));
			Assert.Equal(PlatformExceptionType.NONE,
				_platform.GetPlatformExceptionType(new SharpDXException(new ResultDescriptor(Result.Fail, "", "", ""))));
			// A managed OutOfMemoryException is not classified.
			Assert.Equal(PlatformExceptionType.NONE, _platform.GetPlatformExceptionType(new OutOfMemoryException()));

			Exception logged = null;
			_platform.LoggingPlatformSpecificExceptionInfo += ex => logged = ex;
			var thrown = new InvalidOperationException();
			// Logging raises LoggingPlatformSpecificExceptionInfo with the same exception
			// instance.
			_platform.LogPlatformSpecificExceptionInfo(thrown);
			Assert.Same(thrown, logged);
			Assert.Equal("Win32Platform", _platform.GetDebugText());
		}
	}
}
