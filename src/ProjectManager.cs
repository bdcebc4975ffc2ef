/*
 * Keeps one current project, a most-recent-first project history and the project files on disk in
 * step, and raises events around each change, load, save and delete. Loads run either
 * synchronously through ReadProject or on a ProjectReader in the background, whose finish handler
 * marshals the project swap onto the dispatcher before plugin content is loaded. Saves serialize
 * the project to a temporary file, rotate the previous file to a backup, then hand the project to
 * each IProjectSaving plugin. The projectReader field guards against overlapping loads, and the
 * auto-save helper is suspended while the current project is swapped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Threading;
using Rendario.Applications.Common;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Plugin.Services;
using Rendario.Applications.Perseus.Project;
using Rendario.Common;
using Rendario.Logging;
using System.Runtime.Serialization.Json;
using Rendario.Applications.Perseus.HolderManager;

namespace Rendario.Applications.Perseus.ProjectManager
{
    /// <summary>
    /// Manages the current project and project history
    /// </summary>
    public class ProjectManager : IProjectManagerInternal
    {
        /// <summary>
        /// Suffix for project backup files
        /// </summary>
        public static readonly string ProjectBackupSuffix = ".backup";
        /// <summary>
        /// Stamped into new projects, into opened-project records and into loaded projects whose
        /// stored version differs; it stays null when only the three-argument constructor runs.
        /// </summary>
        private readonly Version applicationVersion;

        #region Private members

        private readonly IPerseusApplication application;
        /// <summary>
        /// Supplies the data and launch file names, the project folders and the default holder type
        /// Guid.
        /// </summary>
        private readonly IProjectSettings projectSettings;
        /// <summary>
        /// Also serves as the lock object for saves, so every save through this manager is
        /// serialized on it.
        /// </summary>
        private readonly IProjectHistory projectHistory;

        /// <summary>
        /// Created in the constructor over this manager and suspended around every current-project
        /// swap and background load set-up; Dispose releases it and sets it to null.
        /// </summary>
        private ProjectAutoSave projectAutoSave;

        /// <summary>
        /// Used to track state during a background load process.
        /// </summary>
        private ProjectReader projectReader;

        #endregion

        #region Constructors

        /// <summary>
        /// Constructor of ProjectManager
        /// </summary>
        /// <param name="applicationVersion">Application version</param>
        /// <param name="projectSettings">project settings</param>
        /// <param name="projectHistory">project history</param>
        /// <param name="application">application</param>
        public ProjectManager(Version applicationVersion, IProjectSettings projectSettings, IProjectHistory projectHistory, IPerseusApplication application)
            : this(projectSettings, projectHistory, application)
        {
            // Runs after the chained constructor, so the collaborators and the auto-save helper
            // already exist when the version is stored.
            this.applicationVersion = applicationVersion;
        }

        /// <summary>
        /// Default constructor, remains for old code compatibility
        /// </summary>
        /// <param name="projectSettings">project settings</param>
        /// <param name="projectHistory">project history</param>
        /// <param name="application">application</param>
        public ProjectManager(IProjectSettings projectSettings, IProjectHistory projectHistory, IPerseusApplication application)
        {
            this.projectSettings = projectSettings;
            this.projectHistory = projectHistory;
            this.application = application;
            // The auto-save helper receives this manager, so it is built only after settings,
            // history and application are assigned.
            this.projectAutoSave = new ProjectAutoSave(this);
        }

        #endregion

        private IMessageService MessageService
        {
            get
            {
                // Looked up on every access rather than cached, so the service registered at the
                // time of the call is used; the background load uses it to ask whether to continue
                // after the outgoing project fails to save.
                return ((IServiceFactory)application.ServiceContainer).GetService<IMessageService>();
            }
        }


        private string FinalProjectPath(string path)
        {
            // Joins the project folder with the configured data file name; SaveProject writes to
            // this path and rotates the previous copy to the same path plus ProjectBackupSuffix.
            return Path.Combine(path, projectSettings.ProjectDataFilename);
        }

        private void UpdatePlatformHistory()
        {
            // Nothing is recorded without an application or with no current project, which is the
            // case when CurrentProject is set to null.
            if (application == null || CurrentProject == null)
                return;

            var pro = new ProjectOpenedRecord();

            // Only the microscope fields depend on an active microscope manager; without one the
            // record carries an empty plugin Guid, an empty model and version 0.0.0.0.
            if (application.ActiveMicroscopeManager != null)
            {
                pro.ApplicationVersion = applicationVersion;
                pro.ComputerName = Environment.MachineName;
                pro.PluginGuid = application.ActiveMicroscopeManager.PluginGuid;
                pro.MicroscopeModel = application.ActiveMicroscopeManager.MicroscopeModel;
                pro.MicroscopeVersion = application.ActiveMicroscopeManager.MicroscopeVersion;
                // Local time, not UTC.
                pro.DateTime = DateTime.Now;

            }
            else
            {               
                pro.ApplicationVersion = applicationVersion;
                pro.ComputerName = Environment.MachineName;
                pro.PluginGuid = Guid.Empty;
                pro.MicroscopeModel = string.Empty;
                pro.MicroscopeVersion = new Version(0, 0, 0, 0);
                pro.DateTime = DateTime.Now;
            }

            // Each assignment of a new current project appends one record, so reopening the same
            // project adds another entry to its own history.
            CurrentProject.History.Add(pro);
        }
        #region IProjectManager Members

        /// <summary>
        /// Current project
        /// </summary>
        public PerseusProject CurrentProject
        {
            get
            {
                return currentProject;
            }
            set
            {
                // Assigning the project that is already current does nothing: no events, no
                // history record and no auto-save pause.
                if (currentProject != value)
                {
                    // Auto-save stays paused for the whole swap so it cannot save a half-switched
                    // state; the finally block resumes it even if an event handler throws.
                    projectAutoSave.Suspend();
                    try
                    {
                        // Raised while the old project is still current and still subscribed, so
                        // handlers can save or inspect it before it is replaced.
                        OnCurrentProjectChanging(currentProject);
                        PerseusProject oldProject = currentProject;
                        // Unsubscribing from the outgoing project keeps its later Description
                        // changes from rewriting the history entry of a project that is no longer
                        // current.
                        if (currentProject != null)
                            currentProject.PropertyChanged -= currentProject_PropertyChanged;
                        currentProject = value;
                        // Runs before CurrentProjectChanged, so handlers already see the opening
                        // record in the new project's History.
                        UpdatePlatformHistory();
                        OnCurrentProjectChanged(oldProject, currentProject);
                        // Subscription happens after the changed event, so Description changes
                        // made by CurrentProjectChanged handlers do not update the history entry.
                        if (currentProject != null)
                            currentProject.PropertyChanged += currentProject_PropertyChanged;
                    }
                    finally
                    {
                        projectAutoSave.Resume();
                    }
                }
            }
        }
        /// <summary>
        /// Backing field; only the CurrentProject setter writes it, which keeps the events, history
        /// record and subscription bookkeeping together.
        /// </summary>
        PerseusProject currentProject;

        void currentProject_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only Description changes rewrite the history entry; other property changes,
            // including the display name, leave the stored ProjectInfo as it is.
            if (e.PropertyName == "Description")
            {
                UpdateProjectHistory(currentProject);
            }
        }
        #endregion

        #region IProjectManager Events       

        /// <summary>
        /// Event raised after current Project changed.
        /// </summary>
        public event EventHandler<CurrentProjectChangedEventArgs> CurrentProjectChanged;

        void OnCurrentProjectChanged(PerseusProject previous, PerseusProject current)
        {
            // The delegate is copied to a local first so a handler removed on another thread
            // between the null check and the call cannot cause a null invocation; the other
            // raisers below follow the same pattern.
            EventHandler<CurrentProjectChangedEventArgs> handler = CurrentProjectChanged;
            if (handler != null)
                handler(this, new CurrentProjectChangedEventArgs(previous, current));
        }

        /// <summary>
        /// Event raised before current Project changes.
        /// </summary>
        public event EventHandler<CurrentProjectChangedEventArgs> CurrentProjectChanging;

        void OnCurrentProjectChanging(PerseusProject current)
        {
            EventHandler<CurrentProjectChangedEventArgs> handler = CurrentProjectChanging;
            // The previous slot is always null here, and the project about to be replaced is
            // passed as the current one.
            if (handler != null)
                handler(this, new CurrentProjectChangedEventArgs(null, current));
        }

        /// <summary>
        /// Event raised before current Project is saved.
        /// </summary>
        public event EventHandler<CurrentProjectWillBeSavedEventArgs> CurrentProjectWillBeSaved;

        /// <summary>
        /// Raised only by SaveProject(bool), not by the overload that saves an arbitrary project.
        /// </summary>
        void OnCurrentProjectWillBeSaved(PerseusProject project, bool quietly)
        {
            EventHandler<CurrentProjectWillBeSavedEventArgs> handler = CurrentProjectWillBeSaved;
            if (handler != null)
                handler(this, new CurrentProjectWillBeSavedEventArgs(project, quietly));
        }

        /// <summary>
        /// Event raised after current Project is saved.
        /// </summary>
        public event EventHandler<CurrentProjectHasBeenSavedEventArgs> CurrentProjectHasBeenSaved;

        /// <summary>
        /// Raised from a finally block in SaveProject(bool), so listeners hear of it even when the
        /// save threw.
        /// </summary>
        void OnCurrentProjectHasBeenSaved(PerseusProject project, bool quietly)
        {
            EventHandler<CurrentProjectHasBeenSavedEventArgs> handler = CurrentProjectHasBeenSaved;
            if (handler != null)
                handler(this, new CurrentProjectHasBeenSavedEventArgs(project, quietly));
        }
        #endregion

        /// <summary>
        /// Event raised at the beginning of synchronous or asynchronous Project load.
        /// </summary>
        public event EventHandler<ProjectLoadBeginEventArgs> ProjectLoadBegin;

        /// <summary>
        /// Forwards the reader's own arguments unchanged, with this manager as sender; ReadProject
        /// hooks it only for non-quiet reads.
        /// </summary>
        void ProjectReader_LoadBegin(object sender, ProjectLoadBeginEventArgs e)
        {
            EventHandler<ProjectLoadBeginEventArgs> handler = ProjectLoadBegin;
            if (handler != null)
                handler(this, e);
        }

        /// <summary>
        /// Used by the background loader, which raises the begin event itself instead of
        /// subscribing to the reader's.
        /// </summary>
        void OnProjectLoadBegin(string projectPath)
        {
            EventHandler<ProjectLoadBeginEventArgs> handler = ProjectLoadBegin;
            if (handler != null)
                handler(this, new ProjectLoadBeginEventArgs(projectPath));
        }

        /// <summary>
        /// Event raised at the end of synchronous or asynchronous Project load.
        /// </summary>
        public event EventHandler<ProjectLoadEndEventArgs> ProjectLoadEnd;

        /// <summary>
        /// Forwards end notifications from a synchronous, non-quiet read.
        /// </summary>
        void ProjectReader_LoadEnd(object sender, ProjectLoadEndEventArgs e)
        {
            EventHandler<ProjectLoadEndEventArgs> handler = ProjectLoadEnd;
            if (handler != null)
                handler(this, e);
        }

        /// <summary>
        /// The background path raises this both when the read finishes and when set-up throws, so
        /// listeners receive an end in both cases.
        /// </summary>
        void OnProjectLoadEnd(string projectPath)
        {
            EventHandler<ProjectLoadEndEventArgs> handler = ProjectLoadEnd;
            if (handler != null)
                handler(this, new ProjectLoadEndEventArgs(projectPath));
        }

        /// <summary>
        /// Event raised to report asynchronous Project load progress changed.
        /// </summary>
        public event EventHandler<ProjectLoadProgressChangedEventArgs> ProjectLoadProgressChanged;


        /// <summary>
        /// Forwards raw reader percentages for synchronous reads; the background path installs its
        /// own scaled handler instead.
        /// </summary>
        void ProjectReader_ProgressChanged(object sender, ProjectLoadProgressChangedEventArgs e)
        {

            EventHandler<ProjectLoadProgressChangedEventArgs> handler = ProjectLoadProgressChanged;
            if (handler != null)
                handler(this, e);
        }

        /// <summary>
        /// Shared by the background reader handler and LoadPluginContent, which pass percentages
        /// already scaled to the overall bar.
        /// </summary>
        void OnProjecLoadProgressChanged(string projectPath, int progressPercentage)
        {
            EventHandler<ProjectLoadProgressChangedEventArgs> handler = ProjectLoadProgressChanged;
            if (handler != null)
                handler(this, new ProjectLoadProgressChangedEventArgs(projectPath, progressPercentage));
        }

        /// <summary>
        /// Event raised when a plugin notifies current activity changed while loading project.
        /// </summary>
        public event EventHandler<EventArgs<string>> ProjectLoadCurrentActivityDescriptionChanged;

        /// <summary>
        /// Set both by the manager's own status messages and by the activity text plugins write to
        /// their progress handler during load.
        /// </summary>
        void OnProjectLoadCurrentActivityDescriptionChanged(string description)
        {
            EventHandler<EventArgs<string>> handler = ProjectLoadCurrentActivityDescriptionChanged;
            if (handler != null)
                handler(this, new EventArgs<string>(description));
        }

        /// <summary>
        /// Event raised when asynchronous Project load operation is finished.
        /// </summary>
        public event EventHandler<ProjectLoadInBackgroundFinishedEventArgs> ProjectLoadInBackgroundFinished;


        /// <summary>
        /// ex is null on success, and also when the user declined to continue or the reader
        /// produced no project without an exception.
        /// </summary>
        void OnProjectLoadInBackgroundFinished(Exception ex)
        {
            EventHandler<ProjectLoadInBackgroundFinishedEventArgs> handler = ProjectLoadInBackgroundFinished;
            if (handler != null)
                handler(this, new ProjectLoadInBackgroundFinishedEventArgs(ex));
        }

        /// <summary>
        /// Event raised when a plugin notifies current activity changed while saving Project.
        /// </summary>
        public event EventHandler<EventArgs<string>> ProjectSaveCurrentActivityDescriptionChanged;


        /// <summary>
        /// Fed by SavePluginContent with one message per plugin and with whatever activity text
        /// each plugin sets on its progress handler.
        /// </summary>
        void OnProjectSaveCurrentActivityDescriptionChanged(string description)
        {
            EventHandler<EventArgs<string>> handler = ProjectSaveCurrentActivityDescriptionChanged;
            if (handler != null)
                handler(this, new EventArgs<string>(description));
        }

        #region ProjectDeleting

        /// <summary>
        /// Event raised at the start of delete operation.
        /// </summary>
        public event EventHandler<ProjectDeleteBeginEventArgs> ProjectDeleteBegin;


        /// <summary>
        /// Forwards the deleter's arguments unchanged, with this manager as sender.
        /// </summary>
        void ProjectDeleter_DeleteBegin(object sender, ProjectDeleteBeginEventArgs e)
        {
            EventHandler<ProjectDeleteBeginEventArgs> handler = ProjectDeleteBegin;
            if (handler != null)
                handler(this, e);
        }

        void OnProjectDeleteBegin(string projectPath)
        {
            EventHandler<ProjectDeleteBeginEventArgs> handler = ProjectDeleteBegin;
            if (handler != null)
                handler(this, new ProjectDeleteBeginEventArgs(projectPath));
        }

        /// <summary>
        /// Event raised when delete operation is completed.
        /// </summary>
        public event EventHandler<ProjectDeleteEndEventArgs> ProjectDeleteEnd;


        /// <summary>
        /// Forwards the deleter's end notification, with this manager as sender.
        /// </summary>
        void ProjectDeleter_DeleteEnd(object sender, ProjectDeleteEndEventArgs e)
        {
            EventHandler<ProjectDeleteEndEventArgs> handler = ProjectDeleteEnd;
            if (handler != null)
                handler(this, e);
        }

        void OnProjectDeleteEnd(string projectPath)
        {
            EventHandler<ProjectDeleteEndEventArgs> handler = ProjectDeleteEnd;
            if (handler != null)
                handler(this, new ProjectDeleteEndEventArgs(projectPath));
        }

        /// <summary>
        /// Event raised to report delete operation progress update.
        /// </summary>
        public event EventHandler<ProjectDeleteProgressChangedEventArgs> ProjectDeleteProgressChanged;


        /// <summary>
        /// Forwards deleter progress as reported, without rescaling.
        /// </summary>
        void ProjectDeleter_ProgressChanged(object sender, ProjectDeleteProgressChangedEventArgs e)
        {
            EventHandler<ProjectDeleteProgressChangedEventArgs> handler = ProjectDeleteProgressChanged;
            if (handler != null)
                handler(this, e);
        }

        /// <summary>
        /// Event raised when asynchronous delete operation is finished.
        /// </summary>
        public event EventHandler<ProjectDeleteInBackgroundFinishedEventArgs> ProjectDeleteInBackgroundFinished;


        /// <summary>
        /// Called from ProjectDeleter_Finished with the exception the deleter recorded, null if
        /// none.
        /// </summary>
        void OnProjectDeleteInBackgroundFinished(Exception ex)
        {
            EventHandler<ProjectDeleteInBackgroundFinishedEventArgs> handler = ProjectDeleteInBackgroundFinished;
            if (handler != null)
                handler(this, new ProjectDeleteInBackgroundFinishedEventArgs(ex));
        }
        #endregion

        /// <inheritdoc />/>
        public string ProjectDataFolder
        {
            get
            {
                // Falls back to the default folder when the configured one does not exist at the
                // moment of the call, so the result can change between calls.
                if (Directory.Exists(projectSettings.ProjectDataFolder))
                    return projectSettings.ProjectDataFolder;
                else
                    return projectSettings.DefaultProjectDataFolder;
            }
        }

        #region Methods
        /// <summary>
        /// Creates new project in the default project data folder.
        /// The current project will be returned to avoid assigning hidden current project.
        /// </summary>
        /// <param name="displayName">Unique project display name</param>
        /// <param name="description">project description</param>
        public PerseusProject NewProject(string displayName, string description)
        {
            // Creates the project as current, in the folder ProjectDataFolder resolves at call
            // time.
            return this.NewProject(displayName, description, ProjectDataFolder);
        }

        /// <summary>
        /// The current project will be returned to avoid assigning hidden current project.
        /// </summary>
        /// <param name="displayName">Unique project display name</param>
        /// <param name="description">project description</param>
        /// <param name="dataFolder">folder in which project will be stored</param>
        /// <param name="setAsCurrent">if set to <c>true</c> set created project as CurrentProject.</param>        
        public PerseusProject NewProject(string displayName, string description, string dataFolder, bool setAsCurrent = true)
        {

            // The folder is derived from data folder and display name, so a second project with
            // the same name in one folder is refused before anything is written.
            string fsLocation = PerseusProject.BuildFileSystemLocation(dataFolder, displayName);
            if (Directory.Exists(fsLocation))
                throw new ArgumentException(String.Format("Filesystem location \"{0}\" is already used.", fsLocation));

            PerseusProject res = new PerseusProject(dataFolder, displayName) { Description = description, ApplicationVersion = applicationVersion};

            // The outgoing project is saved only when the new one will replace it; a failure here
            // throws before any folder is created.
            if (CurrentProject != null)
            {
                if (setAsCurrent)
                   SaveProject(false);
            }
            try
            {
                // Any failure is rewrapped as ArgumentException carrying the target path and the
                // original message, but not the original exception as inner exception.
                Directory.CreateDirectory(res.FileSystemLocation);
            }
            catch (Exception exc)
            {
                throw new ArgumentException(String.Format("Cannot create project in location \"{0}\". {1}", res.FileSystemLocation, exc.Message));
            }

            // assign holder type
            IHolderManager holderManagerPlugin = HolderManager.HolderManager.GetHolderManager();
            // With a holder manager plugin the definition comes from the settings' default holder
            // type Guid; without one the project gets an empty holder definition.
            if (holderManagerPlugin != null)
                res.HolderDefinition = HolderManager.HolderManager.GetHolderManager().GetHolderTypeByGuid(projectSettings.DefaultHolderTypeGuid);
            else
                res.HolderDefinition = HolderDefinition.GetEmptyHolderDefinition();
            

            if (setAsCurrent)
            {
                // Assigning first means the save below goes through SaveProject(bool), which
                // writes the new project and raises the save events for it.
                CurrentProject = res;

                SaveProject(false);
            }            

            // Added to history whether or not it became current; a project created with
            // setAsCurrent false gets a folder and a history entry but no data file from this
            // method.
            AddToProjectHistory(res);
            return res;
        }


        /// <summary>
        /// Reads project from path without changing CurrentProject and project history.
        /// </summary>
        /// <param name="path">project path</param>
        /// <param name="quietly">if true, suppress notifications of read progress</param>
        public PerseusProject ReadProject(string path, bool quietly = false)
        {
            // another project may be read by background loader, but not if we are reading quietly (doing a full save of the current project)
            if (projectReader != null && !quietly)
                throw new Exception("Another project is being loaded.");

            // A new reader is made per call and never stored in projectReader, so a quiet read can
            // run while a background load owns that field.
            ProjectReader reader = new ProjectReader(path, projectSettings, application.PluginContainer);
            if (!quietly)
            {
                reader.ProjectLoadBegin += ProjectReader_LoadBegin;
                reader.ProjectLoadEnd += ProjectReader_LoadEnd;
                reader.ProjectLoadProgressChanged += ProjectReader_ProgressChanged;
            }
            // The outcome is then taken from the reader's Project and Exception properties.
            reader.Read(false);
            PerseusProject result = reader.Project;

            // A null project is always an error: a SerializationException becomes "Project format
            // not supported", any other captured exception or none at all becomes "Error loading
            // project".
            if (result == null)
            {
                Exception exc = reader.Exception;
                if (exc != null)
                {
                    if (exc is SerializationException)
                        throw new Exception("Project format not supported.", exc);
                    else
                        throw new Exception("Error loading project.", exc);
                }
                else
                    throw new Exception("Error loading project.");
            }

            return result;
        }

        /// <summary>
        /// Reads project only name from path.
        /// </summary>
        public string ReadProjectName(string path)
        {
            // Only the name is read; a null name is treated as an unsupported format.
            ProjectReader reader = new ProjectReader(path, projectSettings, application.PluginContainer);
            string result = reader.ReadProjectName();

            if (result == null)
            {
                throw new Exception("Project format not supported.");
            }

            return result;
        }

        /// <summary>
        /// Reads project only version from path.
        /// </summary>
        public Version ReadProjectVersion(string path)
        {
            ProjectReader reader = new ProjectReader(path, projectSettings, application.PluginContainer);
            // Returns whatever the reader yields, with no null check, unlike ReadProjectName.
            return reader.ReadProjectVersion();
        }

        /// <summary>
        /// Reads project only Guid from path.
        /// </summary>
        public Guid ReadProjectGuid(string path)
        {
            ProjectReader reader = new ProjectReader(path, projectSettings, application.PluginContainer);
            return reader.ReadProjectGuid();
        }

        /// <summary>
        /// Loads the project from specified path, changes <see cref="IProjectManager.CurrentProject"/> and adds the project to project history.
        /// </summary>
        /// <param name="path">path to load project from</param>
        public void LoadProject(string path)
        {
            try
            {
                // Saving first means a failure to save the current project aborts the load and
                // leaves it current.
                if (CurrentProject != null)
                    SaveProject(false);
                Log.Write("Loading project " + path, LogSeverity.Debug, "Developer2", "ProjectManager");
                // Called non-quietly, so it throws while a background load holds projectReader and
                // it raises the load begin, progress and end events.
                PerseusProject project = ReadProject(path);
                // Content is initialized before the project becomes current, so
                // CurrentProjectChanged handlers see an initialized project; plugin content
                // follows after the swap.
                project.InitializeContent();
                // The history entry moves to the top before the swap, replacing any older entries
                // with the same Guid.
                MoveToTopInProjectHistory(project);
                CurrentProject = project;

                // load plugins content
                LoadPluginContent(project);
            }
            catch (Exception ex)
            {
                // SerializationException is wrapped with a clearer message; every other exception
                // is rethrown unchanged after logging.
                Log.WriteException("Error loading project: " + path, "InternalError", "ProjectManager", ex);
                if (ex is SerializationException)
                    throw new Exception("Project format not supported.", ex);
                else
                    throw;
            }
        }

        void LoadProjectInBackgroundInternal(string displayName, string projectPath)
        {
            // projectReader acts as the single-load guard: it is set below and cleared only in the
            // finish handler or in the set-up catch.
            if (this.projectReader != null)
                throw new Exception("Another project is being loaded or imported.");
            try
            {
                // The finally block at the end resumes auto-save as soon as this method returns or
                // throws.
                projectAutoSave.Suspend();

                OnProjectLoadBegin(projectPath);
                OnProjectLoadCurrentActivityDescriptionChanged("Loading project " + projectPath + "...");

                Log.Write("Loading project " + projectPath, LogSeverity.Debug, "Developer2", "ProjectManager");

                IDispatcherService dispatcherService = ((IServiceFactory)application.ServiceContainer).GetService<IDispatcherService>();
                this.projectReader = new ProjectReader(projectPath, projectSettings, application.PluginContainer);

                // Shared with the finish handler so plugin progress continues from the last reader
                // percentage rather than from zero.
                int progressPercentage = 0;

                EventHandler<ProjectLoadProgressChangedEventArgs> onReaderProgress = (sender, e) =>
                  {
                      // Reader progress fills 0 to 60 percent of the overall bar; for example 50
                      // percent read becomes (int)(50 * 0.6) = 30.
                      int pr = (int)(((ProjectLoadProgressChangedEventArgs)e).ProgressPercentage * 0.6);
                      progressPercentage = pr;
                      OnProjecLoadProgressChanged(((ProjectProcessProgressChangedEventArgs)e).ProjectPath, pr);
                  };
                this.projectReader.ProjectLoadProgressChanged += onReaderProgress;

                // Declared before assignment so the lambda can refer to itself when it
                // unsubscribes.
                EventHandler<ProjectReaderFinishedEventArgs> onFinished = null;
                onFinished = (o, e) =>
                {
                    // The reader's exception is mapped the same way ReadProject maps it, but it is
                    // reported through ProjectLoadInBackgroundFinished instead of thrown.
                    Exception ex = e.Reader.Exception;
                    try
                    {
                        if (ex is SerializationException)
                            ex = new Exception("Project format not supported.", ex);
                        if (ex == null)
                        {
                            PerseusProject newProject = e.Reader.Project;
                            if (newProject != null)
                            {
                                bool rc = true;
                                // A failed save of the outgoing project is logged and the user is
                                // asked whether to continue; any answer but Yes keeps the old
                                // project and ends the load without an error.
                                if (CurrentProject != null)
                                {
                                    try
                                    {
                                        // try to save current project.
                                        OnProjectLoadCurrentActivityDescriptionChanged("Saving current project...");
                                        SaveProject(false);
                                    }
                                    catch (Exception exc)
                                    {
                                        Log.WriteException("Exception thrown while saving project " + CurrentProject.DisplayName, "Developer2", "ProjectManager", exc);

                                        if (MessageService.ShowMessage(String.Format("Cannot save project {0}. Do you want to continue?", CurrentProject.DisplayName), "Error", ShowMessageButtons.YesNo, ShowMessageImage.Error) != ShowMessageResult.Yes)
                                            rc = false;
                                    }
                                }
                                // When continuing, the swap runs on the dispatcher and plugin
                                // content then fills the remaining 40 percent from the last reader
                                // percentage; with the reader at 60 and two plugins each adds
                                // (int)(0.4 * 100 / 2) = 20, reaching 100.
                                if (rc)
                                {
                                    // History, CurrentProject and its change events are handled
                                    // through the dispatcher rather than on the thread that raised
                                    // Finished.
                                    dispatcherService.Invoke(new Action(() =>
                                        {
                                            bool needSave = false;

                                            // change project quietly
                                            if (newProject.FileSystemLocation != projectPath)
                                            {
                                                // When the stored location differs from the path the
                                                // project was read from, the project adopts that
                                                // path and is marked for saving.
                                                newProject.ChangeLocation(projectPath);
                                                needSave = true;
                                            }
                                            // A display name is given only by
                                            // ImportProjectInBackground; null or empty keeps the
                                            // stored name.
                                            if (!String.IsNullOrEmpty(displayName) && newProject.DisplayName != displayName)
                                            {
                                                newProject.ChangeDisplayName(displayName);
                                                needSave = true;
                                            }
                                            // Projects from another application version are
                                            // restamped with the running version and saved.
                                            if (applicationVersion != newProject.ApplicationVersion)
                                            {
                                                newProject.ApplicationVersion = applicationVersion;
                                                needSave = true;
                                            }

                                            // initializes the project content on plugins level
                                            newProject.InitializeContent();

                                            // Uses the overload that raises no save events and
                                            // runs before the project becomes current, so the
                                            // rewritten file matches the location, name and
                                            // version just set.
                                            if (needSave)
                                                SaveProject(newProject, false, true);

                                            MoveToTopInProjectHistory(newProject);

                                            // set as current project. CurrentProjectChanged should be raised
                                            CurrentProject = newProject;
                                        }));
                                    // load plugin content while the application is considered busy so that the UI will not allow commands, 
                                    // but will show the project loading progress bar
                                    LoadPluginContent(newProject, 0.4, progressPercentage);
                                }
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        // Any failure during the swap or plugin loading replaces ex, so listeners
                        // receive it through ProjectLoadInBackgroundFinished; the project may
                        // already be current at that point.
                        Log.WriteException("Error loading project: " + projectPath, "InternalError", "ProjectManager", exc);
                        ex = exc;
                    }
                    finally
                    {
                        // Clean-up runs on the dispatcher whatever happened: handlers are
                        // detached, the reader disposed and projectReader cleared before the end
                        // and finished events, so a handler of those events may start the next
                        // load.
                        dispatcherService.Invoke(new Action(() =>
                            {
                                projectReader.ProjectLoadProgressChanged -= onReaderProgress;
                                projectReader.Finished -= onFinished;
                                projectReader.Dispose();
                                this.projectReader = null;
                                OnProjectLoadEnd(projectPath);
                                OnProjectLoadInBackgroundFinished(ex);
                            }));
                    }
                };

                // Finished is attached before the read starts, so the handler is in place whenever
                // the reader completes.
                this.projectReader.Finished += onFinished;

                this.projectReader.ReadInBackground(true);
            }
            catch (Exception ex)
            {
                // Set-up failures raise ProjectLoadEnd here but not
                // ProjectLoadInBackgroundFinished, and the exception reaches the caller.
                OnProjectLoadEnd(projectPath);
                Log.WriteException("Error loading project: " + projectPath, "InternalError", "ProjectManager", ex);
                if (this.projectReader != null)
                {
                    try
                    {
                        // Dispose errors are swallowed so the original exception is the one
                        // rethrown.
                        projectReader.Dispose();
                    }
                    catch
                    { }
                    this.projectReader = null;
                }
                throw;
            }
            finally
            {
                projectAutoSave.Resume();
            }
        }

        /// <summary>
        /// Loads Project in the background and invokes callback when Project is loaded.
        /// </summary>
        /// <param name="path">Path to load Project from</param>
        public void LoadProjectInBackground(string path)
        {
            // Passing no display name keeps the project's stored name.
            LoadProjectInBackgroundInternal(null, path);
        }

        /// <summary>
        /// Same path as a background load, except that the given display name replaces the stored
        /// one and the project is saved if anything changed.
        /// </summary>
        public void ImportProjectInBackground(string displayName, string importPath)
        {
            LoadProjectInBackgroundInternal(displayName, importPath);
        }

        void LoadPluginContent(PerseusProject project, double progressSlotRatio = 1, int percentageBase = 0)
        {
            // Plugins are counted by one enumeration and loaded in a second; the count divides the
            // progress share evenly among them.
            var projectLoadingList = application.PluginContainer.GetServices<IProjectLoading>();
            int pluginLoadingCount = 0;
            if (projectLoadingList != null)
            {
                foreach (var projectLoadingPlugin in projectLoadingList)
                {
                    pluginLoadingCount++;
                }
            }
            if (pluginLoadingCount > 0)
            {
                EventHandler<EventArgs<string>> curDescrHandler = (o, e) =>
                    {
                        OnProjectLoadCurrentActivityDescriptionChanged(e.Data);
                    };

                EventHandler<EventArgs<double>> progrHandler = (o, e) =>
                    {
                        // Reported percentage is base plus this plugin's fraction of its share;
                        // with ratio 1 and four plugins, a plugin at 0.5 reports base + (int)(0.5
                        // * 1 * 100 / 4) = base + 12.
                        OnProjecLoadProgressChanged(project.FileSystemLocation, percentageBase + (int)(e.Data * progressSlotRatio * 100 / pluginLoadingCount));
                    };

                IProject pr = Adapters.CreateAdapter(project);

                // One handler is shared by all plugins, so its last CurrentActivity and Progress
                // carry over to the next plugin and setting an equal value there raises no event.
                var handler = new ProgressDescriptorHandler();
                handler.ProgressChanged += progrHandler;
                handler.CurrentActivityChanged += curDescrHandler;

                try
                {
                    foreach (IProjectLoading pluginLoadState in application.PluginContainer.GetServices<IProjectLoading>())
                    {
                        // The plugin factory supplies the name shown in the activity text.
                        var pluginFactory = application.PluginContainer.GetPlugin(pluginLoadState.PluginGuid);
                        OnProjectLoadCurrentActivityDescriptionChanged(String.Format("Loading plugin {0} content...", pluginFactory.Name));
                        pluginLoadState.LoadProject(pr, handler);
                        // Base advances by a whole share after each plugin; truncation can leave
                        // the total below base + ratio * 100, for example three plugins at ratio 1
                        // sum to 33 * 3 = 99.
                        percentageBase += (int)(progressSlotRatio * 100 / pluginLoadingCount);
                    }
                }
                finally
                {
                    // Handlers are detached even when a plugin throws; the exception then
                    // propagates to the caller.
                    handler.ProgressChanged -= progrHandler;
                    handler.CurrentActivityChanged -= curDescrHandler;
                }
            }
            else
                OnProjecLoadProgressChanged(project.FileSystemLocation, percentageBase + (int)(progressSlotRatio * 100));
        }

        /// <summary>
        /// Saves the <see cref="CurrentProject"/>
        /// </summary>
        /// <param name="quietly">passed to the <see cref="CurrentProjectWillBeSaved"/> and <see cref="CurrentProjectHasBeenSaved"/> events.</param>
        public void SaveProject(bool quietly)
        {
            // Both checks happen before WillBeSaved is raised, so with no current project or no
            // location no save events fire at all.
            if (CurrentProject == null)
                throw new NullReferenceException("CurrentProject is null");

            if (CurrentProject.FileSystemLocation == null)
                throw new ArgumentNullException("path");

            try
            {
                // Always a full save including plugin content; HasBeenSaved is raised from finally
                // even when the save throws, using whatever CurrentProject is at that moment.
                OnCurrentProjectWillBeSaved(CurrentProject, quietly);
                SaveProject(CurrentProject, quietly, true);

            }
            finally
            {
                OnCurrentProjectHasBeenSaved(CurrentProject, quietly);
            }

        }

        /// <summary>
        /// Saves any project.
        /// </summary>
        /// <param name="project">Project to save</param>
        /// <param name="quietly">quiet save flag</param>
        /// <param name="fullSave">if false, only the pps file will be saved and not project data items or plugin content</param>
        public void SaveProject(PerseusProject project, bool quietly, bool fullSave = true)
        {
            if (project == null)
                throw new NullReferenceException("Project is null");

            if (project.FileSystemLocation == null)
                throw new ArgumentNullException("path");

            // The data file is written to a fresh temporary file first, so a failed serialization
            // leaves the existing project file untouched.
            string tempPath = Path.GetTempFileName();
            string path = FinalProjectPath(project.FileSystemLocation);
            // Exactly one backup is kept: the previous data file, replacing any older backup.
            string backupPath = path + ProjectBackupSuffix;
            string finalLaunchPath = FinalLaunchProjectPath(project);

            // Serialization runs under the invariant culture so culture-sensitive formatting does
            // not vary with the user's settings; the original culture is restored in finally.
            CultureInfo originalWorkingCulture = Thread.CurrentThread.CurrentCulture;
            try
            {
                Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

                // Saves through this manager lock the same history object, so two saves cannot
                // interleave their file moves or plugin saves.
                lock (projectHistory)
                {
                    // No extra known types, no item limit, extension data kept, object references
                    // preserved and no surrogate.
                    var serializer = new DataContractSerializer(typeof(PerseusProject), null, int.MaxValue, false/*ignore ext data*/, true/*preserve object refs*/, null);
                    using (FileStream fs = new FileStream(tempPath, FileMode.Create, FileAccess.Write))
                    {
                        serializer.WriteObject(fs, project);
                        fs.Flush();
                        fs.Close();
                        // Order matters: delete the old backup, move the current file to backup,
                        // then move the temp file in; if the last move fails, the previous version
                        // survives as the backup.
                        if (File.Exists(backupPath))
                            File.Delete(backupPath);
                        if (File.Exists(path))
                            File.Move(path, backupPath);
                        File.Move(tempPath, path);
                        // The launch file is only created empty when missing; nothing is written
                        // into it here.
                        if (!File.Exists(finalLaunchPath))
                            File.Create(finalLaunchPath).Close();
                    }
                    
                    // A full save hands the project to each IProjectSaving plugin after the data
                    // file is in place; fullSave false writes only the data file.
                    if (fullSave)
                        SavePluginContent(project, 0.5, 0, false);
                }
            }
            catch (UnauthorizedAccessException exc)
            {
                Log.WriteException("Error saving project file", "InternalError", "ProjectManager", exc);
                // Access errors are rethrown as a new UnauthorizedAccessException whose message
                // adds a read-only hint, with the original as inner exception.
                throw new UnauthorizedAccessException(exc.Message + " \nCheck project path to make sure it's not read-only.", exc);
            }
            catch (Exception exc)
            {
                Log.WriteException("Error saving project file", "InternalError", "ProjectManager", exc);
                throw;
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = originalWorkingCulture;
                // After a successful move the temp file is gone; this removes it only when the
                // save stopped before that move.
                if (File.Exists(tempPath))
                    File.Delete(tempPath);
            }
        }

        private string FinalLaunchProjectPath(PerseusProject project)
        {
            // The launch file sits next to the data file in the project folder, named from
            // settings.
            return Path.Combine(project.FileSystemLocation, projectSettings.ProjectLaunchFilename);

        }

        void SavePluginContent(PerseusProject project, double progressSlotRatio, int percentageBase, bool quietly)
        {
            ((IServiceFactory)application.ServiceContainer).GetService<IDispatcherService>();

            // Counting and saving enumerate the plugin services separately, as in
            // LoadPluginContent.
            var projectSavingList = application.PluginContainer.GetServices<IProjectSaving>();
            int pluginCount = 0;
            if (projectSavingList != null)
            {
                foreach (var projectSavingPlugin in projectSavingList)
                {
                    pluginCount++;
                }
            }

            if (pluginCount > 0)
            {
                EventHandler<EventArgs<string>> curActHandler = (o, e) =>
                    {
                        OnProjectSaveCurrentActivityDescriptionChanged(e.Data);
                    };

                // Progress from saving plugins is received but not reported.
                EventHandler<EventArgs<double>> progressHandler = (o, e) =>
                    {
                        // don't notify on project saving for now
                    };

                // One adapter is shared by all plugins, but each plugin gets its own progress
                // handler, unlike loading.
                IProject pr = Adapters.CreateAdapter(project);
                foreach (var projectSavingPlugin in application.PluginContainer.GetServices<IProjectSaving>())
                {
                    var pluginFactory = application.PluginContainer.GetPlugin(projectSavingPlugin.PluginGuid);

                    ProgressDescriptorHandler handler = new ProgressDescriptorHandler();
                    handler.ProgressChanged += progressHandler;
                    handler.CurrentActivityChanged += curActHandler;

                    try
                    {
                        OnProjectSaveCurrentActivityDescriptionChanged(String.Format("Saving plugin {0} content...", pluginFactory.Name));
                        // A throwing plugin stops the remaining plugins from saving; its exception
                        // propagates after its handlers are detached.
                        projectSavingPlugin.SaveProject(pr, handler);
                        percentageBase += (int)(progressSlotRatio * 100 / pluginCount);
                    }
                    finally
                    {
                        handler.ProgressChanged -= progressHandler;
                        handler.CurrentActivityChanged -= curActHandler;
                    }
                }
            }
        }

        /// <summary>
        /// Turns a plugin's writes to IProgressHandler into events the manager can forward; each
        /// setter raises its event only when the value actually changes.
        /// </summary>
        private class ProgressDescriptorHandler : IProgressHandler
        {
            /// <summary>
            /// Fires when the CurrentActivity value changes
            /// </summary>
            public event EventHandler<EventArgs<string>> CurrentActivityChanged;

            /// <summary>
            /// Fires when the Progress value changes
            /// </summary>
            public event EventHandler<EventArgs<double>> ProgressChanged;

            private string currentActivity;

            /// <summary>
            /// Description of a current activity in progress
            /// </summary>
            public string CurrentActivity
            {
                get
                {
                    return this.currentActivity;
                }

                set
                {
                    // Equal strings raise nothing, so repeating the same activity text is silent.
                    if (this.currentActivity != value)
                    {
                        this.currentActivity = value;
                        EventHandler<EventArgs<string>> curActHandler = this.CurrentActivityChanged;
                        if (curActHandler != null)
                            curActHandler(this, new EventArgs<string>(this.currentActivity));
                    }
                }
            }

            private double progress;

            /// <summary>
            /// Completed portion of current activity (0-1)
            /// </summary>
            public double Progress
            {
                get
                {
                    return this.progress;
                }

                set
                {
                    // Exact double comparison; setting the same fraction twice raises nothing.
                    if (this.progress != value)
                    {
                        this.progress = value;
                        EventHandler<EventArgs<double>> progressHandler = this.ProgressChanged;
                        if (progressHandler != null)
                            progressHandler(this, new EventArgs<double>(this.progress));
                    }
                }
            }
        }

        /// <summary>
        /// Deletes a project
        /// </summary>
        public void DeleteProject(Guid guid)
        {
            ProjectInfo info = null;
            try
            {
                // The current project is refused before the history is searched.
                if (CurrentProject != null && CurrentProject.Guid == guid)
                    throw new ArgumentException("Cannot delete current project", "guid");

                // find project
                foreach (ProjectInfo pi in projectHistory.Projects)
                {
                    // The first entry with a matching Guid wins; other entries with the same Guid
                    // stay in history.
                    if (pi.Guid.Equals(guid))
                    {
                        info = pi;
                        break;
                    }
                }
                if (info == null)
                    throw new ArgumentException("Project with Guid not found: " + guid, "guid");
                // The entry leaves history before the folder is deleted, so if Directory.Delete
                // fails the history no longer lists a folder that still exists on disk.
                projectHistory.Projects.Remove(info);

                // Delete project file system location
                Directory.Delete(info.FileSystemLocation, true);
            }
            catch (Exception exc)
            {
                Log.WriteException("Error deleting project: " + guid, "InternalError", "ProjectManager", exc);
                throw;
            }
        }

        public void DeleteProjectInBackground(Guid guid)
        {
            ProjectInfo info = null;
            try
            {
                if (CurrentProject != null && CurrentProject.Guid == guid)
                    throw new ArgumentException("Cannot delete current project", "guid");

                // find project
                foreach (ProjectInfo pi in projectHistory.Projects)
                {
                    if (pi.Guid.Equals(guid))
                    {
                        info = pi;
                        break;
                    }
                }
                if (info == null)
                    throw new ArgumentException("Project with Guid not found: " + guid, "guid");
                // Removed from history at once; the folder itself is deleted by the
                // ProjectDeleter, whose outcome arrives through ProjectDeleter_Finished.
                projectHistory.Projects.Remove(info);

                // Delete project file system location
                var deleter = new ProjectDeleter(info.FileSystemLocation, this.projectSettings);

                // Deleter events are forwarded with this manager as sender.
                deleter.ProjectDeleteBegin += ProjectDeleter_DeleteBegin;
                deleter.ProjectDeleteEnd += ProjectDeleter_DeleteEnd;
                deleter.ProjectDeleteProgressChanged += ProjectDeleter_ProgressChanged;
                deleter.Finished += ProjectDeleter_Finished;
                deleter.DeleteInBackground();
            }
            catch (Exception exc)
            {
                // Only set-up errors arrive here; failures during the background delete are
                // reported through ProjectDeleteInBackgroundFinished.
                Log.WriteException("Error deleting project: " + guid, "InternalError", "ProjectManager", exc);
                throw;
            }
        }

        void ProjectDeleter_Finished(object sender, ProjectDeleterFinishedEventArgs e)
        {
            Exception ex = e.Deleter.Exception;

            OnProjectDeleteInBackgroundFinished(ex);
        }
        #region Project History

        void AddToProjectHistory(PerseusProject project)
        {
            if (projectHistory != null)
            {
                // The entry is a snapshot; later changes to the project reach history only through
                // UpdateProjectHistory or MoveToTopInProjectHistory.
                var pi = new ProjectInfo()
                {
                    DisplayName = project.DisplayName,
                    Description = project.Description,
                    Guid = project.Guid,
                    FileSystemLocation = project.FileSystemLocation
                };
                // Inserted at index 0, most recent first, without removing existing entries that
                // share the Guid.
                projectHistory.Projects.Insert(0, pi);
            }
        }

        void UpdateProjectHistory(PerseusProject project)
        {
            if (projectHistory != null)
            {
                // Every entry with the project's Guid is replaced in place, keeping its position;
                // nothing is added when none matches.
                for (int i = 0; i < projectHistory.Projects.Count; i++)
                {
                    if (projectHistory.Projects[i].Guid == project.Guid)
                    {
                        var pi = new ProjectInfo()
                        {
                            DisplayName = project.DisplayName,
                            Description = project.Description,
                            Guid = project.Guid,
                            FileSystemLocation = project.FileSystemLocation
                        };
                        projectHistory.Projects[i] = pi;
                    }
                }
            }
        }

        void MoveToTopInProjectHistory(PerseusProject project)
        {
            if (projectHistory != null)
            {
                var pi = new ProjectInfo()
                {
                    DisplayName = project.DisplayName,
                    Description = project.Description,
                    Guid = project.Guid,
                    FileSystemLocation = project.FileSystemLocation
                };
                // The new entry goes first, then all older entries with the same Guid are removed;
                // for example [A, B, A] becomes [A', A, B, A] and then [A', B].
                projectHistory.Projects.Insert(0, pi);

                // delete entries in history with same Guid
                var toRemove = new List<ProjectInfo>();
                // Removals are collected first because the list cannot be changed while it is
                // being enumerated.
                foreach (var p in projectHistory.Projects)
                {
                    // ReferenceEquals spares the entry just inserted, which shares the Guid.
                    if (p.Guid.Equals(project.Guid) && !ReferenceEquals(p, pi))
                        toRemove.Add(p);
                }
                foreach (var p in toRemove)
                {
                    projectHistory.Projects.Remove(p);
                }
            }
        }


        void DeleteFromProjectHistory(Guid guid)
        {
            if (projectHistory != null)
            {
                // Removes only the first match; the break ends the enumeration before the changed
                // list would be enumerated again.
                foreach (ProjectInfo pi in projectHistory.Projects)
                {
                    if (pi.Guid.Equals(guid))
                    {
                        projectHistory.Projects.Remove(pi);
                        break;
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Check if a project already exist with this name
        /// </summary>
        /// <param name="projectName">Name of the project</param>
        /// <param name="dataFolder">directory to put the project</param>
        /// <returns>True if the directory is available</returns>
        public bool IsProjectDataFolderAvailable(string projectName, string dataFolder)
        {
            // Uses the same location rule as NewProject, so true means NewProject will not reject
            // the name as already used, as of the time of the check.
            string projectFolder = PerseusProject.BuildFileSystemLocation(dataFolder, projectName);
            return !Directory.Exists(projectFolder);
        }


        /// <summary>
        /// Disposes resources used by <see cref="IProjectManager"/>.
        /// </summary>
        public void Dispose()
        {
            // Releases the auto-save helper and drops the reference; the reader, history and event
            // subscriptions are left as they are.
            this.projectAutoSave.Dispose();
            this.projectAutoSave = null;
        }

        #endregion
    }
}
