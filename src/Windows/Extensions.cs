using System;
using System.Drawing;
using System.Drawing.Imaging;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Win32;
using RawImage = System.Drawing.Image;
using RawPoint = System.Drawing.Point;
using RawColor = System.Drawing.Color;


namespace Halfling.Windows.Win32;


internal static class Extensions {

	#region Methods

	/// <summary>
	/// Converts some texture data into a <see cref="Bitmap"/>.
	/// </summary>
	/// <param name="td">The specified texture data.</param>
	/// <returns>A Bitmap object.</returns>
	public static Bitmap ToBitmap(this TextureData td) {
		if (td is null)
			throw new ArgumentNullException(nameof(td));

		// The default Bitmap format is 32bpp ARGB, the same layout the lock uses.
		Bitmap b = new(td.PixelSize.X, td.PixelSize.Y);

		// WriteOnly suffices because the copy overwrites every pixel of this same-size bitmap.
		using (BitmapLock l = b.Lock(ImageLockMode.WriteOnly))
			l.CopyFrom(td, IntVector2.Zero);

		return b;
	}


	#endregion

}
