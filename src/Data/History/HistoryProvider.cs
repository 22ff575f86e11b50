/*
 * Hooks history recording into every data provider's commit. After a commit, rows sharing an id
 * are merged into one, and the set goes to a single shared ChangesParser, which records history on
 * its own thread. InitializeProvider must run for the handlers to be attached.
 */
using System;
using DataExchange.Interfaces;
using System.Data;
using DataExchange.Types;

namespace DataExchange.Data.History
{
    public class HistoryProvider : DataExchangeServiceProvider
    {
        /// <summary>
        /// One parser serves every provider and keeps its model and history service after first
        /// use.
        /// </summary>
        private readonly ChangesParser changeParser = new ChangesParser();

        public void InitializeProvider()
        {
            IDataExchangeService des = this.DataExchangeService;
            if (des != null)
            {
                try
                {
                    // If a provider lookup throws, the loop stops and the providers after it stay
                    // unhooked; the exception is logged. Each further call adds another
                    // subscription.
                    foreach (string dataProviderName in des.DataManager.DataProviders)
                    {
                        IDataProvider dataProvider = des.DataManager.GetDataProvider(dataProviderName);
                        dataProvider.AfterCommitData += HistoryProvider_AfterCommitData;
                    }
                }
                catch (Exception ex)
                {
                    des.DataExchangeLogger.LogException(this, ex, null);
                }
            }
        }


        void HistoryProvider_AfterCommitData(object sender, CommitedDataEventArgs e)
        {
            try
            {
                string connectionName = SettingsParser.GetSetting(e.DataDescription.ProviderInfo, "ConnectionNameTarget");

                // The committed set is merged in place before the parser's thread reads it.
                changeParser.ParseChanges(ParseCommitedData(e.CommittedData), e.DataDescription);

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

        /// <summary>
        /// For each table with an id column, later rows with the same id as row j are copied column
        /// by column into row j and removed, so the last duplicate's values win. Ids [5, 7, 5, 5]
        /// end as [5, 7], with the first row holding the values of the last 5. The (int) casts
        /// throw unless id holds a boxed Int32, and the handler's catch logs that.
        /// </summary>
        private DataSet ParseCommitedData(DataSet dataSet)
        {
            foreach (DataTable dataTable in dataSet.Tables)
            {
                for (int j = 0; j < dataTable.Rows.Count; j++)
                {
                    if (dataTable.Columns.Contains("id") && dataTable.Rows[j].RowState != DataRowState.Deleted && dataTable.Rows[j].RowState != DataRowState.Detached)
                    {
                        int id = (int)dataTable.Rows[j]["id"];
                        for (int i = j + 1; i < dataTable.Rows.Count; i++)
                        {
                            DataRow row = dataTable.Rows[i];
                            if (row.RowState != DataRowState.Deleted && (int)row["id"] == id)
                            {
                                foreach (DataColumn col in dataTable.Columns)
                                {
                                    dataTable.Rows[j][col] = row[col];
                                }
                                dataTable.Rows.RemoveAt(i);
                                // The next row now stands at i, so every later duplicate is
                                // merged into this row too.
                                i--;
                            }
                        }
                    }
                }
            }
            return dataSet;
        }

      }
}
