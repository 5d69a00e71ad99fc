/*
 * Creates XAudio2 sounds from sound streams. It keeps short sounds whole in a simple sound and
 * streams longer ones, and it decodes Ogg Vorbis files into an in-memory stream of 32-bit float
 * samples.
 */
using Halfling.Assets;
using Halfling.IO;
using Halfling.Timing;

namespace Halfling.Audio.XA2
{
	internal partial class XA2SoundFactory : SoundFactory
	{
		protected override Sound CreateSound(SoundStream stream, bool ownsStream, AbsolutePath filepath, StreamingMode streamingMode)
		{
			// Auto picks Simple only when the duration is strictly below
			// MAX_SIMPLE_SOUND_DURATION. A sound exactly at the limit is streamed.
			if (streamingMode == StreamingMode.Auto)
			{
				if (stream.Duration < MAX_SIMPLE_SOUND_DURATION)
				{
					streamingMode = StreamingMode.Simple;
				}
				else
				{
					streamingMode = StreamingMode.Streamed;
				}
			}

			Sound.CreationParameters createParams = new(filepath, streamingMode);
			switch (streamingMode)
			{
				case StreamingMode.Simple: return new XA2SimpleSound(stream, createParams, ownsStream);
				case StreamingMode.Streamed: return new XA2StreamingSound(stream, createParams, ownsStream);
				default: throw new System.Exception("Internal error.");
			}
		}

		public XA2SoundFactory() { }

		/// <summary>
		/// Decodes an Ogg Vorbis file to 32-bit float samples in memory.
		/// </summary>
		private static SoundStream OpenVorbis(string path)
		{
			using (var reader = new NVorbis.VorbisReader(path))
			{
				var data = new System.IO.MemoryStream();
				// The buffer holds 4096 frames of interleaved samples, for example 8192 floats for
				// stereo. ReadSamples returns a float count, not a frame count, so count × 4 bytes
				// are copied.
				var samples = new float[4096 * reader.Channels];
				var bytes = new byte[samples.Length * sizeof(float)];
				int count;
				while ((count = reader.ReadSamples(samples, 0, samples.Length)) > 0)
				{
					System.Buffer.BlockCopy(samples, 0, bytes, 0, count * sizeof(float));
					data.Write(bytes, 0, count * sizeof(float));
				}
				// Rewinds so that playback reads from the first decoded sample.
				data.Position = 0;
				return new SoundStream(data, SoundStreamEncoding.IEEEFLOAT, reader.SampleRate, reader.Channels,
						sizeof(float));
			}
		}

		private static readonly Time MAX_SIMPLE_SOUND_DURATION = 10f;
	}
}
