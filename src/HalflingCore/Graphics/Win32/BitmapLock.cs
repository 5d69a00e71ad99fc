/*
 * Locks the whole bitmap as 32bpp ARGB for direct pixel access through raw pointers and the row
 * stride. It also copies rectangles between that memory and another lock or a TextureData mip
 * level via TextureData.CopyRect, after checking that both rectangles fit. Instances come only
 * from LockBitmap. Unlock or Dispose releases the lock and clears both fields, after which members
 * that read them fail.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using Halfling.Geometry;
using RawRect = System.Drawing.Rectangle;


namespace Halfling.Graphics;


public class BitmapLock : IDisposable {

	#region Variables

	/// <summary>
	/// Both fields are null after Unlock.
	/// </summary>
	private Bitmap? _bmp;
	private BitmapData? _data;


	#endregion

	#region Properties

	public int Width {
		get { return this._bmp!.Width; }
	}
	public int Height {
		get { return this._bmp!.Height; }
	}

	/// <summary>
	/// Coordinates must lie inside the bitmap; the pointer is dereferenced without a bounds check.
	/// </summary>
	public unsafe IntColor this[int x, int y] {
		get { return *this.GetPointer(x, y); }
		set { *this.GetPointer(x, y) = value; }
	}
	public unsafe IntColor this[IntVector2 pixel] {
		get { return *this.GetPointer(pixel); }
		set { *this.GetPointer(pixel) = value; }
	}

	/// <summary>
	/// Gets the pointer to all of the underlying bytes of the locked graphical area.
	/// </summary>
	public nint Pointer {
		get { return this._data!.Scan0; }
	}
	/// <summary>
	/// Gets the width of every row of pixels, in <b>bytes</b>.
	/// </summary>
	public int Stride {
		get { return this._data!.Stride; }
	}

	#endregion

	#region Constructors

	private BitmapLock(Bitmap bmp, ImageLockMode flags) {
		this._bmp = bmp;
		// The data is presented as 32bpp ARGB whatever the bitmap's stored format.
		this._data = this._bmp.LockBits(new RawRect(0, 0, this._bmp.Width, this._bmp.Height), flags, PixelFormat.Format32bppArgb);
	}


	#endregion

	#region Methods

	/// <summary>
	/// Gets a pointer to the pixel color at the specified location.
	/// </summary>
	/// <param name="x">The pixel X coordinate.</param>
	/// <param name="y">The pixel Y coordinate.</param>
	/// <returns>The pixel Color.</returns>
	public unsafe IntColor* GetPointer(int x, int y) {
		// The row start is Scan0 plus Stride * y bytes, then it advances x pixels, e.g. stride 400
		// and (3, 2) give Scan0 + 800 bytes + 3 pixels.
		return (IntColor*)(this._data!.Scan0 + (this._data.Stride * y)) + x;
	}

	/// <summary>
	/// Gets a pointer to the pixel color at the specified location.
	/// </summary>
	/// <param name="pixel">The pixel coordinates.</param>
	/// <returns>The pixel Color.</returns>
	public unsafe IntColor* GetPointer(IntVector2 pixel) {
		return (IntColor*)(this._data!.Scan0 + (this._data.Stride * pixel.Y)) + pixel.X;
	}

	public void CopyTo(BitmapLock dest, IntVector2 destLocation = default) {
		this.CopyTo(new IntRect(0, 0, this.Width, this.Height), dest, destLocation);
	}
	/// <summary>
	/// The source rect must fit in this bitmap and the same-sized rect at destLocation must fit in
	/// dest; otherwise ArgumentOutOfRangeException names the failing argument.
	/// </summary>
	public void CopyTo(IntRect sourceRect, BitmapLock dest, IntVector2 destLocation) {
		if (dest is null)
			throw new ArgumentNullException(nameof(dest));

		IntRect thisRect = new(0, 0, this.Width, this.Height);
		if (!thisRect.Contains(in sourceRect))
			throw new ArgumentOutOfRangeException(nameof(sourceRect));

		thisRect = new IntRect(0, 0, dest.Width, dest.Height);
		IntRect destRect = new(destLocation.X, destLocation.Y, sourceRect.Width, sourceRect.Height);
		if (!thisRect.Contains(in destRect))
			throw new ArgumentOutOfRangeException(nameof(destLocation));

		TextureData.CopyRect(this.Pointer, this.Stride, sourceRect, dest.Pointer, dest.Stride, destLocation);
	}
	public void CopyTo(TextureData dest, IntVector2 destLocation = default) {
		this.CopyTo(new IntRect(0, 0, this.Width, this.Height), dest, destLocation);
	}
	/// <summary>
	/// The destination bounds are those of the chosen mip level, not of level 0.
	/// </summary>
	public void CopyTo(IntRect sourceRect, TextureData dest, IntVector2 destLocation, int destMipLevel = 0) {
		if (dest is null)
			throw new ArgumentNullException(nameof(dest));

		IntRect thisRect = new(0, 0, this.Width, this.Height);
		if (!thisRect.Contains(in sourceRect))
			throw new ArgumentOutOfRangeException(nameof(sourceRect));

		IntVector2 destPixelSize = dest.GetPixelSize(destMipLevel);
		thisRect = new IntRect(0, 0, destPixelSize.X, destPixelSize.Y);
		IntRect destRect = new(destLocation.X, destLocation.Y, sourceRect.Width, sourceRect.Height);
		if (!thisRect.Contains(in destRect))
			throw new ArgumentOutOfRangeException(nameof(destLocation));

		// The mip level's own stride is used, since rows of different levels differ in length.
		dest.GetMipLevelData(destMipLevel, out nint destData, out IntVector2 _, out int _, out int destStride);
		TextureData.CopyRect(this.Pointer, this.Stride, sourceRect, destData, destStride, destLocation);
	}
	public void CopyFrom(TextureData source, IntVector2 destLocation = default, int sourceMipLevel = 0) {
		this.CopyFrom(source, new IntRect(IntVector2.Zero, source.GetPixelSize(sourceMipLevel)), destLocation, sourceMipLevel);
	}
	/// <summary>
	/// The source rect must fit in the chosen source mip level and the target rect must fit in this
	/// bitmap.
	/// </summary>
	public void CopyFrom(TextureData source, IntRect sourceRect, IntVector2 destLocation, int sourceMipLevel = 0) {
		if (source is null)
			throw new ArgumentNullException(nameof(source));

		IntVector2 sourcePixelSize = source.GetPixelSize(sourceMipLevel);
		IntRect sourceBounds = new(0, 0, sourcePixelSize.X, sourcePixelSize.Y);
		if (!sourceBounds.Contains(in sourceRect))
			throw new ArgumentOutOfRangeException(nameof(sourceRect));

		IntRect thisRect = new(0, 0, this.Width, this.Height);
		IntRect destRect = new(destLocation.X, destLocation.Y, sourceRect.Width, sourceRect.Height);
		if (!thisRect.Contains(in destRect))
			throw new ArgumentOutOfRangeException(nameof(destLocation));

		source.GetMipLevelData(sourceMipLevel, out nint sourceData, out IntVector2 _, out int _, out int sourceStride);
		TextureData.CopyRect(sourceData, sourceStride, sourceRect, this.Pointer, this.Stride, destLocation);
	}

	/// <summary>
	/// Call this once; afterwards both fields are null and every member that reads them fails,
	/// including a second Unlock.
	/// </summary>
	public void Unlock() {
		this._bmp!.UnlockBits(this._data!);
		this._bmp = null;
		this._data = null;
	}
	/// <summary>
	/// Dispose is reachable only through IDisposable, e.g. by a using statement.
	/// </summary>
	void IDisposable.Dispose() {
		this.Unlock();
	}


	public static BitmapLock LockBitmap(Bitmap bmp, ImageLockMode flags) {
		if (bmp is null)
			throw new ArgumentNullException(nameof(bmp));

		return new BitmapLock(bmp, flags);
	}


	#endregion

}
