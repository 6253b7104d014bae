using System;
using System.Collections.Generic;
using System.Linq;

namespace SmartIntego
{
    /// <summary>
    /// Holds the application's services; App registers them at start-up.
    /// </summary>
    public sealed class ServiceProvider
    {
        private readonly List<ServiceBase> _services = new List<ServiceBase>();

        public static readonly ServiceProvider Current = new ServiceProvider();

        public void AddService(ServiceBase service)
        {
            if (service == null) throw new ArgumentNullException("service");

            lock (_services)
            {
                _services.Add(service);
            }
        }

        /// <summary>
        /// The registered service of type T; throws when none is registered.
        /// </summary>
        public T GetService<T>() where T : ServiceBase
        {
            lock (_services)
            {
                T service = _services.OfType<T>().FirstOrDefault();
                if (service == null) throw new InvalidOperationException(string.Format("Service {0} is not registered.", typeof(T).Name));
                return service;
            }
        }
    }
}
