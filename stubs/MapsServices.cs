// Stand-in for the host's service registry (Maps.Common.Services): the host registers one instance per
// interface and MapsServices.GetService<T>() returns it. Also the dispatcher stand-in (a console host has
// no UI thread, so Invoke runs the action on the calling thread) and the application's service container.
using System;
using System.Collections.Generic;

namespace Maps.Common.Services
{
    public interface IServiceContainer
    {
        T GetService<T>();
    }

    public interface IConfigurationService
    {
        T GetSettings<T>();
    }

    public interface IDispatcherService
    {
        void Invoke(Action action);
    }

    public static class MapsServices
    {
        private static readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        public static void Register<T>(T service)
        {
            lock (services)
            {
                services[typeof(T)] = service;
            }
        }

        public static T GetService<T>()
        {
            lock (services)
            {
                return services.TryGetValue(typeof(T), out object service) ? (T)service : default(T);
            }
        }
    }

    /// <summary>The application's service container: looks services up in MapsServices.</summary>
    public class MapsServiceContainer : IServiceContainer
    {
        public T GetService<T>()
        {
            return MapsServices.GetService<T>();
        }
    }

    public class DispatcherService : IDispatcherService
    {
        public void Invoke(Action action)
        {
            action();
        }
    }
}
