using System;

namespace Halfling.Windows
{
	/// <summary>
	/// The operating system and hardware the game runs on; fields that could not be read are null or zero.
	/// </summary>
	public class SystemInfo
	{
		public string OSName { get; }
		public string OSArchitecture { get; }
		public string OSVersion { get; }
		public string CpuName { get; }
		public int LogicalProcessorCount { get; }
		public ulong TotalMemory { get; }
		public string GpuName { get; }
		public ulong GpuMemory { get; }
		public string GpuDriverVersion { get; }
		public DateTime? GpuDriverDate { get; }

		public SystemInfo(string osName, string osArchitecture, string osVersion, string cpuName,
				int logicalProcessorCount, ulong totalMemory, string gpuName, ulong gpuMemory, string gpuDriverVersion,
				DateTime? gpuDriverDate)
		{
			OSName = osName;
			OSArchitecture = osArchitecture;
			OSVersion = osVersion;
			CpuName = cpuName;
			LogicalProcessorCount = logicalProcessorCount;
			TotalMemory = totalMemory;
			GpuName = gpuName;
			GpuMemory = gpuMemory;
			GpuDriverVersion = gpuDriverVersion;
			GpuDriverDate = gpuDriverDate;
		}
	}
}
