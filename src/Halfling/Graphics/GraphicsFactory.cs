using System.Collections;
using System.Collections.Generic;

namespace Halfling.Graphics
{
	/// <summary>
	/// Keeps the resources a factory has made until they are disposed, and enumerates them.
	/// </summary>
	public abstract class GraphicsFactory<T> : IEnumerable<T> where T : class
	{
		private readonly List<T> _items = new List<T>();

		protected T Add(T item)
		{
			lock (_items)
			{
				_items.Add(item);
			}
			return item;
		}

		internal void Remove(T item)
		{
			lock (_items)
			{
				_items.Remove(item);
			}
		}

		/// <summary>
		/// Enumerates the resources alive now, so they can be disposed while enumerating.
		/// </summary>
		public IEnumerator<T> GetEnumerator()
		{
			lock (_items)
			{
				return ((IEnumerable<T>)_items.ToArray()).GetEnumerator();
			}
		}

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
