using System.Collections;
using System.Collections.Generic;


namespace Halfling.Graphics.Text;


/// <summary>
/// Creates fonts and keeps the ones it created, so the graphics manager can dispose them.
/// </summary>
public abstract class FontFactory : IEnumerable<Font> {

	#region Variables

	private readonly List<Font> _fonts = new();

	#endregion

	#region Instance Methods

	/// <summary>
	/// Loads a font from font files (e.g. .ttf); the first font family in them is used.
	/// </summary>
	public Font Load(params string[] files) {
		return this.Add(this.LoadImpl(files));
	}

	/// <summary>
	/// Creates the system's generic sans-serif font.
	/// </summary>
	public Font CreateGeneric() {
		return this.Add(this.CreateGenericImpl());
	}

	private Font Add(Font font) {
		this._fonts.Add(font);
		return font;
	}

	protected abstract Font LoadImpl(params string[] files);
	protected abstract Font CreateGenericImpl();

	public IEnumerator<Font> GetEnumerator() {
		return this._fonts.GetEnumerator();
	}
	IEnumerator IEnumerable.GetEnumerator() {
		return this.GetEnumerator();
	}

	#endregion

}
