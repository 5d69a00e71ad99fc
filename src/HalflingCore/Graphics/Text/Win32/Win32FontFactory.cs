/*
 * Creates Win32Font objects on the graphics manager given at construction, either from font files
 * or from the generic sans-serif family, passing false so the font's Dispose also disposes that
 * family.
 */
using System;
using System.Drawing;


namespace Halfling.Graphics.Text.Win32;


internal class Win32FontFactory : FontFactory {

	#region Variables

	private readonly GraphicsManager _gfx;

	#endregion

	#region Constructors

	public Win32FontFactory(GraphicsManager gfx) {
		if (gfx is null)
			throw new ArgumentNullException(nameof(gfx));

		this._gfx = gfx;
	}

	#endregion

	#region Instance Methods

	/// <inheritdoc />
	protected override Font LoadImpl(params string[] files) {
		return new Win32Font(this._gfx, files);
	}
	/// <inheritdoc />
	protected override Font CreateGenericImpl() {
		FontFamily family = FontFamily.GenericSansSerif;
		return new Win32Font(this._gfx, family, false);
	}

	#endregion
}
