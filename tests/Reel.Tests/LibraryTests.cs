/*
 * Runs Library against the database and folder that DataTest provides. Complete is given a part
 * that is too small, Recover is given journal entries from this process and from one that no
 * longer exists, and Refresh runs as a clip file moves away and back.
 */
using Microsoft.Data.Sqlite;
using Reel.Core;
using Xunit;

namespace Reel.Tests;

/// <summary>
/// Tests in the same xUnit collection never run in parallel, so they can share the one database
/// file.
/// </summary>
[Collection("data")]
public sealed class LibraryTests : DataTest
{
    [Fact]
    public void Complete_throws_away_a_part_under_one_kilobyte()
    {
        var part = Path.Combine(Dir, "take.recording.mp4");
        // 1023 bytes is one byte under a kilobyte, so Complete treats the take as empty.
        File.WriteAllBytes(part, new byte[1023]);
        // The journal entry comes first, so Complete must clear it as well as delete the file.
        Db.JournalStart(part, Path.Combine(Dir, "take.mp4"), "Screen 1", 2);

        var r = Library.Complete(Db, part, Path.Combine(Dir, "take.mp4"), "Screen 1", 2, out var note);

        Assert.Null(r);
        Assert.Equal("nothing was recorded.", note);
        Assert.False(File.Exists(part));
        Assert.Empty(Db.Journal());
        Assert.Empty(Db.Recordings());
    }

    [Fact]
    public void Recover_leaves_this_process_alone_and_drops_entries_whose_part_is_gone()
    {
        var mine = Path.Combine(Dir, "mine.recording.mp4");
        var lost = Path.Combine(Dir, "lost.recording.mp4");
        // Both entries are stamped with this process's id, and "lost" is repointed below.
        Db.JournalStart(mine, Path.Combine(Dir, "mine.mp4"), "", 0);
        Db.JournalStart(lost, Path.Combine(Dir, "lost.mp4"), "", 0);
        // An entry from a copy that has gone away: no process has this id.
        using (var c = new SqliteConnection("Data Source=" + Paths.DbFile))
        {
            c.Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "UPDATE journal SET pid = @p WHERE part = @part";
            // int.MaxValue stands for a process id that no running process has.
            cmd.Parameters.AddWithValue("@p", int.MaxValue);
            cmd.Parameters.AddWithValue("@part", lost);
            Assert.Equal(1, cmd.ExecuteNonQuery());
        }

        // Recover skips "mine" because its process is alive, and drops "lost" because its part
        // file never existed, so it returns nothing.
        Assert.Empty(Library.Recover(Db));
        Assert.Equal([mine], Db.Journal().Select(u => u.Part));
    }

    [Fact]
    public void Refresh_marks_clips_missing_and_present_again()
    {
        var here = Path.Combine(Dir, "here.mp4");
        var away = Path.Combine(Dir, "away.mp4");
        File.WriteAllText(here, "x");
        var a = Add(here);
        var b = Add(away);

        Library.Refresh(Db);
        Assert.Equal((false, true), (Db.Recording(a.Id)!.Missing, Db.Recording(b.Id)!.Missing));

        // The move swaps which path exists, so both flags flip on the next refresh.
        File.Move(here, away);
        Library.Refresh(Db);
        Assert.Equal((true, false), (Db.Recording(a.Id)!.Missing, Db.Recording(b.Id)!.Missing));
    }
}
