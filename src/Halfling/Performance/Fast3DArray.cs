namespace Halfling.Performance
{
	/// <summary>
	/// A fixed-size 3D array kept in one flat array.
	/// </summary>
	public sealed class Fast3DArray<T>
	{
		private readonly T[] _items;
		private readonly int _length1;
		private readonly int _length2;

		public Fast3DArray(int length0, int length1, int length2)
		{
			_items = new T[length0 * length1 * length2];
			_length1 = length1;
			_length2 = length2;
		}

		public ref T this[int i, int j, int k] => ref _items[(i * _length1 + j) * _length2 + k];
	}
}
