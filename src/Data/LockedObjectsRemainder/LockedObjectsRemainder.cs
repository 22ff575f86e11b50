/*
 * Turns changes to the LockForLocalItem flag of departments, item groups and financial groups into
 * rows of the Tasks table. InitializeProvider hooks the after-commit event of each data provider
 * the manager lists. Every commit then starts a new thread that looks for dep00, grp00 and ekw00
 * tables in the committed DataSet. Each modified row whose flag changed yields one SQL script from
 * GetInsertScript. The script runs on one SqlDataService that is fetched lazily and shared by all
 * threads under a lock, and a failure on a row is logged before the loop moves to the next row.
 */
using System;
using System.Linq;
using System.Text;
using DataExchange.Interfaces;
using System.Data.SqlClient;
using Torretra.MWS.Common.Interfaces;
using Torretra.MWS.Server.Core;
using Torretra.MWS.Server.Data;
using System.Data;
using System.Threading;
using DataExchange.Types;

namespace DataExchange.Data.LockedObjectsRemainder
{
    public class LockedObjectsRemainder:DataExchangeServiceProvider
    {
        #region Private fields
        /// <summary>
        /// The three tables scanned on every commit. ProcessLockedObjects pairs each with its plu00
        /// reference column, its description column and the object name used in task titles.
        /// </summary>
        private const string TableNameDep00 = "dep00";
        private const string TableNameGrp00 = "grp00";
        private const string TableNameEkw00 = "ekw00";
        private const string ColumnNameLockForLocalItem = "LockForLocalItem";
        private const string ColumnNameID = "ID";

        /// <summary>
        /// Created on the first read of the SqlDataService property and reused afterwards. It is
        /// only read inside the _sqlDataserviceLock block, so two threads never run the lazy
        /// creation at the same time.
        /// </summary>
        private SqlDataService _sqlDataservice = null;

        /// <summary>
        /// Each commit is processed on its own thread; this keeps one script at a time on the shared
        /// data service.
        /// </summary>
        private readonly object _sqlDataserviceLock = new object();
        #endregion

        #region Public methods
        /// <summary>
        /// Subscribes only to the providers listed at the moment of the call, so providers
        /// registered later are not watched. Each further call adds the handler again, and one
        /// commit is then scanned once per subscription. An exception stops the loop and is logged,
        /// while providers already hooked stay hooked; without a DataExchangeService nothing is
        /// subscribed.
        /// </summary>
        public void InitializeProvider()
        {
            IDataExchangeService dataExchange = this.DataExchangeService;
            if (dataExchange != null)
            {
                try
                {
                    foreach (string providerName in dataExchange.DataManager.DataProviders)
                    {
                        dataExchange.DataManager.GetDataProvider(providerName).AfterCommitData += LockedObjectsRemainder_AfterCommitData;
                    }
                }
                catch (Exception e)
                {
                    dataExchange.DataExchangeLogger.LogException(this, e);
                }
            }
        }
        #endregion

        #region Private properties
        private SqlDataService SqlDataService
        {
            get 
            {
                if (_sqlDataservice == null)
                {
                    _sqlDataservice = (SqlDataService)Torretra.MWS.Server.Core.Global.GetInstance().DataManagerObject.GetDataService("Torretra.MWS.Server.Data", "Torretra.MWS.Server.Data.SqlDataService", this.GetType().FullName);
                }
                return _sqlDataservice; 
            }
        }
        #endregion

        /// <summary>
        /// Returns at once so the commit is not held up. The scan runs on a new foreground thread,
        /// which keeps the process alive until it ends, and gets the committed data as its start
        /// argument.
        /// </summary>
        private void LockedObjectsRemainder_AfterCommitData(object sender, CommitedDataEventArgs e)
        {
            Thread thread = new Thread(ProcessLockedObjects);
            thread.Start(e.CommittedData);
        }

        private void ProcessLockedObjects(object commitedDataObject)
        {
            // Anything other than a DataSet, including null, is ignored.
            if (commitedDataObject is DataSet)
            {
                DataSet commitedData = commitedDataObject as DataSet;
                // Example: a commit holding a dep00 row with pgrpno 12 whose flag changed produces
                // a task whose title holds "Department", the number 12 and the row's deptext.
                ProcessLockObject(commitedData, TableNameDep00, "pgrpno", "deptext", "Department");
                ProcessLockObject(commitedData, TableNameGrp00, "itemgrp", "igrptext", "Item group");
                ProcessLockObject(commitedData, TableNameEkw00, "ekwgrp", "ekwtext", "Financial group");
            }
        }

