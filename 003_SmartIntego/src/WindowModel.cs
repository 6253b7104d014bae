/*
 * Maps a data type to a factory that creates its IWindowProxy, shared through the static Factory
 * instance. Register and Create both run under one lock, so they can be called from different
 * threads. Each Create call invokes the registered factory again.
 */
using System;
using System.Collections.Generic;

namespace SmartIntego
{
    public sealed class WindowModel
    {
        private readonly object _lockObject = new object();
        private readonly Dictionary<Type, Func<IWindowProxy>> _dictionary = new Dictionary<Type, Func<IWindowProxy>>();

        public static WindowModel Factory = new WindowModel();

        public void Register(Type dataType, Func<IWindowProxy> getWindowProxy)
        {
            if (dataType == null) throw new ArgumentNullException("dataType");
            if (getWindowProxy == null) throw new ArgumentNullException("getWindowProxy");

            lock (_lockObject)
            {
                // Dictionary.Add throws ArgumentException when a type is registered twice, so each
                // type can have only one factory.
                _dictionary.Add(dataType, getWindowProxy);
            }
        }

        public IWindowProxy Create(Type dataType)
        {
            if (dataType == null) throw new ArgumentNullException("dataType");
            lock (_lockObject)
            {
                // An unregistered type throws ArgumentException. The factory then runs while the
                // lock is still held.
                if (!_dictionary.ContainsKey(dataType)) throw new ArgumentException("dataType");
                return _dictionary[dataType]();
            }
        }
    }
}
