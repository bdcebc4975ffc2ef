// Stand-in for the event argument types of the application's interface assembly
// (Rendario.Applications.Perseus.Interfaces): what the project service and the project watcher raise.
using System;
using System.ComponentModel;
using Maps.Plugins.Data;
using Maps.Plugins.Interfaces;
using Rendario.Applications.Perseus.HolderManager;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.Interfaces
{
    public class CurrentProjectChangedEventArgs : EventArgs
    {
        public CurrentProjectChangedEventArgs(PerseusProject previousProject, PerseusProject currentProject)
        {
            PreviousProject = previousProject;
            CurrentProject = currentProject;
        }

        public PerseusProject PreviousProject { get; private set; }
        public PerseusProject CurrentProject { get; private set; }
    }

    public class CurrentProjectWillBeSavedEventArgs : EventArgs
    {
        public CurrentProjectWillBeSavedEventArgs(PerseusProject project, bool quietly)
        {
            Project = project;
            Quietly = quietly;
        }

        public PerseusProject Project { get; private set; }
        public bool Quietly { get; private set; }
    }

    public class CurrentProjectHasBeenSavedEventArgs : CurrentProjectWillBeSavedEventArgs
    {
        public CurrentProjectHasBeenSavedEventArgs(PerseusProject project, bool quietly, bool screenshotToTake) : base(project, quietly)
        {
            ScreenshotToTake = screenshotToTake;
        }

        public bool ScreenshotToTake { get; private set; }
    }

    public class ProjectLoadBeginEventArgs : EventArgs
    {
        public ProjectLoadBeginEventArgs(string projectPath)
        {
            ProjectPath = projectPath;
        }

        public string ProjectPath { get; private set; }
        public EventHandler CancelHandler { get; set; }
    }

    public class ProjectLoadEndEventArgs : EventArgs
    {
        public ProjectLoadEndEventArgs(PerseusProject project)
        {
            Project = project;
        }

        public PerseusProject Project { get; private set; }
        public EventHandler CancelHandler { get; set; }
    }

    public class ProjectLoadProgressChangedEventArgs : EventArgs
    {
        public ProjectLoadProgressChangedEventArgs(string projectPath, int progressPercentage)
        {
            ProjectPath = projectPath;
            ProgressPercentage = progressPercentage;
        }

        public string ProjectPath { get; private set; }
        public int ProgressPercentage { get; private set; }
    }

    public class ProjectLoadInBackgroundFinishedEventArgs : EventArgs
    {
        public ProjectLoadInBackgroundFinishedEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; private set; }
    }

    public class ProjectChangeEventArgs : EventArgs
    {
        public PerseusProject OldProject { get; set; }
        public PerseusProject NewProject { get; set; }
    }

    public class LayerAddedEventArgs : EventArgs
    {
        public ILayer Layer { get; set; }
    }

    public class LayerRemovedEventArgs : EventArgs
    {
        public ILayer Layer { get; set; }
    }

    public class LayerMovedEventArgs : EventArgs
    {
        public Rendario.Applications.Perseus.ILayerGroup OriginalLayerGroup { get; set; }
        public ILayer Layer { get; set; }
    }

    public class GroupAddedEventArgs : EventArgs
    {
        public LayerGroup LayerGroup { get; set; }
    }

    public class GroupRemovedEventArgs : EventArgs
    {
        public LayerGroup LayerGroup { get; set; }
    }

    public class SelectedItemChangedEventArgs : EventArgs
    {
        public object SelectedItem { get; set; }
        public bool Selected { get; set; }
    }

    /// <summary>Base of the watcher's "property of an item changed" arguments.</summary>
    public abstract class ItemPropertyChangedEventArgs<T> : EventArgs
    {
        protected ItemPropertyChangedEventArgs(T item, string propertyName)
        {
            Item = item;
            PropertyName = propertyName;
        }

        protected T Item { get; private set; }
        public string PropertyName { get; private set; }
    }

    /// <summary>Base of the watcher's "layer property changed" arguments.</summary>
    public abstract class LayerPropertyChangedEventArgs<T> : ItemPropertyChangedEventArgs<T>
    {
        protected LayerPropertyChangedEventArgs(T layer, PropertyChangedEventArgs propertyChangedEventArgs) : base(layer, propertyChangedEventArgs.PropertyName)
        {
            PropertyChangedEventArgs = propertyChangedEventArgs;
        }

        public PropertyChangedEventArgs PropertyChangedEventArgs { get; private set; }
    }

    public class GroupPropertyChangedEventArgs : LayerPropertyChangedEventArgs<LayerGroup>
    {
        public GroupPropertyChangedEventArgs(LayerGroup layerGroup, PropertyChangedEventArgs e) : base(layerGroup, e) { }
        public LayerGroup LayerGroup => Item;
    }

    public class TileLayerChangedEventArgs : LayerPropertyChangedEventArgs<TileLayer>
    {
        public TileLayerChangedEventArgs(TileLayer tileLayer, PropertyChangedEventArgs e) : base(tileLayer, e) { }
        public TileLayer TileLayer => Item;
    }

    public class AnnotationLayerChangedEventArgs : LayerPropertyChangedEventArgs<AnnotationLayer>
    {
        public AnnotationLayerChangedEventArgs(AnnotationLayer annotationLayer, PropertyChangedEventArgs e) : base(annotationLayer, e) { }
        public AnnotationLayer AnnotationLayer => Item;
    }

    public class MeasurementLayerChangedEventArgs : LayerPropertyChangedEventArgs<MeasurementLayer>
    {
        public MeasurementLayerChangedEventArgs(MeasurementLayer measurementLayer, PropertyChangedEventArgs e) : base(measurementLayer, e) { }
        public MeasurementLayer MeasurementLayer => Item;
    }

    public class ImageLayerChangedEventArgs : LayerPropertyChangedEventArgs<ImageLayer>
    {
        public ImageLayerChangedEventArgs(ImageLayer imageLayer, PropertyChangedEventArgs e) : base(imageLayer, e) { }
        public ImageLayer ImageLayer => Item;
    }

    public class ImagePyramidLayerChangedEventArgs : LayerPropertyChangedEventArgs<ImagePyramidLayer>
    {
        public ImagePyramidLayerChangedEventArgs(ImagePyramidLayer pyramidLayer, PropertyChangedEventArgs e) : base(pyramidLayer, e) { }
        public ImagePyramidLayer PyramidLayer => Item;
    }

    public class LargeImageLayerChangedEventArgs : LayerPropertyChangedEventArgs<LargeImageLayer>
    {
        public LargeImageLayerChangedEventArgs(LargeImageLayer largeImageLayer, PropertyChangedEventArgs e) : base(largeImageLayer, e) { }
        public LargeImageLayer LargeImageLayer => Item;
    }

    public class PreviewLayerChangedEventArgs : ItemPropertyChangedEventArgs<PreviewLayer>
    {
        public PreviewLayerChangedEventArgs(PreviewLayer previewLayer, string propertyName) : base(previewLayer, propertyName) { }
        public PreviewLayer PreviewLayer => Item;
    }

    public class HolderChangedEventArgs : ItemPropertyChangedEventArgs<HolderLayer>
    {
        public HolderChangedEventArgs(HolderLayer holder, string propertyName) : base(holder, propertyName) { }
        public HolderLayer Holder => Item;
    }

    public class TileChangedEventArgs : ItemPropertyChangedEventArgs<TileData>
    {
        public TileChangedEventArgs(TileData tile, string propertyName) : base(tile, propertyName) { }
        public TileData Tile => Item;
    }

    public class TilesQueuedStateInvalidatedEventArgs : EventArgs
    {
        public TilesQueuedStateInvalidatedEventArgs(TileLayer tileLayer)
        {
            TileLayer = tileLayer;
        }

        public TileLayer TileLayer { get; private set; }
    }

    /// <summary>A property of a channel or channel group changed; Layer is the layer that holds it.</summary>
    public abstract class ChannelItemPropertyChangedEventArgs<T> : ItemPropertyChangedEventArgs<T>
    {
        protected ChannelItemPropertyChangedEventArgs(IMultiChannelVisibleLayer layer, T item, string propertyName) : base(item, propertyName)
        {
            Layer = layer;
        }

        public IMultiChannelVisibleLayer Layer { get; private set; }
    }

    public class ChannelPropertyChangedEventArgs : ChannelItemPropertyChangedEventArgs<IChannelDefinition>
    {
        public ChannelPropertyChangedEventArgs(IMultiChannelVisibleLayer layer, IChannelDefinition channel, string propertyName) : base(layer, channel, propertyName) { }
        public IChannelDefinition Channel => Item;
    }

    public class ChannelGroupPropertyChangedEventArgs : ChannelItemPropertyChangedEventArgs<IChannelGroup>
    {
        public ChannelGroupPropertyChangedEventArgs(IMultiChannelVisibleLayer layer, IChannelGroup channelGroup, string propertyName) : base(layer, channelGroup, propertyName) { }
        public IChannelGroup ChannelGroup => Item;
    }
}
