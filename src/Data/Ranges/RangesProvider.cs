/*
 * Asks the range service to refresh its data after a commit of the ranges-change task. This
 * happens only where HosInstalled is true, CosInstalled is false and Configuration_NR is not
 * defined. InitializeProvider attaches the handler to every data provider.
 */
using DataExchange.Interfaces;
using System;
using DataExchange.Types;
using Torretra.MWS.Common.Interfaces;
using Torretra.Core.Services;
using Torretra.Core.Information;

namespace DataExchange.Data.Ranges
{
    public class RangesProvider : DataExchangeServiceProvider
    {
        /// <summary>
        /// The task id compared against the TaskID setting of each committed description.
        /// </summary>
        public const int TASK_ID_RangesChange = -15;

        public void InitializeProvider()
        {
            IDataExchangeService des = this.DataExchangeService;
            if (des != null)
            {
                try
                {
                    // Each call adds another subscription, so calling twice refreshes twice per
                    // commit.
                    foreach (string dataProviderName in des.DataManager.DataProviders)
                    {
                        IDataProvider dataProvider = des.DataManager.GetDataProvider(dataProviderName);
                        dataProvider.AfterCommitData += Provider_AfterCommitData;
                    }

                }
                catch (Exception ex)
                {
                    des.DataExchangeLogger.LogException(this, ex, null);
                }
            }
            
        }

        void Provider_AfterCommitData(object sender, CommitedDataEventArgs e)
        {
            try
            {
                if (e.DataDescription == null || e.DataDescription.TaskInfo == null)
                {
                    return;
                }

                // A null setting converts to 0 and so never matches. Non-numeric text throws
                // FormatException, which the catch logs.
                string taskIDString = SettingsParser.GetSetting(e.DataDescription.TaskInfo, "TaskID");
                if (Convert.ToInt32(taskIDString) == TASK_ID_RangesChange && SystemInfo.CurrentInfo.HosInstalled && !SystemInfo.CurrentInfo.IsConfigurationDefined("Configuration_NR") &&
                    !SystemInfo.CurrentInfo.CosInstalled)
                    {
                        // The explicit cast throws if the registered service has another type, and
                        // a missing service skips the refresh.
                        IRangeService rangeService = (IRangeService)ServiceManager.Services.GetService(typeof(IRangeService));
                        if (rangeService != null)
                        {
                            rangeService.RefreshRangesData();
                        }
                }
            }
            catch (Exception ex)
            {
                IDataExchangeService des = this.DataExchangeService;
                string taskIDString = e.DataDescription != null ? SettingsParser.GetSetting(e.DataDescription.TaskInfo, "TaskID") : null;
                if (des != null)
                {
                    des.DataExchangeLogger.LogException(this, ex, taskIDString);
                }
            }


        }
    }
}
