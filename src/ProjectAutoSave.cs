/*
 * Saves the current project of an IProjectManager every 30 seconds on a thread-pool timer. Each
 * tick takes the shared lock and skips the work when the object is disposed, suspended or no
 * project is open. Otherwise it stops the timer through Suspend, saves, logs any failure, and
 * restarts a full period through Resume. Suspend and Resume must alternate, since a repeated call
 * throws.
 */
using System;
using System.Threading;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Logging;
using Rendario.Common;

namespace Rendario.Applications.Perseus.ProjectManager
{
	public class ProjectAutoSave : IDisposable
	{
		public ProjectAutoSave(IProjectManager projectManager)
		{
			this.projectManager = projectManager;
			this.suspended = false;

			// The first tick fires one period (30 s) after construction, not immediately.
			timer= new Timer(AutoSave, null, TimeSpan.FromSeconds(period), TimeSpan.FromSeconds(period));
		}

		public void AutoSave(Object stateInfo)
		{
			lock (sync)
			{
				if (!disposed && !suspended && projectManager.CurrentProject != null)
				{
					// Monitor locks are reentrant, so Suspend can take sync again here without
					// deadlocking.
					Suspend();

					Log.Write("Auto saving project.", LogSeverity.Debug, "Developer1", "ProjectAutoSave");
					try
					{
						projectManager.SaveProject(true);
					}
					catch (Exception e)
					{
						Log.WriteException("Project auto-save failed with exception", "InternalError", "ProjectAutoSave", e);
					}
					// The save exception is caught above, so Resume always runs and the timer
					// restarts.
					Resume();
				}
			}
		}

		public void Suspend()
		{
			lock (sync)
			{
				if (suspended)
					throw new InvalidOperationException();

				suspended = true;

				timer.Change(Timeout.Infinite, Timeout.Infinite);
			}
		}

		public void Resume()
		{
			lock (sync)
			{
				if (!suspended)
					throw new InvalidOperationException();

				suspended = false;

				timer.Change(TimeSpan.FromSeconds(period), TimeSpan.FromSeconds(period));
			}
		}

		public void Dispose()
		{
			lock (sync)
			{
				disposed = true;
				timer.Dispose();
			}
		}

		readonly IProjectManager projectManager;
		readonly Int32 period = 30;	// in seconds
		readonly Timer timer;
		Boolean suspended;
		Boolean disposed;
		Object sync = new Object();
	}
}
