// Stand-in for the host IDE's services (not the real library): data directory, message and exception logs, resource strings.
using System;
using System.Collections.Generic;

namespace RobotStudio.API.Internal
{
    public static class ApiConfiguration
    {
        public static string DataDirectory { get; set; } = AppContext.BaseDirectory;
    }
}

namespace DRAVEVIO.Robotics.RobotStudio.Diagnostics
{
    // Keeps logged exceptions in memory.
    public static class ApplicationLogger
    {
        private static readonly List<Exception> _exceptions = new List<Exception>();

        public static void LogException(Exception ex) => LogException(ex, false);

        public static void LogException(Exception ex, bool flag)
        {
            lock (_exceptions)
                _exceptions.Add(ex);
        }

        // Skips an exception whose type and message were already logged.
        public static void LogExceptionOnce(Exception ex, bool flag)
        {
            lock (_exceptions)
                if (!_exceptions.Exists(e => e.GetType() == ex.GetType() && e.Message == ex.Message))
                    _exceptions.Add(ex);
        }
    }
}

namespace DRAVEVIO.Robotics.RobotStudio
{
    using DRAVEVIO.Robotics.GenericInterfaces;
    using DRAVEVIO.Robotics.RobotStudio.SERVICES;

    // Keeps output messages in memory for tests.
    public static class Logger
    {
        private static readonly List<LogMessage> _messages = new List<LogMessage>();

        public static IReadOnlyList<LogMessage> Messages
        {
            get { lock (_messages) return _messages.ToArray(); }
        }

        public static void AddMessage(string text) => AddMessage(new LogMessage(text, LogMessageSeverity.Information));

        public static void AddMessage(LogMessage message)
        {
            lock (_messages)
                _messages.Add(message);
        }

        public static void Clear()
        {
            lock (_messages)
                _messages.Clear();
        }
    }
}

// LogMessage and LogMessageSeverity are used only by a file that also imports these two namespaces, so they live here.
namespace DRAVEVIO.Robotics.RobotStudio.SERVICES
{
    using DRAVEVIO.Robotics.GenericInterfaces;

    public class LogMessage
    {
        public LogMessage(string text, LogMessageSeverity severity) { Text = text; Severity = severity; }
        public string Text { get; }
        public LogMessageSeverity Severity { get; }
    }
}

namespace DRAVEVIO.Robotics.GenericInterfaces
{
    public enum LogMessageSeverity { Information, Error }
}

namespace RobotStudio.Resources
{
    public static class Strings
    {
        // {0} = routine, {1} = task.
        public static string RAPIDSymbolNotFound => "The routine '{0}' was not found in task '{1}'.";
    }
}
