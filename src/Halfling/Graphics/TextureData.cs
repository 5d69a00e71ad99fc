using System;
using System.Runtime.CompilerServices;
using Halfling.Geometry;
using Halfling.Performance;

namespace Halfling.Graphics
{
	/// <summary>
	/// Texture pixels with their mip chain, in one block of unmanaged memory. Each mip level is half the size
	/// of the one before (at least 1x1); block-compressed levels are stored in whole 4x4 blocks.
	/// </summary>
	public sealed unsafe class TextureData : IDisposable
	{
		private readonly int[] _mipOffsets;
		private readonly int _totalBytes;
		private IntPtr _data;
		private IntPtr _dataToFree;

		public IntVector2D PixelSize { get; }
		public int MipLevels { get; }
		public TextureFormat Format { get; }

		public TextureData(int width, int height, int mipLevels, TextureFormat format)
			: this(new IntVector2D(width, height), mipLevels, format)
		{
		}

		public TextureData(IntVector2D pixelSize, int mipLevels, TextureFormat format)
		{
			if (pixelSize.X <= 0 || pixelSize.Y <= 0)
				throw new ArgumentOutOfRangeException(nameof(pixelSize));
			if (mipLevels <= 0)
				throw new ArgumentOutOfRangeException(nameof(mipLevels));
			PixelSize = pixelSize;
			MipLevels = mipLevels;
			Format = format;
			_mipOffsets = new int[mipLevels];
			for (int i = 0; i < mipLevels; i++)
			{
				_mipOffsets[i] = _totalBytes;
				GetLayout(i, out _, out int byteCount, out _);
				_totalBytes += byteCount;
			}
			MemoryTools.AllocAligned(_totalBytes, 16, out _data, out _dataToFree);
		}

		~TextureData()
		{
			Dispose();
		}

		/// <summary>
		/// The colour of one pixel of a <see cref="TextureFormat.BGRA8"/> texture.
		/// </summary>
		public IntColor this[int x, int y, int mipLevel]
		{
			get => *GetPixelPointer(x, y, mipLevel);
			set => *GetPixelPointer(x, y, mipLevel) = value;
		}

		public IntVector2D GetPixelSize(int mipLevel) => new IntVector2D(Math.Max(1, PixelSize.X >> mipLevel), Math.Max(1, PixelSize.Y >> mipLevel));

		/// <summary>
		/// Gives where a mip level's data starts, its size in pixels, its length in bytes and the bytes per row
		/// (per row of blocks for compressed formats).
		/// </summary>
		public void GetMipLevelData(int mipLevel, out IntPtr data, out IntVector2D pixelSize, out int byteCount, out int stride)
		{
			if ((uint)mipLevel >= (uint)MipLevels)
				throw new ArgumentOutOfRangeException(nameof(mipLevel));
			data = _data + _mipOffsets[mipLevel];
			GetLayout(mipLevel, out pixelSize, out byteCount, out stride);
		}

		public TextureData Clone()
		{
			var ret = new TextureData(PixelSize, MipLevels, Format);
			Unsafe.CopyBlock((void*)ret._data, (void*)_data, (uint)_totalBytes);
			return ret;
		}

		public void Dispose()
		{
			if (_dataToFree != IntPtr.Zero)
			{
				MemoryTools.DeallocAligned(_dataToFree);
				_dataToFree = IntPtr.Zero;
				_data = IntPtr.Zero;
				GC.SuppressFinalize(this);
			}
		}

		/// <summary>
		/// Copies a rectangle of 32-bit pixels from one image to another.
		/// </summary>
		/// <param name="source">The first pixel of the source image.</param>
		/// <param name="sourceStride">The bytes per row of the source image.</param>
		/// <param name="sourceRect">The pixels of the source image to copy.</param>
		/// <param name="dest">The first pixel of the destination image.</param>
		/// <param name="destStride">The bytes per row of the destination image.</param>
		/// <param name="destLocation">Where the top-left pixel of <paramref name="sourceRect"/> lands.</param>
		public static void CopyRect(IntPtr source, int sourceStride, IntRect sourceRect, IntPtr dest, int destStride, IntVector2D destLocation)
		{
			byte* src = (byte*)source + sourceRect.Y * sourceStride + sourceRect.X * 4;
			byte* dst = (byte*)dest + destLocation.Y * destStride + destLocation.X * 4;
			uint rowBytes = (uint)sourceRect.Width * 4;
			for (int y = 0; y < sourceRect.Height; y++)
			{
				Unsafe.CopyBlock(dst + y * destStride, src + y * sourceStride, rowBytes);
			}
		}

		private void GetLayout(int mipLevel, out IntVector2D pixelSize, out int byteCount, out int stride)
		{
			pixelSize = GetPixelSize(mipLevel);
			if (Format == TextureFormat.BGRA8)
			{
				stride = pixelSize.X * 4;
				byteCount = stride * pixelSize.Y;
			}
			else
			{
				stride = (pixelSize.X + 3) / 4 * (Format == TextureFormat.BC1 ? 8 : 16);
				byteCount = stride * ((pixelSize.Y + 3) / 4);
			}
		}

		private IntColor* GetPixelPointer(int x, int y, int mipLevel)
		{
			if (Format != TextureFormat.BGRA8)
				throw new InvalidOperationException("Only " + nameof(TextureFormat.BGRA8) + " texture data can be read or written by pixel.");
			GetMipLevelData(mipLevel, out var data, out var size, out _, out int stride);
			if ((uint)x >= (uint)size.X || (uint)y >= (uint)size.Y)
				throw new ArgumentOutOfRangeException(x < 0 || x >= size.X ? nameof(x) : nameof(y));
			return (IntColor*)((byte*)data + y * stride) + x;
		}
	}
}
