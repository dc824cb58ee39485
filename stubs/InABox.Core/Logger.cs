// Stand-in for InABox.Core's Logger (the InABox package is not served): appends each line,
// stamped with time, type and user, to a daily log file under the user's local application data.
namespace InABox.Core;

public enum LogType
{
    Info,
    Warning,
    Error
}

public static class Logger
{
    private static readonly object Gate = new();

    private static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "InABox", "Logs");

    public static void Send(LogType type, string user, string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {type,-11} {user} {message}";
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                File.AppendAllText(Path.Combine(Folder, $"{DateTime.Now:yyyy-MM-dd}.log"), line + Environment.NewLine);
            }
            catch (IOException)
            {
                Console.Error.WriteLine(line);
            }
        }
    }
}
