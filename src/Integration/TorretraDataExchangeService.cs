/*
 * Hosts the data-exchange engine as a remote service of the server. Initialization is deferred:
 * InitializeService starts a one-shot timer, and Init, running on a timer thread, waits in
 * 20-second steps until the Global server object reports it is initialized, then builds the
 * ExternalService and DataExchangeService, registers scheduled tables and housekeeping conditions
 * from configuration, starts the history, ranges and locked-object providers and resumes exchange.
 * All IDataExchangeService members delegate to the inner service, so they need Init to have
 * completed.
 */
using System;
using System.Collections;
using System.Threading;

using Torretra.MWS.Server.Core;
using Torretra.Core.Configuration;
using Torretra.Core.Logger;
using Torretra.Core.Services;
using Torretra.Core.Builders.Connection;

using DataExchange.Types;
using DataExchange.Root;
using DataExchange.Interfaces;
using DataExchange.Logger;
using DataExchange.Data.History;
using DataExchange.Data.Ranges;
using DataExchange.Data.LockedObjectsRemainder;
using DataExchange.Services;
using DataExchange.Sheduler;
using DataExchange.Sheduler.Builders;

namespace DataExchange.Integration
{
    public class TorretraDataExchangeService : AbstractRemoteService, IDataExchangeService, DataExchange.Root.IServiceProvider
    {
        /// <summary>
        /// Milliseconds before the first initialization attempt and between retries while the
        /// server is not yet ready.
        /// </summary>
        private int serviceInitializationDelay = 20000;

        /// <summary>
        /// One-shot timer driving Init; null once initialization has started or the service is
        /// unloaded.
        /// </summary>
        private Timer timer;

        private HistoryProvider     historyProvider;
        private RangesProvider      rangesProvider;
        private LockedObjectsRemainder lockedObjectsRemainder;

        /// <summary>
        /// Null until Init builds it; every delegating member below dereferences it.
        /// </summary>
        private DataExchangeService service;
        private ExternalService externalService;

        #region Constructors and Destructors

