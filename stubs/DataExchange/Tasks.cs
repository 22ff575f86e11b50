// Stand-in for the data exchange engine (not available here): its tasks, their schedules and the
// data providers through which a task's run commits the data kept for it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using DataExchange.Interfaces;
using DataExchange.Types;

namespace DataExchange.Services
{
    /// <summary>
    /// The tasks of the configuration's Tasks table (ID, Code, Provider, ProviderInfo).
    /// </summary>
    internal class TaskManager : ITaskManager
    {
        #region Fields

        private readonly DataExchangeService service;

        private readonly List<DataExchangeTask> tasks = new List<DataExchangeTask>();

        private readonly Dictionary<Guid, Hashtable> scheduleStatus = new Dictionary<Guid, Hashtable>();

        private volatile TaskSchedule currentSchedule;

        private volatile bool abortSchedule;

        #endregion

        #region Constructors and Destructors

        public TaskManager(DataExchangeService service, DataSet configuration)
        {
            this.service = service;
            foreach (DataRow row in configuration.Tables["Tasks"].Rows)
            {
                int id = Convert.ToInt32(row["ID"]);
                DataDescription description = new DataDescription(Convert.ToString(row["ProviderInfo"]), "TaskID=" + id, configuration);
                DataProvider provider = (DataProvider)service.DataManager.GetDataProvider(Convert.ToString(row["Provider"]));
                this.tasks.Add(new DataExchangeTask(id, Convert.ToString(row["Code"]), provider, description));
            }
        }

        #endregion

        #region ITaskManager Members

        /// <summary>
        /// The running schedule, else null.
        /// </summary>
        public TaskSchedule CurrentTaskSchedule
        {
            get { return this.currentSchedule; }
        }

        /// <summary>
        /// Null for an unknown task.
        /// </summary>
        public ITask GetTask(int taskID)
        {
            foreach (DataExchangeTask task in this.tasks)
            {
                if (task.ID == taskID)
                {
                    return task;
                }
            }

            return null;
        }

        public void DoTask(int taskID)
        {
            this.DoTask(taskID, false, false);
        }

        /// <summary>
        /// Runs the task at once, unless the engine is suspended, or abortIfStarted is set and the
        /// task is in process.
        /// </summary>
        public void DoTask(int taskID, bool fullSynchronization, bool abortIfStarted)
        {
            DataExchangeTask task = (DataExchangeTask)this.GetTask(taskID);
            if (task != null && !this.service.Suspended && !(abortIfStarted && task.StatusID == TaskStatus.InProcess))
            {
                task.Run(this.service.Logger);
            }
        }

        /// <summary>
        /// unknownResult for an unknown task.
        /// </summary>
        public bool IsTaskInProcess(int taskID, bool unknownResult)
        {
            ITask task = this.GetTask(taskID);
            return task == null ? unknownResult : task.StatusID == TaskStatus.InProcess;
        }

        /// <summary>
        /// Runs the schedule's tasks in order on a thread of its own.
        /// </summary>
        public Guid RunTaskSchedule(TaskSchedule schedule)
        {
            Hashtable status = new Hashtable();
            foreach (int taskID in schedule.TaskIDs)
            {
                status[taskID] = TaskStatus.Waiting;
            }

            lock (this.scheduleStatus)
            {
                this.scheduleStatus[schedule.ID] = status;
            }

            this.abortSchedule = false;
            this.currentSchedule = schedule;
            Thread thread = new Thread(this.RunSchedule);
            thread.Start(schedule);
            return schedule.ID;
        }

        /// <summary>
        /// Maps each task id of the schedule to its status; null for an unknown schedule.
        /// </summary>
        public Hashtable GetTaskScheduleStatus(Guid scheduleGuid)
        {
            lock (this.scheduleStatus)
            {
                Hashtable status;
                return this.scheduleStatus.TryGetValue(scheduleGuid, out status) ? (Hashtable)status.Clone() : null;
            }
        }

        /// <summary>
        /// Stops the running schedule before its next task.
        /// </summary>
        public void AbortCurrentTaskSchedule()
        {
            this.abortSchedule = true;
        }

        #endregion

        #region Internal Methods

        internal DataExchangeTask GetTaskByCode(string code)
        {
            foreach (DataExchangeTask task in this.tasks)
            {
                if (task.Code == code)
                {
                    return task;
                }
            }

            return null;
        }

        #endregion

        #region Private Methods

