namespace Halfling.Windows
{
	/// <summary>
	/// A full-screen display mode: resolution and refresh rate in Hz.
	/// </summary>
	public readonly struct ScreenMode
	{
		public readonly int Width;
		public readonly int Height;
		public readonly int RefreshRate;

		public ScreenMode(int width, int height, int refreshRate)
		{
			Width = width;
			Height = height;
			RefreshRate = refreshRate;
		}
	}
}
