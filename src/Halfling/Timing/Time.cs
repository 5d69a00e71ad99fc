/*
 * Holds a span or point as one float of seconds: floats become Time implicitly, but getting the
 * float back needs an explicit cast, and only addition and ordering operators exist, so equality
 * checks go through that cast or Equals.
 */
namespace Halfling.Timing
{
	/// <summary>
	/// A point or span of time in seconds.
	/// </summary>
	public readonly struct Time
	{
		public static readonly Time Zero = 0f;
		public static readonly Time MinValue = float.MinValue;
		public static readonly Time MaxValue = float.MaxValue;

		private readonly float _seconds;

		private Time(float seconds)
		{
			_seconds = seconds;
		}

		public static implicit operator Time(float seconds) => new Time(seconds);
		public static explicit operator float(Time time) => time._seconds;

		/// <summary>
		/// Sums overflow as floats do, so MaxValue + MaxValue gives positive infinity.
		/// </summary>
		public static Time operator +(Time a, Time b) => a._seconds + b._seconds;
		public static bool operator <(Time a, Time b) => a._seconds < b._seconds;
		public static bool operator >(Time a, Time b) => a._seconds > b._seconds;
		public static bool operator <=(Time a, Time b) => a._seconds <= b._seconds;
		public static bool operator >=(Time a, Time b) => a._seconds >= b._seconds;
	}
}
