namespace Halfling.Assets
{
	/// <summary>
	/// How a texture's data is kept: only on the GPU, streamed to it, or also cached in CPU memory.
	/// </summary>
	public enum PerformanceMode
	{
		GPUOnly,
		Streaming,
		Cached
	}
}
