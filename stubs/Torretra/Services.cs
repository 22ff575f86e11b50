// Stand-in for the host server (not available here): its service registry, the base class of its
// remote services, its string parser and the data exchange extension service that it hands to
// the integration.
using System;
using System.Collections.Generic;
using DataExchange.Interfaces;

namespace Torretra.Core.Services
{
    /// <summary>
    /// The host's registry of running services.
    /// </summary>
    public class ServiceManager
    {
        #region Fields

        private static readonly ServiceManager services = new ServiceManager();

        private readonly List<object> registered = new List<object>();

        #endregion

        #region Public Properties

        public static ServiceManager Services
        {
            get { return services; }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Host part: registers a service and initializes it when it is a remote service.
        /// </summary>
        public void AddService(object service)
        {
            lock (this.registered)
            {
                this.registered.Add(service);
            }

            AbstractRemoteService remoteService = service as AbstractRemoteService;
            if (remoteService != null)
            {
                remoteService.InitializeService();
            }
        }

        /// <summary>
        /// Host part: takes a service out of the registry without unloading it.
        /// </summary>
        public void RemoveService(object service)
        {
            lock (this.registered)
            {
                this.registered.Remove(service);
            }
        }

        /// <summary>
        /// Host part: unloads every remote service.
        /// </summary>
        public void UnloadServices()
        {
            foreach (object service in this.Snapshot())
            {
                AbstractRemoteService remoteService = service as AbstractRemoteService;
                if (remoteService != null)
                {
                    remoteService.UnloadService();
                }
            }
        }

        /// <summary>
        /// The first registered service that can be used as the given type, else null.
        /// </summary>
        public object GetService(Type serviceType)
        {
            foreach (object service in this.Snapshot())
            {
                if (serviceType.IsInstanceOfType(service))
                {
                    return service;
                }
            }

            return null;
        }

        /// <summary>
        /// Finds a service by "Full.Type.Name, Assembly": the first one whose class or one of whose
        /// interfaces has that full name; null when none has.
        /// </summary>
        public object GetService(string serviceName)
        {
            string typeName = serviceName.Split(',')[0].Trim();

            foreach (object service in this.Snapshot())
            {
                Type type = service.GetType();
                if (type.FullName == typeName)
                {
                    return service;
                }

                foreach (Type interfaceType in type.GetInterfaces())
                {
                    if (interfaceType.FullName == typeName)
                    {
                        return service;
                    }
                }
            }

            return null;
        }

        #endregion

        #region Private Methods

        private object[] Snapshot()
        {
            lock (this.registered)
            {
                return this.registered.ToArray();
            }
        }

        #endregion
    }

    /// <summary>
    /// Base class of the host's services that the registry initializes and unloads.
    /// </summary>
    public abstract class AbstractRemoteService
    {
        #region Fields

        private bool initialized;

        #endregion

        #region Public Properties

        public bool Initialized
        {
            get { return this.initialized; }
        }

        #endregion

        #region Public Methods

        public virtual void InitializeService()
        {
            this.initialized = true;
        }

        public virtual void UnloadService()
        {
            this.initialized = false;
        }

        #endregion
    }

    /// <summary>
    /// Expands %NAME% environment variables in the host's texts.
    /// </summary>
    public class StringParserService
    {
        #region Public Methods

        public string Parse(string text)
        {
            return text == null ? null : Environment.ExpandEnvironmentVariables(text);
        }

        #endregion
    }

    /// <summary>
    /// Hands the remote data exchange service of the exchange machine to the integration.
    /// </summary>
    public class DataExchangeExtensionService : IDataExchangeExtensionService
    {
        #region Fields

        private readonly IRemoteDataExchangeService remoteService;

        #endregion

        #region Constructors and Destructors

        public DataExchangeExtensionService(IRemoteDataExchangeService remoteService)
        {
            this.remoteService = remoteService;
        }

        #endregion

        #region Public Methods

        public IRemoteDataExchangeService GetRemoteDataExchangeService()
        {
            return this.remoteService;
        }

        #endregion
    }
}
