// Stand-in for the Windows registry, built in only off Windows, where Microsoft.Win32.Registry does
// not work. Each key is a folder and each value a file holding its text, under the folder that
// KIOSKHELPER_REGISTRY_DIR names (by default .kioskhelper-registry in the user's home). Only the
// members that ActivationRegistry calls are here.
namespace Microsoft.Win32;

public enum RegistryValueKind
{
    String = 1,
}

public static class Registry
{
    public static readonly RegistryKey CurrentUser = new("HKEY_CURRENT_USER");
}

public sealed class RegistryKey : IDisposable
{
    private readonly string name;

    internal RegistryKey(string name) => this.name = name;

    private string FolderPath => Path.Combine(Environment.GetEnvironmentVariable("KIOSKHELPER_REGISTRY_DIR")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".kioskhelper-registry"), name);

    public RegistryKey? CreateSubKey(string subkey)
    {
        var key = new RegistryKey(Path.Combine(name, Path.Combine(subkey.Split('\\'))));
        Directory.CreateDirectory(key.FolderPath);
        return key;
    }

    public object? GetValue(string name)
    {
        var path = Path.Combine(FolderPath, name);
        return File.Exists(path) ? File.ReadAllText(path) : null;
    }

    public void SetValue(string name, object value, RegistryValueKind valueKind) =>
        File.WriteAllText(Path.Combine(FolderPath, name), value.ToString());

    public void DeleteValue(string name, bool throwOnMissingValue)
    {
        var path = Path.Combine(FolderPath, name);
        if (throwOnMissingValue && !File.Exists(path)) throw new ArgumentException("No value named " + name + ".");
        File.Delete(path);
    }

    public void Dispose() { }
}
