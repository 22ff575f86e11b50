// Stand-in for the data exchange engine (not available here): the types that the engine shares with
// the code it loads.
using System;
using System.ComponentModel;
using System.Data;
using DataExchange.Interfaces;

namespace DataExchange.Types
{
    public enum DataExchangeLogType
    {
        Information,
        Warning,
        Error,
        Exception
    }

    public enum ExternalLogType
    {
        ERROR,
        EXCEPTION,
        INFO,
        MSG,
        WARN
    }

    /// <summary>
    /// The state of a task; Unknow stands for a task that cannot be found.
    /// </summary>
    public enum TaskStatus
    {
        Unknow,
        Waiting,
        InProcess,
        Finished,
        Failed
    }

    public delegate void CommittedDataEventHandler(object sender, CommitedDataEventArgs e);

    public class CommitedDataEventArgs : EventArgs
    {
        #region Constructors and Destructors

        public CommitedDataEventArgs(DataSet committedData, IDataDescription dataDescription)
        {
            this.CommittedData = committedData;
            this.DataDescription = dataDescription;
        }

        #endregion

        #region Public Properties

        public DataSet CommittedData { get; private set; }

        public IDataDescription DataDescription { get; private set; }

        #endregion
    }

    /// <summary>
    /// An error that the engine mails to the given address; Subject and Body are format strings
    /// that the host fills with its texts.
    /// </summary>
    public class ErrorEmail
    {
        #region Public Properties

        public string To { get; set; }

        public string Subject { get; set; }

        public string Body { get; set; }

        #endregion
    }

    /// <summary>
    /// Task ids to run one after the other.
    /// </summary>
    public class TaskSchedule
    {
        #region Constructors and Destructors

        public TaskSchedule(params int[] taskIDs)
        {
            this.ID = Guid.NewGuid();
            this.TaskIDs = taskIDs;
        }

        #endregion

        #region Public Properties

        public Guid ID { get; private set; }

        public int[] TaskIDs { get; private set; }

        #endregion
    }

    public class LogData : ILogData
    {
        #region Constructors and Destructors

        public LogData(DataExchangeLogType logType, object sourceObject, string message, Exception exception)
        {
            this.LogType = logType;
            this.SourceObject = sourceObject;
            this.Message = message;
            this.Exception = exception;
        }

        #endregion

        #region Public Properties

        public DataExchangeLogType LogType { get; private set; }

        public object SourceObject { get; private set; }

        public string Message { get; private set; }

        public Exception Exception { get; private set; }

        #endregion
    }

    /// <summary>
    /// A listener of the engine's log.
    /// </summary>
    public abstract class BaseLogListener
    {
        #region Public Methods

        public abstract void LogEvent(ILogData logData);

        public abstract void Initialize();

        #endregion

        #region Protected Methods

        /// <summary>
        /// Passes a non-null entry; in silent mode only errors and exceptions.
        /// </summary>
        protected bool ShouldLog(ILogData logData)
        {
            IDataExchangeService service = DataExchangeServiceProvider.GlobalDataExchangeService;
            bool silent = service != null && service.IsSilentMode;
            return logData != null && (!silent || logData.LogType == DataExchangeLogType.Error || logData.LogType == DataExchangeLogType.Exception);
        }

        #endregion
    }

    /// <summary>
    /// Reads settings of the form "Name=Value;Name=Value", and the host's app settings.
    /// </summary>
    public static class SettingsParser
    {
        #region Public Methods

        /// <summary>
        /// The value of the named setting, null for null text or a missing name.
        /// </summary>
        public static string GetSetting(string settings, string name)
        {
            if (settings != null)
            {
                foreach (string setting in settings.Split(';'))
                {
                    int separator = setting.IndexOf('=');
                    if (separator > 0 && setting.Substring(0, separator).Trim() == name)
                    {
                        return setting.Substring(separator + 1).Trim();
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// The host's app setting through the global service's external service; the default when
        /// it is missing or not convertible.
        /// </summary>
        public static T GetAppSetting<T>(string name, T defaultValue)
        {
            IDataExchangeService service = DataExchangeServiceProvider.GlobalDataExchangeService;
            string text = service == null || service.ExternalService == null ? null : service.ExternalService.GetAppSetting(name);

            if (text != null)
            {
                try
                {
                    return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text);
                }
                catch (Exception)
                {
                }
            }

            return defaultValue;
        }

        #endregion
    }

    /// <summary>
    /// Base of the code that the engine serves: gives the running engine.
    /// </summary>
    public class DataExchangeServiceProvider
    {
        #region Fields

        private static volatile IDataExchangeService globalDataExchangeService;

        #endregion

        #region Public Properties

        public static IDataExchangeService GlobalDataExchangeService
        {
            get { return globalDataExchangeService; }
            internal set { globalDataExchangeService = value; }
        }

        public IDataExchangeService DataExchangeService
        {
            get { return globalDataExchangeService; }
        }

        #endregion
    }
}
