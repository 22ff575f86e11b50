// The host's part: loads the host configuration, registers the host services, starts the two data
// exchange services and runs each task given on the command line with its packet.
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

namespace DataExchange.Example
{
    public static class Program
    {
        #region Constants

        /// <summary>
        /// The service starts the engine 20 s after it is initialized; this is how long the host waits.
        /// </summary>
        private const int StartTimeoutSeconds = 60;

        #endregion

        #region Public Methods

        /// <summary>
        /// Arguments: the host configuration file, then pairs of a task id and a packet file.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: Example <host configuration> [<task id> <packet file>]...");
                return 1;
            }

            ConfigTree.Load(args[0]);
            ServiceManager services = ServiceManager.Services;
            services.AddService(new StringParserService());
            services.AddService(new HistoryService());
            services.AddService(new RangeService());
            services.AddService(new StringResourceService());
            services.AddService(new MailService());
            services.AddService(new SAPDataExchangeService());
            Global.Initialize();

            TorretraRemoteDataExchangeService remoteService = new TorretraRemoteDataExchangeService();
            services.AddService(new TorretraDataExchangeService());
            services.AddService(remoteService);

            Console.WriteLine("Waiting for the data exchange engine to start...");
            if (!WaitForEngine())
            {
                Console.WriteLine("The data exchange engine did not start within {0} s.", StartTimeoutSeconds);
                services.UnloadServices();
                return 1;
            }

            for (int i = 1; i + 1 < args.Length; i += 2)
            {
                RunTask(remoteService, args[i], args[i + 1]);
            }

            services.UnloadServices();
            return 0;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// True once the engine is the global service and has resumed the data exchange.
        /// </summary>
        private static bool WaitForEngine()
        {
            DateTime limit = DateTime.Now.AddSeconds(StartTimeoutSeconds);
            while (DateTime.Now < limit)
            {
                DataExchangeService engine = DataExchangeServiceProvider.GlobalDataExchangeService as DataExchangeService;
                if (engine != null && !engine.Suspended)
                {
                    return true;
                }

                Thread.Sleep(200);
            }

            return false;
        }

        /// <summary>
        /// Keeps the packet for the task, runs it and prints its status; a wrong argument prints one
        /// line.
        /// </summary>
        private static void RunTask(TorretraRemoteDataExchangeService remoteService, string taskArgument, string packetFile)
        {
            int taskID;
            if (!int.TryParse(taskArgument, out taskID))
            {
                Console.WriteLine("Not a task id: {0}", taskArgument);
                return;
            }

            string taskCode = remoteService.GetTaskAttribute(taskID, "Code") as string;
            if (taskCode == null)
            {
                Console.WriteLine("Unknown task: {0}", taskID);
                return;
            }

            if (!File.Exists(packetFile))
            {
                Console.WriteLine("No such file: {0}", packetFile);
                return;
            }

            DataSet packet = new DataSet();
            packet.ReadXml(packetFile);
            remoteService.StoreCustomDataForTask(taskCode, packet, 0);
            remoteService.DoTask(taskID);
            Console.WriteLine("Task {0} ({1}): {2}", taskID, taskCode, remoteService.GetTaskStatus(taskID));
        }

        #endregion
    }
}
