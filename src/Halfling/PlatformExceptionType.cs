namespace Halfling
{
	/// <summary>
	/// What a platform-specific exception means for the game.
	/// </summary>
	public enum PlatformExceptionType
	{
		NONE,
		OUT_OF_MEMORY_EXCEPTION,
		DEVICE_REMOVED_EXCEPTION
	}
}
