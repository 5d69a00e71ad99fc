using Halfling.Assets;
using Halfling.IO;
using Halfling.Timing;

namespace Halfling.Audio.XA2
{
	internal partial class XA2SoundFactory : SoundFactory
	{
		protected override Sound CreateSound(SoundStream stream, bool ownsStream, AbsolutePath filepath, StreamingMode streamingMode)
		{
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

		private static readonly Time MAX_SIMPLE_SOUND_DURATION = 10f;
	}
}
