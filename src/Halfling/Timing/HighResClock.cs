using System.Diagnostics;

namespace Halfling.Timing
{
	/// <summary>
	/// Clock read from the high-resolution performance counter.
	/// </summary>
	public class HighResClock : Clock
	{
		private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
		private long _lastTicks;

		public override void Poll()
		{
			long ticks = _stopwatch.ElapsedTicks;
			DeltaTime = (float) ((ticks - _lastTicks) / (double) Stopwatch.Frequency);
			_lastTicks = ticks;
		}
	}
}
