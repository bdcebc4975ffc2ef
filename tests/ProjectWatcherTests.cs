/*
 * Tests that the host's ProjectWatcher relays changes to the open project as events. Each test
 * opens a project, then attaches a WatcherEvents recorder so the set-up is not recorded. It then
 * changes the tree, layers, channels or the holder, and compares the recorded event names in order
 * along with their arguments. The last test switches projects and checks that the old project is
 * no longer watched.
 */
using System;
using System.Linq;
using Maps.Plugins.Data;
using Rendario.Applications.Perseus.HolderManager;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Xunit;
using static Rendario.Applications.Perseus.Tests.LayerTree;

namespace Rendario.Applications.Perseus.Tests
{
    /// <summary>The project watcher relays the open project's changes.</summary>
    public class ProjectWatcherTests
    {
        [Fact]
        public void WatcherReportsLayersAndGroupsAddedRemovedAndMoved()
        {
            using (var test = new TestHost())
            {
                PerseusProject project = Open(test, "Watched",
                    Group("First", new TileLayer("Tiles", Guid.NewGuid()), Group("Nested", new MeasurementLayer("Ruler"))),
                    Group("Second", new GridSquaresLayer("Grid")));
                var events = new WatcherEvents(test.Host.ProjectWatcher);
                LayerGroup first = project.LayerGroups[0];
                var annotations = new AnnotationLayer("Notes");

                // Added to a nested group, so the watcher also follows layers below the top-level
                // groups.
                project.Find<LayerGroup>("Nested").Layers.Add(annotations);
                project.RemoveLayer(annotations);
                project.LayerGroups.Add(Group("Third", new MeasurementLayer("Angle")));
                project.LayerGroups.Remove(project.Find<LayerGroup>("Second"));
                project.LayerGroups.Move(0, 1);
                test.Host.ProjectWatcher.SignalLayerMoved(first, project.Find<TileLayer>("Tiles"));

                // Adding Notes gives LayerAdded, and removing it gives LayerBeingRemoved then
                // LayerRemoved. Adding "Third" gives GroupAdded plus LayerAdded for Angle, and
                // removing "Second" gives LayerRemoved for Grid before GroupRemoved. The
                // collection move and SignalLayerMoved give one LayerMoved each.
                Assert.Equal(new[] { "LayerAdded", "LayerBeingRemoved", "LayerRemoved", "GroupAdded", "LayerAdded", "LayerRemoved", "GroupRemoved", "LayerMoved", "LayerMoved" },
                    events.Names);
                Assert.Same(annotations, events.Args<LayerRemovedEventArgs>("LayerBeingRemoved").Single().Layer);
                Assert.Equal("Grid", ((Layer)events.Args<LayerRemovedEventArgs>("LayerRemoved").Last().Layer).DisplayName);
                // The collection move reports no original group, while SignalLayerMoved carries
                // the group passed to it.
                Assert.Null(events.Args<LayerMovedEventArgs>("LayerMoved").First().OriginalLayerGroup);
                Assert.Same(first, events.Args<LayerMovedEventArgs>("LayerMoved").Last().OriginalLayerGroup);
            }
        }

        [Fact]
        public void SuspendedLayersAndTheChildrenOfASuspendedGroupRaiseNoRemoval()
        {
            using (var test = new TestHost())
            {
                PerseusProject project = Open(test, "Watched", Group("Group", Group("Nested", new MeasurementLayer("Ruler"), new MeasurementLayer("Angle"))));
                var events = new WatcherEvents(test.Host.ProjectWatcher);
                LayerGroup nested = project.Find<LayerGroup>("Nested");

                // While Nested is suspended, removing its child Ruler raises nothing. After
                // release, removing Angle raises the usual pair.
                test.Host.ProjectWatcher.SuspendEventsForLayer(nested);
                project.RemoveLayer(project.Find<MeasurementLayer>("Ruler"));
                test.Host.ProjectWatcher.ReleaseEventsForLayer(nested);
                project.RemoveLayer(project.Find<MeasurementLayer>("Angle"));

                Assert.Equal(new[] { "LayerBeingRemoved", "LayerRemoved" }, events.Names);
            }
        }

