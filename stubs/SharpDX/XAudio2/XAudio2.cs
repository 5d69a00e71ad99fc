// Stands in for SharpDX.XAudio2's XAudio2 device object, its error event and its creation enums (the real
// assembly wraps Windows' xaudio2 DLL). CriticalError is raised only when a test calls RaiseCriticalError.
using System;

namespace SharpDX.XAudio2
{
	public class XAudio2 : IDisposable
	{
		public XAudio2(XAudio2Flags flags, ProcessorSpecifier processor, XAudio2Version version)
		{
		}

		public event EventHandler<ErrorEventArgs> CriticalError;

		internal void RaiseCriticalError()
		{
			CriticalError?.Invoke(this, new ErrorEventArgs());
		}

		public void StopEngine()
		{
		}

		public void Dispose()
		{
		}
	}

	public class ErrorEventArgs : EventArgs
	{
	}

	public enum XAudio2Flags
	{
		None = 0
	}

	public enum ProcessorSpecifier
	{
		Processor1 = 1
	}

	public enum XAudio2Version
	{
		Default = 0
	}
}
