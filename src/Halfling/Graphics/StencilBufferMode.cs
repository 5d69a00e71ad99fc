namespace Halfling.Graphics
{
	/// <summary>
	/// How drawing tests and changes the stencil buffer. The default value neither tests nor writes it.
	/// </summary>
	public struct StencilBufferMode
	{
		public byte TestMask;
		public byte WriteMask;
		public byte Reference;
		public StencilComparison Comparison;
		public StencilModification Modification;

		public StencilBufferMode(byte testMask, byte writeMask, byte reference, StencilComparison comparison, StencilModification modification)
		{
			TestMask = testMask;
			WriteMask = writeMask;
			Reference = reference;
			Comparison = comparison;
			Modification = modification;
		}

		/// <summary>
		/// Packs the mode into a key that is equal exactly when the modes are.
		/// </summary>
		public static explicit operator uint(StencilBufferMode m) =>
			m.TestMask | (uint)m.WriteMask << 8 | (uint)m.Reference << 16 | (uint)m.Comparison << 24 | (uint)m.Modification << 28;
	}
}
