using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Halfling.Pooling
{
	/// <summary>
	/// A pooled list for short-lived use: Alloc takes one from the pool, Dispose clears it and gives it back.
	/// </summary>
	public sealed class TempList<T> : List<T>, IDisposable
	{
		private static readonly ConcurrentBag<TempList<T>> s_pool = new ConcurrentBag<TempList<T>>();

		private TempList()
		{
		}

		public static TempList<T> Alloc()
		{
			return s_pool.TryTake(out var list) ? list : new TempList<T>();
		}

		public void Dispose()
		{
			Clear();
			s_pool.Add(this);
		}
	}
}
