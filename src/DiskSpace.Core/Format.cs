/*
 * Formats a byte count as text, dividing by 1024 per unit step and adding "+" to positive values
 * only when signed is set.
 */
using System;

namespace DiskSpace.Core;

public static class Format {
    public static string Bytes(long value, bool signed = false) {
        string sign = value < 0 ? "-" : (signed && value > 0 ? "+" : "");
        double v = Math.Abs((double)value);
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        int i = 0;
        // Capped at TB: 1536 becomes "1.5 KB" (i = 1), while bytes print whole ("900 B").
        while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
        return i == 0 ? $"{sign}{v:0} {units[i]}" : $"{sign}{v:0.##} {units[i]}";
    }
}
