namespace Reel.Core;

/// <summary>Formatting every panel uses, so a clock means the same thing everywhere.</summary>
public static class Fmt
{
    /// <summary>Elapsed time: 4:07 up to an hour, then 1:04:07.</summary>
    public static string Clock(double seconds)
    {
        var t = (long)Math.Max(0, seconds);
        // Negative input shows as 0:00; fractions are dropped, so 59.9 seconds is 0:59.
        return t < 3600 ? $"{t / 60}:{t % 60:00}" : $"{t / 3600}:{t % 3600 / 60:00}:{t % 60:00}";
    }

    /// <summary>Precise elapsed time, for trimming and cutting: 12:05.3.</summary>
    public static string Precise(double seconds)
    {
        seconds = Math.Max(0, seconds);
        var whole = (long)seconds;
        // The tenth is truncated, not rounded: 5.39 seconds shows 0:05.3.
        var tenth = (int)((seconds - whole) * 10);
        return whole < 3600 ? $"{whole / 60}:{whole % 60:00}.{tenth}"
                            : $"{whole / 3600}:{whole % 3600 / 60:00}:{whole % 60:00}.{tenth}";
    }

    /// <summary>A date that reads naturally: Today 14:05, Yesterday, Mon 12 Jan.</summary>
    public static string When(long ms)
    {
        var d = Local(ms);
        // Whole calendar days between local dates, so 23:59 yesterday still counts as 1. A future
        // date gives a negative number and falls through to the date forms.
        var days = (DateTime.Now.Date - d.Date).Days;
        return days switch
        {
            0 => $"Today {d:HH:mm}",
            1 => $"Yesterday {d:HH:mm}",
            _ when d.Year != DateTime.Now.Year => d.ToString("d MMM yyyy HH:mm"),
            _ => d.ToString("ddd d MMM HH:mm"),
        };
    }

    public static DateTime Local(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime;

    public static long NowMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public static string Size(double bytes)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        var i = 0;
        // Stops at TB, so larger sizes read as thousands of TB.
        while (bytes >= 1024 && i < units.Length - 1) { bytes /= 1024; i++; }
        // Below 100 one decimal is kept: 1536 bytes is 1.5 KB, 150 KB shows 150 KB. Plain bytes
        // never get a decimal.
        return bytes.ToString(i == 0 || bytes >= 100 ? "0" : "0.0") + " " + units[i];
    }
}
