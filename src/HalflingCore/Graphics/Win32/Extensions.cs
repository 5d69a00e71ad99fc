using System.Drawing;
using System.Drawing.Imaging;
using Halfling.Geometry;


namespace Halfling.Graphics.Win32;


/// <summary>
/// Bitmap helpers built on BitmapLock.
/// </summary>
public static class Extensions {

	#region Lock Methods

	/// <summary>
	/// Locks a Bitmap, so it can be efficiently manipulated.
	/// </summary>
	/// <param name="bmp">The Bitmap.</param>
	/// <param name="flags">The image lock flags.</param>
	/// <returns>A bitmap lock object.</returns>
	public static BitmapLock Lock(this Bitmap bmp, ImageLockMode flags) {
		return BitmapLock.LockBitmap(bmp, flags);
	}

	#endregion

	#region Extra Methods

	/// <summary>
	/// Copies a bitmap's image onto another bitmap.
	/// </summary>
	/// <param name="source">The source bitmap.</param>
	/// <param name="dest">The destination bitmap.</param>
	/// <param name="destLocation">The location in the destination bitmap to start copying at.</param>
	public static void CopyTo(this Bitmap source, Bitmap dest, IntVector2 destLocation = default) {
		using BitmapLock lock1 = source.Lock(ImageLockMode.ReadOnly);
		using BitmapLock lock2 = dest.Lock(ImageLockMode.ReadWrite);
		// Copies the whole source; throws if it does not fit at destLocation.
		lock1.CopyTo(lock2, destLocation);
	}
	/// <summary>
	/// Copies a portion of a bitmap's image onto another bitmap.
	/// </summary>
	/// <param name="source">The source bitmap.</param>
	/// <param name="sourceRect">The source bitmap rectangle to copy from.</param>
	/// <param name="dest">The destination bitmap.</param>
	/// <param name="destLocation">The location in the destination bitmap to start copying at.</param>
	public static void CopyTo(this Bitmap source, IntRect sourceRect, Bitmap dest, IntVector2 destLocation) {
		using BitmapLock lock1 = source.Lock(ImageLockMode.ReadOnly);
		using BitmapLock lock2 = dest.Lock(ImageLockMode.ReadWrite);
		// sourceRect must lie inside source and, placed at destLocation, inside dest, or it
		// throws.
		lock1.CopyTo(sourceRect, lock2, destLocation);
	}

	#endregion

}
