namespace Halfling
{
	/// <summary>
	/// A 128-bit identifier of the machine the game runs on.
	/// </summary>
	public readonly struct MachineID
	{
		public ulong High { get; }
		public ulong Low { get; }

		public MachineID(ulong high, ulong low)
		{
			High = high;
			Low = low;
		}

		public override string ToString() => High.ToString("X16") + Low.ToString("X16");
	}
}
