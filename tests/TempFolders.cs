// The log and registry folders are set through the environment, which the whole process shares.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Points the log and the registry stand-in at folders of the test's own, and removes them after.
/// </summary>
public sealed class TempFolders : IDisposable
{
    public string LogDirectory { get; }

    public TempFolders()
    {
        var root = Directory.CreateTempSubdirectory("kioskhelper-").FullName;
        LogDirectory = Path.Combine(root, "logs");
        Environment.SetEnvironmentVariable("KIOSKHELPER_LOG_DIR", LogDirectory);
        Environment.SetEnvironmentVariable("KIOSKHELPER_REGISTRY_DIR", Path.Combine(root, "registry"));
    }

    public void Dispose() => Directory.Delete(Path.GetDirectoryName(LogDirectory)!, recursive: true);
}