        private void RunSchedule(object scheduleObject)
        {
            TaskSchedule schedule = (TaskSchedule)scheduleObject;
            foreach (int taskID in schedule.TaskIDs)
            {
                if (this.abortSchedule)
                {
                    break;
                }

                this.DoTask(taskID);
                ITask task = this.GetTask(taskID);
                lock (this.scheduleStatus)
                {
                    this.scheduleStatus[schedule.ID][taskID] = task == null ? TaskStatus.Unknow : task.StatusID;
                }
            }

            if (this.currentSchedule == schedule)
            {
                this.currentSchedule = null;
            }
        }

        #endregion
    }

    internal class DataExchangeTask : ITask
    {
        #region Fields

        private readonly DataProvider provider;

        private readonly DataDescription description;

        private readonly Hashtable specificData = new Hashtable();

        private volatile TaskStatus status = TaskStatus.Waiting;

        private object customData;

        #endregion

        #region Constructors and Destructors

        public DataExchangeTask(int id, string code, DataProvider provider, DataDescription description)
        {
            this.ID = id;
            this.Code = code;
            this.provider = provider;
            this.description = description;
        }

        #endregion

        #region Properties

        public int ID { get; private set; }

        public string Code { get; private set; }

        public DataSet AdditionalInfo { get; set; }

        public TaskStatus StatusID
        {
            get { return this.status; }
        }

        /// <summary>
        /// The data that the next run commits.
        /// </summary>
        internal object CustomData
        {
            set { Interlocked.Exchange(ref this.customData, value); }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Keeps the entries; false while the task is in process.
        /// </summary>
        public bool SetSpecificData(IDictionary data)
        {
            if (this.status == TaskStatus.InProcess)
            {
                return false;
            }

            foreach (DictionaryEntry entry in data)
            {
                this.specificData[entry.Key] = entry.Value;
            }

            return true;
        }

        /// <summary>
        /// Commits the kept data, then drops it; an exception fails the task and is logged with its
        /// id.
        /// </summary>
        internal void Run(DataExchangeLogger logger)
        {
            this.status = TaskStatus.InProcess;
            try
            {
                object data = Interlocked.Exchange(ref this.customData, null);
                if (data != null)
                {
                    this.provider.Commit((DataSet)data, this.description);
                }

                this.status = TaskStatus.Finished;
                logger.Log(new LogData(DataExchangeLogType.Information, this, string.Format("Task {0} ({1}) finished", this.ID, this.Code), null));
            }
            catch (Exception exception)
            {
                this.status = TaskStatus.Failed;
                logger.LogException(this, exception, this.ID.ToString());
            }
        }

        #endregion
    }

    internal class DataDescription : IDataDescription
    {
        #region Constructors and Destructors

        public DataDescription(string providerInfo, string taskInfo, DataSet transformationInfo)
        {
            this.ProviderInfo = providerInfo;
            this.TaskInfo = taskInfo;
            this.TransformationInfo = transformationInfo;
        }

        #endregion

        #region Public Properties

        public string ProviderInfo { get; private set; }

        public string TaskInfo { get; private set; }

        public DataSet TransformationInfo { get; private set; }

        #endregion
    }

    /// <summary>
    /// One data provider per Provider name of the Tasks table.
    /// </summary>
    internal class DataManager : IDataManager
    {
        #region Fields

        private readonly Dictionary<string, DataProvider> providers = new Dictionary<string, DataProvider>();

        #endregion

        #region Constructors and Destructors

        public DataManager(DataTable tasks)
        {
            foreach (DataRow row in tasks.Rows)
            {
                string name = Convert.ToString(row["Provider"]);
                if (!this.providers.ContainsKey(name))
                {
                    this.providers.Add(name, new DataProvider());
                }
            }
        }

        #endregion

        #region IDataManager Members

        public string[] DataProviders
        {
            get { return new List<string>(this.providers.Keys).ToArray(); }
        }

        public IDataProvider GetDataProvider(string name)
        {
            DataProvider provider;
            return this.providers.TryGetValue(name, out provider) ? provider : null;
        }

        #endregion
    }

    internal class DataProvider : IDataProvider
    {
        #region Events

        public event CommittedDataEventHandler AfterCommitData;

        #endregion

        #region Public Methods

        /// <summary>
        /// Commits a task's data: raises AfterCommitData with the rows in their states, as
        /// AcceptChanges is not called on them.
        /// </summary>
        public void Commit(DataSet data, IDataDescription description)
        {
            CommittedDataEventHandler handler = this.AfterCommitData;
            if (handler != null)
            {
                handler(this, new CommitedDataEventArgs(data, description));
            }
        }

        #endregion
    }
}
