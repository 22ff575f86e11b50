/*
 * Routes each IRemoteDataExchangeService call either to the in-process data exchange service and
 * its TaskManager, or to a remote IRemoteDataExchangeService handed out by the extension service.
 * InitializeService picks the route once: local when the Configuration_DE configuration is
 * defined, remote otherwise. Every member looks its target up again on each call. When the target
 * is missing, a member does nothing or returns a default: false, null, TaskStatus.Unknow or
 * Guid.Empty. On the local route, calls that fetch a task also return the default for an unknown
 * task ID.
 */
using DataExchange.Interfaces;
using Torretra.Core;
using Torretra.Core.Services;
using DataExchange.Types;
using Torretra.Core.Information;                                                                             
using System.Collections.Generic;
using System.Data;

namespace DataExchange.Integration
{
	public class TorretraRemoteDataExchangeService : AbstractRemoteService, IRemoteDataExchangeService
	{
        /// <summary>
        /// Resolved again on every access instead of being cached, so each call uses whatever the
        /// extension service hands out at that moment. The result is null when no extension service
        /// is registered.
        /// </summary>
        private IRemoteDataExchangeService RemoteService
        {
            get
            {
                IRemoteDataExchangeService result = null;

                IDataExchangeExtensionService extensionService = ServiceManager.Services.GetService(typeof(IDataExchangeExtensionService)) as IDataExchangeExtensionService;
                if (extensionService != null)
                {
                    result = extensionService.GetRemoteDataExchangeService();
                }

                return result;
            }
        }

        #region AbstractRemoteService implementation

        /// <summary>
        /// Starts true, so calls made before InitializeService go to the local service.
        /// </summary>
        private bool useLocalService = true;

        public override void InitializeService()
        {
            base.InitializeService();            
            
            // Checked only here; a configuration defined later does not change the route until the
            // service is initialized again.
            useLocalService = Torretra.Core.Information.SystemInfo.CurrentInfo.IsConfigurationDefined("Configuration_DE");                
        }

        #endregion

        #region IRemoteDataExchangeService implementation

        /// <summary>
        /// Neither route reports a missing target; the call then simply has no effect.
        /// </summary>
        public void SuspendDataExchange ()
        {            
            if (useLocalService)
            {                
                IDataExchangeService dataExchangeService = DataExchangeServiceProvider.GlobalDataExchangeService;
                if (dataExchangeService != null)
                {
                    dataExchangeService.SuspendDataExchange();
                }
            }
            else
            {
                IRemoteDataExchangeService remoteDataExchangeService = RemoteService;
                if (remoteDataExchangeService != null)
                {
                    remoteDataExchangeService.SuspendDataExchange();
                }
            }
        }


        public void ResumeDataExchange()
        {
            if (useLocalService)
            {
                IDataExchangeService dataExchangeService = DataExchangeServiceProvider.GlobalDataExchangeService;
                if (dataExchangeService != null)
                {
                    dataExchangeService.ResumeDataExchange();
                }
            }
            else
            {
                IRemoteDataExchangeService remoteDataExchangeService = RemoteService;
                if (remoteDataExchangeService != null)
                {
                    remoteDataExchangeService.ResumeDataExchange();
                }
            }
        }

        /// <summary>
        /// Returns false when no target is found; otherwise returns the target's own result.
        /// </summary>
        public bool StoreCustomDataForTask(string taskCode, object data, int dataType)
        {
            bool result = false;
            if (useLocalService)
            {
                IDataExchangeService dataExchangeService = DataExchangeServiceProvider.GlobalDataExchangeService;
                if (dataExchangeService != null)
                {
                    result = dataExchangeService.StoreCustomDataForTask(taskCode, data, dataType);                    
                }
            }
            else
            {
                IRemoteDataExchangeService remoteDataExchangeService = RemoteService;
                if (remoteDataExchangeService != null)
                {
                    result = remoteDataExchangeService.StoreCustomDataForTask(taskCode, data, dataType);
                }
            }

            return result;
        }
        
        /// <summary>
        /// Locally reads the AdditionalInfo of the task with this ID; null for an unknown task ID
        /// or a missing target.
        /// </summary>
        public DataSet GetTaskAdditionalInfo(int taskID)
        {
            DataSet result = null;
            if (useLocalService)
            {
                IDataExchangeService dataExchangeService = DataExchangeServiceProvider.GlobalDataExchangeService;
                if (dataExchangeService != null)
                {
                    ITask task = dataExchangeService.TaskManager.GetTask(taskID);
                    if (task != null)
                    {
                        result = task.AdditionalInfo;
                    }
                }
            }
            else
            {
                IRemoteDataExchangeService remoteDataExchangeService = RemoteService;
                if (remoteDataExchangeService != null)
                {
                    result = remoteDataExchangeService.GetTaskAdditionalInfo(taskID);
                }
            }
            return result;
        }

