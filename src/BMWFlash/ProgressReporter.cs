using System;
using System.Threading;
using System.Threading.Tasks;

namespace BMWFlash {
	/// <summary>
	/// Runs actions on the scheduler of the thread that made it, so a worker can update bound
	/// properties on the UI thread.
	/// </summary>
	public class ProgressReporter {
		private readonly TaskScheduler _scheduler;

		public ProgressReporter() {
			_scheduler = TaskScheduler.FromCurrentSynchronizationContext();
		}

		/// <summary>
		/// Runs the action on the UI thread and waits for it.
		/// </summary>
		public void ReportProgress(Action action) {
			Task.Factory.StartNew(action, CancellationToken.None, TaskCreationOptions.None, _scheduler).Wait();
		}

		/// <summary>
		/// Runs the action on the UI thread once the task has ended.
		/// </summary>
		public void RegisterContinuation(Task task, Action action) {
			task.ContinueWith(t => action(), CancellationToken.None, TaskContinuationOptions.None, _scheduler);
		}
	}
}
