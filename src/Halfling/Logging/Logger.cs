using System;

namespace Halfling.Logging
{
	/// <summary>
	/// Writes the engine's log messages to the standard error stream.
	/// </summary>
	public static class Logger
	{
		public static void Log(string message)
		{
			Console.Error.WriteLine("[Halfling] " + message);
		}
	}
}
