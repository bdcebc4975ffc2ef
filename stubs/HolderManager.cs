// Stand-in for the application's holder manager (Rendario.Applications.Perseus.HolderManager): it holds the
// holder types the host registers and finds one by its Guid; and the holder layers of the project model.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.HolderManager
{
    public interface IHolderManagerService
    {
        IHolderManager GetHolderManager();
    }

    public interface IHolderManager
    {
        HolderDefinition GetHolderTypeByGuid(Guid holderTypeGuid);
    }

    /// <summary>A type of slide holder.</summary>
    [DataContract]
    public class HolderDefinition
    {
        public HolderDefinition(Guid guid, string name)
        {
            Guid = guid;
            Name = name;
        }

        [DataMember]
        public Guid Guid { get; private set; }
        [DataMember]
        public string Name { get; private set; }
    }

    public class HolderManagerService : IHolderManagerService, IHolderManager
    {
        private readonly List<HolderDefinition> holderTypes;

        public HolderManagerService(params HolderDefinition[] holderTypes)
        {
            this.holderTypes = holderTypes.ToList();
        }

        public IHolderManager GetHolderManager()
        {
            return this;
        }

        public HolderDefinition GetHolderTypeByGuid(Guid holderTypeGuid)
        {
            return holderTypes.FirstOrDefault(holderType => holderType.Guid == holderTypeGuid);
        }
    }

    [DataContract]
    public class HolderLayer : Layer
    {
        [DataMember(Name = "FiducialInfo")]
        private string fiducialInfo;

        public HolderLayer(string displayName) : base(displayName)
        {
        }

        public event EventHandler<EventArgs> FiducialChanged;

        public string FiducialInfo
        {
            get { return fiducialInfo; }
            set
            {
                fiducialInfo = value;
                FiducialChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>A layer that draws part of a holder.</summary>
    [DataContract]
    public abstract class HolderPartLayer : Layer
    {
        protected HolderPartLayer(string displayName, HolderLayer holder) : base(displayName)
        {
            Holder = holder;
        }

        [DataMember]
        public HolderLayer Holder { get; private set; }
    }

    [DataContract]
    public class HolderOutlineLayer : HolderPartLayer
    {
        public HolderOutlineLayer(string displayName, HolderLayer holder) : base(displayName, holder)
        {
        }
    }

    [DataContract]
    public class HolderFiducialLayer : HolderPartLayer
    {
        public HolderFiducialLayer(string displayName, HolderLayer holder) : base(displayName, holder)
        {
        }
    }
}
