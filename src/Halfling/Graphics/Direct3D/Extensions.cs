/*
 * Converts engine color, vector, rectangle, stencil and blend types into SharpDX Direct3D 11
 * types, and turns rectangles back. Most color and vector conversions reinterpret the struct's
 * memory through a pointer cast rather than copying fields, so they are only correct while source
 * and target have the same size and field order. Rectangles are converted through their left, top,
 * right and bottom edges. The enum mappings are switch tables that throw
 * ArgumentOutOfRangeException for any value they do not list.
 */
using System;
using System.Runtime.CompilerServices;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using SharpDX.Mathematics.Interop;
using Halfling.Assets;
using Halfling.Geometry;

namespace Halfling.Graphics.D3D11
{
	internal static class Extensions
	{
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static unsafe RawColor4 ToRawColor4(this Color color) => *(RawColor4*)&color;

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static unsafe RawColorBGRA ToRawColorBGRA(this Color color)
		{
			// Color first becomes an IntColor through its conversion. Its four bytes are then read
			// as blue, green, red and alpha in memory order.
			IntColor intColor = color;
			return *(RawColorBGRA*)&intColor;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static unsafe RawColorBGRA ToRawColorBGRA(this IntColor color) => *(RawColorBGRA*)&color;

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static unsafe RawVector2 ToRawVector2(this Vector2D vector2d) => *(RawVector2*)&vector2d;

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static unsafe RawVector3 ToRawVector3(this Vector3D vector3d) => *(RawVector3*)&vector3d;

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static unsafe RawVector4 ToRawVector4(this Vector4D vector4d) => *(RawVector4*)&vector4d;

		/// <summary>
		/// Engine rectangles expose their edges. The raw type stores left, top, right and bottom.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static RawRectangle ToRawRectangle(this IntRect rect) => new RawRectangle(rect.Left, rect.Top, rect.Right, rect.Bottom);

		/// <summary>
		/// The region spans depth 0 to 1, which is exactly one slice of a 2D resource.
		/// </summary>
		public static ResourceRegion ToResourceRegion(this IntRect rect) => new ResourceRegion(rect.Left, rect.Top, 0, rect.Right, rect.Bottom, 1);

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static RawRectangleF ToRawRectangleF(this Rect rect) => new RawRectangleF(rect.Left, rect.Top, rect.Right, rect.Bottom);

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static IntRect ToIntRect(this RawRectangle rect) => IntRect.FromEdges(rect.Left, rect.Top, rect.Right, rect.Bottom);

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Rect ToRect(this RawRectangleF rect) => Rect.FromEdges(rect.Left, rect.Top, rect.Right, rect.Bottom);

		public static Comparison ToD3DComparison(this StencilComparison sc)
		{
			switch (sc)
			{
				case StencilComparison.Never:
					return Comparison.Never;
				case StencilComparison.Always:
					return Comparison.Always;
				case StencilComparison.Equal:
					return Comparison.Equal;
				case StencilComparison.NotEqual:
					return Comparison.NotEqual;
				case StencilComparison.Less:
					return Comparison.Less;
				case StencilComparison.LessEqual:
					return Comparison.LessEqual;
				case StencilComparison.Greater:
					return Comparison.Greater;
				case StencilComparison.GreaterEqual:
					return Comparison.GreaterEqual;
				default:
					throw new ArgumentOutOfRangeException(nameof(sc), sc, null);
			}
		}

		public static StencilOperation ToD3DStencilOperation(this StencilModification sm)
		{
			switch (sm)
			{
				case StencilModification.Keep:
					return StencilOperation.Keep;
				case StencilModification.Zero:
					return StencilOperation.Zero;
				case StencilModification.Replace:
					return StencilOperation.Replace;
				case StencilModification.Increment:
					// Increment and Decrement map to the clamping stencil operations, so values
					// stop at the ends of the range instead of wrapping.
					return StencilOperation.IncrementAndClamp;
				case StencilModification.Decrement:
					return StencilOperation.DecrementAndClamp;
				case StencilModification.Invert:
					return StencilOperation.Invert;
				default:
					throw new ArgumentOutOfRangeException(nameof(sm), sm, null);
			}
		}

		/// <summary>
		/// Engine Src and Dst names map to Source and Destination, and each OneMinus factor maps to
		/// the matching Inverse option.
		/// </summary>
		public static BlendOption ToD3DBlendOption(this BlendFactor bf)
		{
			switch (bf)
			{
				case BlendFactor.Zero:
					return BlendOption.Zero;
				case BlendFactor.One:
					return BlendOption.One;
				case BlendFactor.SrcColor:
					return BlendOption.SourceColor;
				case BlendFactor.OneMinusSrcColor:
					return BlendOption.InverseSourceColor;
				case BlendFactor.DstColor:
					return BlendOption.DestinationColor;
				case BlendFactor.OneMinusDstColor:
					return BlendOption.InverseDestinationColor;
				case BlendFactor.SrcAlpha:
					return BlendOption.SourceAlpha;
				case BlendFactor.OneMinusSrcAlpha:
					return BlendOption.InverseSourceAlpha;
				case BlendFactor.DstAlpha:
					return BlendOption.DestinationAlpha;
				case BlendFactor.OneMinusDstAlpha:
					return BlendOption.InverseDestinationAlpha;
				default:
					throw new ArgumentOutOfRangeException(nameof(bf), bf, null);
			}
		}

		public static BlendOperation ToD3DBlendOperation(this BlendOperator bo)
		{
			switch (bo)
			{
				case BlendOperator.Add:
					return BlendOperation.Add;
				case BlendOperator.Subtract:
					return BlendOperation.Subtract;
				case BlendOperator.ReverseSubtract:
					return BlendOperation.ReverseSubtract;
				// Min and Max map to Minimum and Maximum, the per-channel operations of Direct3D
				// blending.
				case BlendOperator.Min:
					return BlendOperation.Minimum;
				case BlendOperator.Max:
					return BlendOperation.Maximum;
				default:
					throw new ArgumentOutOfRangeException(nameof(bo), bo, null);
			}
		}
	}
}
