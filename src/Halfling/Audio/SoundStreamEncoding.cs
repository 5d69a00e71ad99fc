namespace Halfling.Audio
{
	/// <summary>
	/// Sample encoding of a SoundStream: integer PCM or 32-bit IEEE float.
	/// </summary>
	public enum SoundStreamEncoding
	{
		PCM,
		IEEEFLOAT
	}
}
