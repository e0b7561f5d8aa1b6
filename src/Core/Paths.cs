using System.IO;

namespace Reel.Core;

/// <summary>
/// Where Reel keeps things. The database and the log live in a per-user data folder, apart from
/// the library folder that holds the recordings.
///
/// REEL_DATA_DIR, when set, moves the data folder, and with it the default library.
/// </summary>
public static class Paths
{
    public static string DataDir
    {
        get
        {
            // An empty variable counts as unset, the same test Overridden makes.
            var forced = Environment.GetEnvironmentVariable("REEL_DATA_DIR");
            return !string.IsNullOrEmpty(forced)
                ? forced
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Reel");
        }
    }

    /// <summary>True when REEL_DATA_DIR is set.</summary>
    public static bool Overridden =>
        !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("REEL_DATA_DIR"));

    public static string DbFile => Path.Combine(DataDir, "reel.db");
    public static string LogFile => Path.Combine(DataDir, "reel.log");

    /// <summary>The Licence folder, inside the data folder.</summary>
    public static string LicenceDir => Path.Combine(DataDir, "Licence");

    /// <summary>The library when none is chosen: Videos\Reel, or Recordings inside the data folder
    /// when REEL_DATA_DIR is set.</summary>
    public static string DefaultLibrary => Overridden
        ? Path.Combine(DataDir, "Recordings")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "Reel");

    public static string Library(Settings s) =>
        string.IsNullOrWhiteSpace(s.Folder) ? DefaultLibrary : s.Folder;

    public static void EnsureDataDir() => Directory.CreateDirectory(DataDir);

    /// <summary>
    /// A name for a new recording: the pattern with {date} {time} {source} {n} filled in, cleaned for
    /// the filesystem, and unique in the folder.
    /// </summary>
    public static string NewFile(Settings s, string source, string extension, DateTime now)
    {
        var folder = Library(s);
        Directory.CreateDirectory(folder);
        var pattern = string.IsNullOrWhiteSpace(s.Pattern) ? Settings.DefaultPattern : s.Pattern;
        var name = pattern
            .Replace("{date}", now.ToString("yyyy-MM-dd"))
            .Replace("{time}", now.ToString("HH.mm.ss"))
            .Replace("{source}", source)
            .Replace("{n}", "");
        name = Clean(name);
        // A pattern made only of forbidden characters cleans down to nothing, so a dated default
        // stands in.
        if (name.Length == 0)
            name = "Reel " + now.ToString("yyyy-MM-dd HH.mm.ss");
        // Long patterns are cut to 120 characters, and the cut is trimmed again so it cannot end
        // in a space.
        if (name.Length > 120)
            name = name.Substring(0, 120).TrimEnd();
        var path = Path.Combine(folder, name + extension);
        var n = 2;
        // Both the finished name and its in-progress ".recording.mp4" twin must be free, so a take
        // still being written is never overwritten. The first clash becomes "name (2)", then "(3)"
        // and so on.
        while (File.Exists(path) || File.Exists(Path.ChangeExtension(path, null) + PartSuffix))
        {
            path = Path.Combine(folder, $"{name} ({n}){extension}");
            n++;
        }
        return path;
    }

    // A recording is held under this name while it is being written.
    public const string PartSuffix = ".recording.mp4";

    /// <summary>
    /// Replaces the characters Windows forbids in a file name with spaces, collapses runs of spaces,
    /// and trims dots and spaces from the ends.
    /// </summary>
    public static string Clean(string name)
    {
        var bad = Path.GetInvalidFileNameChars();
        var chars = name.Select(c => bad.Contains(c) ? ' ' : c).ToArray();
        // Splitting on spaces and rejoining collapses any run, including spaces left by replaced
        // characters: "a:/b" becomes "a b".
        var join = string.Join(" ", new string(chars).Split(' ', StringSplitOptions.RemoveEmptyEntries));
        // Windows does not keep trailing dots or spaces on a name, so they are trimmed from both
        // ends.
        return join.Trim('.', ' ');
    }

    /// <summary>
    /// The name for something made FROM a recording: the transcript, the analysis, the slides.
    /// Kept next to it, named after it and numbered when the name is taken.
    /// </summary>
    public static string Beside(string file, string word, string extension)
    {
        var dir = Path.GetDirectoryName(file)!;
        var stem = Path.GetFileNameWithoutExtension(file);
        var path = Path.Combine(dir, stem + " " + word + extension);
        var n = 2;
        // Unlike NewFile, the number here has no parentheses: "Talk transcript 2.txt".
        while (File.Exists(path))
        {
            path = Path.Combine(dir, $"{stem} {word} {n}{extension}");
            n++;
        }
        return path;
    }
}
