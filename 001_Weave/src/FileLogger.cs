/*
 * Appends each message to the file as a timestamped line, using a lock so that calls on one
 * instance never write at the same time.
 */
namespace Weave;

public class FileLogger(string file) : ILogger
{
    private readonly Lock _lock = new();

    public void Send(string message)
    {
        lock (_lock)
            File.AppendAllText(file, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
    }

    public void Send(Exception e) => Send(e.ToString());
}
