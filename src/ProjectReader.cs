/*
 * Loads a project data file from a project folder and reports the outcome through events and
 * properties. Callers start with Read or ReadInBackground. Both raise ProjectLoadBegin and check
 * the stored project version on the calling thread. They then deserialize the file through a
 * ProgressStream that reports percentages, and end by raising ProjectLoadEnd and then Finished, on
 * success and failure alike. Exception is set when a read fails. The Read* and Check helpers parse
 * the same file as plain XML to pull out single values without deserializing. UpgradeProject is
 * called separately with a loaded project; it relocates tile metadata folders, backs up the data
 * file and upgrades layer permissions.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Maps.Common.Utils;
using Maps.Common.Various;

namespace Rendario.Applications.Perseus.ProjectManager
{
    /// <summary>
    /// The project folder is fixed at construction, and every read and every XML helper resolves
    /// the data file from it.
    /// </summary>
    internal sealed class ProjectReader : IDisposable
    {
        /// <summary>
        /// Created only by ReadInBackground and released in Dispose.
        /// </summary>
        private BackgroundWorker workerThread;
        /// <summary>
        /// Assigned only when deserialization returns, so a failed read leaves it as it was, which
        /// is null if no read has succeeded yet.
        /// </summary>
        private PerseusProject project;
        private readonly IProjectSettings projectSettings;
        /// <summary>
        /// Kept as a field so CancelRead can reach the stream while deserialization is running; it
        /// is null until the first ReadInternal call creates it.
        /// </summary>
        private ProgressStream progressStream;
        /// <summary>
        /// Set by ReadInBackground; when it is true, the begin and end event args carry
        /// Progress_OnCancel as their cancel handler.
        /// </summary>
        private bool canCancel;
        /// <summary>
        /// Built once from the plugin container in the constructor and passed to every
        /// deserialization of the data file.
        /// </summary>
        private readonly ProjectDCResolver dataContractResolver;
        private readonly IPluginContainer pluginContainer;

        /// <summary>
        /// The folder that holds the project, not the data file itself; FinalProjectPath appends
        /// the data file name to it.
        /// </summary>
        public string ProjectPath { get; private set; }

        public PerseusProject Project
        {
            get
            {
                return project;
            }
        }

        /// <summary>
        /// Set by OnReadError to the exception of a failed read; Finished handlers read it through
        /// the reader in their event args.
        /// </summary>
        public Exception Exception { get; private set; }

        public event EventHandler<ProjectLoadBeginEventArgs> ProjectLoadBegin;
        /// <summary>
        /// Raised before the version check, so handlers see the begin event even when the read
        /// fails straight after it.
        /// </summary>
        private void OnProjectLoadBegin()
        {
            var handler = ProjectLoadBegin;
            if (handler != null)
            {
                var args = new ProjectLoadBeginEventArgs(ProjectPath);
                // Only reads started by ReadInBackground set canCancel, so only those offer
                // cancellation to subscribers.
                if (canCancel)
                {
                    args.CancelHandler = Progress_OnCancel;
                }
                handler(this, args);
            }
        }

        public event EventHandler<ProjectLoadEndEventArgs> ProjectLoadEnd;
        /// <summary>
        /// Carries Project, which is still null if no read has succeeded.
        /// </summary>
        private void OnProjectLoadEnd()
        {
            var handler = ProjectLoadEnd;
            if (handler != null)
            {
                var args = new ProjectLoadEndEventArgs(Project);
                if (canCancel)
                {
                    args.CancelHandler = Progress_OnCancel;
                }
                handler(this, args);
            }
        }

        public event EventHandler<ProjectLoadProgressChangedEventArgs> ProjectLoadProgressChanged;
        private void OnProgressChanged(int percentage)
        {
            if (ProjectLoadProgressChanged != null)
            {
                ProjectLoadProgressChanged(this, new ProjectLoadProgressChangedEventArgs(ProjectPath, percentage));
            }
        }

        /// <summary>
        /// Passes the ProgressStream percentage on, unchanged, as a ProjectLoadProgressChanged
        /// event.
        /// </summary>
        private void ProgressStream_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            OnProgressChanged(e.ProgressPercentage);
        }

        /// <summary>
        /// Given to event args as their cancel handler, so a subscriber can stop a background read
        /// through them.
        /// </summary>
        private void Progress_OnCancel(object sender, EventArgs e)
        {
            CancelRead();
        }

        public event EventHandler<ProjectReaderFinishedEventArgs> Finished;
        /// <summary>
        /// Raised last, after ProjectLoadEnd, on both the success path and the failure path.
        /// </summary>
        private void OnFinished()
        {
            if (Finished != null)
            {
                Finished(this, new ProjectReaderFinishedEventArgs(this));
            }
        }

        /// <summary>
        /// Only stores the arguments; no file is touched until a read or one of the XML helpers
        /// runs.
        /// </summary>
        public ProjectReader(string projectPath, IProjectSettings projectSettings, IPluginContainer pluginContainer)
        {
            ProjectPath = projectPath;
            this.projectSettings = projectSettings;
            this.pluginContainer = pluginContainer;
            this.dataContractResolver = new ProjectDCResolver(pluginContainer);
        }

        /// <summary>
        /// Maps a project folder to its data file; for example, folder p and file name data.xml
        /// give p\data.xml.
        /// </summary>
        private string FinalProjectPath(string path)
        {
            return Path.Combine(path, projectSettings.ProjectDataFilename);
        }

        /// <summary>
        /// Does nothing until ReadInternal has created the progress stream; after that it asks that
        /// stream to cancel.
        /// </summary>
        private void CancelRead()
        {
            if (progressStream != null)
            {
                progressStream.Cancel();
            }
        }

        /// <summary>
        /// The shared end point of every read path, so the two completion events fire in the same
        /// order whatever the outcome.
        /// </summary>
        private void OnReadFinished()
        {
            OnProjectLoadEnd();
            OnFinished();
        }

        /// <summary>
        /// The version check in Read still runs on the caller thread; only deserialization moves to
        /// the worker, so events raised by ReadInternal arrive on the worker thread.
        /// </summary>
        public void ReadInBackground()
        {
            canCancel = true;

            Read(delegate ()
            {
                workerThread = new BackgroundWorker();
                // ReadInternal catches its own exceptions, so results reach callers through the
                // reader's events and not through the worker's completion.
                workerThread.DoWork += (sender, e) => { ReadInternal(); };
                workerThread.RunWorkerAsync();
            });
        }

        /// <summary>
        /// Blocks until deserialization ends, and raises every event on the caller thread before it
        /// returns.
        /// </summary>
        public void Read()
        {
            Read(delegate ()
            {
                ReadInternal();
            });
        }

        /// <summary>
        /// The common gate for both read modes: readAction runs only after the version check
        /// passes; otherwise OnReadError reports the failure and nothing is deserialized.
        /// </summary>
        private void Read(Action readAction)
        {
            OnProjectLoadBegin();

            // The version check runs synchronously on the caller thread even for a background
            // read. A file without a projectVersion element yields null, and null compares as
            // lower than any Version, so it is rejected as unsupported. A file that cannot be
            // read or parsed is reported as an error like any other failed read.
            Version version;
            try
            {
                version = ReadProjectVersion();
            }
            catch (Exception e)
            {
                OnReadError(e);
                return;
            }

            if (version < PerseusProject.LastSupportedProjectVersion)
            {
                OnReadError(new UnsupportedProjectException());
                return;
            }

            readAction.Invoke();
        }

        /// <summary>
        /// Deserializes the whole project from the data file. Any exception, including one thrown
        /// while opening the file, is routed to OnReadError.
        /// </summary>
        private void ReadInternal()
        {
            try
            {
                using (var fileStream = new FileStream(FinalProjectPath(ProjectPath), FileMode.Open, FileAccess.Read))
                {
                    // Replaces the field on each read, so CancelRead always targets the stream of
                    // the most recent read.
                    progressStream = new ProgressStream(fileStream);
                    progressStream.ProgressChanged += this.ProgressStream_ProgressChanged;
                    // project is assigned only if this call returns normally, so a failed
                    // deserialization keeps the previous value.
                    project = DataContractSerializer.Deserialize<PerseusProject>(progressStream, dataContractResolver);
                    fileStream.Close();
                }
            }
            catch (Exception e)
            {
                OnReadError(e);
                return;
            }

            // Raised outside the try, so a handler that throws is not taken for a failed read.
            OnReadFinished();
        }

        /// <summary>
        /// Logs the error, records it in Exception, and then raises the same completion events as a
        /// successful read.
        /// </summary>
        private void OnReadError(Exception ex)
        {
            Properties.Log.Error("Error loading project", ex);
            Exception = ex;
            OnReadFinished();
        }

        /// <summary>
        /// Expects a deserialized project. It edits folders under project.FileSystemLocation and
        /// the data file under ProjectPath, and changes the project in memory without writing it
        /// back.
        /// </summary>
        public void UpgradeProject(PerseusProject project)
        {
            //check for the MetaData folderName to be consistent with the file system
            foreach (var layer in project.AllLayers<TileLayer>(false))
            {
                // Runs before the unsupported-layer check, so the folders have already been moved
                // even if the project is then rejected.
                MoveMetaDataIfNeeded(layer, project.FileSystemLocation);                
            }

            //check for unsupported type of layers
            if (project.AllLayers<TileLayer>(false).FirstOrDefault(layer => layer.PluginGuid == Guid.Empty) != null)
            {
                // Any tile layer whose PluginGuid is Guid.Empty makes the whole project
                // unsupported.
                throw new UnsupportedProjectException();
            }

            //Specific upgrades for minor version changes
            if (project.ProjectVersion < PerseusProject.PermissionsAddedProjectVersion)
            {
                //Backup the project before updating it
                string projectPath = Path.Combine(this.ProjectPath, projectSettings.ProjectDataFilename);
                // The copy overwrites any earlier backup; for example, data.xml is copied to
                // data.xml.UpgradeBackup.
                if (File.Exists(projectPath))
                {
                    File.Copy(projectPath, projectPath + ".UpgradeBackup", true);
                }
                
                //3.32 changes
                if (project.ProjectVersion < PerseusProject.PermissionsAddedProjectVersion)
                {
                    // Only layers that implement ILayerPermissionUpgrade are changed; all other
                    // layers pass through untouched.
                    foreach (var layer in project.AllLayers<ILayer>(false))
                    {
                        if (layer is ILayerPermissionUpgrade)
                        {
                            ((ILayerPermissionUpgrade)layer).UpgradePermissions();
                        }                        
                    }
                }
            }

            //from now on the project is up to date
            project.ProjectVersion = PerseusProject.CurrentProjectVersion;
        }

        /// <summary>
        /// Order matters here. The old metadata folder is first moved to the new location as a
        /// whole, and then the remaining contents of the tiles folder are moved into it, leaving
        /// TIFF files behind.
        /// </summary>
        private void MoveMetaDataIfNeeded(TileLayer tileLayer, string projectLocation)
        {            
            if (NeedsToMoveMetaData(tileLayer))
            {
                // Captured before InitMetaDataLocation, so the old relative folder is still known
                // after the layer's location is reset.
                var oldMetaDataLocation = tileLayer.MetaDataLocation;
                tileLayer.InitMetaDataLocation();
                var newMetaDataLocation = tileLayer.GetTilesMetaDataLocation(projectLocation);

                //move everything in the MetaData folder to the tiles meta data folder
                Directory.CreateDirectory(Directory.GetParent(newMetaDataLocation).FullName);
                // Directory.Move requires that the target does not exist yet, which is why only
                // its parent is created above. The old location is relative to the project folder.
                Directory.Move(Path.Combine(projectLocation, oldMetaDataLocation), newMetaDataLocation);
                //now after the renaming, move everything in the Tiles folder to the tiles meta data folder
                var oldTilesLocation = tileLayer.GetTilesLocation(projectLocation);
                // A layer without a tiles folder only has its metadata folder moved.
                if (Directory.Exists(oldTilesLocation))
                {
                    //move subdirectories first...                             
                    MoveSubDirectories(oldTilesLocation, newMetaDataLocation);
                    //...then move anything else, excludes TIFF
                    MoveNonTifFiles(oldTilesLocation, newMetaDataLocation);
                }                
            }
        }

        private bool NeedsToMoveMetaData(TileLayer tileLayer)
        {
            // Compares only the first backslash-separated segment, case-sensitively. For example,
            // MetaData\abc returns false, while Tiles\abc or plain abc returns true.
            if (tileLayer.MetaDataLocation.Split('\\')[0].Equals("MetaData")) // it is already OK
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Handles only top-level files; subdirectories have already been moved by
        /// MoveSubDirectories.
        /// </summary>
        private static void MoveNonTifFiles(string sourceDir, string targetDir)
        {
            foreach (var file in Directory.EnumerateFiles(sourceDir))
            {
                // Files that have no extension are moved too. The StartsWith test keeps both
                // ".tif" and ".tiff" in any case in place, for example a.tif and B.TIFF stay while
                // a.xml moves.
                if (!Path.HasExtension(file) || !Path.GetExtension(file).StartsWith(".tif", StringComparison.OrdinalIgnoreCase))
                {
                    File.Move(file, Path.Combine(targetDir, Path.GetFileName(file)));
                }
            }
        }

        private static void MoveSubDirectories(string sourceDir, string targetDir)
        {
            foreach (var d in Directory.EnumerateDirectories(sourceDir))
            {
                // Each immediate subdirectory moves whole, with its contents, under its own name;
                // Directory.Move throws if that name already exists in targetDir.
                Directory.Move(d, Path.Combine(targetDir, Path.GetFileName(d)));
            }
        }             

        /// <summary>
        /// Reads displayName from the root element without deserializing. It returns null when the
        /// element is absent, while a missing or malformed file makes Load throw.
        /// </summary>
        public string ReadProjectName()
        {
            var filePath = FinalProjectPath(ProjectPath);

            var doc = new XmlDocument();
            doc.Load(filePath);
            var nsmgr = new XmlNamespaceManager(doc.NameTable);
            // XPath can match namespaced elements only through a prefix, so the namespace of the
            // serialized project elements is bound to "project".
            nsmgr.AddNamespace("project", "http://schemas.datacontract.org/2004/07/Rendario.Applications.Perseus.Project");

            var node = doc.DocumentElement.SelectSingleNode(@"project:displayName", nsmgr);

            if (node != null)
            {
                return node.InnerText;
            }

            return null;
        }

        /// <summary>
        /// Reads each component from the serialized System.Version fields. A missing component
        /// defaults to 1 for major and 0 otherwise; for example, a projectVersion holding only
        /// _Minor 5 yields 1.5.0.0.
        /// </summary>
        public Version ReadProjectVersion()
        {
            var filePath = FinalProjectPath(ProjectPath);

            var doc = new XmlDocument();
            doc.Load(filePath);
            var nsmgr = new XmlNamespaceManager(doc.NameTable);
            nsmgr.AddNamespace("project", "http://schemas.datacontract.org/2004/07/Rendario.Applications.Perseus.Project");
            nsmgr.AddNamespace("system", "http://schemas.datacontract.org/2004/07/System");

            var node = doc.DocumentElement.SelectSingleNode(@"project:projectVersion", nsmgr);

            if (node == null)
            {
                return null;
            }

            var major = 1;
            var majorNode = node.SelectSingleNode(@"system:_Major", nsmgr);
            if (majorNode != null)
            {
                major = Convert.ToInt16(majorNode.InnerText);
            }

            var minor = 0;
            var minorNode = node.SelectSingleNode(@"system:_Minor", nsmgr);
            if (minorNode != null)
            {
                minor = Convert.ToInt16(minorNode.InnerText);
            }

            var build = 0;
            var buildNode = node.SelectSingleNode(@"system:_Build", nsmgr);
            if (buildNode != null)
            {
                build = Convert.ToInt16(buildNode.InnerText);
            }

            var revision = 0;
            var revisionNode = node.SelectSingleNode(@"system:_Revision", nsmgr);
            if (revisionNode != null)
            {
                revision = Convert.ToInt16(revisionNode.InnerText);
            }


            return new Version(major, minor, build, revision);
        }

        /// <summary>
        /// Scans every ProjectOpenedRecord under History and keeps the highest ApplicationVersion;
        /// for example, records holding 2.1 and 3.0 give 3.0.0.0. It returns null when there is no
        /// History element or no records.
        /// </summary>
        public Version ReadLatestVersionUsed()
        {
            var filePath = FinalProjectPath(ProjectPath);

            var doc = new XmlDocument();
            doc.Load(filePath);
            var nsmgr = new XmlNamespaceManager(doc.NameTable);
            nsmgr.AddNamespace("project", "http://schemas.datacontract.org/2004/07/Rendario.Applications.Perseus.Project");
            nsmgr.AddNamespace("record", "http://schemas.microsoft.com/2003/10/Serialization/");
            nsmgr.AddNamespace("system", "http://schemas.datacontract.org/2004/07/System");

            var history = doc.DocumentElement.SelectSingleNode(@"project:History", nsmgr);
            Version latestProjectVersion = null;

            if (history != null)
            {
                var rechistory = history.SelectNodes(@"project:ProjectOpenedRecord", nsmgr);
                if ((rechistory != null) && (rechistory.Count > 0))
                {
                    latestProjectVersion = new Version(1,0,0,0);
                    foreach (var p in rechistory)
                    {
                        var node = ((XmlNode)p).SelectSingleNode(@"project:ApplicationVersion", nsmgr);
                        if (node != null)
                        {
                            var major = 1;
                            var majorNode = node.SelectSingleNode(@"system:_Major", nsmgr);
                            if (majorNode != null)
                            {
                                major = Convert.ToInt16(majorNode.InnerText);
                            }

                            var minor = 0;
                            var minorNode = node.SelectSingleNode(@"system:_Minor", nsmgr);
                            if (minorNode != null)
                            {
                                minor = Convert.ToInt16(minorNode.InnerText);
                            }

                            var build = 0;
                            var buildNode = node.SelectSingleNode(@"system:_Build", nsmgr);
                            if (buildNode != null)
                            {
                                build = Convert.ToInt16(buildNode.InnerText);
                            }

                            var revision = 0;
                            var revisionNode = node.SelectSingleNode(@"system:_Revision", nsmgr);
                            if (revisionNode != null)
                            {
                                revision = Convert.ToInt16(revisionNode.InnerText);
                            }

                            var version = new Version(major, minor, build, revision);
                            if (version > latestProjectVersion)
                            {
                                latestProjectVersion = version;
                            }
                        }
                    }
                }
            }

            return latestProjectVersion;
        }

        /// <summary>
        /// Unlike the other helpers, any failure here, including a missing or malformed file,
        /// yields null instead of an exception.
        /// </summary>
        public string ReadProjectDescription()
        {
            try
            {
                var filePath = FinalProjectPath(ProjectPath);

                var doc = new XmlDocument();
                doc.Load(filePath);
                var nsmgr = new XmlNamespaceManager(doc.NameTable);
                nsmgr.AddNamespace("project", "http://schemas.datacontract.org/2004/07/Rendario.Applications.Perseus.Project");

                var node = doc.DocumentElement.SelectSingleNode(@"project:description", nsmgr);
                return node?.InnerText;
            }
            catch
            {
                //Description is optional so do not fail
                return null;
            }
        }

        /// <summary>
        /// Checks whether the project data file contains VS1 layers which cannot be read by this version. 
        /// Parses the file directly without de-serialization. Returns true if VS1 layers are present.
        /// </summary>
        public bool CheckIfContainsVS1TileLayers()
        {
            var filePath = FinalProjectPath(ProjectPath);

            var doc = new XmlDocument();
            doc.Load(filePath);
            var nsmgr = new XmlNamespaceManager(doc.NameTable);
            nsmgr.AddNamespace("project", "http://schemas.datacontract.org/2004/07/Rendario.Applications.Perseus.Project");
            nsmgr.AddNamespace("record", "http://schemas.microsoft.com/2003/10/Serialization/");
            nsmgr.AddNamespace("system", "http://schemas.datacontract.org/2004/07/System");
            nsmgr.AddNamespace("array", "http://schemas.microsoft.com/2003/10/Serialization/Arrays");

            // Walks LayerGroups, then each LayerGroup, then the direct children of its Layers
            // element. A missing level at any point simply yields false, and deeper nesting is not
            // searched.
            var layerGroupsNode = doc.DocumentElement.SelectSingleNode(@"project:LayerGroups", nsmgr);
            if (layerGroupsNode != null)
            {
                var layerGroups = layerGroupsNode.SelectNodes(@"project:LayerGroup", nsmgr);
                if (layerGroups != null && layerGroups.Count > 0)
                {
                    foreach (var group in layerGroups)
                    {
                        var layersNode = ((XmlNode)group).SelectSingleNode(@"project:Layers", nsmgr);
                        if (layersNode != null)
                        {
                            var layers = layersNode.ChildNodes;
                            if (layers != null && layers.Count > 0)
                            {
                                foreach (var l in layers)
                                {
                                    var guidNode = ((XmlNode)l).SelectSingleNode(@"project:pluginGuid", nsmgr);
                                    // Plain string equality, so the stored text must match this
                                    // exact lowercase, hyphenated form.
                                    if (guidNode != null && guidNode.InnerText == "96fa2bdf-b937-4a38-93c2-1b7edb1eeb22")
                                    {
                                        return true; // as soon as a VS1 tile layer is found return, no need to search all the file
                                    }
                                }
                            }                        
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns Guid.Empty when the guid element is absent; text that is not a valid GUID makes
        /// Guid.Parse throw.
        /// </summary>
        public Guid ReadProjectGuid()
        {
            var filePath = FinalProjectPath(ProjectPath);

            var doc = new XmlDocument();
            doc.Load(filePath);
            var nsmgr = new XmlNamespaceManager(doc.NameTable);
            nsmgr.AddNamespace("project", "http://schemas.datacontract.org/2004/07/Rendario.Applications.Perseus.Project");

            var node = doc.DocumentElement.SelectSingleNode(@"project:guid", nsmgr);

            if (node != null)
            {
                return Guid.Parse(node.InnerText);
            }

            return Guid.Empty;
        }

        /// <summary>
        /// Releases only the background worker; synchronous reads and the XML helpers do not depend
        /// on it.
        /// </summary>
        public void Dispose()
        {
            if (workerThread != null)
            {
                workerThread.Dispose();
                workerThread = null;
            }
        }
    }
}
