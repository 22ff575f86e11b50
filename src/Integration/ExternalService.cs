/*
 * Gives the data-exchange engine access to host facilities: SQL connections, tables, scalar values
 * and stored procedures, app settings, string parsing, logging, safe mode, remoting channels, mail
 * and data-set export. Each facility is a virtual method, and GetService maps a string name plus a
 * positional argument array onto those same methods. Stored procedure calls run in two steps:
 * PrepareProcedureParameters merges the caller's parameters with those derived from the procedure,
 * then ExecuteDataset runs the command, optionally in a transaction. Most failures are logged and
 * turned into null, false or Guid.Empty results instead of being thrown.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;

using Torretra.Core.Builders.Connection;
using Torretra.Core.Configuration;
using Torretra.Core.Information;
using Torretra.Core.Logger;
using Torretra.Core.Services;
using Torretra.Helpers.Remoting;
using Torretra.MWS.Common.Interfaces;
using Torretra.MWS.Common.Services.Interfaces;
using Torretra.MWS.Server.Core;
using Torretra.SAPIntegration.Interfaces;

using DataExchange.Types;
using DataExchange.Interfaces;
using DataExchange.Root;

using System.Collections.Generic;

namespace DataExchange.Integration
{
    public class ExternalService : RemotingObject, IExternalService, DataExchange.Root.IServiceProvider
    {
        private class SqlParameterEqualityComparer : IEqualityComparer<string>
        {
            #region IEqualityComparer<string> Members

            public bool Equals(string x, string y)
            {
                return GetParameterName(x).Equals(GetParameterName(y));
            }

            public int GetHashCode(string obj)
            {
                // Null hashes to 0; any other name hashes by its normalized form, so names that
                // Equals treats as the same land in the same bucket.
                int hashCode = 0;

                if (obj != null)
                {
                    hashCode = GetParameterName(obj).GetHashCode();
                }

                return hashCode;
            }

            #endregion

            #region Private Methods

            private string GetParameterName(string param)
            {
                string parameterName = string.Empty;
                if(parameterName != null)
                {
                    parameterName = param.ToLower();
                    if (parameterName.Length > 0 && parameterName[0] != '@')
                    {
                        parameterName = "@" + parameterName;
                    }
                }
                return parameterName;
            }
            #endregion
        }

        #region Constructors and Destructors

        public ExternalService()
        {
                }

        #endregion

        #region Static Readonly Variables

        /// <summary>
        /// Shared by all instances; WriteToLog routes every log type to it.
        /// </summary>
        private static readonly ILogger logger = CLoggerManager.GetLogger();

        #endregion
        #region Constants

        /// <summary>
        /// Keys passed to the string resource service when composing error mails; the text itself
        /// comes from the resources.
        /// </summary>
        private const string m_sSubject = "110761";
        private const string m_sPart1 = "110762";
        private const string m_sPart2 = "110763";
        private const string m_sModule = "110764";
        private const string m_sMethod = "110765";
        private const string m_sLine = "110766";
        private const string m_sMessage = "101620";
        private const string m_sCallInfo = "101621";
        private const string m_sFileName = "250190";
	
        #endregion

        
        #region Private Properties

        /// <summary>
        /// Command timeout in seconds for every SqlCommand built here, read once from the
        /// DESQLCommandTimeout app setting with 600 as the default, then cached.
        /// </summary>
        private int SqlCommandTimeout
        {
            get
            {
                if (m_SqlCommandTimeout < 0)
                {
                    m_SqlCommandTimeout = SettingsParser.GetAppSetting<int>("DESQLCommandTimeout", 600);
                }

                return m_SqlCommandTimeout;
            }
        }
        /// <summary>
        /// -1 marks the timeout as not yet read; a negative configured value keeps the cache
        /// looking empty, so the setting is read again on each access.
        /// </summary>
        private int m_SqlCommandTimeout = -1;

        /// <summary>
        /// Looked up from the service manager on first use; if the lookup fails the field stays
        /// null and the lookup is repeated on the next access.
        /// </summary>
        private IStringResourceService StringResourceService
        {
            get
            {
                if (stringResourceService == null)
                {
                    stringResourceService = ServiceManager.Services.GetService(typeof(IStringResourceService)) as IStringResourceService;
                }
                return stringResourceService;
            }
        }
        /// <summary>
        /// Resolved in the same lazy, retry-on-null way as StringResourceService.
        /// </summary>
        private IMailService MailService
        {
            get
            {
                if (mailService == null)
                {
                    mailService = ServiceManager.Services.GetService(typeof(IMailService)) as IMailService;
                }
                return mailService;
            }
        }

        #endregion

        #region Private Fields

        private IStringResourceService stringResourceService;
        private IMailService mailService;
	
        #endregion

        /// <summary>
        /// Treats the mail's Subject and Body as format strings: the subject receives one localized
        /// string as {0}, the body eight as {0} to {7} in the order Part1, Part2, Message,
        /// CallInfo, Module, FileName, Method, Line. Nothing is sent when either the string
        /// resource service or the mail service cannot be resolved.
        /// </summary>
        private void SendMail(ErrorEmail mail)
        {
            if (StringResourceService != null)
            {
                string subject = string.Format(
                      mail.Subject
                    , StringResourceService.GetString(m_sSubject));
                string body = string.Format(
                          mail.Body
                        , StringResourceService.GetString(m_sPart1)
                        , StringResourceService.GetString(m_sPart2)
                        , StringResourceService.GetString(m_sMessage)
                        , StringResourceService.GetString(m_sCallInfo)
                        , StringResourceService.GetString(m_sModule)
                        , StringResourceService.GetString(m_sFileName)
                        , StringResourceService.GetString(m_sMethod)
                        , StringResourceService.GetString(m_sLine)
                        );
                if (MailService != null)
                {
                    MailService.SendMail(mail.To, body, subject);
                }
            }
        }

        #region IExternalService Members

        public virtual bool CosInstalled
        {
            get
            {
                return SystemInfo.CurrentInfo.CosInstalled;
            }
        }

        /// <summary>
        /// Parameters are rewritten before execution so the array holds exactly the procedure's
        /// declared inputs; if preparation fails, the caller's array is used unchanged.
        /// </summary>
        public virtual object ExecuteSqlProcedure(string procedureName, string connectionName, bool useTransaction, params SqlParameter[] param)
        {
            PrepareProcedureParameters(procedureName, connectionName, ref param);
            return ExecuteDataset(connectionName, CommandType.StoredProcedure, procedureName, useTransaction, param);
        }

        public virtual string GetAppSetting(string name)
        {
            return ConfigTree.AppSetting(name) as string;
        }

        public virtual SqlConnection GetSqlConnectionByName(string connectionName)
        {
            return GlobalDataManager.GetSQLConnectionByName(connectionName);
        }

        /// <summary>
        /// With no SQL given the whole table is read, e.g. tableName "Orders" gives "SELECT
        /// Orders.* FROM Orders (nolock)". Returns null when the named connection cannot be found
        /// or when loading throws; only the latter is logged, with table, connection and query.
        /// </summary>
        public virtual object GetSqlDataTable(string tableName, string sql, string connectionName)
        {
            DataTable dataTable = null;

            if (string.IsNullOrEmpty(sql))
            {
                sql = string.Format("SELECT {0}.* FROM {0} (nolock)", tableName);
            }

            try
            {
                using (SqlConnection connection = GetSqlConnectionByName(connectionName))
                {
                    if (connection != null)
                    {
                        using (SqlDataAdapter adapter = new SqlDataAdapter(sql, connection))
                        {
                            // Uses the configured timeout rather than the SqlCommand default.
                            adapter.SelectCommand.CommandTimeout = SqlCommandTimeout;
                            dataTable = new DataTable(tableName);
                            adapter.Fill(dataTable);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                dataTable = null;
                WriteToLog(ExternalLogType.ERROR, this, string.Format("Loading table [{0}] failed! Connection Name : [{2}]; Query : [{1}]", tableName, sql, connectionName));
                WriteToLog(ExternalLogType.EXCEPTION, this, exc);
            }
            return dataTable;
        }

        /// <summary>
        /// The script first goes through the global data-exchange service's PrepareSqlScript for
        /// that connection, and the prepared text is what the data manager runs.
        /// </summary>
        public virtual object GetSqlScalarValue(string sql, string connectionName)
        {
            return GlobalDataManager.GetScalarValueForConnection(DataExchangeServiceProvider.GlobalDataExchangeService.PrepareSqlScript(sql, connectionName), connectionName);
        }

        /// <summary>
        /// Returns the text unchanged when no StringParserService is registered.
        /// </summary>
        public virtual string ParseString(string text)
        {
            string result = text;
            StringParserService parserService = ServiceManager.Services.GetService(typeof(StringParserService)) as StringParserService;

            if (parserService != null)
            {
                result = parserService.Parse(result);
            }

            return result;
        }

        /// <summary>
        /// Reads and writes go straight to the data manager; the setter passes null as its second
        /// argument.
        /// </summary>
        public virtual bool SafeMode
        {
            get
            {
                return GlobalDataManager.SafeMode;

            }
            set
            {
                GlobalDataManager.SetSafeMode(value, null);
            }
        }

        /// <summary>
        /// Null data is ignored, as is any type value not listed. For EXCEPTION, data that is not
        /// an Exception reaches the logger as null; every other type logs data.ToString().
        /// </summary>
        public virtual void WriteToLog(ExternalLogType type, object sender, object data)
        {
            if (data != null)
            {
                switch (type)
                {
                    case ExternalLogType.ERROR:
                        logger.LogError(sender, data.ToString());
                        break;
                    case ExternalLogType.EXCEPTION:
                        logger.LogException(sender, (data as Exception), true);
                        break;
                    case ExternalLogType.INFO:
                        logger.LogInfo(sender, data.ToString());
                        break;
                    case ExternalLogType.MSG:
                        logger.LogMsg(sender, data.ToString());
                        break;
                    case ExternalLogType.WARN:
                        logger.LogWarn(sender, data.ToString());
                        break;
                }
            }
        }

        public virtual bool IsConfigurationListEnabled(string configListStr, string[] configurations)
        {
            return SystemInfo.CurrentInfo.IsConfigurationListEnabled(configListStr, configurations);
        }

        /// <summary>
        /// Any exception from channel creation or registration is swallowed, and Guid.Empty is
        /// returned in place of an identifier.
        /// </summary>
        public virtual Guid RegisterClientChannel(string name, string protocol)
        {
            Guid identifier = Guid.Empty;

            try
            {
                ClientChannelInfo clientChannelInfo = new ClientChannelInfo(name, protocol, null);
                identifier = RemotingHelper.Current.RegisterClientChannel(clientChannelInfo);
            }
            catch { }

            return identifier;
        }
        /// <summary>
        /// True only when the remoting helper returns a non-null result for the identifier;
        /// exceptions give false.
        /// </summary>
        public virtual bool UnRegisterClientChannel(Guid identifier)
        {
            bool result = false;

            try
            {
                result = (RemotingHelper.Current.UnRegisterClientChannel(identifier) != null);
            }
            catch { }

            return result;
        }

        /// <summary>
        /// Same contract as RegisterClientChannel, with a listening port added: failures yield
        /// Guid.Empty.
        /// </summary>
        public virtual Guid RegisterServerChannel(string name, string protocol, int port)
        {
            Guid identifier = Guid.Empty;

            try
            {
                ServerChannelInfo serverChannelInfo = new ServerChannelInfo(name, protocol, port, null);
                identifier = RemotingHelper.Current.RegisterServerChannel(serverChannelInfo);
            }
            catch { }

            return identifier;
        }
        public virtual bool UnRegisterServerChannel(Guid identifier)
        {
            bool result = false;

            try
            {
                result = (RemotingHelper.Current.UnRegisterServerChannel(identifier) != null);
            }
            catch { }

            return result;
        }

        /// <summary>
        /// A DataSet is handed to the SAP data-exchange service and its ExportDocument result
        /// returned; if that service is not registered, an error is logged and null returned. An
        /// ErrorEmail is mailed and gives null; any other object is ignored and gives null.
        /// </summary>
        public virtual object ExportData(object data)
        {
            object result = null;

            if (data is DataSet)
            {
                DataSet exportData = data as DataSet;
                ISAPDataExchangeService sapDataExchangeService = (ISAPDataExchangeService)ServiceManager.Services.GetService(typeof(ISAPDataExchangeService));

                if (sapDataExchangeService != null)
                {
                    result = sapDataExchangeService.ExportDocument(exportData);
                }
                else
                {
                    WriteToLog(ExternalLogType.ERROR, this, string.Format("Data Exchange service could not access service [{0}]", typeof(ISAPDataExchangeService)));
                }
            }
            else if (data is ErrorEmail)
            {
                SendMail((ErrorEmail)data);
            }

            return result;
        }

        #endregion

        #region Protected Properties

        /// <summary>
        /// Fetched from the Global singleton on every access rather than cached, so it always
        /// reflects the current data manager.
        /// </summary>
        protected virtual Torretra.MWS.Common.Interfaces.IDataManager GlobalDataManager
        {
            get
            {
                return Global.GetInstance().DataManagerObject;
            }
        }
        
        #endregion

        #region Protected Methods

        /// <summary>
        /// A null or empty name falls back to Connection_Default; null comes back when no
        /// connection builder exists for the name.
        /// </summary>
        protected virtual string GetSqlConnectionStringByName(string connectionName)
        {
            string connectionString = null;
            if (string.IsNullOrEmpty(connectionName))
            {
                connectionName = "Connection_Default";
            }

            ConnectionBuilder connBuilder = ConnectionBuilder.GetConnectionBuilder(connectionName);

            if (connBuilder != null)
            {
                connectionString = connBuilder.BuildConnectionString();
            }
            return connectionString;
        }

        protected virtual void PrepareProcedureParameters(string procedureName, string connectionName, ref SqlParameter[] param)
        {
            IDataExchangeService deServices = DataExchangeServiceProvider.GlobalDataExchangeService;

            if (deServices != null)
            {
                try
                {
                    List<SqlParameter> internalParam = new List<SqlParameter>();
                    Dictionary<string, SqlParameter> suppliedParams = new Dictionary<string, SqlParameter>(new SqlParameterEqualityComparer());

                    if (param != null && param.Length > 0)
                    {
                        foreach (SqlParameter item in param)
                        {
                            suppliedParams.Add(item.ParameterName, item);
                        }
                    }

                    using (SqlConnection conn = deServices.ExternalService.GetSqlConnectionByName(connectionName))
                    {
                        using (SqlCommand cmd = new SqlCommand(procedureName, conn))
                        {
                            cmd.CommandType = CommandType.StoredProcedure;
                            // DeriveParameters queries the server for the procedure's parameter
                            // list, so the connection must reach the database that holds the
                            // procedure.
                            SqlCommandBuilder.DeriveParameters(cmd);
                            // Starts at 1 because the first derived parameter of a stored
                            // procedure is its return value, which the caller never supplies.
                            for (int i = 1; i < cmd.Parameters.Count; i++)
                            {
                                SqlParameter parameter = cmd.Parameters[i];
                                SqlParameter tmpParameter = null;
                                if (suppliedParams.ContainsKey(parameter.ParameterName))
                                {
                                    tmpParameter = suppliedParams[parameter.ParameterName];
                                }
                                else
                                {
                                    // A clone is used because a SqlParameter can belong to only
                                    // one collection; the derived one stays in cmd's collection
                                    // and could not be added to the command ExecuteDataset builds.
                                    tmpParameter = (SqlParameter)((ICloneable)parameter).Clone();
                                    tmpParameter.Value = null;
                                }
                                internalParam.Add(tmpParameter);
                                
                            }
                        }
                    }

                    // A procedure with no inputs ends with param set to null, which ExecuteDataset
                    // treats as no parameters.
                    if (internalParam.Count > 0)
                    {
                        param = internalParam.ToArray();
                    }
                    else
                    {
                        param = null;
                    }
                }
                catch (Exception exc)
                {
                    deServices.DataExchangeLogger.LogError(this, string.Format("Exception during preparation of the procedure parameters. Procedure name: [{0}]", procedureName));
                    deServices.DataExchangeLogger.LogException(this, exc);
                }
            }
        }

        /// <summary>
        /// Runs the command through a data adapter and returns the filled DataSet. With
        /// useTransaction, a transaction is begun on the connection and committed only after Fill
        /// succeeds; any exception triggers a rollback attempt, with a rollback failure logged
        /// separately from the original error. Errors are not rethrown, and they are logged only
        /// when the data-exchange logger is available.
        /// </summary>
        protected DataSet ExecuteDataset(string connectionName, CommandType commandType, string commandText, bool useTransaction, params SqlParameter[] commandParameters)
        {
            DataSet dataSet = null;
            SqlTransaction sqlTransaction = null;

            try
            {
                using (SqlConnection conn = GetSqlConnectionByName(connectionName))
                {
                    using(SqlCommand cmd = new SqlCommand(commandText, conn))
                    {
                        cmd.CommandType = commandType;
                        cmd.CommandTimeout = SqlCommandTimeout;

                        if (commandParameters != null && commandParameters.Length > 0)
                        {
                            // The array's own parameter objects are attached, not copies, which is
                            // why the finally block below must release them.
                            cmd.Parameters.AddRange(commandParameters);
                        }
                        try
                        {
                            using (SqlDataAdapter adapter = new SqlDataAdapter(cmd))
                            {
                                if (useTransaction)
                                {
                                    sqlTransaction = conn.BeginTransaction();
                                    cmd.Transaction = sqlTransaction;
                                }

                                dataSet = new DataSet();
                                adapter.Fill(dataSet);

                                if (sqlTransaction != null)
                                {
                                    sqlTransaction.Commit();
                                }
                            }
                        }
                        finally
                        {
                            // Frees the caller's parameters for its next command.
                            cmd.Parameters.Clear();
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // rollback
                if (sqlTransaction != null)
                {
                    // Rollback can itself throw; catching it here lets the original execution
                    // error still be logged below.
                    try
                    {
                        sqlTransaction.Rollback();
                    }
                    catch (Exception excRollback)
                    {
                        if(DataExchangeServiceProvider.GlobalDataExchangeService.DataExchangeLogger != null)
                        {
                            DataExchangeServiceProvider.GlobalDataExchangeService.DataExchangeLogger.LogError(this, string.Format("SQL command rollback failed. Script : [{0}]", commandText));
                            DataExchangeServiceProvider.GlobalDataExchangeService.DataExchangeLogger.LogException(this, excRollback);
                        }
                    }
                }

                if(DataExchangeServiceProvider.GlobalDataExchangeService.DataExchangeLogger != null)
                {
                    DataExchangeServiceProvider.GlobalDataExchangeService.DataExchangeLogger.LogError(this, string.Format("SQL command execution failed. Script : [{0}]", commandText));
                    DataExchangeServiceProvider.GlobalDataExchangeService.DataExchangeLogger.LogException(this, exc);
                }
            }
            return dataSet;
        }

        #endregion

        /// <summary>
        /// Name-based entry point: name has the form IExternalService.&lt;member&gt;, arguments are
        /// positional, and serviceType is not read. Each case checks count and type before use; an
        /// optional argument that is missing or of the wrong type falls back to null or false,
        /// while a bad required argument makes the call return null without invoking anything.
        /// Unknown names also return null, as do calls to void members.
        /// </summary>
        public virtual object GetService(string name, string serviceType, params object[] arguments)
        {
            object result = null;

            switch (name)
            {
                #region IExternalService.ExecuteSqlProcedure

                case "IExternalService.ExecuteSqlProcedure":

                    // Only the procedure name is required; connection name, transaction flag and
                    // SqlParameter[] are optional positions 1 to 3.
                    if (arguments != null)
                    {
                        if (arguments.Length > 0 && arguments[0] is string)
                        {
                            string procedureName = (string)arguments[0];
                            string connectionName = null;
                            bool useTransaction = false;
                            SqlParameter[] param = null;

                            if (arguments.Length > 1 && arguments[1] is string)
                            {
                                connectionName = (string)arguments[1];
                            }

                            if (arguments.Length > 2 && arguments[2] is bool)
                            {
                                useTransaction = (bool)arguments[2];
                            }

                            if (arguments.Length > 3 && arguments[3] is SqlParameter[])
                            {
                                param = (SqlParameter[])arguments[3];
                            }

                            result = ExecuteSqlProcedure(procedureName, connectionName, useTransaction, param);
                        }
                    }

                    break;

                #endregion
                #region IExternalService.get/set_CosInstalled

                case "IExternalService.get_CosInstalled":

                    result = this.CosInstalled;
                    break;

                #endregion
                #region IExternalService.get/set_SafeMode

                case "IExternalService.get_SafeMode":

                    result = SafeMode;

                    break;

                #endregion
                #region IExternalService.GetAppSetting

                case "IExternalService.GetAppSetting":

                    if (arguments != null && arguments.Length > 0 && arguments[0] is string)
                    {
                        string settingName = (string)arguments[0];

                        result = this.GetAppSetting(settingName);
                    }

                    break;

                #endregion
                #region IExternalService.GetSqlConnectionByName

                case "IExternalService.GetSqlConnectionByName":

                    string sqlConnectionName = null;

                    if (arguments != null && arguments.Length > 0 && arguments[0] is string)
                    {
                        sqlConnectionName = (string)arguments[0];
                    }

                    // Runs even without a usable argument, passing a null name.
                    result = GetSqlConnectionByName(sqlConnectionName);

                    break;

                #endregion
                #region IExternalService.GetSqlConnectionStringByName

                case "IExternalService.GetSqlConnectionStringByName":

                    string connectionStringName = null;

                    if (arguments != null && arguments.Length > 0 && arguments[0] is string)
                    {
                        connectionStringName = (string)arguments[0];
                    }

                    // The target is protected, so outside callers reach it through this case; a
                    // null name selects Connection_Default.
                    result = GetSqlConnectionStringByName(connectionStringName);

                    break;

                #endregion
                #region IExternalService.GetSqlDataTable

                case "IExternalService.GetSqlDataTable":

                    // tableName is required; sql and connection name are optional, and a null sql
                    // selects the whole table.
                    if (arguments != null && arguments.Length > 0 && arguments[0] is string)
                    {
                        string tableName = (string)arguments[0];
                        string sql = null;
                        string connectionName = null;

                        if (arguments.Length > 1 && arguments[1] is string)
                        {
                            sql = (string)arguments[1];
                        }

                        if (arguments.Length > 2 && arguments[2] is string)
                        {
                            connectionName = (string)arguments[2];
                        }

                        result = GetSqlDataTable(tableName, sql, connectionName);
                    }

                    break;

                #endregion
                #region IExternalService.GetSqlScalarValue

                case "IExternalService.GetSqlScalarValue":

                    if (arguments != null && arguments.Length > 0 && arguments[0] is string)
                    {
                        string sql = (string)arguments[0];
                        string connectionName = null;

                        if (arguments.Length > 1 && arguments[1] is string)
                        {
                            connectionName = (string)arguments[1];
                        }

                        result = GetSqlScalarValue(sql, connectionName);
                    }

                    break;

                #endregion
                #region IExternalService.ParseString

                case "IExternalService.ParseString":

                    if (arguments != null && arguments.Length > 0 && arguments[0] is string)
                    {
                        string text = (string)arguments[0];

                        result = ParseString(text);
                    }

                    break;

                #endregion
                #region IExternalService.set_SafeMode

                case "IExternalService.set_SafeMode":

                    if (arguments != null && arguments.Length > 0 && arguments[0] is bool)
                    {
                        bool safeMode = (bool)arguments[0];

                        SafeMode = safeMode;
                    }

                    break;

                #endregion
                #region IExternalService.WriteToLog

                case "IExternalService.WriteToLog":

                    // The log type must arrive as a boxed int, which is then cast to
                    // ExternalLogType; a boxed ExternalLogType value does not pass the int check.
                    if (arguments != null && arguments.Length > 2 && arguments[0] is int)
                    {
                        ExternalLogType type = (ExternalLogType)arguments[0];

                        object sender = arguments[1];
                        object data = arguments[2];

                        WriteToLog(type, sender, data);

                    }

                    break;

                #endregion
                #region IExternalService.IsConfigurationListEnabled

                case "IExternalService.IsConfigurationListEnabled":

                    string configListStr = null;
                    string[] configurations = null;

                    // Position 0 is converted with ToString and position 1 cast to string[]; with
                    // no arguments both stay null.
                    if (arguments != null && arguments.Length > 0)
                    {
                        configListStr = arguments[0].ToString();

                        if (arguments.Length > 1)
                        {
                            configurations = (string[])arguments[1];
                        }
                    }

                    result = IsConfigurationListEnabled(configListStr, configurations);

                    break;

                #endregion
                #region IExternalService.RegisterClientChannel

                case "IExternalService.RegisterClientChannel":

                    if (arguments != null && arguments.Length > 1 && arguments[0] is string && arguments[1] is string)
                    {
                        string channelName = (string)arguments[0];
                        string protocol = (string)arguments[1];

                        result = RegisterClientChannel(channelName, protocol);
                    }

                    break;

                #endregion
                #region IExternalService.UnRegisterClientChannel

                case "IExternalService.UnRegisterClientChannel":

                    if (arguments != null && arguments.Length > 0 && arguments[0] is Guid)
                    {
                        Guid identifier = (Guid)arguments[0];

                        result = UnRegisterClientChannel(identifier);
                    }

                    break;

                #endregion
                #region IExternalService.RegisterServerChannel

                case "IExternalService.RegisterServerChannel":

                    // Requires name, protocol and an int port; otherwise nothing is registered and
                    // the result stays null.
                    if (arguments != null && arguments.Length > 2 && arguments[0] is string && arguments[1] is string && arguments[2] is int)
                    {
                        string channelName = (string)arguments[0];
                        string protocol = (string)arguments[1];
                        int port = (int)arguments[2];

                        result = RegisterServerChannel(channelName, protocol, port);
                   
                    }

                    break;

                #endregion
                #region IExternalService.UnRegisterServerChannel

                case "IExternalService.UnRegisterServerChannel":

                    if (arguments != null && arguments.Length > 0 && arguments[0] is Guid)
                    {
                        Guid identifier = (Guid)arguments[0];

                        result = UnRegisterServerChannel(identifier);
                    }

                    break;

                #endregion
                #region IExternalService.ExportData

                case "IExternalService.ExportData":
                    // A null payload is rejected here, so ExportData always receives an object.
                    if (arguments != null && arguments.Length > 0 && arguments[0] != null)
                    {
                        object data = arguments[0];

                        result = ExportData(data);
                    }
                    break;

                #endregion
                default:
                    break;
            }

            return result;
        }
    }
}
