namespace PellaDex.Setup.Infrastructure;

/// <summary>Appends "time LEVEL message" lines to a text file; a failure to write is ignored.</summary>
public sealed class FileLog : ILog
{
    private readonly string _path;
    private readonly object _gate = new();

    public FileLog(string path)
    {
        // Resolved once, so a later change of the current directory does not move the log.
        _path = Path.GetFullPath(path);
    }

    public void Info(string message) => Write("INFO", message);
    public void Warn(string message) => Write("WARN", message);
    public void Error(string message) => Write("ERROR", message);

    private void Write(string level, string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {message}{Environment.NewLine}";
        // Serializes writes from threads sharing this instance. Other instances and processes are
        // not covered.
        lock (_gate)
        {
            try
            {
                // Runs on every write, so a log folder deleted while setup runs is created again.
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                File.AppendAllText(_path, line);
            }
            // Logging must never break the setup.
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
}
