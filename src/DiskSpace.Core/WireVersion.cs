using System;
using System.Linq;

namespace DiskSpace.Core;

/// <summary>
/// Turns the host's reported app version into a dotted string of exactly four
/// numeric segments that the .NET <c>Version</c> parser accepts. Missing,
/// empty, negative or non-numeric segments become 0, numeric segments are
/// clamped to <see cref="MaxPart"/>, and segments past the fourth are dropped.
/// </summary>
public static class WireVersion
{
    /// <summary>
    /// The largest value a single version segment may carry.
    /// </summary>
    public const int MaxPart = 999_999_999;
    /// <summary>
    /// Reported when the host gives nothing usable.
    /// </summary>
    public const string Fallback = "0.0.0.0";

    /// <summary>
    /// Reduces a raw host version to a dotted numeric string the .NET <c>Version</c> parser will accept.
    /// </summary>
    public static string Sanitize(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return Fallback;
        }

        var parts = raw.Split('.');

        int Part(int index)
        {
            if (index >= parts.Length)
            {
                return 0;
            }

            // Trimming lets " 3 " parse. An empty segment, as in "1..2", yields 0.
            var digits = parts[index].Trim();
            if (digits.Length == 0)
            {
                return 0;
            }
            if (long.TryParse(digits, out var value))
            {
                // Clamping happens before the int cast so it can never overflow. For example,
                // "5000000000" fits a long and becomes 999999999. Negative values such as "-3"
                // become 0.
                return value > 0 ? (int)Math.Min(value, MaxPart) : 0;
            }
            // All digits but too large for a long: still numeric, so clamp
            // rather than zero.
            if (digits.All(char.IsAsciiDigit))
            {
                return MaxPart;
            }
            // Anything non-numeric carries no version information.
            return 0;
        }

        return $"{Part(0)}.{Part(1)}.{Part(2)}.{Part(3)}";
    }
}
