// reason for needing same-width characters: Japanese uses same-width characters for Roman letters only when it's in Monospace font, so text stops looking natural

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Globalization;
using System.Windows.Forms;
using Halfling.Geometry;
using Halfling.Graphics.Atlasing;
using Rect = Halfling.Geometry.Rect;
using RawColor = System.Drawing.Color;
using RawFont = System.Drawing.Font;
using RawFontFamily = System.Drawing.FontFamily;
using RawRect = System.Drawing.Rectangle;
using RawSize = System.Drawing.Size;


namespace Halfling.Graphics.Text.Win32;


/// <summary>
/// Renders characters with GDI text rendering into bitmaps, turns their brightness into alpha, runs
/// the current pass's font effects on them and packs the results into a 2048x2048 dynamic texture
/// atlas. GetCharacterInfo is the entry point: it caches a GlyphInfo for each AtlasKey and, on a
/// miss, calls AddCharacterToAtlas, which calls RenderCharacter. GetKerningValue measures a
/// two-character string against the sum of the two cached glyph widths and caches the difference
/// per size and style. GDI fonts are created lazily per (pixel size, style) by GetFontInfo, and
/// Dispose releases them together with the family, the private collection and the atlas texture.
/// </summary>
internal class Win32Font : Font {

	#region GlyphInfo

	/// <summary>
	/// Stores information about a character.
	/// </summary>
	private class GlyphInfo {

		#region Variables

		/// <summary>
		/// Region of the glyph inside the atlas texture, as returned by GetUVRect after the image
		/// was added.
		/// </summary>
		public readonly Rect UVRect;

		/// <summary>
		/// Measured glyph size without effect padding; for characters in ForceSameWidths it is the
		/// substitute character's size instead.
		/// </summary>
		public readonly IntVector2 BaseSize;
		/// <summary>
		/// Sum of the extra padding that every effect of the pass asked for.
		/// </summary>
		public readonly GlyphPadding EffectPadding;

		#endregion

		#region Constructor

		public GlyphInfo(Rect uvRect, IntVector2 baseSize, GlyphPadding effectPadding) {
			this.UVRect = uvRect;
			this.BaseSize = baseSize;
			this.EffectPadding = effectPadding;
		}

		#endregion

	}

	#endregion

	#region FontInfo

	/// <summary>
	/// Stores Font-specific information.
	/// </summary>
	private class FontInfo {

		#region Properties

		public RawFont Font { get; }

		/// <summary>
		/// Font height rounded up, e.g. a GetHeight of 18.4 gives 19.
		/// </summary>
		public int LineHeight { get; }

		/// <summary>
		/// Cache of kerning adjustments for (left, right) character pairs at this size and style,
		/// filled by GetKerningValue.
		/// </summary>
		public Dictionary<(char, char), int> KerningPairs { get; } = new();

		#endregion

		#region Constructors

		public FontInfo(RawFont font) {
			this.Font = font;
			this.LineHeight = (int)Mathx.Ceiling(font.GetHeight());
		}

		#endregion

	}

	#endregion

	#region AtlasKey

	/// <summary>
	/// Identifies one rendered glyph image in the atlas and in _glyphs.
	/// </summary>
	public readonly struct AtlasKey : IEquatable<AtlasKey> {

		#region Variables

		public readonly char Char;
		public readonly int Pass;
		public readonly Win32Font Font;
		public readonly int PixelSize;
		public readonly FontStyle Style;

		#endregion

		#region Constructors

		public AtlasKey(char chr, int pass, Win32Font font, int pixelSize, FontStyle style) {
			this.Char = chr;
			this.Pass = pass;
			this.Font = font;
			this.PixelSize = pixelSize;
			this.Style = style;
		}

		#endregion

		#region Instance Methods

		/// <inheritdoc />
		public override bool Equals(object? other) {
			return other is AtlasKey key && this.Equals(key);
		}
		/// <inheritdoc />
		public bool Equals(AtlasKey other) {
			// Font is compared by reference, so keys from two Win32Font instances never match,
			// even for the same family.
			return this.Char == other.Char && this.Pass == other.Pass && ReferenceEquals(this.Font, other.Font) && this.PixelSize == other.PixelSize && this.Style == other.Style;
		}

		/// <inheritdoc />
		public override int GetHashCode() {
			// Multiply-and-add hash combine; overflow wraps in the default unchecked context, and
			// a default key with a null Font adds 0.
			int hashCode = 17;

			hashCode *= 23;
			hashCode += this.Char.GetHashCode();
			hashCode *= 23;
			hashCode += this.Pass.GetHashCode();
			hashCode *= 23;
			hashCode += this.Font?.GetHashCode() ?? 0;
			hashCode *= 23;
			hashCode += this.PixelSize.GetHashCode();
			hashCode *= 23;
			hashCode += this.Style.GetHashCode();

			return hashCode;
		}

		#endregion

		#region Equality Operators

		public static bool operator ==(AtlasKey left, AtlasKey right) {
			return left.Equals(right);
		}
		public static bool operator !=(AtlasKey left, AtlasKey right) {
			return !left.Equals(right);
		}

		#endregion

	}

