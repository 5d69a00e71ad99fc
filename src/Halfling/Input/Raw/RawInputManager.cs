using Halfling.Windows.Win32;

namespace Halfling.Input.Raw
{
	/// <summary>
	/// The input manager bound to a Win32 window.
	/// </summary>
	internal class RawInputManager : InputManager
	{
		internal Win32BaseWindow Window { get; }

		public RawInputManager(Win32BaseWindow window)
		{
			Window = window;
		}
	}
}
