namespace Reel.Core;

/// <summary>
/// Reel's own log, appended to reel.log in the data folder; when that file passes about 2 MB it is
/// simply wiped.
/// </summary>
public static class Log
{
    static readonly object Gate = new();

    public static void Write(string message)
    {
        try
        {
            // The lock keeps the size check, delete and append of concurrent writers from
            // interleaving.
            lock (Gate)
            {
                Paths.EnsureDataDir();
                var file = new FileInfo(Paths.LogFile);
                // Deleting rather than rotating keeps no old entries; the line written next starts
                // a fresh file.
                if (file.Exists && file.Length > 2_000_000)
                    file.Delete();
                File.AppendAllText(Paths.LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // A log that cannot be written must never take the recorder with it.
        }
    }
}
