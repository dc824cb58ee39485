/*
 * Forwards messages and exceptions to the ILogger in App.Services, resolving and caching it on
 * first use; until then, string messages are dropped.
 */
namespace Weave;

public static class Logger
{
    private static ILogger? _logger;

    public static void Send(string message)
    {
        if (_logger == null)
            _logger = App.Services?.GetService(typeof(ILogger)) as ILogger;

        _logger?.Send(message);
    }

    public static void Send(Exception exception)
    {
        if (_logger == null)
            _logger = App.Services!.GetService(typeof(ILogger)) as ILogger;

        _logger?.Send(exception);
    }
}
