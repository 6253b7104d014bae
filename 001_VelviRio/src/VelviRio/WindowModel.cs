/*
 * A registry that maps a model type to a factory for its window proxy; WindowModelBase uses the
 * static Factory instance to get a window for each new model. A type must be registered before a
 * model of that type is constructed.
 */
using System;
using System.Collections.Generic;

namespace VelviRio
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
			
			lock (this._lockObject)
			{
				// Add throws on a second registration of the same type.
				this._dictionary.Add(dataType, getWindowProxy);
			}
		}

		public IWindowProxy Create(Type dataType)
		{
			if (dataType == null) throw new ArgumentNullException("dataType");
			
			lock (this._lockObject)
			{
				if (!this._dictionary.ContainsKey(dataType))
					throw new ArgumentException("dataType");

				// The factory runs inside the lock on every call, so each Create gets a fresh
				// result from it.
				return this._dictionary[dataType]();
			}
		}
	}
}