	#endregion

	#region Constants

	private const int DEFAULT_ATLAS_WIDTH = 2048;
	private const int DEFAULT_ATLAS_HEIGHT = 2048;
	private const int DEFAULT_ATLAS_PADDING = 1;

	/// <summary>
	/// Every measure and draw call uses these flags so measured and drawn sizes agree; NoPadding
	/// drops the default side padding, NoPrefix keeps '&amp;' literal, and ExternalLeading adds the
	/// font's external leading to the height.
	/// </summary>
	private const TextFormatFlags FLAGS = TextFormatFlags.ExternalLeading | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;

	/// <summary>
	/// Extra width for italic glyphs as a fraction of the pixel size, e.g. 16 px gives ceil(3.2) =
	/// 4 extra pixels.
	/// </summary>
	private const float ITALICS_RATIO = 0.2f;

	#endregion

	#region Variables

	private readonly DynamicTextureAtlas<AtlasKey> _atlas;
	private readonly PrivateFontCollection _fontCollection;
	private readonly RawFontFamily _family;
	/// <summary>
	/// When true, Dispose leaves _family to its owner; the file-based constructor keeps the default
	/// false.
	/// </summary>
	private readonly bool _leaveFamilyUndisposed;

	/// <summary>
	/// Ensures each (char, pass, size, style) glyph is rendered and added to the atlas once.
	/// </summary>
	private readonly Dictionary<AtlasKey, GlyphInfo> _glyphs = new();
	private readonly Dictionary<(int, FontStyle), FontInfo> _sysFonts = new();

	#endregion

	#region Properties

	public override Texture Texture {
		get { return this._atlas.Texture; }
	}

	#endregion

	#region Constructors

	/// <summary>
	/// Loads every file into a private collection but uses only its first family; the atlas samples
	/// with point filtering.
	/// </summary>
	public Win32Font(GraphicsManager gfx, params string[] files) {
		if (gfx is null)
			throw new ArgumentNullException(nameof(gfx));
		if (files is null)
			throw new ArgumentNullException(nameof(files));
		if (files.Length == 0)
			throw new ArgumentException("Value cannot be an empty collection.", nameof(files));

		this._atlas = new DynamicTextureAtlas<AtlasKey>(gfx, new IntVector2(DEFAULT_ATLAS_WIDTH, DEFAULT_ATLAS_HEIGHT), DEFAULT_ATLAS_PADDING, TextureSampleMode.Point);

		this._fontCollection = new PrivateFontCollection();
		foreach (string file in files)
			this._fontCollection.AddFontFile(file);
		this._family = this._fontCollection.Families[0];
	}

	/// <summary>
	/// Wraps a caller-supplied family; _fontCollection stays null, hence the null-conditional call
	/// in Dispose.
	/// </summary>
	public Win32Font(GraphicsManager gfx, RawFontFamily family, bool leaveFamilyUndisposed) {
		if (gfx is null)
			throw new ArgumentNullException(nameof(gfx));
		if (family is null)
			throw new ArgumentNullException(nameof(family));

		this._atlas = new DynamicTextureAtlas<AtlasKey>(gfx, new IntVector2(DEFAULT_ATLAS_WIDTH, DEFAULT_ATLAS_HEIGHT), DEFAULT_ATLAS_PADDING, TextureSampleMode.Point);

		this._family = family;
		this._leaveFamilyUndisposed = leaveFamilyUndisposed;
	}

	#endregion

	#region Instance Methods

	/// <inheritdoc />
	protected override void Dispose(bool disposing) {
		if (disposing) {
			if (!this._leaveFamilyUndisposed)
				this._family.Dispose();

			foreach (FontInfo info in this._sysFonts.Values)
				info.Font.Dispose();

			// Null when the font was built from a family.
			this._fontCollection?.Dispose();
			this._atlas.Texture.Dispose();
		}
	}

