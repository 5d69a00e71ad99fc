using System.Threading.Tasks;

namespace Halfling.Async
{
	/// <summary>
	/// Lets code await the next call to <see cref="Resume"/>.
	/// </summary>
	public sealed class AwaitResumer
	{
		private TaskCompletionSource<bool> _round = new TaskCompletionSource<bool>();

		/// <summary>
		/// Completes when <see cref="Resume"/> is next called.
		/// </summary>
		public Task UntilResumed()
		{
			lock (this)
			{
				return _round.Task;
			}
		}

		/// <summary>
		/// Resumes everything awaiting <see cref="UntilResumed"/> so far; later awaiters wait for the next call.
		/// </summary>
		public void Resume()
		{
			TaskCompletionSource<bool> round;
			lock (this)
			{
				round = _round;
				_round = new TaskCompletionSource<bool>();
			}
			round.SetResult(true);
		}
	}
}
