/*
 * Keeps a per-user activation state under HKEY_CURRENT_USER as a numeric key, an activation flag
 * and an activation code. GetOrCreateKey issues the key and SetActivated stores a code and raises
 * the flag. IsActivated accepts the state only when the flag is "1" and the stored code equals
 * what ActivationCalculator computes from the stored key.
 */
using System.Globalization;
using Microsoft.Win32;

public static class ActivationRegistry
{
    private const string RegistryPath = @"Software\EltarelSystem";
    private const string KeyValueName = "Key";
    private const string IsActivatedValueName = "IsActivated";
    private const string ActivationCodeValueName = "ActivationCode";

    public static string GetOrCreateKey()
    {
        using var subKey = Registry.CurrentUser.CreateSubKey(RegistryPath)
             ?? throw new InvalidOperationException("Cannot open or create activation registry key.");

        var existingKey = subKey.GetValue(KeyValueName)?.ToString();
        // A stored key made only of digits is reused, so callers keep seeing the same key until
        // the value is removed or altered.
        if (!string.IsNullOrWhiteSpace(existingKey) && existingKey.All(char.IsDigit))
        {
            return existingKey;
        }

        // GetInt32 excludes its upper bound, so keys run from 10000 to 999998 and have five or six
        // digits. A new key also resets the flag and removes any stored code, so a code from an
        // earlier key cannot carry over.
        var generated = System.Security.Cryptography.RandomNumberGenerator.GetInt32(10000, 999999).ToString(CultureInfo.InvariantCulture);
        subKey.SetValue(KeyValueName, generated, RegistryValueKind.String);
        subKey.SetValue(IsActivatedValueName, "0", RegistryValueKind.String);
        subKey.DeleteValue(ActivationCodeValueName, throwOnMissingValue: false);
        return generated;
    }

    public static bool IsActivated()
    {
        using var subKey = Registry.CurrentUser.CreateSubKey(RegistryPath);
        if (subKey is null) return false;

        var key = subKey.GetValue(KeyValueName)?.ToString();
        var desiredCode = subKey.GetValue(ActivationCodeValueName)?.ToString();
        var isActivated = subKey.GetValue(IsActivatedValueName)?.ToString();

        // A missing or blank key or code fails before the calculator is called.
        if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(desiredCode)) return false;
        if (!string.Equals(isActivated, "1", StringComparison.Ordinal)) return false;

        var expectedCode = ActivationCalculator.CalculateActivationCode(key);
        return string.Equals(desiredCode, expectedCode, StringComparison.Ordinal);
    }

    public static void SetActivated(string activationCode)
    {
        using var subKey = Registry.CurrentUser.CreateSubKey(RegistryPath)
            ?? throw new InvalidOperationException("Cannot open or create activation registry key.");

        // The code is stored as given and is compared with the key only when IsActivated
        // recomputes it.
        subKey.SetValue(ActivationCodeValueName, activationCode, RegistryValueKind.String);
        subKey.SetValue(IsActivatedValueName, "1", RegistryValueKind.String);
    }
}
