/*
 * Covers the core graphics data types: the mip layout of TextureData, pixel bounds checks, raw
 * rectangle copies and cloning. It also covers IntRect intersection and containment, how
 * ShaderConstantID allocation depends on name and type, and how AwaitResumer releases its waiters.
 */
using System;
using Halfling.Async;
using Halfling.Geometry;
using Halfling.Graphics;
using Xunit;

namespace Halfling.Tests.Graphics
{
	public class CoreTests
	{
		/// <summary>
		/// expected holds four numbers per mip: width, height, stride and total bytes. For example,
		/// BC1 8x5 is two 8-byte blocks across, giving a stride of 16, and 5 rows round up to two
		/// block rows, giving 32 bytes.
		/// </summary>
		[Theory]
		[InlineData(TextureFormat.BGRA8, 5, 3, 3, new[] { 5, 3, 20, 60, 2, 1, 8, 8, 1, 1, 4, 4 })]
		[InlineData(TextureFormat.BC1, 8, 5, 2, new[] { 8, 5, 16, 32, 4, 2, 8, 8 })]
		[InlineData(TextureFormat.BC3, 4, 4, 3, new[] { 4, 4, 16, 16, 2, 2, 16, 16, 1, 1, 16, 16 })]
		public void MipLevelsHalveAndFollowEachOther(TextureFormat format, int width, int height, int mips, int[] expected)
		{
			using var data = new TextureData(width, height, mips, format);
			// Mip 0's pointer starts the chain, and each level must begin where the previous one
			// ended, so the levels are packed back to back.
			data.GetMipLevelData(0, out var next, out _, out _, out _);
			for (int i = 0; i < mips; i++)
			{
				data.GetMipLevelData(i, out var ptr, out var size, out int bytes, out int stride);
				Assert.Equal(next, ptr);
				Assert.Equal(new[] { expected[i * 4], expected[i * 4 + 1], expected[i * 4 + 2], expected[i * 4 + 3] },
				             new[] { size.X, size.Y, stride, bytes });
				Assert.Equal(size, data.GetPixelSize(i));
				next = ptr + bytes;
			}
		}

		[Fact]
		public void PixelsOutsideTheirMipLevelAreRejected()
		{
			using var data = new TextureData(5, 3, 2, TextureFormat.BGRA8);
			data[4, 2, 0] = IntColor.White;
			// (4,0) is inside mip 0, but mip 1 of a 5x3 texture is only 2x1.
			Assert.Throws<ArgumentOutOfRangeException>(() => data[4, 0, 1]);
			using var compressed = new TextureData(4, 4, 1, TextureFormat.BC1);
			// Compressed formats allow no per-pixel access.
			Assert.Throws<InvalidOperationException>(() => compressed[0, 0, 0]);
		}

		[Fact]
		public void CopyRectMovesOnlyTheRectBetweenStrides()
		{
			using var source = new TextureData(4, 4, 1, TextureFormat.BGRA8);
			for (int y = 0; y < 4; y++)
				for (int x = 0; x < 4; x++)
					source[x, y, 0] = new IntColor((byte)x, (byte)y, 7, 255);
			using var dest = new TextureData(3, 3, 1, TextureFormat.BGRA8);
			source.GetMipLevelData(0, out var src, out _, out _, out int srcStride);
			dest.GetMipLevelData(0, out var dst, out _, out _, out int dstStride);

			// Copies the 2x2 block at (1,2) to (1,0), using each buffer's own stride of 16 and 12
			// bytes.
			TextureData.CopyRect(src, srcStride, new IntRect(1, 2, 2, 2), dst, dstStride, new IntVector2D(1, 0));

			for (int y = 0; y < 3; y++)
				for (int x = 0; x < 3; x++)
				{
					var expected = x >= 1 && y <= 1 ? new IntColor((byte)x, (byte)(y + 2), 7, 255) : default;
					Assert.Equal(expected, dest[x, y, 0]);
				}
			// The clone is independent: a later write to dest does not reach it.
			using var clone = dest.Clone();
			dest[1, 0, 0] = IntColor.White;
			Assert.Equal(new IntColor(1, 2, 7, 255), clone[1, 0, 0]);
		}

		/// <summary>
		/// Each case pairs a rectangle with its expected intersection with (0,0,10,10), and a width
		/// of 0 means none. For example, (-3,-3,5,20) clips to (0,0,2,10), while (10,0,5,5) only
		/// touches the edge.
		/// </summary>
		[Theory]
		[InlineData(5, 5, 10, 10, 5, 5, 5, 5)]
		[InlineData(2, 3, 4, 4, 2, 3, 4, 4)]
		[InlineData(0, 0, 10, 10, 0, 0, 10, 10)]
		[InlineData(-3, -3, 5, 20, 0, 0, 2, 10)]
		[InlineData(10, 0, 5, 5, 0, 0, 0, 0)]
		public void IntersectionIsTheSharedAreaAndContainmentIsIntersectingWholly(int x, int y, int w, int h, int ix, int iy, int iw, int ih)
		{
			var a = new IntRect(0, 0, 10, 10);
			var b = new IntRect(x, y, w, h);
			IntRect? expected = iw == 0 ? null : new IntRect(ix, iy, iw, ih);
			Assert.Equal(expected, a.FindIntersection(b));
			Assert.Equal(expected, b.FindIntersection(a));
			// Contains is true exactly when the intersection is the whole of b.
			Assert.Equal(expected == b, a.Contains(in b));
		}

		[Fact]
		public void ConstantIdsDependOnNameAndType()
		{
			// The same name and type yield equal ids, and changing only the type yields a
			// different one.
			Assert.Equal(ShaderConstantID.Allocate("Transform", ShaderConstantType.Matrix), ShaderConstantID.Allocate("Transform", ShaderConstantType.Matrix));
			Assert.NotEqual(ShaderConstantID.Allocate("Transform", ShaderConstantType.Matrix), ShaderConstantID.Allocate("Transform", ShaderConstantType.Float));
		}

		[Fact]
		public void ResumeReleasesOnlyTheWaitersBeforeIt()
		{
			// Resume completes only the tasks obtained before it, so a later UntilResumed waits
			// for the next Resume.
			var resumer = new AwaitResumer();
			var first = resumer.UntilResumed();
			resumer.Resume();
			var second = resumer.UntilResumed();
			Assert.True(first.IsCompleted);
			Assert.False(second.IsCompleted);
			resumer.Resume();
			Assert.True(second.IsCompleted);
		}
	}
}
