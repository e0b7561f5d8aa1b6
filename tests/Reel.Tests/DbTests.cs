/*
 * Checks the library database end to end through Db on the fresh folder DataTest gives each test.
 * The areas covered are listing order, multi-word search with literal wildcard characters,
 * whole-tag filtering, tag normalisation, upserts that keep what the person set, size totals, and
 * the recording journal. The class belongs to the data collection, so it shares REEL_DATA_DIR with
 * no test running at the same time.
 */
using Reel.Core;
using Xunit;

namespace Reel.Tests;

[Collection("data")]
public sealed class DbTests : DataTest
{
    static string[] Titles(List<Recording> list) => list.Select(r => r.Title).ToArray();

    [Fact]
    public void Lists_newest_first_and_later_ids_first_on_a_tie()
    {
        Add("a.mp4", created: 10, title: "a");
        Add("b.mp4", created: 30, title: "b");
        Add("c.mp4", created: 20, title: "c");
        Add("d.mp4", created: 20, title: "d");

        // c and d share created 20, and d was added later and so has the higher id, which puts d
        // ahead of c; b at 30 comes first and a at 10 last.
        Assert.Equal(["b", "d", "c", "a"], Titles(Db.Recordings()));
    }

    [Fact]
    public void Every_search_word_must_match_somewhere()
    {
        Add("one.mp4", title: "Quarterly review", tags: "work");
        Add("two.mp4", title: "Quarterly party", tags: "fun");

        // The double space and the capitals show that words are split on whitespace and matched
        // without regard to case, and "work" is found in the tags.
        Assert.Equal(["Quarterly review"], Titles(Db.Recordings("quarterly  WORK")));
        // "two" appears only in the file name two.mp4, so the file name is searched as well as the
        // title and tags.
        Assert.Equal(["Quarterly party"], Titles(Db.Recordings("two")));
        // "review" and "fun" each match one recording, but no single recording has both, so
        // nothing is listed.
        Assert.Empty(Db.Recordings("review fun"));
    }

    [Fact]
    public void Percent_underscore_and_backslash_match_literally()
    {
        Add("1.mp4", title: "50% off");
        Add("2.mp4", title: "500 off");
        Add("3.mp4", title: "a_b");
        Add("4.mp4", title: "axb");
        Add("5.mp4", title: @"c\d");

        // As a LIKE wildcard, "%" would also let "500 off" match, and "_" would let "axb" match;
        // only the literal titles may come back.
        Assert.Equal(["50% off"], Titles(Db.Recordings("50%")));
        Assert.Equal(["a_b"], Titles(Db.Recordings("a_b")));
        Assert.Equal([@"c\d"], Titles(Db.Recordings(@"c\d")));
    }

    [Fact]
    public void Tag_filter_matches_whole_tags_only()
    {
        Add("1.mp4", title: "cat", tags: "pets,cat");
        Add("2.mp4", title: "cats", tags: "cats");
        Add("3.mp4", title: "cxt", tags: "cxt");

        // "cat" is a whole tag in "pets,cat" but only part of "cats", so just the first recording
        // matches.
        Assert.Equal(["cat"], Titles(Db.Recordings(tag: "cat")));
        // An underscore in the tag filter is not a wildcard, so "c_t" does not match the tag
        // "cxt".
        Assert.Empty(Db.Recordings(tag: "c_t"));
    }

    [Fact]
    public void Upsert_refreshes_the_file_facts_but_keeps_what_the_person_set()
    {
        var first = Add("clip.mp4", created: 5, title: "Mine", tags: "a", size: 100);
        Db.SetMissing(first.Id, true);

        // The same file name in capitals must find the existing row rather than add a second one.
        var again = new Recording { File = first.File.ToUpperInvariant(), Created = 99, Title = "", Tags = "b", Size = 200, Width = 640 };
        var id = Db.Upsert(again);

        var r = Db.Recording(id)!;
        Assert.Equal(first.Id, id);
        // The title, tags and created time stay as first written, even though the second write
        // brings an empty title, other tags and a new time.
        Assert.Equal(("Mine", "a", 5L), (r.Title, r.Tags, r.Created));
        // Size and width are taken from the new write, and the missing mark set earlier is
        // cleared.
        Assert.Equal((200L, 640, false), (r.Size, r.Width, r.Missing));
        Assert.Single(Db.Recordings());
    }

    [Fact]
    public void Tags_are_normalised_on_every_write()
    {
        // Tags are split on commas and semicolons, then trimmed and lower-cased, with blanks and
        // repeats dropped; the order in which each tag first appears is kept.
        Assert.Equal("work,demo", Db.NormaliseTags(" Work; work ,Demo,, ;"));

        var r = Add("clip.mp4", tags: "B;b ");
        Assert.Equal("b", Db.Recording(r.Id)!.Tags);
        Db.SetTags(r.Id, "X, y,x");
        Assert.Equal("x,y", Db.Recording(r.Id)!.Tags);
    }

    [Fact]
    public void Totals_leave_missing_clips_out()
    {
        Add("here.mp4", size: 1000);
        var gone = Add("gone.mp4", size: 5000);
        Db.SetMissing(gone.Id, true);

        // Totals gives the count and the byte sum, so the missing 5000-byte clip adds to neither.
        Assert.Equal((1, 1000L), Db.Totals());
    }

    [Fact]
    public void Journal_lists_oldest_first_and_ends_regardless_of_case()
    {
        Db.JournalStart("/r/a.recording.mp4", "/r/a.mp4", "Screen 1", 2);
        // The pause gives the two entries different start times, so the oldest-first order is
        // defined.
        Thread.Sleep(5);
        Db.JournalStart("/r/b.recording.mp4", "/r/b.mp4", "Notepad", 1);

        var list = Db.Journal();
        Assert.Equal(["/r/a.recording.mp4", "/r/b.recording.mp4"], list.Select(u => u.Part));
        // Each entry records the id of the process that started it.
        Assert.Equal(("/r/a.mp4", "Screen 1", 2, Environment.ProcessId), (list[0].Final, list[0].Source, list[0].Mode, list[0].Pid));

        // The part path is given in capitals here and still ends the lower-case entry.
        Db.JournalEnd("/R/A.RECORDING.MP4");
        Assert.Equal(["/r/b.recording.mp4"], Db.Journal().Select(u => u.Part));
    }
}
