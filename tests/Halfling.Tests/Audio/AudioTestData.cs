using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using Halfling.Audio;
using SharpDX.XAudio2;

namespace Halfling.Tests.Audio
{
	/// <summary>
	/// WAVE data made in code, and helpers to wait on playback.
	/// </summary>
	internal static class AudioTestData
	{
		/// <summary>
		/// A mono tone; format 1 is 16-bit PCM, 3 is float. With chunks set, an odd-sized chunk stands before
		/// the data and another after it.
		/// </summary>
		public static byte[] Wav(int rate, float seconds, short format = 1, bool chunks = false)
		{
			int samples = (int) (rate * seconds), bytes = format == 3 ? 4 : 2;
			var ms = new MemoryStream();
			var w = new BinaryWriter(ms);
			w.Write(Encoding.ASCII.GetBytes("RIFF"));
			// The RIFF size is left at 0, so the reader under test must not rely on it.
			w.Write(0);
			w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
			w.Write(16);
			w.Write(format);
			w.Write((short) 1);
			w.Write(rate);
			// Byte rate is rate × sample size, because the tone is mono.
			w.Write(rate * bytes);
			w.Write((short) bytes);
			w.Write((short) (bytes * 8));
			if (chunks)
			{
				w.Write(Encoding.ASCII.GetBytes("LIST"));
				// A chunk size of 3 is followed by 4 bytes: the odd size gets one pad byte to
				// reach an even boundary.
				w.Write(3);
				w.Write(new byte[4]);
			}
			w.Write(Encoding.ASCII.GetBytes("data"));
			w.Write(samples * bytes);
			for (int i = 0; i < samples; ++i)
			{
				float v = (float) Math.Sin(i * 0.3);
				if (bytes == 4)
				{
					w.Write(v);
				}
				else
				{
					// Scaling by 10000 keeps the ±1 sine inside the range of a short.
					w.Write((short) (v * 10000));
				}
			}
			if (chunks)
			{
				w.Write(Encoding.ASCII.GetBytes("LIST"));
				// The trailing chunk after the samples must be skipped, not read as audio.
				w.Write(2);
				w.Write((short) 7);
			}
			return ms.ToArray();
		}

		public static string WavFile(int rate, float seconds, short format = 1)
		{
			// A fresh name per call; the files are left in the temp folder.
			string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".wav");
			File.WriteAllBytes(path, Wav(rate, seconds, format));
			return path;
		}

		/// <summary>
		/// Calls HandleEvents every pollMs until the condition holds; false after the timeout.
		/// </summary>
		public static bool Until(AudioManager aud, Func<bool> condition, int pollMs = 5, int timeoutMs = 3000)
		{
			var sw = Stopwatch.StartNew();
			// The condition is checked at least once, even with a zero timeout.
			do
			{
				aud.HandleEvents();
				if (condition())
				{
					return true;
				}
				Thread.Sleep(pollMs);
			}
			while (sw.ElapsedMilliseconds < timeoutMs);
			return false;
		}

		public static SourceVoice Voice(SoundInstance inst)
		{
			// Reads the private field by name, so renaming _sourceVoice breaks these tests.
			return (SourceVoice) inst.GetType().GetField("_sourceVoice", BindingFlags.NonPublic | BindingFlags.Instance)
					.GetValue(inst);
		}
	}
}
