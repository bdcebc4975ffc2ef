/*
 * Tests of background loading through TestHost.LoadInBackground, which returns the error the load
 * reported or null. Most tests lay out an older project from the Data/OlderProject.xml template
 * together with its metadata and tile folders. They then check the upgrades on load: metadata
 * moved under a MetaData folder, permissions, histogram bit depth, rebuilt preview groups, an
 * upgrade backup and a new version stamp. The failure tests check that the project current before
 * the attempt is still current afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Xunit;

namespace Rendario.Applications.Perseus.Tests
{
    /// <summary>Open in the background, with the upgrades of older project files.</summary>
    public class ProjectLoadTests
    {
        /// <summary>
        /// ChannelGuid names the histogram's folder under MetaData, and LayerGuid names the tile
        /// layer's metadata folder after the upgrade.
        /// </summary>
        private static readonly Guid ChannelGuid = new Guid("87afc2ee-dba6-4ec6-8cd8-b22e26b19c36");
        private const string LayerGuid = "2cf1859a-0e66-43f2-91c1-4977c3879069";

        /// <summary>Lays out tests/Data/OlderProject.xml with its metadata and tiles folders.</summary>
        private static string OlderProject(TestHost test, Action<XDocument> edit = null)
        {
            string folder = Path.Combine(test.DataFolder, "Old microscope run");
            Directory.CreateDirectory(Path.Combine(folder, "OldMeta"));
            Directory.CreateDirectory(Path.Combine(folder, "Group", "Tiles", "sub"));
            // OldMeta holds the old metadata. The Tiles folder mixes images with a text file and a
            // subfolder, and on load only the .tif and .tiff files should stay there.
            foreach (string file in new[] { "OldMeta/calib.xml", "Group/Tiles/a.tif", "Group/Tiles/b.tiff", "Group/Tiles/info.txt", "Group/Tiles/sub/x.txt" })
                File.WriteAllText(Path.Combine(folder, file), file);

            // The template is read relative to the working directory, and its PROJECT_FOLDER
            // placeholder is replaced with the real folder.
            XDocument project = XDocument.Parse(File.ReadAllText(Path.Combine("Data", "OlderProject.xml")).Replace("PROJECT_FOLDER", folder));
            // The optional edit runs before the save, so failure tests can corrupt a single
            // element of the file.
            edit?.Invoke(project);
            project.Save(TestHost.DataFile(folder));
            // The project was never created through the host, so it is added to the history by
            // hand.
            test.Host.History.Projects.Add(new ProjectInfo { DisplayName = "Old microscope run", FileSystemLocation = folder, Guid = new Guid("49c606cf-a318-442d-ae79-05213fbe2846") });
            return folder;
        }

        private static XElement Element(XContainer parent, string name)
        {
            // Returns the first descendant in document order with the given local name, ignoring
            // the namespace, and throws if there is none.
            return parent.Descendants().First(e => e.Name.LocalName == name);
        }

        [Fact]
        public void LoadInBackgroundRaisesItsEventsAndMakesTheProjectCurrent()
        {
            using (var test = new TestHost())
            {
                string alpha = test.Create("Alpha").FileSystemLocation;
                test.Create("Beta");
                var events = new List<string>();
                var progress = new List<int>();
                Exception secondLoad = null;
                test.Projects.ProjectLoadBegin += (sender, e) => events.Add("begin");
                test.Projects.ProjectLoadEnd += (sender, e) => events.Add("end " + e.Project.DisplayName);
                // The handler runs while the load is under way. On the first progress report it
                // starts a second load of the same project, which must fail.
                test.Projects.ProjectLoadProgressChanged += (sender, e) =>
                {
                    // Locked because progress can be reported from the background thread while the
                    // test thread reads the list.
                    lock (progress)
                    {
                        progress.Add(e.ProgressPercentage);
                        if (secondLoad == null)
                            secondLoad = Record.Exception(() => test.Projects.LoadProjectInBackground(alpha));
                    }
                };

                Exception error = test.LoadInBackground(alpha);

                Assert.Null(error);
                Assert.Equal(new[] { "begin", "end Alpha" }, events);
                Assert.NotNull(secondLoad);
                Assert.True(progress.Count > 1);
                // Progress percentages never go down.
                Assert.Equal(progress.OrderBy(p => p), progress);
                Assert.Equal("Alpha", test.Projects.CurrentProject.DisplayName);
                Assert.Equal("Alpha", test.Host.History.Projects[0].DisplayName);
                // Alpha moves to the top of the history without being added a second time, so the
                // count stays at two.
                Assert.Equal(2, test.Host.History.Projects.Count);
                Assert.Equal("Alpha", test.Host.Plugin.LoadedContent);
            }
        }

        [Fact]
        public void OlderProjectGetsItsMetadataMovedPermissionsUpgradedAndVersionStamped()
        {
            using (var test = new TestHost())
            {
                string folder = OlderProject(test);
                string metaData = Path.Combine(folder, "MetaData", LayerGuid);

                // null means the background load reported no error.
                Assert.Null(test.LoadInBackground(folder));

                Assert.False(Directory.Exists(Path.Combine(folder, "OldMeta")));
                Assert.True(File.Exists(Path.Combine(metaData, "calib.xml")));
                Assert.True(File.Exists(Path.Combine(metaData, "info.txt")));
                Assert.True(File.Exists(Path.Combine(metaData, "sub", "x.txt")));
                // Only the images stay in the tile folder; info.txt and sub/x.txt moved to the
                // layer's metadata folder.
                Assert.Equal(new[] { "a.tif", "b.tiff" }, Directory.GetFileSystemEntries(Path.Combine(folder, "Group", "Tiles")).Select(Path.GetFileName).OrderBy(n => n));
                TileLayer tiles = test.Projects.CurrentProject.AllLayers<TileLayer>(false).Single();
                // MetaDataLocation is stored relative to the project folder, with a backslash
                // separator.
                Assert.Equal("MetaData\\" + LayerGuid, tiles.MetaDataLocation);
                Assert.Equal(LayerPermissions.All, tiles.Permissions);
                // The ".UpgradeBackup" copy keeps the file as it was before the upgrade, still
                // with minor version 20.
                Assert.Contains("<s:_Minor>20</s:_Minor>", File.ReadAllText(TestHost.DataFile(folder) + ".UpgradeBackup"));
                Assert.Equal(PerseusProject.CurrentProjectVersion, test.Projects.ReadProjectVersion(folder));
            }
        }

        [Fact]
        public void HistogramsAreLoadedAndAnEightBitLayerWithHigherCountsBecomesSixteenBit()
        {
            using (var test = new TestHost())
            {
                string folder = OlderProject(test);
                Histogram histogram = Histogram.Create16Bit(ushort.MaxValue);
                // A count at 1000 is above the 8-bit range. After the load the histogram reports
                // 1000 as its highest intensity, and the layer's pixel format goes to 16 bits.
                histogram.Counts[1000] = 3;
                string histogramFolder = Path.Combine(folder, "MetaData", ChannelGuid.ToString());
                Directory.CreateDirectory(histogramFolder);
                using (var file = File.Create(Path.Combine(histogramFolder, "histogram.xml")))
                    Maps.Common.Utils.DataContractSerializer.Serialize(file, histogram);

                Assert.Null(test.LoadInBackground(folder));

                Assert.Equal(1000, test.Host.HistogramService.GetHistogram(ChannelGuid).MaxPixelIntensity);
                Assert.Equal(16, test.Projects.CurrentProject.AllLayers<TileLayer>(false).Single().PixelFormat.BitsPerPixel);
            }
        }

        [Fact]
        public void PreviewGroupsOfAProjectFromBeforeThreeAreRebuiltAtTheTop()
        {
            using (var test = new TestHost())
            {
                string folder = OlderProject(test);

                Assert.Null(test.LoadInBackground(folder));

                PerseusProject project = test.Projects.CurrentProject;
                // A "Slide 1" group is inserted before the template's existing "Group".
                Assert.Equal(new[] { "Slide 1", "Group" }, project.LayerGroups.Select(g => g.DisplayName));
                ImageLayer overview = Assert.IsType<ImageLayer>(project.LayerGroups[0].Layers.Single());
                Assert.True(overview.Visible);
                Assert.Equal(LayerPermissions.All, overview.Permissions);
            }
        }

        [Theory]
        [InlineData("pluginGuid", "00000000-0000-0000-0000-000000000000")]
        [InlineData("_Major", "1")]
        public void UnsupportedProjectIsRefusedAndThePreviousProjectStaysCurrent(string element, string value)
        {
            using (var test = new TestHost())
            {
                PerseusProject current = test.Create("Current");
                // For _Major the search starts inside projectVersion; for pluginGuid it searches
                // the whole document.
                string folder = OlderProject(test, project => Element(element == "_Major" ? Element(project, "projectVersion") : project, element).Value = value);

                Exception error = test.LoadInBackground(folder);

                Assert.IsAssignableFrom<IUnsupportedProjectException>(error);
                Assert.Same(current, test.Projects.CurrentProject);
            }
        }

        [Fact]
        public void ABrokenDataFileIsReportedWhenTheLoadFinishes()
        {
            using (var test = new TestHost())
            {
                PerseusProject current = test.Create("Current");
                string folder = Path.Combine(test.DataFolder, "Broken");
                Directory.CreateDirectory(folder);
                File.WriteAllText(TestHost.DataFile(folder), "<broken");

                Exception error = test.LoadInBackground(folder);

                Assert.IsType<System.Xml.XmlException>(error);
                Assert.Same(current, test.Projects.CurrentProject);
                // After the failed load, loading the current project succeeds, so the failure did
                // not leave the manager unable to load.
                Assert.Null(test.LoadInBackground(current.FileSystemLocation));
            }
        }

        [Fact]
        public void AnsweringNoWhenTheCurrentProjectCannotBeSavedKeepsIt()
        {
            // "n\n" is the answer the host reads when asked whether to go on without saving.
            using (var test = new TestHost("n\n"))
            {
                string alpha = test.Create("Alpha").FileSystemLocation;
                PerseusProject beta = test.Create("Beta");
                // Deleting Beta's folder makes saving the current project fail before the switch.
                Directory.Delete(beta.FileSystemLocation, true);
                bool began = false;
                test.Projects.ProjectLoadBegin += (sender, e) => began = true;

                test.Projects.LoadProjectInBackground(alpha);

                Assert.Contains("Cannot save project Beta", test.Output.ToString());
                // The load never begins, and Beta stays current.
                Assert.False(began);
                Assert.Same(beta, test.Projects.CurrentProject);
            }
        }
    }
}
