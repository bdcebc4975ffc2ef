// Stand-in for the application's project model (Rendario.Applications.Perseus.Project), a small working
// replacement: a data contract whose element names are the ones ProjectReader reads (displayName,
// description, guid, projectVersion, History, LayerGroups), the layer tree and the operations on it that
// the project manager and the host's services call. Layers live in Layers.cs.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Project;
using Rendario.Applications.Perseus.HolderManager;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus
{
    /// <summary>A layer that holds other layers.</summary>
    public interface ILayerGroup : ILayer
    {
        ObservableCollection<ILayer> Layers { get; }
    }
}

namespace Rendario.Applications.Perseus.Project
{
    [DataContract]
    public class ProjectOpenedRecord
    {
        [DataMember]
        public Version ApplicationVersion { get; set; }
        [DataMember]
        public string ComputerName { get; set; }
        [DataMember]
        public Guid PluginGuid { get; set; }
        [DataMember]
        public string MicroscopeModel { get; set; }
        [DataMember]
        public Version MicroscopeVersion { get; set; }
        [DataMember]
        public DateTime DateTime { get; set; }
    }

    [DataContract]
    public class PerseusProject : INotifyPropertyChanged
    {
        public static Version LastSupportedProjectVersion { get; } = new Version(2, 0, 0, 0);
        public static Version PermissionsAddedProjectVersion { get; } = new Version(3, 32, 0, 0);
        public static Version CurrentProjectVersion { get; } = new Version(3, 40, 0, 0);

        [DataMember(Name = "displayName")]
        private string displayName;
        [DataMember(Name = "description")]
        private string description;
        [DataMember(Name = "guid")]
        private Guid guid;
        [DataMember(Name = "projectVersion")]
        private Version projectVersion;
        [DataMember(Name = "History")]
        private List<ProjectOpenedRecord> history;
        [DataMember(Name = "LayerGroups")]
        private ObservableCollection<LayerGroup> layerGroups;

        private HolderLayer holder;
        private ILayer currentLayer;