        /// <summary>
        /// An unknown task ID or a missing target leaves everything unchanged and raises no error.
        /// </summary>
        public void SetTaskAdditionalInfo(int taskID, DataSet additionalInfo)
        {
            if (useLocalService)
            {
                IDataExchangeService dataExchangeService = DataExchangeServiceProvider.GlobalDataExchangeService;
                if (dataExchangeService != null)
                {
                    ITask task = dataExchangeService.TaskManager.GetTask(taskID);
                    if (task != null)
                    {
                        task.AdditionalInfo = additionalInfo;
                    }
                }
            }
            else
            {
                IRemoteDataExchangeService remoteDataExchangeService = RemoteService;
                if (remoteDataExchangeService != null)
                {
                    remoteDataExchangeService.SetTaskAdditionalInfo(taskID, additionalInfo);
                }
            }
        }

        /// <summary>
        /// False when the task or the target is missing; otherwise the result of SetSpecificData.
        /// </summary>
        public bool SetTaskSpecificData(int taskID, System.Collections.IDictionary data)
        {
            bool result = false;
            if (useLocalService)
            {
                IDataExchangeService dataExchangeService = DataExchangeServiceProvider.GlobalDataExchangeService;
                if (dataExchangeService != null)
                {
                    ITask task = dataExchangeService.TaskManager.GetTask(taskID);
                    if (task != null)
                    {
                        result = task.SetSpecificData(data);
                    }
                }
            }
            else
            {
                IRemoteDataExchangeService remoteDataExchangeService = RemoteService;
                if (remoteDataExchangeService != null)
                {
                    result = remoteDataExchangeService.SetTaskSpecificData(taskID, data);
                }
            }
            return result;
        }

        /// <summary>
        /// Locally the ID goes straight to the TaskManager without first checking that the task
        /// exists, unlike the getters above.
        /// </summary>
        public void DoTask(int taskID)
        {
            if (useLocalService)
            {
                IDataExchangeService dataExchangeService = DataExchangeServiceProvider.GlobalDataExchangeService;
                if (dataExchangeService != null)
                {
                    dataExchangeService.TaskManager.DoTask(taskID);
                }
            }
            else
            {
                IRemoteDataExchangeService remoteDataExchangeService = RemoteService;
                if (remoteDataExchangeService != null)
                {
                    remoteDataExchangeService.DoTask(taskID);
                }
            }
        }

        /// <summary>
        /// Same routing as DoTask(int), with both flags passed on unchanged to either target.
        /// </summary>
        public void DoTask(int taskID, bool fullSynchronization, bool abortIfStarted)
        {
            if (useLocalService)
            {
                IDataExchangeService dataExchangeService = DataExchangeServiceProvider.GlobalDataExchangeService;
                if (dataExchangeService != null)
                {
                    dataExchangeService.TaskManager.DoTask(taskID, fullSynchronization, abortIfStarted);                    
                }
            }
            else
            {
                IRemoteDataExchangeService remoteDataExchangeService = RemoteService;
                if (remoteDataExchangeService != null)
                {
                    remoteDataExchangeService.DoTask(taskID, fullSynchronization, abortIfStarted);
                }
            }
        }
        /// <summary>
        /// TaskStatus.Unknow is the result when the target or the task is missing.
        /// </summary>
        public TaskStatus GetTaskStatus(int taskID)
        {
            TaskStatus result = TaskStatus.Unknow;

            if (useLocalService)
            {
                IDataExchangeService dataExchangeService = DataExchangeServiceProvider.GlobalDataExchangeService;
                if (dataExchangeService != null)
                {
                    ITask task = dataExchangeService.TaskManager.GetTask(taskID);
                    if (task != null)
                    {
                        result = task.StatusID;
                    }
                }
            }
            else
            {
                IRemoteDataExchangeService remoteDataExchangeService = RemoteService;
                if (remoteDataExchangeService != null)
                {
                    result = remoteDataExchangeService.GetTaskStatus(taskID);
                }
            }

            return result;
        }

        /// <summary>
        /// Locally the attribute is resolved by reflection as a public property of ITask with
        /// exactly this name, matched case-sensitively. For example, "StatusID" yields the same
        /// value as GetTaskStatus. An unknown name, task or target gives null.
        /// </summary>
        public object GetTaskAttribute(int taskID, string attribute)
        {            
            object result = null;

