namespace Halfling
{
	/// <summary>
	/// The user and system folders a platform can locate.
	/// </summary>
	public enum SpecialFolder
	{
		User,
		Desktop,
		Documents,
		Downloads,
		Music,
		Pictures,
		ProgramFiles,
		RoamingAppData,
		SavedGames,
		Temp
	}
}
