/*
 * Turns a scanned receipt barcode into a positive document number and returns null for anything it
 * cannot read. Plain digits are read as decimal, and text with a leading dollar marker or any
 * letter is read as base 36.
 */
using System.Globalization;
using System.Linq;

public static class ImenBarcode
{
    private const string Base36Alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";

    public static long? ResolveDocno(string? scanned)
    {
        if (string.IsNullOrWhiteSpace(scanned)) return null;
        var normalized = scanned.Trim().ToUpperInvariant().Replace("*", string.Empty);
        var zzzIdx = normalized.LastIndexOf("ZZZ", StringComparison.Ordinal);
        // Only the text after the last "ZZZ" counts, so "ABCZZZ12" becomes "12".
        if (zzzIdx >= 0) normalized = normalized[(zzzIdx + 3)..];

        var hadDollar = false;
        if (normalized.StartsWith("$-", StringComparison.Ordinal))
        {
            normalized = normalized[2..];
            hadDollar = true;
        }
        else if (normalized.StartsWith("$", StringComparison.Ordinal))
        {
            normalized = normalized[1..];
            hadDollar = true;
        }

        normalized = normalized.Trim();
        if (normalized.Length == 0) return null;

        var containsLetter = normalized.Any(ch => ch >= 'A' && ch <= 'Z');
        // Without the marker or letters, "12345" reads as decimal 12345, and zero or negative
        // results give null.
        if (!hadDollar && !containsLetter)
        {
            if (!long.TryParse(normalized, NumberStyles.Integer, CultureInfo.InvariantCulture, out var directValue)) return null;
            return directValue > 0 ? directValue : null;
        }

        long value = 0;
        // In base 36, "$1Z" gives 1*36+35 = 71 and "AB" gives 10*36+11 = 371. Any character
        // outside 0-9 and A-Z gives null.
        foreach (var ch in normalized)
        {
            var digit = Base36Alphabet.IndexOf(ch);
            if (digit < 0) return null;
            // A value past long gives null.
            if (value > (long.MaxValue - digit) / 36L) return null;
            // The check above is value*36+digit <= long.MaxValue, rearranged so that the check
            // itself cannot overflow.
            value = value * 36L + digit;
        }

        return value > 0 ? value : null;
    }
}
