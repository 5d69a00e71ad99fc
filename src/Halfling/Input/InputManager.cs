namespace Halfling.Input
{
	/// <summary>
	/// Reads the player's input devices for a window.
	/// </summary>
	public abstract class InputManager
	{
	}
}