        [Fact]
        public void PropertyChangesOfEachLayerKindAreRelayed()
        {
            using (var test = new TestHost())
            {
                var holder = new HolderLayer("Holder");
                PerseusProject project = Open(test, "Watched", Group("Group",
                    new TileLayer("Tiles", Guid.NewGuid()), new PreviewLayer("Preview"), new ImageLayer("Image", "image.png"),
                    new ImagePyramidLayer("Pyramid"), new LargeImageLayer("Large"), new AnnotationLayer("Notes"),
                    new MeasurementLayer("Ruler"), new GridSquaresLayer("Grid"),
                    new HolderOutlineLayer("Outline", holder), new HolderFiducialLayer("Fiducials", holder)));
                var events = new WatcherEvents(test.Host.ProjectWatcher);

                // Selecting each of the ten layers gives one selected event per layer.
                foreach (Layer layer in project.LayerGroups[0].Layers.Cast<Layer>())
                    layer.IsSelected = true;
                project.LayerGroups[0].Visible = false;
                project.Find<PreviewLayer>("Preview").Layers.Add(new ImageLayer("Slide", "slide.png"));
                project.Find<ImagePyramidLayer>("Pyramid").PreprocessParameters = "denoise";

                Assert.Equal(10, events.Args<SelectedItemChangedEventArgs>("LayerTreeSelectedItemChanged").Count(e => e.Selected));
                // One TileLayerChanged, from selecting the tile layer.
                Assert.Equal(1, events.Count("TileLayerChanged"));
                // The preview layer reports its selection and then the image added to its Layers.
                Assert.Equal(new[] { "IsSelected", "Layers" }, events.Args<PreviewLayerChangedEventArgs>("PreviewLayerChanged").Select(e => e.PropertyName));
                // Only one ImageLayerChanged is counted, from selecting Image; the image added
                // inside the preview is not counted here.
                Assert.Equal(1, events.Count("ImageLayerChanged"));
                Assert.Equal(new[] { "IsSelected", "PreprocessParameters" },
                    events.Args<ImagePyramidLayerChangedEventArgs>("ImagePyramidLayerChanged").Select(e => e.PropertyChangedEventArgs.PropertyName));
                Assert.Equal(1, events.Count("LargeImageLayerChanged"));
                Assert.Equal(1, events.Count("AnnotationLayerChanged"));
                Assert.Equal(2, events.Count("MeasurementLayerChanged"));
                Assert.All(events.Args<HolderChangedEventArgs>("HolderLayerChanged"), e => Assert.Equal("Holder", e.Holder.DisplayName));
                // The outline and fiducial layers each relay as HolderLayerChanged, and both carry
                // the holder they were built with.
                Assert.Equal(2, events.Count("HolderLayerChanged"));
                // Hiding the group gives a single GroupPropertyChanged for "Visible".
                Assert.Equal("Visible", events.Args<GroupPropertyChangedEventArgs>("GroupPropertyChanged").Single().PropertyChangedEventArgs.PropertyName);
            }
        }

        [Fact]
        public void TileLayerEventsAreRelayed()
        {
            using (var test = new TestHost())
            {
                PerseusProject project = Open(test, "Watched", Group("Group", new TileLayer("Tiles", Guid.NewGuid())));
                TileLayer tiles = project.Find<TileLayer>("Tiles");
                var events = new WatcherEvents(test.Host.ProjectWatcher);
                var tile = new TileData();

                // Adding the tile gives TileLayerChanged for "Tiles", and renaming its image gives
                // TileChanged.
                tiles.Tiles.Add(tile);
                tile.ImageFileName = "tile_001.tif";
                tiles.RaiseResized();
                tiles.RaiseResizeBegin();
                tiles.RaiseResizeFinished();
                tiles.RaiseLayerReset();
                tiles.RaiseLayerPlaneReset();
                tiles.RaiseTileMoved();
                tiles.RaiseTileDeleted();
                tiles.RaiseTileImageChanged();
                tiles.RaiseTileImageRenamed();
                // DragFinished, OriginChanged and TilesQueuedStateInvalidated are all relayed as
                // TilesQueuedStateInvalidated.
                tiles.RaiseDragFinished();
                tiles.RaiseOriginChanged();
                tiles.RaiseTilesQueuedStateInvalidated();
                // Removing the tile gives a second TileLayerChanged. The rename after that raises
                // nothing, so the removed tile is no longer watched.
                tiles.Tiles.Remove(tile);
                tile.ImageFileName = "removed.tif";

                Assert.Equal(new[] { "TileLayerChanged", "TileChanged", "TileLayerResized", "TileLayerResizeBegin", "TileLayerResizeFinished",
                    "TileLayerReset", "TileLayerPlaneReset", "TileMoved", "TileDeleted", "TileImageChanged", "TileImageRenamed",
                    "TilesQueuedStateInvalidated", "TilesQueuedStateInvalidated", "TilesQueuedStateInvalidated", "TileLayerChanged" }, events.Names);
                Assert.All(events.Args<TileLayerChangedEventArgs>("TileLayerChanged"), e => Assert.Same(tiles, e.TileLayer));
                Assert.Equal("Tiles", events.Args<TileLayerChangedEventArgs>("TileLayerChanged").First().PropertyChangedEventArgs.PropertyName);
                Assert.All(events.Args<TilesQueuedStateInvalidatedEventArgs>("TilesQueuedStateInvalidated"), e => Assert.Same(tiles, e.TileLayer));
                Assert.Same(tile, events.Args<TileChangedEventArgs>("TileChanged").Single().Tile);
            }
        }

