using System;
using System.Collections.Generic;
using System.Drawing;
using Halfling.Geometry;
using Rect = Halfling.Geometry.Rect;


namespace Halfling.Graphics.Text;


/// <summary>
/// A font whose glyphs are rendered on demand into a texture atlas.
/// </summary>
public abstract class Font : IDisposable {

	#region Properties

	/// <summary>
	/// Gets the texture holding the rendered glyphs.
	/// </summary>
	public abstract Texture Texture { get; }

	/// <summary>
	/// Gets the render passes; each one draws every glyph with its own effects.
	/// </summary>
	public List<FontRenderPass> Passes { get; } = new();

	/// <summary>
	/// Gets the number of passes glyphs are drawn in (one when no passes are set).
	/// </summary>
	public int PassCount {
		get { return Math.Max(1, this.Passes.Count); }
	}

	/// <summary>
	/// Gets the characters that take the width of another character (e.g. so Roman letters line up in monospace text).
	/// </summary>
	public Dictionary<char, char> ForceSameWidths { get; } = new();

	internal FontFactory? Factory { get; set; }

	#endregion

	#region Instance Methods

	/// <summary>
	/// Renders the given characters, and the kerning between them, ahead of use.
	/// </summary>
	public abstract void PreloadCharacters(IEnumerable<char> chars, int pixelSize, FontStyle style);

	/// <summary>
	/// Gets the horizontal adjustment in pixels between two neighbouring characters.
	/// </summary>
	/// <param name="c1">The character before, or null at the start of a line.</param>
	public abstract int GetKerningValue(int pass, char? c1, char c2, int pixelSize = 16, FontStyle style = FontStyle.Regular);

	public abstract int GetLineHeight(int pixelSize = 16, FontStyle style = FontStyle.Regular);

	/// <summary>
	/// Gets where a character is in <see cref="Texture"/>, rendering it first if needed.
	/// </summary>
	/// <param name="uvRect">The character's image in the texture, in UV coordinates.</param>
	/// <param name="baseSize">The character's size without effect padding.</param>
	/// <param name="padding">The padding the pass's effects add around the character.</param>
	/// <param name="fullSize">The size of the character's image, padding included.</param>
	public abstract void GetCharacterInfo(int pass, char c, out Rect uvRect, out IntVector2 baseSize, out GlyphPadding padding, out IntVector2 fullSize, int pixelSize = 16, FontStyle style = FontStyle.Regular);

	public void Dispose() {
		this.Factory?.Remove(this);
		this.Dispose(true);
		GC.SuppressFinalize(this);
	}

	protected abstract void Dispose(bool disposing);

	#endregion

	#region Static Methods

	/// <summary>
	/// Replaces a character GDI cannot draw on its own (a control character or half a surrogate pair) with U+FFFD.
	/// </summary>
	protected static void ReplaceProblematicChars(ref char c) {
		if (!char.IsWhiteSpace(c) && (char.IsControl(c) || char.IsSurrogate(c)))
			c = '\uFFFD';
	}
	protected static void ReplaceProblematicChars(ref char? c) {
		if (c is char value) {
			ReplaceProblematicChars(ref value);
			c = value;
		}
	}

	#endregion

}
