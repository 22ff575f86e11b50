/*
 * Adapts the data exchange logging pipeline to an ILogger. Each entry that the base class's
 * ShouldLog accepts is forwarded, by its log type, to the matching logger method.
 */
using System;
using DataExchange.Interfaces;
using DataExchange.Types;
using Torretra.Core.Logger;

namespace DataExchange.Logger
{
    public class TorretraLogListener : BaseLogListener
    {

        private readonly ILogger logger;

        /// <summary>
        /// Constructs listener that redirects logs to passed external logger.
        /// </summary>
        /// <param name="externalLogger">External logger to be used.
        /// </param>
        public TorretraLogListener(ILogger externalLogger)
        {
            // The logger is stored as given, and every forwarded entry calls it.
            this.logger = externalLogger;
        }

        public override void LogEvent(ILogData logData)
        {
            if (ShouldLog(logData))
            {
                this.LogToExternalLogger(logData);
            }
        }

        /// <summary>
        /// Needs no setup; the logger comes in through the constructor.
        /// </summary>
        public override void Initialize()
        {
        }


        /// <summary>
        /// Direct handling of logging in assemblies' loggers.
        /// </summary>
        /// <param name="logData"></param>
        private void LogToExternalLogger(ILogData logData)
        {
            // Information, Error and Warning pass the source object and message. Exception passes
            // the exception object instead of the message, with true as the third argument. Any
            // other type is dropped.
            switch (logData.LogType)
            {
                case DataExchangeLogType.Information:
                    this.logger.LogInfo(logData.SourceObject, logData.Message);
                    break;
                case DataExchangeLogType.Error:
                    this.logger.LogError(logData.SourceObject, logData.Message);
                    break;
                case DataExchangeLogType.Warning:
                    this.logger.LogWarn(logData.SourceObject, logData.Message);
                    break;
                case DataExchangeLogType.Exception:
                    this.logger.LogException(logData.SourceObject, logData.Exception, true);
                    break;
                default:
                    break;
            }
        }
    }
}
