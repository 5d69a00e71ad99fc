namespace Halfling.Audio
{
	/// <summary>
	/// A filter on a sound instance or audio group: its type, cutoff or centre frequency in Hz, and Q factor.
	/// </summary>
	public record struct FilterParams(FilterType FilterType, float Frequency, float QFactor);
}
