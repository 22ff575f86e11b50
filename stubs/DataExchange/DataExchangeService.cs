// Stand-in for the data exchange engine (not available here): the engine's service. It reads its
// settings through the host's external service and its tasks, sites and transformation tables from
// the configuration file that the DEConfiguration setting names, and keeps all else in memory.
using System;
using System.Collections.Generic;
using System.Data;
using DataExchange.Interfaces;
using DataExchange.Types;

namespace DataExchange.Services
{
    public class DataExchangeService : IDataExchangeService, DataExchange.Root.IServiceProvider, IDisposable
    {
        #region Fields

        private readonly List<DataExchange.Root.IServiceProvider> serviceProviders = new List<DataExchange.Root.IServiceProvider>();

        private readonly DataExchangeLogger logger = new DataExchangeLogger();

        private readonly HouseKeepingManager houseKeepingManager = new HouseKeepingManager();

        private readonly Dictionary<Guid, List<string>> siteConnections = new Dictionary<Guid, List<string>>();

        private IExternalService externalService;

        private DataManager dataManager;

        private TaskManager taskManager;

        private DataSet configuration;

        private string configurationPath;

        private Guid siteID;

        private bool silentMode;

        private bool slaveMode;

        private volatile bool suspended = true;

        #endregion

        #region Public Methods

        /// <summary>
        /// Reads the settings and the configuration file, builds the data providers, tasks and
        /// sites, and becomes the global service. The engine stays suspended until
        /// ResumeDataExchange.
        /// </summary>
        public void Initialize(IExternalService externalService)
        {
            this.externalService = externalService;
            this.RegisterServiceProvider(externalService);
            DataExchangeServiceProvider.GlobalDataExchangeService = this;

            this.silentMode = SettingsParser.GetAppSetting<bool>("DESilentMode", false);
            this.slaveMode = SettingsParser.GetAppSetting<bool>("DESlaveMode", false);
            this.siteID = SettingsParser.GetAppSetting<Guid>("DESiteID", Guid.Empty);
            this.configurationPath = externalService.GetAppSetting("DEConfiguration");
            this.configuration = new DataSet();
            this.configuration.ReadXml(this.configurationPath);

            this.dataManager = new DataManager(this.configuration.Tables["Tasks"]);
            this.taskManager = new TaskManager(this, this.configuration);
        }

        /// <summary>
        /// Stops a running schedule and leaves the global service.
        /// </summary>
        public void Dispose()
        {
            if (this.taskManager != null)
            {
                this.taskManager.AbortCurrentTaskSchedule();
            }

            if (DataExchangeServiceProvider.GlobalDataExchangeService == this)
            {
                DataExchangeServiceProvider.GlobalDataExchangeService = null;
            }
        }

        #endregion

        #region Internal Properties

