using System;
using Halfling.IO;
using Halfling.Timing;

namespace Halfling.Audio
{
	/// <summary>
	/// Audio data that can be played; made by a SoundFactory.
	/// </summary>
	public abstract class Sound : IDisposable
	{
		/// <summary>
		/// Where a sound comes from and how it is played.
		/// </summary>
		public struct CreationParameters
		{
			/// <summary>
			/// The file the sound was loaded from; null when it was made from a stream.
			/// </summary>
			public AbsolutePath FilePath { get; set; }
			public StreamingMode StreamingMode { get; set; }
			/// <summary>
			/// Identifies the sound's source, e.g. the full path of its file.
			/// </summary>
			public string UniqueIdent { get; set; }

			public CreationParameters(AbsolutePath filePath, StreamingMode streamingMode)
			{
				FilePath = filePath;
				StreamingMode = streamingMode;
			}
		}

		public CreationParameters Parameters { get; }

		public abstract Time Duration { get; }

		protected Sound(CreationParameters createParams)
		{
			Parameters = createParams;
		}

		public void Dispose()
		{
			Dispose(true);
		}

		protected virtual void Dispose(bool disposing)
		{
		}
	}
}
