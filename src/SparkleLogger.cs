using NLog;

namespace home_file_manager;

/// <summary>
/// Writes the update library's messages to NLog.
/// </summary>
public class SparkleLogger : NetSparkleUpdater.Interfaces.ILogger
{
    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

    public void PrintMessage(string message, params object[] arguments)
    {
        _logger.ForInfoEvent().Message(message, arguments).Log();
    }
}
