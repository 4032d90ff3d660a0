/*
 * Writes each message to the console at once and hands a copy to NLog on a thread-pool thread,
 * which appends it to a rolling UTF-8 file. LogMessage carries one received syslog line with its
 * sending host and time. The constructor installs one file target as NLog's global configuration,
 * so it must run before any log method, and a second Logger replaces that configuration. Each file
 * write is a separate work item, so file lines may land in a different order than the calls, while
 * console lines keep call order.
 */
using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;
using System;
using System.Text;
using System.Threading;

namespace SiemCorrelationEngine
{
    public class Logger
    {
        public Logger()
        {
            // The file is reopened for each write (KeepFileOpen false), rolls over once it passes
            // 10485760 bytes (10 × 1024 × 1024), and at most 10 archives are kept.
            m_target = new FileTarget();
            m_target.Layout = "${longdate} ${logger} ${message}";
            m_target.FileName = "logfile.txt";
            m_target.KeepFileOpen = false;
            m_target.Encoding = Encoding.UTF8;
            m_target.ArchiveAboveSize = 10485760;
            m_target.MaxArchiveFiles = 10;

            // With Debug as the minimum level, LogTrace still prints to the console but NLog drops
            // its file entry.
            SimpleConfigurator.ConfigureForTargetLogging(m_target, LogLevel.Debug);

            m_logger = LogManager.GetLogger("SiemCorrelationEngine");
        }

        public void LogDebug(string message)
        {
            // Console output is the bare message, without the timestamp and logger name the file
            // layout adds.
            Console.WriteLine(message);

            ThreadPool.QueueUserWorkItem((unused) =>
            {
                m_logger.Debug(message);
            });
        }

        public void LogError(string message)
        {
            Console.WriteLine(message);

            ThreadPool.QueueUserWorkItem((unused) =>
            {
                m_logger.Error(message);
            });
        }

        public void LogError(string message, Exception ex)
        {
            Console.WriteLine(message);

            ThreadPool.QueueUserWorkItem((unused) =>
            {
                m_logger.ErrorException(message, ex);
            });
        }

        public void LogFatal(string message)
        {
            Console.WriteLine(message);

            ThreadPool.QueueUserWorkItem((unused) =>
            {
                m_logger.Fatal(message);
            });
        }

        public void LogInfo(string message)
        {
            Console.WriteLine(message);

            ThreadPool.QueueUserWorkItem((unused) =>
            {
                m_logger.Info(message);
            });
        }

        public void LogTrace(string message)
        {
            Console.WriteLine(message);

            ThreadPool.QueueUserWorkItem((unused) =>
            {
                m_logger.Trace(message);
            });
        }

        private FileTarget m_target;
        private NLog.Logger m_logger;
    }

    /// <summary>
    /// SysLog message container.
    /// </summary>
    public class LogMessage
    {
        /// <summary>
        /// Time is what the login processors compare with DateTime.Now when aging stored messages.
        /// </summary>
        public LogMessage(string host, string message, DateTime time)
        {
            Host = host;
            Message = message;
            Time = time;
        }

        public string Message
        {
            set;
            get;
        }

        public string Host
        {
            set;
            get;
        }

        public DateTime Time
        {
            set;
            get;
        }
    }
}
