// Stand-in for the host's logger (Torritix.SupportAssist.Client.Logger): writes each line with
// its time, level and type to standard error.
using System;

namespace Torritix.SupportAssist.Client.Logger
{
    public interface ILogger
    {
        void Debug(string message);
        void Info(string message);
        void Warning(string message);
        void Error(string message);
    }

    public static class LogManager
    {
        public static ILogger GetLogger(Type type) => new ConsoleLogger(type.Name);

        private sealed class ConsoleLogger : ILogger
        {
            private readonly string typeName;

            public ConsoleLogger(string typeName) => this.typeName = typeName;

            public void Debug(string message) => Write("DEBUG", message);
            public void Info(string message) => Write("INFO", message);
            public void Warning(string message) => Write("WARN", message);
            public void Error(string message) => Write("ERROR", message);

            private void Write(string level, string message) => Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level} {typeName}: {message}");
        }
    }
}
