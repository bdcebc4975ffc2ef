using Rendario.Applications.Perseus.Project;
using System.IO;
using System.Linq;
using Rendario.Applications.Perseus.Interfaces;
using Maps.Common.Services;
using ChannelDefinition = Rendario.Applications.Perseus.Project.ChannelDefinition;

namespace Rendario.Applications.Perseus.ProjectManager
{
    /// <summary>
    /// Keeps layer folders on disk and layer paths in step with renames and moves reported by the
    /// project watcher. A DisplayName change only makes the name unique; the file move or folder
    /// rename runs on the ProjectFileSystemPath change that follows.
    /// </summary>
    public class ProjectDirectoryWatcher
    {
        private readonly IStitchManager stitchManager;
        private readonly IImagePyramidManager imagePyramidManager;

        /// <summary>
        /// Fetches ProjectService from MapsServices for correctness
        /// </summary>
        private IProjectService projectService => MapsServices.GetService<IProjectService>();

        public ProjectDirectoryWatcher(IStitchManager stitchManager, IImagePyramidManager imagePyramidManager, IProjectWatcher projectWatcher)
        {
            this.stitchManager = stitchManager;
            this.imagePyramidManager = imagePyramidManager;
            projectWatcher.TileLayerChanged += watcher_TileLayerChanged;
            projectWatcher.ImagePyramidLayerChanged += watcher_ImagePyramidLayerChanged;
            projectWatcher.LargeImageLayerChanged += watcher_LargeImageLayerChanged;
            projectWatcher.GroupPropertyChanged += watcher_GroupPropertyChanged;
            projectWatcher.AnnotationLayerChanged += watcher_AnnotationLayerChanged;
            projectWatcher.LayerMoved += watcher_LayerMoved;
            projectWatcher.ImageLayerChanged += watcher_ImageLayerChanged;
        }

        private void watcher_ImageLayerChanged(object sender, ImageLayerChangedEventArgs e)
        {
            // Read before any null check on CurrentProject, so this handler needs an open project.
            var imageLayersParentGroup = projectService.CurrentProject.FindOwnerGroup(e.ImageLayer, false);

            
            if (e.PropertyChangedEventArgs.PropertyName.Equals("DisplayName") && projectService.CurrentProject != null)
            {
                projectService.CurrentProject.AssignUniqueLayerName(projectService.CurrentProject.FindOwnerGroup(e.ImageLayer, false), e.ImageLayer, true);
            }

            if (e.PropertyChangedEventArgs.PropertyName.Equals("ProjectFileSystemPath"))
            {
                // ProjectFileSystemPath changes are expected to carry old and new values; any
                // other event args type makes this cast throw.
                var value = (DetailedPropertyChangedEventArgs<string>)e.PropertyChangedEventArgs;
                // An image layer's path names a file, so the file is moved into the new path's
                // folder instead of a folder being renamed.
                MoveFile(value.OldValue,
                    Path.GetDirectoryName(value.NewValue));

                projectService.CurrentProject.UpdateProjectFileSystemPath(imageLayersParentGroup, e.ImageLayer);
            }
        }
        private void watcher_LayerMoved(object sender, LayerMovedEventArgs e)
        {
            var newParent = projectService.CurrentProject.FindParentLayer(e.Layer);
            // Same parent means a reorder within the group, so only the path is refreshed. A new
            // parent may already hold a layer with the same name, so a unique name is assigned
            // there.
            if (newParent == e.OriginalLayerGroup)
            {
                projectService.CurrentProject.UpdateProjectFileSystemPath(newParent, e.Layer);
            }
            else
            {
                projectService.CurrentProject.AssignUniqueLayerName(newParent, e.Layer, true);
            }
        }