        private void ProcessLockObject(DataSet commitedData, string tableName, string plu00RefColumn, string objectDescriptionColumnName, string objectName)
        {
            // Tables missing from the commit, or lacking the lock column, are skipped without any
            // log entry.
            if (commitedData.Tables.Contains(tableName))
            {
                DataTable table = commitedData.Tables[tableName];
                if (table.Columns.Contains(ColumnNameLockForLocalItem))
                {
                    foreach (DataRow row in table.Rows)
                    {
                        try
                        {
                            // Only modified rows whose lock flag differs between the original and
                            // current versions produce a task; added and deleted rows lack one of
                            // them. This needs the rows to still hold their original values, i.e.
                            // AcceptChanges not yet called on the committed data.
                            if (row.RowState == DataRowState.Modified && !Object.Equals(row[ColumnNameLockForLocalItem, DataRowVersion.Original], row[ColumnNameLockForLocalItem, DataRowVersion.Current]))
                            {
                                // Numeric conversion means the reference column must hold an
                                // integer; a failure here is logged and the next row is processed.
                                int objectNumber = Convert.ToInt32(row[plu00RefColumn]);
                                // A DBNull description converts to an empty string rather than
                                // failing.
                                string objectDescription = Convert.ToString(row[objectDescriptionColumnName]).Trim();
                                string insertScript = GetInsertScript(row, ColumnNameLockForLocalItem, objectName, objectNumber, objectDescription, plu00RefColumn);

                                // Initialize and GetData both act on the state of the one shared
                                // service. The lock keeps another commit thread from swapping in
                                // its own script between those calls.
                                lock (this._sqlDataserviceLock)
                                {
                                    SqlDataService.UseTransaction = true;
                                    SqlDataService.Initialize(insertScript);
                                    SqlDataService.GetData();
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // Logging needs the exchange service; without it the exception is
                            // dropped and the loop continues.
                            IDataExchangeService dataExchange = this.DataExchangeService;
                            if (dataExchange != null)
                            {
                                dataExchange.DataExchangeLogger.LogException(this, e);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Doubles each single quote so the text can sit inside a T-SQL string literal, e.g. O'Hara
        /// becomes O''Hara. Null stays null and renders as nothing in the concatenation or format
        /// below.
        /// </summary>
        private static string EscapeSqlText(string text)
        {
            return text == null ? null : text.Replace("'", "''");
        }

        /// <summary>
        /// Builds the script for one changed row. The title is spliced into the SQL before
        /// string.Format runs, so its placeholders are filled by the object number, the escaped
        /// description and the object name. Example: Department 12 "Bakery", locked, with no
        /// resource service, gives "Department 12 - Bakery has been locked for local assignment.
        /// Please reassign individual Items."
        /// </summary>
        private static string GetInsertScript(DataRow row, string checkColumnName, string objectName, int objectNumber, string objectDescription, string plu00RefColumnName)
        {
            string result = string.Empty;
            string title = string.Empty;

            // Looked up on every call; when it is not available the English templates below are
            // used.
            IStringResourceService stringResourceService = (IStringResourceService)(Torretra.MWS.Server.Core.Global.GetInstance().GetRemoteService("Torretra.MWS.Common.Interfaces.IStringResourceService,Torretra.MWS.Common.Interfaces"));

            // A stored 1 means the object has just been locked; any other number takes the unlock
            // branch. A DBNull value makes the conversion throw, and the caller logs that.
            if (Convert.ToInt32(row[checkColumnName]) == 1)
            {
                if (Object.Equals(stringResourceService, null))
                {
                    title = "{2} {0} - {1} has been locked for local assignment. Please reassign individual Items.";
                }
                else
                {
                   title = string.Format("{0} {1}", stringResourceService.GetString("250325"), stringResourceService.GetString("250326"));
                }

                // Inserts the task with a Number one past the current maximum (1 on an empty
                // table), then reads back its identity and status. It then copies into Tasks01
                // every plu00 item whose reference column equals the object number. The table
                // variable's identity numbers these items 1, 2, 3 within the task, and each item
                // row takes the task's status.
                string insertQuery = @"INSERT INTO Tasks
           ([Number]
           ,[AssignedTo]
           ,[DueDate]
           ,[Status]
           ,[Progress]
           ,[Priority]
           ,[AuthorCreate]
           ,[DateCreate]
           ,[Description]
           ,[NotesType]
           )
           SELECT ISNULL(MAX(Number), 0) + 1 
           , -1
           , GETDATE()
           , 0
           , 0
           , 2
           , -1
           , GETUTCDATE()
           , '" + EscapeSqlText(title) + @"' 
           , 1
           FROM Tasks;
           DECLARE @task_id INT, @task_status INT;
SELECT @task_id = SCOPE_IDENTITY();
SELECT @task_status = Status FROM Tasks WHERE ID = @task_id;

DECLARE @items TABLE
(
	ID INT IDENTITY(1, 1),
	ItemID INT
)

INSERT INTO @items(ItemID)
SELECT     ID
FROM plu00 
WHERE {3} = {0}

INSERT INTO Tasks01
           ([Number]
           ,[ItemID]
           ,[artno]
           ,[shorttext]
           ,[minimalQuantity]
           ,[TaskID]
           ,[TaskState])
     SELECT
           items.ID
           , items.ItemID
           , plu00_1.artno
           , plu00_1.shorttext
           , plu00_1.MinQuantity
		   , @task_id
		   , @task_status
	 FROM @items AS items
     INNER JOIN plu00 AS plu00_1 ON plu00_1.ID = items.ItemID;            
";
                // {3} is the reference column name, which comes from the constants passed in
                // ProcessLockedObjects rather than from row data. {0} is the integer object
                // number, so both go into the SQL unquoted.
                result = string.Format(insertQuery, objectNumber, EscapeSqlText(objectDescription), objectName, plu00RefColumnName);
            }
            else
            {
                if (Object.Equals(stringResourceService, null))
                {
                    title = "{2} {0} - {1} has been unlocked for local assignment.";
                }
                else
                {
                    title = stringResourceService.GetString("250324");
                }

                // An unlocked object needs no item list, so only the Tasks row is inserted. The
                // format arguments here serve only the placeholders inside the title.
                result = string.Format(@"INSERT INTO Tasks
           ([Number]
           ,[AssignedTo]
           ,[DueDate]
           ,[Status]
           ,[Progress]
           ,[Priority]
           ,[AuthorCreate]
           ,[DateCreate]
           ,[Description]
           ,[NotesType]
           )
           SELECT ISNULL(MAX(Number), 0) + 1 
           , -1
           , GETDATE()
           , 0
           , 0
           , 2
           , -1
           , GETUTCDATE()
           , '" + EscapeSqlText(title) + @"'
           , 1
           FROM Tasks;            
            ", objectNumber, EscapeSqlText(objectDescription), objectName);
            }

            return result;
        }        
    }
}