	/// <inheritdoc />
	public override void PreloadCharacters(IEnumerable<char> chars, int pixelSize, FontStyle style) {
		if (chars is null)
			throw new ArgumentNullException(nameof(chars));

		// Goes through GetKerningValue for every ordered pair, including a character with itself,
		// which both renders each glyph and caches each pair; n characters cost n² calls per pass,
		// e.g. 100 characters and 2 passes give 20,000. Whitespace returns early there, so
		// whitespace glyphs are not preloaded.
		for (int pass = 0; pass < this.PassCount; pass++)
			foreach (char c in chars)
				foreach (char r in chars)
					this.GetKerningValue(pass, c, r, pixelSize, style);
	}

	/// <inheritdoc />
	public override int GetKerningValue(int pass, char? c1, char c2, int pixelSize = 16, FontStyle style = FontStyle.Regular) {
		// A null c1 means there is no previous character, and pairs touching whitespace get no
		// kerning.
		if (c1 is null || char.IsWhiteSpace(c1.Value) || char.IsWhiteSpace(c2))
			return 0;

		// Substitution comes first so a forced-width character is kerned, cached and measured as
		// its substitute.
		if (this.ForceSameWidths.TryGetValue(c1.Value, out char newC))
			c1 = newC;
		if (this.ForceSameWidths.TryGetValue(c2, out newC))
			c2 = newC;

		ReplaceProblematicChars(ref c1);
		ReplaceProblematicChars(ref c2);

		FontInfo fontInfo = this.GetFontInfo(pixelSize, style);
		// Pairs are cached per size and style, not per pass, so the first pass to measure a pair
		// sets the value for all passes. Example: glyph widths 9 and 8 with a pair width of 16
		// give -1.
		if (!fontInfo.KerningPairs.TryGetValue((c1.Value, c2), out int adjustment)) {
			this.GetCharacterInfo(pass, c1.Value, out _, out IntVector2 size1, out _, out _, pixelSize, style);
			this.GetCharacterInfo(pass, c2, out _, out IntVector2 size2, out _, out _, pixelSize, style);
			int minWidth = size1.X + size2.X;
			// For italic styles each glyph width already includes the italic extra, while the pair
			// adds it once, so the result is lower by one extra, e.g. 16 px: (16+4) - (13+12) =
			// -5.
			int chosenWidth = this.MeasureTotalCharacterPairWidth(style, pixelSize, c1.Value, c2);
			adjustment = chosenWidth - minWidth;
			fontInfo.KerningPairs.Add((c1.Value, c2), adjustment);
		}

		return adjustment;
	}

	/// <inheritdoc />
	public override int GetLineHeight(int pixelSize = 16, FontStyle style = FontStyle.Regular) {
		return this.GetFontInfo(pixelSize, style).LineHeight;
	}

	/// <inheritdoc />
	public override void GetCharacterInfo(int pass, char c, out Rect uvRect, out IntVector2 baseSize, out GlyphPadding padding, out IntVector2 fullSize, int pixelSize = 16, FontStyle style = FontStyle.Regular) {
		// The key is built from the replaced character so every variant that maps to it shares one
		// atlas entry.
		ReplaceProblematicChars(ref c);
		AtlasKey key = new(c, pass, this, pixelSize, style);
		if (!this._glyphs.TryGetValue(key, out GlyphInfo? info)) {
			this.AddCharacterToAtlas(c, pixelSize, style, pass, out Rect rect, out IntVector2 size, out GlyphPadding effectPadding);
			info = new GlyphInfo(rect, size, effectPadding);
			this._glyphs.Add(key, info);
		}

		uvRect = info.UVRect;
		baseSize = info.BaseSize;
		padding = info.EffectPadding;
		// Base size plus padding, e.g. 10x19 with 2 pixels on every side gives 14x23.
		fullSize = new IntVector2(baseSize.X + padding.Left + padding.Right, baseSize.Y + padding.Top + padding.Bottom);
	}

