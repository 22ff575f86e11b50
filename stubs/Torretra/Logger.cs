// Stand-in for the host server (not available here): its loggers, which write one line per entry
// on standard output.
using System;
using System.Collections.Generic;

namespace Torretra.Core.Logger
{
    public interface ILogger
    {
        void LogInfo(object sender, string text);

        void LogWarn(object sender, string text);

        void LogError(object sender, string text);

        void LogMsg(object sender, string text);

        void LogException(object sender, Exception exception, bool logStackTrace);
    }

    /// <summary>
    /// Gives one logger per name.
    /// </summary>
    public static class CLoggerManager
    {
        #region Fields

        private static readonly Dictionary<string, ConsoleLogger> loggers = new Dictionary<string, ConsoleLogger>();

        #endregion

        #region Public Methods

        public static ILogger GetLogger()
        {
            return GetLogger("Default");
        }

        public static ILogger GetLogger(string name)
        {
            lock (loggers)
            {
                ConsoleLogger logger;
                if (!loggers.TryGetValue(name, out logger))
                {
                    logger = new ConsoleLogger(name);
                    loggers.Add(name, logger);
                }

                return logger;
            }
        }

        #endregion
    }

    /// <summary>
    /// Writes each entry as "LEVEL [logger] SenderType: text" and keeps the lines it wrote.
    /// </summary>
    public class ConsoleLogger : ILogger
    {
        #region Fields

        private readonly string name;

        private readonly List<string> entries = new List<string>();

        #endregion

        #region Constructors and Destructors

        public ConsoleLogger(string name)
        {
            this.name = name;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// The lines written so far.
        /// </summary>
        public string[] Entries
        {
            get
            {
                lock (this.entries)
                {
                    return this.entries.ToArray();
                }
            }
        }

        #endregion

        #region ILogger Members

        public void LogInfo(object sender, string text)
        {
            this.Write("INFO", sender, text);
        }

        public void LogWarn(object sender, string text)
        {
            this.Write("WARN", sender, text);
        }

        public void LogError(object sender, string text)
        {
            this.Write("ERROR", sender, text);
        }

        public void LogMsg(object sender, string text)
        {
            this.Write("MSG", sender, text);
        }

        /// <summary>
        /// Writes the exception's message alone, whatever logStackTrace says.
        /// </summary>
        public void LogException(object sender, Exception exception, bool logStackTrace)
        {
            this.Write("EXCEPTION", sender, exception == null ? null : exception.Message);
        }

        #endregion

        #region Private Methods

        private void Write(string level, object sender, string text)
        {
            string line = string.Format("{0} [{1}] {2}: {3}", level, this.name, sender == null ? null : sender.GetType().Name, text);
            lock (this.entries)
            {
                this.entries.Add(line);
            }

            Console.WriteLine(line);
        }

        #endregion
    }
}
