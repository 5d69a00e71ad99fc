namespace Halfling.Graphics.Text;


/// <summary>
/// Creates fonts and keeps them until they are disposed.
/// </summary>
public abstract class FontFactory : GraphicsFactory<Font> {

	#region Instance Methods

	/// <summary>
	/// Loads a font from font files (e.g. .ttf); the first font family in them is used.
	/// </summary>
	public Font Load(params string[] files) {
		return this.Track(this.LoadImpl(files));
	}

	/// <summary>
	/// Creates the system's generic sans-serif font.
	/// </summary>
	public Font CreateGeneric() {
		return this.Track(this.CreateGenericImpl());
	}

	private Font Track(Font font) {
		font.Factory = this;
		return this.Add(font);
	}

	protected abstract Font LoadImpl(params string[] files);
	protected abstract Font CreateGenericImpl();

	#endregion

}
