/*
 * Float and int helpers that either compare their arguments directly or call System.Math in double
 * precision and cast the result back to float.
 */
using System;

namespace Halfling
{
	/// <summary>
	/// Single-precision and integer math helpers.
	/// </summary>
	public static class Mathx
	{
		public static int Min(int a, int b) => a < b ? a : b;
		public static float Min(float a, float b) => a < b ? a : b;
		public static float Max(float a, float b) => a > b ? a : b;
		public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
		public static float Clamp01(float value) => Clamp(value, 0f, 1f);
		public static float Sin(float radians) => (float)Math.Sin(radians);
		public static float Ceiling(float value) => (float)Math.Ceiling(value);
		/// <summary>
		/// Math.Round rounds halves to even, so 2.5f gives 2 and 3.5f gives 4.
		/// </summary>
		public static float Round(float value) => (float)Math.Round(value);
	}
}
