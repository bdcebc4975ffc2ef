// Stand-in for the host application (IPerseusApplication): it holds what the host hands it. The microscope
// manager (a device), the image pyramid manager (a renderer) and the stitch manager (a stitcher) are plain
// stand-ins: ChangeServiceLogLocation points their log at the current project's folder, the pyramid manager
// logs each layer it refreshes, and the stitch manager reads and writes a tile layer's stitching data store
// in that layer's metadata folder.
using System;
using System.Collections.Generic;
using System.IO;
using Maps.Common.Services;
using Maps.Common.Utils;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.Interfaces
{
    public class PerseusApplication : IPerseusApplication, IPerseusApplicationInfo
    {
        public IServiceContainer ServiceContainer { get; set; }
        public IMicroscopeManager ActiveMicroscopeManager { get; set; }
        public IImagePyramidManager ImagePyramidManager { get; set; }
        public IStitchManager StitchManager { get; set; }
        public IPluginContainer PluginContainer { get; set; }
        public IProjectWatcher ProjectWatcher { get; set; }
        public bool IsOfflineViewer { get; set; }
        public IPerseusApplicationInfo PerseusApplicationInfo => this;
    }

    public class MicroscopeManager : IMicroscopeManager
    {
        public MicroscopeManager(string microscopeModel, Version microscopeVersion, Guid pluginGuid)
        {
            MicroscopeModel = microscopeModel;
            MicroscopeVersion = microscopeVersion;
            PluginGuid = pluginGuid;
        }

        public Guid PluginGuid { get; private set; }
        public string MicroscopeModel { get; private set; }
        public Version MicroscopeVersion { get; private set; }
    }

    /// <summary>A service whose log file sits in the current project's folder.</summary>
    public abstract class ProjectLoggingManager
    {
        /// <summary>The folder of the log; null while no project is open.</summary>
        public string LogLocation { get; private set; }

        public void ChangeServiceLogLocation()
        {
            LogLocation = MapsServices.GetService<IProjectService>().CurrentProject?.FileSystemLocation;
        }

        protected void Log(string message)
        {
            if (LogLocation != null)
                File.AppendAllText(Path.Combine(LogLocation, GetType().Name + ".log"), DateTime.Now.ToString("s") + " " + message + Environment.NewLine);
        }
    }

    public class ImagePyramidManager : ProjectLoggingManager, IImagePyramidManager
    {
        public List<ILayer> RefreshedLayers { get; } = new List<ILayer>();

        public void RefreshImagePyramidLayer(ILayer layer)
        {
            RefreshedLayers.Add(layer);
            Log("Refreshed layer " + ((Layer)layer).DisplayName + " at " + ((Layer)layer).ProjectFileSystemPath);
        }
    }

    public class StitchManager : ProjectLoggingManager, IStitchManager
    {
        public const string DataStoreFileName = "StitchingDataStore.xml";

        public StitchingDataStore GetStitchingDataStore(TileLayer tileLayer, string projectLocation, bool create)
        {
            string path = Path.Combine(tileLayer.GetTilesMetaDataLocation(projectLocation), DataStoreFileName);
            if (!File.Exists(path))
                return create ? new StitchingDataStore() : null;

            using (var stream = File.OpenRead(path))
            {
                return DataContractSerializer.Deserialize<StitchingDataStore>(stream);
            }
        }

        public void SaveStitchingDataStore(StitchingDataStore dataStore, TileLayer tileLayer, string projectLocation)
        {
            string folder = tileLayer.GetTilesMetaDataLocation(projectLocation);
            Directory.CreateDirectory(folder);
            using (var stream = File.Create(Path.Combine(folder, DataStoreFileName)))
            {
                DataContractSerializer.Serialize(stream, dataStore);
            }
            Log("Saved stitching data of layer " + tileLayer.DisplayName);
        }
    }
}