        /// <summary>
        /// Event to listen for annotation layers property changed events
        /// If name is changed, rename directory
        /// If path is changed, move site files and update child layers file system path
        /// </summary>
        private void watcher_AnnotationLayerChanged(object sender, AnnotationLayerChangedEventArgs e)
        {
            if (e.PropertyChangedEventArgs.PropertyName.Equals("DisplayName") && projectService.CurrentProject != null)
            {
                projectService.CurrentProject.AssignUniqueLayerName(projectService.CurrentProject.FindParentLayer(e.AnnotationLayer), e.AnnotationLayer, true);
            }

            if (e.PropertyChangedEventArgs.PropertyName.Equals("ProjectFileSystemPath"))
            {
                var value = (DetailedPropertyChangedEventArgs<string>)e.PropertyChangedEventArgs;
                RenameDirectory(value.OldValue, value.NewValue);

                if (e.AnnotationLayer != null)
                {
                    UpdateChildLayersProjectFileSystemPath(e.AnnotationLayer);
                }
            }
        }

        /// <summary>
        /// Event to listen for different property changed events
        /// If name is changed, rename directory
        /// If path is changed, move site files and update child layers file system path
        /// </summary>
        private void watcher_GroupPropertyChanged(object sender, GroupPropertyChangedEventArgs e)
        {
            if (e.PropertyChangedEventArgs.PropertyName.Equals("DisplayName") && projectService.CurrentProject != null)
            {
                projectService.CurrentProject.AssignUniqueLayerName(projectService.CurrentProject.FindParentLayer(e.LayerGroup), e.LayerGroup, true);
            }

            if (e.PropertyChangedEventArgs.PropertyName.Equals("ProjectFileSystemPath"))
            {
                var value = (DetailedPropertyChangedEventArgs<string>)e.PropertyChangedEventArgs;
                RenameDirectory(value.OldValue, value.NewValue);

                UpdateChildLayersProjectFileSystemPath(e.LayerGroup);
            }
        }

        /// <summary>
        /// Event to listen for Pyramid layer changed events
        /// If name is changed, rename directory
        /// If path is changed, move site files and update child layers file system path
        /// </summary>
        private void watcher_ImagePyramidLayerChanged(object sender, ImagePyramidLayerChangedEventArgs e)
        {
            if (e.PropertyChangedEventArgs.PropertyName.Equals("DisplayName") && projectService.CurrentProject != null)
            {
                projectService.CurrentProject.AssignUniqueLayerName(projectService.CurrentProject.FindParentLayer(e.PyramidLayer), e.PyramidLayer, true);
            }

            if (e.PropertyChangedEventArgs.PropertyName.Equals("ProjectFileSystemPath"))
            {
                var value = (DetailedPropertyChangedEventArgs<string>)e.PropertyChangedEventArgs;
                RenameDirectory(value.OldValue, value.NewValue);

                imagePyramidManager.RefreshImagePyramidLayer(e.PyramidLayer);
                if (e.PyramidLayer != null)
                {
                    UpdateChildLayersProjectFileSystemPath(e.PyramidLayer);
                }
            }
        }

        /// <summary>
        /// Event to listen for large image changed events
        /// If name is changed, rename directory
        /// If path is changed, move site files and update child layers file system path
        /// </summary>
        private void watcher_LargeImageLayerChanged(object sender, LargeImageLayerChangedEventArgs e)
        {
            if (e.PropertyChangedEventArgs.PropertyName.Equals("DisplayName") && projectService.CurrentProject != null)
            {
                projectService.CurrentProject.AssignUniqueLayerName(projectService.CurrentProject.FindParentLayer(e.LargeImageLayer), e.LargeImageLayer, true);
            }

            if (e.PropertyChangedEventArgs.PropertyName.Equals("ProjectFileSystemPath"))
            {
                var value = (DetailedPropertyChangedEventArgs<string>)e.PropertyChangedEventArgs;
                RenameDirectory(value.OldValue, value.NewValue);

                imagePyramidManager.RefreshImagePyramidLayer(e.LargeImageLayer);
                if (e.LargeImageLayer != null)
                {
                    UpdateChildLayersProjectFileSystemPath(e.LargeImageLayer);
                }
            }
        }

