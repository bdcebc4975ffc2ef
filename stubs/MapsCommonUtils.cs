// Stand-in for Maps.Common.Utils: the serializer wrapper (through the framework's DataContractSerializer,
// with the resolver when one is given; a format error surfaces as SerializationException) and the generic
// event args that carry one value.
using System;
using System.IO;
using System.Runtime.Serialization;

namespace Maps.Common.Utils
{
    public static class DataContractSerializer
    {
        public static void Serialize(Stream stream, object graph)
        {
            Serialize(stream, graph, false);
        }

        public static void Serialize(Stream stream, object graph, bool preserveObjectReferences)
        {
            var settings = new DataContractSerializerSettings { PreserveObjectReferences = preserveObjectReferences };
            new System.Runtime.Serialization.DataContractSerializer(graph.GetType(), settings).WriteObject(stream, graph);
        }

        public static T Deserialize<T>(Stream stream)
        {
            return Deserialize<T>(stream, null);
        }

        public static T Deserialize<T>(Stream stream, DataContractResolver resolver)
        {
            var settings = new DataContractSerializerSettings { DataContractResolver = resolver };
            return (T)new System.Runtime.Serialization.DataContractSerializer(typeof(T), settings).ReadObject(stream);
        }
    }

    public class EventArgs<T> : EventArgs
    {
        public EventArgs(T data)
        {
            Data = data;
        }

        public T Data { get; private set; }
    }
}
