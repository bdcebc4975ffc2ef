// Stand-in for the host's logging services (Maps.Common.Services.Logging) and its performance log
// (Rendario.Applications.Common.Services.PerformanceLoggingService). Each entry is one line on standard
// error: originator, message, exception message. A performance log measures from Log(...) to Dispose().
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Maps.Common.Services.Logging;

namespace Maps.Common.Services.Logging
{
    public enum Originator
    {
        Perseus,
        PerseusPlugin
    }

    public enum LogTarget
    {
        All
    }

    public interface ILoggingService
    {
        void LogInfo(string message, Originator originator);
        void LogError(string message, Originator originator, Exception exception);
    }

    public interface IAdapterLoggingService
    {
        void LogTrace(string message, Originator originator);
        void LogError(string message, Originator originator, Exception exception, LogTarget target);
    }

    public class ConsoleLoggingService : ILoggingService, IAdapterLoggingService
    {
        public void LogInfo(string message, Originator originator)
        {
            Write(originator, message, null);
        }

        public void LogError(string message, Originator originator, Exception exception)
        {
            Write(originator, "ERROR " + message, exception);
        }

        public void LogTrace(string message, Originator originator)
        {
            Write(originator, message, null);
        }

        public void LogError(string message, Originator originator, Exception exception, LogTarget target)
        {
            LogError(message, originator, exception);
        }

        private static void Write(Originator originator, string message, Exception exception)
        {
            Console.Error.WriteLine(originator + ": " + message + (exception == null ? string.Empty : " (" + exception.Message + ")"));
        }
    }
}

namespace Rendario.Applications.Common.Services.PerformanceLoggingService
{
    public interface IPerformanceLog : IDisposable
    {
        IList<string> Parameter { set; }
        TimeSpan LogAsWarningWhenLongerThan { set; }
        bool LogOnlyWarning { set; }
    }

    public interface IPerformanceLoggingService
    {
        IPerformanceLog Log(string tag, Originator originator, params string[] parameters);
    }

    public class PerformanceLoggingService : IPerformanceLoggingService
    {
        public IPerformanceLog Log(string tag, Originator originator, params string[] parameters)
        {
            return new PerformanceLog(tag, originator, parameters);
        }

        private class PerformanceLog : IPerformanceLog
        {
            private readonly string tag;
            private readonly Originator originator;
            private readonly Stopwatch stopwatch = Stopwatch.StartNew();
            private TimeSpan warningThreshold = TimeSpan.Zero;
            private bool onlyWarning;
            private IList<string> parameters;

            public PerformanceLog(string tag, Originator originator, string[] parameters)
            {
                this.tag = tag;
                this.originator = originator;
                this.parameters = parameters;
            }

            public IList<string> Parameter { set { parameters = value; } }
            public TimeSpan LogAsWarningWhenLongerThan { set { warningThreshold = value; } }
            public bool LogOnlyWarning { set { onlyWarning = value; } }

            public void Dispose()
            {
                stopwatch.Stop();
                bool warning = warningThreshold > TimeSpan.Zero && stopwatch.Elapsed > warningThreshold;
                if (!onlyWarning || warning)
                {
                    Console.Error.WriteLine(originator + ": " + (warning ? "WARNING " : string.Empty) + "Performance " + tag + " ["
                        + string.Join(", ", parameters) + "] " + stopwatch.ElapsedMilliseconds + " ms");
                }
            }
        }
    }
}
