/*
 * Tests that renaming a layer group or layer, or moving a layer to another group, renames or moves
 * its folder under the project folder. They also check that the paths kept on layers and in the
 * tile layer's stitching data store are rewritten, and that a clashing name gets a " (2)" suffix.
 * Each test opens a fresh project through OpenWithFolders inside its own TestHost. It then sets a
 * DisplayName or moves a layer, and reads the disk, the layer paths and the store back through the
 * small helpers. Nothing is shared between tests except the layout that OpenWithFolders builds.
 */
using System;
using System.IO;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Xunit;
using static Rendario.Applications.Perseus.Tests.LayerTree;

namespace Rendario.Applications.Perseus.Tests
{
    /// <summary>Layer folders on disk follow renames and moves.</summary>
    public class ProjectDirectoryWatcherTests
    {
        /// <summary>
        /// Opens a project with group "Slides" (tile layer "Tiles", image layer "Image", pyramid "Pyramid", large image
        /// "Large") and group "Other" (tile layer "Tiles"), their folders and files on disk, and the tile layer's
        /// stitching data store.
        /// </summary>
        private static PerseusProject OpenWithFolders(TestHost test)
        {
            // Both groups hold a layer named "Tiles", so moving the first one into "Other"
            // produces a name clash on purpose.
            PerseusProject project = Open(test, "Folders",
                Group("Slides", new TileLayer("Tiles", Guid.NewGuid()), new ImageLayer("Image", "picture.png"), new ImagePyramidLayer("Pyramid"), new LargeImageLayer("Large")),
                Group("Other", new TileLayer("Tiles", Guid.NewGuid())));
            // Each file's content is its own relative path, and every layer folder gets one real
            // file, so a rename has something on disk to move.
            foreach (string file in new[] { "Slides/Tiles/a.tif", "Slides/Image/picture.png", "Slides/Pyramid/level0.dat", "Slides/Large/large.dat", "Other/Tiles/b.tif" })
            {
                // GetDirectoryName of the full path gives the layer folder, for example
                // "<project>/Slides/Tiles" for "Slides/Tiles/a.tif", which must exist before the
                // file is written.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(project.FileSystemLocation, file)));
                File.WriteAllText(Path.Combine(project.FileSystemLocation, file), file);
            }
            TileLayer tiles = Tiles(project);
            // The store is fetched with true here and read back with false in TileImageFolder. Its
            // folder is set and saved so the rename tests can check that it is rewritten.
            StitchingDataStore store = test.Host.StitchManager.GetStitchingDataStore(tiles, project.FileSystemLocation, true);
            // The folder is stored as an absolute path, so the tests expect the full path with the
            // new group or layer name.
            store.TileSet.TileImageFolder = Path.Combine(project.FileSystemLocation, "Slides", "Tiles");
            test.Host.StitchManager.SaveStitchingDataStore(store, tiles, project.FileSystemLocation);
            return project;
        }

        private static TileLayer Tiles(PerseusProject project)
        {
            // Index 0 of group 0 is "Tiles" only in the layout OpenWithFolders builds. The move
            // test therefore captures the layer before it leaves "Slides", because afterwards this
            // cast would hit a different layer.
            return (TileLayer)project.LayerGroups[0].Layers[0];
        }

        private static string TileImageFolder(TestHost test, PerseusProject project, TileLayer tiles)
        {
            // Fetches the store again from the manager instead of reusing the instance saved in
            // OpenWithFolders, so the check sees what the rename left behind.
            return test.Host.StitchManager.GetStitchingDataStore(tiles, project.FileSystemLocation, false).TileSet.TileImageFolder;
        }

        private static bool Exists(PerseusProject project, string file)
        {
            return File.Exists(Path.Combine(project.FileSystemLocation, file));
        }

        [Fact]
        public void RenamingAGroupRenamesItsFolderAndMovesItsLayersPaths()
        {
            using (var test = new TestHost())
            {
                PerseusProject project = OpenWithFolders(test);

                // Only the DisplayName is set. The folder rename and the path rewrites follow from
                // that assignment alone.
                project.LayerGroups[0].DisplayName = "Scans";

                Assert.True(Exists(project, "Scans/Tiles/a.tif"));
                Assert.True(Exists(project, "Scans/Image/picture.png"));
                // The old group folder must be gone entirely, not left behind empty.
                Assert.False(Directory.Exists(Path.Combine(project.FileSystemLocation, "Slides")));
                // Layer paths are relative to the project folder, while the stitching folder on
                // the last line is absolute.
                Assert.Equal(Path.Combine("Scans", "Image", "picture.png"), project.Find<ImageLayer>("Image").ProjectFileSystemPath);
                Assert.Equal(Path.Combine("Scans", "Pyramid"), project.Find<ImagePyramidLayer>("Pyramid").ProjectFileSystemPath);
                Assert.Equal(Path.Combine(project.FileSystemLocation, "Scans", "Tiles"), TileImageFolder(test, project, Tiles(project)));
            }
        }

