/*
 * Checks the file logger. An error written through the provider lands in the UTC-dated file under
 * the test's log folder, with level, category and exception text. A file over 10 MB is moved to
 * ".1" before the next line starts a new file.
 */
using Microsoft.Extensions.Logging;

public class ServiceFileLogTests
{
    [Fact]
    public void ProviderLineLandsInUtcDatedFileWithExceptionText()
    {
        using var folders = new TempFolders();
        using var provider = new ServiceFileLoggerProvider();

        provider.CreateLogger("Kiosk").LogError(new InvalidOperationException("scanner gone"), "Scan failed");

        var text = File.ReadAllText(Path.Combine(folders.LogDirectory, $"service-{DateTime.UtcNow:yyyy-MM-dd}.log"));
        Assert.Contains("[Error] Kiosk: Scan failed", text);
        Assert.Contains("System.InvalidOperationException: scanner gone", text);
    }

    [Fact]
    public void FileOver10MegabytesMovesToDotOne()
    {
        using var folders = new TempFolders();
        var path = Path.Combine(folders.LogDirectory, $"service-{DateTime.UtcNow:yyyy-MM-dd}.log");
        Directory.CreateDirectory(folders.LogDirectory);
        // One byte over 10 MiB, just past the rotation limit.
        using (var full = File.Create(path)) full.SetLength(10 * 1024 * 1024 + 1);

        ServiceFileLog.Write("Information", "Kiosk", "after rotation");

        Assert.Equal(10 * 1024 * 1024 + 1, new FileInfo(path + ".1").Length);
        // The new file holds the fresh line, ending with a newline.
        Assert.EndsWith("[Information] Kiosk: after rotation" + Environment.NewLine, File.ReadAllText(path));
    }
}
