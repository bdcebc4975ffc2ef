// Stand-in for the layer classes of the application's project model (Rendario.Applications.Perseus.Project):
// layers and groups that raise PropertyChanged with themselves as sender (a ProjectFileSystemPath change as
// DetailedPropertyChangedEventArgs<string>), channels with their histograms, and the tile layer with its
// metadata folder and the events the project watcher relays. The operations that raise those events live in
// the application, which is not here, so each event has a public Raise method.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Windows.Media;
using Maps.Plugins.Data;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Interfaces;
using Rendario.Applications.Perseus.HolderManager;

namespace Rendario.Applications.Perseus.Project
{
    public interface ILayer
    {
        bool IsSelected { get; }
        bool Visible { set; }
        ILayerAdapter CreateAdapter();
    }

    public interface ILayerPermissionUpgrade
    {
        void UpgradePermissions();
    }

    [Flags]
    public enum LayerPermissions
    {
        None = 0,
        Rename = 1,
        Move = 2,
        Delete = 4,
        All = Rename | Move | Delete
    }

    public class DetailedPropertyChangedEventArgs<T> : PropertyChangedEventArgs
    {
        public DetailedPropertyChangedEventArgs(string propertyName, T oldValue, T newValue) : base(propertyName)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }

        public T OldValue { get; private set; }
        public T NewValue { get; private set; }
    }

    [DataContract]
    public abstract class Layer : ILayer, ILayerPermissionUpgrade, INotifyPropertyChanged
    {
        [DataMember(Name = "DisplayName")]
        private string displayName;
        [DataMember(Name = "Visible")]
        private bool visible = true;
        [DataMember(Name = "ProjectFileSystemPath")]
        private string projectFileSystemPath;
        [DataMember(Name = "Permissions")]
        private LayerPermissions permissions = LayerPermissions.All;
        private bool isSelected;

        protected Layer(string displayName)
        {
            this.displayName = displayName;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string DisplayName
        {
            get { return displayName; }
            set { Set(ref displayName, value); }
        }

        public bool IsSelected
        {
            get { return isSelected; }
            set { Set(ref isSelected, value); }
        }

        public bool Visible
        {
            get { return visible; }
            set { Set(ref visible, value); }
        }

        /// <summary>Saved with the layer: a project from before 3.32 holds none.</summary>
        public LayerPermissions Permissions => permissions;

        /// <summary>The layer's folder (an image layer: its image file), relative to the project folder.</summary>
        public string ProjectFileSystemPath
        {
            get { return projectFileSystemPath; }
            internal set
            {
                string oldValue = projectFileSystemPath;
                if (oldValue != value)
                {
                    projectFileSystemPath = value;
                    OnPropertyChanged(new DetailedPropertyChangedEventArgs<string>(nameof(ProjectFileSystemPath), oldValue, value));
                }
            }
        }

        public void UpgradePermissions()
        {
            permissions = LayerPermissions.All;
        }

        public ILayerAdapter CreateAdapter()
        {
            return new LayerAdapter(this);
        }

        protected void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
            }
        }

        private void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, e);
        }
    }

    [DataContract]
    [KnownType(typeof(LayerGroup)), KnownType(typeof(TileLayer)), KnownType(typeof(PreviewLayer)), KnownType(typeof(ImageLayer))]
    [KnownType(typeof(ImagePyramidLayer)), KnownType(typeof(LargeImageLayer)), KnownType(typeof(AnnotationLayer))]
    [KnownType(typeof(MeasurementLayer)), KnownType(typeof(GridSquaresLayer)), KnownType(typeof(HolderLayer))]
    [KnownType(typeof(HolderOutlineLayer)), KnownType(typeof(HolderFiducialLayer))]
    public abstract class GroupLayer : Layer, ILayerGroup
    {
        [DataMember(Name = "Layers")]
        private ObservableCollection<ILayer> layers;

        protected GroupLayer(string displayName) : base(displayName)
        {
        }

        public ObservableCollection<ILayer> Layers => layers ??= new ObservableCollection<ILayer>();
    }

    [DataContract]
    public class LayerGroup : GroupLayer
    {
        public LayerGroup(string displayName) : base(displayName)
        {
        }
    }

    [DataContract]
    public class PreviewLayer : GroupLayer
    {
        public PreviewLayer(string displayName) : base(displayName)
        {
        }
    }

    [DataContract]
    public class AnnotationLayer : GroupLayer
    {
        public AnnotationLayer(string displayName) : base(displayName)
        {
        }
    }

    [DataContract]
    public class LargeImageLayer : GroupLayer
    {
        public LargeImageLayer(string displayName) : base(displayName)
        {
        }
    }

    [DataContract]
    public class ImagePyramidLayer : GroupLayer
    {
        [DataMember(Name = "PreprocessParameters")]
        private string preprocessParameters;

        public ImagePyramidLayer(string displayName) : base(displayName)
        {
        }

        public event EventHandler PreprocessParametersChanged;

        public string PreprocessParameters
        {
            get { return preprocessParameters; }
            set
            {
                preprocessParameters = value;
                PreprocessParametersChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    [DataContract]
    public class ImageLayer : Layer
    {
        public ImageLayer(string displayName, string imageFileName) : base(displayName)
        {
            ImageFileName = imageFileName;
        }

        [DataMember]
        public string ImageFileName { get; private set; }
    }

    [DataContract]
    public class MeasurementLayer : Layer
    {
        public MeasurementLayer(string displayName) : base(displayName)
        {
        }
    }

    [DataContract]
    public class GridSquaresLayer : Layer
    {
        public GridSquaresLayer(string displayName) : base(displayName)
        {
        }
    }

    [DataContract]
    public class Histogram : IHistogram
    {
        [DataMember(Name = "Counts")]
        private long[] counts;

        /// <summary>An empty histogram with one bin for each intensity from 0 to maxValue.</summary>
        public static Histogram Create16Bit(ushort maxValue)
        {
            return new Histogram { counts = new long[maxValue + 1] };
        }

        /// <summary>The count of each intensity.</summary>
        public long[] Counts => counts;

        /// <summary>The highest intensity with a count; -1 when empty.</summary>
        public int MaxPixelIntensity => Array.FindLastIndex(counts, count => count > 0);

        public bool IsDirty { get; set; }
    }

    /// <summary>A named part of a multi-channel layer that raises PropertyChanged with itself as sender.</summary>
    [DataContract]
    public abstract class ChannelItem : INotifyPropertyChanged
    {
        [DataMember(Name = "Name")]
        private string name;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Name
        {
            get { return name; }
            set
            {
                name = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Name)));
            }
        }
    }

    [DataContract]
    public class ChannelDefinition : ChannelItem, IChannelDefinition
    {
        [DataMember(Name = "Guid")]
        private Guid guid = Guid.NewGuid();

        public Guid Guid => guid;

        [DataMember]
        public Histogram Histogram { get; set; }
    }

    /// <summary>The application's channel groups are runtime state: not saved with the project.</summary>
    public class ChannelGroup : ChannelItem, IChannelGroup
    {
    }

    [DataContract]
    public class MultiChannelVisibleLayer : GroupLayer, IMultiChannelVisibleLayer
    {
        [DataMember(Name = "ChannelDefinitions")]
        private ObservableCollection<ChannelDefinition> channelDefinitions;
        private ObservableCollection<IChannelGroup> channelGroups;

        public MultiChannelVisibleLayer(string displayName) : base(displayName)
        {
            WireChannelEvents();
        }

        /// <summary>Raised with the layer as sender when channels are added or removed.</summary>
        public event NotifyCollectionChangedEventHandler ChannelsChanged;
        public event NotifyCollectionChangedEventHandler ChannelGroupsChanged;

        public ObservableCollection<ChannelDefinition> ChannelDefinitions => channelDefinitions;
        public ObservableCollection<IChannelGroup> ChannelGroups => channelGroups;

        internal void WireChannelEvents()
        {
            channelDefinitions ??= new ObservableCollection<ChannelDefinition>();
            channelGroups ??= new ObservableCollection<IChannelGroup>();
            channelDefinitions.CollectionChanged -= Channels_CollectionChanged;
            channelDefinitions.CollectionChanged += Channels_CollectionChanged;
            channelGroups.CollectionChanged -= ChannelGroups_CollectionChanged;
            channelGroups.CollectionChanged += ChannelGroups_CollectionChanged;
        }

        private void Channels_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            ChannelsChanged?.Invoke(this, e);
        }

        private void ChannelGroups_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            ChannelGroupsChanged?.Invoke(this, e);
        }
    }

    [DataContract]
    public class TileLayer : MultiChannelVisibleLayer
    {
        [DataMember(Name = "pluginGuid")]
        private Guid pluginGuid;
        [DataMember(Name = "Guid")]
        private Guid guid = Guid.NewGuid();
        [DataMember(Name = "MetaDataLocation")]
        private string metaDataLocation;
        [DataMember(Name = "PixelFormat")]
        private PixelFormat pixelFormat = PixelFormats.Gray8;
        private ObservableTileDataArray tiles;

        public TileLayer(string displayName, Guid pluginGuid) : base(displayName)
        {
            this.pluginGuid = pluginGuid;
            InitMetaDataLocation();
        }

        public event EventHandler<TileLayerResizedEventArgs> Resized;
        public event EventHandler<TileLayerResizeEventArgs> ResizeBegin;
        public event EventHandler<TileLayerResizeEventArgs> ResizeFinished;
        public event EventHandler<TileLayerResetEventArgs> LayerReset;
        public event EventHandler<TileLayerPlaneResetEventArgs> LayerPlaneReset;
        public event EventHandler<TileMovedEventArgs> TileMoved;
        public event EventHandler<TileDeletedEventArgs> TileDeleted;
        public event EventHandler<TileImageChangedEventArgs> TileImageChanged;
        public event EventHandler<TileImageRenamedEventArgs> TileImageRenamed;
        public event EventHandler<LayerDraggedEventArgs> DragFinished;
        public event EventHandler TilesQueuedStateInvalidated;
        public event EventHandler<LocationChangedEventArgs> OriginChanged;

        public Guid PluginGuid => pluginGuid;

        /// <summary>The layer's metadata folder relative to the project folder, backslash-separated.</summary>
        public string MetaDataLocation => metaDataLocation;

        public PixelFormat PixelFormat
        {
            get { return pixelFormat; }
            set { pixelFormat = value; }
        }

        /// <summary>The tiles are the application's runtime data: not saved with the project.</summary>
        public ObservableTileDataArray Tiles => tiles ??= new ObservableTileDataArray();

        public void InitMetaDataLocation()
        {
            metaDataLocation = "MetaData\\" + guid.ToString("D");
        }

        public string GetTilesMetaDataLocation(string projectLocation)
        {
            return Path.Combine(new[] { projectLocation }.Concat(metaDataLocation.Split('\\')).ToArray());
        }

        public string GetTilesLocation(string projectLocation)
        {
            return Path.Combine(projectLocation, ProjectFileSystemPath);
        }

        public void RaiseResized() => Resized?.Invoke(this, new TileLayerResizedEventArgs());
        public void RaiseResizeBegin() => ResizeBegin?.Invoke(this, new TileLayerResizeEventArgs());
        public void RaiseResizeFinished() => ResizeFinished?.Invoke(this, new TileLayerResizeEventArgs());
        public void RaiseLayerReset() => LayerReset?.Invoke(this, new TileLayerResetEventArgs());
        public void RaiseLayerPlaneReset() => LayerPlaneReset?.Invoke(this, new TileLayerPlaneResetEventArgs());
        public void RaiseTileMoved() => TileMoved?.Invoke(this, new TileMovedEventArgs());
        public void RaiseTileDeleted() => TileDeleted?.Invoke(this, new TileDeletedEventArgs());
        public void RaiseTileImageChanged() => TileImageChanged?.Invoke(this, new TileImageChangedEventArgs());
        public void RaiseTileImageRenamed() => TileImageRenamed?.Invoke(this, new TileImageRenamedEventArgs());
        public void RaiseDragFinished() => DragFinished?.Invoke(this, new LayerDraggedEventArgs());
        public void RaiseTilesQueuedStateInvalidated() => TilesQueuedStateInvalidated?.Invoke(this, EventArgs.Empty);
        public void RaiseOriginChanged() => OriginChanged?.Invoke(this, new LocationChangedEventArgs());
    }

    public class LayerBeingRemovedEventArgs : EventArgs
    {
        public LayerBeingRemovedEventArgs(ILayer layer)
        {
            Layer = layer;
        }

        public ILayer Layer { get; private set; }
    }

    public class LayerDraggedEventArgs : EventArgs { }
    public class TileLayerResizedEventArgs : EventArgs { }
    public class TileLayerResizeEventArgs : EventArgs { }
    public class TileLayerResetEventArgs : EventArgs { }
    public class TileLayerPlaneResetEventArgs : EventArgs { }
    public class TileMovedEventArgs : EventArgs { }
    public class TileDeletedEventArgs : EventArgs { }
    public class TileImageChangedEventArgs : EventArgs { }
    public class TileImageRenamedEventArgs : EventArgs { }
}
