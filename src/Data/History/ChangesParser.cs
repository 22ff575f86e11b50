/*
 * Records history entries for the rows of a committed change set on a background thread.
 * ParseChanges wraps the DataSet and its description in a RunParsingParams and starts a thread on
 * RunParsing, which hands the tables to ParseTable when the description's target and source
 * connection settings match. For each row, ParseTable picks class views from the description's
 * ClassesTable or from the model, and parent tables from its RelationsTable. It then fetches a
 * parent row from the database for each relation and lets the Check methods write INSERTED,
 * DELETED or MODIFIED entries through the history service. The model and the history service are
 * fetched on first use and kept in fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using DataExchange.Interfaces;
using DataExchange.Types;
using Torretra.Core.Services;
using Torretra.MWS.Common.Interfaces;
using Torretra.MWS.Common.RelationalModel.Interfaces;
using Torretra.MWS.Server.Core;
using System.Data.SqlClient;

namespace DataExchange.Data.History
{
    #region ChangesParser
    public class ChangesParser
    {
        #region RunParsingParams

        /// <summary>
        /// Carries both inputs through the single object argument that a parameterized thread start
        /// allows; RunParsing casts it back.
        /// </summary>
        private class RunParsingParams
        {
            private readonly DataSet _changes;
            private readonly IDataDescription _dataDescription;
            public RunParsingParams(DataSet changes, IDataDescription dataDescription)
            {
                this._changes = changes;
                this._dataDescription = dataDescription;
            }
            public DataSet Changes { get { return this._changes; } }
            public IDataDescription DataDescription { get { return this._dataDescription; } }
        }
        #endregion

        private readonly Dictionary<IClassView, List<int>> _classRowId = new Dictionary<IClassView, List<int>>();
        private IModel _model;
        private IHistoryService _historyService;



        /// <summary>
        /// Resolved from ServiceManager by its assembly-qualified type name on first read. The as
        /// cast yields null when the service is missing or of another type, and a null result is
        /// looked up again on the next read.
        /// </summary>
        protected IHistoryService HistoryService
        {
            get
            {
                if (this._historyService == null)
                {
                    _historyService = ServiceManager.Services.GetService("Torretra.MWS.Common.Interfaces.IHistoryService, Torretra.MWS.Common.Interfaces") as IHistoryService;
                }
                return this._historyService;
            }
        }



        /// <summary>
        /// Taken from the current model of the Global instance on first read and kept for the life
        /// of this parser, so a model switched later is not seen here.
        /// </summary>
        protected IModel Model
        {
            get
            {
                if (this._model == null)
                {
                    this._model = ((IModelManagerOwner)Global.GetInstance()).GetCurrentModel();
                }
                return this._model;
            }
        }

        /// <summary>
        /// Returns as soon as the thread starts, and the caller's DataSet is read later on that
        /// thread, so changing it afterwards changes what is parsed. Each call starts its own
        /// thread, so parses of separate commits can overlap.
        /// </summary>
        public void ParseChanges(DataSet changes, IDataDescription dataDescription)
        {

            Thread thread = new Thread(RunParsing);
            thread.Start(new RunParsingParams(changes, dataDescription));
        }

        private void RunParsing(object runParsingParams)
        {
            try
            {
                // A null or foreign argument makes the loop below throw, which the catch logs.
                RunParsingParams parsingParams = runParsingParams as RunParsingParams;

                foreach (DataTable table in parsingParams.Changes.Tables)
                {
                    // The test reads only the description, never the table, so either every table
                    // of the set is parsed or none is. Both settings must equal the literal names
                    // exactly, case included.
                    if (SettingsParser.GetSetting(parsingParams.DataDescription.ProviderInfo, "ConnectionNameTarget") == "Connection_HOS"
                        && SettingsParser.GetSetting(parsingParams.DataDescription.ProviderInfo, "ConnectionNameSource") == "Connection_COS")
                    {
                        ParseTable(table, table.TableName, parsingParams.DataDescription);
                    }
                }

            }
            catch (Exception ex)
            {

                // Anything thrown here would otherwise go unhandled on a background thread, which
                // in .NET ends the process.
                Global.Log.LogException(this, ex,true);
            }
        }

        /// <summary>
        /// A failure on one row is logged and the next row is parsed; a failure before the rows is
        /// logged and ends this table.
        /// </summary>
        private void ParseTable(DataTable table, string tableName, IDataDescription dataDescription)
        {
            try
            {
                if (table.Rows.Count > 0)
                {
                    // Fetched once per table; it feeds only the fallback in GetObjectClassViews,
                    // used when the description maps no class to this table.
                    string[] namesForTable = this.Model.GetClassNamesForTable(tableName);
                    List<IClassView> objectClassViews;
                    Dictionary<string,List<RelationAttribute>> parentsNames;
                    foreach (DataRow row in table.Rows)
                    {
                        try
                        {
                            // Deleted rows are passed as readable copies so their values can be
                            // looked at. The Check calls below still get the original row, because
                            // they switch on its RowState.
                            objectClassViews = GetObjectClassViews(tableName,  dataDescription, namesForTable, GetCorrectRow(row));
                            parentsNames = GetParentsNames(tableName, dataDescription);
                            foreach (IClassView classView in objectClassViews)
                            {
                                DataRow parentRow = null;
                                IClassView parentClassView = null;
                                // With parents, the three checks run once per parent relation, so
                                // a row under two parent tables yields two entries per change.
                                // Only one check fires for a row, chosen by its RowState, and
                                // Unchanged rows write nothing.
                                if (parentsNames.Count > 0)
                                {
                                    foreach (KeyValuePair<string, List<RelationAttribute>> item in parentsNames)
                                    {
                                        // Null when the model has no class of that name.
                                        // GetParentObjectRow then returns null, and the entry is
                                        // written with neither parent.
                                        parentClassView = GetParentClassView(item.Key);
                                        // Null when no parent matches in the database. The entry
                                        // is still written: class names are arranged as child of
                                        // this parent, but names, numbers and ids are those of a
                                        // lone row.
                                        parentRow = GetParentObjectRow(parentClassView, item.Value, GetCorrectRow(row), classView);

                                        CheckInsertedItems(row, classView, parentRow, parentClassView);
                                        CheckDeletedItems(row, classView, parentRow, parentClassView);
                                        CheckUpdatedItems(table, row, classView, parentRow, parentClassView);
                                    }
                                }
                                else
                                {
                                    CheckInsertedItems(row, classView, null, null);
                                    CheckDeletedItems(row, classView, null, null);
                                    CheckUpdatedItems(table, row, classView, null, null);
                                }

                            }
                        }
                        catch (Exception ex)
                        {
                            Global.Log.LogException(this, ex, true);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Global.Log.LogException(this, ex, true);
            }
            
            
        }

        /// <summary>
        /// Returns null instead of throwing when the model lookup fails. The argument is a parent
        /// table name taken from the relations table.
        /// </summary>
        private IClassView GetParentClassView(string className)
        {
            IClassView parentClassView = null;
            try
            {
                parentClassView = this.Model.GetClass(className);
            }
            catch
            {
            }
            return parentClassView;
        }

        /// <summary>
        /// Queries the parent class's table with the relation's attribute pairs and returns the
        /// first row. It returns null when an input is missing, the child row has no ID column,
        /// nothing matches or anything throws.
        /// </summary>
        private DataRow GetParentObjectRow(IClassView parentClassView, List<RelationAttribute> relAttributes, DataRow childRow,IClassView childClassView)
        {
            DataRow parentRow = null;
            try
            {
                if (parentClassView != null && relAttributes != null && relAttributes.Count >0  && childRow != null && childRow.Table.Columns.Contains("ID"))
                {
                    Convert.ToInt32(childRow["ID"]);
                    string selectCommand = GetParentObjectSelectCommand(parentClassView, relAttributes, childClassView, childRow);

                    DataSet parentSet = ExecuteCommand(selectCommand); 
                    if (parentSet != null && parentSet.Tables.Count > 0 && parentSet.Tables[0].Rows.Count > 0)
                    {
                        parentRow = parentSet.Tables[0].Rows[0];
                    }
                }
            }
            catch
            {
            }
            return parentRow;
        }

        /// <summary>
        /// Each relation attribute links a child column (ClassAttributeName2) to a parent column
        /// (ClassAttributeName1), and pairs whose child column is not in the row are skipped. For
        /// example, parent table T and one pair linking parent column Id to child column OwnerId,
        /// holding 42, give SELECT TOP 1 * FROM T WHERE Id = 42.
        /// </summary>
        private static string GetParentObjectSelectCommand(IClassView parentClassView, List<RelationAttribute> relAttributes, IClassView childClassView,DataRow childRow)
        {
            string queryCommand = string.Format("SELECT TOP 1 * FROM {0}", parentClassView.TableName);

            if (relAttributes.Count > 0)
            {
                queryCommand += " WHERE ";
                for (var i = 0; i < relAttributes.Count;i++ )
                {
                    RelationAttribute relAt = relAttributes[i];
                    if (childRow.Table.Columns.Contains(relAt.ClassAttributeName2))
                    {
                        // The AND goes before every condition but the first one written.
                        if (!queryCommand.EndsWith(" WHERE "))
                        {
                            queryCommand += " AND ";
                        }
                        string value = Convert.ToString(childRow[relAt.ClassAttributeName2]);

                        // Only string and char columns are quoted, with embedded single quotes
                        // doubled, so O'Neil becomes 'O''Neil'. Every other type goes in unquoted,
                        // as Convert.ToString renders it.
                        if (childRow.Table.Columns[relAt.ClassAttributeName2].DataType == typeof (string) ||childRow.Table.Columns[relAt.ClassAttributeName2].DataType == typeof (char))
                        {
                            value = "'" + value.Replace("'", "''") + "'";
                        }
                        queryCommand += string.Format("{0} = {1}",relAt.ClassAttributeName1,value);
                    }
                }
            }
            return queryCommand;
        }

        /// <summary>
        /// Any failure leaves the returned DataSet with no tables, which GetParentObjectRow treats
        /// as no parent. SqlDataAdapter.Fill opens a closed connection itself and closes it again
        /// afterwards.
        /// </summary>
        private DataSet ExecuteCommand(string selectCommand)
        {
            DataSet parentSet = new DataSet();
            try
            {
                using (SqlConnection connection = Global.GetInstance().GlobalConnection)
                {
                    using (SqlDataAdapter adapter = new SqlDataAdapter(selectCommand, connection))
                    {
                         adapter.Fill(parentSet);
                    }
                }
            }
            catch
            {
            }
            return parentSet;
        }

        /// <summary>
        /// Class views mapped to the table in the description win. Only when there are none are the
        /// model's classes for the table used, filtered to concrete ones that keep history.
        /// </summary>
        private List<IClassView> GetObjectClassViews(string tableName, IDataDescription dataDescription, string[] namesForTable, DataRow row)
        {
            List<IClassView> objects = GetMappedClassViews(tableName,  dataDescription);

            List<IClassView> classViews = new List<IClassView>();

            if (objects != null && objects.Count >0)
            {
                classViews.AddRange(objects);
            }
            else
            {
              classViews = GetClassesAcceptHistory(namesForTable, row);
            }

            return classViews;

        }

        /// <summary>
        /// A deleted row's current values can't be read, so the whole table is copied and the row
        /// at the same index is taken from the copy. RejectChanges then restores that row's
        /// original values. The result belongs to the copy, not to the parsed set; other rows are
        /// returned as they are.
        /// </summary>
        private DataRow GetCorrectRow(DataRow row)
        {
            DataRow correctRow = row;
            if (row.RowState == DataRowState.Deleted)
            {
                correctRow = row.Table.Copy().Rows[row.Table.Rows.IndexOf(row)];
                if (correctRow != null)
                {
                    correctRow.RejectChanges();
                }
            }
            return correctRow;
        }

        /// <summary>
        /// An added row gets one INSERTED entry with no attribute name and no old or new value.
        /// </summary>
        private void CheckInsertedItems(DataRow row,IClassView classView, DataRow parentRow,IClassView parentClassView)
        {
            if (row != null && row.RowState == DataRowState.Added)
            {
                InsertHistoryMessage(row, classView, parentRow, parentClassView, ChangeTypes.INSERTED, null, null, string.Empty);
            }
        }

        private void CheckDeletedItems(DataRow row, IClassView classView, DataRow parentRow, IClassView parentClassView)
        {
            if (row != null && row.RowState == DataRowState.Deleted)
            {
                // The history service gets the readable copy, because the deleted original can't
                // be read.
                InsertHistoryMessage(GetCorrectRow(row), classView, parentRow, parentClassView, ChangeTypes.DELETED, null, null, string.Empty);
            }
        }

        /// <summary>
        /// Writes one MODIFIED entry per changed column, and only for columns that are attributes
        /// of the class view with history on. For example, Name changing from 'a' to 'b' while
        /// Price stays 5 writes one entry, for Name.
        /// </summary>
        private void CheckUpdatedItems(DataTable table, DataRow row, IClassView classView, DataRow parentRow, IClassView parentClassView)
        {
            if (row != null && row.RowState == DataRowState.Modified)
            {
                foreach (DataColumn column in table.Columns)
                {
                    if (classView.Attributes.Contains(column.ColumnName))
                    {
                        IAttribute tableAtrView = classView.Attributes[column.ColumnName];
                        if (tableAtrView != null && tableAtrView.SupportsHistory)
                        {
                            object original = row[column, DataRowVersion.Original];
                            object current = row[column, DataRowVersion.Current];
                            if (CheckEquals(original, current))
                            {
                                InsertHistoryMessage(row, classView, parentRow, parentClassView, ChangeTypes.MODIFIED, original, current,
                                                     tableAtrView.Name);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Despite its name, this returns true when the values differ. A change to or from null or
        /// DBNull counts; null against DBNull does not.
        /// </summary>
        private static bool CheckEquals(object original, object current)
        {
            bool notEqual = false;

                if (original != null && current != null && original != DBNull.Value && current != DBNull.Value)
                {
                    // Both versions come from one column and so share a type, which the CompareTo
                    // of built-in types needs. Strings skip this path so that trailing spaces can
                    // be ignored below.
                    if (original is IComparable && !(original is string))
                    {

                        notEqual = ((IComparable)original).CompareTo(current) != 0;
                    }
                    else
                    {
                        // For example, 'abc  ' and 'abc' count as equal, while a leading space
                        // still counts as a change.
                        notEqual = original.ToString().TrimEnd() != current.ToString().TrimEnd();
                    }
                }
                else
                {
                    // The result is true only when exactly one side is empty; for example, DBNull
                    // against 5 gives true.
                    notEqual = (original == null || original == DBNull.Value) != (current == null || current == DBNull.Value);
                }
            

            return notEqual;
        }


        /// <summary>
        /// Derives numbers, names, class names and ids for the row and an optional parent, then
        /// saves one ChildHistoryItem. When a parent is known, the entry is keyed on the parent
        /// with this row as the child; otherwise this row takes the parent slots.
        /// </summary>
        private void InsertHistoryMessage(DataRow row, IClassView classView, DataRow parentRow, IClassView parentClassView, ChangeTypes changeType, object original, object current, string attributeName)
        {
            string childNo;
            string parentNo;
            InitObjectNo(classView, row, parentClassView, parentRow, out childNo, out parentNo);
            string name;
            string parentName;
            InitObjectName(classView, row, parentClassView,parentRow, out name, out parentName);
            string parentClassName;
            string childClassName;
            InitObjectClassName(classView, parentClassView, out parentClassName, out childClassName);

            int parentId; int childId;
            // Without a parent row, parentId is the row's own id and childId is -1.
            InitObjectID(classView, row, out parentId, out childId, parentRow);

            HistoryService.SaveHistory(new ChildHistoryItem(parentClassName, attributeName, parentId, -1, original, current, childClassName, childId, name, changeType, parentNo, parentName, childNo, string.Empty));

            
        }

        /// <summary>
        /// The first output is the parent or only class, the second the child class, or empty when
        /// there is no parent.
        /// </summary>
        private void InitObjectClassName(IClassView classView, IClassView parentClassView, out string parentClass, out string childClass)
        {
            parentClass = classView.Name;
            childClass = string.Empty;
            try
            {

                if (parentClassView != null)
                {
                    childClass = parentClass;
                    parentClass = parentClassView.Name;
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// The row's name goes to parentName unless both parent view and parent row are known; then
        /// it moves to name, and parentName takes the parent's name. The first lookup sits outside
        /// the try, so its failure reaches ParseTable's per-row catch and no entry is written.
        /// </summary>
        public void InitObjectName(IClassView classView, DataRow row, IClassView parentClassView, DataRow parentRow, out string name, out string parentName)
        {
            parentName = HistoryService.GetChildName(classView, row);

           name = "";
            try
            {
                if (parentClassView != null && parentRow != null)
                {
                    name = parentName;
                    parentName = HistoryService.GetChildName(parentClassView, parentRow);                    
                }
            }
            catch
            {
                
            }
            
        }

        /// <summary>
        /// Numbers follow the same arrangement as InitObjectName. If the parent lookup fails, the
        /// failure is swallowed and both outputs hold the row's own number.
        /// </summary>
        public void InitObjectNo(IClassView classView, DataRow row, IClassView parentClassView, DataRow parentRow, out string no, out string parentNo)
        {
            parentNo = HistoryService.GetChildNo(classView, row);
            
            no = "";
            try
            {
                if (parentClassView != null && parentRow!=null)
                {
                    no = parentNo;
                    parentNo = HistoryService.GetChildNo(parentClassView, parentRow);                    
                }
            }
            catch
            {
                
            }
        }

        /// <summary>
        /// Ids are read from an id column with Convert.ToInt32. For example, row id 10 under parent
        /// id 3 gives parentID 3 and childID 10, and a row without a usable id leaves -1. A
        /// conversion failure is swallowed and keeps whatever was set before it.
        /// </summary>
        private void InitObjectID(IClassView classView, DataRow row,out int parentID,out int childID, DataRow parentRow)
        {
            parentID = -1;childID = -1;
            try
            {
                if (row != null  && row.Table.Columns.Contains("id") && row["id"] != null && row["id"] != DBNull.Value)
                {
                    parentID = Convert.ToInt32(row["id"]);
                    childID = -1;
                }
                if (parentRow != null && parentRow.Table.Columns.Contains("id") && parentRow["id"] != null && parentRow["id"] != DBNull.Value)
                {
                    childID = parentID;
                    parentID = Convert.ToInt32(parentRow["id"]);
                }
            }
            catch
            {
                
            }            
        }

        /// <summary>
        /// Maps each parent table listed for this child table in the description's RelationsTable
        /// to the model's attribute pairs for that relation. A missing description, table name or
        /// relations table gives an empty dictionary, and ParseTable then writes entries without
        /// parents.
        /// </summary>
        private Dictionary<string,List<RelationAttribute>> GetParentsNames(string tableName, IDataDescription dataDescription)
        {
            Dictionary<string, List<RelationAttribute>> parentsNames = new Dictionary<string, List<RelationAttribute>>();

            
            if (dataDescription != null && !string.IsNullOrEmpty(tableName))
            {
                DataTable relationsTable = dataDescription.TransformationInfo.Tables["RelationsTable"];

                if (relationsTable != null)
                {
                    // DataTable.Select returns an empty array, not null, when nothing matches.
                    DataRow[] rows = relationsTable.Select(string.Format("{0} = '{1}'", "ChildTableName", tableName));
                    if (rows != null)
                    {


                        foreach (DataRow row in rows)
                        {
                            string parentTableName = Convert.ToString(row["ParentTableName"]);
                            string relationName = Convert.ToString(row["RelationName"]);
                            // A null collection leaves an empty list, so the parent is still
                            // keyed, but GetParentObjectRow finds nothing for it.
                            ICollection iColl = Model.GetRelationAttributes(relationName);
                            List<Object> values = new List<object>();
                            if (iColl != null)                           
                            {
                                object[] objArray = new object[iColl.Count];
                                iColl.CopyTo(objArray, 0);

                                values = new List<object>(objArray);
                            }
                            List<RelationAttribute> relations = new List<RelationAttribute>();
                            foreach (var value in values)
                            {
                                // An element of another type makes this cast throw, ending the row
                                // in ParseTable's catch.
                                relations.Add((RelationAttribute)value);
                            }
                            // Dictionary.Add throws on a second relation to the same parent table,
                            // which ParseTable's catch logs for the row.
                            parentsNames.Add(parentTableName, relations);
                        }
                    }
                }
            }

            return parentsNames;
        }

        /// <summary>
        /// Collects the model classes named in the description's ClassesTable for this table. Empty
        /// names and names the model can't resolve are skipped silently.
        /// </summary>
        private List<IClassView> GetMappedClassViews( string tableName, IDataDescription dataDescription)
        {
            List<IClassView> classViews = new List<IClassView>();
            if (dataDescription != null && !string.IsNullOrEmpty(tableName))
            {
                DataTable classesTable = dataDescription.TransformationInfo.Tables["ClassesTable"];

                if (classesTable != null)
                {
                    DataRow[] rows = classesTable.Select(string.Format("{0} = '{1}'", "TableName", tableName));
                    if (rows != null)
                    {
                        foreach (DataRow row in rows)
                        {
                            string className = Convert.ToString(row["ClassName"]);

                            if (!string.IsNullOrEmpty(className))
                            {
                                try
                                {
                                    classViews.Add(Model.GetClass(className));
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }
            }

            return classViews;
        }

        /// <summary>
        /// Unlike the mapped path, a failed lookup here is not caught, so it ends the row in
        /// ParseTable's catch.
        /// </summary>
        private List<IClassView> GetClassesAcceptHistory(string[] namesForTable, DataRow row)
        {
            List<IClassView> classView = new List<IClassView>();

                foreach (string className in namesForTable)
                {
                    IClassView businessClassView = Model.GetClass(className);
                    if (!businessClassView.IsAbstract && businessClassView.SupportsHistory)
                    {
                                classView.Add(businessClassView);
                    }
                }
            

            return classView;
        }
    }
    #endregion

}
