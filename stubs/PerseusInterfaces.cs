// Stand-in for the application's interface assembly (Rendario.Applications.Perseus.Interfaces): the
// service interfaces that src/ implements or calls, the project history entry and the stitching data
// store, with only the members that are called.
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Maps.Common.Services;
using Maps.Plugins.Interfaces;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.Interfaces
{
    public interface IProjectService
    {
        PerseusProject CurrentProject { get; }
        void CreateOrUpdateLockFile();
        event EventHandler<CurrentProjectChangedEventArgs> CurrentProjectChanging;
        event EventHandler<CurrentProjectChangedEventArgs> CurrentProjectChanged;
        event EventHandler<CurrentProjectChangedEventArgs> CurrentProjectPostChanged;
    }

    /// <summary>The project service as the application itself sees it; nothing calls through it here.</summary>
    public interface IProjectServiceInternal
    {
    }

    public interface IHistogramService
    {
        Task<bool> SerializeContent(PerseusProject project);
        Task<bool> DeserializeContent(PerseusProject project, Action<double> progressUpdateAction = null);
        void Clear();
        IHistogram GetHistogram(Guid channelGuid);
    }

    public interface IProjectWatcher
    {
        event EventHandler<TileLayerChangedEventArgs> TileLayerChanged;
        event EventHandler<ImagePyramidLayerChangedEventArgs> ImagePyramidLayerChanged;
        event EventHandler<LargeImageLayerChangedEventArgs> LargeImageLayerChanged;
        event EventHandler<GroupPropertyChangedEventArgs> GroupPropertyChanged;
        event EventHandler<AnnotationLayerChangedEventArgs> AnnotationLayerChanged;
        event EventHandler<LayerMovedEventArgs> LayerMoved;
        event EventHandler<ImageLayerChangedEventArgs> ImageLayerChanged;
        event EventHandler<ProjectChangeEventArgs> ProjectChanged;
    }

    public interface IPerseusApplication
    {
        IServiceContainer ServiceContainer { get; }
        IMicroscopeManager ActiveMicroscopeManager { get; }
        IImagePyramidManager ImagePyramidManager { get; }
        IStitchManager StitchManager { get; }
        IPluginContainer PluginContainer { get; }
        IProjectWatcher ProjectWatcher { get; }
        IPerseusApplicationInfo PerseusApplicationInfo { get; }
    }

    public interface IPerseusApplicationInfo
    {
        bool IsOfflineViewer { get; }
    }

    public interface IMicroscopeManager
    {
        Guid PluginGuid { get; }
        string MicroscopeModel { get; }
        Version MicroscopeVersion { get; }
    }

    public interface IImagePyramidManager
    {
        void RefreshImagePyramidLayer(ILayer layer);
        void ChangeServiceLogLocation();
    }

    public interface IStitchManager
    {
        StitchingDataStore GetStitchingDataStore(TileLayer tileLayer, string projectLocation, bool create);
        void SaveStitchingDataStore(StitchingDataStore dataStore, TileLayer tileLayer, string projectLocation);
        void ChangeServiceLogLocation();
    }

    [DataContract]
    public class StitchingDataStore
    {
        [DataMember]
        public TileSet TileSet { get; private set; } = new TileSet();
    }

    [DataContract]
    public class TileSet
    {
        [DataMember]
        public string TileImageFolder { get; set; }
    }

    public interface IPluginContainer
    {
        IEnumerable<T> GetServices<T>();
        IPluginFactory GetPlugin(Guid pluginGuid);
    }

    public interface IProjectAutoSaveService
    {
        IDisposable SuspendProjectAutoSave(string reason);
    }

    public interface IProjectSettings
    {
        string ProjectDataFilename { get; }
        string ProjectDataFolder { get; }
        string DefaultProjectDataFolder { get; }
        string ProjectLaunchFilename { get; }
    }

    public interface IProjectHistory
    {
        IList<ProjectInfo> Projects { get; }
    }

    /// <summary>One entry of the project history.</summary>
    public class ProjectInfo
    {
        public Guid Guid { get; set; }
        public string FileSystemLocation { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public DateTime LastAccess { get; set; }
    }

    public interface IUnsupportedProjectException
    {
    }
}
