namespace Halfling.Windows
{
	/// <summary>
	/// The number of samples per pixel of the back buffer.
	/// </summary>
	public enum AntialiasMode
	{
		NO_AA = 1,
		MSAA_2X = 2,
		MSAA_4X = 4,
		MSAA_8X = 8
	}
}