        [Fact]
        public void ChannelAndChannelGroupChangesNameTheirLayer()
        {
            using (var test = new TestHost())
            {
                var saved = new TileLayer("Tiles", Guid.NewGuid());
                saved.ChannelDefinitions.Add(new ChannelDefinition { Name = "DAPI" });
                PerseusProject project = Open(test, "Watched", Group("Group", saved));
                TileLayer tiles = project.Find<TileLayer>("Tiles");
                var events = new WatcherEvents(test.Host.ProjectWatcher);
                ChannelDefinition dapi = tiles.ChannelDefinitions.Single();
                var added = new ChannelDefinition();
                var group = new ChannelGroup();

                dapi.Name = "Hoechst";
                tiles.ChannelDefinitions.Add(added);
                // Adding and moving a channel raise no channel property events; only the renames
                // of dapi and then added do.
                tiles.ChannelDefinitions.Move(1, 0);
                added.Name = "FITC";
                tiles.ChannelGroups.Add(group);
                tiles.ChannelGroups.Add(new ChannelGroup());
                tiles.ChannelGroups.Move(0, 1);
                group.Name = "Fluorescence";
                // After dapi is removed, renaming it raises nothing, so it appears only once in
                // the asserted list.
                tiles.ChannelDefinitions.Remove(dapi);
                dapi.Name = "Gone";

                Assert.Equal(new[] { dapi, added }, events.Args<ChannelPropertyChangedEventArgs>("ChannelPropertyChanged").Select(e => (ChannelDefinition)e.Channel));
                Assert.All(events.Args<ChannelPropertyChangedEventArgs>("ChannelPropertyChanged"), e => Assert.Same(tiles, e.Layer));
                // Adding the two groups and moving them raise no group property event; only the
                // rename does.
                ChannelGroupPropertyChangedEventArgs groupChange = events.Args<ChannelGroupPropertyChangedEventArgs>("ChannelGroupPropertyChanged").Single();
                Assert.Same(tiles, groupChange.Layer);
                Assert.Equal("Name", groupChange.PropertyName);
            }
        }

        [Fact]
        public void HolderFiducialAndCurrentLayerChangesAreRelayed()
        {
            using (var test = new TestHost())
            {
                PerseusProject project = Open(test, "Watched", Group("Group", new MeasurementLayer("Ruler")));
                var events = new WatcherEvents(test.Host.ProjectWatcher);
                var holder = new HolderLayer("Holder");

                // Assigning the holder gives HolderChanged. The fiducial change on the new holder
                // gives HolderFiducialChanged with "FiducialInfo", and setting the current layer
                // gives CurrentLayerChanged.
                project.Holder = holder;
                holder.FiducialInfo = "3 fiducials";
                project.CurrentLayer = project.Find<MeasurementLayer>("Ruler");

                Assert.Equal(new[] { "HolderChanged", "HolderFiducialChanged", "CurrentLayerChanged" }, events.Names);
                Assert.Same(holder, events.Args<HolderChangedEventArgs>("HolderChanged").Single().Holder);
                Assert.Equal("FiducialInfo", events.Args<HolderChangedEventArgs>("HolderFiducialChanged").Single().PropertyName);
            }
        }

        [Fact]
        public void ProjectSwitchRaisesItsEventsAndTheOldProjectIsNoLongerWatched()
        {
            using (var test = new TestHost())
            {
                PerseusProject old = Open(test, "Old", Group("Group", new MeasurementLayer("Ruler")));
                var events = new WatcherEvents(test.Host.ProjectWatcher);

                // The switch raises two selection changes, then ProjectChanging, LayerRemoved,
                // ProjectChanged, CurrentLayerChanged and ProjectPostChanged. Later changes to the
                // old project add nothing to that list.
                test.Projects.NewProject("Newer", string.Empty, Example.PerseusHost.HolderTypeGuid);
                old.Find<MeasurementLayer>("Ruler").Visible = false;
                old.LayerGroups.Add(Group("Late"));

                Assert.Equal(new[] { "LayerTreeSelectedItemChanged", "LayerTreeSelectedItemChanged", "ProjectChanging", "LayerRemoved", "ProjectChanged", "CurrentLayerChanged",
                    "ProjectPostChanged" },
                    events.Names);
                Assert.Same(old, events.Args<ProjectChangeEventArgs>("ProjectChanged").Single().OldProject);
                Assert.Equal("Newer", events.Args<ProjectChangeEventArgs>("ProjectPostChanged").Single().NewProject.DisplayName);
            }
        }
    }
}
