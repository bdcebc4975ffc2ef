/*
 * Manages the application's single current project. It creates project folders and reads project
 * files, either synchronously or through a background reader. It saves projects through a temp
 * file that replaces the data file, keeping the previous copy as a backup, and it deletes
 * projects. Every switch of the current project goes through the CurrentProject setter, which
 * swaps the timestamped lock file, adds an opened record to the project's history and raises the
 * changing and changed events. A project history from the configuration service lists known
 * projects; it is reordered, updated and pruned as projects are opened, renamed or deleted, and
 * list updates are raised on the dispatcher thread. Initialize must run after construction and
 * before any member that builds project paths or touches the history.
 */
using System;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Runtime.Serialization;
using System.Windows.Media;
using System.Collections.Generic;
using Rendario.Applications.Common;
using Maps.Common.Utils;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.ProjectManager.Properties;
using Rendario.Applications.Perseus.HolderManager;
using Maps.Common.Services;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Data;
using Maps.Plugins.Interfaces.Project;
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Common.Services.PerformanceLoggingService;
using Maps.Plugins.Interfaces.Services.DialogFactoryService;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.Interfaces.Services.DialogService;
using System.Threading;

namespace Rendario.Applications.Perseus.ProjectManager
{
    public class ProjectService : IProjectServiceInternal, IProjectService, IDisposable
    {
        #region private members

        /// <summary>
        /// Exclusive upper bound on the combined data folder and project name length, checked by
        /// IsProjectPathLengthInLimit; MaxPathLength exposes the same value.
        /// </summary>
        private const int MAXPATHLENGTH = 150;
        private readonly Version applicationVersion;
        private readonly IPerseusApplication application;
        private IProjectSettings projectSettings;
        private IProjectHistory projectHistory;
        private ProjectReader projectReader;
        private ProjectLocker projectLocker;
        private PerseusProject currentProject;
        /// <summary>
        /// Timing log started by OnProjectLoadBegin and closed by OnProjectLoadEnd, so for a
        /// background load it spans from the first event to the cleanup on the dispatcher thread.
        /// </summary>
        private IPerformanceLog projectLoadPerfLog;

        /// <summary>
        /// Appended to the project data file path to name the copy that the latest SaveProject
        /// displaced, so exactly one previous version sits beside the data file.
        /// </summary>
        public static readonly string ProjectBackupSuffix = ".backup";
        public int MaxPathLength { get; } = MAXPATHLENGTH;
        /// <summary>
        /// These service properties look up MapsServices on every access instead of caching, so
        /// each use gets whatever instance is registered at that moment.
        /// </summary>
        private IHistogramService histogramService
        {
            get { return MapsServices.GetService<IHistogramService>(); }
        }
        private IHolderManagerService holderManagerService
        {
            get { return MapsServices.GetService<IHolderManagerService>(); }
        }
        // provides thread switching operations
        private IDispatcherService dispatcherService
        {
            get { return MapsServices.GetService<IDispatcherService>(); }
        }

        private IProjectAutoSaveService projectAutoSaveService
        {
            get {return MapsServices.GetService<IProjectAutoSaveService>(); }
        }

        #endregion

        #region constructors and initializers

        /// <summary>
        /// Chains to the single-argument constructor, then records the version stamped onto new
        /// projects, opened records and reloaded projects; with the other overload alone it stays
        /// null.
        /// </summary>
        public ProjectService(Version applicationVersion, IPerseusApplication application) : this(application)
        {
            this.applicationVersion = applicationVersion;
        }

        /// <summary>
        /// Only stores the application and creates the locker; projectSettings and projectHistory
        /// stay null until Initialize runs.
        /// </summary>
        public ProjectService(IPerseusApplication application)
        {
            this.application = application;
            projectLocker = new ProjectLocker(this);
            
        }

        /// <summary>
        /// Loads the project settings and history from configuration, then clears stale lock files
        /// for every project in the history.
        /// </summary>
        public void Initialize()
        {
            IConfigurationService configurationService = MapsServices.GetService<IConfigurationService>();
            projectSettings = configurationService.GetSettings<IProjectSettings>();
            projectHistory = configurationService.GetSettings<IProjectHistory>();
            ReleaseProjectLocks();
        }

        #endregion


        #region private helper functions

        // Properties


        private IDialogService DialogService
        {
            // Resolved from the application's own service container, not from MapsServices like
            // the other services.
            get { return application.ServiceContainer.GetService<IDialogService>(); }
        }

        /// <summary>
        /// Builds the path of a project's data file inside its folder; lock file and backup names
        /// are derived from this path by appending suffixes.
        /// </summary>
        private string FinalProjectPath(string path)
        {
            return Path.Combine(path, projectSettings.ProjectDataFilename);
        }

        /// <summary>
        /// Appends an opened record to the current project; it runs inside the CurrentProject
        /// setter, so every switch to a project is logged in that project's History.
        /// </summary>
        private void UpdatePlatformHistory()
        {
            if (application != null && CurrentProject != null)
            {
                // Say we've opened this project (so that history is accurate)
                IMicroscopeManager activeMicroscopeManager = application.ActiveMicroscopeManager;
                Guid pluginGuid = activeMicroscopeManager == null ? Guid.Empty : activeMicroscopeManager.PluginGuid;
                string microscopeModel = activeMicroscopeManager == null ? string.Empty : activeMicroscopeManager.MicroscopeModel;
                Version microscopeVersion = activeMicroscopeManager == null ? new Version(0, 0, 0, 0) : activeMicroscopeManager.MicroscopeVersion;

                ProjectOpenedRecord projectOpenedRecord =
                    new ProjectOpenedRecord
                    {
                        ApplicationVersion = this.applicationVersion,
                        ComputerName = Environment.MachineName,
                        PluginGuid = pluginGuid,
                        MicroscopeModel = microscopeModel,
                        MicroscopeVersion = microscopeVersion,
                        DateTime = DateTime.Now
                    };

                CurrentProject.History.Add(projectOpenedRecord);
            }
        }

        private void ReleaseProjectLocks()
        {
            // ToArray iterates over a snapshot of the history. Locks younger than 30 seconds or
            // belonging to the current project survive, and the out result is discarded.
            foreach (ProjectInfo projectInfo in projectHistory.Projects.ToArray())
            {
                bool projectLocked;
                TryReleaseProjecLock(projectInfo.Guid, out projectLocked);
            }
        }

        #endregion


        #region Project Management

