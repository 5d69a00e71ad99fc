/*
 * Checks that the audio manager's sound collection turns WAV and Ogg data into sounds with the
 * expected duration and wave format, and that it picks a simple or a streaming sound. It also
 * checks that SoundStream exposes only the data chunk of a wave stream. Each test builds its own
 * XA2AudioManager and disposes it through using, and the WAV inputs come from the AudioTestData
 * helpers Wav and WavFile.
 */
using System;
using System.IO;
using System.Linq;
using Halfling.Audio;
using Halfling.Audio.XA2;
using WaveFormatEncoding = SharpDX.Multimedia.WaveFormatEncoding;
using Xunit;
using static Halfling.Tests.Audio.AudioTestData;

namespace Halfling.Tests.Audio
{
	public class SoundLoadingTests
	{
		/// <summary>
		/// The format argument is the WAV format tag: 1 expects 16-bit PCM and 3 expects 32-bit
		/// IEEE float. The stream flag decides which concrete sound type is cast to read its
		/// Format.
		/// </summary>
		[Theory]
		[InlineData(1, false)]
		[InlineData(3, true)]
		public void LoadsWavFiles(short format, bool stream)
		{
			using var aud = new XA2AudioManager();
			string path = WavFile(8000, 0.5f, format);
			var sound = aud.Sounds.LoadSound(path, stream);
			// The file path doubles as the sound's identifier.
			Assert.Equal(path, sound.Parameters.UniqueIdent);
			Assert.Equal(0.5f, (float) sound.Duration, 3);
			var wf = stream ? ((XA2StreamingSound) sound).Format : ((XA2SimpleSound) sound).Format;
			Assert.Equal(format == 3 ? WaveFormatEncoding.IeeeFloat : WaveFormatEncoding.Pcm, wf.Encoding);
			Assert.Equal(format == 3 ? 32 : 16, wf.BitsPerSample);
			Assert.Equal(8000, wf.SampleRate);
			Assert.Contains(sound, aud.Sounds);
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void LoadsOggFilesAsFloatSamples(bool stream)
		{
			using var aud = new XA2AudioManager();
			var sound = aud.Sounds.LoadSound(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "tone.ogg"),
					stream);
			// Ogg duration is compared to two decimal places, one fewer than the WAV test uses.
			Assert.Equal(0.5f, (float) sound.Duration, 2);
			var wf = stream ? ((XA2StreamingSound) sound).Format : ((XA2SimpleSound) sound).Format;
			Assert.Equal(WaveFormatEncoding.IeeeFloat, wf.Encoding);
			Assert.Equal(32, wf.BitsPerSample);
			Assert.Equal(8000, wf.SampleRate);
		}

		[Fact]
		public void CreateSoundStreamsLongSounds()
		{
			using var aud = new XA2AudioManager();
			// One second and eleven seconds at 1000 Hz lie on either side of the length at which
			// CreateSound switches from a simple sound to a streaming one.
			var shortSound = aud.Sounds.CreateSound(new SoundStream(new MemoryStream(Wav(1000, 1f))));
			var longSound = aud.Sounds.CreateSound(new SoundStream(new MemoryStream(Wav(1000, 11f))));
			Assert.IsType<XA2SimpleSound>(shortSound);
			Assert.IsType<XA2StreamingSound>(longSound);
			// The collection keeps the sounds in creation order.
			Assert.Equal(new[] { shortSound, longSound }, aud.Sounds.ToArray());
		}

		[Fact]
		public void SoundStreamReadsTheDataChunkOfWaveStreamsOnly()
		{
			byte[] plain = Wav(1000, 0.1f);
			var stream = new SoundStream(new MemoryStream(Wav(1000, 0.1f, chunks: true)));
			// 0.1 s at 1000 Hz is 100 samples, so 200 bytes means 2 bytes each; the extra chunks
			// that chunks: true adds are not counted in Length.
			Assert.Equal(200, stream.Length);
			Assert.Equal(0.1f, (float) stream.Duration, 4);
			stream.Position = 2;
			var read = new byte[300];
			// From position 2 only 198 of the 200 bytes remain, so the 300-byte request returns
			// 198. They must equal the tail of the plain file, and the next read returns 0 at the
			// end.
			Assert.Equal(198, stream.Read(read, 0, read.Length));
			Assert.Equal(plain.Skip(plain.Length - 198), read.Take(198));
			Assert.Equal(0, stream.Read(read, 0, read.Length));

			// An all-zero buffer is refused as invalid data, while format tag 2 is refused as
			// unsupported.
			Assert.Throws<InvalidDataException>(() => new SoundStream(new MemoryStream(new byte[64])));
			Assert.Throws<NotSupportedException>(() => new SoundStream(new MemoryStream(Wav(1000, 0.1f, 2))));
		}
	}
}
