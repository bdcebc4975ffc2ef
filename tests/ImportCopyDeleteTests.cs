/*
 * Tests the project manager's file operations through a test host: importing a copied project
 * folder under a new name or as a duplicate, copying folder trees, deleting projects at once or in
 * the background, trimming the project history, and the lock files that mark a project as open.
 * test.Create makes each new project current, so the last one created is the project that deletion
 * refuses and whose lock is kept. Background work is awaited through test.InBackground or the
 * ProjectListUpdated event, and its messages are read from test.Output.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Xunit;

namespace Rendario.Applications.Perseus.Tests
{
    /// <summary>Import and duplicate, copy, delete, and lock files.</summary>
    public class ImportCopyDeleteTests
    {
        /// <summary>Creates "Original", then "Other" (current), and copies Original's folder to copyName.</summary>
        private static PerseusProject CopyOfOriginal(TestHost test, string copyName, out string copy)
        {
            PerseusProject original = test.Create("Original");
            test.Create("Other");
            copy = Path.Combine(test.DataFolder, copyName);
            // The copy is made once "Other" is current, so it is a copy of a project that is no
            // longer open.
            test.Projects.CopyProjectToAnotherLocation(original.FileSystemLocation, copy);
            return original;
        }

        [Fact]
        public void ImportAsNewRenamesTheFolderAndOpensTheProjectUnderTheNewName()
        {
            using (var test = new TestHost())
            {
                PerseusProject original = CopyOfOriginal(test, "Incoming", out string copy);
                string imported = Path.Combine(test.DataFolder, "Imported");

                // The call takes the new name, the source folder and two flags. With true, false,
                // the tests expect the folder renamed and the Guid kept, and the duplicate test
                // passes false, true and gets a new Guid. The null result means the background
                // work ended without an error.
                Assert.Null(test.InBackground(() => test.Projects.ImportProjectInBackground("Imported", copy, true, false)));

                PerseusProject current = test.Projects.CurrentProject;
                // The incoming folder is gone because it became "Imported". The new name is
                // expected both in the project file, which ReadProjectName reads, and in the first
                // history entry.
                Assert.False(Directory.Exists(copy));
                Assert.Equal(imported, current.FileSystemLocation);
                Assert.Equal("Imported", current.DisplayName);
                Assert.Equal(original.Guid, current.Guid);
                Assert.Equal("Imported", test.Projects.ReadProjectName(imported));
                Assert.Equal("Imported", test.Host.History.Projects[0].DisplayName);
            }
        }

        [Fact]
        public void DuplicateGetsANewGuidAndItsOwnHistoryEntry()
        {
            using (var test = new TestHost())
            {
                PerseusProject original = CopyOfOriginal(test, "Copy", out string copy);

                Assert.Null(test.InBackground(() => test.Projects.ImportProjectInBackground("Duplicate", copy, false, true)));

                PerseusProject duplicate = test.Projects.CurrentProject;
                Assert.NotEqual(original.Guid, duplicate.Guid);
                Assert.Equal(duplicate.Guid, test.Projects.ReadProjectGuid(Path.Combine(test.DataFolder, "Duplicate")));
                // The duplicate goes to the front of the history, ahead of the projects created
                // earlier, and all three entries keep distinct Guids.
                Assert.Equal(new[] { "Duplicate", "Other", "Original" }, test.Host.History.Projects.Select(p => p.DisplayName));
                Assert.Equal(3, test.Host.History.Projects.Select(p => p.Guid).Distinct().Count());
            }
        }

        [Fact]
        public void ImportGoesOnFromTheOldFolderWhenTheRenameFails()
        {
            using (var test = new TestHost())
            {
                CopyOfOriginal(test, "Incoming", out string copy);

                // "Other" already has a folder in the data folder, so renaming the copy to that
                // name fails; the import is expected to open the project where it lies and still
                // write the new name into its project file.
                Assert.Null(test.InBackground(() => test.Projects.ImportProjectInBackground("Other", copy, true, false)));

                Assert.Equal(copy, test.Projects.CurrentProject.FileSystemLocation);
                Assert.Equal("Other", test.Projects.ReadProjectName(copy));
            }
        }

        [Fact]
        public void CopyReplacesFilesOfTheSameNameAndClearsReadOnly()
        {
            using (var test = new TestHost())
            {
                string source = Path.Combine(test.DataFolder, "Source");
                string target = Path.Combine(test.DataFolder, "Target");
                Directory.CreateDirectory(Path.Combine(source, "Sub", "Deeper"));
                Directory.CreateDirectory(Path.Combine(target, "Sub"));
                File.WriteAllText(Path.Combine(source, "Sub", "a.txt"), "new");
                File.WriteAllText(Path.Combine(source, "Sub", "Deeper", "b.txt"), "b");
                // The source file is read-only and the target already holds a file of the same
                // name, so the copy must overwrite it and is expected to drop the flag. Sub exists
                // in both trees, but Deeper exists only in the source and must be created.
                File.SetAttributes(Path.Combine(source, "Sub", "a.txt"), FileAttributes.ReadOnly);
                File.WriteAllText(Path.Combine(target, "Sub", "a.txt"), "old");

                test.Projects.CopyProjectToAnotherLocation(source, target);

                Assert.Equal("new", File.ReadAllText(Path.Combine(target, "Sub", "a.txt")));
                Assert.Equal("b", File.ReadAllText(Path.Combine(target, "Sub", "Deeper", "b.txt")));
                Assert.False(File.GetAttributes(Path.Combine(target, "Sub", "a.txt")).HasFlag(FileAttributes.ReadOnly));
            }
        }

        [Fact]
        public void DeleteProjectRemovesTheFolderAndTheEntryButRefusesTheCurrentAndUnknownProjects()
        {
            using (var test = new TestHost())
            {
                PerseusProject alpha = test.Create("Alpha");
                PerseusProject beta = test.Create("Beta");
                int updates = 0;
                test.Projects.ProjectListUpdated += (sender, e) => updates++;

                // Deleting Alpha raises ProjectListUpdated once and removes both its folder and
                // its history entry. Beta, the current project, and an unknown Guid both throw
                // ArgumentException, and Beta's folder stays.
                test.Projects.DeleteProject(alpha.Guid);

                Assert.Equal(1, updates);
                Assert.False(Directory.Exists(alpha.FileSystemLocation));
                Assert.Equal(new[] { "Beta" }, test.Host.History.Projects.Select(p => p.DisplayName));
                Assert.Throws<ArgumentException>(() => test.Projects.DeleteProject(beta.Guid));
                Assert.Throws<ArgumentException>(() => test.Projects.DeleteProject(Guid.NewGuid()));
                Assert.True(Directory.Exists(beta.FileSystemLocation));
            }
        }

        [Fact]
        public void DeleteInBackgroundShowsProgressAndWarnsOfAFolderThatStays()
        {
            using (var test = new TestHost())
            {
                PerseusProject alpha = test.Create("Alpha");
                PerseusProject beta = test.Create("Beta");
                test.Create("Current");
                // The list holds Alpha and Beta but not the current project; the entry below is
                // put first so the batch must carry on past a folder that stays.
                ProjectInfo[] projects = test.Host.History.Projects.Where(p => p.DisplayName != "Current").ToArray();
                // A folder that no one can delete, not even root.
                var undeletable = new ProjectInfo { DisplayName = "Undeletable", FileSystemLocation = "/proc/self/fdinfo", Guid = Guid.NewGuid() };
                int updates = 0;
                // The handler sets the event, so the wait below blocks until the background delete
                // reports the updated list, for at most 30 seconds.
                using (var updated = new ManualResetEventSlim())
                {
                    test.Projects.ProjectListUpdated += (sender, e) =>
                    {
                        Interlocked.Increment(ref updates);
                        updated.Set();
                    };

                    test.Projects.DeleteProjectsInBackground(new[] { undeletable }.Concat(projects).ToArray());

                    Assert.True(updated.Wait(TimeSpan.FromSeconds(30)));
                }

                string output = test.Output.ToString();
                Assert.Contains("Deleting: Undeletable...", output);
                Assert.Contains("Deleting: Beta...", output);
                // Progress is a share of the three projects, so the first one gives 33%.
                Assert.Contains("Delete Project: 33%", output);
                Assert.Contains("Cannot delete project directory /proc/self/fdinfo", output);
                // The list is updated once for the whole batch, not once per project, and only the
                // current project is left in the history.
                Assert.Equal(1, updates);
                Assert.False(Directory.Exists(alpha.FileSystemLocation));
                Assert.False(Directory.Exists(beta.FileSystemLocation));
                Assert.Equal(new[] { "Current" }, test.Host.History.Projects.Select(p => p.DisplayName));
            }
        }

        [Fact]
        public void DeleteFromProjectHistoryRemovesOnlyTheFirstMatchingEntry()
        {
            using (var test = new TestHost())
            {
                PerseusProject alpha = test.Create("Alpha");
                // This second entry shares Alpha's Guid. Only the first match is removed, and the
                // project folder stays on disk.
                test.Host.History.Projects.Add(new ProjectInfo { Guid = alpha.Guid, DisplayName = "Alpha again" });

                test.Projects.DeleteFromProjectHistory(alpha.Guid);

                Assert.Equal("Alpha again", test.Host.History.Projects.Single().DisplayName);
                Assert.True(Directory.Exists(alpha.FileSystemLocation));
            }
        }

        [Fact]
        public void LocksTellWhetherAProjectIsOpenAndOnlyStaleLocksOfOtherProjectsAreReleased()
        {
            using (var test = new TestHost())
            {
                PerseusProject stale = test.Create("Stale");
                PerseusProject fresh = test.Create("Fresh");
                PerseusProject current = test.Create("Current");
                // Lock files hold a time written with the invariant culture. Stale and Current get
                // one five minutes old, and Fresh gets the present time.
                string old = DateTime.Now.AddMinutes(-5).ToString(CultureInfo.InvariantCulture);
                File.WriteAllText(TestHost.LockFile(stale.FileSystemLocation), old);
                File.WriteAllText(TestHost.LockFile(fresh.FileSystemLocation), DateTime.Now.ToString(CultureInfo.InvariantCulture));
                File.WriteAllText(TestHost.LockFile(current.FileSystemLocation), old);

                // The out value is expected to be false only for the stale lock of a project that
                // is not current. The fresh lock and the current project's lock stay, however old
                // the latter is.
                test.Projects.TryReleaseProjecLock(stale.Guid, out bool staleLocked);
                test.Projects.TryReleaseProjecLock(fresh.Guid, out bool freshLocked);
                test.Projects.TryReleaseProjecLock(current.Guid, out bool currentLocked);

                Assert.False(staleLocked);
                Assert.True(freshLocked);
                Assert.True(currentLocked);
                Assert.False(test.Projects.IsProjectLocked(stale.Guid));
                Assert.True(test.Projects.IsProjectLocked(current.Guid));
                Assert.Throws<ArgumentException>(() => test.Projects.IsProjectLocked(Guid.NewGuid()));

                // CreateOrUpdateLockFile rewrites the current project's lock with a new time.
                // After Restart the file must be gone, so the host leaves no lock behind when it
                // shuts down.
                test.Projects.CreateOrUpdateLockFile();
                Assert.NotEqual(old, File.ReadAllText(TestHost.LockFile(current.FileSystemLocation)).Trim());
                test.Restart();
                Assert.False(File.Exists(TestHost.LockFile(current.FileSystemLocation)));
            }
        }

        [Fact]
        public void TheLockOfTheOpenProjectIsRewrittenEveryThirtySeconds()
        {
            using (var test = new TestHost())
            {
                string lockFile = TestHost.LockFile(test.Create("Open").FileSystemLocation);
                DateTime written = DateTime.Parse(File.ReadAllText(lockFile), CultureInfo.InvariantCulture);

                // Thirty-two seconds is a little over one thirty-second period, so the lock file
                // must by then hold a time later than the one written by Create.
                Thread.Sleep(TimeSpan.FromSeconds(32));

                Assert.True(DateTime.Parse(File.ReadAllText(lockFile), CultureInfo.InvariantCulture) > written);
            }
        }
    }
}
