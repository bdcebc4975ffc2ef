/*
 * Deletes a project directory tree, either on the calling thread through Delete or on a
 * BackgroundWorker through DeleteInBackground. Both paths raise ProjectDeleteBegin and gather
 * every file path recursively into filenames. They then delete the files one at a time, reporting
 * percentage progress, and finally remove the directory itself. Failures are logged and kept in
 * Exception rather than thrown, and ProjectDeleteEnd and then Finished fire whether or not
 * deletion succeeded.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Collections.Generic;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Logging;

namespace Rendario.Applications.Perseus.ProjectManager
{
	internal class ProjectDeleter : IDisposable
	{
		#region Events

		#region ProjectDeleteBegin

		public event EventHandler<ProjectDeleteBeginEventArgs> ProjectDeleteBegin;
		private void OnProjectDeleteBegin()
		{
			if (ProjectDeleteBegin != null)
				ProjectDeleteBegin(this, new ProjectDeleteBeginEventArgs(projectPath));
		}

		#endregion

		#region ProjectDeleteEnd

		public event EventHandler<ProjectDeleteEndEventArgs> ProjectDeleteEnd;
		private void OnProjectDeleteEnd()
		{
			if (ProjectDeleteEnd != null)
				ProjectDeleteEnd(this, new ProjectDeleteEndEventArgs(projectPath));
		}

		#endregion

		#region ProjectDeleteProgressChanged

		public event EventHandler<ProjectDeleteProgressChangedEventArgs> ProjectDeleteProgressChanged;
		private void OnProgressChanged(Int32 percentage)
		{
			if (ProjectDeleteProgressChanged != null)
				ProjectDeleteProgressChanged(this, new ProjectDeleteProgressChangedEventArgs(projectPath, percentage));
		}
		/// <summary>
		/// Adapts a ProgressChangedEventArgs to the project-level event; the delete loops call it
		/// directly rather than through the worker's own progress event.
		/// </summary>
		private void ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			OnProgressChanged(e.ProgressPercentage);
		}

		#endregion

		#region Finished

		public event EventHandler<ProjectDeleterFinishedEventArgs> Finished;
		private void OnFinished()
		{
			if (Finished != null)
				Finished(this, new ProjectDeleterFinishedEventArgs(this));
		}

		#endregion

		#endregion

		#region Constructor

		public ProjectDeleter(String projectPath, IProjectSettings projectSettings)
		{
			this.projectPath = projectPath;
			this.projectSettings = projectSettings;
			filenames = new List<String>();
		}

		#endregion

		#region DeleteInBackground

		public void DeleteInBackground()
		{
			// Begin fires on the caller's thread, while End and Finished later fire on the
			// worker's thread.
			OnProjectDeleteBegin();

			workerThread = new BackgroundWorker();
			workerThread.DoWork += DeleteInternal;
			workerThread.RunWorkerAsync();
		}

		#endregion

		#region DeleteInternal

		private void DeleteInternal(object sender, DoWorkEventArgs e)
		{
			try
			{
				ReadDirectory(projectPath);
				Int32 i = 0;
				foreach (String file in filenames)
				{
					File.Delete(file);
					// Integer division gives, for 3 files, 33, 66 and then 100, so the last report
					// is always 100; with no files the loop never runs and nothing is divided.
					ProgressChanged(this, new ProgressChangedEventArgs((100 * (++i)) / filenames.Count, null));
				}
				// The recursive delete removes the subdirectories left empty by the file loop.
				Directory.Delete(projectPath, true);
			}
			catch (Exception ex)
			{
				Log.WriteException("Error deleting project", "InternalError", "ProjectDeleter", ex);
				// Stored so Finished handlers can inspect the failure through the Deleter they
				// receive.
				Exception = ex;
			}
			finally
			{
				// Runs even after an exception, so listeners are always told the work ended.
				OnDeleteFinished();
			}
		}

		private void OnDeleteFinished()
		{
			OnProjectDeleteEnd();
			OnFinished();
		}

		#endregion

		#region Delete

		public void Delete()
		{
			OnProjectDeleteBegin();

			try
			{
				ReadDirectory(projectPath);
				int i = 0;
				foreach (String file in filenames)
				{
					File.Delete(file);
					ProgressChanged(this, new ProgressChangedEventArgs((100 * (++i)) / filenames.Count, null));
				}
				Directory.Delete(projectPath, true);
			}
			catch (Exception ex)
			{
				Log.WriteException("Error deleting project", "InternalError", "ProjectDeleter", ex);
				Exception = ex;
			}
			finally
			{
				OnProjectDeleteEnd();
				OnFinished();
			}
		}
		#endregion

		#region ReadDirectory

		/// <summary>
		/// Adds a directory's own files before descending into its subdirectories, depth first.
		/// </summary>
		private void ReadDirectory(String targetDirectory)
		{
			String[] files = Directory.GetFiles(targetDirectory);
			foreach (String file in files)
				filenames.Add(file);

			String[] directories = Directory.GetDirectories(targetDirectory);
			foreach (String directory in directories)
				ReadDirectory(directory);
		}

		#endregion

		#region Dispose

		/// <summary>
		/// Only the background path creates a worker, so after Delete there is nothing to release
		/// here.
		/// </summary>
		public void Dispose()
		{
			if (workerThread!=null)
			{
				workerThread.Dispose();
				workerThread = null;
			}
		}
		#endregion

		#region Properties
		public Exception Exception
		{
			get;
			private set;
		}

		#endregion

		#region Members

		BackgroundWorker workerThread;
		String projectPath;
		readonly IProjectSettings projectSettings;
		List<String> filenames;

		#endregion

	}	// class ProjectDeleter

	/// <summary>
	/// Carries the finished deleter so a handler can read its Exception.
	/// </summary>
	class ProjectDeleterFinishedEventArgs : EventArgs
	{
		public ProjectDeleterFinishedEventArgs(ProjectDeleter deleter)
		{
			Deleter = deleter;
		}

		public ProjectDeleter Deleter
		{
			get;
			private set;
		}
	}	// class ProjectDeleterFinishedEventArgs

}	// namespace Rendario.Applications.Perseus.ProjectManager
