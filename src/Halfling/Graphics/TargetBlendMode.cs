using SharpDX.Direct3D11;

namespace Halfling.Graphics
{
	/// <summary>
	/// How drawn colours are written to the render target: <c>result = src * SourceFactor (Operator) dst * DestFactor</c>,
	/// separately for RGB and alpha, limited to the channels in <see cref="ChannelWriteMask"/>.
	/// </summary>
	public struct TargetBlendMode
	{
		public static readonly TargetBlendMode ReplaceNoBlend = new TargetBlendMode(BlendFactor.One, BlendFactor.Zero, BlendOperator.Add, BlendFactor.One, BlendFactor.Zero, BlendOperator.Add, ColorWriteMaskFlags.All);
		public static readonly TargetBlendMode DisableWriting = new TargetBlendMode(BlendFactor.One, BlendFactor.Zero, BlendOperator.Add, BlendFactor.One, BlendFactor.Zero, BlendOperator.Add, ColorWriteMaskFlags.None);
		public static readonly TargetBlendMode AlphaBlend = new TargetBlendMode(BlendFactor.SrcAlpha, BlendFactor.OneMinusSrcAlpha, BlendOperator.Add, BlendFactor.One, BlendFactor.OneMinusSrcAlpha, BlendOperator.Add, ColorWriteMaskFlags.All);

		public BlendFactor SourceRgbFactor;
		public BlendFactor DestRgbFactor;
		public BlendOperator RgbOperator;
		public BlendFactor SourceAlphaFactor;
		public BlendFactor DestAlphaFactor;
		public BlendOperator AlphaOperator;
		public ColorWriteMaskFlags ChannelWriteMask;

		public TargetBlendMode(BlendFactor sourceRgbFactor, BlendFactor destRgbFactor, BlendOperator rgbOperator,
		                       BlendFactor sourceAlphaFactor, BlendFactor destAlphaFactor, BlendOperator alphaOperator,
		                       ColorWriteMaskFlags channelWriteMask)
		{
			SourceRgbFactor = sourceRgbFactor;
			DestRgbFactor = destRgbFactor;
			RgbOperator = rgbOperator;
			SourceAlphaFactor = sourceAlphaFactor;
			DestAlphaFactor = destAlphaFactor;
			AlphaOperator = alphaOperator;
			ChannelWriteMask = channelWriteMask;
		}

		/// <summary>
		/// Packs the mode into a key that is equal exactly when the modes are.
		/// </summary>
		public static explicit operator uint(TargetBlendMode m) =>
			(uint)m.ChannelWriteMask & 0xF
			| (uint)m.SourceRgbFactor << 4
			| (uint)m.DestRgbFactor << 8
			| (uint)m.RgbOperator << 12
			| (uint)m.SourceAlphaFactor << 16
			| (uint)m.DestAlphaFactor << 20
			| (uint)m.AlphaOperator << 24;
	}
}
