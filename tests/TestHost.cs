using System;
using System.IO;
using System.Threading;
using Rendario.Applications.Perseus.Example;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.ProjectManager;
using Xunit;

// The host registers its services in one static registry, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Rendario.Applications.Perseus.Tests
{
    /// <summary>Starts the example's host on a new data folder, with the dialogs' answers given.</summary>
    public sealed class TestHost : IDisposable
    {
        public TestHost(string answers = "")
        {
            DataFolder = Path.Combine(Path.GetTempPath(), "perseus-tests", Guid.NewGuid().ToString("N"));
            Host = new PerseusHost(DataFolder, new StringReader(answers), TextWriter.Synchronized(Output));
        }

        public string DataFolder { get; private set; }
        public PerseusHost Host { get; private set; }
        public StringWriter Output { get; } = new StringWriter();
        public ProjectService Projects => Host.ProjectService;

        public PerseusProject Create(string name)
        {
            return Projects.NewProject(name, "Description of " + name, PerseusHost.HolderTypeGuid);
        }

        public static string DataFile(string projectFolder) => Path.Combine(projectFolder, "Project.xml");
        public static string LockFile(string projectFolder) => DataFile(projectFolder) + ".lock";

        /// <summary>Opens the project in the background and waits for ProjectLoadInBackgroundFinished.</summary>
        public Exception LoadInBackground(string projectFolder)
        {
            return InBackground(() => Projects.LoadProjectInBackground(projectFolder));
        }

        /// <summary>Starts a background load or import and waits for ProjectLoadInBackgroundFinished.</summary>
        public Exception InBackground(Action start)
        {
            Exception error = null;
            using (var finished = new ManualResetEventSlim())
            {
                EventHandler<Interfaces.ProjectLoadInBackgroundFinishedEventArgs> onFinished = (sender, e) =>
                {
                    error = e.Exception;
                    finished.Set();
                };
                Projects.ProjectLoadInBackgroundFinished += onFinished;
                try
                {
                    start();
                    Assert.True(finished.Wait(TimeSpan.FromSeconds(30)), "the background load did not finish");
                }
                finally
                {
                    Projects.ProjectLoadInBackgroundFinished -= onFinished;
                }
            }
            return error;
        }

        /// <summary>Stops the host and starts it again on the same data folder.</summary>
        public void Restart()
        {
            Host.Dispose();
            Host = new PerseusHost(DataFolder, new StringReader(string.Empty), TextWriter.Synchronized(Output));
        }

        public void Dispose()
        {
            Host.Dispose();
            if (Directory.Exists(DataFolder))
                Directory.Delete(DataFolder, true);
        }
    }
}