        [Fact]
        public void RenamingATileLayerRenamesItsFolderAndRewritesItsStitchingData()
        {
            using (var test = new TestHost())
            {
                PerseusProject project = OpenWithFolders(test);

                Tiles(project).DisplayName = "Mosaic";

                Assert.True(Exists(project, "Slides/Mosaic/a.tif"));
                Assert.Equal(Path.Combine(project.FileSystemLocation, "Slides", "Mosaic"), TileImageFolder(test, project, Tiles(project)));
            }
        }

        [Fact]
        public void ANameASiblingHasBecomesUniqueAndTheFolderTakesIt()
        {
            using (var test = new TestHost())
            {
                PerseusProject project = OpenWithFolders(test);
                LargeImageLayer large = project.Find<LargeImageLayer>("Large");

                // "tiles" differs from the sibling "Tiles" only in case, yet it is treated as
                // taken. It becomes "tiles (2)" with its own casing kept, and the sibling's folder
                // stays untouched.
                large.DisplayName = "tiles";

                Assert.Equal("tiles (2)", large.DisplayName);
                Assert.True(Exists(project, "Slides/tiles (2)/large.dat"));
                Assert.True(Exists(project, "Slides/Tiles/a.tif"));
            }
        }

        [Fact]
        public void RenamingAnImageLayerMovesItsFileAndRemovesTheEmptyFolder()
        {
            using (var test = new TestHost())
            {
                PerseusProject project = OpenWithFolders(test);

                project.Find<ImageLayer>("Image").DisplayName = "Overview";

                Assert.True(Exists(project, "Slides/Overview/picture.png"));
                // The "Image" folder held only picture.png, so once that file moves the empty
                // folder is removed.
                Assert.False(Directory.Exists(Path.Combine(project.FileSystemLocation, "Slides", "Image")));
            }
        }

        [Fact]
        public void ALayerMovedToAnotherGroupGetsAUniqueNameThereAndItsFolderMoves()
        {
            using (var test = new TestHost())
            {
                PerseusProject project = OpenWithFolders(test);
                TileLayer tiles = Tiles(project);
                LayerGroup slides = project.LayerGroups[0];

                // The move is made by hand on the collections and then reported with
                // SignalLayerMoved, passing the group the layer left, which is the group its old
                // folder lies under.
                slides.Layers.Remove(tiles);
                project.LayerGroups[1].Layers.Add(tiles);
                test.Host.ProjectWatcher.SignalLayerMoved(slides, tiles);

                // "Other" already has "Tiles", so the moved layer is renamed "Tiles (2)", and
                // b.tif stays in the existing "Other/Tiles".
                Assert.Equal("Tiles (2)", tiles.DisplayName);
                Assert.True(Exists(project, "Other/Tiles (2)/a.tif"));
                Assert.True(Exists(project, "Other/Tiles/b.tif"));
                Assert.Equal(Path.Combine(project.FileSystemLocation, "Other", "Tiles (2)"), TileImageFolder(test, project, tiles));
            }
        }

        [Fact]
        public void RenamingAPyramidOrLargeImageLayerRenamesItsFolderAndRefreshesIt()
        {
            using (var test = new TestHost())
            {
                PerseusProject project = OpenWithFolders(test);
                ImagePyramidLayer pyramid = project.Find<ImagePyramidLayer>("Pyramid");
                LargeImageLayer large = project.Find<LargeImageLayer>("Large");

                pyramid.DisplayName = "Pyramid 20x";
                large.DisplayName = "Whole slide";

                Assert.True(Exists(project, "Slides/Pyramid 20x/level0.dat"));
                Assert.True(Exists(project, "Slides/Whole slide/large.dat"));
                // RefreshedLayers lists the layers in the order they were renamed, pyramid first
                // and then the large image layer.
                Assert.Equal(new ILayer[] { pyramid, large }, test.Host.ImagePyramidManager.RefreshedLayers);
            }
        }
    }
}
