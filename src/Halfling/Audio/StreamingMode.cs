namespace Halfling.Audio
{
	/// <summary>
	/// Whether a sound is held whole in memory (Simple), read while it plays (Streamed), or chosen by its duration (Auto).
	/// </summary>
	public enum StreamingMode
	{
		Auto,
		Simple,
		Streamed
	}
}
