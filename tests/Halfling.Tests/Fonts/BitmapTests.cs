/*
 * Tests the Bitmap lock helpers that read and write 32-bit pixels by index or by pointer, the
 * rectangle copies between bitmaps and TextureData, and TextureData.ToBitmap. Pattern gives each
 * coordinate its own colour. PatternBitmap paints that pattern into a System.Drawing bitmap, and
 * PixelOf reads a pixel back as an IntColor, so results can be compared pixel by pixel, including
 * shifted copies.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Win32;
using Halfling.Windows.Win32;
using Xunit;
using Color = System.Drawing.Color;

namespace Halfling.Tests.Fonts
{
	public class BitmapTests
	{
		/// <summary>
		/// The colour depends on both coordinates, so a misplaced copy shows up; for example, (2,1)
		/// gives R 12, G 21, B 2.
		/// </summary>
		private static IntColor Pattern(int x, int y) => new IntColor((byte)(10 + x), (byte)(20 + y), (byte)(x * y), 255);

		private static Bitmap PatternBitmap(int width, int height)
		{
			var bmp = new Bitmap(width, height);
			for (int y = 0; y < height; y++)
				for (int x = 0; x < width; x++)
				{
					var c = Pattern(x, y);
					// Color.FromArgb takes alpha first, whereas IntColor takes it last.
					bmp.SetPixel(x, y, Color.FromArgb(c.A, c.R, c.G, c.B));
				}
			return bmp;
		}

		private static IntColor PixelOf(Bitmap bmp, int x, int y)
		{
			var c = bmp.GetPixel(x, y);
			return new IntColor(c.R, c.G, c.B, c.A);
		}

		[Fact]
		public unsafe void LockReadsAndWritesPixelsByIndexAndPointer()
		{
			using var bmp = PatternBitmap(3, 2);
			// Writes made through the lock are checked on the bitmap only after the lock has been
			// disposed.
			using (var l = bmp.Lock(ImageLockMode.ReadWrite))
			{
				Assert.Equal(Pattern(2, 1), l[2, 1]);
				Assert.Equal(Pattern(1, 1), l[new IntVector2D(1, 1)]);
				Assert.Equal(Pattern(2, 0), *l.GetPointer(new IntVector2D(2, 0)));
				l[0, 0] = IntColor.White;
				l[new IntVector2D(1, 0)] = new IntColor(1, 2, 3, 255);
				*l.GetPointer(0, 1) = new IntColor(4, 5, 6, 255);
			}
			Assert.Equal(IntColor.White, PixelOf(bmp, 0, 0));
			Assert.Equal(new IntColor(1, 2, 3, 255), PixelOf(bmp, 1, 0));
			Assert.Equal(new IntColor(4, 5, 6, 255), PixelOf(bmp, 0, 1));
			Assert.Equal(Pattern(2, 1), PixelOf(bmp, 2, 1));
		}

		[Fact]
		public void CopiesBetweenBitmapsAndTextureData()
		{
			using var source = PatternBitmap(4, 3);
			using var data = new TextureData(6, 5, 1, TextureFormat.BGRA8);
			using (var l = source.Lock(ImageLockMode.ReadOnly))
				l.CopyTo(new IntRect(1, 1, 3, 2), data, new IntVector2D(2, 3));
			for (int y = 0; y < 5; y++)
				for (int x = 0; x < 6; x++)
					Assert.Equal(x >= 2 && x < 5 && y >= 3 ? Pattern(x - 1, y - 2) : default, data[x, y, 0]);

			using var back = new Bitmap(3, 2);
			using (var l = back.Lock(ImageLockMode.WriteOnly))
				l.CopyFrom(data, new IntRect(2, 3, 3, 2), IntVector2D.Zero);
			using var whole = new Bitmap(4, 3);
			source.CopyTo(whole);
			using var part = new Bitmap(4, 3);
			// With the offset (1,0), part pixel (x+1,y) must hold source pixel (x+1,y+1).
			source.CopyTo(new IntRect(1, 1, 3, 2), part, new IntVector2D(1, 0));
			for (int y = 0; y < 2; y++)
				for (int x = 0; x < 3; x++)
				{
					Assert.Equal(Pattern(x + 1, y + 1), PixelOf(back, x, y));
					Assert.Equal(Pattern(x + 1, y + 1), PixelOf(part, x + 1, y));
				}
			Assert.Equal(Pattern(3, 2), PixelOf(whole, 3, 2));

			// A destination in another pixel format keeps the pixels outside the copied rectangle
			using var rgb = new Bitmap(4, 3, PixelFormat.Format24bppRgb);
			using (var g = System.Drawing.Graphics.FromImage(rgb))
				g.Clear(Color.Red);
			// Pixel (0,2) lies outside the copied rectangle, so it must keep the red clear colour.
			source.CopyTo(new IntRect(1, 1, 3, 2), rgb, new IntVector2D(1, 0));
			Assert.Equal(Color.Red.ToArgb(), rgb.GetPixel(0, 2).ToArgb());
			Assert.Equal(Pattern(1, 1), PixelOf(rgb, 1, 0));
		}

		/// <summary>
		/// In each case the rectangle or the destination runs outside the 3x2 bitmap, the 4x3
		/// texture data or the 3x2 other bitmap. For example, toData (0,0,3,2) at (2,1) would need
		/// columns up to 4, but the data is only 4 wide.
		/// </summary>
		[Theory]
		[InlineData("toData", 2, 0, 3, 2, 0, 0)]
		[InlineData("toData", 0, 0, 3, 2, 2, 1)]
		[InlineData("fromData", 0, -1, 2, 2, 0, 0)]
		[InlineData("fromData", 0, 0, 2, 2, 2, 0)]
		[InlineData("toBitmap", 0, 0, 4, 1, 0, 0)]
		[InlineData("toBitmap", 0, 0, 2, 2, 0, 1)]
		public void OutOfRangeRectanglesAreRefused(string op, int x, int y, int w, int h, int destX, int destY)
		{
			using var bmp = PatternBitmap(3, 2);
			using var other = new Bitmap(3, 2);
			using var data = new TextureData(4, 3, 1, TextureFormat.BGRA8);
			var rect = new IntRect(x, y, w, h);
			var dest = new IntVector2D(destX, destY);
			using var l = bmp.Lock(ImageLockMode.ReadWrite);
			using var l2 = other.Lock(ImageLockMode.ReadWrite);
			// toData copies from the bitmap into the texture data, and fromData copies the reverse
			// way. Every other op copies from one bitmap lock to the other.
			Action copy = op switch
			{
				"toData" => () => l.CopyTo(rect, data, dest),
				"fromData" => () => l.CopyFrom(data, rect, dest),
				_ => () => l.CopyTo(rect, l2, dest),
			};
			Assert.Throws<ArgumentOutOfRangeException>(copy);
		}

		[Fact]
		public void TextureDataBecomesABitmapWithTheSamePixels()
		{
			using var data = new TextureData(3, 2, 1, TextureFormat.BGRA8);
			for (int y = 0; y < 2; y++)
				for (int x = 0; x < 3; x++)
					data[x, y, 0] = Pattern(x, y);
			// The bitmap takes its size from the texture's 3x2 and its pixels from mip 0.
			using var bmp = data.ToBitmap();
			Assert.Equal(new Size(3, 2), bmp.Size);
			for (int y = 0; y < 2; y++)
				for (int x = 0; x < 3; x++)
					Assert.Equal(Pattern(x, y), PixelOf(bmp, x, y));
		}
	}
}
