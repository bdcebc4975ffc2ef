// Stand-ins for two host services. Auto-save: SuspendProjectAutoSave returns a handle that resumes on
// Dispose; suspensions nest; there is no timer. Layers manager: acts on the current project, creating
// top-level groups, moving layers between groups and deleting layers (LayerBeingRemoved first).
using System;
using System.Threading;
using Maps.Common.Services;
using Maps.Plugins.Interfaces;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.Interfaces
{
    public class ProjectAutoSaveService : IProjectAutoSaveService
    {
        private int suspensions;

        public bool IsSuspended => suspensions > 0;

        public IDisposable SuspendProjectAutoSave(string reason)
        {
            Interlocked.Increment(ref suspensions);
            return new Suspension(this);
        }

        private sealed class Suspension : IDisposable
        {
            private ProjectAutoSaveService service;

            public Suspension(ProjectAutoSaveService service)
            {
                this.service = service;
            }

            public void Dispose()
            {
                if (Interlocked.Exchange(ref service, null) is ProjectAutoSaveService owner)
                    Interlocked.Decrement(ref owner.suspensions);
            }
        }
    }
}

namespace Maps.Plugins.Interfaces.Services
{
    public class LayersManagerService : ILayersManagerService
    {
        private static PerseusProject Project => MapsServices.GetService<IProjectService>().CurrentProject;

        /// <summary>Creates a group with its path and adds it to the parent group, or to the top-level groups.</summary>
        public ILayerGroup CreateLayerGroup(string displayName, ILayerGroup parentGroup)
        {
            var group = new LayerGroup(displayName);
            Project.UpdateProjectFileSystemPath(Group(parentGroup), group);
            Add(group, parentGroup, -1);
            return (ILayerGroup)group.CreateAdapter();
        }

        public void MoveLayer(ILayerAdapter layer, ILayerGroup targetGroup)
        {
            MoveLayer(layer, targetGroup, -1);
        }

        /// <summary>Takes the layer from its owner and adds it to the group, or at index to the top-level groups.</summary>
        public void MoveLayer(ILayerAdapter layer, ILayerGroup targetGroup, int index)
        {
            Layer moved = ((LayerAdapter)layer).Layer;
            int topLevelIndex = Project.LayerGroups.IndexOf(moved as LayerGroup);
            if (targetGroup == null && topLevelIndex >= 0)
            {
                Project.LayerGroups.Move(topLevelIndex, index < 0 ? Project.LayerGroups.Count - 1 : index);
                return;
            }

            Project.DetachLayer(moved);
            Add(moved, targetGroup, index);
        }

        public void DeleteLayer(ILayerAdapter layer)
        {
            Project.RemoveLayer(((LayerAdapter)layer).Layer);
        }

        private static Rendario.Applications.Perseus.ILayerGroup Group(ILayerGroup adapter)
        {
            return (Rendario.Applications.Perseus.ILayerGroup)((LayerAdapter)adapter)?.Layer;
        }

        private static void Add(Layer layer, ILayerGroup targetGroup, int index)
        {
            Rendario.Applications.Perseus.ILayerGroup group = Group(targetGroup);
            if (group == null)
                Project.LayerGroups.Insert(index < 0 ? Project.LayerGroups.Count : index, (LayerGroup)layer);
            else
                group.Layers.Insert(index < 0 ? group.Layers.Count : index, layer);
        }
    }
}
