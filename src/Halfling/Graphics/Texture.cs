using System;
using Halfling.Assets;
using Halfling.Geometry;
using Halfling.IO;

namespace Halfling.Graphics
{
	/// <summary>
	/// An image on the graphics device that shaders sample.
	/// </summary>
	public abstract class Texture : IDisposable
	{
		/// <summary>
		/// Where a texture came from: its file, or none when made from data.
		/// </summary>
		public sealed class CreationParameters
		{
			public AbsolutePath? FilePath { get; }

			public CreationParameters(AbsolutePath? filePath)
			{
				FilePath = filePath;
			}
		}

		public CreationParameters CreateParams { get; }
		public PerformanceMode PerformanceMode { get; }

		/// <summary>
		/// The size of the source image, which <see cref="ActualSize"/> may exceed (padding to a power of two).
		/// </summary>
		public IntVector2D SourceSize { get; protected set; }
		public abstract IntVector2D ActualSize { get; }
		public abstract int MipLevels { get; }
		public abstract IntColor this[int x, int y, int mipLevel = 0] { get; set; }
		public abstract TextureSampleMode SampleMode { get; set; }
		public abstract TextureUVMode UMode { get; set; }
		public abstract TextureUVMode VMode { get; set; }

		protected Texture(CreationParameters createParams, PerformanceMode perfMode, IntVector2D sourceSize)
		{
			CreateParams = createParams;
			PerformanceMode = perfMode;
			SourceSize = sourceSize;
		}

		public abstract Texture Clone(PerformanceMode perfMode);

		/// <summary>
		/// Uploads changed pixels now rather than when the texture is next drawn.
		/// </summary>
		public abstract void UploadHint();

		/// <summary>
		/// A pointer to a mip level's pixels, valid until the texture is next drawn or disposed.
		/// </summary>
		public abstract IntPtr GetUnsafeTempPointer(int mipLevel, out int strideBytes, bool readOnly);

		public abstract IntVector2D GetMipLevelSize(int mipLevel);

		protected abstract GraphicsManager GetGraphicsManager();

		public void Dispose() => Dispose(true);

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
				GetGraphicsManager().Textures.Remove(this);
		}
	}
}