        public PerseusProject(string dataFolder, string displayName)
        {
            this.displayName = displayName;
            FileSystemLocation = BuildFileSystemLocation(dataFolder, displayName);
            guid = Guid.NewGuid();
            projectVersion = CurrentProjectVersion;
            InitializeContent();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler<LayerBeingRemovedEventArgs> LayerBeingRemoved;

        public static string BuildFileSystemLocation(string dataFolder, string displayName)
        {
            return Path.Combine(dataFolder, displayName);
        }

        [DataMember]
        public string FileSystemLocation { get; set; }

        [DataMember]
        public Version ApplicationVersion { get; set; }

        [DataMember]
        public HolderDefinition HolderDefinition { get; set; }

        public Version ProjectVersion
        {
            get { return projectVersion; }
            set { projectVersion = value; }
        }

        public Guid Guid
        {
            get { return guid; }
            set { guid = value; }
        }

        public string DisplayName => displayName;

        public string Description
        {
            get { return description; }
            set
            {
                description = value;
                OnPropertyChanged(nameof(Description));
            }
        }

        /// <summary>The folder that holds the project's metadata: histograms and tile layer metadata.</summary>
        public string MetaDataLocation => Path.Combine(FileSystemLocation, "MetaData");

        public IList<ProjectOpenedRecord> History => history;

        public ObservableCollection<LayerGroup> LayerGroups => layerGroups;

        public HolderLayer Holder
        {
            get { return holder; }
            set
            {
                holder = value;
                OnPropertyChanged(nameof(Holder));
            }
        }

        public ILayer CurrentLayer
        {
            get { return currentLayer; }
            set
            {
                currentLayer = value;
                OnPropertyChanged(nameof(CurrentLayer));
            }
        }

        /// <summary>
        /// Every layer of type T at any depth, parents before their children. Top-level and nested
        /// LayerGroups themselves are included only when includeLayerGroups is true.
        /// </summary>
        public IEnumerable<T> AllLayers<T>(bool includeLayerGroups)
        {
            return Descendants(LayerGroups).Where(layer => includeLayerGroups || !(layer is LayerGroup)).OfType<T>();
        }

        private static IEnumerable<ILayer> Descendants(IEnumerable<ILayer> layers)
        {
            foreach (ILayer layer in layers)
            {
                yield return layer;
                if (layer is ILayerGroup group)
                {
                    foreach (ILayer child in Descendants(group.Layers))
                        yield return child;
                }
            }
        }

        /// <summary>Restores what deserialization leaves out: missing collections and the channel event wiring.</summary>
        public void InitializeContent()
        {
            history ??= new List<ProjectOpenedRecord>();
            layerGroups ??= new ObservableCollection<LayerGroup>();
            foreach (MultiChannelVisibleLayer layer in AllLayers<MultiChannelVisibleLayer>(false))
                layer.WireChannelEvents();
        }

        /// <summary>Gives every layer its path relative to the project folder.</summary>
        public void InitializeFileSystemContent()
        {
            foreach (LayerGroup group in LayerGroups)
                UpdateProjectFileSystemPath(null, group);
            foreach (ILayerGroup parent in AllLayers<ILayerGroup>(true))
            {
                foreach (ILayer layer in parent.Layers)
                    UpdateProjectFileSystemPath(parent, layer);
            }
        }

        public void ChangeLocation(string newLocation)
        {
            FileSystemLocation = newLocation;
        }

        public void ChangeDisplayName(string newDisplayName)
        {
            displayName = newDisplayName;
            OnPropertyChanged(nameof(DisplayName));
        }

        public IProjectAdapter CreateAdapter()
        {
            return new ProjectAdapter(this);
        }

        /// <summary>The group whose Layers hold the layer; null for a top-level group.</summary>
        public ILayerGroup FindParentLayer(ILayer layer)
        {
            return AllLayers<ILayerGroup>(true).FirstOrDefault(group => group.Layers.Contains(layer));
        }

        /// <summary>The group holding the layer, or with topLevel the top-level group it sits in at any depth.</summary>
        public ILayerGroup FindOwnerGroup(ILayer layer, bool topLevel)
        {
            ILayerGroup owner = FindParentLayer(layer);
            while (topLevel && owner != null && FindParentLayer(owner) != null)
                owner = FindParentLayer(owner);
            return owner;
        }

        /// <summary>
        /// Renames the layer when a sibling already has its name ("Name (2)", "Name (3)", ...), then, with
        /// updatePath, updates its path.
        /// </summary>
        public void AssignUniqueLayerName(ILayerGroup parent, ILayer layer, bool updatePath)
        {
            Layer named = (Layer)layer;
            IEnumerable<ILayer> siblings = parent == null ? LayerGroups : parent.Layers;
            var takenNames = new HashSet<string>(siblings.Where(sibling => sibling != layer).Select(sibling => ((Layer)sibling).DisplayName),
                StringComparer.OrdinalIgnoreCase);

            string name = named.DisplayName;
            for (int i = 2; takenNames.Contains(name); i++)
                name = named.DisplayName + " (" + i + ")";
            named.DisplayName = name;

            if (updatePath)
                UpdateProjectFileSystemPath(parent, layer);
        }

        /// <summary>
        /// Sets the layer's path relative to the project folder: the parent's path plus the layer's name,
        /// and for an image layer that folder plus its image file name.
        /// </summary>
        public void UpdateProjectFileSystemPath(ILayerGroup parent, ILayer layer)
        {
            Layer target = (Layer)layer;
            string folder = Path.Combine(parent == null ? string.Empty : ((Layer)parent).ProjectFileSystemPath, target.DisplayName);
            target.ProjectFileSystemPath = target is ImageLayer image ? Path.Combine(folder, image.ImageFileName) : folder;
        }

        /// <summary>Raises LayerBeingRemoved, then takes the layer out of the project.</summary>
        public void RemoveLayer(ILayer layer)
        {
            LayerBeingRemoved?.Invoke(this, new LayerBeingRemovedEventArgs(layer));
            DetachLayer(layer);
        }

        /// <summary>Takes the layer from the group that holds it, or from the top-level groups.</summary>
        public void DetachLayer(ILayer layer)
        {
            ILayerGroup owner = FindParentLayer(layer);
            if (owner != null)
                owner.Layers.Remove(layer);
            else
                LayerGroups.Remove((LayerGroup)layer);
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>What a plug-in sees of a project.</summary>
    public class ProjectAdapter : IProjectAdapter
    {
        private readonly PerseusProject project;

        public ProjectAdapter(PerseusProject project)
        {
            this.project = project;
        }

        public string DisplayName => project.DisplayName;
        public string FileSystemLocation => project.FileSystemLocation;
    }

    /// <summary>What a plug-in sees of a layer or group.</summary>
    public class LayerAdapter : Maps.Plugins.Interfaces.ILayerGroup
    {
        public LayerAdapter(Layer layer)
        {
            Layer = layer;
        }

        public Layer Layer { get; private set; }

        public string DisplayName
        {
            set { Layer.DisplayName = value; }
        }
    }
}