        internal DataExchangeLogger Logger
        {
            get { return this.logger; }
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Host part: true until ResumeDataExchange, and again after SuspendDataExchange.
        /// </summary>
        public bool Suspended
        {
            get { return this.suspended; }
        }

        #endregion

        #region IDataExchangeService Members

        public IClientTransportCreator ClientTransportCreator
        {
            get { return null; }
        }

        public IServerTransportCreator ServerTransportCreator
        {
            get { return null; }
        }

        public IExchangeManager ExchangeManager
        {
            get { return null; }
        }

        public IAdmissionManager AdmissionManager
        {
            get { return null; }
        }

        public IPacketsManager PacketsManager
        {
            get { return null; }
        }

        public ITransformationManager TransformationManager
        {
            get { return null; }
        }

        public IDataExchangeLogger DataExchangeLogger
        {
            get { return this.logger; }
        }

        public IDataManager DataManager
        {
            get { return this.dataManager; }
        }

        public IExternalService ExternalService
        {
            get { return this.externalService; }
        }

        public IHouseKeepingManager HouseKeepingManager
        {
            get { return this.houseKeepingManager; }
        }

        public ITaskManager TaskManager
        {
            get { return this.taskManager; }
        }

        public Guid SiteID
        {
            get { return this.siteID; }
        }

        public bool IsSilentMode
        {
            get { return this.silentMode; }
        }

        public bool IsSlaveMode
        {
            get { return this.slaveMode; }
        }

        public string RootVersion
        {
            get { return typeof(DataExchangeService).Assembly.GetName().Version.ToString(); }
        }

        public string CurrentVersion
        {
            get { return this.RootVersion; }
        }

        public void ResumeDataExchange()
        {
            this.suspended = false;
        }

        public void SuspendDataExchange()
        {
            this.suspended = true;
        }

        /// <summary>
        /// Keeps the data for the next run of the task with that code; false when there is none.
        /// </summary>
        public bool StoreCustomDataForTask(string taskCode, object data, int dataType)
        {
            DataExchangeTask task = this.taskManager.GetTaskByCode(taskCode);
            if (task == null)
            {
                return false;
            }

            task.CustomData = data;
            return true;
        }

        public string PrepareSqlScript(string sql, string connectionName)
        {
            return this.externalService.ParseString(sql);
        }

        public string GetSiteCode(Guid guid)
        {
            DataRow site = this.FindSite("Identifier", guid.ToString());
            return site == null ? null : Convert.ToString(site["Code"]);
        }

        public int GetSiteID(Guid guid)
        {
            DataRow site = this.FindSite("Identifier", guid.ToString());
            return site == null ? -1 : Convert.ToInt32(site["ID"]);
        }

        /// <summary>
        /// -1 also when the site was not registered for that connection.
        /// </summary>
        public int GetSiteID(Guid guid, string connectionName)
        {
            List<string> connections;
            lock (this.siteConnections)
            {
                if (!this.siteConnections.TryGetValue(guid, out connections) || !connections.Contains(connectionName))
                {
                    return -1;
                }
            }

            return this.GetSiteID(guid);
        }

        public Guid GetSiteIdentifierByCode(string code)
        {
            DataRow site = this.FindSite("Code", code);
            return site == null ? Guid.Empty : new Guid(Convert.ToString(site["Identifier"]));
        }

        public Guid GetSiteIdentifierByID(int id)
        {
            DataRow site = this.FindSite("ID", id.ToString());
            return site == null ? Guid.Empty : new Guid(Convert.ToString(site["Identifier"]));
        }

        /// <summary>
        /// Adds the site with the next ID; a known site keeps its ID and takes the new code.
        /// </summary>
        public void RegisterSite(Guid guid, string siteCode)
        {
            lock (this.configuration)
            {
                DataTable sites = this.configuration.Tables["Sites"];
                DataRow site = this.FindSite("Identifier", guid.ToString());
                if (site == null)
                {
                    int id = 0;
                    foreach (DataRow row in sites.Rows)
                    {
                        id = Math.Max(id, Convert.ToInt32(row["ID"]));
                    }

                    site = sites.Rows.Add();
                    site["Identifier"] = guid.ToString();
                    site["ID"] = id + 1;
                }

                site["Code"] = siteCode;
            }
        }

        public void RegisterSiteForConnection(Guid guid, string connectionName)
        {
            lock (this.siteConnections)
            {
                List<string> connections;
                if (!this.siteConnections.TryGetValue(guid, out connections))
                {
                    connections = new List<string>();
                    this.siteConnections.Add(guid, connections);
                }

                connections.Add(connectionName);
            }
        }

        public void UnregisterSite(Guid guid)
        {
            lock (this.configuration)
            {
                DataRow site = this.FindSite("Identifier", guid.ToString());
                if (site != null)
                {
                    this.configuration.Tables["Sites"].Rows.Remove(site);
                }
            }

            lock (this.siteConnections)
            {
                this.siteConnections.Remove(guid);
            }
        }

        /// <summary>
        /// Reloads the sites from the configuration file.
        /// </summary>
        public void RefreshSitesList()
        {
            DataSet file = new DataSet();
            file.ReadXml(this.configurationPath);
            lock (this.configuration)
            {
                DataTable sites = this.configuration.Tables["Sites"];
                sites.Clear();
                sites.Merge(file.Tables["Sites"]);
            }
        }

        /// <summary>
        /// Writes the registered sites back to the configuration file.
        /// </summary>
        public void UpdateSitesConfigurationInfo()
        {
            lock (this.configuration)
            {
                this.configuration.WriteXml(this.configurationPath);
            }
        }

        #endregion

        #region IServiceProvider Members

        public void RegisterServiceProvider(object provider)
        {
            DataExchange.Root.IServiceProvider serviceProvider = provider as DataExchange.Root.IServiceProvider;
            if (serviceProvider != null)
            {
                lock (this.serviceProviders)
                {
                    this.serviceProviders.Add(serviceProvider);
                }
            }
        }

        public void UnregisterServiceProvider(object provider)
        {
            lock (this.serviceProviders)
            {
                this.serviceProviders.Remove(provider as DataExchange.Root.IServiceProvider);
            }
        }

        /// <summary>
        /// Asks each registered provider in turn; the first answer that is not null.
        /// </summary>
        public object GetService(string name, string type, params object[] arguments)
        {
            DataExchange.Root.IServiceProvider[] providers;
            lock (this.serviceProviders)
            {
                providers = this.serviceProviders.ToArray();
            }

            foreach (DataExchange.Root.IServiceProvider provider in providers)
            {
                object result = provider.GetService(name, type, arguments);
                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }

        #endregion

        #region Private Methods

        private DataRow FindSite(string column, string value)
        {
            lock (this.configuration)
            {
                foreach (DataRow site in this.configuration.Tables["Sites"].Rows)
                {
                    if (string.Equals(Convert.ToString(site[column]), value, StringComparison.OrdinalIgnoreCase))
                    {
                        return site;
                    }
                }
            }

            return null;
        }

        #endregion
    }
}
