/*
 * Checks font loading and glyph metrics on a real D3D11 graphics manager. It covers TTF and
 * generic fonts, line height, kerning, replacement and forced-width glyphs, atlas placement and
 * coverage, glyphs per style, a full atlas, and the padding that font effects add. GraphicsFixture
 * builds one small window and manager, which all tests in the class share through IClassFixture.
 * Glyph wraps GetCharacterInfo, and PixelRect turns a glyph's UV rectangle into atlas pixels.
 * CoveredPixels counts the pixels with non-zero alpha while asserting that every pixel's colour
 * channels are white.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.D3D11;
using Halfling.Graphics.Text;
using Halfling.Windows;
using Halfling.Windows.D3D11;
using Xunit;
using Font = Halfling.Graphics.Text.Font;
using Rect = Halfling.Geometry.Rect;

namespace Halfling.Tests.Fonts
{
	public sealed class GraphicsFixture : IDisposable
	{
		/// <summary>
		/// Creates a small 64x64 windowed surface with immediate presentation and no antialiasing.
		/// </summary>
		public D3D11Window Window { get; } = new D3D11Window(null!, WindowMode.WINDOWED, default, new IntVector2D(64, 64), default, false,
		                                                     VSyncMode.IMMEDIATE, AntialiasMode.NO_AA, 0, 0, "Fonts", null, false, false);
		public GraphicsManager Gfx { get; }

		public GraphicsFixture() => Gfx = new D3D11GraphicsManager(Window);

		/// <summary>
		/// The manager is disposed before the window it was created from.
		/// </summary>
		public void Dispose()
		{
			Gfx.Dispose();
			Window.Dispose();
		}
	}

	public class FontTests : IClassFixture<GraphicsFixture>
	{
		/// <summary>
		/// An absolute path to a system font file, so the TTF test relies on that file being
		/// present.
		/// </summary>
		private const string DejaVuSans = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";
		private readonly GraphicsManager _gfx;

		public FontTests(GraphicsFixture fixture) => _gfx = fixture.Gfx;

		/// <summary>
		/// This test effect asks for a fixed extra padding and records every call it receives. It
		/// paints the left column of the padded glyph rectangle red, so the test can find its
		/// output in the atlas.
		/// </summary>
		private sealed class MarkEffect : IFontEffect
		{
			public readonly GlyphPadding Padding;
			public readonly List<(int PixelSize, IntRect Rect, GlyphPadding Padding)> Calls = new List<(int, IntRect, GlyphPadding)>();

			public MarkEffect(GlyphPadding padding) => Padding = padding;

			public GlyphPadding GetExtraGlyphPadding(int pixelSize) => Padding;

			public void ApplyEffect(TextureData data, int pixelSize, IntRect glyphRect, GlyphPadding padding)
			{
				Calls.Add((pixelSize, glyphRect, padding));
				var outer = padding.ExtendRect(glyphRect);
				for (int y = outer.Top; y < outer.Bottom; y++)
					data[outer.Left, y, 0] = new IntColor(255, 0, 0, 255);
			}
		}

		/// <summary>
		/// UVs are fractions of the atlas size; for example, 0.25 of a 2048-wide atlas gives pixel
		/// 512, and rounding absorbs float error.
		/// </summary>
		private static IntRect PixelRect(Font font, Rect uv)
		{
			var size = font.Texture.ActualSize;
			return new IntRect((int)Math.Round(uv.X * size.X), (int)Math.Round(uv.Y * size.Y),
			                   (int)Math.Round(uv.Width * size.X), (int)Math.Round(uv.Height * size.Y));
		}

		private static (Rect Uv, IntVector2D Size, GlyphPadding Padding, IntVector2D FullSize) Glyph(Font font, char c,
			FontStyle style = FontStyle.Regular, int pass = 0, int pixelSize = 16)
		{
			font.GetCharacterInfo(pass, c, out var uv, out var size, out var padding, out var full, pixelSize, style);
			return (uv, size, padding, full);
		}

		private static int CoveredPixels(Font font, IntRect rect)
		{
			int covered = 0;
			for (int y = rect.Top; y < rect.Bottom; y++)
				for (int x = rect.Left; x < rect.Right; x++)
				{
					var px = font.Texture[x, y];
					// Glyphs are stored as white with their coverage in alpha, so any other colour
					// fails the test.
					Assert.Equal((255, 255, 255), (px.R, px.G, px.B));
					if (px.A > 0)
						covered++;
				}
			return covered;
		}

		[Fact]
		public void LoadsTtfFilesAndTheGenericFont()
		{
			var ttf = _gfx.Fonts.Load(DejaVuSans);
			using var generic = _gfx.Fonts.CreateGeneric();
			Assert.Contains(ttf, _gfx.Fonts);
			// A TTF font gets a 2048x2048 atlas texture of its own.
			Assert.Equal(new IntVector2D(2048, 2048), ttf.Texture.ActualSize);
			Assert.NotSame(ttf.Texture, generic.Texture);
			Assert.True(generic.GetLineHeight() > 0);

			// Disposing the font removes both the font and its texture from the manager's
			// collections.
			ttf.Dispose();
			Assert.DoesNotContain(ttf, _gfx.Fonts);
			Assert.DoesNotContain(ttf.Texture, _gfx.Textures);
		}

		[Fact]
		public void LineHeightGrowsWithSizeAndKerningJoinsWidthsToThePairWidth()
		{
			using var font = _gfx.Fonts.CreateGeneric();
			Assert.True(font.GetLineHeight(32) > font.GetLineHeight(16));

			using var sysFont = new System.Drawing.Font(FontFamily.GenericSansSerif, 32, FontStyle.Regular, GraphicsUnit.Pixel);
			var flags = TextFormatFlags.ExternalLeading | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;
			// Text measurement by Windows of the pair "AV" is the reference. The 32 px widths of A
			// and V plus their kerning must equal it exactly.
			int pairWidth = TextRenderer.MeasureText("AV", sysFont, new Size(int.MaxValue, int.MaxValue), flags).Width;
			int kerning = font.GetKerningValue(0, 'A', 'V', 32);
			Assert.Equal(pairWidth, Glyph(font, 'A', pixelSize: 32).Size.X + Glyph(font, 'V', pixelSize: 32).Size.X + kerning);
		}

		[Theory]
		[InlineData(null, 'a')]
		[InlineData(' ', 'a')]
		[InlineData('a', '\t')]
		public void WhitespaceAndLineStartsHaveNoKerning(char? c1, char c2)
		{
			using var font = _gfx.Fonts.CreateGeneric();
			// No previous character (null), a space before, or a tab after all give zero kerning.
			Assert.Equal(0, font.GetKerningValue(0, c1, c2));
		}

		[Fact]
		public void ControlCharactersTakeTheReplacementGlyph()
		{
			using var font = _gfx.Fonts.CreateGeneric();
			// A control character gets the same UV, size, padding and full size as U+FFFD.
			Assert.Equal(Glyph(font, '\uFFFD'), Glyph(font, '\u0001'));
		}

		[Fact]
		public void ForcedWidthsTakeTheOtherCharactersWidth()
		{
			using var font = _gfx.Fonts.CreateGeneric();
			int narrow = Glyph(font, 'i').Size.X;
			using var forced = _gfx.Fonts.CreateGeneric();
			// 'i' is mapped to be measured like 'W' on a second font, so the first font keeps the
			// natural narrow width for comparison.
			forced.ForceSameWidths['i'] = 'W';
			Assert.True(narrow < Glyph(forced, 'W').Size.X);
			Assert.Equal(Glyph(forced, 'W').Size, Glyph(forced, 'i').Size);
			Assert.Equal(forced.GetKerningValue(0, 'W', 'W'), forced.GetKerningValue(0, 'i', 'i'));
		}

		[Fact]
		public void PreloadedGlyphsLandInTheAtlasAsWhiteCoverage()
		{
			using var font = _gfx.Fonts.CreateGeneric();
			font.PreloadCharacters("AB", 16, FontStyle.Regular);
			var a = PixelRect(font, Glyph(font, 'A').Uv);
			var b = PixelRect(font, Glyph(font, 'B').Uv);
			Assert.NotEqual(a, b);
			// Glyph rectangles in the atlas must not overlap, and with no effects the atlas
			// rectangle equals the glyph size.
			Assert.Null(a.FindIntersection(b));
			Assert.Equal(Glyph(font, 'A').Size, a.Size);
			Assert.True(CoveredPixels(font, a) > 0);
			Assert.True(CoveredPixels(font, b) > 0);
		}

		[Fact]
		public void StylesGetTheirOwnGlyphsAndUnderlinedSpacesAreVisible()
		{
			using var font = _gfx.Fonts.CreateGeneric();
			var rects = new HashSet<IntRect>();
			foreach (var style in new[] { FontStyle.Regular, FontStyle.Bold, FontStyle.Italic, FontStyle.Underline })
				Assert.True(rects.Add(PixelRect(font, Glyph(font, 'A', style).Uv)));
			Assert.True(Glyph(font, 'A', FontStyle.Italic).Size.X > Glyph(font, 'A').Size.X);

			// A plain space covers no pixels, but an underlined space draws its underline.
			Assert.Equal(0, CoveredPixels(font, PixelRect(font, Glyph(font, ' ').Uv)));
			Assert.True(CoveredPixels(font, PixelRect(font, Glyph(font, ' ', FontStyle.Underline).Uv)) > 0);
			// An underlined tab, like a plain one, is about four spaces wide
			int space = Glyph(font, ' ', FontStyle.Underline).Size.X;
			Assert.InRange(Glyph(font, '\t', FontStyle.Underline).Size.X, 2 * space, 4 * space);
		}

		[Fact]
		public void AFullAtlasThrows()
		{
			using var font = _gfx.Fonts.CreateGeneric();
			// Sixteen glyphs at 700 px cannot fit into the atlas, so loading them throws an error
			// whose message names the atlas.
			var ex = Assert.Throws<InvalidOperationException>(() => font.PreloadCharacters("ABCDEFGHIJKLMNOP", 700, FontStyle.Regular));
			Assert.Contains("atlas", ex.Message);
		}

		[Fact]
		public void EffectsWidenThePaddingAndDrawOnTheGlyph()
		{
			using var font = _gfx.Fonts.CreateGeneric();
			var inner = new MarkEffect(new GlyphPadding(2, 1, 3, 4));
			var outer = new MarkEffect(new GlyphPadding(1, 1, 1, 1));
			// Pass 0 has no effects, and pass 1 applies inner and then outer.
			font.Passes.Add(new FontRenderPass());
			font.Passes.Add(new FontRenderPass { Effects = { inner, outer } });
			Assert.Equal(2, font.PassCount);

			var plain = Glyph(font, 'A', pass: 0);
			var glyph = Glyph(font, 'A', pass: 1, pixelSize: 16);
			Assert.Equal(GlyphPadding.Zero, plain.Padding);
			// The paddings add up: (2,1,3,4) + (1,1,1,1) = (3,2,4,5). The full size therefore
			// grows by 3+4 = 7 across and 2+5 = 7 down, while the glyph size itself is unchanged.
			Assert.Equal(new GlyphPadding(3, 2, 4, 5), glyph.Padding);
			Assert.Equal(plain.Size, glyph.Size);
			Assert.Equal(new IntVector2D(glyph.Size.X + 7, glyph.Size.Y + 7), glyph.FullSize);

			var size = glyph.Size;
			// Inner sees the glyph offset by its own padding plus the outer one, giving (3,2).
			// Outer sees that rectangle already widened by inner's 2+3 and 1+4, placed at its own
			// (1,1).
			Assert.Equal(new[] { (16, new IntRect(3, 2, size.X, size.Y), inner.Padding) }, inner.Calls);
			Assert.Equal(new[] { (16, new IntRect(1, 1, size.X + 5, size.Y + 5), outer.Padding) }, outer.Calls);

			var rect = PixelRect(font, glyph.Uv);
			Assert.Equal(glyph.FullSize, rect.Size);
			// Outer's red column spans the whole left edge of the full rectangle, from its top
			// pixel to its bottom pixel.
			Assert.Equal(new IntColor(255, 0, 0, 255), font.Texture[rect.Left, rect.Top]);
			Assert.Equal(new IntColor(255, 0, 0, 255), font.Texture[rect.Left, rect.Bottom - 1]);
		}
	}
}
