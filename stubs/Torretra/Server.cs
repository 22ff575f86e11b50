// Stand-in for the host server (not available here): its global object, its data manager over the
// named SQL connections of the configuration, and its SQL data service. No SQL Server is here: the
// connections are opened for real and fail where no server answers, and the data service only
// prints and keeps the scripts it is given.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using Torretra.Core.Builders.Connection;
using Torretra.Core.Configuration;
using Torretra.Core.Logger;
using Torretra.Core.Services;
using Torretra.MWS.Common.Interfaces;
using Torretra.MWS.Common.RelationalModel.Interfaces;

namespace Torretra.MWS.Common.Interfaces
{
    public interface IDataManager
    {
        bool SafeMode { get; }

        object GetDataService(string assemblyName, string typeName, object owner);

        SqlConnection GetSQLConnectionByName(string connectionName);

        object GetScalarValueForConnection(string sql, string connectionName);

        void SetSafeMode(bool safeMode, object owner);
    }
}

namespace Torretra.MWS.Server.Core
{
    /// <summary>
    /// The host's global object: its model, logger, data manager and remote services.
    /// </summary>
    public class Global : IModelManagerOwner
    {
        #region Fields

        private static readonly Global instance = new Global();

        private static bool initialized;

        private readonly IDataManager dataManager = new DataManager();

        private IModel model;

        #endregion

        #region Public Properties

        /// <summary>
        /// The default logger.
        /// </summary>
        public static ILogger Log
        {
            get { return CLoggerManager.GetLogger(); }
        }

        /// <summary>
        /// A new, unopened connection to Connection_Default.
        /// </summary>
        public SqlConnection GlobalConnection
        {
            get { return new SqlConnection(ConnectionBuilder.GetConnectionBuilder("Connection_Default").BuildConnectionString()); }
        }

        public IDataManager DataManagerObject
        {
            get { return this.dataManager; }
        }

        #endregion

        #region Public Methods

        public static Global GetInstance()
        {
            return instance;
        }

        public static bool IsInitialized()
        {
            return initialized;
        }

        /// <summary>
        /// Host part: loads the model of the loaded configuration and marks the host initialized.
        /// </summary>
        public static void Initialize()
        {
            instance.model = new Model(ConfigTree.GetInstance().GetElement("Model"));
            initialized = true;
        }

        public object GetRemoteService(string serviceName)
        {
            return ServiceManager.Services.GetService(serviceName);
        }

        public IModel GetCurrentModel()
        {
            return this.model;
        }

        #endregion
    }

    /// <summary>
    /// Gives the host's data services and opened connections by the names of the configuration.
    /// </summary>
    public class DataManager : IDataManager
    {
        #region Fields

        private bool safeMode;

        #endregion

        #region IDataManager Members

        public bool SafeMode
        {
            get { return this.safeMode; }
        }

        public void SetSafeMode(bool safeMode, object owner)
        {
            this.safeMode = safeMode;
        }

        /// <summary>
        /// A new instance of the named type, found among the loaded assemblies; null when none has
        /// it.
        /// </summary>
        public object GetDataService(string assemblyName, string typeName, object owner)
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type type = assembly.GetType(typeName);
                if (type != null)
                {
                    return Activator.CreateInstance(type);
                }
            }

            return null;
        }

        /// <summary>
        /// A new, opened connection; it throws where no server answers.
        /// </summary>
        public SqlConnection GetSQLConnectionByName(string connectionName)
        {
            ConnectionBuilder builder = ConnectionBuilder.GetConnectionBuilder(connectionName);
            if (builder == null)
            {
                throw new ArgumentException(string.Format("Unknown connection [{0}]", connectionName));
            }

            SqlConnection connection = new SqlConnection(builder.BuildConnectionString());
            connection.Open();
            return connection;
        }

        public object GetScalarValueForConnection(string sql, string connectionName)
        {
            using (SqlConnection connection = this.GetSQLConnectionByName(connectionName))
            {
                using (SqlCommand command = new SqlCommand(sql, connection))
                {
                    return command.ExecuteScalar();
                }
            }
        }

        #endregion
    }
}

namespace Torretra.MWS.Server.Data
{
    /// <summary>
    /// Runs a script on the host's database. No SQL Server is here: it prints the script and keeps
    /// it, and gives back an empty DataSet.
    /// </summary>
    public class SqlDataService
    {
        #region Fields

        private static readonly List<string> executedScripts = new List<string>();

        private string script;

        #endregion

        #region Public Properties

        public bool UseTransaction { get; set; }

        /// <summary>
        /// The scripts that every instance was asked to run so far.
        /// </summary>
        public static string[] ExecutedScripts
        {
            get
            {
                lock (executedScripts)
                {
                    return executedScripts.ToArray();
                }
            }
        }

        #endregion

        #region Public Methods

        public void Initialize(string script)
        {
            this.script = script;
        }

        public DataSet GetData()
        {
            lock (executedScripts)
            {
                executedScripts.Add(this.script);
            }

            Console.WriteLine("SqlDataService script (transaction: {0}):{1}{2}", this.UseTransaction, Environment.NewLine, this.script);
            return new DataSet();
        }

        #endregion
    }
}