        /// <summary>
        /// Event to listen for TileLayer changed events
        /// If name is changed, rename directory
        /// If path is changed, move site files and update child layers file system path
        /// </summary>
        private void watcher_TileLayerChanged(object sender, TileLayerChangedEventArgs e)
        {
            if (e.PropertyChangedEventArgs.PropertyName.Equals("DisplayName") && projectService.CurrentProject != null)
            {
                projectService.CurrentProject.AssignUniqueLayerName(projectService.CurrentProject.FindParentLayer(e.TileLayer), e.TileLayer, true);
            }

            if (e.PropertyChangedEventArgs.PropertyName.Equals("ProjectFileSystemPath"))
            {
                var value = (DetailedPropertyChangedEventArgs<string>)e.PropertyChangedEventArgs;
                RenameDirectory(value.OldValue, value.NewValue);
                
                // The tile folder stored in the stitching data is an absolute path, so it has to
                // be rewritten after the folder has moved.
                UpdateStitchingDataStore(e.TileLayer, Path.Combine(projectService.CurrentProject.FileSystemLocation, value.NewValue));

                if (e.TileLayer != null)
                {
                    UpdateChildLayersProjectFileSystemPath(e.TileLayer);
                }
            }
        }

        /// <summary>
        /// Recursively runs UpdateProjectFileSystemPath on all the child layers (goes down the tree)
        /// </summary>
        /// <param name="parentLayer"></param>
        private void UpdateChildLayersProjectFileSystemPath(ILayerGroup parentLayer)
        {
            if (projectService.CurrentProject != null)
            {
                foreach (Rendario.Applications.Perseus.Project.ILayer currentLayer in parentLayer.Layers)
                {
                    projectService.CurrentProject.UpdateProjectFileSystemPath(parentLayer, currentLayer);
                }
            }
        }

        /// <summary>
        /// Updates TileLayer.TileSet.TileImageFolder with new value
        /// </summary>
        /// <param name="tileLayer"></param>
        /// <param name="newPath"></param>
        private void UpdateStitchingDataStore(TileLayer tileLayer, string newPath)
        {
            var dataStore = stitchManager.GetStitchingDataStore(tileLayer, projectService.CurrentProject.FileSystemLocation, false);
            if (dataStore != null)
            {
                dataStore.TileSet.TileImageFolder = newPath;
                stitchManager.SaveStitchingDataStore(dataStore, tileLayer, projectService.CurrentProject.FileSystemLocation);
            }
        }

        /// <summary>
        /// Renames directory and all it's content from source to target
        /// </summary>
        /// <param name="source"></param>
        /// <param name="target"></param>
        private void RenameDirectory(string source, string target)
        {
            var projectLocation = this.projectService.CurrentProject.FileSystemLocation;
            //newPath
            var targetDirectory = Path.Combine(projectLocation, target);
            var sourceDirectory = Path.Combine(projectLocation, source);

            if (Directory.Exists(sourceDirectory))
            {
                string parentDirectory = Path.GetDirectoryName(targetDirectory);
                if (!Directory.Exists(parentDirectory))
                {
                    Directory.CreateDirectory(parentDirectory);
                }

                Directory.Move(sourceDirectory, targetDirectory);
            }
        }

        /// <summary>
        /// Moves a single file from the source path to the target path
        /// </summary>
        /// <param name="source"></param>
        /// <param name="target"></param>
        private void MoveFile(string source, string target)
        {
            var projectLocation = this.projectService.CurrentProject.FileSystemLocation;

            //newPath
            var targetDirectory = Path.Combine(projectLocation, target);
            var sourceFile = Path.Combine(projectLocation, source);

            //check if folder exists
            if (!Directory.Exists(targetDirectory))
                Directory.CreateDirectory(targetDirectory);

            if (File.Exists(sourceFile))
            {
                File.Move(sourceFile, Path.Combine(targetDirectory, Path.GetFileName(sourceFile)));
                //cleanup src folder
                if (!Directory.GetFiles(Path.GetDirectoryName(sourceFile)).Any())
                {
                    Directory.Delete(Path.GetDirectoryName(sourceFile));
                }
            }
        }
    }
}
