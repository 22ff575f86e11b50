// Stand-in for the data exchange engine (not available here): its log, its housekeeping manager
// and the scheduler of labeled packet tables, all kept in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using DataExchange.Interfaces;
using DataExchange.Types;

namespace DataExchange.Services
{
    /// <summary>
    /// Hands each entry to every listener.
    /// </summary>
    internal class DataExchangeLogger : IDataExchangeLogger
    {
        #region Fields

        private readonly List<BaseLogListener> listeners = new List<BaseLogListener>();

        #endregion

        #region IDataExchangeLogger Members

        public void AddListener(BaseLogListener listener)
        {
            listener.Initialize();
            lock (this.listeners)
            {
                this.listeners.Add(listener);
            }
        }

        public void LogError(object sender, string text)
        {
            this.Log(new LogData(DataExchangeLogType.Error, sender, text, null));
        }

        public void LogException(object sender, Exception exception)
        {
            this.LogException(sender, exception, null);
        }

        public void LogException(object sender, Exception exception, string taskID)
        {
            string message = taskID == null ? exception.Message : string.Format("Task {0}: {1}", taskID, exception.Message);
            this.Log(new LogData(DataExchangeLogType.Exception, sender, message, exception));
        }

        #endregion

        #region Internal Methods

        internal void Log(ILogData logData)
        {
            BaseLogListener[] current;
            lock (this.listeners)
            {
                current = this.listeners.ToArray();
            }

            foreach (BaseLogListener listener in current)
            {
                listener.LogEvent(logData);
            }
        }

        #endregion
    }

    /// <summary>
    /// Keeps the values of each housekeeping condition by its id.
    /// </summary>
    public class HouseKeepingManager : IHouseKeepingManager
    {
        #region Fields

        private readonly Hashtable conditions = Hashtable.Synchronized(new Hashtable());

        #endregion

        #region Public Methods

        /// <summary>
        /// A later registration replaces an earlier one.
        /// </summary>
        public void RegisterCondition(string id, Hashtable values)
        {
            this.conditions[id] = values;
        }

        /// <summary>
        /// The values registered for the condition, null when none are.
        /// </summary>
        public Hashtable GetCondition(string id)
        {
            return (Hashtable)this.conditions[id];
        }

        #endregion
    }
}

namespace DataExchange.Sheduler
{
    /// <summary>
    /// Keeps each labeled table with the connection its packets come from.
    /// </summary>
    public class PacketsSheduler
    {
        #region Fields

        private static readonly PacketsSheduler instance = new PacketsSheduler();

        private readonly Hashtable tables = Hashtable.Synchronized(new Hashtable());

        #endregion

        #region Public Methods

        public static PacketsSheduler GetInstance()
        {
            return instance;
        }

        public void RegisterTable(string tableName, string connectionName)
        {
            this.tables[tableName] = connectionName;
        }

        /// <summary>
        /// The connection registered for the table, null when it is not registered.
        /// </summary>
        public string GetTableConnection(string tableName)
        {
            return (string)this.tables[tableName];
        }

        #endregion
    }
}
