/*
 * Appends service log lines to a daily file and exposes that file as a
 * Microsoft.Extensions.Logging provider. Each logger formats its entry and hands it to
 * ServiceFileLog.Write, which serializes writes in the process through one lock.
 */
using Microsoft.Extensions.Logging;

internal static class ServiceFileLog
{
    private static readonly object Gate = new();
    /// <summary>
    /// KIOSKHELPER_LOG_DIR overrides the common application data folder, and it is read again on
    /// each access.
    /// </summary>
    internal static string DirectoryPath => Environment.GetEnvironmentVariable("KIOSKHELPER_LOG_DIR")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "KioskHelperService", "Logs");

    internal static void Write(string level, string category, string message)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(DirectoryPath);
                // The file name uses the UTC date, while each line carries a local timestamp with
                // its offset.
                var path = Path.Combine(DirectoryPath, $"service-{DateTime.UtcNow:yyyy-MM-dd}.log");
                // Past 10 MiB the day's file is renamed to ".1", replacing any earlier ".1", and
                // writing starts a fresh file.
                if (File.Exists(path) && new FileInfo(path).Length > 10 * 1024 * 1024)
                {
                    File.Move(path, path + ".1", overwrite: true);
                }

                File.AppendAllText(path, $"{DateTimeOffset.Now:O} [{level}] {category}: {message}{Environment.NewLine}");
            }
        }
        catch (Exception ex)
        {
            // Failures go to standard error and are swallowed, so logging does not throw into the
            // caller.
            Console.Error.WriteLine("File logging failed: " + ex.Message);
        }
    }
}

internal sealed class ServiceFileLoggerProvider : ILoggerProvider
{
    public ILogger CreateLogger(string categoryName) => new ServiceFileLogger(categoryName);
    public void Dispose() { }

    private sealed class ServiceFileLogger(string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel level) => level != LogLevel.None;
        public void Log<TState>(LogLevel level, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(level)) return;
            var text = formatter(state, exception);
            // The exception's full text, including its stack trace, follows the message on a new
            // line.
            if (exception is not null) text += Environment.NewLine + exception;
            ServiceFileLog.Write(level.ToString(), category, text);
        }
    }
}
