using Halfling.Geometry;


namespace Halfling.Graphics.Text;


/// <summary>
/// Extra pixels around a glyph's image, on each side.
/// </summary>
public readonly struct GlyphPadding {

	#region Variables

	public static readonly GlyphPadding Zero = default;

	public readonly int Left;
	public readonly int Top;
	public readonly int Right;
	public readonly int Bottom;

	#endregion

	#region Constructors

	public GlyphPadding(int left, int top, int right, int bottom) {
		this.Left = left;
		this.Top = top;
		this.Right = right;
		this.Bottom = bottom;
	}

	#endregion

	#region Instance Methods

	/// <summary>
	/// Grows a rectangle outwards by this padding.
	/// </summary>
	public IntRect ExtendRect(IntRect rect) {
		return new IntRect(rect.X - this.Left, rect.Y - this.Top, rect.Width + this.Left + this.Right, rect.Height + this.Top + this.Bottom);
	}

	#endregion

	#region Operators

	public static GlyphPadding operator +(GlyphPadding a, GlyphPadding b) {
		return new GlyphPadding(a.Left + b.Left, a.Top + b.Top, a.Right + b.Right, a.Bottom + b.Bottom);
	}

	#endregion

}
