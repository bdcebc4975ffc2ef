/*
 * Runs the host once from the command line and turns the project service's background load into a
 * blocking call. It subscribes to the finished event, starts the load and waits on a
 * ManualResetEventSlim. It then carries on with either the loaded project or a newly created one.
 */
using System;
using System.Linq;
using System.Threading;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.Example
{
    public static class Program
    {
        /// <summary>
        /// Starts the host with settings and projects in the data folder, opens the named project from the
        /// history (in the background) or creates it, saves it, prints it and the history, and stops.
        /// </summary>
        public static int Main(string[] args)
        {
            // Exit codes are 2 for wrong usage, 1 when a known project fails to open, and 0
            // otherwise.
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: Example <data folder> <project name>");
                return 2;
            }

            // The using block disposes the host on every return inside it, so the settings are
            // saved even when opening the project fails.
            using (var host = new PerseusHost(args[0]))
            {
                // The display name is matched exactly and case-sensitively. If several history
                // entries share the name, the first one wins.
                ProjectInfo known = host.History.Projects.FirstOrDefault(info => info.DisplayName == args[1]);
                if (known != null)
                {
                    Exception error = null;
                    using (var finished = new ManualResetEventSlim())
                    {
                        // The handler is subscribed before the load starts, so a quick finish
                        // cannot be missed. It keeps the exception and releases the Wait below.
                        host.ProjectService.ProjectLoadInBackgroundFinished += (sender, e) =>
                        {
                            error = e.Exception;
                            finished.Set();
                        };
                        Console.WriteLine("Opening " + known.FileSystemLocation);
                        host.ProjectService.LoadProjectInBackground(known.FileSystemLocation);
                        finished.Wait();
                    }
                    if (error != null)
                    {
                        Console.Error.WriteLine("Cannot open the project: " + error.Message);
                        return 1;
                    }
                }
                else
                {
                    Console.WriteLine("Creating " + args[1]);
                    host.ProjectService.NewProject(args[1], string.Empty, PerseusHost.HolderTypeGuid);
                }

                host.ProjectService.SaveProject(false);
                PerseusProject project = host.ProjectService.CurrentProject;
                Console.WriteLine("Project: " + project.DisplayName);
                Console.WriteLine("Folder:  " + project.FileSystemLocation);
                Console.WriteLine("Guid:    " + project.Guid);
                Console.WriteLine("History:");
                foreach (ProjectInfo info in host.History.Projects)
                    Console.WriteLine("  " + info.DisplayName + "  " + info.Guid + "  " + info.FileSystemLocation + "  " + info.LastAccess.ToString("s"));
            }
            return 0;
        }
    }
}
