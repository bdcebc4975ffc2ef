/*
 * Calls the project service every 30 seconds to create or update the project lock file while a
 * project is open, using a thread-pool timer whose first tick also comes 30 seconds after
 * construction. Suspend and Resume stop and restart the timer and must alternate, and Dispose ends
 * it. All of these and the timer callback take the same lock, so they never run at the same time.
 */
using Rendario.Applications.Perseus.Interfaces;
using Maps.Common.Services;
using Maps.Common.Services.Logging;
using System;
using System.Threading;

namespace Rendario.Applications.Perseus.ProjectManager
{
    /// <summary>
    /// Creates or updates project lock file with a lock at the specified interval.
    /// </summary>
    public sealed class ProjectLocker : IDisposable
    {
        /// <summary>
        /// Interval in seconds, used for both the first delay and the repeat.
        /// </summary>
        private readonly int period = 30;

        private readonly Timer lockTimer;
        private readonly IProjectService projectService;
        private readonly object sync = new object();

        private bool suspended;
        private bool disposed;

        private static IAdapterLoggingService loggingService => MapsServices.GetService<IAdapterLoggingService>();
        
        public ProjectLocker(IProjectService projectService)
        {
            this.projectService = projectService;
            lockTimer = new Timer(CreateOrUpdateLockFile, null, TimeSpan.FromSeconds(period), TimeSpan.FromSeconds(period));
        }

        public void Suspend()
        {
            lock (sync)
            {
                // Suspend and Resume must alternate; a second call of either throws.
                if (suspended)
                {
                    throw new InvalidOperationException();
                }

                suspended = true;
                // Infinite due time and period stop the callbacks without disposing the timer.
                lockTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        public void Resume()
        {
            lock (sync)
            {
                if (!suspended)
                {
                    throw new InvalidOperationException();
                }

                suspended = false;
                // The wait restarts a full 30 seconds from now, not from the remaining time.
                lockTimer.Change(TimeSpan.FromSeconds(period), TimeSpan.FromSeconds(period));
            }
        }

        private void CreateOrUpdateLockFile(object stateInfo)
        {
            lock (sync)
            {
                if (!disposed && !suspended && projectService.CurrentProject != null)
                {
                    // The callback already holds sync, and Monitor locks are reentrant. Because
                    // suspended was checked false above, this does not throw, and the interval is
                    // counted from the end of the write.
                    Suspend();
                    loggingService.LogTrace("Locking project file.", Originator.Perseus);
                    try
                    {
                        projectService.CreateOrUpdateLockFile();
                    }
                    catch (Exception ex)
                    {
                        // The exception is logged and swallowed so that Resume still runs and the
                        // timer keeps firing.
                        loggingService.LogError("Project locking failed with exception", Originator.Perseus, ex, LogTarget.All);
                    }
                    Resume();
                }
            }
        }

        /// <summary>
        /// Waits for a callback already running to finish; the disposed flag stops callbacks that
        /// start afterwards.
        /// </summary>
        public void Dispose()
        {
            lock (sync)
            {
                // Set before the timer is disposed, so a callback waiting on the lock sees it and
                // does nothing.
                disposed = true;
                lockTimer.Dispose();
            }
        }
    }
}