	/// <summary>
	/// Adds a character to the texture atlas.
	/// </summary>
	/// <param name="c">The character to add.</param>
	/// <param name="pixelSize">The font size in pixels.</param>
	/// <param name="style">The character's style.</param>
	/// <param name="pass">The pass number.</param>
	/// <param name="uvRect">Where the character was added in the texture atlas, in UV coordinates.</param>
	/// <param name="baseSize">The base width of the character.</param>
	private void AddCharacterToAtlas(char c, int pixelSize, FontStyle style, int pass, out Rect uvRect, out IntVector2 baseSize, out GlyphPadding effectPadding) {
		// With no passes, no effects run and pass is only used in the key; otherwise pass must be
		// a valid index into Passes.
		FontRenderPass? rpass = this.Passes.Count == 0 ? null : this.Passes[pass];
		effectPadding = GlyphPadding.Zero;

		if (rpass is not null) {
			for (int i = 0; i < rpass.Effects.Count; i++) {
				IFontEffect effect = rpass.Effects[i];
				effectPadding += effect.GetExtraGlyphPadding(pixelSize);
			}
		}

		// With underline or strikeout, whitespace must be drawn so the line runs through spaces.
		bool visibleWhitespace = (style & (FontStyle.Underline | FontStyle.Strikeout)) != 0;
		TextureData td = this.RenderCharacter(style, pixelSize, c, out baseSize, visibleWhitespace, effectPadding);

		// The bitmap keeps this character's own drawing, but its size is taken from the
		// substitute, which GetCharacterInfo may render and cache first.
		if (this.ForceSameWidths.TryGetValue(c, out char newC)) {
			this.GetCharacterInfo(pass, newC, out _, out baseSize, out _, out _, pixelSize, style);
		}

		IntVector2 fullSize = baseSize;
		fullSize.X += effectPadding.Left + effectPadding.Right;
		fullSize.Y += effectPadding.Top + effectPadding.Bottom;

		// Only the top-left fullSize area is converted; the bitmap can be larger than that.
		ProcessRenderedCharAlpha(td, fullSize);
		// Starts as the glyph area inside the padding; each effect gets its own padding and then
		// grows the rect by it, so later effects see the area left by earlier ones.
		IntRect fullRect = new(effectPadding.Left, effectPadding.Top, baseSize.X, baseSize.Y);

		if (rpass is not null) {
			for (int i = 0; i < rpass.Effects.Count; i++) {
				IFontEffect effect = rpass.Effects[i];

				GlyphPadding ep = effect.GetExtraGlyphPadding(pixelSize);

				effect.ApplyEffect(td, pixelSize, fullRect, ep);

				fullRect = ep.ExtendRect(fullRect);
			}
		}

		AtlasKey key = new(c, pass, this, pixelSize, style);

		bool added = this._atlas.AddImage(key, td, fullRect);
		// The rendered data is released whether or not the atlas accepted it.
		td.Dispose();

		if (!added)
			throw new InvalidOperationException("Unable to add character to the font atlas. The atlas is probably full.");

		uvRect = this._atlas.GetUVRect(key);
	}

