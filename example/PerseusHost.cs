/*
 * Everything is set up in one constructor, in this order. It creates the data folder and a
 * configuration read from and saved to Settings.xml there. It registers service instances in the
 * static MapsServices registry and builds a PerseusApplication around the plugin and the manager
 * objects. It creates and initializes a ProjectService on that application, then attaches the
 * watchers to the same application object. Dispose shuts down in reverse: it disposes the project
 * service first, then writes the settings, including the project history, back to the file.
 */
using System;
using System.IO;
using Maps.Common.Services;
using Maps.Common.Services.Logging;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogFactoryService;
using Maps.Plugins.Interfaces.Services.DialogService;
using Rendario.Applications.Common.Services.PerformanceLoggingService;
using Rendario.Applications.Perseus.HolderManager;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.ProjectManager;

namespace Rendario.Applications.Perseus.Example
{
    /// <summary>
    /// Does the host application's part, and no more: builds the stand-in application and services, registers
    /// them, and starts the project manager's own parts on settings and projects kept in one data folder.
    /// </summary>
    public sealed class PerseusHost : IDisposable
    {
        public const string SettingsFileName = "Settings.xml";
        public static readonly Version ApplicationVersion = new Version(3, 40, 0, 0);
        /// <summary>
        /// This is the Guid of the only holder type the host registers. Program creates new
        /// projects with it, and the holder manager returns null for any other Guid.
        /// </summary>
        public static readonly Guid HolderTypeGuid = new Guid("0b6c3d7e-51a2-4f8e-9d3c-7a1e5f2b8c40");
        public static readonly Guid MicroscopePluginGuid = new Guid("8e2d4a61-93b7-4c0f-a5e8-1d6b9f3c2a77");

        public PerseusHost(string dataFolder) : this(dataFolder, Console.In, Console.Out)
        {
        }

        /// <param name="input">Where the dialogs read the user's answers.</param>
        /// <param name="output">Where the dialogs write.</param>
        public PerseusHost(string dataFolder, TextReader input, TextWriter output)
        {
            // This creates the folder and any missing parents, and does nothing if the folder
            // already exists. Dispose later writes Settings.xml here with File.Create, which would
            // fail if the folder did not exist.
            Directory.CreateDirectory(dataFolder);
            // Settings found in an existing Settings.xml win. These defaults fill in only the
            // setting types the file lacks, so a ProjectDataFolder saved by an earlier run is kept
            // even when dataFolder now differs.
            Configuration = new ConfigurationService(Path.Combine(dataFolder, SettingsFileName),
                new ProjectSettings
                {
                    ProjectDataFolder = dataFolder,
                    DefaultProjectDataFolder = dataFolder,
                    ProjectDataFilename = "Project.xml",
                    ProjectLaunchFilename = "Project.launch"
                },
                new ProjectHistory());

            var logging = new ConsoleLoggingService();
            MapsServices.Register<ILoggingService>(logging);
            MapsServices.Register<IAdapterLoggingService>(logging);
            MapsServices.Register<IPerformanceLoggingService>(new PerformanceLoggingService());
            MapsServices.Register<IConfigurationService>(Configuration);
            MapsServices.Register<IDispatcherService>(new DispatcherService());
            MapsServices.Register<IProjectAutoSaveService>(new ProjectAutoSaveService());
            MapsServices.Register<IHolderManagerService>(new HolderManagerService(new HolderDefinition(HolderTypeGuid, "Standard slide holder")));
            // The dialogs read their answers from input, so a caller can script the yes/no answers
            // with a StringReader instead of the console.
            MapsServices.Register<IDialogService>(new ConsoleDialogService(input, output));
            MapsServices.Register<IDialogFactoryService>(new ConsoleDialogFactoryService(output));
            MapsServices.Register<ILayersManagerService>(new LayersManagerService());

            var plugins = new PluginContainer();
            plugins.Register(Plugin.PluginGuid, Plugin, Plugin);
            // Plugin, ImagePyramidManager and StitchManager come from property initializers, which
            // run before this constructor body, so they are already set here.
            Application = new PerseusApplication
            {
                ServiceContainer = new MapsServiceContainer(),
                PluginContainer = plugins,
                ActiveMicroscopeManager = new MicroscopeManager("Stand-in microscope", new Version(1, 0, 0, 0), MicroscopePluginGuid),
                ImagePyramidManager = ImagePyramidManager,
                StitchManager = StitchManager
            };

            HistogramService = new HistogramService();
            MapsServices.Register<IHistogramService>(HistogramService);
            ProjectService = new ProjectService(ApplicationVersion, Application);
            MapsServices.Register<IProjectService>(ProjectService);
            // Initialize runs only after IProjectService is registered. ImagePyramidManager and
            // StitchManager look it up through MapsServices when their log location changes.
            ProjectService.Initialize();

            ProjectWatcher = new ProjectWatcher();
            // PerseusApplication is a class, so this sets the watcher on the same object the
            // ProjectService was given above.
            Application.ProjectWatcher = ProjectWatcher;
            DirectoryWatcher = new ProjectDirectoryWatcher(StitchManager, ImagePyramidManager, ProjectWatcher);
        }

        public ConfigurationService Configuration { get; private set; }
        public PerseusApplication Application { get; private set; }
        public ProjectContentPlugin Plugin { get; } = new ProjectContentPlugin();
        public ImagePyramidManager ImagePyramidManager { get; } = new ImagePyramidManager();
        public StitchManager StitchManager { get; } = new StitchManager();
        public HistogramService HistogramService { get; private set; }
        public ProjectService ProjectService { get; private set; }
        public ProjectWatcher ProjectWatcher { get; private set; }
        public ProjectDirectoryWatcher DirectoryWatcher { get; private set; }

        /// <summary>
        /// The history is fetched from the configuration on each access. Changes to its Projects
        /// list reach Settings.xml when Dispose saves.
        /// </summary>
        public IProjectHistory History => Configuration.GetSettings<IProjectHistory>();

        /// <summary>Stops: disposes the project service (the open project's lock goes) and saves the settings.</summary>
        public void Dispose()
        {
            ProjectService.Dispose();
            // Saving comes after the project service is disposed, so history changes made while
            // the project closes are included. If that Dispose throws, nothing is saved.
            Configuration.Save();
        }
    }
}
