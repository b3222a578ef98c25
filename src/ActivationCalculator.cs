using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Computes the activation code that belongs to a key: the first eight bytes of the key's SHA-256
/// hash, shown as eight decimal digits.
/// </summary>
public static class ActivationCalculator
{
    public static string CalculateActivationCode(string key)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(key));
        return (BinaryPrimitives.ReadUInt64BigEndian(hash) % 100_000_000).ToString("D8", CultureInfo.InvariantCulture);
    }
}
