/*
 * Turns the many change notifications of the project service's current project into one flat set
 * of events, so listeners subscribe once instead of to every layer, tile and channel. On each
 * project switch the previous project is unwatched and the new one is watched: its layer-group
 * collection, each group's layer collection, each layer according to its concrete type, tile
 * collections and tiles, the channels and channel groups of multi-channel layers, and the holder.
 * Collection-change handlers keep these subscriptions in step as items come and go, and each Watch
 * step has a matching Unwatch step that must remove the same handlers. Layers on the suspended
 * list are kept out of the added, removed and being-removed events. Two dictionaries map each
 * watched channel and channel group back to its layer, so their property changes can name that
 * layer.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Maps.Common.Services;
using System.Windows;
using Rendario.Applications.Perseus.HolderManager;
using Maps.Plugins.Interfaces;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Data;

namespace Rendario.Applications.Perseus.ProjectManager
{
  public class ProjectWatcher : IProjectWatcher
  {
    #region Private Members

    // list of layers whose events should be ignored.
    // it's used when the layers are transient (only used for overlaps
    // or hittests, never added or removed directly on the project
    private List<ILayer> suspendedLayers = new List<ILayer>();
	/// <summary>
	/// Maps each watched channel to the multi-channel layer that owns it. WatchChannel adds the
	/// entry and UnwatchChannel removes it, always together with the PropertyChanged subscription,
	/// and Channel_PropertyChanged reads it because the channel's own event does not carry its
	/// layer.
	/// </summary>
	private Dictionary<IChannelDefinition, IMultiChannelVisibleLayer> channel2Layer = new Dictionary<IChannelDefinition, IMultiChannelVisibleLayer>();
	/// <summary>
	/// Same mapping for channel groups, kept by WatchChannelGroup and UnwatchChannelGroup and read
	/// by ChannelGroup_PropertyChanged.
	/// </summary>
	private Dictionary<IChannelGroup, IMultiChannelVisibleLayer> channelGroup2Layer = new Dictionary<IChannelGroup, IMultiChannelVisibleLayer>();
    // the holder whose FiducialChanged is watched, so it can be unwatched when the project's holder changes
    private HolderLayer watchedHolder;
    #endregion 

    #region Construction
    public ProjectWatcher()
    {
      // projectService resolves the service through MapsServices on every access, so these calls
      // and the later unsubscribe-free lifetime all refer to whatever service is registered at
      // that moment.
      projectService.CurrentProjectChanging += ProjectService_CurrentProjectChanging;
      projectService.CurrentProjectChanged +=new EventHandler<CurrentProjectChangedEventArgs>(ProjectService_CurrentProjectChanged);
      projectService.CurrentProjectPostChanged +=new EventHandler<CurrentProjectChangedEventArgs>(ProjectService_CurrentProjectPostChanged);
      // A project that is already open when this watcher is built will never raise
      // CurrentProjectChanged for it, so it is watched here directly.
      if (projectService.CurrentProject != null)
      {
        WatchProject(projectService.CurrentProject);
      }
    }
    #endregion
    #region Public Properties
    #endregion

    #region Implementation Specific Properties
    #endregion

    #region Public Methods
    #endregion

    #region Implementation
    #endregion

    #region IProjectWatcher Members

    /// <summary>
    /// Every event below is raised with this watcher as sender, not the layer, tile or channel that
    /// changed. LayerBeingRemoved shares LayerRemovedEventArgs with LayerRemoved.
    /// </summary>
    public event EventHandler<LayerAddedEventArgs> LayerAdded;
    public event EventHandler<LayerRemovedEventArgs> LayerRemoved;
    public event EventHandler<LayerRemovedEventArgs> LayerBeingRemoved;
    public event EventHandler<LayerMovedEventArgs> LayerMoved;
    public event EventHandler<GroupAddedEventArgs> GroupAdded;
    public event EventHandler<GroupRemovedEventArgs> GroupRemoved;
    public event EventHandler<GroupPropertyChangedEventArgs> GroupPropertyChanged;
    public event EventHandler<TileChangedEventArgs> TileChanged;
    public event EventHandler<TileLayerChangedEventArgs> TileLayerChanged;
    public event EventHandler<AnnotationLayerChangedEventArgs> AnnotationLayerChanged;
    public event EventHandler<MeasurementLayerChangedEventArgs> MeasurementLayerChanged;
    public event EventHandler ProjectChanging;
    public event EventHandler<ProjectChangeEventArgs> ProjectChanged;
    public event EventHandler<ProjectChangeEventArgs> ProjectPostChanged;
    public event EventHandler<SelectedItemChangedEventArgs> LayerTreeSelectedItemChanged;
    public event EventHandler<PreviewLayerChangedEventArgs> PreviewLayerChanged;
    public event EventHandler<ImageLayerChangedEventArgs> ImageLayerChanged;

    /// <summary>
    /// The events from TileLayerResized through TileImageRenamed pass the tile layer's own event
    /// args on unchanged; only the sender is replaced by this watcher.
    /// </summary>
    public event EventHandler<TileLayerResizedEventArgs> TileLayerResized;
    public event EventHandler<TileLayerResizeEventArgs> TileLayerResizeBegin;
    public event EventHandler<TileLayerResizeEventArgs> TileLayerResizeFinished;
    public event EventHandler<TileLayerResetEventArgs> TileLayerReset;
    public event EventHandler<TileLayerPlaneResetEventArgs> TileLayerPlaneReset;
    public event EventHandler<TileMovedEventArgs> TileMoved;
    public event EventHandler<TileDeletedEventArgs> TileDeleted;
    public event EventHandler<TileImageChangedEventArgs> TileImageChanged;
    public event EventHandler<TileImageRenamedEventArgs> TileImageRenamed;
    public event EventHandler<ImagePyramidLayerChangedEventArgs> ImagePyramidLayerChanged;
    public event EventHandler<LargeImageLayerChangedEventArgs> LargeImageLayerChanged;
    public event EventHandler<HolderChangedEventArgs> HolderLayerChanged;
    public event EventHandler<HolderChangedEventArgs> HolderChanged;
    public event EventHandler<HolderChangedEventArgs> HolderFiducialChanged;
    public event EventHandler CurrentLayerChanged;
    public event EventHandler<TilesQueuedStateInvalidatedEventArgs> TilesQueuedStateInvalidated;
    public event EventHandler<ChannelPropertyChangedEventArgs> ChannelPropertyChanged;
    public event EventHandler<ChannelGroupPropertyChangedEventArgs> ChannelGroupPropertyChanged;

    /// <summary>
    /// Adds the layer and, by recursion, every layer below it when it is a group. The list allows
    /// duplicates, so a layer suspended twice stays suspended until it is released twice. Layers
    /// added to a group after this call are not covered, because the walk only sees the children
    /// present now.
    /// </summary>
    public void SuspendEventsForLayer(ILayer layer)
    {
      suspendedLayers.Add(layer);
      if (layer is ILayerGroup)
      {
        foreach (ILayer child in ((ILayerGroup)layer).Layers)
        {
          SuspendEventsForLayer(child);
        }
      }
    }

    /// <summary>
    /// Mirrors SuspendEventsForLayer: List.Remove drops one occurrence and returns false without
    /// error when the layer is not in the list, so releasing a child that joined after suspension
    /// is harmless.
    /// </summary>
    public void ReleaseEventsForLayer(ILayer layer)
    {
      suspendedLayers.Remove(layer);
      if (layer is ILayerGroup)
      {
        foreach (ILayer child in ((ILayerGroup)layer).Layers)
        {
          ReleaseEventsForLayer(child);
        }
      }
    }

    /// <summary>
    /// Lets callers report a move that the collection events do not show. Unlike the add and remove
    /// events, moves are not filtered by the suspended list.
    /// </summary>
    public void SignalLayerMoved(ILayerGroup originalLayerGroup, ILayer layer)
    {
      OnLayerMoved(originalLayerGroup, layer);
    }
    #endregion

    #region Private Methods
    private IProjectService projectService
    {
      get
      {
        return MapsServices.GetService<IProjectService>();
      }
    }

    /// <summary>
    /// Forwards the service's post-change notification with the same old and new projects as
    /// ProjectChanged; this watcher does no work of its own at this stage.
    /// </summary>
    private void ProjectService_CurrentProjectPostChanged(object sender, CurrentProjectChangedEventArgs e)
    {
      var handler = ProjectPostChanged;
      if (handler != null)
      {
        handler(this, new ProjectChangeEventArgs() { OldProject = e.PreviousProject, NewProject = e.CurrentProject });
      }
    }


    /// project is closing
    private void ProjectService_CurrentProjectChanging(object sender, EventArgs e)
    {
      // CurrentProject still returns the closing project here, so its layers can be walked before
      // anything is unwatched. Every layer gets a deselection event whatever its IsSelected value,
      // and all of them are sent before ProjectChanging is raised.
      var project = projectService.CurrentProject;
      if (project != null)
      {
        // notify of all selected layers and tiles losing their selection
        IEnumerable<ILayer> allLayers = project.AllLayers<ILayer>(true);
        foreach (ILayer layer in allLayers)
        {
          OnSelectedItemChanged(layer, false);
        }
      }
      var handler = ProjectChanging;
      if (handler != null)
      {
        handler(this, EventArgs.Empty);
      }
    }

    /// switched to another project (we get these events only AFTER the new project is loaded)
    private void ProjectService_CurrentProjectChanged(object sender, CurrentProjectChangedEventArgs e)
    {
      // Order matters: the old project is unwatched first, the new one watched, then
      // ProjectChanged, the blanket selection events and CurrentLayerChanged are raised, so
      // handlers that react to ProjectChanged already see the new project's changes relayed.
      var previousProject = e.PreviousProject;
      if (previousProject != null)
      {
        // UnwatchProject raises LayerRemoved for each non-suspended layer of the old project
        // through UnwatchLayerGroup, so a project switch also reports all old layers as removed.
        UnwatchProject(previousProject);
      }
      if (projectService.CurrentProject != null)
      {
        WatchProject(projectService.CurrentProject);
      }
      var handler = ProjectChanged;
      if (handler != null)
      {
        handler(this, new ProjectChangeEventArgs() { OldProject = e.PreviousProject, NewProject = e.CurrentProject });
      }
      
      // signal to the application that the entire project is new (analogous to PreviewLayerChange being done at the project level
      var project = projectService.CurrentProject;
      if (project != null)
      {
        // notify of all selected layers and tiles gaining their selection
        IEnumerable<ILayer> allLayers = project.AllLayers<ILayer>(true);
        // Every layer of the new project is reported as selected, whatever its IsSelected state.
        // This mirrors the blanket deselection in ProjectService_CurrentProjectChanging.
        foreach (ILayer layer in allLayers)
        {
          OnSelectedItemChanged(layer, true);
        }

        // Raised only when a new project exists; switching to no project ends after
        // ProjectChanged.
        OnCurrentLayerChanged();
      }
    }

    private void OnCurrentLayerChanged()
    {
      CurrentLayerChanged?.Invoke(this, EventArgs.Empty);
    }

    /// this project becomes the one whose changes we monitor
    private void WatchProject(PerseusProject project)
    {
      // The project-level events are hooked before the existing groups are walked, and the holder
      // last; UnwatchProject undoes these steps in reverse order.
      project.LayerGroups.CollectionChanged += new NotifyCollectionChangedEventHandler(LayerGroups_CollectionChanged);
      project.PropertyChanged += new PropertyChangedEventHandler(project_PropertyChanged);
      project.LayerBeingRemoved += new EventHandler<LayerBeingRemovedEventArgs>(project_LayerBeingRemoved);
      foreach (LayerGroup layerGroup in project.LayerGroups)
      {
        WatchLayerGroup(layerGroup);
      }

      // The holder may be null; WatchHolder still records it so a later holder change unwatches
      // the right object.
      this.WatchHolder(project.Holder);
    }

    /// this project will no longer be monitored
    private void UnwatchProject(PerseusProject project)
    {
      // Unwatches the holder passed in, which is the old project's Holder at the time of the
      // switch.
      this.UnwatchHolder(project.Holder);
      foreach (LayerGroup layerGroup in project.LayerGroups)
      {
        UnwatchLayerGroup(layerGroup);
      }
      project.LayerBeingRemoved -= new EventHandler<LayerBeingRemovedEventArgs>(project_LayerBeingRemoved);
      project.PropertyChanged -= new PropertyChangedEventHandler(project_PropertyChanged);
      project.LayerGroups.CollectionChanged -= new NotifyCollectionChangedEventHandler(LayerGroups_CollectionChanged);
    }

    private void WatchHolder(HolderLayer holder)
    {
      // The field is overwritten even with null, so it always names the holder that currently
      // carries the FiducialChanged subscription, or null when none does.
      watchedHolder = holder;
      if (holder != null)
      {
        holder.FiducialChanged += new EventHandler<EventArgs>(holder_FiducialChanged);
      }
    }

    /// <summary>
    /// A null holder is skipped; removing a handler that was never added has no effect, so calling
    /// this twice is harmless.
    /// </summary>
    private void UnwatchHolder(HolderLayer holder)
    {
      if (holder != null)
      {
        holder.FiducialChanged -= new EventHandler<EventArgs>(holder_FiducialChanged);
      }
    }
    
    private void project_PropertyChanged(object sender, PropertyChangedEventArgs args)
    {
      // Compared with nameof so a rename of the Holder property keeps this check in step.
      if (args.PropertyName == nameof(PerseusProject.Holder))
      {
        // The holder is read after the property has already changed, so this is the new holder. It
        // gets the FiducialChanged subscription after HolderChanged has been raised, and the holder
        // it replaces loses its subscription.
        HolderLayer newHolder = projectService.CurrentProject != null ? projectService.CurrentProject.Holder : null;
        var handler = HolderChanged;
        if (handler != null)
        {
          handler(this, new HolderChangedEventArgs(projectService.CurrentProject.Holder, nameof(PerseusProject.Holder)));
        }
        this.UnwatchHolder(watchedHolder);
        this.WatchHolder(newHolder);
      }
      // Changes of the project's CurrentLayer are only relayed as the argument-less
      // CurrentLayerChanged; listeners must read the project to learn the new layer.
      if (args.PropertyName == nameof(PerseusProject.CurrentLayer))
      {
        OnCurrentLayerChanged();
      }
    }

    /// base fucntion for watching changes to a layer group
    private void WatchLayerGroup(ILayerGroup g)
    {
      // Only the concrete LayerGroup gets group_PropertyChanged; any other ILayerGroup is watched
      // for its layer collection and children only. UnwatchLayerGroup uses the same test.
      if (g is LayerGroup)
      {
        ((LayerGroup)g).PropertyChanged += new PropertyChangedEventHandler(group_PropertyChanged);
      }
      // WatchLayerGroup raises no LayerAdded events itself; the callers that report additions do
      // so after it returns.
      g.Layers.CollectionChanged += new NotifyCollectionChangedEventHandler(Layers_CollectionChanged);
      foreach (ILayer layer in g.Layers)
      {
        // WatchLayer calls back into WatchLayerGroup for layers that are themselves groups, so the
        // whole subtree below g is watched.
        WatchLayer(layer);
      }
    }

    /// a layer group has changed (a property has changed)
    private void group_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      // An IsSelected change yields a selection event first, and GroupPropertyChanged is then
      // raised for every property, IsSelected included.
      if (e.PropertyName.Equals("IsSelected") && sender is ILayer)
      {
        OnSelectedItemChanged(sender, ((ILayer)sender).IsSelected);
      }

      // raise event
      EventHandler<GroupPropertyChangedEventArgs> handler = GroupPropertyChanged;
      if (handler != null)
      {
        handler(this, new GroupPropertyChangedEventArgs(sender as LayerGroup, e));
      }
    }

    /// (tile layer) the collection of tile was modified
    private void Tiles_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      // Old tiles are unhooked before new ones are hooked, so a Replace moves the single
      // subscription from the replaced tile to its successor.
      if (e.OldItems != null)
      {
        foreach (TileData oldItem in e.OldItems)
        {
          oldItem.PropertyChanged -= new PropertyChangedEventHandler(tile_PropertyChanged);
        }
      }
      if (e.NewItems != null)
      {
        foreach (TileData newItem in e.NewItems)
        {
          newItem.PropertyChanged += new PropertyChangedEventHandler(tile_PropertyChanged);
        }
      }

      // raise event
      EventHandler<TileLayerChangedEventArgs> handler = TileLayerChanged;
      if (handler != null)
      {
        // The owning layer is not available from the collection itself, so it is looked up; it is
        // null when no tile layer of the current project holds this collection.
        handler(this, new TileLayerChangedEventArgs(FindOwner(sender as ObservableTileDataArray), new PropertyChangedEventArgs("Tiles")));
      }
    }

    /// <summary>
    /// Scans the project's tile layers and compares each Tiles collection by reference, returning
    /// the first match or null; the cost grows with the number of tile layers and is paid on every
    /// tile collection change.
    /// </summary>
    private TileLayer FindOwner(ObservableTileDataArray tiles)
    {
      // find the layer whose tile collection matches tiles
      var project = projectService.CurrentProject;
      if (project != null)
      {
        foreach (TileLayer layer in project.AllLayers<TileLayer>(false))
        {
          if (layer.Tiles == tiles)
          {
            return layer;
          }
        }
      }

      return null;
    }

    /// (tile layer) a tile's properties changed
    private void tile_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      // raise event
      EventHandler<TileChangedEventArgs> handler = TileChanged;
      if (handler != null)
      {
        // Each tile's PropertyChanged is relayed with just the property name; the owning layer is
        // not looked up here.
        handler(this, new TileChangedEventArgs((TileData)sender, e.PropertyName));
      }
    }

    /// (tile layer) a property of a tile layer changed
    private void tileSet_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      //pretty ntoes code as the one above
      if (e.PropertyName.Equals("IsSelected") && sender is ILayer)
      {
        OnSelectedItemChanged(sender, ((ILayer)sender).IsSelected);
      }
      
      EventHandler<TileLayerChangedEventArgs> handler = TileLayerChanged;
      if (handler != null)
      {
        handler(this, new TileLayerChangedEventArgs(sender as TileLayer, e));
      }
    }

    /// the selection state of a layer or layer group changed
    private void OnSelectedItemChanged(object selectedItem, bool selected)
    {
      // The item is typed as object because layers and groups both pass through here. No
      // suspended-list check is made, so suspended layers still report selection changes.
      var handler = LayerTreeSelectedItemChanged;
      if (handler != null)
      {
        handler(this, new SelectedItemChangedEventArgs()
        {
          SelectedItem = selectedItem,
          Selected = selected
        });
      }
    }

    /// layers were added, removed or re-ordered in a layer group
    private void Layers_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      // if items were added, and we want to know about the new layers
      if ((e.Action == NotifyCollectionChangedAction.Add) ||
          (e.Action == NotifyCollectionChangedAction.Remove) ||
          (e.Action == NotifyCollectionChangedAction.Replace))
      {
        if (e.OldItems != null)
        {
          foreach (ILayer oldLayer in e.OldItems)
          {
            // UnWatchLayer runs before OnLayerRemoved, so for a removed group the LayerRemoved
            // events of its descendants, raised inside UnwatchLayerGroup, arrive before the
            // group's own.
            UnWatchLayer(oldLayer);
        
            OnLayerRemoved(oldLayer);
          }
        }

        if (e.NewItems != null)
        {
          foreach (ILayer layer in e.NewItems)
          {
            // For an added group WatchLayer hooks the whole subtree, but only the added layer
            // itself gets LayerAdded; its children are not reported.
            WatchLayer(layer);

            OnLayerAdded(layer);
          }
        }
      }
    }

    private void OnLayerAdded(ILayer layer)
    {
      // Suspended layers are watched like any other but their additions are not announced. The
      // check uses List.Contains, a linear search per call.
      if(suspendedLayers.Contains(layer))
      {
        return;
      }

      var handler = LayerAdded;
      if (handler != null)
      {
        handler(this, new LayerAddedEventArgs() { Layer = layer });
      }
    }

    private void OnLayerRemoved(ILayer layer)
    {
      if (suspendedLayers.Contains(layer))
      {
        return;
      }

      var handler = LayerRemoved;
      if (handler != null)
      {
        handler(this, new LayerRemovedEventArgs() { Layer = layer });
      }
    }

    /// <summary>
    /// Fed by the project's LayerBeingRemoved event, which comes before the collection removal that
    /// leads to OnLayerRemoved.
    /// </summary>
    private void OnLayerBeingRemoved(ILayer layer)
    {
      if (suspendedLayers.Contains(layer))
      {
        return;
      }

      var handler = LayerBeingRemoved;
      if (handler != null)
      {
        handler(this, new LayerRemovedEventArgs() { Layer = layer });
      }
    }

    /// <summary>
    /// Not filtered by the suspended list. For top-level group moves originalLayerGroup is null.
    /// </summary>
    private void OnLayerMoved(ILayerGroup originalLayerGroup, ILayer newLayer)
    {
      var handler = LayerMoved;
      if (handler != null)
      {
        handler(this, new LayerMovedEventArgs()
        { 
          OriginalLayerGroup = originalLayerGroup, 
          Layer = newLayer
        });
      }
    }

    // base function for unwatching changes to layers
    private void UnWatchLayer(ILayer layer)
    {
      // Must mirror WatchLayer branch by branch and in the same order, since each else-if stops at
      // the first matching type; a layer matching several types only ever had the first branch's
      // handlers added.
      if (layer is TileLayer)
      {
        TileLayer tsLayer = (TileLayer)layer;
        // Removing a freshly created delegate works because delegate equality compares target and
        // method, so this matches the instance added in WatchLayer.
        tsLayer.Tiles.CollectionChanged -= new NotifyCollectionChangedEventHandler(Tiles_CollectionChanged);
        tsLayer.PropertyChanged -= new PropertyChangedEventHandler(tileSet_PropertyChanged);
        tsLayer.Resized -= new EventHandler<TileLayerResizedEventArgs>(tileLayer_Resized);
        tsLayer.LayerReset -= new EventHandler<TileLayerResetEventArgs>(tileLayer_Reset);
        tsLayer.LayerPlaneReset -= new EventHandler<TileLayerPlaneResetEventArgs>(tileLayer_LayerPlaneReset);
        tsLayer.TileMoved -= new EventHandler<TileMovedEventArgs>(tileLayer_TileMoved);
        tsLayer.TileDeleted -= new EventHandler<TileDeletedEventArgs>(tileLayer_TileDeleted);
        tsLayer.TileImageChanged -= new EventHandler<TileImageChangedEventArgs>(tileLayer_TileImageChanged);
        tsLayer.TileImageRenamed -= new EventHandler<TileImageRenamedEventArgs>(tileLayer_TileImageRenamed);
        tsLayer.ResizeBegin -= new EventHandler<TileLayerResizeEventArgs>(tileLayer_ResizeBegin);
        tsLayer.ResizeFinished -= new EventHandler<TileLayerResizeEventArgs>(tileLayer_ResizeFinished);
        tsLayer.DragFinished -= new EventHandler<LayerDraggedEventArgs>(tileLayer_DragFinished);
        tsLayer.TilesQueuedStateInvalidated -= new EventHandler(TileLayer_TilesQueuedStateInvalidated);
        tsLayer.OriginChanged -= new EventHandler<LocationChangedEventArgs>(TileLayer_OriginChanged);

        // Each tile carries its own subscription, so every tile still in the collection is
        // unhooked one by one.
        foreach (TileData t in tsLayer.Tiles)
        {
          t.PropertyChanged -= new PropertyChangedEventHandler(tile_PropertyChanged);
        }
      }
      else if (layer is PreviewLayer)
      {
        ((PreviewLayer)layer).Layers.CollectionChanged -= new NotifyCollectionChangedEventHandler(previewLayer_CollectionChanged);
        ((PreviewLayer)layer).PropertyChanged -= new PropertyChangedEventHandler(previewLayer_PropertyChanged);
      }
      else if (layer is ImageLayer)
      {
        ((ImageLayer)layer).PropertyChanged -= new PropertyChangedEventHandler(imageLayer_PropertyChanged);
      }
      else if (layer is ImagePyramidLayer)
      {
        ((ImagePyramidLayer)layer).PropertyChanged -= new PropertyChangedEventHandler(pyramidLayer_PropertyChanged);
        ((ImagePyramidLayer)layer).PreprocessParametersChanged -= new EventHandler(pyramidLayer_PreprocessParametersChanged);
      }
      else if (layer is LargeImageLayer)
      {
        ((LargeImageLayer)layer).PropertyChanged -= new PropertyChangedEventHandler(largeImageLayer_PropertyChanged);
      }
      else if (layer is AnnotationLayer)
      {
        ((AnnotationLayer)layer).PropertyChanged -= new PropertyChangedEventHandler(annotationLayer_PropertyChanged);
      }
      else if (layer is MeasurementLayer)
      {
        ((MeasurementLayer)layer).PropertyChanged -= new PropertyChangedEventHandler(measurementLayer_PropertyChanged);
      }
      else if (layer is GridSquaresLayer)
      {
        ((GridSquaresLayer)layer).PropertyChanged -= new PropertyChangedEventHandler(measurementLayer_PropertyChanged);
      }
      else if (layer is HolderOutlineLayer)
      {
        ((HolderOutlineLayer)layer).PropertyChanged -= new PropertyChangedEventHandler(holder_PropertyChanged);
      }
      else if (layer is HolderFiducialLayer)
      {
        ((HolderFiducialLayer)layer).PropertyChanged -= new PropertyChangedEventHandler(holder_PropertyChanged);
      }
      else if (layer is HolderLayer)
      {
        ((HolderLayer)layer).FiducialChanged -= new EventHandler<EventArgs>(holder_FiducialChanged);
      }

      // An independent if, not part of the chain: a multi-channel layer gets this on top of
      // whatever its type branch did.
      if (layer is MultiChannelVisibleLayer)
      {
        MultiChannelVisibleLayer multiChannelLayer = (MultiChannelVisibleLayer)layer;
        multiChannelLayer.ChannelGroupsChanged -= MultiChannelLayer_ChannelGroupsChanged;
        multiChannelLayer.ChannelsChanged -= MultiChannelLayer_ChannelsChanged;
        // Unwatching each group and channel also deletes its dictionary entry, so the maps hold
        // nothing for a layer that has left the project.
        foreach (IChannelGroup channelGroup in multiChannelLayer.ChannelGroups)
        {
          UnwatchChannelGroup(channelGroup);
        }
        foreach (IChannelDefinition channel in multiChannelLayer.ChannelDefinitions)
        {
          UnwatchChannel(channel);
        }
      }

      // Recurses into nested groups; through UnwatchLayerGroup this also raises LayerRemoved for
      // every non-suspended descendant.
      if (layer is ILayerGroup)
      {
        this.UnwatchLayerGroup((ILayerGroup)layer);
      }
    }

    /// a preview layers property changed
    void previewLayer_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      //pretty ntoes code as the one above
      if (e.PropertyName.Equals("IsSelected") && sender is ILayer)
      {
        OnSelectedItemChanged(sender, ((ILayer)sender).IsSelected);
      }
      this.OnPreviewLayerChanged(sender, e.PropertyName);
    }

    private void OnPreviewLayerChanged(object sender, string properyName)
    {
      EventHandler<PreviewLayerChangedEventArgs> handler = PreviewLayerChanged;
      if (handler != null)
      {
        handler(this, new PreviewLayerChangedEventArgs(sender as PreviewLayer, properyName));
      }
    }

    /// a preview layers collection changed
    void previewLayer_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      // A change of the preview's own layer collection is reported as a change of its Layers
      // property, without the added or removed items.
      this.OnPreviewLayerChanged(sender, nameof(PreviewLayer.Layers));
    }

    /// ImageLayer property changed
    private void imageLayer_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      //pretty ntoes code as the one above
      if (e.PropertyName.Equals("IsSelected") && sender is ILayer)
      {
        OnSelectedItemChanged(sender, ((ILayer)sender).IsSelected);
      }

      EventHandler<ImageLayerChangedEventArgs> handler = ImageLayerChanged;
      if (handler != null)
      {
        handler(this, new ImageLayerChangedEventArgs(sender as ImageLayer, e));
      }
    }

    /// ImagePyramidLayer property changed
    private void pyramidLayer_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      //pretty ntoes code as the one above
      if (e.PropertyName.Equals("IsSelected") && sender is ILayer)
      {
        OnSelectedItemChanged(sender, ((ILayer)sender).IsSelected);
      }

      EventHandler<ImagePyramidLayerChangedEventArgs> handler = ImagePyramidLayerChanged;
      if (handler != null)
      {
        handler(this, new ImagePyramidLayerChangedEventArgs(sender as ImagePyramidLayer, e));
      }
    }

    /// ImagePyramidLayer.PreprocessParameterschanged
    private void pyramidLayer_PreprocessParametersChanged(object sender, EventArgs e)
    {
      // PreprocessParametersChanged has no property args, so a PropertyChangedEventArgs naming
      // PreprocessParameters is built, letting listeners treat it like any other pyramid property
      // change.
      EventHandler<ImagePyramidLayerChangedEventArgs> handler = ImagePyramidLayerChanged;
      if (handler != null)
      {
        handler(this, new ImagePyramidLayerChangedEventArgs(sender as ImagePyramidLayer,
          new PropertyChangedEventArgs(nameof(ImagePyramidLayer.PreprocessParameters))));
      }
    }

    /// LargeImageLayer property changed
    private void largeImageLayer_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      //pretty ntoes code as the one above
      if (e.PropertyName.Equals("IsSelected") && sender is ILayer)
      {
        OnSelectedItemChanged(sender, ((ILayer)sender).IsSelected);
      }

      EventHandler<LargeImageLayerChangedEventArgs> handler = LargeImageLayerChanged;
      if (handler != null)
      {
        handler(this, new LargeImageLayerChangedEventArgs(sender as LargeImageLayer, e));
      }
    }

    /// AnnotationLayer property changed
    private void annotationLayer_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      //pretty ntoes code as the one above
      if (e.PropertyName.Equals("IsSelected") && sender is ILayer)
      {
        OnSelectedItemChanged(sender, ((ILayer)sender).IsSelected);
      }

      EventHandler<AnnotationLayerChangedEventArgs> handler = AnnotationLayerChanged;
      if (handler != null)
      {
        handler(this, new AnnotationLayerChangedEventArgs(sender as AnnotationLayer, e));
      }
    }

    /// MeasurementLayer property changed
    private void measurementLayer_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      //pretty ntoes code as the one above
      if (e.PropertyName.Equals("IsSelected") && sender is ILayer)
      {
        OnSelectedItemChanged(sender, ((ILayer)sender).IsSelected);
      }

      EventHandler<MeasurementLayerChangedEventArgs> handler = MeasurementLayerChanged;
      if (handler != null)
      {
        handler(this, new MeasurementLayerChangedEventArgs(sender as MeasurementLayer, e));
      }
    }

    private void holder_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      //pretty ntoes code as the one above
      if (e.PropertyName.Equals("IsSelected") && sender is ILayer)
      {
        OnSelectedItemChanged(sender, ((ILayer)sender).IsSelected);
      }

      var handler = HolderLayerChanged;
      if (handler != null)
      {
        if (sender is HolderLayer)
        {
          handler(this, new HolderChangedEventArgs(sender as HolderLayer, e.PropertyName));
        }
        else if (sender is HolderOutlineLayer)
        {
          handler(this, new HolderChangedEventArgs((sender as HolderOutlineLayer).Holder, e.PropertyName));
        }
        else if (sender is HolderFiducialLayer)
        {
          handler(this, new HolderChangedEventArgs((sender as HolderFiducialLayer).Holder, e.PropertyName));
        }
      }
    }

    private void holder_FiducialChanged(object sender, EventArgs e)
    {
      EventHandler<HolderChangedEventArgs> handler = HolderFiducialChanged;
      if (handler != null)
      {
        // Fiducial changes carry no property name of their own, so they are reported as a change
        // of FiducialInfo on the holder that raised them.
        handler(this, new HolderChangedEventArgs(sender as HolderLayer, nameof(HolderLayer.FiducialInfo)));
      }
    }

    #region Tile Layer Events Source

    /// <summary>
    /// The tile-layer forwarders in this region test the event for subscribers and re-raise it with
    /// the incoming args.
    /// </summary>
    void tileLayer_Resized(object sender, TileLayerResizedEventArgs e)
    {
      if (TileLayerResized != null)
      {
        TileLayerResized(this, e);
      }
    }

    void tileLayer_Reset(object sender, TileLayerResetEventArgs e)
    {
      if (TileLayerReset != null)
      {
        TileLayerReset(this, e);
      }
    }

    void tileLayer_LayerPlaneReset(object sender, TileLayerPlaneResetEventArgs e)
    {
      if (TileLayerPlaneReset != null)
      {
        TileLayerPlaneReset(this, e);
      }
    }

    void tileLayer_TileMoved(object sender, TileMovedEventArgs e)
    {
      if (TileMoved != null)
      {
        TileMoved(this, e);
      }
    }

    void tileLayer_TileDeleted(object sender, TileDeletedEventArgs e)
    {
      if (TileDeleted != null)
      {
        TileDeleted(this, e);
      }
    }

    void tileLayer_TileImageRenamed(object sender, TileImageRenamedEventArgs e)
    {
      if (TileImageRenamed != null)
      {
        TileImageRenamed(this, e);
      }
    }

    void tileLayer_TileImageChanged(object sender, TileImageChangedEventArgs e)
    {
      if (TileImageChanged != null)
      {
        TileImageChanged(this, e);
      }
    }

    void tileLayer_ResizeBegin(object sender, TileLayerResizeEventArgs e)
    {
      if (TileLayerResizeBegin != null)
      {
        TileLayerResizeBegin(this, e);
      }
    }

    void tileLayer_ResizeFinished(object sender, TileLayerResizeEventArgs e)
    {
      if (TileLayerResizeFinished != null)
      {
        TileLayerResizeFinished(this, e);
      }
    }

    void tileLayer_DragFinished(object sender, LayerDraggedEventArgs e)
    {
      // Drag finished, origin changed and the layer's own invalidation all collapse into
      // TilesQueuedStateInvalidated; senders that are not tile layers are ignored.
      var tileLayer = sender as TileLayer;
      if (tileLayer != null)
      {
        this.OnTilesQueuedStateInvalidated(tileLayer);
      }
    }

    private void TileLayer_OriginChanged(object sender, LocationChangedEventArgs e)
    {
      var tileLayer = sender as TileLayer;
      if (tileLayer != null)
      {
        this.OnTilesQueuedStateInvalidated(tileLayer);
      }
    }

    void TileLayer_TilesQueuedStateInvalidated(object sender, EventArgs e)
    {
      var tileLayer = sender as TileLayer;
      if (tileLayer != null)
      {
        this.OnTilesQueuedStateInvalidated(tileLayer);
      }
    }

    private void OnTilesQueuedStateInvalidated(TileLayer tileLayer)
    {
      TilesQueuedStateInvalidated?.Invoke(this, new TilesQueuedStateInvalidatedEventArgs(tileLayer));
    }

    #endregion

    /// base function for watching changes to layers
    private void WatchLayer(ILayer layer)
    {
      // Only the first matching branch of this else-if chain runs, so its order decides which
      // handler a layer gets; UnWatchLayer must keep the same order to remove exactly these
      // subscriptions.
      if (layer is TileLayer)
      {
        TileLayer tsLayer = (TileLayer)layer;
        tsLayer.Tiles.CollectionChanged += new NotifyCollectionChangedEventHandler(Tiles_CollectionChanged);
        tsLayer.PropertyChanged += new PropertyChangedEventHandler(tileSet_PropertyChanged);
        tsLayer.Resized += new EventHandler<TileLayerResizedEventArgs>(tileLayer_Resized);
        tsLayer.LayerReset += new EventHandler<TileLayerResetEventArgs>(tileLayer_Reset);
        tsLayer.LayerPlaneReset += new EventHandler<TileLayerPlaneResetEventArgs>(tileLayer_LayerPlaneReset);
        tsLayer.TileMoved += new EventHandler<TileMovedEventArgs>(tileLayer_TileMoved);
        tsLayer.TileDeleted += new EventHandler<TileDeletedEventArgs>(tileLayer_TileDeleted);
        tsLayer.TileImageChanged += new EventHandler<TileImageChangedEventArgs>(tileLayer_TileImageChanged);
        tsLayer.TileImageRenamed += new EventHandler<TileImageRenamedEventArgs>(tileLayer_TileImageRenamed);
        tsLayer.ResizeBegin += new EventHandler<TileLayerResizeEventArgs>(tileLayer_ResizeBegin);
        tsLayer.ResizeFinished += new EventHandler<TileLayerResizeEventArgs>(tileLayer_ResizeFinished);
        tsLayer.DragFinished += new EventHandler<LayerDraggedEventArgs>(tileLayer_DragFinished);
        tsLayer.TilesQueuedStateInvalidated += new EventHandler(TileLayer_TilesQueuedStateInvalidated);
        tsLayer.OriginChanged += new EventHandler<LocationChangedEventArgs>(TileLayer_OriginChanged);

        // Tiles present now are hooked here; tiles added later are hooked by
        // Tiles_CollectionChanged.
        foreach (TileData t in tsLayer.Tiles)
        {
          t.PropertyChanged += new PropertyChangedEventHandler(tile_PropertyChanged);
        }
      }
      else if (layer is PreviewLayer)
      {
        ((PreviewLayer)layer).Layers.CollectionChanged += new NotifyCollectionChangedEventHandler(previewLayer_CollectionChanged);
        ((PreviewLayer)layer).PropertyChanged += new PropertyChangedEventHandler(previewLayer_PropertyChanged);
      }
      else if (layer is ImageLayer)
      {
        ((ImageLayer)layer).PropertyChanged += new PropertyChangedEventHandler(imageLayer_PropertyChanged);
      }
      else if (layer is ImagePyramidLayer)
      {
        ((ImagePyramidLayer)layer).PropertyChanged += new PropertyChangedEventHandler(pyramidLayer_PropertyChanged);
        ((ImagePyramidLayer)layer).PreprocessParametersChanged += new EventHandler(pyramidLayer_PreprocessParametersChanged);
      }
      else if (layer is LargeImageLayer)
      {
        ((LargeImageLayer)layer).PropertyChanged += new PropertyChangedEventHandler(largeImageLayer_PropertyChanged);
      }
      else if (layer is AnnotationLayer)
      {
        ((AnnotationLayer)layer).PropertyChanged += new PropertyChangedEventHandler(annotationLayer_PropertyChanged);
      }
      else if (layer is MeasurementLayer)
      {
        ((MeasurementLayer)layer).PropertyChanged += new PropertyChangedEventHandler(measurementLayer_PropertyChanged);
      }
      else if (layer is GridSquaresLayer)
      {
        ((GridSquaresLayer)layer).PropertyChanged += new PropertyChangedEventHandler(measurementLayer_PropertyChanged);
      }
      else if (layer is HolderOutlineLayer)
      {
        ((HolderOutlineLayer)layer).PropertyChanged += new PropertyChangedEventHandler(holder_PropertyChanged);
      }
      else if (layer is HolderFiducialLayer)
      {
        ((HolderFiducialLayer)layer).PropertyChanged += new PropertyChangedEventHandler(holder_PropertyChanged);
      }
      else if (layer is HolderLayer)
      {
        ((HolderLayer)layer).FiducialChanged += new EventHandler<EventArgs>(holder_FiducialChanged);
      }

      // Channel groups are registered before channels; each registration adds a dictionary entry,
      // so a group or channel already mapped makes Dictionary.Add throw.
      if (layer is MultiChannelVisibleLayer)
      {
        MultiChannelVisibleLayer multiChannelLayer = (MultiChannelVisibleLayer)layer;
        multiChannelLayer.ChannelGroupsChanged += MultiChannelLayer_ChannelGroupsChanged;
        multiChannelLayer.ChannelsChanged += MultiChannelLayer_ChannelsChanged;
        foreach (IChannelGroup channelGroup in multiChannelLayer.ChannelGroups)
        {
          WatchChannelGroup(multiChannelLayer, channelGroup);
        }
        foreach (IChannelDefinition channel in multiChannelLayer.ChannelDefinitions)
        {
          WatchChannel(multiChannelLayer, channel);
        }
      }

      // Nested groups are watched recursively, but no LayerAdded events are raised for their
      // members here.
      if (layer is ILayerGroup)
      {
        this.WatchLayerGroup((ILayerGroup)layer);
      }
    }

    private void MultiChannelLayer_ChannelsChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      // Old items are unwatched first: a move lists the same channel in both.
      if (e.OldItems != null)
      {
        foreach (IChannelDefinition channel in e.OldItems)
        {
          UnwatchChannel(channel);
        }
      }
      if (e.NewItems != null)
      {
        foreach (IChannelDefinition channel in e.NewItems)
        {
          // The sender is the multi-channel layer whose collection changed, and it becomes the
          // owner recorded for each new channel.
          WatchChannel(sender as IMultiChannelVisibleLayer, channel);
        }
      }
    }

    private void WatchChannel(IMultiChannelVisibleLayer layer, IChannelDefinition channel)
    {
      // Dictionary.Add throws ArgumentException when the channel is already mapped, so each
      // channel can be watched once and belongs to exactly one layer at a time.
      channel2Layer.Add(channel, layer);
      channel.PropertyChanged += Channel_PropertyChanged;
    }

    private void UnwatchChannel(IChannelDefinition channel)
    {
      // Dictionary.Remove returns false without error for a channel that is not mapped.
      channel.PropertyChanged -= Channel_PropertyChanged;
      channel2Layer.Remove(channel);
    }

    private void Channel_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      var channel = sender as IChannelDefinition;
      // The indexer throws KeyNotFoundException for an unmapped channel; since the entry and the
      // subscription are always added and removed together, every channel that reaches this
      // handler is mapped.
      this.ChannelPropertyChanged?.Invoke(this, new ChannelPropertyChangedEventArgs(channel2Layer[channel], channel, e.PropertyName));
    }

    private void MultiChannelLayer_ChannelGroupsChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      // Old items are unwatched first: a move lists the same channel group in both.
      if (e.OldItems != null)
      {
        foreach (IChannelGroup channelGroup in e.OldItems)
        {
          UnwatchChannelGroup(channelGroup);
        }
      }
      if (e.NewItems != null)
      {
        foreach (IChannelGroup channelGroup in e.NewItems)
        {
          // As with channels, the sender becomes the owning layer recorded for each new channel
          // group.
          WatchChannelGroup(sender as IMultiChannelVisibleLayer, channelGroup);
        }
      }
    }

    private void WatchChannelGroup(IMultiChannelVisibleLayer layer, IChannelGroup channelGroup)
    {
      // Dictionary.Add throws ArgumentException on a group already mapped, so a group is watched
      // once and tied to one layer.
      channelGroup2Layer.Add(channelGroup, layer);
      channelGroup.PropertyChanged += ChannelGroup_PropertyChanged;
    }
    
    private void UnwatchChannelGroup(IChannelGroup channelGroup)
    {
      channelGroup.PropertyChanged -= ChannelGroup_PropertyChanged;
      channelGroup2Layer.Remove(channelGroup);
    }

    private void ChannelGroup_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      var channelGroup = sender as IChannelGroup;
      // The lookup relies on the same pairing of entry and subscription as
      // Channel_PropertyChanged.
      this.ChannelGroupPropertyChanged?.Invoke(this, new ChannelGroupPropertyChangedEventArgs(channelGroup2Layer[channelGroup], channelGroup, e.PropertyName));
    }

    private void project_LayerBeingRemoved(object sender, LayerBeingRemovedEventArgs e)
    {
      // Relays the project's pre-removal notice, filtered by the suspended list in
      // OnLayerBeingRemoved.
      OnLayerBeingRemoved(e.Layer);
    }

    private void LayerGroups_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      // if items were added, and we want to know about the new layers
      if ((e.Action == NotifyCollectionChangedAction.Add) ||
          (e.Action == NotifyCollectionChangedAction.Remove) ||
          (e.Action == NotifyCollectionChangedAction.Replace))
      {
        if(e.OldItems != null)
        {
          foreach(LayerGroup group in e.OldItems)
          {
            // UnwatchLayerGroup raises LayerRemoved for each non-suspended layer of the group, so
            // those events come before GroupRemoved.
            UnwatchLayerGroup(group);

            // raise event
            EventHandler<GroupRemovedEventArgs> handler = GroupRemoved;
            if (handler != null)
            {
              handler(this, new GroupRemovedEventArgs() { LayerGroup = group });
            }
          }
        }


        if (e.NewItems != null)
        {
          foreach (LayerGroup layerGroup in e.NewItems)
          {
            // The new group is hooked first, then GroupAdded is raised, then LayerAdded for each
            // direct layer; layers nested in sub-groups are not announced.
            WatchLayerGroup(layerGroup);

            // raise event
            EventHandler<GroupAddedEventArgs> handler = GroupAdded;
            if (handler != null)
            {
              handler(this, new GroupAddedEventArgs() { LayerGroup = layerGroup });
            }

            foreach(ILayer layer in layerGroup.Layers)
            {
              OnLayerAdded(layer);
            }
          }
        }
      }

      // if layers were moved, we need to tell the app the original group so that it knows that something was moved between groups
      if(e.Action == NotifyCollectionChangedAction.Move)
      {
        // For a Move, OldItems holds the moved groups; each is reported as moved with a null
        // original group, since top-level groups have no parent group.
        foreach (LayerGroup group in e.OldItems)
        {
          this.OnLayerMoved(null, group);
        }
      }
    }

    /// <summary>
    /// Unhooks the group and each child, then raises LayerRemoved for every child not suspended,
    /// with the same check OnLayerRemoved makes. Used on project switch, on group removal and
    /// recursively for nested groups.
    /// </summary>
    private void UnwatchLayerGroup(ILayerGroup layerGroup)
    {
      if (layerGroup is LayerGroup)
      {
        ((LayerGroup)layerGroup).PropertyChanged -= new PropertyChangedEventHandler(group_PropertyChanged);
      }
      layerGroup.Layers.CollectionChanged -= new NotifyCollectionChangedEventHandler(Layers_CollectionChanged);
      foreach (ILayer layer in layerGroup.Layers)
      {
        // UnWatchLayer comes first, so a child that is itself a group has its own children
        // reported removed before it is.
        UnWatchLayer(layer);
        if (!suspendedLayers.Contains(layer))
        {
          if (LayerRemoved != null)
          {
            LayerRemoved(this, new LayerRemovedEventArgs() { Layer = layer });
          }
        }
      }
    }
    #endregion

    #region IProjectService Members

    #endregion
  }
}
