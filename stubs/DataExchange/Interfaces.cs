// Stand-in for the data exchange engine (not available here): the interfaces through which the
// integration and the engine call each other.
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using DataExchange.Types;

namespace DataExchange.Root
{
    /// <summary>
    /// Something the engine can ask for a service by name.
    /// </summary>
    public interface IServiceProvider
    {
        object GetService(string name, string type, params object[] arguments);
    }
}

namespace DataExchange.Interfaces
{
    public interface IDataExchangeService : DataExchange.Root.IServiceProvider
    {
        IClientTransportCreator ClientTransportCreator { get; }

        IDataExchangeLogger DataExchangeLogger { get; }

        IDataManager DataManager { get; }

        IExchangeManager ExchangeManager { get; }

        IAdmissionManager AdmissionManager { get; }

        IExternalService ExternalService { get; }

        IHouseKeepingManager HouseKeepingManager { get; }

        IPacketsManager PacketsManager { get; }

        IServerTransportCreator ServerTransportCreator { get; }

        Guid SiteID { get; }

        ITaskManager TaskManager { get; }

        ITransformationManager TransformationManager { get; }

        bool IsSilentMode { get; }

        bool IsSlaveMode { get; }

        string RootVersion { get; }

        string CurrentVersion { get; }

        string GetSiteCode(Guid guid);

        int GetSiteID(Guid guid);

        int GetSiteID(Guid guid, string connectionName);

        Guid GetSiteIdentifierByCode(string code);

        Guid GetSiteIdentifierByID(int id);

        void RefreshSitesList();

        void RegisterSite(Guid guid, string siteCode);

        void RegisterSiteForConnection(Guid guid, string connectionName);

        void UnregisterSite(Guid guid);

        void UpdateSitesConfigurationInfo();

        void ResumeDataExchange();

        void SuspendDataExchange();

        bool StoreCustomDataForTask(string taskCode, object data, int dataType);

        string PrepareSqlScript(string sql, string connectionName);

        void RegisterServiceProvider(object provider);

        void UnregisterServiceProvider(object provider);
    }

    // The engine's managers that no code here calls into.
    public interface IClientTransportCreator
    {
    }

    public interface IServerTransportCreator
    {
    }

    public interface IExchangeManager
    {
    }

    public interface IAdmissionManager
    {
    }

    public interface IPacketsManager
    {
    }

    public interface ITransformationManager
    {
    }

    public interface IDataManager
    {
        /// <summary>
        /// The names of the data providers.
        /// </summary>
        string[] DataProviders { get; }

        IDataProvider GetDataProvider(string name);
    }

    public interface IDataProvider
    {
        /// <summary>
        /// Raised after the provider committed a task's data.
        /// </summary>
        event CommittedDataEventHandler AfterCommitData;
    }

    public interface IDataDescription
    {
        /// <summary>
        /// The provider settings of the task, "Name=Value;Name=Value".
        /// </summary>
        string ProviderInfo { get; }

        /// <summary>
        /// "TaskID=&lt;id&gt;".
        /// </summary>
        string TaskInfo { get; }

        /// <summary>
        /// The engine's configuration DataSet, with its transformation tables.
        /// </summary>
        DataSet TransformationInfo { get; }
    }

    public interface ITaskManager
    {
        TaskSchedule CurrentTaskSchedule { get; }

        ITask GetTask(int taskID);

        void DoTask(int taskID);

        void DoTask(int taskID, bool fullSynchronization, bool abortIfStarted);

        bool IsTaskInProcess(int taskID, bool unknownResult);

        Guid RunTaskSchedule(TaskSchedule schedule);

        Hashtable GetTaskScheduleStatus(Guid scheduleGuid);

        void AbortCurrentTaskSchedule();
    }

    public interface ITask
    {
        string Code { get; }

        DataSet AdditionalInfo { get; set; }

        TaskStatus StatusID { get; }

        bool SetSpecificData(IDictionary data);
    }

    public interface IHouseKeepingManager
    {
        void RegisterCondition(string id, Hashtable values);
    }

    public interface IDataExchangeLogger
    {
        void AddListener(BaseLogListener listener);

        void LogError(object sender, string text);

        void LogException(object sender, Exception exception);

        void LogException(object sender, Exception exception, string taskID);
    }

    public interface ILogData
    {
        DataExchangeLogType LogType { get; }

        object SourceObject { get; }

        string Message { get; }

        Exception Exception { get; }
    }

    /// <summary>
    /// What the engine asks of the program that hosts it.
    /// </summary>
    public interface IExternalService
    {
        bool CosInstalled { get; }

        bool SafeMode { get; set; }

        object ExecuteSqlProcedure(string procedureName, string connectionName, bool useTransaction, params SqlParameter[] param);

        string GetAppSetting(string name);

        SqlConnection GetSqlConnectionByName(string connectionName);

        object GetSqlDataTable(string tableName, string sql, string connectionName);

        object GetSqlScalarValue(string sql, string connectionName);

        string ParseString(string text);

        void WriteToLog(ExternalLogType type, object sender, object data);

        bool IsConfigurationListEnabled(string configListStr, string[] configurations);

        Guid RegisterClientChannel(string name, string protocol);

        bool UnRegisterClientChannel(Guid identifier);

        Guid RegisterServerChannel(string name, string protocol, int port);

        bool UnRegisterServerChannel(Guid identifier);

        object ExportData(object data);
    }

    /// <summary>
    /// The data exchange calls that a host service offers, on this machine or on another.
    /// </summary>
    public interface IRemoteDataExchangeService
    {
        TaskSchedule CurrentTaskSchedule { get; }

        void SuspendDataExchange();

        void ResumeDataExchange();

        bool StoreCustomDataForTask(string taskCode, object data, int dataType);

        DataSet GetTaskAdditionalInfo(int taskID);

        void SetTaskAdditionalInfo(int taskID, DataSet additionalInfo);

        bool SetTaskSpecificData(int taskID, IDictionary data);

        void DoTask(int taskID);

        void DoTask(int taskID, bool fullSynchronization, bool abortIfStarted);

        TaskStatus GetTaskStatus(int taskID);

        object GetTaskAttribute(int taskID, string attribute);

        bool IsTaskInProcess(int taskID, bool unknownResult);

        Guid RunTaskSchedule(TaskSchedule schedule);

        Hashtable GetTaskScheduleStatus(Guid scheduleGuid);

        void AbortCurrentTaskSchedule();
    }

    /// <summary>
    /// The host's service that gives the remote data exchange service of the exchange machine.
    /// </summary>
    public interface IDataExchangeExtensionService
    {
        IRemoteDataExchangeService GetRemoteDataExchangeService();
    }
}
