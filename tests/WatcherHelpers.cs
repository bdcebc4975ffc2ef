/*
 * Attaches a recorder to every public ProjectWatcher event by reflection, so tests can read back
 * which events were raised, in what order and with what arguments. LayerTree builds a project from
 * layer groups, saves it in the test's data folder and loads it again. It also finds a layer by
 * its display name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Rendario.Applications.Perseus.Example;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.ProjectManager;

namespace Rendario.Applications.Perseus.Tests
{
    /// <summary>Records every event the project watcher raises, by event name.</summary>
    public sealed class WatcherEvents
    {
        /// <summary>
        /// One list shared by all recorders, so Names keeps the order in which events were raised
        /// across every event.
        /// </summary>
        private readonly List<KeyValuePair<string, EventArgs>> raised = new List<KeyValuePair<string, EventArgs>>();

        public WatcherEvents(ProjectWatcher watcher)
        {
            // CreateDelegate binds Recorder.Record to each event's handler type, so each handler
            // must take a sender and EventArgs-derived arguments, or the constructor throws.
            foreach (EventInfo info in typeof(ProjectWatcher).GetEvents())
                info.AddEventHandler(watcher, Delegate.CreateDelegate(info.EventHandlerType, new Recorder(info.Name, raised), typeof(Recorder).GetMethod(nameof(Recorder.Record))));
        }

        public IEnumerable<string> Names => raised.Select(e => e.Key);

        public IEnumerable<T> Args<T>(string name)
        {
            // The cast goes through object and throws InvalidCastException if T does not match the
            // recorded arguments' type.
            return raised.Where(e => e.Key == name).Select(e => (T)(object)e.Value);
        }

        public int Count(string name)
        {
            return raised.Count(e => e.Key == name);
        }

        public void Clear()
        {
            raised.Clear();
        }

        private sealed class Recorder
        {
            private readonly string name;
            private readonly List<KeyValuePair<string, EventArgs>> raised;

            public Recorder(string name, List<KeyValuePair<string, EventArgs>> raised)
            {
                this.name = name;
                this.raised = raised;
            }

            public void Record(object sender, EventArgs e)
            {
                raised.Add(new KeyValuePair<string, EventArgs>(name, e));
            }
        }
    }

    public static class LayerTree
    {
        /// <summary>Saves a new project holding the groups, with their paths, and opens it.</summary>
        public static PerseusProject Open(TestHost test, string name, params LayerGroup[] groups)
        {
            PerseusProject project = test.Projects.NewProject(name, string.Empty, test.DataFolder, PerseusHost.HolderTypeGuid, false, true);
            foreach (LayerGroup group in groups)
                project.LayerGroups.Add(group);
            project.InitializeFileSystemContent();
            test.Projects.SaveProject(project, false);
            // The project is read back from disk, so the result is the loaded CurrentProject and
            // not the object built above.
            test.Projects.LoadProject(project.FileSystemLocation);
            return test.Projects.CurrentProject;
        }

        public static LayerGroup Group(string name, params ILayer[] layers)
        {
            var group = new LayerGroup(name);
            foreach (ILayer layer in layers)
                group.Layers.Add(layer);
            return group;
        }

        public static T Find<T>(this PerseusProject project, string name) where T : Layer
        {
            // Single throws when no layer, or more than one, has that display name.
            return project.AllLayers<T>(true).Single(layer => layer.DisplayName == name);
        }
    }
}
