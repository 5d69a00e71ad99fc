namespace Halfling.Audio.XA2
{
	/// <summary>
	/// Limits of XAudio2.
	/// </summary>
	internal static class AudioConstants
	{
		public const int XAUDIO2_MAX_QUEUED_BUFFERS = 64;
	}
}
