/*
 * Chooses between a bordered window and a borderless one covering a monitor.
 */
namespace Halfling.Windows
{
	public enum WindowMode
	{
		WINDOWED,
		BORDERLESS,
		FULLSCREEN
	}
}
