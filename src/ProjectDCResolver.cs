using System;
using System.Runtime.Serialization;
using System.Xml;
using Rendario.Applications.Perseus.Interfaces;

namespace Rendario.Applications.Perseus.ProjectManager
{
    /// <summary>
    /// This is used to change the type that the DataContractSerializer will deserialize to. 
    /// In particular, this is used for when loading all types from the plugins dlls.
    /// </summary>
    class ProjectDCResolver : DataContractResolver
    {
        readonly IPluginContainer pluginContainer;
        public ProjectDCResolver(IPluginContainer pluginContainer)
        {
            this.pluginContainer = pluginContainer;
        }

        /// <summary>
        /// Passes null as the next resolver, so the default known-type resolution handles every
        /// type without going back through this resolver.
        /// </summary>
        public override bool TryResolveType(Type type, Type declaredType, DataContractResolver knownTypeResolver, out XmlDictionaryString typeName, out XmlDictionaryString typeNamespace)
        {
            return knownTypeResolver.TryResolveType(type, declaredType, null, out typeName, out typeNamespace);
        }

        public override Type ResolveName(string typeName, string typeNamespace, Type declaredType, DataContractResolver knownTypeResolver)
        {
            return knownTypeResolver.ResolveName(typeName, typeNamespace, declaredType, null);
        }
    }
}
