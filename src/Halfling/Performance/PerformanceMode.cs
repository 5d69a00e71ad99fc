namespace Halfling.Performance
{
	/// <summary>
	/// How a graphics array is expected to be updated: never, rarely, often, or every frame from the CPU.
	/// </summary>
	public enum PerformanceMode
	{
		Immutable,
		Static,
		Dynamic,
		DynamicCpuStreaming
	}
}