            if (useLocalService)
            {
                IDataExchangeService dataExchangeService = DataExchangeServiceProvider.GlobalDataExchangeService;
                if (dataExchangeService != null)
                {
                    ITask task = dataExchangeService.TaskManager.GetTask(taskID);
                    if (task != null)
                    {
                        System.Reflection.PropertyInfo propInfo = typeof(ITask).GetProperty(attribute);
                        if (propInfo != null)
                        {
                            result = propInfo.GetValue(task, null);
                        }
                    }
                }
            }
            else
            {
                IRemoteDataExchangeService remoteDataExchangeService = RemoteService;
                if (remoteDataExchangeService != null)
                {
                    result = remoteDataExchangeService.GetTaskAttribute(taskID, attribute);
                }
            }

            return result;
        }

        /// <summary>
        /// unknownResult is handed on to the TaskManager or the remote service. When no target is
        /// found the result is false, whatever unknownResult says.
        /// </summary>
        public bool IsTaskInProcess(int taskID, bool unknownResult)
        {            
            bool result = false;

            if (useLocalService)
            {
                IDataExchangeService dataExchangeService = DataExchangeServiceProvider.GlobalDataExchangeService;
                if (dataExchangeService != null)
                {
                    result = dataExchangeService.TaskManager.IsTaskInProcess(taskID, unknownResult);
                }
            }
            else
            {
                IRemoteDataExchangeService remoteDataExchangeService = RemoteService;
                if (remoteDataExchangeService != null)
                {
                    result = remoteDataExchangeService.IsTaskInProcess(taskID, unknownResult);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the target's GUID directly; Guid.Empty only when no target is found.
        /// </summary>
        public System.Guid RunTaskSchedule(TaskSchedule schedule)
        {
            System.Guid result = System.Guid.Empty;
            if (useLocalService)
            {
                IDataExchangeService dataExchangeService = DataExchangeServiceProvider.GlobalDataExchangeService;

                if (dataExchangeService != null)
                {
                    return dataExchangeService.TaskManager.RunTaskSchedule(schedule);
                }
            }
            else
            {
                IRemoteDataExchangeService remoteDataExchangeService = RemoteService;
                if (remoteDataExchangeService != null)
                {
                    return remoteDataExchangeService.RunTaskSchedule(schedule);
                }
            }

            return result;
        }

        /// <summary>
        /// Null when no target is found; otherwise the Hashtable the target returns for this
        /// schedule GUID.
        /// </summary>
        public System.Collections.Hashtable GetTaskScheduleStatus(System.Guid scheduleGuid)
        {
            System.Collections.Hashtable result = null;
            if (useLocalService)
            {
                IDataExchangeService dataExchangeService = DataExchangeServiceProvider.GlobalDataExchangeService;
                if (dataExchangeService != null)
                {
                    result = dataExchangeService.TaskManager.GetTaskScheduleStatus(scheduleGuid);
                }
            }
            else
            {
                IRemoteDataExchangeService remoteDataExchangeService = RemoteService;
                if (remoteDataExchangeService != null)
                {
                    result = remoteDataExchangeService.GetTaskScheduleStatus(scheduleGuid);
                }
            }

            return result;
        }

        /// <summary>
        /// Same routing as the other members; the call has no effect when no target is found.
        /// </summary>
        public void AbortCurrentTaskSchedule()
        {
            if (useLocalService)
            {
                IDataExchangeService dataExchangeService = DataExchangeServiceProvider.GlobalDataExchangeService;
                if (dataExchangeService != null)
                {
                    dataExchangeService.TaskManager.AbortCurrentTaskSchedule();
                }
            }
            else
            {
                IRemoteDataExchangeService remoteDataExchangeService = RemoteService;
                if (remoteDataExchangeService != null)
                {
                    remoteDataExchangeService.AbortCurrentTaskSchedule();
                }
            }
        }

        /// <summary>
        /// Null when no target is found; otherwise whatever schedule the target reports.
        /// </summary>
        public TaskSchedule CurrentTaskSchedule
        {
            get
            {
                TaskSchedule result = null;
                if (useLocalService)
                {
                    IDataExchangeService dataExchangeService = DataExchangeServiceProvider.GlobalDataExchangeService;
                    if (dataExchangeService != null)
                    {
                        result = dataExchangeService.TaskManager.CurrentTaskSchedule;
                    }
                }
                else
                {
                    IRemoteDataExchangeService remoteDataExchangeService = RemoteService;
                    if (remoteDataExchangeService != null)
                    {
                        result = remoteDataExchangeService.CurrentTaskSchedule;
                    }
                }
                return result;
            }
        }

        #endregion
    }
}
