namespace Halfling.Timing
{
	/// <summary>
	/// Measures the time that passes between polls.
	/// </summary>
	public abstract class Clock
	{
		/// <summary>
		/// Time between the last two calls to Poll.
		/// </summary>
		public Time DeltaTime { get; protected set; }

		public abstract void Poll();
	}
}
