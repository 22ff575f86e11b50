using System;
using System.Data;
using System.IO;
using System.Threading;
using DataExchange.Integration;
using DataExchange.Services;
using DataExchange.Types;
using Torretra.Core.Configuration;
using Torretra.Core.Services;
using Torretra.MWS.Common.Interfaces;
using Torretra.MWS.Common.Services.Interfaces;
using Torretra.MWS.Server.Core;
using Torretra.SAPIntegration.Interfaces;
using Xunit;

namespace DataExchange.Tests
{
    /// <summary>
    /// Starts the host once, as the example does, with the tests' configuration under config/.
    /// </summary>
    public class HostFixture : IDisposable
    {
        #region Constructors and Destructors

        public HostFixture()
        {
            Environment.CurrentDirectory = AppContext.BaseDirectory;
            Environment.SetEnvironmentVariable("DE_TEST_FOLDER", "/srv/de");
            ConfigTree.Load(Path.Combine("config", "host.xml"));

            ServiceManager services = ServiceManager.Services;
            services.AddService(new StringParserService());
            services.AddService(this.History);
            services.AddService(this.Ranges);
            services.AddService(this.StringResources);
            services.AddService(this.Mail);
            services.AddService(new SAPDataExchangeService());
            Global.Initialize();
            services.AddService(this.Service);
            services.AddService(this.RemoteService);

            // The service starts the engine 20 s after it is initialized.
            Assert.True(WaitFor(60, delegate
            {
                DataExchangeService engine = DataExchangeServiceProvider.GlobalDataExchangeService as DataExchangeService;
                return engine != null && !engine.Suspended;
            }));
        }

        public void Dispose()
        {
            ServiceManager.Services.UnloadServices();
        }

        #endregion

        #region Public Properties

        public TorretraDataExchangeService Service { get; } = new TorretraDataExchangeService();

        public TorretraRemoteDataExchangeService RemoteService { get; } = new TorretraRemoteDataExchangeService();

        public HistoryService History { get; } = new HistoryService();

        public RangeService Ranges { get; } = new RangeService();

        public StringResourceService StringResources { get; } = new StringResourceService();

        public MailService Mail { get; } = new MailService();

        #endregion

        #region Public Methods

        /// <summary>
        /// Keeps the packet for the task, runs it as the host does and gives its status.
        /// </summary>
        public TaskStatus Run(int taskID, DataSet packet)
        {
            string code = (string)this.RemoteService.GetTaskAttribute(taskID, "Code");
            Assert.True(this.RemoteService.StoreCustomDataForTask(code, packet, 0));
            this.RemoteService.DoTask(taskID);
            return this.RemoteService.GetTaskStatus(taskID);
        }

        /// <summary>
        /// Adds a table to the packet, with columns given as "name" or "name:Int32", and its rows;
        /// the rows are accepted, so later edits carry their states.
        /// </summary>
        public static DataTable AddTable(DataSet packet, string name, string columns, params object[][] rows)
        {
            DataTable table = packet.Tables.Add(name);
            foreach (string column in columns.Split(','))
            {
                string[] parts = column.Split(':');
                table.Columns.Add(parts[0], parts.Length > 1 ? Type.GetType("System." + parts[1]) : typeof(string));
            }

            foreach (object[] row in rows)
            {
                table.Rows.Add(row);
            }

            packet.AcceptChanges();
            return table;
        }

        /// <summary>
        /// True once the condition holds, false when it still fails after the given seconds.
        /// </summary>
        public static bool WaitFor(int seconds, Func<bool> condition)
        {
            DateTime limit = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > limit)
                {
                    return false;
                }

                Thread.Sleep(20);
            }

            return true;
        }

        #endregion
    }

    [CollectionDefinition("Host")]
    public class HostCollection : ICollectionFixture<HostFixture>
    {
    }
}
