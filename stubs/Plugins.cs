// Stand-in for the host's plug-in container and for one plug-in: the container holds plug-in factories and
// their services; the plug-in saves a small file into the project folder with content taken from the project
// (its name) and reads it back on load, reporting its activity and progress to the handler.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Project;

namespace Rendario.Applications.Perseus.Interfaces
{
    public class PluginContainer : IPluginContainer
    {
        private readonly Dictionary<Guid, IPluginFactory> plugins = new Dictionary<Guid, IPluginFactory>();
        private readonly List<object> services = new List<object>();

        public void Register(Guid pluginGuid, IPluginFactory plugin, params object[] pluginServices)
        {
            plugins[pluginGuid] = plugin;
            services.AddRange(pluginServices);
        }

        public IEnumerable<T> GetServices<T>()
        {
            return services.OfType<T>().ToList();
        }

        public IPluginFactory GetPlugin(Guid pluginGuid)
        {
            return plugins[pluginGuid];
        }
    }

    public class ProjectContentPlugin : IPluginFactory, IProjectSaving, IProjectLoading
    {
        public const string ContentFileName = "ProjectContent.txt";

        public Guid PluginGuid { get; } = new Guid("3f0e8a55-6d1b-4c52-9a43-2b7c0c1f9e10");
        public string DisplayName => "Project content";

        /// <summary>What the last load read; null when the project holds no content file.</summary>
        public string LoadedContent { get; private set; }

        public void SaveProject(IProjectAdapter project, IProgressHandler progressHandler)
        {
            progressHandler.CurrentActivity = "Saving project content";
            progressHandler.Progress = 0.0;
            File.WriteAllText(Path.Combine(project.FileSystemLocation, ContentFileName), project.DisplayName);
            progressHandler.Progress = 1.0;
        }

        public void LoadProject(IProjectAdapter project, IProgressHandler progressHandler)
        {
            progressHandler.CurrentActivity = "Loading project content";
            progressHandler.Progress = 0.0;
            string path = Path.Combine(project.FileSystemLocation, ContentFileName);
            LoadedContent = File.Exists(path) ? File.ReadAllText(path) : null;
            progressHandler.Progress = 1.0;
        }
    }
}
