/*
 * Opens a sound file as an in-memory or streamed sound, using the full path as its UniqueIdent.
 * Files ending in .ogg, in any case, go through OpenVorbis; all others go through a SoundStream
 * over a read-only FileStream with a 64 KB buffer. Each sound receives ownsStream true. On the
 * non-.ogg path, a constructor that throws has the file disposed before the exception is rethrown.
 */
using System.IO;
using Halfling.Logging;

namespace Halfling.Audio.XA2
{
	internal partial class XA2SoundFactory : SoundFactory
	{
		public override Sound LoadSound(Sound.CreationParameters createParams, string filePath, bool stream)
		{
			createParams.UniqueIdent = System.IO.Path.GetFullPath(filePath);

			if (string.Equals(Path.GetExtension(filePath), ".ogg", System.StringComparison.OrdinalIgnoreCase))
			{
				if (!stream)
				{
					return new XA2SimpleSound(OpenVorbis(filePath), createParams, true);
				}
				else
				{
					return new XA2StreamingSound(OpenVorbis(filePath), createParams, true);
				}
			}
			else
			{
				var file = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16,
						FileOptions.SequentialScan);
				try
				{
					if (!stream)
					{
						return new XA2SimpleSound(new SoundStream(file), createParams, true);
					}
					else
					{
						// SoundStream is not thread safe; concurrency may cause an issue with multiple streaming sounds
						// sharing a single stream
						var ss = new SoundStream(file);
						return new XA2StreamingSound(ss, createParams, true);
					}
				}
				catch
				{
					file.Dispose();
					throw;
				}
			}
		}
	}
}
