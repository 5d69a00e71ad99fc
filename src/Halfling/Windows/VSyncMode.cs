namespace Halfling.Windows
{
	/// <summary>
	/// The number of vertical blanks to wait for before presenting a frame.
	/// </summary>
	public enum VSyncMode
	{
		IMMEDIATE = 0,
		FULL_RATE = 1,
		HALF_RATE = 2
	}
}