        public PerseusProject CurrentProject
        {
            get
            {
                return currentProject;
            }

            set
            {
                // Assigning the project that is already current does nothing: no events fire and
                // the lock file is not rewritten.
                if (currentProject != value)
                {
                    // The autosave suspension wraps the whole switch. The locker is paused from
                    // before the changing event until the finally block, so it resumes even if an
                    // event handler throws.
                    using (projectAutoSaveService.SuspendProjectAutoSave("Changing project"))
                    {
                        projectLocker.Suspend();
                        try
                        {
                            // Changing fires before anything is altered, so handlers still see the
                            // old project as CurrentProject.
                            OnCurrentProjectChanging(currentProject, value);
                            PerseusProject previousProject = currentProject;
                            if (currentProject != null)
                            {
                                currentProject.PropertyChanged -= currentProject_PropertyChanged;
                            }

                            // DeleteLockFile reads CurrentProject, so it must run before the
                            // assignment to remove the old project's lock; CreateOrUpdateLockFile
                            // then writes the lock for the new one.
                            DeleteLockFile();
                            currentProject = value;
                            CreateOrUpdateLockFile();
                            // The opened record is added before the changed events, so handlers
                            // already find it in the new project's History.
                            UpdatePlatformHistory();

                            OnCurrentProjectChanged(previousProject, currentProject);
                            if (currentProject != null)
                            {
                                // This subscription mirrors Description changes on the current
                                // project into the project history.
                                currentProject.PropertyChanged += currentProject_PropertyChanged;
                            }

                            // Service log locations are moved only after the changed events, once
                            // currentProject holds the new value.
                            application.ImagePyramidManager.ChangeServiceLogLocation();
                            application.StitchManager.ChangeServiceLogLocation();
                        }
                        finally
                        {
                            projectLocker.Resume();
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Uses the data file path plus .lock; nothing happens when there is no current project or
        /// no lock file.
        /// </summary>
        private void DeleteLockFile()
        {
            if (CurrentProject != null)
            {
                string finalPath = FinalProjectPath(CurrentProject.FileSystemLocation);
                string lockPath = finalPath + ".lock";

                if (File.Exists(lockPath))
                {
                    Log.Info("Removing lock file " + lockPath + ".");
                    File.Delete(lockPath);
                }
            }
        }

        /// <summary>
        /// Reports only whether a lock file exists, regardless of its age, for a project found in
        /// the history; an unknown Guid throws ArgumentException.
        /// </summary>
        public bool IsProjectLocked(Guid projectGuid)
        {
            ProjectInfo projectInfo = projectHistory.Projects.FirstOrDefault(pi => pi.Guid == projectGuid);
            if (projectInfo == null)
            {
                throw new ArgumentException(string.Format("Project not found: {0}", projectGuid));
            }

            string finalPath = FinalProjectPath(projectInfo.FileSystemLocation);
            string lockPath = finalPath + ".lock";

            return File.Exists(lockPath);
        }

        /// <summary>
        /// Overwrites the lock file with the current time in invariant culture, the format
        /// TryReleaseProjecLock parses back; calling it again refreshes the timestamp.
        /// </summary>
        public void CreateOrUpdateLockFile()
        {
            if (CurrentProject != null)
            {
                string finalPath = FinalProjectPath(CurrentProject.FileSystemLocation);
                string lockPath = finalPath + ".lock";

                using (StreamWriter lockWriter = new StreamWriter(File.Open(lockPath, FileMode.Create)))
                {
                    lockWriter.WriteLine(DateTime.Now.ToString(CultureInfo.InvariantCulture));
                }
            }
        }

        /// <summary>
        /// Deletes a project's lock file when it is stale and reports through projectLocked whether
        /// a lock remains; a Guid missing from the history throws ArgumentException.
        /// </summary>
        public void TryReleaseProjecLock(Guid projectGuid, out bool projectLocked)
        {
            ProjectInfo projectInfo = projectHistory.Projects.FirstOrDefault(pi => pi.Guid == projectGuid);
            if (projectInfo == null)
            {
                throw new ArgumentException(string.Format("Project not found: {0}", projectGuid));
            }

            string finalPath = FinalProjectPath(projectInfo.FileSystemLocation);
            string lockPath = finalPath + ".lock";

            if (File.Exists(lockPath))
            {
                if (projectInfo.Guid != CurrentProject?.Guid) // if this project is currently open, never delete its lock
                {
                    bool deleteLock = false;

                    try
                    {
                        using (StreamReader lockReader = new StreamReader(File.Open(lockPath, FileMode.Open)))
                        {
                            DateTime lockTime;
                            // A lock is stale when its first line does not parse as a time or is
                            // more than 30 seconds old. A lock written at 12:00:00 and checked at
                            // 12:00:45 gives 12:00:30 < 12:00:45, so it is deleted; one checked at
                            // 12:00:20 stays.
                            if (!DateTime.TryParse(lockReader.ReadLine(), CultureInfo.InvariantCulture,
                                        DateTimeStyles.None, out lockTime) ||
                                lockTime.Add(TimeSpan.FromSeconds(30)) < DateTime.Now)
                            {
                                deleteLock = true;
                            }
                        }

                        // The delete comes after the using block has disposed the reader, because
                        // inside the block the lock file is still held open.
                        if (deleteLock)
                        {
                            Log.Info("Removing lock file " + lockPath + ".");
                            File.Delete(lockPath);
                        }
                    }
                    catch
                    {
                    }

                    // Any failure to open, parse or delete is swallowed. The answer is simply
                    // whether the file still exists, so a lock that cannot be opened counts as
                    // locked.
                    projectLocked = File.Exists(lockPath);
                }
                else
                {
                    // The current project's own lock always counts as held and is never touched
                    // here.
                    projectLocked = true;
                }
            }
            else
            {
                projectLocked = false;
            }
        }

        /// <summary>
        /// Only Description changes are pushed to the history entry; every other property change is
        /// ignored.
        /// </summary>
        void currentProject_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Description")
                UpdateProjectHistory(currentProject);
        }

        public event EventHandler<CurrentProjectChangedEventArgs> CurrentProjectChanged;
        /// <summary>
        /// The event is raised after done changing projects.
        /// </summary>
        public event EventHandler<CurrentProjectChangedEventArgs> CurrentProjectPostChanged;
        /// <summary>
        /// Both changed events fire back to back with separate argument objects, so every
        /// CurrentProjectPostChanged subscriber runs after all CurrentProjectChanged subscribers
        /// have returned.
        /// </summary>
        private void OnCurrentProjectChanged(PerseusProject previous, PerseusProject current)
        {
            CurrentProjectChanged?.Invoke(this, new CurrentProjectChangedEventArgs(previous, current));
            CurrentProjectPostChanged?.Invoke(this, new CurrentProjectChangedEventArgs(previous, current));
        }

        public event EventHandler<CurrentProjectChangedEventArgs> CurrentProjectChanging;
        private void OnCurrentProjectChanging(PerseusProject previous, PerseusProject current)
        {
            CurrentProjectChanging?.Invoke(this, new CurrentProjectChangedEventArgs(previous, current));
        }
        public event EventHandler<CurrentProjectWillBeSavedEventArgs> CurrentProjectWillBeSaved;

        /// <summary> Occurs just before the project is actually saved.\n
        /// This can be used by modules to update project files before 
        /// a project save happens.
        /// </summary>
        /// <param name="project"></param>
        /// <param name="quietly"></param>
        private void OnCurrentProjectWillBeSaved(PerseusProject project, bool quietly)
        {
            CurrentProjectWillBeSaved?.Invoke(this, new CurrentProjectWillBeSavedEventArgs(project, quietly));
        }

        public event EventHandler<CurrentProjectHasBeenSavedEventArgs> CurrentProjectHasBeenSaved;

        /// <summary> Occurs at least after a project has been saved.\n
        /// </summary>
        /// <param name="project"></param>
        /// <param name="quietly"></param>
        private void OnCurrentProjectHasBeenSaved(PerseusProject project, bool quietly, bool screenshotToTake)
        {
            CurrentProjectHasBeenSaved?.Invoke(this, new CurrentProjectHasBeenSavedEventArgs(project, quietly, screenshotToTake));
        }

        #region Load Project

        public event EventHandler<ProjectLoadBeginEventArgs> ProjectLoadBegin;
        /// <summary>
        /// Forwards a ProjectReader's events as this service's events; ReadProject attaches these
        /// only for non-quiet reads.
        /// </summary>
        private void ProjectReader_LoadBegin(object sender, ProjectLoadBeginEventArgs e)
        {
            ProjectLoadBegin?.Invoke(this, e);
        }

        /// <summary>
        /// Starts the load timing log before raising ProjectLoadBegin; the background load path
        /// uses this instead of the reader forwarders.
        /// </summary>
        private void OnProjectLoadBegin(string projectPath)
        {
            projectLoadPerfLog = Performance.Log("Project Load");
            ProjectLoadBegin?.Invoke(this, new ProjectLoadBeginEventArgs(projectPath));
        }

        public event EventHandler<ProjectLoadEndEventArgs> ProjectLoadEnd;
        private void ProjectReader_LoadEnd(object sender, ProjectLoadEndEventArgs e)
        {
            ProjectLoadEnd?.Invoke(this, e);
        }

        private void OnProjectLoadEnd(PerseusProject project)
        {
            // Timing is finished and tagged with the project's Guid and display name only when a
            // project is passed; the end event is raised either way.
            if (project != null && projectLoadPerfLog != null)
            {
                projectLoadPerfLog.Parameter = new List<string>() { project.Guid.ToString(), project.DisplayName };
                projectLoadPerfLog.Dispose();
                projectLoadPerfLog = null;
            }
            ProjectLoadEnd?.Invoke(this, new ProjectLoadEndEventArgs(project));
        }

        public event EventHandler<ProjectLoadProgressChangedEventArgs> ProjectLoadProgressChanged;
        private void ProjectReader_ProgressChanged(object sender, ProjectLoadProgressChangedEventArgs e)
        {
            ProjectLoadProgressChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Callers have already scaled the value into the combined 0 to 100 range of reading,
        /// histogram loading and plugin loading.
        /// </summary>
        private void OnProjecLoadProgressChanged(string projectPath, int progressPercentage)
        {
            ProjectLoadProgressChanged?.Invoke(this, new ProjectLoadProgressChangedEventArgs(projectPath, progressPercentage));
        }

        public event EventHandler<EventArgs<string>> ProjectLoadCurrentActivityDescriptionChanged;
        private void OnProjectLoadCurrentActivityDescriptionChanged(string description)
        {
            ProjectLoadCurrentActivityDescriptionChanged?.Invoke(this, new EventArgs<string>(description));
        }

        public event EventHandler<ProjectLoadInBackgroundFinishedEventArgs> ProjectLoadInBackgroundFinished;
        private void OnProjectLoadInBackgroundFinished(Exception ex)
        {
            ProjectLoadInBackgroundFinished?.Invoke(this, new ProjectLoadInBackgroundFinishedEventArgs(ex));
        }
        
        public event EventHandler<EventArgs<string>> ProjectSaveCurrentActivityDescriptionChanged;

        private void OnProjectSaveCurrentActivityDescriptionChanged(string description)
        {
            ProjectSaveCurrentActivityDescriptionChanged?.Invoke(this, new EventArgs<string>(description));
        }

        public event EventHandler ProjectListUpdated;

        /// <summary>
        /// Invoke runs the handlers on the dispatcher thread and blocks until they finish, even
        /// when the history changed on a thread-pool worker such as the background deletion.
        /// </summary>
        private void OnProjectListUpdated()
        {
            dispatcherService.Invoke(new Action(() =>
            {
                ProjectListUpdated?.Invoke(this, new EventArgs());
            }));
        }

        #endregion

        public string ProjectDataFolder
        {
            get
            {
                // Falls back to the default folder when the configured one is missing on disk; the
                // default folder is not checked for existence.
                if (Directory.Exists(projectSettings.ProjectDataFolder))
                {
                    return projectSettings.ProjectDataFolder;
                }
                else
                {
                    return projectSettings.DefaultProjectDataFolder;
                }
            }
        }

        /// <summary>
        /// Creates the project under ProjectDataFolder, makes it current, saves it and adds it to
        /// the front of the history.
        /// </summary>
        public PerseusProject NewProject(string displayName, string description, Guid holderTypeGuid)
        {
            return NewProject(displayName, description, ProjectDataFolder, holderTypeGuid, true, true);
        }

        /// <summary> 
        /// Creates a new project.\n
        /// The project is set as current project and saved to disk.\n
        /// </summary>
        /// <param name="displayName"></param>
        /// <param name="dataFolder"></param>
        /// <param name="holderTypeGuid"></param>
        /// <param name="setAsCurrent"></param>
        /// <param name="addToProjectHistory"></param>
        /// <returns></returns>
        public PerseusProject NewProject(string displayName, string description, string dataFolder, Guid holderTypeGuid, bool setAsCurrent = true,
            bool addToProjectHistory = true)
        {
            // The target folder comes from the data folder and display name; an existing folder is
            // rejected before anything is created or saved.
            string fileSystemLocation = PerseusProject.BuildFileSystemLocation(dataFolder, displayName);
            if (Directory.Exists(fileSystemLocation))
                throw new ArgumentException("Filesystem location \"" + fileSystemLocation + "\" is already used.");

            PerseusProject project = new PerseusProject(dataFolder, displayName)
            {
                Description = description,
                ApplicationVersion = this.applicationVersion
            };

            project.InitializeFileSystemContent();

            //Always save current project before start a new project.
            if (CurrentProject != null && setAsCurrent)
                SaveProject(false);

            // The outgoing project was saved just above, and only when setAsCurrent is true.
            // Folder creation errors are rethrown as ArgumentException with the original message
            // appended; the original exception is not attached.
            try
            {
                //Create project folder and save project data to disk.
                Directory.CreateDirectory(project.FileSystemLocation);
            }
            catch (Exception ex)
            {
                throw new ArgumentException("Cannot create project in location \"" + project.FileSystemLocation + "\". " + ex.Message);
            }

            //Set the holder definition.
            project.HolderDefinition = holderManagerService.GetHolderManager().GetHolderTypeByGuid(holderTypeGuid);

            // Becoming current raises the change events and writes the lock file before the first
            // save. With setAsCurrent false, this method never writes the project file.
            if (setAsCurrent)
            {
                CurrentProject = project;
                SaveProject(false);
            }

            // The entry is inserted at the front without removing other entries that have the same
            // Guid.
            if (addToProjectHistory)
                AddToProjectHistory(project);

            return project;
        }

        /// <summary>
        /// Reads a project synchronously on the calling thread without making it current. A
        /// non-quiet read is refused while a background load holds projectReader and forwards the
        /// reader's begin, end and progress events; a quiet read skips both the check and the
        /// events.
        /// </summary>
        public PerseusProject ReadProject(string path, bool quietly = false)
        {
            if (projectReader != null && quietly == false)
                throw new Exception("Another project is being loaded.");


			// A local reader is used, so the projectReader field that marks a background load is
			// left alone.
			ProjectReader reader = new ProjectReader(path, projectSettings, application.PluginContainer);
            if (quietly == false)
            {
                reader.ProjectLoadBegin += ProjectReader_LoadBegin;
                reader.ProjectLoadEnd += ProjectReader_LoadEnd;

                reader.ProjectLoadProgressChanged += ProjectReader_ProgressChanged;
            }

            reader.Read();

            PerseusProject project = reader.Project;
            // A missing project becomes an exception: a SerializationException maps to "Project
            // format not supported.", while any other reader exception, or none, maps to "Error
            // loading project.".
            if (project == null)
            {
                if (reader.Exception != null)
                {
                    if (reader.Exception is SerializationException)
                        throw new Exception("Project format not supported.", reader.Exception);
                    else
                        throw new Exception("Error loading project.", reader.Exception);
                }
                else
                    throw new Exception("Error loading project.");
            }

            return project;
        }

        /// <summary> Reads the name of the project saved in disk.
        /// Be SURE to call this only when the project is NOT loaded.
        /// </summary>
        /// <param name="path">File path of the project.</param>
        /// <returns>Name of the project saved in disk.</returns>
        public string ReadProjectName(string path)
        {
			// Like the other Read* helpers below, builds a throwaway reader and asks it for one
			// value; a null name is reported as an unsupported format.
			ProjectReader reader = new ProjectReader(path, projectSettings, application.PluginContainer);
			string projectName = reader.ReadProjectName();

            if (projectName == null)
                throw new Exception("Project format not supported.");

            return projectName;
        }

        /// <summary>
        /// Returns the reader's answer as is, with no null check, unlike ReadProjectName.
        /// </summary>
        public Version ReadProjectVersion(string path)
        {
            ProjectReader reader = new ProjectReader(path, projectSettings, application.PluginContainer);
            return reader.ReadProjectVersion();
        }

        public Version ReadLatestVersionUsed(string path)
        {
            ProjectReader reader = new ProjectReader(path, projectSettings, application.PluginContainer);
            return reader.ReadLatestVersionUsed();
        }

        public string ReadProjectDescription(string path)
        {
            ProjectReader reader = new ProjectReader(path, projectSettings, application.PluginContainer);
            return reader.ReadProjectDescription();
        }

        public bool CheckIfContainsVS1TileLayers(string path)
        {
            ProjectReader reader = new ProjectReader(path, projectSettings, application.PluginContainer);
            return reader.CheckIfContainsVS1TileLayers();
        }

        public bool IsProjectPathLengthInLimit(string projectName, string dataFolder)
        {
            // The limit is strict. A 140-character folder without a trailing separator plus a
            // 9-character name gives 150 characters, because Path.Combine adds the separator, so
            // it is out of limit.
            var path = Path.Combine(dataFolder, projectName);
            if (path.Length < MAXPATHLENGTH)
                return true;
            else
                return false;
        }

        /// <summary> Reads the GUID of the project saved in disk.
        /// Be SURE to call this only when the project is NOT loaded.
        /// </summary>
        /// <param name="path">File path of the project.</param>
        /// <returns>GUID of the project.</returns>
        public Guid ReadProjectGuid(string path)
        {
            ProjectReader reader = new ProjectReader(path, projectSettings, application.PluginContainer);
            return reader.ReadProjectGuid();
        }

        /// <summary>
        /// Loads a project from file, makes it the current project and moves it to the top of the
        /// project history.
        /// </summary>
        /// <param name="path"></param>
        public void LoadProject(string path)
        {
            // Synchronous load: saves the outgoing project, reads and initializes the new one,
            // updates the history, switches CurrentProject, then loads plugin content over the
            // full 0 to 100 range.
            try
            {
                if (CurrentProject != null)
                    SaveProject(false);

                Log.Info("Loading project " + path);

                PerseusProject project = ReadProject(path);

                // Call InitializeContent now in the same thread
                project.InitializeContent();

                // The history moves before the switch, so LastAccess is taken from the project's
                // previous opened record, not from the one the setter is about to add.
                MoveToTopInProjectHistory(project);
                CurrentProject = project;
                LoadPluginContent(project);
            }
            catch (Exception ex)
            {
                Log.Error("Error loading project: " + path, ex);

                // Errors are logged with the path; a SerializationException raised directly is
                // wrapped as an unsupported format, and anything else is rethrown unchanged.
                if (ex is SerializationException)
                    throw new Exception("Project format not supported.", ex);
                else
                    throw;
            }
        }

        /// <summary>
        /// Performs the heavy duty work common to both delay upgrade and laod behaviours
        /// </summary>
        private void LoadProjectInBackgroundInternal(string newDisplayName, string projectPath, 
            Action<ProjectReader> delayedAction, bool projectMoved , bool duplicate)
        {
            // A non-null projectReader marks a load in progress. It is cleared only in the
            // finished handler or in the catch below, so a second call before then throws.
            if (projectReader != null)
                throw new Exception("Another project is being loaded or imported.");

            // This suspension ends when the method returns, which can be before the background
            // read finishes; the CurrentProject setter suspends autosave again for the switch
            // itself.
            using (projectAutoSaveService.SuspendProjectAutoSave("Changing project"))
            {
                try
                {
                    // If saving the outgoing project fails, the user decides. Any answer but Yes
                    // ends the call quietly, with no load events and nothing loaded.
                    bool stillOK = true;
                    if (CurrentProject != null)
                    {
                        try
                        {
                            SaveProject(false);
                        }
                        catch (Exception ex)
                        {
                            Log.Error("Exception thrown while saving project " + CurrentProject.DisplayName, ex);
                            if (DialogService.ShowMessage("Error", "Cannot save project " + CurrentProject.DisplayName + ". Do you want to continue?",
                                ButtonPreset.YesNo, DialogIcon.Warning) != Result.Yes)
                            {
                                stillOK = false;
                            }
                        }
                    }
                    if (stillOK)
                    {
                        OnProjectLoadBegin(projectPath);
                        OnProjectLoadCurrentActivityDescriptionChanged(projectPath);

                        Log.Info("Loading project " + projectPath);

						// Kept in the field so the finished handler or the catch block can dispose
						// it, and so that overlapping loads are refused.
						projectReader = new ProjectReader(projectPath, projectSettings, application.PluginContainer);
                        int progressPercentage = 0;
                        EventHandler<ProjectLoadProgressChangedEventArgs> onReaderProgress = null;
                        onReaderProgress = (sender, e) =>
                        {
                            // Reader progress fills the first half of the bar; a reader at 60
                            // percent reports 30.
                            progressPercentage = (int)(e.ProgressPercentage * 0.5);
                            OnProjecLoadProgressChanged(e.ProjectPath, progressPercentage);
                        };

                        EventHandler<ProjectReaderFinishedEventArgs> onFinished = null;
                        // Runs when the reader finishes. Failures here are caught and reported
                        // through ProjectLoadInBackgroundFinished rather than thrown, and the
                        // lambda is async so the histogram work can be awaited.
                        onFinished = async (o, e) =>
                        {
                            Exception exception = e.Reader.Exception;

                            try
                            {
                                // Models can't do all of their necessary work in a thread,
                                // namely anything that interacts with the UI, this has to 
                                // be done on the main thread.
                                if (exception == null)
                                { 
                                    // delayedAction is DelayUpgradeLoad or DelayUpgradeImport, so
                                    // the upgrade is applied before the project is examined below.
                                    delayedAction.Invoke(e.Reader);

                                    PerseusProject newProject = e.Reader.Project;

                                    if (duplicate == true)
                                    {
                                        newProject.Guid = Guid.NewGuid();
                                    }

                                    if (newProject != null)
                                    {
                                        bool needToResaveProject = false;

                                        // imported? 
                                        if (newProject.FileSystemLocation != projectPath || projectMoved)
                                        {
                                            // A project whose stored location differs from the
                                            // path read, or whose folder ImportProjectInBackground
                                            // renamed, is relocated and marked for resave.
                                            newProject.ChangeLocation(projectPath);

                                            needToResaveProject = true;
                                        }

                                        // duplicate
                                        if (!string.IsNullOrEmpty(newDisplayName) && newProject.DisplayName != newDisplayName)
                                        {
                                            newProject.ChangeDisplayName(newDisplayName);

                                            needToResaveProject = true;
                                        }

                                        // Any mismatch with the running application version
                                        // restamps the project and marks it for resave.
                                        if (applicationVersion != newProject.ApplicationVersion)
                                        {
                                            newProject.ApplicationVersion = applicationVersion;
                                            needToResaveProject = true;
                                        }

                                        // Make sure the project is fully loaded before the background load behaviour
                                        newProject.InitializeContent();

                                        // if necessary resave project
                                        if (needToResaveProject == true)
                                        {
                                            // Histograms are serialized before the project is
                                            // written. The two-argument SaveProject keeps fullSave
                                            // true, so plugin content is saved as well.
                                            await histogramService.SerializeContent(newProject);
                                            SaveProject(newProject, false);
                                        }

                                        histogramService.Clear();

                                        // Histogram loading takes the next 30 points above the
                                        // reader's share; starting at 50, a histogram progress of
                                        // 0.5 reports 50 + 15 = 65.
                                        int allotedProgress = 30;
                                        int startingProgress = progressPercentage;

                                        await histogramService.DeserializeContent(newProject, (double progress) =>
                                        {
                                            progressPercentage = startingProgress + (int)(allotedProgress * progress);
                                            OnProjecLoadProgressChanged("Loading image data...", progressPercentage);
                                        });
                                     
                                        // The pixel format check reads the histograms that were
                                        // just deserialized.
                                        FixFormatOfTileLayers(newProject); 

                                        // The history entry moves to the top before the switch.
                                        // Plugin content then gets 20 points on top of the current
                                        // percentage, for example from 80 to 100.
                                        MoveToTopInProjectHistory(newProject);
                                        // UI part of the project loading
                                        dispatcherService.Invoke(new Action(() =>
                                        {
                                            // The switch runs through the dispatcher service, so
                                            // the CurrentProject events and lock handling happen
                                            // on the dispatcher thread.
                                            CurrentProject = newProject;
                                        }));

                                        // Plugins part of the project load
                                        LoadPluginContent(newProject, 0.2, progressPercentage);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.Error("Error loading project: " + projectPath, ex);
                                // The caught error replaces the reader's exception, so the
                                // finished event reports whichever failure ended the load.
                                exception = ex;
                            }
                            finally
                            {
                                // Cleanup runs on the dispatcher thread whatever happened.
                                // Handlers are detached, the reader is disposed and the field is
                                // cleared so a new load can start. ProjectLoadEnd then reports
                                // whatever is current, which is the previous project if loading
                                // failed.
                                dispatcherService.Invoke(new Action(() =>
                                {
                                    // removes the event handlers added below
                                    projectReader.ProjectLoadProgressChanged -= onReaderProgress;
                                    projectReader.Finished -= onFinished;
                                    projectReader.Dispose();
                                    projectReader = null;
                                    // post finish
                                    OnProjectLoadEnd(CurrentProject);
                                    OnProjectLoadInBackgroundFinished(exception);
                                }));
                            }
                        };

                        // Handlers are attached before ReadInBackground starts, so no progress or
                        // finish notification is missed.
                        projectReader.ProjectLoadProgressChanged += onReaderProgress;
                        projectReader.Finished += onFinished;

                        projectReader.ReadInBackground();

                        
                    }
                }
                catch (Exception ex)
                {
                    // Reached only for failures before the background read is under way. The end
                    // event fires, the reader is disposed with its own errors ignored, and the
                    // error is rethrown.
                    OnProjectLoadEnd(CurrentProject);
                    Log.Error("Error loading project: " + projectPath, ex);
                    if (projectReader != null)
                    {
                        try
                        {
                            projectReader.Dispose();
                        }
                        catch { }
                        projectReader = null;
                    }
                    throw;
                }
            }
        }

        /// <summary>
        /// For each tile layer, the first channel that has a histogram decides. An 8-bit layer
        /// whose histogram peaks above 255, for example at 4095, is switched to Gray16. Channels
        /// without a histogram are skipped, and no channel after the deciding one is checked.
        /// </summary>
        private void FixFormatOfTileLayers(PerseusProject project)
        {
            foreach (TileLayer tileLayer in project.AllLayers<TileLayer>(false))
            {
                foreach (var channelDefinition in tileLayer.ChannelDefinitions)
                {
                    IHistogram histogram = histogramService.GetHistogram(channelDefinition.Guid);
                    if (histogram != null)
                    {
                        if (histogram.MaxPixelIntensity > 255 && tileLayer.PixelFormat.BitsPerPixel == 8)
                        {
                            Log.Info("Fixing pixel format of tile layer '" + tileLayer.DisplayName + "'.");
                            tileLayer.PixelFormat = PixelFormats.Gray16;
                            // should be same for all channels
                            break;
                        }
                        else
                            // should be same for all channels
                            break;
                    }
                }
            }
        }

        private void DelayUpgradeLoad(ProjectReader reader)
        {
            reader.UpgradeProject(reader.Project);

            //If project is saved with an application version lower than 3.0.0, then it might have misaligned preview and tile layers.
            // Fixed preview and tile layers corrections happen here, through event behaviour.

            ProjectOpenedRecord record = reader.Project.History.LastOrDefault();
            if (record == null || record.ApplicationVersion < new Version(3, 0, 0, 0))
            {
                application.ProjectWatcher.ProjectChanged += new EventHandler<ProjectChangeEventArgs>(DoFixedLayersCorrection);
            }
        }

        /// <summary>
        /// Same as DelayUpgradeLoad, except the project's location is first set to the path
        /// actually read, so the upgrade works on the imported folder.
        /// </summary>
        private void DelayUpgradeImport(ProjectReader reader)
        {
            PerseusProject project = reader.Project;
            project.FileSystemLocation = reader.ProjectPath;
            reader.UpgradeProject(project);

            //If project is saved with an application version lower than 3.0.0, then it might have misaligned preview and tile layers.
            // Fixed preview and tile layers corrections happen here, through event behaviour.

            ProjectOpenedRecord record = reader.Project.History.LastOrDefault();
            if (record == null || record.ApplicationVersion < new Version(3, 0, 0, 0))
            {
                application.ProjectWatcher.ProjectChanged += new EventHandler<ProjectChangeEventArgs>(DoFixedLayersCorrection);
            }
        }

        /// <summary>
        /// One-shot handler: the finally block unsubscribes it whether or not the correction
        /// succeeds. Removing a newly built delegate works because delegates compare by target and
        /// method.
        /// </summary>
        private void DoFixedLayersCorrection(object sender, ProjectChangeEventArgs e)
        {
            // Disconnect behaviour at first call as triggering the behaviour
            // means that verification of layer groups and layers are complete.
            try
            {
                // Iterates over a copy because groups are deleted from the project during the
                // loop.
                foreach (LayerGroup layerGroup in e.NewProject.LayerGroups.ToList<LayerGroup>())
                {
                    if (layerGroup.DisplayName == "Annotations" && layerGroup != null)
                    {
                        // "Upgrade"
                        ((ILayerPermissionUpgrade)layerGroup).UpgradePermissions();
                    }

                    if (layerGroup.DisplayName == "Preview Layer")
                    {
                        if (layerGroup != null)
                        {
                            // "Upgrade"
                            ((ILayerPermissionUpgrade)layerGroup).UpgradePermissions();
                        }

                        // Preview groups are flattened. Each child group is recreated through the
                        // layers manager, and its layers are made visible, upgraded and moved in.
                        // The old child is deleted, and the new group is renamed and moved with a
                        // null target at index 0. The emptied Preview Layer group is deleted
                        // afterwards.
                        if (layerGroup.Layers.OfType<PreviewLayer>().Any(a => a.DisplayName.EndsWith("Preview Images")))
                        {
                            // Layergroup is in the wrong order
                            ILayersManagerService layersManagerService = MapsServices.GetService<ILayersManagerService>();
                            // ToList copies the children because moving and deleting layers
                            // changes this collection.
                            foreach (LayerGroup childGroup in layerGroup.Layers.OfType<LayerGroup>().ToList<LayerGroup>())
                            {
                                // On upgrade those layers could have been invisible
                                ((ILayerPermissionUpgrade)childGroup).UpgradePermissions();
                                // Layeroup should be moved as well
                                var displayName = childGroup.DisplayName;
                                // The name is captured before the old child is deleted and
                                // assigned again to the new group afterwards.
                                Maps.Plugins.Interfaces.ILayerGroup newGroup = layersManagerService.CreateLayerGroup(displayName, null);

                                foreach (Rendario.Applications.Perseus.Project.ILayer layer in childGroup.Layers.ToList<Rendario.Applications.Perseus.Project.ILayer>())
                                {
                                    // On upgrade those layers could have been invisible
                                    layer.Visible = true;
                                    ((ILayerPermissionUpgrade)layer).UpgradePermissions();
                                    layersManagerService.MoveLayer(layer.CreateAdapter(), newGroup); 
                                }

                                // Remove old LayerGroups
                                layersManagerService.DeleteLayer(childGroup.CreateAdapter());

                                // rename
                                newGroup.DisplayName = displayName;
                                layersManagerService.MoveLayer(newGroup, null, 0);
                            }

                            // Remove old LayerGroup
                            layersManagerService.DeleteLayer(layerGroup.CreateAdapter());
                        }
                    }
                }
            }
            finally
            {
                application.ProjectWatcher.ProjectChanged -= new EventHandler<ProjectChangeEventArgs>(DoFixedLayersCorrection);
            }
        }

        /// <summary>
        /// Loads a project from file and makes it the current project.
        /// </summary>
        /// <param name="path"></param>
        public void LoadProjectInBackground(string path)
        {
            // Plain load: no new display name, no relocation flag, and the project keeps its Guid.
            LoadProjectInBackgroundInternal(null, path, DelayUpgradeLoad, false, false);
        }

        public string GetProjectFolderName(string displayName, string importPath)
        {
            // Sibling folder of importPath named after displayName; importPath C:\Data\Old with
            // name New gives C:\Data\New.
            return Path.Combine(Directory.GetParent(importPath).FullName, displayName);
        }

        public void ImportProjectInBackground(string displayName, string importPath, bool isProjectNew, bool duplicate)
        {
            bool projectMoved = false;
            // Only new or duplicated imports are renamed, and only when the folder name differs
            // from displayName. A failed move is logged, and the import continues from the
            // original path with projectMoved false.
            if (isProjectNew || duplicate)
            {
                string newImportPath = string.Empty;
                try
                {
                    string existingFolderName = new DirectoryInfo(importPath).Name;
                    newImportPath = GetProjectFolderName(displayName, importPath);
                    if (existingFolderName != displayName)
                    {
                        Directory.Move(importPath, newImportPath);
                        importPath = newImportPath;
                        projectMoved = true;
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Error to move duplicate project to new folder.", ex);
                }
            }
            // displayName later renames the loaded project, and duplicate gives it a fresh Guid.
            LoadProjectInBackgroundInternal(displayName, importPath, DelayUpgradeImport, projectMoved, duplicate);
        }

        /// <summary>
        /// Copys a project to another location
        /// </summary>
        /// <param name="sourceDirectory"></param>
        /// <param name="targetDirectory"></param>
        public void CopyProjectToAnotherLocation(string sourceDirectory, string targetDirectory)
        {
            //Now Create all of the directories
            Directory.CreateDirectory(targetDirectory);
            // Target paths come from string replacement, so every occurrence of sourceDirectory in
            // a path is swapped. Directories are created before files so each copy has a
            // destination, and existing files are overwritten.
            foreach (string dirPath in Directory.GetDirectories(sourceDirectory, "*",
                SearchOption.AllDirectories))
                Directory.CreateDirectory(dirPath.Replace(sourceDirectory, targetDirectory));

            //Copy all the files & Replaces any files with the same name
            foreach (string newPath in Directory.GetFiles(sourceDirectory, "*.*",
                SearchOption.AllDirectories))
                File.Copy(newPath, newPath.Replace(sourceDirectory, targetDirectory), true);

            // Copies keep the source attributes, so read-only flags are cleared afterwards.
            RemoveAllReadOnlyAttributes(targetDirectory);
        }

        /// <summary>
        /// Recursively resets every file and directory, depth first, to FileAttributes.Normal,
        /// which clears hidden and system flags too, not only read-only.
        /// </summary>
        private void RemoveAllReadOnlyAttributes(string projectDirectory)
        {
            DirectoryInfo directoryInfo = new DirectoryInfo(projectDirectory);
            DirectoryInfo[] directories = directoryInfo.GetDirectories();
            foreach (DirectoryInfo directory in directories)
            {
                RemoveAllReadOnlyAttributes(directory.FullName);
            }
            FileInfo[] filesInfo = directoryInfo.GetFiles();
            foreach (FileInfo file in filesInfo)
            {
                file.Attributes = FileAttributes.Normal;
            }
            directoryInfo.Attributes = FileAttributes.Normal;
        }

        /// <summary>
        /// Runs every IProjectLoading plugin in turn with one shared progress handler. Each plugin
        /// gets an equal slice of progressSlotRatio times 100 points above percentageBase. With
        /// ratio 0.2, base 80 and two plugins, each slice is 10: the first plugin at 0.5 reports 85
        /// and the second at 1.0 reports 100.
        /// </summary>
        private void LoadPluginContent(PerseusProject project, double progressSlotRatio = 1.0, int percentageBase = 0)
        {
            IEnumerable<IProjectLoading> projectLoadings = application.PluginContainer.GetServices<IProjectLoading>();

            // Count the overall number of projectLoadings, so that we can determine how
            // much each one contributes to the total progress.
            int pluginLoadingCount = 0;
            // Counting enumerates the services once; the loop below asks the container for them
            // again.
            if (projectLoadings != null)
            {
                foreach (IProjectLoading _ in projectLoadings)
                    ++pluginLoadingCount;
            }

            // We don't need to do anything if there aren't any plugins with project loading...
            if (pluginLoadingCount > 0)
            {
                EventHandler<EventArgs<string>> currentActivityChanged = (object o, EventArgs<string> e) =>
                         {
                             OnProjectLoadCurrentActivityDescriptionChanged(e.Data);
                         };


                EventHandler<EventArgs<double>> progressChanged = (object o, EventArgs<double> e) =>
                {
                    // The lambda captures the percentageBase variable itself, so the increments in
                    // the loop shift each plugin's reports onto its own slice.
                    OnProjecLoadProgressChanged(project.FileSystemLocation, percentageBase + (int)(e.Data * progressSlotRatio * 100.0 / pluginLoadingCount));
                };

                var projectWrapper = project.CreateAdapter();

                ProgressDescriptorHandler progressHandler = new ProgressDescriptorHandler();
                progressHandler.ProgressChanged += progressChanged;
                progressHandler.CurrentActivityChanged += currentActivityChanged;

                try
                {
                    foreach (IProjectLoading pl in application.PluginContainer.GetServices<IProjectLoading>())
                    {
                        IPluginFactory plugin = application.PluginContainer.GetPlugin(pl.PluginGuid);
                        OnProjectLoadCurrentActivityDescriptionChanged(@"Loading plugin " + plugin.DisplayName + " content...");
                        pl.LoadProject(projectWrapper, progressHandler);
                        // Truncation to int can leave the final sum below the slot; three plugins
                        // with ratio 1.0 advance 33 each and end at 99.
                        percentageBase += (int)(progressSlotRatio * 100.0 / pluginLoadingCount);
                    }
                }
                finally
                {
                    progressHandler.ProgressChanged -= progressChanged;
                    progressHandler.CurrentActivityChanged -= currentActivityChanged;
                }
            }
            else
            {
                // Without plugins the whole slot is reported at once; base 80 with ratio 0.2 jumps
                // straight to 100.
                OnProjecLoadProgressChanged(project.FileSystemLocation, percentageBase + (int)(progressSlotRatio * 100.0));
            }
        }

        /// <summary>
        /// Saves the current project including plugin content. HasBeenSaved is raised from the
        /// finally block, so it fires even when saving throws.
        /// </summary>
        public void SaveProject(bool quietly, bool screenshotToTake = true)
        {
            if (CurrentProject == null)
                throw new NullReferenceException("CurrentProject is null");

            if (CurrentProject.FileSystemLocation == null)
                throw new ArgumentNullException("path");

            try
            {
                // Track project saving in logging service
                using (IPerformanceLog projectSavePerformanceLog = Performance.Log("ProjectSave", CurrentProject.Guid.ToString(), CurrentProject.DisplayName))
                {
                    // Should be able to save our project quickly, so if we write a save log, a 
                    // a user has an immediate explanation as to why they're waiting for it.
                    projectSavePerformanceLog.LogAsWarningWhenLongerThan = TimeSpan.FromSeconds(2.0);
                    // Together with the two-second threshold, the performance log is written only
                    // for saves that run longer than that.
                    projectSavePerformanceLog.LogOnlyWarning = true;
                    OnCurrentProjectWillBeSaved(CurrentProject, quietly);
                    SaveProject(CurrentProject, quietly, true);
                }
            }
            finally
            {
                OnCurrentProjectHasBeenSaved(CurrentProject, quietly, screenshotToTake);
            }
        }

        /// <summary>
        /// Serializes to a temp file and moves the old data file to the backup path. It then moves
        /// the temp file into place and creates the launch file if it is missing. A full save then
        /// runs plugin saving.
        /// </summary>
        public void SaveProject(PerseusProject project, bool quietly, bool fullSave = true)
        {
            using (projectAutoSaveService.SuspendProjectAutoSave("Saving Project"))
            {
                if (project == null)
                    throw new NullReferenceException("Project is null");

                if (project.FileSystemLocation == null)
                    throw new ArgumentNullException("path");

                // Saving really needs to happen in a temp file first 
                // to guard against unexpected application shutdown, 
                // a crash, and in general data serialization issues.
                // The old project is never overwritten; the newly
                // saved temp file is moved in place afterwards.
                string tempFilePath = Path.GetTempFileName();
                string finalPath = FinalProjectPath(project.FileSystemLocation);
                string backupPath = finalPath + ProjectBackupSuffix;
                string finalLaunchFilename = FinalLaunchProjectPath(project);

                try
                {
                    // Saves entering this method are serialized by locking projectHistory,
                    // including plugin saving.
                    lock (projectHistory)
                    {
                        using (FileStream projectFile = new FileStream(tempFilePath, FileMode.Create, FileAccess.Write))
                        {
                            Maps.Common.Utils.DataContractSerializer.Serialize(projectFile, project, false);
                            projectFile.Flush();
                            // The stream is closed before the moves because the temp file cannot
                            // be moved while it is still open.
                            projectFile.Close();

                            // File.Move fails when the destination exists, so the old backup is
                            // deleted and the data file moved aside before the temp file takes its
                            // place; at most one backup is kept.
                            if (File.Exists(backupPath))
                                File.Delete(backupPath);

                            // the backup can be used to recover from a failed project update
                            if (File.Exists(finalPath))
                                File.Move(finalPath, backupPath); // turn current project into backup
                            File.Move(tempFilePath, finalPath); // move temp to final

                            // The launch file is created empty once and never rewritten.
                            if (!File.Exists(finalLaunchFilename))
                                File.Create(finalLaunchFilename).Close();
                        }

                        // Plugin saving runs after the data file is in place. An exception from it
                        // still propagates, leaving the new data file and the backup as they are.
                        if (fullSave == true)
                            SavePluginContent(project, 0.5, 0, false);
                    }
                }
                catch (UnauthorizedAccessException ex)
                {
                    Log.Error("Error saving project file", ex);
                    // In the offline viewer, access errors are only logged and the save returns
                    // normally; elsewhere they are rethrown with a read-only hint.
                    if (!application.PerseusApplicationInfo.IsOfflineViewer)
                        throw new UnauthorizedAccessException(ex.Message + " \nCheck project path to make sure it's not read-only.", ex);
                }
                catch (Exception ex)
                {
                    Log.Error("Error saving project file", ex);
                    throw;
                }
                finally
                {
                    // After a successful move the temp path no longer exists; after a failure the
                    // leftover temp file is removed here.
                    if (File.Exists(tempFilePath))
                        File.Delete(tempFilePath);
                }
            }
        }

        /// <summary>
        /// Path of the launch file inside the project folder; its name comes from the settings.
        /// </summary>
        private string FinalLaunchProjectPath(PerseusProject project)
        {
            return Path.Combine(project.FileSystemLocation, projectSettings.ProjectLaunchFilename);
        }

        /// <summary>
        /// Runs every IProjectSaving plugin, each with a fresh handler. Only activity descriptions
        /// are forwarded, as ProjectSaveCurrentActivityDescriptionChanged.
        /// </summary>
        private void SavePluginContent(PerseusProject project, double progressSlotRatio, int percentageBase, bool quietly)
        {
            IEnumerable<IProjectSaving> projectSavings = application.PluginContainer.GetServices<IProjectSaving>();

            // Count the overall number of projectSavings, so that we can determine how
            // much each one contributes to the total progress.
            int pluginSavingCount = 0;
            if (projectSavings != null)
            {
                foreach (IProjectSaving _ in projectSavings)
                    ++pluginSavingCount;
            }

            // We don't need to do anything if there aren't any plugins with project saving...
            if (pluginSavingCount > 0)
            {
                EventHandler<EventArgs<string>> currentActivityChanged = (object o, EventArgs<string> e) =>
                {
                    OnProjectSaveCurrentActivityDescriptionChanged(e.Data);
                };


                EventHandler<EventArgs<double>> progressChanged = (object o, EventArgs<double> e) =>
                {
                // DON'T call OnProjecLoadProgressChanged here.
            };

                var projectWrapper = project.CreateAdapter();

                foreach (IProjectSaving pl in application.PluginContainer.GetServices<IProjectSaving>())
                {
                    IPluginFactory plugin = application.PluginContainer.GetPlugin(pl.PluginGuid);

                    ProgressDescriptorHandler progressHandler = new ProgressDescriptorHandler();
                    progressHandler.ProgressChanged += progressChanged;
                    progressHandler.CurrentActivityChanged += currentActivityChanged;

                    try
                    {
                        OnProjectSaveCurrentActivityDescriptionChanged("Saving plugin " + plugin.DisplayName + " content...");
                        pl.SaveProject(projectWrapper, progressHandler);

                        percentageBase += (int)(progressSlotRatio * 100.0 / pluginSavingCount);
                    }
                    finally
                    {
                        progressHandler.ProgressChanged -= progressChanged;
                        progressHandler.CurrentActivityChanged -= currentActivityChanged;
                    }
                }
            }
        }

        /// <summary>
        /// Deletes a project that is not current. The first history entry with the Guid is removed,
        /// its folder deleted recursively and the list update raised. Errors are logged and
        /// rethrown; if the folder delete fails, the history entry is already gone.
        /// </summary>
        public void DeleteProject(Guid guid)
        {
            ProjectInfo projectInfo = null;
            try
            {
                if ((CurrentProject != null) && (CurrentProject.Guid == guid))
                    throw new ArgumentException("Cannot delete current project", "guid");

                foreach (ProjectInfo info in projectHistory.Projects)
                {
                    if (info.Guid.Equals(guid))
                    {
                        projectInfo = info;
                        break;
                    }
                }

                if (projectInfo == null)
                    throw new ArgumentException("Project with Guid not found: " + guid, "guid");

                projectHistory.Projects.Remove(projectInfo);

                Directory.Delete(projectInfo.FileSystemLocation, true);
                OnProjectListUpdated();
            }
            catch (Exception ex)
            {
                Log.Error("Error deleting project: " + guid, ex);
                throw;
            }
        }

        /// <summary>
        /// Returns immediately; deletion runs on a thread-pool thread, and each history change is
        /// marshalled to the dispatcher.
        /// </summary>
        public void DeleteProjectsInBackground(IEnumerable<ProjectInfo> projectInfos)
        {
            ThreadPool.QueueUserWorkItem((a) =>
            {
                DeleteProjectsInBackgroundInternal(projectInfos);
            });
        }

        private void DeleteProjectsInBackgroundInternal(IEnumerable<ProjectInfo> projectInfos)
        {
            using (var dialog = MapsServices.GetService<IDialogFactoryService>().CreateProgressDialog("Delete Project", "Delete Project..."))
            {
                dialog.IsCancelVisible = false;
                dialog.ShowDialog();
                try
                {
                    int i = 0;
                    // Counted as double so the division below is not integer division; for 4
                    // projects the bar shows 0, 25, 50 and 75 before each item.
                    double count = projectInfos.Count();
                    foreach (ProjectInfo info in projectInfos)
                    {
                        dialog.Content.Description = "Deleting: " + info.DisplayName + "...";
                        dialog.Content.Progress = i++ / count * 100.0;

                        // History is updated without an event per item; a single list update is
                        // raised after the loop. The history is changed on the dispatcher thread,
                        // where the rest of the application reads and changes it.
                        dispatcherService.Invoke(new Action(() => DeleteFromProjectHistory(info.Guid, false)));
                        // Projects without a location, or whose folder is already gone, are only
                        // removed from the history.
                        if ((!string.IsNullOrEmpty(info.FileSystemLocation)) && Directory.Exists(info.FileSystemLocation))
                        {
                            // Up to 5 attempts, with a 500 ms pause after each failure including
                            // the last, so a folder that cannot be deleted costs about 2.5 seconds
                            // before the warning.
                            int remainingAttempts = 5;
                            Exception deleteException = null;
                            while (remainingAttempts > 0)
                            {
                                try
                                {
                                    Directory.Delete(info.FileSystemLocation, true);
                                    break;
                                }
                                catch (Exception ex)
                                {
                                    remainingAttempts--;

                                    if (remainingAttempts == 0)
                                    {
                                        deleteException = ex;
                                    }
                                    Thread.Sleep(500);
                                }
                            }

                            // Only the last failure is logged and shown, and the remaining
                            // projects are still processed.
                            if (deleteException != null)
                            {
                                Log.Error("Cannot delete directory " + info.FileSystemLocation, deleteException);
                                DialogService.ShowMessage("Warning", "Cannot delete project directory " + info.FileSystemLocation,
                                    ButtonPreset.Ok, DialogIcon.Information);
                            }
                        }
                    }

                    // One list update covers the whole batch, since per-item updates were
                    // suppressed.
                    OnProjectListUpdated();
                }
                catch (Exception ex)
                {
                    Log.Error("Error deleting project", ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Inserts at the front. LastAccess is the newest opened record's time, or now when the
        /// project has no records.
        /// </summary>
        internal void AddToProjectHistory(PerseusProject project)
        {
            if (projectHistory != null)
            {
                ProjectOpenedRecord openedRecord = project.History.OrderByDescending(prj => prj.DateTime).FirstOrDefault();

                ProjectInfo info = new ProjectInfo
                {
                    DisplayName = project.DisplayName,
                    Description = project.Description,
                    Guid = project.Guid,
                    FileSystemLocation = project.FileSystemLocation,
                    LastAccess = (openedRecord == null ? DateTime.Now : openedRecord.DateTime)
                };

                projectHistory.Projects.Insert(0, info);
                OnProjectListUpdated();
            }
        }

        /// <summary>
        /// Replaces every entry with the project's Guid and raises an update for each replacement.
        /// First requires at least one opened record and throws when History is empty.
        /// </summary>
        private void UpdateProjectHistory(PerseusProject project)
        {
            if (projectHistory != null)
            {
                for (int i = 0; i < projectHistory.Projects.Count; i++)
                {
                    if (projectHistory.Projects[i].Guid == project.Guid)
                    {
                        ProjectInfo info = new ProjectInfo
                        {
                            DisplayName = project.DisplayName,
                            Description = project.Description,
                            Guid = project.Guid,
                            FileSystemLocation = project.FileSystemLocation,
                            LastAccess = project.History.OrderByDescending(prj => prj.DateTime).First().DateTime,
                        };

                        projectHistory.Projects[i] = info;
                        OnProjectListUpdated();
                    }
                }
            }
        }

        /// <summary>
        /// Updates the project history in-situ.
        /// </summary>
        /// <param name="project"></param>
        private void MoveToTopInProjectHistory(PerseusProject project)
        {
            if (projectHistory != null)
            {
                // A fresh entry is inserted at the front. Every other entry with the same Guid is
                // then removed, so the project appears once, at the top, and one update is raised
                // at the end.
                ProjectOpenedRecord openedRecord = project.History.OrderByDescending(prj => prj.DateTime).FirstOrDefault();

                ProjectInfo info = new ProjectInfo
                {
                    DisplayName = project.DisplayName,
                    Description = project.Description,
                    Guid = project.Guid,
                    FileSystemLocation = project.FileSystemLocation,
                    LastAccess = (openedRecord == null ? DateTime.Now : openedRecord.DateTime)
                };

                projectHistory.Projects.Insert(0, info);

                List<ProjectInfo> backInTimeProjectInfos = new List<ProjectInfo>();
                foreach (ProjectInfo pi in projectHistory.Projects)
                {
                    if (pi.Guid.Equals(project.Guid) && pi != info)
                    {
                        backInTimeProjectInfos.Add(pi);
                    }
                }

                foreach (ProjectInfo pi in backInTimeProjectInfos)
                {
                    projectHistory.Projects.Remove(pi);
                }

                OnProjectListUpdated();
            }
        }

        /// <summary>
        /// The public form always raises the list update.
        /// </summary>
        public void DeleteFromProjectHistory(Guid guid)
        {
            DeleteFromProjectHistory(guid, true);
        }

        /// <summary>
        /// Removes only the first matching entry; the flag lets the batch deletion suppress
        /// per-item updates.
        /// </summary>
        private void DeleteFromProjectHistory(Guid guid, bool withProjectListUpdated)
        {
            if (projectHistory != null)
            {
                for (int i = 0; i < projectHistory.Projects.Count; i++)
                {
                    if (projectHistory.Projects[i].Guid.Equals(guid))
                    {
                        projectHistory.Projects.RemoveAt(i);
                        if (withProjectListUpdated)
                        {
                            OnProjectListUpdated();
                            break;
                        }
                        else
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// A location is available only when neither a directory nor a file exists there.
        /// </summary>
        public bool IsProjectDataFolderAvailable(string projectName, string dataFolder)
        {
            string newProjectPath = PerseusProject.BuildFileSystemLocation(dataFolder, projectName);
            return !Directory.Exists(newProjectPath) && !File.Exists(newProjectPath);
        }
        #endregion

        #region IDisposable interface

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Managed cleanup removes the current project's lock file and disposes the locker; the
        /// project itself is not saved here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (CurrentProject != null)
                    DeleteLockFile();

                if (projectLocker != null)
                {
                    projectLocker.Dispose();
                }
                projectLocker = null;
            }
        }

        #endregion

        /// <summary>
        /// Progress sink handed to plugins. Its events fire only when a value actually changes, so
        /// repeated reports of the same activity or progress are silent.
        /// </summary>
        private class ProgressDescriptorHandler : IProgressHandler
        {
            private string currentActivity;
            private double progress;

            public event EventHandler<EventArgs<string>> CurrentActivityChanged;
            public event EventHandler<EventArgs<double>> ProgressChanged;

            public string CurrentActivity
            {
                get { return currentActivity; }
                set
                {
                    if (currentActivity != value)
                    {
                        currentActivity = value;

                        CurrentActivityChanged?.Invoke(this, new EventArgs<string>(currentActivity));
                    }
                }
            }

            public double Progress
            {
                get { return progress; }
                set
                {
                    // double.Equals treats NaN as equal to NaN, so repeated NaN reports are
                    // suppressed too.
                    if (!progress.Equals(value))
                    {
                        progress = value;

                        ProgressChanged?.Invoke(this, new EventArgs<double>(progress));
                    }
                }
            }
        }
    }
}
