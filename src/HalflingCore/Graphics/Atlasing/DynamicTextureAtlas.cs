using System;
using System.Collections.Generic;
using Halfling.Assets;
using Halfling.Geometry;
using Rect = Halfling.Geometry.Rect;


namespace Halfling.Graphics.Atlasing;


/// <summary>
/// Packs images, added one at a time, in rows into one texture.
/// </summary>
/// <typeparam name="TKey">The key an image is looked up by.</typeparam>
public class DynamicTextureAtlas<TKey> {

	#region Variables

	private readonly IntVector2 _size;
	private readonly int _padding;
	private readonly Dictionary<TKey, IntRect> _rects = new();

	private int _rowX;
	private int _rowY;
	private int _rowHeight;

	#endregion

	#region Properties

	public Texture Texture { get; }

	#endregion

	#region Constructors

	/// <param name="size">The texture's size in pixels.</param>
	/// <param name="padding">The empty pixels kept around every image.</param>
	public DynamicTextureAtlas(GraphicsManager gfx, IntVector2 size, int padding, TextureSampleMode sampleMode) {
		if (gfx is null)
			throw new ArgumentNullException(nameof(gfx));

		this._size = size;
		this._padding = padding;
		this._rowX = padding;
		this._rowY = padding;

		using TextureData data = new(size, 1, TextureFormat.BGRA8);
		this.Texture = gfx.Textures.Create(data, sampleMode, TextureUVMode.Clamp, TextureUVMode.Clamp, PerformanceMode.Cached);
	}

	#endregion

	#region Instance Methods

	/// <summary>
	/// Copies part of an image into the texture.
	/// </summary>
	/// <param name="sourceRect">The part of <paramref name="data"/> to add.</param>
	/// <returns>False when the texture has no room left for the image.</returns>
	public bool AddImage(TKey key, TextureData data, IntRect sourceRect) {
		int x = this._rowX, y = this._rowY, rowHeight = this._rowHeight;
		if (x + sourceRect.Width + this._padding > this._size.X) {
			x = this._padding;
			y += rowHeight + this._padding;
			rowHeight = 0;
		}
		if (x + sourceRect.Width + this._padding > this._size.X || y + sourceRect.Height + this._padding > this._size.Y)
			return false;

		data.GetMipLevelData(0, out nint source, out IntVector2 _, out int _, out int sourceStride);
		nint dest = this.Texture.GetUnsafeTempPointer(0, out int destStride, false);
		TextureData.CopyRect(source, sourceStride, sourceRect, dest, destStride, new IntVector2(x, y));

		this._rects.Add(key, new IntRect(x, y, sourceRect.Width, sourceRect.Height));
		this._rowX = x + sourceRect.Width + this._padding;
		this._rowY = y;
		this._rowHeight = Math.Max(rowHeight, sourceRect.Height);
		return true;
	}

	/// <summary>
	/// Gets where an added image is in the texture, in UV coordinates.
	/// </summary>
	public Rect GetUVRect(TKey key) {
		IntRect rect = this._rects[key];
		return new Rect((float)rect.X / this._size.X, (float)rect.Y / this._size.Y, (float)rect.Width / this._size.X, (float)rect.Height / this._size.Y);
	}

	#endregion

}
