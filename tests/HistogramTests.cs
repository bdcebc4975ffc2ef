/*
 * Exercises the histogram service of a test host: tests build layer groups with tile layers whose
 * channel definitions supply Guids, register histograms for those channels or attach them to the
 * channels, save with SerializeContent, load with DeserializeContent, and check both the registry
 * and the files under the project's MetaData folder. AddTileLayer and Channels build the layer
 * tree, WithCounts makes a dirty histogram with one bin set, and HistogramFile gives the path
 * where a channel's histogram is expected. Tests read the tasks' Result or call Wait, so each one
 * blocks until the save or load has finished, and each disposes its TestHost at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.ProjectManager;
using Xunit;

namespace Rendario.Applications.Perseus.Tests
{
    /// <summary>One histogram per channel, saved under the project's MetaData folder.</summary>
    public class HistogramTests
    {
        /// <summary>
        /// The channel names are the layer name plus an index, e.g. "Top" with 2 channels gives
        /// "Top channel 0" and "Top channel 1"; the layer is returned so that callers can read the
        /// Guids of its channel definitions.
        /// </summary>
        private static TileLayer AddTileLayer(ILayerGroup group, string name, int channels)
        {
            var layer = new TileLayer(name, Guid.NewGuid());
            for (int i = 0; i < channels; i++)
                layer.ChannelDefinitions.Add(new ChannelDefinition { Name = name + " channel " + i });
            group.Layers.Add(layer);
            return layer;
        }

        /// <summary>Adds a group holding a tile layer with the channels to the project.</summary>
        private static ChannelDefinition[] Channels(PerseusProject project, string layerName, int channels)
        {
            // Each call adds a new top-level group, so two calls leave two groups side by side, as
            // the reopen test does with "First" and "Second".
            var group = new LayerGroup("Group of " + layerName);
            project.LayerGroups.Add(group);
            return AddTileLayer(group, layerName, channels).ChannelDefinitions.ToArray();
        }

        /// <summary>
        /// The dirty flag is set by hand; in the save test, a new histogram with no counts and no
        /// flag gets no file. For example, WithCounts(300, 2) puts 2 in bin 300.
        /// </summary>
        private static Histogram WithCounts(int intensity, long count)
        {
            Histogram histogram = Histogram.Create16Bit(ushort.MaxValue);
            histogram.Counts[intensity] = count;
            histogram.IsDirty = true;
            return histogram;
        }

        /// <summary>
        /// The expected file is histogram.xml in a folder named by the channel Guid in hyphenated
        /// "D" form, under MetaData.
        /// </summary>
        private static string HistogramFile(PerseusProject project, Guid channel)
        {
            return Path.Combine(project.MetaDataLocation, channel.ToString("D"), "histogram.xml");
        }

        [Fact]
        public void SavedHistogramsAreReadBackWhenTheProjectIsReopened()
        {
            using (var test = new TestHost())
            {
                HistogramService histograms = test.Host.HistogramService;
                PerseusProject project = test.Create("Histograms");
                // There are four Guids, two per layer, in the order First 0, First 1, Second 0,
                // Second 1. Channel i gets count i+1 in bin 100*(i+1), e.g. the third gets 3 in
                // bin 300, so after the reload every channel can be told apart.
                Guid[] channels = Channels(project, "First", 2).Concat(Channels(project, "Second", 2)).Select(channel => channel.Guid).ToArray();
                for (int i = 0; i < channels.Length; i++)
                    Assert.True(histograms.RegisterHistogram(channels[i], WithCounts(100 * (i + 1), i + 1)));
                test.Projects.SaveProject(false);

                Assert.True(histograms.SerializeContent(project).Result);
                // Creating "Other" makes it current, and LoadInBackground then reopens the saved
                // project from its folder. The test expects null from it, and the histograms
                // checked below must come from the saved files.
                test.Create("Other");
                Assert.Null(test.LoadInBackground(project.FileSystemLocation));

                for (int i = 0; i < channels.Length; i++)
                {
                    var histogram = (Histogram)histograms.GetHistogram(channels[i]);
                    Assert.Equal(i + 1, histogram.Counts[100 * (i + 1)]);
                    // The only nonzero bin is expected to be reported as MaxPixelIntensity, e.g.
                    // 200 for the second channel.
                    Assert.Equal(100 * (i + 1), histogram.MaxPixelIntensity);
                }
            }
        }

        [Fact]
        public void RegistryKeepsOneHistogramPerChannel()
        {
            using (var test = new TestHost())
            {
                HistogramService histograms = test.Host.HistogramService;
                Guid channel = Guid.NewGuid();

                // There is one histogram per channel Guid. The first call creates it and a second
                // returns the same instance. RegisterHistogram then returns false and keeps the
                // existing one.
                var created = histograms.GetOrCreateHistogram(channel, out bool isNew);
                Assert.True(isNew);
                Assert.Same(created, histograms.GetOrCreateHistogram(channel, out isNew));
                Assert.False(isNew);
                Assert.False(histograms.RegisterHistogram(channel, WithCounts(1, 1)));
                Assert.Same(created, histograms.GetHistogram(channel));
                Assert.True(histograms.ContainsRegisteredHistogram(channel));

                // Unregistering returns true only while the channel is registered, so the repeat
                // returns false. Clear then empties the registry.
                Assert.True(histograms.UnregisterHistogram(channel));
                Assert.False(histograms.UnregisterHistogram(channel));
                Assert.Null(histograms.GetHistogram(channel));
                histograms.GetOrCreateHistogram(channel);
                histograms.Clear();
                Assert.False(histograms.ContainsRegisteredHistogram(channel));
            }
        }

        [Fact]
        public void SaveWritesDirtyHistogramsKeepsABackupAndDeletesUnregisteredChannels()
        {
            using (var test = new TestHost())
            {
                HistogramService histograms = test.Host.HistogramService;
                PerseusProject project = test.Create("Histograms");
                ChannelDefinition[] channels = Channels(project, "Tiles", 3);
                // channels[0] carries its histogram on the definition and not in the registry;
                // after the save, the asserts expect it moved into the registry and the
                // definition's property cleared.
                Histogram held = WithCounts(7, 7);
                channels[0].Histogram = held;
                histograms.RegisterHistogram(channels[1].Guid, WithCounts(1, 1));
                // This histogram has no counts and is not marked dirty, so the save is expected to
                // write no file for it.
                histograms.RegisterHistogram(channels[2].Guid, Histogram.Create16Bit(ushort.MaxValue));
                Assert.True(histograms.SerializeContent(project).Result);

                Assert.Null(channels[0].Histogram);
                Assert.Same(held, histograms.GetHistogram(channels[0].Guid));
                Assert.True(File.Exists(HistogramFile(project, channels[0].Guid)));
                Assert.False(File.Exists(HistogramFile(project, channels[2].Guid)));

                // Marking the saved histogram dirty makes the second save rewrite its file and
                // keep the earlier one with "backup" appended to the name; unregistering
                // channels[1] makes this save remove that channel's folder.
                held.IsDirty = true;
                histograms.UnregisterHistogram(channels[1].Guid);
                Assert.True(histograms.SerializeContent(project).Result);

                Assert.True(File.Exists(HistogramFile(project, channels[0].Guid) + "backup"));
                Assert.False(Directory.Exists(Path.GetDirectoryName(HistogramFile(project, channels[1].Guid))));
            }
        }

        [Fact]
        public void SaveReportsAFailureAsFalse()
        {
            using (var test = new TestHost())
            {
                PerseusProject project = test.Create("Histograms");
                // A plain file at the MetaData path makes the folder unusable; SerializeContent is
                // expected to report this as false and not throw.
                File.WriteAllText(project.MetaDataLocation, "a file where the MetaData folder should be");
                test.Host.HistogramService.RegisterHistogram(Guid.NewGuid(), WithCounts(1, 1));

                Assert.False(test.Host.HistogramService.SerializeContent(project).Result);
            }
        }

        [Fact]
        public void LoadReportsProgressAndSkipsAMissingFile()
        {
            using (var test = new TestHost())
            {
                HistogramService histograms = test.Host.HistogramService;
                PerseusProject project = test.Create("Histograms");
                ChannelDefinition[] channels = Channels(project, "Tiles", 2);
                // Only channels[0] gets a saved file, and Clear empties the registry, so whatever
                // the load finds must come from disk.
                histograms.RegisterHistogram(channels[0].Guid, WithCounts(5, 5));
                histograms.SerializeContent(project).Wait();
                histograms.Clear();
                var progress = new List<double>();

                Assert.True(histograms.DeserializeContent(project, progress.Add).Result);

                // Progress is reported once per channel as a fraction of the channels: two give
                // 0.5 then 1.0. The step for channels[1] is counted even though it has no file,
                // and it stays without a histogram.
                Assert.Equal(new[] { 0.5, 1.0 }, progress);
                Assert.Equal(5, ((Histogram)histograms.GetHistogram(channels[0].Guid)).Counts[5]);
                Assert.Null(histograms.GetHistogram(channels[1].Guid));
            }
        }

        [Fact]
        public void LoadKeepsEveryHistogramWhileChannelsAreRegisteredAndUnregisteredMeanwhile()
        {
            using (var test = new TestHost())
            {
                HistogramService histograms = test.Host.HistogramService;
                PerseusProject project = test.Create("Histograms");
                // A thousand channels make the load last long enough for the loop below to run
                // while it is in progress.
                ChannelDefinition[] channels = Channels(project, "Tiles", 1000);
                foreach (ChannelDefinition channel in channels)
                    channel.Histogram = Histogram.Create16Bit(1);
                Assert.True(histograms.SerializeContent(project).Result);
                histograms.Clear();
                Guid[] others = Enumerable.Range(0, 100).Select(i => Guid.NewGuid()).ToArray();

                var load = histograms.DeserializeContent(project);
                // While the load runs, the loop keeps registering and unregistering other Guids in
                // the same registry; the test expects every loaded channel to be kept all the
                // same.
                while (!load.IsCompleted)
                {
                    foreach (Guid other in others)
                        histograms.RegisterHistogram(other, Histogram.Create16Bit(1));
                    foreach (Guid other in others)
                        histograms.UnregisterHistogram(other);
                }

                Assert.True(load.Result);
                Assert.All(channels, channel => Assert.NotNull(histograms.GetHistogram(channel.Guid)));
            }
        }

        [Fact]
        public void UnregisteringAGroupUnregistersTheChannelsOfEveryLayerUnderIt()
        {
            using (var test = new TestHost())
            {
                HistogramService histograms = test.Host.HistogramService;
                // "Deep" sits in a nested group, so unregistering the outer group must reach
                // layers at every depth; the group is never added to a project.
                var group = new LayerGroup("Group");
                var nested = new LayerGroup("Nested");
                group.Layers.Add(nested);
                Guid[] channels = new[] { AddTileLayer(group, "Top", 1), AddTileLayer(nested, "Deep", 2) }
                    .SelectMany(layer => layer.ChannelDefinitions).Select(channel => channel.Guid).ToArray();
                foreach (Guid channel in channels)
                    histograms.GetOrCreateHistogram(channel);

                histograms.UnregisterHistogram(group);

                Assert.DoesNotContain(channels, histograms.ContainsRegisteredHistogram);
            }
        }

        [Fact]
        public void ExportWritesTheHistogramIntoAnotherProject()
        {
            using (var test = new TestHost())
            {
                HistogramService histograms = test.Host.HistogramService;
                PerseusProject target = test.Create("Target");
                Guid source = Guid.NewGuid();
                Guid targetChannel = Guid.NewGuid();
                histograms.RegisterHistogram(source, WithCounts(300, 2));

                // The source channel's histogram is written into the target project's file for
                // targetChannel; a Guid with no registered histogram gives false.
                Assert.True(histograms.ExportHistogramToProject(source, target, targetChannel));
                Assert.False(histograms.ExportHistogramToProject(Guid.NewGuid(), target, targetChannel));

                // The file is read back with the data contract serializer, and bin 300 must still
                // hold 2.
                using (var file = File.OpenRead(HistogramFile(target, targetChannel)))
                    Assert.Equal(2, Maps.Common.Utils.DataContractSerializer.Deserialize<Histogram>(file).Counts[300]);
            }
        }
    }
}
