namespace Halfling
{
	/// <summary>
	/// Kind of filter applied to audio.
	/// </summary>
	public enum FilterType
	{
		OnePoleLowPass,
		LowPassBiquad,
		OnePoleHighPass,
		HighPassBiquad,
		BandPassBiquad,
		NotchBiquad
	}
}
