namespace Halfling.Graphics
{
	/// <summary>
	/// Whether drawing tests pixels against the depth buffer and whether it writes their depth.
	/// </summary>
	public struct DepthBufferMode
	{
		public bool TestingEnabled;
		public bool WritingEnabled;

		public DepthBufferMode(bool testingEnabled, bool writingEnabled)
		{
			TestingEnabled = testingEnabled;
			WritingEnabled = writingEnabled;
		}

		public static explicit operator byte(DepthBufferMode m) => (byte)((m.TestingEnabled ? 1 : 0) | (m.WritingEnabled ? 2 : 0));
	}
}
