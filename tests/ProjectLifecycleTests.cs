/*
 * Tests of the project manager's lifecycle through a TestHost: lock clean-up at start, creating,
 * saving, reading a project without opening it, loading, and the project history. Lock files hold
 * a timestamp written with the invariant culture, and Restart stands for a fresh application start
 * over the same data folder and history. Many tests create a second project so the first is no
 * longer current before it is read or loaded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Rendario.Applications.Perseus.Example;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Xunit;

namespace Rendario.Applications.Perseus.Tests
{
    /// <summary>Start, create, save, read, open and the project history.</summary>
    public class ProjectLifecycleTests
    {
        /// <summary>
        /// Overwrites a project's lock file with any text, so a test can plant an old time or
        /// content that does not parse.
        /// </summary>
        private static void WriteLock(string projectFolder, string content)
        {
            File.WriteAllText(TestHost.LockFile(projectFolder), content);
        }

        [Fact]
        public void StartDeletesStaleLocksOfHistoryProjectsAndKeepsFreshOnes()
        {
            using (var test = new TestHost())
            {
                string stale = test.Create("Stale").FileSystemLocation;
                string unreadable = test.Create("Unreadable").FileSystemLocation;
                string fresh = test.Create("Fresh").FileSystemLocation;
                // This first restart leaves all three projects in the history. The locks are then
                // written by hand, and the second restart is the start under test.
                test.Restart();
                // A lock one hour old counts as stale, while the current time counts as fresh, so
                // the cut-off lies between the two. A lock that does not parse as a time is
                // deleted like a stale one.
                WriteLock(stale, DateTime.Now.AddHours(-1).ToString(CultureInfo.InvariantCulture));
                WriteLock(unreadable, "not a time");
                WriteLock(fresh, DateTime.Now.ToString(CultureInfo.InvariantCulture));

                test.Restart();

                Assert.False(File.Exists(TestHost.LockFile(stale)));
                Assert.False(File.Exists(TestHost.LockFile(unreadable)));
                Assert.True(File.Exists(TestHost.LockFile(fresh)));
            }
        }

        [Fact]
        public void NewProjectCreatesTheFolderMakesItCurrentAndListsItFirst()
        {
            using (var test = new TestHost())
            {
                PerseusProject project = test.Create("Alpha");

                // The new project's folder is the data folder joined with the project name.
                string folder = Path.Combine(test.DataFolder, "Alpha");
                Assert.Equal(folder, project.FileSystemLocation);
                Assert.Same(project, test.Projects.CurrentProject);
                Assert.Equal("Alpha", test.Projects.ReadProjectName(folder));
                // Creating a project writes an empty Project.launch file.
                Assert.Equal(0, new FileInfo(Path.Combine(folder, "Project.launch")).Length);
                // The content plugin saves the project's display name to its own file when the
                // project is created.
                Assert.Equal("Alpha", File.ReadAllText(Path.Combine(folder, ProjectContentPlugin.ContentFileName)));
                // The lock holds the creation time in the invariant culture, so it must parse back
                // to within a minute of now.
                DateTime lockTime = DateTime.Parse(File.ReadAllText(TestHost.LockFile(folder)), CultureInfo.InvariantCulture);
                Assert.True(DateTime.Now - lockTime < TimeSpan.FromMinutes(1));
                // A new project starts with exactly one opened record, stamped with the
                // application version and microscope model.
                ProjectOpenedRecord record = project.History.Single();
                Assert.Equal(PerseusHost.ApplicationVersion, record.ApplicationVersion);
                Assert.Equal("Stand-in microscope", record.MicroscopeModel);
                Assert.Equal(PerseusHost.HolderTypeGuid, project.HolderDefinition.Guid);
                // The newly created project sits at the top of the host's history list.
                Assert.Equal(project.Guid, test.Host.History.Projects[0].Guid);
            }
        }

        [Fact]
        public void NewProjectRefusesAFolderInUse()
        {
            using (var test = new TestHost())
            {
                test.Create("Alpha");

                // Once "Alpha" exists as a project folder it is reported unavailable. A second
                // Create with that name throws ArgumentException and adds nothing to the history.
                Assert.False(test.Projects.IsProjectDataFolderAvailable("Alpha", test.DataFolder));
                Assert.True(test.Projects.IsProjectDataFolderAvailable("Beta", test.DataFolder));
                Assert.Throws<ArgumentException>(() => test.Create("Alpha"));
                Assert.Single(test.Host.History.Projects);
            }
        }

        [Fact]
        public void ProjectFolderRules()
        {
            using (var test = new TestHost())
            {
                // Under "/data" a 140-character name fits and a 144-character name does not, so
                // the length limit lies between them.
                Assert.True(test.Projects.IsProjectPathLengthInLimit(new string('a', 140), "/data"));
                Assert.False(test.Projects.IsProjectPathLengthInLimit(new string('a', 144), "/data"));
                // The new folder is placed beside the given one: the parent of "/data/Original"
                // joined with "Copy".
                Assert.Equal(Path.Combine("/data", "Copy"), test.Projects.GetProjectFolderName("Copy", "/data/Original"));

                Assert.Equal(test.DataFolder, test.Projects.ProjectDataFolder);
                var settings = test.Host.Configuration.GetSettings<ProjectSettings>();
                // The configured folder does not exist, so ProjectDataFolder falls back to
                // DefaultProjectDataFolder. The settings object is read again on each access, so
                // no save is needed.
                settings.ProjectDataFolder = Path.Combine(test.DataFolder, "missing");
                settings.DefaultProjectDataFolder = "/default";
                Assert.Equal("/default", test.Projects.ProjectDataFolder);
            }
        }

        [Fact]
        public void SaveKeepsABackupCreatesTheLaunchFileOnceAndSavesPluginContent()
        {
            using (var test = new TestHost())
            {
                PerseusProject project = test.Create("Alpha");
                string folder = project.FileSystemLocation;
                // The data file as written at creation, which the backup must match after the
                // save.
                string previous = File.ReadAllText(TestHost.DataFile(folder));
                // A launch file with content checks that saving keeps an existing launch file
                // instead of rewriting it.
                File.WriteAllText(Path.Combine(folder, "Project.launch"), "kept");
                // With the content file deleted, the save must write the plugin content again.
                File.Delete(Path.Combine(folder, ProjectContentPlugin.ContentFileName));
                var events = new List<string>();
                test.Projects.CurrentProjectWillBeSaved += (sender, e) => events.Add("will " + e.Project.DisplayName);
                test.Projects.CurrentProjectHasBeenSaved += (sender, e) => events.Add("has " + e.Project.DisplayName);
                project.Description = "Changed";

                test.Projects.SaveProject(false);

                // The will-be-saved event fires before the has-been-saved event, once each.
                Assert.Equal(new[] { "will Alpha", "has Alpha" }, events);
                // The ".backup" copy holds the data file as it was before this save.
                Assert.Equal(previous, File.ReadAllText(TestHost.DataFile(folder) + ".backup"));
                Assert.Equal("Changed", test.Projects.ReadProjectDescription(folder));
                Assert.Equal("kept", File.ReadAllText(Path.Combine(folder, "Project.launch")));
                Assert.Equal("Alpha", File.ReadAllText(Path.Combine(folder, ProjectContentPlugin.ContentFileName)));
            }
        }

        [Fact]
        public void ReadsAProjectFromDiskWithoutOpeningIt()
        {
            using (var test = new TestHost())
            {
                PerseusProject saved = test.Create("Alpha");
                var group = new LayerGroup("Group");
                // A project holding a tile layer makes CheckIfContainsVS1TileLayers return true
                // for its folder, while Beta, with no layers, returns false.
                group.Layers.Add(new TileLayer("Tiles", new Guid("96fa2bdf-b937-4a38-93c2-1b7edb1eeb22")));
                saved.LayerGroups.Add(group);
                test.Projects.SaveProject(false);
                // Creating Beta makes it current, so Alpha is read as a closed project straight
                // from disk.
                test.Create("Beta");
                string folder = saved.FileSystemLocation;

                // ReadProject builds a project object from the folder without making it current.
                PerseusProject read = test.Projects.ReadProject(folder, true);

                Assert.Equal(saved.Guid, read.Guid);
                Assert.Equal("Tiles", read.AllLayers<TileLayer>(false).Single().DisplayName);
                Assert.Equal("Alpha", test.Projects.ReadProjectName(folder));
                Assert.Equal(PerseusProject.CurrentProjectVersion, test.Projects.ReadProjectVersion(folder));
                Assert.Equal(PerseusHost.ApplicationVersion, test.Projects.ReadLatestVersionUsed(folder));
                // The description is the one Create wrote for the project.
                Assert.Equal("Description of Alpha", test.Projects.ReadProjectDescription(folder));
                Assert.Equal(saved.Guid, test.Projects.ReadProjectGuid(folder));
                Assert.True(test.Projects.CheckIfContainsVS1TileLayers(folder));
                Assert.False(test.Projects.CheckIfContainsVS1TileLayers(test.Projects.CurrentProject.FileSystemLocation));
            }
        }

        [Fact]
        public void ReadProjectRefusesAProjectOlderThanTheLastSupportedVersion()
        {
            using (var test = new TestHost())
            {
                string folder = test.Create("Old").FileSystemLocation;
                test.Create("Current");
                // Rewrites the data file's projectVersion to 1.0, matching elements by local name
                // so that the XML namespaces do not matter.
                XDocument file = XDocument.Load(TestHost.DataFile(folder));
                XElement version = file.Root.Elements().Single(e => e.Name.LocalName == "projectVersion");
                version.Elements().Single(e => e.Name.LocalName == "_Major").Value = "1";
                version.Elements().Single(e => e.Name.LocalName == "_Minor").Value = "0";
                file.Save(TestHost.DataFile(folder));

                // Reading wraps the refusal: the thrown exception's inner exception is the
                // IUnsupportedProjectException.
                Exception error = Assert.ThrowsAny<Exception>(() => test.Projects.ReadProject(folder));

                Assert.IsAssignableFrom<IUnsupportedProjectException>(error.InnerException);
                // The version can still be read alone, and "1" and "0" come back as Version(1, 0,
                // 0, 0), with build and revision read as zero.
                Assert.Equal(new Version(1, 0, 0, 0), test.Projects.ReadProjectVersion(folder));
            }
        }

        [Fact]
        public void LoadProjectSavesTheCurrentProjectMovesTheLockAndLoadsPluginContent()
        {
            using (var test = new TestHost())
            {
                string alpha = test.Create("Alpha").FileSystemLocation;
                PerseusProject beta = test.Create("Beta");
                beta.Description = "Saved before the switch";
                // Alpha's content file is replaced so the load can be checked to read it from
                // disk.
                File.Delete(Path.Combine(alpha, ProjectContentPlugin.ContentFileName));
                File.WriteAllText(Path.Combine(alpha, ProjectContentPlugin.ContentFileName), "Alpha content");

                // Loading Alpha saves the current project Beta first, moves the lock from Beta's
                // folder to Alpha's, and has the plugin load Alpha's content.
                test.Projects.LoadProject(alpha);

                Assert.Equal("Alpha", test.Projects.CurrentProject.DisplayName);
                Assert.Equal("Saved before the switch", test.Projects.ReadProjectDescription(beta.FileSystemLocation));
                Assert.False(File.Exists(TestHost.LockFile(beta.FileSystemLocation)));
                Assert.True(File.Exists(TestHost.LockFile(alpha)));
                Assert.Equal("Alpha content", test.Host.Plugin.LoadedContent);
            }
        }

        [Fact]
        public void HistoryEntryIsRefreshedWhenTheDescriptionChangesAndSurvivesARestart()
        {
            using (var test = new TestHost())
            {
                PerseusProject alpha = test.Create("Alpha");
                test.Create("Beta");
                int updates = 0;
                // Subscribes only after both projects exist, so their creation is not counted.
                test.Projects.ProjectListUpdated += (sender, e) => updates++;

                test.Projects.LoadProject(alpha.FileSystemLocation);
                test.Projects.CurrentProject.Description = "New description";
                test.Restart();

                // Two list updates are counted in all across the load, the description change and
                // the restart.
                Assert.Equal(2, updates);
                // The load moved Alpha to the top, and that order and the new description are
                // still there after the restart.
                Assert.Equal(new[] { "Alpha", "Beta" }, test.Host.History.Projects.Select(p => p.DisplayName));
                Assert.Equal("New description", test.Host.History.Projects[0].Description);
            }
        }
    }
}
