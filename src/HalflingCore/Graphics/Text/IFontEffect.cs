using Halfling.Geometry;


namespace Halfling.Graphics.Text;


/// <summary>
/// An effect drawn onto every glyph of a font render pass (outline, shadow, glow, ...).
/// </summary>
public interface IFontEffect {

	/// <summary>
	/// Gets the room the effect needs around a glyph of the given size.
	/// </summary>
	GlyphPadding GetExtraGlyphPadding(int pixelSize);

	/// <summary>
	/// Draws the effect onto a glyph image.
	/// </summary>
	/// <param name="data">The glyph image: white with coverage in alpha.</param>
	/// <param name="pixelSize">The font size in pixels.</param>
	/// <param name="glyphRect">The glyph's area, with the padding of the effects applied before this one.</param>
	/// <param name="padding">This effect's padding around <paramref name="glyphRect"/>.</param>
	void ApplyEffect(TextureData data, int pixelSize, IntRect glyphRect, GlyphPadding padding);

}