	/// <summary>
	/// The out size is the measured glyph size. The bitmap starts at twice the font size plus
	/// padding, e.g. 16 px with 2 pixels of padding on each side gives 36x36.
	/// </summary>
	private TextureData RenderCharacter(FontStyle fontStyle, int fontSize, char c, out IntVector2 pixelSize, bool visibleWhitespace, GlyphPadding padding) {
		RawFont font = this.GetFontInfo(fontSize, fontStyle).Font;

		Bitmap bmp = new Bitmap((int)(font.Size * 2) + (padding.Left + padding.Right), (int)(font.Size * 2) + (padding.Top + padding.Bottom));
		System.Drawing.Graphics gfx = System.Drawing.Graphics.FromImage(bmp);
		// Black background; ProcessRenderedCharAlpha later turns the white text's brightness into
		// alpha.
		gfx.Clear(RawColor.Black);
		string? cacheStr;

		if (char.IsWhiteSpace(c)) {
			switch (c) {
				case '\t':
					// An invisible tab is measured as one space and widened fourfold below.
					cacheStr = visibleWhitespace ? "    \u200B" : " "; // place a zero-width space after the space so that pressing the right arrow doesn't cause the caret to not move because MeasureText doesn't consider the trailing space
					break;

				case ' ':
				// A non-breaking space is drawn and measured as a normal space.
				case '\u00A0':
					cacheStr = visibleWhitespace ? " \u200B" : " ";
					break;

				default:
					// Any other whitespace draws nothing and gets width 0 and the font's height.
					cacheStr = null;
					break;
			}
		} else {
			cacheStr = c.ToString(CultureInfo.InvariantCulture);
		}

		int lineHeight;
		if (cacheStr is not null) {
			// An unbounded size keeps MeasureText from wrapping or clipping.
			RawSize bigSize = new(int.MaxValue, int.MaxValue);
			RawSize measureSize = TextRenderer.MeasureText(gfx, cacheStr, font, bigSize, FLAGS);
			pixelSize = measureSize;
			// For any style other than exactly Regular, the regular font's height is the
			// reference, so styled glyphs are placed against the regular line.
			lineHeight = fontStyle == FontStyle.Regular ? pixelSize.Y : TextRenderer.MeasureText(gfx, cacheStr, this.GetFontInfo(fontSize, FontStyle.Regular).Font, bigSize, FLAGS).Height;

			if (c == '\t' && !visibleWhitespace)
				pixelSize.X *= 4;
			if ((fontStyle & FontStyle.Italic) != 0 && !char.IsWhiteSpace(c))
				pixelSize.X += (int)Mathx.Ceiling(fontSize * ITALICS_RATIO);
		} else {
			pixelSize.X = 0;
			pixelSize.Y = (int)Mathx.Ceiling(font.GetHeight());
			lineHeight = pixelSize.Y;
		}

		if (cacheStr is not null) {
			// A measurement larger than the first bitmap replaces it with one twice the measured
			// size plus padding.
			if (pixelSize.X > bmp.Width || pixelSize.Y > bmp.Height) {
				gfx.Dispose();
				bmp.Dispose();
				bmp = new Bitmap((pixelSize.X * 2) + (padding.Left + padding.Right), (pixelSize.Y * 2) + (padding.Top + padding.Bottom));
				gfx = System.Drawing.Graphics.FromImage(bmp);
				gfx.Clear(RawColor.Black);
			}

			// account for the font's descent
			int heightDiff = lineHeight - pixelSize.Y;
			// E.g. a line height of 19 and a glyph height of 20 gives heightDiff -1, so the glyph
			// is drawn one pixel higher.
			IntVector2 drawLocation = new(padding.Left, padding.Top + heightDiff);
			TextRenderer.DrawText(gfx, cacheStr, font, drawLocation, RawColor.White, FLAGS);
		}
		TextureData rtv;
		// The pixels are copied out as BGRA8 before the bitmap is released; the lock is released
		// when the using block ends.
		using (BitmapLock lockBmp = BitmapLock.LockBitmap(bmp, ImageLockMode.ReadOnly)) {
			rtv = new TextureData(lockBmp.Width, lockBmp.Height, 1, TextureFormat.BGRA8);
			lockBmp.CopyTo(rtv);
		}
		gfx.Dispose();
		bmp.Dispose();

		return rtv;
	}
	/// <summary>
	/// Sets every pixel to white with alpha equal to the mean of its RGB, e.g. (200, 100, 0) gives
	/// alpha 100; only the first pixelSize area is touched.
	/// </summary>
	private static void ProcessRenderedCharAlpha(TextureData data, IntVector2 pixelSize) {
		for (int y = 0; y < pixelSize.Y; y++)
			for (int x = 0; x < pixelSize.X; x++) {
				IntColor px = data[x, y, 0];
				int alpha = (px.R + px.G + px.B) / 3;
				data[x, y, 0] = new IntColor(255, 255, 255, (byte)alpha);
			}
	}

	/// <summary>
	/// Measures the two characters drawn as one string, so the font's own pair spacing shows up in
	/// the width; the italic extra is added once for the whole pair.
	/// </summary>
	private int MeasureTotalCharacterPairWidth(FontStyle fontStyle, int fontSize, char c1, char c2) {
		RawFont font = this.GetFontInfo(fontSize, fontStyle).Font;

		string str = c1.ToString(CultureInfo.InvariantCulture) + c2.ToString(CultureInfo.InvariantCulture);
		int rtv = TextRenderer.MeasureText(str, font, new RawSize(int.MaxValue, int.MaxValue), FLAGS).Width;

		if ((fontStyle & FontStyle.Italic) != 0)
			rtv += (int)Mathx.Ceiling(fontSize * ITALICS_RATIO);

		return rtv;
	}

	/// <summary>
	/// Lazily creates the GDI font in pixel units for each (size, style); Dispose releases all of
	/// them.
	/// </summary>
	private FontInfo GetFontInfo(int pixelSize, FontStyle style) {
		(int, FontStyle) key = (pixelSize, style);
		if (!this._sysFonts.TryGetValue(key, out FontInfo? info)) {
			info = new FontInfo(new RawFont(this._family, pixelSize, style, GraphicsUnit.Pixel));
			this._sysFonts.Add(key, info);
		}

		return info;
	}

	#endregion
}