        public TorretraDataExchangeService()
        {
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Runs the base initialization once and schedules Init instead of calling it, so this
        /// method returns before the server is ready.
        /// </summary>
        public override void InitializeService()
        {
            if (!Initialized)
            {
                base.InitializeService();

                // A period of Timeout.Infinite makes the timer fire once; Init re-arms it itself
                // when it must keep waiting.
                this.timer = new Timer(this.Init, null, this.serviceInitializationDelay, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Disposes the timer so a pending Init is not scheduled again, then disposes the inner
        /// service; the providers created by Init are left as they are.
        /// </summary>
        public override void UnloadService()
        {
            base.UnloadService();

            if (this.timer != null)
            {
                this.timer.Dispose();

                this.timer = null;
            }

            if (service != null)
            {
                service.Dispose();
                service = null;
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// When the timer is still present this is a timer callback: if Global is not initialized
        /// yet it reschedules itself and returns, otherwise it drops the timer and proceeds.
        /// Creation happens only while service is null, so a second call does nothing. Any
        /// exception stops the remaining steps and is logged through the external service.
        /// </summary>
        private void Init(object obj)
        {
            try
            {
                if (timer != null)
                {
                    if (!Global.IsInitialized())
                    {
                        timer.Change(this.serviceInitializationDelay, Timeout.Infinite);

                        return;
                    }
                    else
                    {
                        timer.Dispose();
                        this.timer = null;
                    }
                }

                if (service == null)
                {
                    #region Services creation

                    externalService = new ExternalService();

                    #endregion

                    service = new DataExchangeService();

                    // InitHouseKeeper reads HouseKeepingManager from the inner service, so it has
                    // to follow this Initialize call.
                    service.Initialize(externalService);
                    // Data-exchange log output is also passed to a listener wrapping the host
                    // logger named DELogger.
                    service.DataExchangeLogger.AddListener(new TorretraLogListener(CLoggerManager.GetLogger("DELogger")));

                    // Labeled tables are registered with the packets scheduler only when not in
                    // slave mode.
                    if (!service.IsSlaveMode)
                    {
                        InitPacketsSheduler();
                    }

                    InitHouseKeeper();

                    historyProvider = new HistoryProvider();
                    historyProvider.InitializeProvider();

                    rangesProvider = new RangesProvider();
                    rangesProvider.InitializeProvider();

                    lockedObjectsRemainder = new LockedObjectsRemainder();
                    lockedObjectsRemainder.InitializeProvider();

                    // Exchange is resumed last, after every provider is initialized.
                    service.ResumeDataExchange();
                }
            }
            catch (Exception exc)
            {
                // The failure may come before the external service is created.
                if (externalService == null)
                {
                    externalService = new ExternalService();
                }
                // Logged through the external service directly, since the inner service and its
                // logger may not exist at this point.
                externalService.WriteToLog(ExternalLogType.ERROR, this, "Exception during initialization TorretraDataExchangeService!");
                externalService.WriteToLog(ExternalLogType.EXCEPTION, this, exc);
            }
        }

        /// <summary>
        /// Builds the child items under /DE/LabeledTables and registers each by ID and connection;
        /// an item of another type makes the foreach cast throw, which aborts Init at this step. A
        /// missing node registers nothing.
        /// </summary>
        private void InitPacketsSheduler()
        {
            PacketsSheduler packetsSheduler = PacketsSheduler.GetInstance();
            IConfigTreeNode node = Torretra.Core.Configuration.ConfigTree.GetInstance().GetTreeNode("/DE/LabeledTables");
            if (node != null)
            {
                ArrayList labeledTableList = node.BuildChildItems(null);

                foreach (DELabeledTableBuilder labeledTable in labeledTableList)
                {
                    packetsSheduler.RegisterTable(labeledTable.ID, labeledTable.Connection);
                }
            }
        }

        /// <summary>
        /// Registers each condition under /DE/HouseKeeping with its ID and sub items; unlike
        /// InitPacketsSheduler, failures here are logged and Init continues.
        /// </summary>
        private void InitHouseKeeper()
        {
            try
            {
                IHouseKeepingManager houseKeepingManager = this.HouseKeepingManager;
                IConfigTreeNode node = Torretra.Core.Configuration.ConfigTree.GetInstance().GetTreeNode("/DE/HouseKeeping");
                if (node != null)
                {
                    ArrayList list = node.BuildChildItems(null);

                    foreach (DEHouseKeepingConditionBuilder conditionBuilder in list)
                    {
                        houseKeepingManager.RegisterCondition(conditionBuilder.ID, conditionBuilder.SubItems);
                    }
                }
            }
            catch (Exception exc)
            {
                externalService.WriteToLog(ExternalLogType.EXCEPTION, this, exc);
            }
        }

        #endregion

        #region IDataExchangeService Members

        /// <summary>
        /// This and every member below forward to the inner service and throw a
        /// NullReferenceException if called before Init has created it.
        /// </summary>
        public IClientTransportCreator ClientTransportCreator
        {
            get { return service.ClientTransportCreator; }
        }

        public IDataExchangeLogger DataExchangeLogger
        {
            get { return service.DataExchangeLogger; }
        }

        public IDataManager DataManager
        {
            get { return service.DataManager; }
        }

        public IExchangeManager ExchangeManager
        {
            get { return service.ExchangeManager; }
        }

        public IAdmissionManager AdmissionManager
        {
            get { return service.AdmissionManager; }
        }

        public IExternalService ExternalService
        {
            get { return service.ExternalService; }
        }

        public IHouseKeepingManager HouseKeepingManager
        {
            get { return service.HouseKeepingManager; }
        }

        public string GetSiteCode(Guid guid)
        {
            return service.GetSiteCode(guid);
        }

        public int GetSiteID(Guid guid)
        {
            return service.GetSiteID(guid);
        }

        public int GetSiteID(Guid guid, string connectionName)
        {
            return service.GetSiteID(guid, connectionName);
        }

        public Guid GetSiteIdentifierByCode(string code)
        {
            return service.GetSiteIdentifierByCode(code);
        }

        public Guid GetSiteIdentifierByID(int id)
        {
            return service.GetSiteIdentifierByID(id);
        }

        public IPacketsManager PacketsManager
        {
            get { return service.PacketsManager; }
        }

        public void RefreshSitesList()
        {
            service.RefreshSitesList();
        }

        public void RegisterSite(Guid guid, string siteCode)
        {
            service.RegisterSite(guid, siteCode);
        }

        public void RegisterSiteForConnection(Guid guid, string connectionName)
        {
            service.RegisterSiteForConnection(guid, connectionName);
        }

        public void ResumeDataExchange()
        {
            service.ResumeDataExchange();
        }

        public IServerTransportCreator ServerTransportCreator
        {
            get { return service.ServerTransportCreator; }
        }

        public Guid SiteID
        {
            get { return service.SiteID; }
        }

        public bool StoreCustomDataForTask(string taskCode, object data, int dataType)
        {
            return service.StoreCustomDataForTask(taskCode, data, dataType);
        }

        public void SuspendDataExchange()
        {
            service.SuspendDataExchange();
        }

        public ITaskManager TaskManager
        {
            get { return service.TaskManager; }
        }

        public ITransformationManager TransformationManager
        {
            get { return service.TransformationManager; }
        }

        public void UnregisterSite(Guid guid)
        {
            service.UnregisterSite(guid);
        }

        public void UpdateSitesConfigurationInfo()
        {
            service.UpdateSitesConfigurationInfo();
        }

        public void RegisterServiceProvider(object provider)
        {
            service.RegisterServiceProvider(provider);
        }

        public void UnregisterServiceProvider(object provider)
        {
            service.UnregisterServiceProvider(provider);
        }

        public object GetService(string name, string type, params object[] arguments)
        {
            return service.GetService(name, type, arguments);
        }

        public bool IsSilentMode
        {
            get { return service.IsSilentMode; }
        }

        public bool IsSlaveMode
        {
            get { return service.IsSlaveMode; }
        }

        public string PrepareSqlScript(string sql, string connectionName)
        {
            return service.PrepareSqlScript(sql, connectionName);
        }

        public string RootVersion
        {
            get { return service.RootVersion; }
        }

        public string CurrentVersion
        {
            get { return service.CurrentVersion; }
        }

        #endregion
    }
}
