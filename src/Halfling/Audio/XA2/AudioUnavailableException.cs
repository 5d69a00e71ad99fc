namespace Halfling.Audio.XA2
{
    /// <summary>
    /// Thrown when audio output is unavailable.
    /// </summary>
    public class AudioUnavailableException : System.Exception
    {
        /// <summary>
        /// The message is fixed and no inner exception is attached, so the cause is not carried.
        /// </summary>
        public AudioUnavailableException() : base("Audio output is unavailable.") { }
    }
}
