using System.Collections.Generic;


namespace Halfling.Graphics.Text;


/// <summary>
/// One layer of a font's glyphs, drawn with its own effects.
/// </summary>
public class FontRenderPass {

	#region Properties

	public List<IFontEffect> Effects { get; } = new();

	#endregion

}
