/*
 * Keeps an in-memory map from channel GUID to histogram and saves it as one histogram.xml per
 * channel, inside a directory named after the GUID, under the project's metadata location. Saving
 * first moves any histograms attached to channel definitions of the project's multi-channel layers
 * into the map, writes only the entries marked dirty, and then deletes the directories of channels
 * unregistered since the last save. Loading takes the channels that have no attached histogram and
 * reads their files in parallel, reporting progress as a fraction from 0 to 1. Unregistering a
 * channel queues its directory for deletion, and registering it again before the next save cancels
 * that.
 */
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Maps.Common.Utils;
using Maps.Plugins.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Rendario.Applications.Perseus.ProjectManager
{
    public class HistogramService : IHistogramService
    {
        /// <summary>
        /// Shared map from channel GUID to histogram. The dictionary object is also the lock for
        /// itself and for dataToDelete.
        /// </summary>
        private Dictionary<Guid, Histogram> histogramDictionary = new Dictionary<Guid, Histogram>();
        /// <summary>
        /// Channel GUIDs whose directories are deleted on the next save. UnregisterHistogram adds
        /// to it, RegisterHistogram takes a GUID back out, and DeleteDataToDelete swaps it for a
        /// new list.
        /// </summary>
        private List<Guid> dataToDelete = new List<Guid>();

        /// <summary>
        /// Name of the file inside each channel directory, giving a path such as
        /// &lt;metadata&gt;/&lt;guid in "D" format&gt;/histogram.xml.
        /// </summary>
        private const string histogramFile = "histogram.xml";

        public void Clear()
        {
            lock (histogramDictionary)
            {
                histogramDictionary?.Clear();
            }
        }

        public IHistogram GetHistogram(Guid channelGuid)
        {
            lock (histogramDictionary)
            {
                // Returns null for an unknown channel, and also for a channel whose stored value
                // is null.
                return histogramDictionary.ContainsKey(channelGuid) ? histogramDictionary[channelGuid] : null;
            }
        }

        public IHistogram GetOrCreateHistogram(Guid channelGuid)
        {
            return GetOrCreateHistogram(channelGuid, out bool _);
        }

        public IHistogram GetOrCreateHistogram(Guid channelGuid, out bool isNew)
        {
            lock (histogramDictionary)
            {
                if (histogramDictionary.ContainsKey(channelGuid))
                {
                    isNew = false;
                    return histogramDictionary[channelGuid];
                }
              
                isNew = true;
                // A new channel gets a 16-bit histogram built with UInt16.MaxValue (65535), and
                // isNew reports that it was created here.
                histogramDictionary.Add(channelGuid, Histogram.Create16Bit(UInt16.MaxValue));

                return histogramDictionary[channelGuid];
            }
        }

        public bool RegisterHistogram(Guid channelGuid, Histogram histogram)
        {
            lock (histogramDictionary)
            {
                // Taking the GUID off the pending list stops the next save from erasing the
                // directory of a histogram that is live again.
                if (dataToDelete.Contains(channelGuid))
                {
                    dataToDelete.Remove(channelGuid);
                }

                // An existing entry is kept and false is returned; the passed histogram is not
                // stored.
                if (!histogramDictionary.ContainsKey(channelGuid))
                {
                    histogramDictionary.Add(channelGuid, histogram);
                    return true;
                }

                return false;
            }
        }

        public bool UnregisterHistogram(Guid channelGuid)
        {
            lock (histogramDictionary)
            {
                if (histogramDictionary.ContainsKey(channelGuid))
                {
                    histogramDictionary.Remove(channelGuid);
                    // The check keeps each GUID at most once in the pending list.
                    if (!dataToDelete.Contains(channelGuid))
                    {
                        dataToDelete.Add(channelGuid);
                    }
                    return true;
                }

                return false;
            }
        }

        public bool ContainsRegisteredHistogram(Guid channelGuid)
        {
            lock (histogramDictionary)
            {
                // Unlike GetHistogram, a key mapped to null does not count as registered here.
                return histogramDictionary.ContainsKey(channelGuid) && histogramDictionary[channelGuid] != null;
            }
        }

        public async Task<bool> SerializeContent(PerseusProject project)
        {
            var succeded = false;
            // Runs on a worker task in a fixed order: gather, write, then delete. Any exception is
            // logged and turned into a false result instead of being thrown.
            await Task.Factory.StartNew(() =>
            {
                try
                {
                    var filePath = project.MetaDataLocation;

                    var histogramList = GetListOfHistogramsToSave(project);
                    SaveOutHistograms(histogramList, filePath);
                    // Deletion runs only after every write succeeded, so a failed write leaves the
                    // queued deletions for the next save.
                    DeleteDataToDelete(filePath);

                    succeded = true;
                }
                catch (Exception ex)
                {
                    Properties.Log.Error("Error while saving histogram data in file system.", ex);
                }
            });
            return succeded;
        }

        public async Task<bool> DeserializeContent(PerseusProject project, Action<double> progressUpdateAction = null)
        {
            var success = false;
            await Task.Factory.StartNew(() =>
            {
                try
                {
                    var filePath = project.MetaDataLocation;
                    // Channels that still carry a histogram hand it to the map and are not read
                    // from disk; only the remaining GUIDs are loaded.
                    var references = GetChannelCollectionForHistograms(project);

                    Dictionary<Guid, Histogram> tempDict = null;
                    lock (histogramDictionary)
                    {
                        // tempDict refers to the same dictionary object, so LoadHistograms writes
                        // into the live map, which is why it locks for each insert.
                        tempDict = histogramDictionary;
                    }

                    LoadHistograms(references, filePath, tempDict, progressUpdateAction);

                    lock (histogramDictionary)
                    {
                        histogramDictionary = tempDict;
                    }

                    success = true;
                }
                catch (Exception ex)
                {
                    Properties.Log.Error("something went wrong while loading histogram data for project.", ex);
                }
            });

            return success;
        }

        /// <summary>
        /// A multi-channel layer unregisters each of its channels, and a group recurses into each
        /// child, so nested groups are handled at any depth.
        /// </summary>
        public void UnregisterHistogram(ILayer layer)
        {
            // Unregister histograms of the layer's channels in this HistogramService instance
            if (layer is MultiChannelVisibleLayer mcLayer)
            {
                foreach (var channelDef in mcLayer.ChannelDefinitions)
                {
                    UnregisterHistogram(channelDef.Guid);
                }
            }

            // handle the child layers of a group
            if (layer is ILayerGroup layerGroup)
            {
                foreach (var aLayer in layerGroup.Layers)
                {
                    UnregisterHistogram(aLayer);
                }
            }
        }

        public bool ExportHistogramToProject(Guid sourceGuid, PerseusProject targetProject, Guid targetGuid)
        {
            var rootDirectory = targetProject.MetaDataLocation;

            Histogram histogram;
            bool found;
            lock (histogramDictionary)
            {
                // Only the lookup is done under the lock; the file is written outside it.
                found = histogramDictionary.TryGetValue(sourceGuid, out histogram);
            }

            if (found)
            {
                // The file goes under targetGuid in the target project's metadata location. The
                // histogram's dirty flag is left unchanged.
                WriteHistogramFile(histogram, Path.Combine(rootDirectory, targetGuid.ToString("D")));
                return true;
            }
            Properties.Log.Error("Source histogram not found");
            return false;
        }

        private IEnumerable<KeyValuePair<Guid, Histogram>> GetListOfHistogramsToSave(PerseusProject project)
        {
            foreach (var multiChannelLayer in project.AllLayers<MultiChannelVisibleLayer>(false))
            {
                foreach (var channelDef in multiChannelLayer.ChannelDefinitions)
                {
                    if (channelDef.Histogram != null)
                    {
                        // Marked dirty so the filter below selects it, then detached from the
                        // channel definition so the map alone holds it.
                        channelDef.Histogram.IsDirty = true;

                        lock (histogramDictionary)
                        {
                            // Add throws if the GUID is already a key, which makes
                            // SerializeContent log the error and return false.
                            histogramDictionary.Add(channelDef.Guid, channelDef.Histogram);
                        }
                        channelDef.Histogram = null;
                    }
                }
            }
            lock (histogramDictionary)
            {
                // as we access histogram.isDirty there is a chance that histogram results in null, thus in
                // System.NullReferenceException after lambda expression
                return histogramDictionary.Where(kvp => kvp.Value != null && kvp.Value.IsDirty).ToList();
            }
        }

        private void SaveOutHistograms(IEnumerable<KeyValuePair<Guid, Histogram>> histogramList, string directoryPath)
        {
            foreach (var kvp in histogramList)
            {
                WriteHistogramFile(kvp.Value, Path.Combine(directoryPath, kvp.Key.ToString("D")));

                // Cleared only after the file is written; if a write throws, this entry and the
                // ones after it stay dirty for the next save.
                kvp.Value.IsDirty = false;
            }
        }

        /// <summary>
        /// Writes the histogram to histogram.xml in the directory through a temp file first, so a
        /// failed write leaves the current file as it was: the old backup is deleted, the current
        /// file becomes the backup, then the temp file is moved into place. The temp file is
        /// removed when writing or a move failed.
        /// </summary>
        private static void WriteHistogramFile(Histogram histogram, string directory)
        {
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            var filepath = Path.Combine(directory, histogramFile);
            var backupFile = filepath + "backup";
            // GetTempFileName creates an empty file in the system temp folder, which the stream
            // then overwrites.
            var tempFile = Path.GetTempFileName();

            try
            {
                using (var fs = new FileStream(tempFile, FileMode.Create, FileAccess.Write))
                {
                    DataContractSerializer.Serialize(fs, histogram);
                    fs.Flush();
                    // The stream must be closed before the temp file is moved.
                    fs.Close();
                }

                if (File.Exists(backupFile))
                {
                    File.Delete(backupFile);
                }

                if (File.Exists(filepath))
                {
                    // For example, histogram.xml becomes histogram.xmlbackup. Between the two
                    // moves there is briefly no histogram.xml.
                    File.Move(filepath, backupFile);
                }
                File.Move(tempFile, filepath);
            }
            finally
            {
                // After a successful move the temp path no longer exists, so this only deletes it
                // after a failure.
                if (File.Exists(tempFile))
                {
                    File.Delete(tempFile);
                }
            }
        }

        private void DeleteDataToDelete(string directoryPath)
        {
            var tasks = new List<Task>();

            List<Guid> tempList;
            lock (histogramDictionary)
            {
                // Swapped under the lock so unregistrations made while the deletion runs go into
                // the fresh list and wait for the next save.
                tempList = dataToDelete;
                dataToDelete = new List<Guid>();
            }

            foreach (var guid in tempList)
            {
                // Each directory is deleted on its own task. If any deletion fails, WaitAll throws
                // an AggregateException that SerializeContent logs.
                var task = new Task(() =>
                {
                    var channelDirectory = Path.Combine(directoryPath, guid.ToString("D"));
                    if (Directory.Exists(channelDirectory))
                    {
                        Directory.Delete(channelDirectory, true);
                    }
                });
                tasks.Add(task);
                task.Start();
            }

            Task.WaitAll(tasks.ToArray());

            tasks.Clear();
            tempList.Clear();
        }

        private IList<Guid> GetChannelCollectionForHistograms(PerseusProject project)
        {
            var returnVal = new List<Guid>();
            lock (histogramDictionary)
            {
                foreach (var multiChannelLayer in project.AllLayers<MultiChannelVisibleLayer>(false))
                {
                    foreach (var channelDef in multiChannelLayer.ChannelDefinitions)
                    {
                        if (channelDef.Histogram != null)
                        {
                            channelDef.Histogram.IsDirty = true;

                            // As in GetListOfHistogramsToSave, Add throws for a GUID already in
                            // the map, and the load then returns false.
                            histogramDictionary.Add(channelDef.Guid, channelDef.Histogram);
                            channelDef.Histogram = null;
                        }
                        else
                        {
                            returnVal.Add(channelDef.Guid);
                        }
                    }
                }
            }
            return returnVal;
        }

        private void LoadHistograms(IList<Guid> channelGuidList, string directoryPath, Dictionary<Guid, Histogram> tempDict, Action<double> progressAction)
        {
            // An empty list skips the loop below, so the progress action is never called and
            // nothing is divided by zero.
            var totalCount = (double)channelGuidList.Count;
            double currentCount = 0;

            // A missing or unreadable file is logged and gives null, so that channel is skipped.
            // Other exceptions fault the task and are rethrown when Result is read.
            var tasks = channelGuidList.Select(channelGuid => Task.Factory.StartNew(() =>
            {
                var filepath = Path.Combine(directoryPath, channelGuid.ToString("D"), histogramFile);
                try
                {
                    Histogram aHistogram;
                    using (var fs = new FileStream(filepath, FileMode.Open, FileAccess.Read))
                    {
                        aHistogram = DataContractSerializer.Deserialize<Histogram>(fs);
                        fs.Close();
                    }
                    return (KeyValuePair<Guid, Histogram>?)new KeyValuePair<Guid, Histogram>(channelGuid, aHistogram);
                }
                catch (Exception ex) when (ex is IOException || ex is System.Runtime.Serialization.SerializationException)
                {
                    // histogram.xml could not be opened or deserialized
                    Properties.Log.Error("Cannot open or deserialize histogram.", ex);
                }

                return null;
            })).ToList();

            while (tasks.Count > 0)
            {
                // Results are handled in completion order. For example, with 4 channels progress
                // is reported as 0.25, 0.5, 0.75 and 1.0.
                var index = Task.WaitAny(tasks.ToArray());

                var kvp = tasks[index].Result;
                if (kvp.HasValue)
                {
                    // Indexer assignment replaces an existing entry instead of throwing like Add.
                    // tempDict is the shared dictionary, so it is written under its lock.
                    lock (histogramDictionary)
                    {
                        tempDict[kvp.Value.Key] = kvp.Value.Value;
                    }
                }

                currentCount += 1;
                progressAction?.Invoke(currentCount / totalCount);

                // Removing the finished task keeps the list indices in step with the array passed
                // to the next WaitAny.
                tasks.RemoveAt(index);
            }
        }
    }
}
