// Stand-in for the plug-in interface assemblies (Maps.Plugins.Interfaces, .Project, .Services,
// Maps.Plugins.Data, Maps.Plugins.DataTypes): the interfaces and data types that src/ and the host use,
// with only the members they call.
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Project;

namespace Maps.Plugins.Interfaces
{
    public interface IChannelDefinition : INotifyPropertyChanged
    {
    }

    public interface IChannelGroup : INotifyPropertyChanged
    {
    }

    public interface IMultiChannelVisibleLayer
    {
    }

    public interface IHistogram
    {
        int MaxPixelIntensity { get; }
    }

    /// <summary>What a plug-in sees of a layer.</summary>
    public interface ILayerAdapter
    {
    }

    public interface ILayerGroup : ILayerAdapter
    {
        string DisplayName { set; }
    }

    public interface IPluginFactory
    {
        string DisplayName { get; }
    }

    public interface IProgressHandler
    {
        string CurrentActivity { get; set; }
        double Progress { get; set; }
    }
}

namespace Maps.Plugins.Interfaces.Project
{
    /// <summary>What a plug-in sees of a project.</summary>
    public interface IProjectAdapter
    {
        string DisplayName { get; }
        string FileSystemLocation { get; }
    }

    public interface IProjectLoading
    {
        Guid PluginGuid { get; }
        void LoadProject(IProjectAdapter project, IProgressHandler progressHandler);
    }

    public interface IProjectSaving
    {
        Guid PluginGuid { get; }
        void SaveProject(IProjectAdapter project, IProgressHandler progressHandler);
    }
}

namespace Maps.Plugins.Interfaces.Services
{
    public interface ILayersManagerService
    {
        ILayerGroup CreateLayerGroup(string displayName, ILayerGroup parentGroup);
        void MoveLayer(ILayerAdapter layer, ILayerGroup targetGroup);
        void MoveLayer(ILayerAdapter layer, ILayerGroup targetGroup, int index);
        void DeleteLayer(ILayerAdapter layer);
    }
}

namespace Maps.Plugins.Data
{
    public class TileData : INotifyPropertyChanged
    {
        private string imageFileName;

        public event PropertyChangedEventHandler PropertyChanged;

        public string ImageFileName
        {
            get { return imageFileName; }
            set
            {
                imageFileName = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ImageFileName)));
            }
        }
    }

    public class ObservableTileDataArray : ObservableCollection<TileData>
    {
    }
}

namespace Maps.Plugins.DataTypes
{
    public class LocationChangedEventArgs : EventArgs
    {
    }
}
