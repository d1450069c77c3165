using Serilog.Core;
using Serilog.Events;

namespace KSeFConsole.Helpers
{
    /// <summary>
    /// The minimum log level; `login -log` lowers it to Information and adds the file sink.
    /// </summary>
    public static class AppLogging
    {
        public static LoggingLevelSwitch LevelSwitch { get; } = new(LogEventLevel.Warning);
    }
}
