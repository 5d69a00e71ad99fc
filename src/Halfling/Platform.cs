using System;
using Halfling.Audio;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Input;
using Halfling.IO;
using Halfling.Windows;

namespace Halfling
{
	/// <summary>
	/// The operating system and device layer a game starts from: it makes the window and the graphics, input and
	/// audio managers, and answers questions about the machine.
	/// </summary>
	public abstract class Platform
	{
		public abstract MachineID MachineID { get; }

		public abstract Window CreateWindow(
			WindowMode windowMode = WindowMode.WINDOWED,
			IntVector2D windowedLocation = default,
			IntVector2D windowedSize = default,
			ScreenMode fullScreenMode = default,
			bool maximized = false,
			VSyncMode vSync = VSyncMode.IMMEDIATE,
			AntialiasMode antialiasMode = AntialiasMode.NO_AA,
			int adapterIndex = 0,
			int monitorIndex = 0,
			string caption = "Halfling Application",
			string iconFile = null,
			bool ignoreDisplayDpi = false,
			bool gfxDebug = false);

		public abstract GraphicsManager CreateGraphicsManager(Window window);

		public abstract InputManager CreateInputManager(Window window);

		public abstract AudioManager CreateAudioManager();

		public abstract SystemInfo GetSystemInfo();

		/// <summary>
		/// Returns the clipboard's text, or null when it holds none.
		/// </summary>
		public abstract string GetClipboardText();

		public abstract void SetClipboardText(string text);

		public abstract bool TryGetSpecialFolder(SpecialFolder specialFolder, out AbsolutePath path);

		public abstract string GetDebugText();

		public abstract void LogPlatformSpecificExceptionInfo(Exception ex);

		public abstract PlatformExceptionType GetPlatformExceptionType(Exception ex);
	}
}
