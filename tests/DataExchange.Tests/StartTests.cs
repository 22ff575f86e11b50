/*
 * Tests of a started data-exchange host, run as xUnit facts that share one HostFixture through the
 * "Host" collection, so every test sees the same engine, task manager and global registries. They
 * cover start-up wiring (global service, table connections, housekeeping conditions, commit
 * handlers), the host facade for sites, suspension and custom data, task routing both locally and
 * through an extension service, and the forwarding of log entries to an ILogger. Tests that change
 * shared state undo it in finally blocks, so that the rest of the collection still finds the host
 * as it was started.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using DataExchange.Data.History;
using DataExchange.Data.LockedObjectsRemainder;
using DataExchange.Data.Ranges;
using DataExchange.Integration;
using DataExchange.Interfaces;
using DataExchange.Logger;
using DataExchange.Services;
using DataExchange.Sheduler;
using DataExchange.Sheduler.Builders;
using DataExchange.Types;
using Torretra.Core.Information;
using Torretra.Core.Logger;
using Torretra.Core.Services;
using Xunit;

namespace DataExchange.Tests
{
    /// <summary>
    /// The start, the host service facade, task routing and log forwarding.
    /// </summary>
    [Collection("Host")]
    public class StartTests
    {
        /// <summary>
        /// Shared fixture giving access to the started Service and its RemoteService; xUnit injects
        /// the same instance into every test of the collection.
        /// </summary>
        private readonly HostFixture host;

        public StartTests(HostFixture host)
        {
            this.host = host;
        }

        #region Start

        [Fact]
        public void StartMakesTheEngineGlobalAndRegistersTablesAndHouseKeeping()
        {
            // Same checks that start-up published this host's own task manager globally, not
            // another instance.
            Assert.Same(DataExchangeServiceProvider.GlobalDataExchangeService.TaskManager, this.host.Service.TaskManager);

            // GetInstance returns one process-wide scheduler, so the table-to-connection map
            // asserted below is the one start-up filled.
            PacketsSheduler sheduler = PacketsSheduler.GetInstance();
            Assert.Equal("Connection_HOS", sheduler.GetTableConnection("plu00"));
            Assert.Equal("Connection_COS", sheduler.GetTableConnection("dep00"));

            // A repeated ID keeps its last value, parsed like the first.
            Hashtable values = ((HouseKeepingManager)this.host.Service.HouseKeepingManager).GetCondition("Packets");
            Assert.Equal("/srv/de/packets", values["Folder"]);
            Assert.Equal("/srv/de", values["Days"]);
        }

        [Fact]
        public void EachDataProviderHasTheThreeHandlers()
        {
            IDataManager dataManager = this.host.Service.DataManager;
            // Exactly two providers are expected from the configuration the fixture loads.
            Assert.Equal(2, dataManager.DataProviders.Length);
            foreach (string name in dataManager.DataProviders)
            {
                object provider = dataManager.GetDataProvider(name);
                // GetField on the runtime type with NonPublic does not see private fields declared
                // in a base class, so if the event field is renamed or moved, field is null and
                // the test fails with a NullReferenceException rather than an assertion message.
                FieldInfo field = provider.GetType().GetField("AfterCommitData", BindingFlags.Instance | BindingFlags.NonPublic);
                List<Type> handlers = new List<Type>();
                // The invocation list keeps subscription order, so the comparison below also
                // checks the order in which the handlers were attached.
                foreach (Delegate handler in ((Delegate)field.GetValue(provider)).GetInvocationList())
                {
                    // Target is the object the handler method runs on; its type identifies the
                    // subscriber.
                    handlers.Add(handler.Target.GetType());
                }

                Assert.Equal(new[] { typeof(HistoryProvider), typeof(RangesProvider), typeof(LockedObjectsRemainder) }, handlers);
            }
        }

        [Fact]
        public void EngineLogReachesTheDELogger()
        {
            this.host.Run(4, new DataSet());

            // The cast assumes the "DELogger" name is configured with a ConsoleLogger that keeps
            // its entries.
            ConsoleLogger logger = (ConsoleLogger)CLoggerManager.GetLogger("DELogger");
            // The text is matched whole, so level, bracketed logger name, sender and task code
            // must all appear exactly as written.
            Assert.Contains("INFO [DELogger] DataExchangeTask: Task 4 (Orders) finished", logger.Entries);
        }

        [Fact]
        public void LeafBuildersGivenSubItemsThrow()
        {
            // Any non-empty sub-item list will do, since both builders are leaves.
            ArrayList subItems = new ArrayList { new DEHouseKeepingBuilder() };

            // Assert.Throws needs exactly ApplicationException, so a null-argument error from the
            // null parameters would fail the test.
            Assert.Throws<ApplicationException>(() => new DEHouseKeepingBuilder().BuildObject(null, subItems, null));
            Assert.Throws<ApplicationException>(() => new DELabeledTableBuilder().BuildObject(null, subItems, null));
        }

        #endregion

        #region Host service facade

        [Fact]
        public void RegisteredSiteIsFoundByCodeByIDAndForItsConnection()
        {
            // A fresh Guid keeps this registration apart from anything other tests in the shared
            // host registered.
            Guid site = Guid.NewGuid();
            this.host.Service.RegisterSite(site, "S42");
            int id = this.host.Service.GetSiteID(site);

            Assert.Equal(site, this.host.Service.GetSiteIdentifierByCode("S42"));
            Assert.Equal(site, this.host.Service.GetSiteIdentifierByID(id));
            // A site known to the host still gets -1 for a connection it was not registered for.
            Assert.Equal(-1, this.host.Service.GetSiteID(site, "Connection_HOS"));
            this.host.Service.RegisterSiteForConnection(site, "Connection_HOS");
            // Once registered for the connection, the same ID as the global lookup is returned.
            Assert.Equal(id, this.host.Service.GetSiteID(site, "Connection_HOS"));
        }

        [Fact]
        public void SuspendedEngineRunsNoTaskUntilResumed()
        {
            // The finally block resumes the engine even if an assertion fails, because every later
            // test needs it running.
            this.host.Service.SuspendDataExchange();
            try
            {
                this.host.RemoteService.DoTask(6);
                // While suspended, the task is accepted but stays Waiting.
                Assert.Equal(TaskStatus.Waiting, this.host.RemoteService.GetTaskStatus(6));
            }
            finally
            {
                this.host.Service.ResumeDataExchange();
            }

            this.host.RemoteService.DoTask(6);
            // Checked straight after DoTask with no wait, so the task has already finished by the
            // time the call returns.
            Assert.Equal(TaskStatus.Finished, this.host.RemoteService.GetTaskStatus(6));
        }

        [Fact]
        public void DataForAnUnknownTaskCodeIsRefused()
        {
            // An unknown task code yields false rather than an exception.
            Assert.False(this.host.Service.StoreCustomDataForTask("NoSuchTask", new DataSet(), 0));
        }

        #endregion

        #region Task routing

        [Fact]
        public void LocalRoutingRunsTasksAndReadsTheirAttributes()
        {
            TorretraRemoteDataExchangeService remote = this.host.RemoteService;
            Assert.Equal(TaskStatus.Finished, this.host.Run(4, new DataSet()));
            Assert.Equal("Orders", remote.GetTaskAttribute(4, "Code"));
            // An unknown property name gives null rather than throwing.
            Assert.Null(remote.GetTaskAttribute(4, "NoSuchProperty"));

            DataSet info = new DataSet("Info");
            remote.SetTaskAdditionalInfo(4, info);
            // Same shows the DataSet is kept by reference.
            Assert.Same(info, remote.GetTaskAdditionalInfo(4));
            Assert.True(remote.SetTaskSpecificData(4, new Hashtable { { "Key", 1 } }));
        }

        [Fact]
        public void UnknownTaskGivesTheDefaults()
        {
            TorretraRemoteDataExchangeService remote = this.host.RemoteService;
            Assert.Null(remote.GetTaskAdditionalInfo(99));
            Assert.Null(remote.GetTaskAttribute(99, "Code"));
            Assert.Equal(TaskStatus.Unknow, remote.GetTaskStatus(99));
            Assert.False(remote.SetTaskSpecificData(99, new Hashtable()));
            // For an unknown task the answer is the flag passed in: true here, false on the next
            // line.
            Assert.True(remote.IsTaskInProcess(99, true));
            Assert.False(remote.IsTaskInProcess(99, false));
        }

        [Fact]
        public void RemoteRoutingGoesThroughTheExtensionService()
        {
            // A separate instance, so the host's own remote service is not reinitialised.
            TorretraRemoteDataExchangeService remote = new TorretraRemoteDataExchangeService();
            // Without this configuration entry the new instance has no local engine to use; the
            // entry is added back in finally for the other tests.
            SystemInfo.CurrentInfo.Configurations.Remove("Configuration_DE");
            try
            {
                remote.InitializeService();
            }
            finally
            {
                SystemInfo.CurrentInfo.Configurations.Add("Configuration_DE");
            }

            // No extension service: the defaults.
            Assert.False(remote.StoreCustomDataForTask("Orders", new DataSet(), 0));
            Assert.Null(remote.GetTaskAttribute(4, "Code"));
            Assert.Equal(TaskStatus.Unknow, remote.GetTaskStatus(4));
            // Unlike the local case, the flag is not echoed back when no extension service is
            // present.
            Assert.False(remote.IsTaskInProcess(99, true));
            // Guid.Empty means no schedule was started.
            Assert.Equal(Guid.Empty, remote.RunTaskSchedule(new TaskSchedule(4)));

            // The extension wraps the host's remote service, so routed calls reach the running
            // engine.
            DataExchangeExtensionService extension = new DataExchangeExtensionService(this.host.RemoteService);
            // Registered globally, hence removed in finally.
            ServiceManager.Services.AddService(extension);
            try
            {
                Assert.True(remote.StoreCustomDataForTask("Orders", new DataSet(), 0));
                Assert.Equal("Orders", remote.GetTaskAttribute(4, "Code"));
                Assert.True(remote.IsTaskInProcess(99, true));
            }
            finally
            {
                ServiceManager.Services.RemoveService(extension);
            }
        }

        [Fact]
        public void ScheduleRunsItsTasksAndReportsTheirStatus()
        {
            TorretraRemoteDataExchangeService remote = this.host.RemoteService;
            Guid schedule = remote.RunTaskSchedule(new TaskSchedule(4, 5));

            // WaitFor returns false if the schedule has not cleared within its limit, failing the
            // test instead of hanging.
            Assert.True(HostFixture.WaitFor(10, () => remote.CurrentTaskSchedule == null));
            // The status table is keyed by task number with TaskStatus values.
            Hashtable status = remote.GetTaskScheduleStatus(schedule);
            Assert.Equal(TaskStatus.Finished, status[4]);
            Assert.Equal(TaskStatus.Finished, status[5]);
        }

        #endregion

        #region Log forwarding

        [Fact]
        public void ListenerPassesEachEntryAtItsLevel()
        {
            RecordingLogger logger = new RecordingLogger();
            TorretraLogListener listener = new TorretraLogListener(logger);
            Exception exception = new InvalidOperationException("failed");

            listener.LogEvent(new LogData(DataExchangeLogType.Information, this, "information", null));
            listener.LogEvent(new LogData(DataExchangeLogType.Warning, this, "warning", null));
            listener.LogEvent(new LogData(DataExchangeLogType.Error, this, "error", null));
            listener.LogEvent(new LogData(DataExchangeLogType.Exception, this, "exception", exception));
            // A null entry must be ignored: it adds nothing and does not throw.
            listener.LogEvent(null);

            // The exception entry carries the exception's message, not the LogData text.
            Assert.Equal(new[] { "Info information", "Warn warning", "Error error", "Exception failed" }, logger.Entries);
            Assert.Same(exception, logger.Exception);
        }

        /// <summary>
        /// Keeps each entry as "Level text".
        /// </summary>
        private class RecordingLogger : ILogger
        {
            /// <summary>
            /// Entries in call order, so tests can compare whole sequences.
            /// </summary>
            public List<string> Entries { get; } = new List<string>();

            /// <summary>
            /// Holds only the most recent exception passed in.
            /// </summary>
            public Exception Exception { get; private set; }

            public void LogInfo(object sender, string text)
            {
                this.Entries.Add("Info " + text);
            }

            public void LogWarn(object sender, string text)
            {
                this.Entries.Add("Warn " + text);
            }

            public void LogError(object sender, string text)
            {
                this.Entries.Add("Error " + text);
            }

            public void LogMsg(object sender, string text)
            {
                // No "Msg" entry is expected, so the listener never routes these four log types
                // here.
                this.Entries.Add("Msg " + text);
            }

            public void LogException(object sender, Exception exception, bool logStackTrace)
            {
                this.Exception = exception;
                // Reads Message directly, so a null exception would throw here.
                this.Entries.Add("Exception " + exception.Message);
            }
        }

        #endregion
    }
}
