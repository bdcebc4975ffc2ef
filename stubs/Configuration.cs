// Stand-in for the host's configuration service: GetSettings<T>() returns the one settings object of that
// type, the same instance every time. The settings load from and save to one XML file (saved when the host
// stops), so the project history survives a restart. The project settings are plain values; the project
// history is a mutable list.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Rendario.Applications.Perseus.Interfaces;

namespace Maps.Common.Services
{
    public class ConfigurationService : IConfigurationService
    {
        private readonly string settingsFile;
        private readonly List<object> settings;
        private readonly DataContractSerializer serializer;

        /// <param name="settingsFile">The XML file the settings load from and save to.</param>
        /// <param name="defaults">One settings object of each type, used where the file holds none.</param>
        public ConfigurationService(string settingsFile, params object[] defaults)
        {
            this.settingsFile = settingsFile;
            serializer = new DataContractSerializer(typeof(List<object>), defaults.Select(setting => setting.GetType()));
            settings = new List<object>();
            if (File.Exists(settingsFile))
            {
                using (var stream = File.OpenRead(settingsFile))
                {
                    settings.AddRange((List<object>)serializer.ReadObject(stream));
                }
            }
            settings.AddRange(defaults.Where(setting => !settings.Any(loaded => loaded.GetType() == setting.GetType())));
        }

        public T GetSettings<T>()
        {
            return settings.OfType<T>().FirstOrDefault();
        }

        public void Save()
        {
            using (var stream = File.Create(settingsFile))
            {
                serializer.WriteObject(stream, settings);
            }
        }
    }
}

namespace Rendario.Applications.Perseus.Interfaces
{
    [DataContract]
    public class ProjectSettings : IProjectSettings
    {
        [DataMember]
        public string ProjectDataFilename { get; set; }
        [DataMember]
        public string ProjectDataFolder { get; set; }
        [DataMember]
        public string DefaultProjectDataFolder { get; set; }
        [DataMember]
        public string ProjectLaunchFilename { get; set; }
    }

    [DataContract]
    public class ProjectHistory : IProjectHistory
    {
        [DataMember(Name = "Projects")]
        private List<ProjectInfo> projects = new List<ProjectInfo>();

        public IList<ProjectInfo> Projects => projects;
    }
}
