/*
 * Drives Paths.NewFile and Paths.Beside in a fresh temporary folder, using a fixed clock so dates
 * and times in names are predictable. NewFile is checked for filling placeholders, stripping bad
 * characters and dots, falling back to a default name when nothing is left, cutting long names,
 * and stepping past taken names and their .recording twins.
 */
using Reel.Core;
using Xunit;

namespace Reel.Tests;

public sealed class PathsTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own folder, which Dispose
    /// deletes.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("reel-paths-").FullName;
    static readonly DateTime Now = new(2024, 3, 5, 14, 7, 9);

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Only the file name is compared, so the folder path never enters the expected values.
    /// </summary>
    string NewName(string pattern, string source = "Screen 1") =>
        Path.GetFileName(Paths.NewFile(new Settings { Folder = _dir, Pattern = pattern }, source, ".mp4", Now));

    [Theory]
    [InlineData("{source} {date} {time}{n}", "Screen 1 2024-03-05 14.07.09.mp4")]
    [InlineData(" ", "Reel 2024-03-05 14.07.09.mp4")]
    [InlineData("..a/b   {source}. ", "a b Screen 1.mp4")]
    [InlineData("/ / /.", "Reel 2024-03-05 14.07.09.mp4")]
    public void NewFile_fills_and_cleans_the_pattern(string pattern, string expected)
        => Assert.Equal(expected, NewName(pattern));

    [Fact]
    public void NewFile_cuts_long_names_without_a_trailing_space()
    {
        // The name is 121 characters, so the cut can land on the space; the expected name shows
        // that the space is trimmed.
        var name = NewName(new string('a', 119) + " b");
        Assert.Equal(new string('a', 119) + ".mp4", name);
    }

    [Fact]
    public void NewFile_avoids_a_taken_name_and_its_recording_twin()
    {
        File.WriteAllText(Path.Combine(_dir, "Take.mp4"), "");
        Assert.Equal("Take (2).mp4", NewName("Take"));

        // A .recording twin holds its number even though no finished file with that number exists.
        File.WriteAllText(Path.Combine(_dir, "Take (2).recording.mp4"), "");
        Assert.Equal("Take (3).mp4", NewName("Take"));
    }

    [Fact]
    public void Beside_numbers_without_parentheses()
    {
        var clip = Path.Combine(_dir, "Talk.mp4");
        Assert.Equal(Path.Combine(_dir, "Talk transcript.txt"), Paths.Beside(clip, "transcript", ".txt"));

        // The first free name is unnumbered; with the plain name and 2 taken, the next is 3.
        File.WriteAllText(Path.Combine(_dir, "Talk transcript.txt"), "");
        File.WriteAllText(Path.Combine(_dir, "Talk transcript 2.txt"), "");
        Assert.Equal(Path.Combine(_dir, "Talk transcript 3.txt"), Paths.Beside(clip, "transcript", ".txt"));
    }
}
