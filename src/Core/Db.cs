/*
 * Db keeps the app's data in one SQLite file, opened in WAL mode, and creates three tables if they
 * are absent: recordings, state (one JSON value per key) and journal (recordings still being
 * written, keyed by part file). Every query is built by Cmd and run while holding _gate, so one
 * instance can be shared between threads. Recording rows are selected in the fixed column order of
 * Columns, which Read takes apart by position. JournalStart adds a row when a recording begins and
 * JournalEnd removes it, so any rows left over name part files from interrupted runs, which
 * Library.Recover finishes.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Reel.Core;

/// <summary>The library's store: the recordings, the app's saved state and the journal of recordings in progress</summary>
public sealed class Db : IDisposable
{
    readonly SqliteConnection _c;
    /// <summary>
    /// Serialises all use of the single connection. Cmd does not take it, so each caller creates
    /// and runs its command inside the lock.
    /// </summary>
    readonly object _gate = new();
    /// <summary>
    /// Read reads these by index, from id at 0 to missing at 14, so a column added or moved here
    /// must be matched there.
    /// </summary>
    const string Columns = "id, file, title, tags, created, duration_ms, size, width, height, fps, source, mode, has_audio, thumb, missing";

    public Db()
    {
        // The directory must exist before Open, because SQLite will create the database file but
        // not the folders above it.
        Paths.EnsureDataDir();
        _c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Paths.DbFile }.ToString());
        _c.Open();
        // busy_timeout makes a statement wait up to 5000 ms for a lock held by another connection,
        // where it would otherwise fail at once.
        Exec("PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA busy_timeout=5000;");
        // file is UNIQUE with COLLATE NOCASE, so paths that differ only in letter case share one
        // row. Upsert's ON CONFLICT(file) and RecordingByFile's equality test both rely on that.
        Exec("""
            CREATE TABLE IF NOT EXISTS recordings (id INTEGER PRIMARY KEY AUTOINCREMENT, file TEXT NOT NULL UNIQUE COLLATE NOCASE, title TEXT NOT NULL DEFAULT '',
                tags TEXT NOT NULL DEFAULT '', created INTEGER NOT NULL, duration_ms INTEGER NOT NULL DEFAULT 0, size INTEGER NOT NULL DEFAULT 0,
                width INTEGER NOT NULL DEFAULT 0, height INTEGER NOT NULL DEFAULT 0, fps REAL NOT NULL DEFAULT 0, source TEXT NOT NULL DEFAULT '',
                mode INTEGER NOT NULL DEFAULT 0, has_audio INTEGER NOT NULL DEFAULT 0, thumb BLOB, missing INTEGER NOT NULL DEFAULT 0);
            CREATE INDEX IF NOT EXISTS recordings_created ON recordings (created);
            CREATE TABLE IF NOT EXISTS state (key TEXT PRIMARY KEY, value TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS journal (part TEXT PRIMARY KEY COLLATE NOCASE, final TEXT NOT NULL, started INTEGER NOT NULL, source TEXT NOT NULL DEFAULT '',
                mode INTEGER NOT NULL DEFAULT 0, pid INTEGER NOT NULL DEFAULT 0);
            """);
    }

    public void Dispose() => _c.Dispose();

    SqliteCommand Cmd(string sql, params (string name, object? value)[] args)
    {
        var c = _c.CreateCommand();
        c.CommandText = sql;
        // A null value is bound as DBNull, so a recording with no thumbnail stores SQL NULL in
        // thumb.
        foreach (var (name, value) in args) c.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return c;
    }

    void Exec(string sql, params (string name, object? value)[] args)
    {
        lock (_gate)
        {
            using var c = Cmd(sql, args);
            c.ExecuteNonQuery();
        }
    }

    long Scalar(string sql, params (string name, object? value)[] args)
    {
        lock (_gate)
        {
            using var c = Cmd(sql, args);
            // SQLite returns integers as Int64. A NULL result, or no row at all, falls through to
            // 0.
            return c.ExecuteScalar() is long n ? n : 0;
        }
    }

    // -----------------------------------------------------------------------------------
    // the small bits the app keeps between runs

    public T? GetState<T>(string key) where T : class
    {
        lock (_gate)
        {
            using var c = Cmd("SELECT value FROM state WHERE key = @k", ("@k", key));
            // A missing key gives null. So does a stored value that is not valid JSON for T, which
            // is caught just below.
            if (c.ExecuteScalar() is not string s) return null;
            try { return JsonSerializer.Deserialize<T>(s); }
            catch (JsonException) { return null; }
        }
    }

    public void SetState<T>(string key, T value)
        => Exec("INSERT INTO state (key, value) VALUES (@k, @v) ON CONFLICT(key) DO UPDATE SET value = excluded.value",
                ("@k", key), ("@v", JsonSerializer.Serialize(value)));

    /// <summary>
    /// A settings value that is absent or unreadable falls back to a fresh default Settings.
    /// </summary>
    public Settings LoadSettings() => GetState<Settings>("settings") ?? new Settings();
    public void SaveSettings(Settings s) => SetState("settings", s);

    // -----------------------------------------------------------------------------------
    // recordings

    static Recording Read(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(0), File = r.GetString(1), Title = r.GetString(2), Tags = r.GetString(3), Created = r.GetInt64(4),
        DurationMs = r.GetInt64(5), Size = r.GetInt64(6), Width = r.GetInt32(7), Height = r.GetInt32(8), Fps = r.GetDouble(9),
        Source = r.GetString(10), Mode = r.GetInt32(11), HasAudio = r.GetInt64(12) != 0, Thumb = r.IsDBNull(13) ? null : (byte[])r[13],
        Missing = r.GetInt64(14) != 0
    };

    /// <summary>Newest first; each search word must match the title, tags, source or file name</summary>
    public List<Recording> Recordings(string search = "", string tag = "", int limit = 100_000)
    {
        var list = new List<Recording>();
        var args = new List<(string, object?)> { ("@n", limit) };
        var where = "1 = 1";
        // Only the first eight words are used. Each word's index names its parameter, @w0 to @w7,
        // and every word must match one of the four columns.
        var words = search.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(8).Select((w, i) => (w, n: i)).ToArray();
        foreach (var (_, n) in words)
        {
            where += $" AND (title LIKE @w{n} ESCAPE '\\' OR tags LIKE @w{n} ESCAPE '\\' OR source LIKE @w{n} ESCAPE '\\' OR file LIKE @w{n} ESCAPE '\\')";
            // Backslashes are doubled first, so the escapes added after them are not escaped
            // again. For example, 50% becomes the pattern %50\%%, which matches a literal percent
            // sign rather than any text.
            args.Add(($"@w{n}", "%" + words[n].w.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%"));
        }
        // The stored list is wrapped in commas, so the tag car matches ",red,car," but not
        // ",cart,". The tag argument is escaped but not normalised; LIKE ignores ASCII case.
        if (tag != "") { where += " AND (',' || tags || ',') LIKE @tag ESCAPE '\\'"; args.Add(("@tag", "%," + tag.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + ",%")); }
        lock (_gate)
        {
            // id DESC breaks ties between clips with the same created time, which keeps the order
            // stable.
            using var c = Cmd($"SELECT {Columns} FROM recordings WHERE {where} ORDER BY created DESC, id DESC LIMIT @n", [..args]);
            using var r = c.ExecuteReader();
            while (r.Read()) list.Add(Read(r));
        }
        return list;
    }

    public Recording? Recording(long id)
    {
        lock (_gate)
        {
            using var c = Cmd($"SELECT {Columns} FROM recordings WHERE id = @id", ("@id", id));
            using var r = c.ExecuteReader();
            return r.Read() ? Read(r) : null;
        }
    }

    public Recording? RecordingByFile(string file)
    {
        lock (_gate)
        {
            using var c = Cmd($"SELECT {Columns} FROM recordings WHERE file = @f", ("@f", file));
            using var r = c.ExecuteReader();
            return r.Read() ? Read(r) : null;
        }
    }

    /// <summary>
    /// If the file already has a row, only the media fields and thumbnail are updated and missing
    /// is cleared. Title, tags, created, source and mode keep their stored values. The final SELECT
    /// returns the row's id in both cases, and that id is also written back into x.Id.
    /// </summary>
    public long Upsert(Recording x)
    {
        lock (_gate)
        {
            using var c = Cmd("""
            INSERT INTO recordings (file, title, tags, created, duration_ms, size, width, height, fps, source, mode, has_audio, thumb, missing)
            VALUES (@f, @t, @g, @c, @d, @s, @w, @h, @fps, @src, @m, @a, @th, 0)
            ON CONFLICT(file) DO UPDATE SET duration_ms = excluded.duration_ms, size = excluded.size, width = excluded.width, height = excluded.height,
                fps = excluded.fps, has_audio = excluded.has_audio, thumb = excluded.thumb, missing = 0;
            SELECT id FROM recordings WHERE file = @f;
            """,
                ("@f", x.File), ("@t", x.Title), ("@g", NormaliseTags(x.Tags)), ("@c", x.Created), ("@d", x.DurationMs), ("@s", x.Size),
                ("@w", x.Width), ("@h", x.Height), ("@fps", x.Fps), ("@src", x.Source), ("@m", x.Mode), ("@a", x.HasAudio ? 1 : 0), ("@th", x.Thumb));
            return x.Id = (long)c.ExecuteScalar()!;
        }
    }

    /// <summary>
    /// The title is trimmed before it is stored.
    /// </summary>
    public void SetTitle(long id, string title) => Exec("UPDATE recordings SET title = @t WHERE id = @id", ("@t", title.Trim()), ("@id", id));

    /// <summary>
    /// For example, " Red; car,red " splits into " Red", " car" and "red ". Trimmed and
    /// lower-cased, these become red, car and red; Distinct keeps the first of each, giving
    /// "red,car".
    /// </summary>
    public void SetTags(long id, string tags) => Exec("UPDATE recordings SET tags = @t WHERE id = @id", ("@t", NormaliseTags(tags)), ("@id", id));

    /// <summary>
    /// Library.Refresh calls this only when a file's presence on disk differs from the stored flag.
    /// </summary>
    public void SetMissing(long id, bool missing) => Exec("UPDATE recordings SET missing = @m WHERE id = @id", ("@m", missing ? 1 : 0), ("@id", id));

    /// <summary>Removes the library's memory of the clip; the file itself stays where it is</summary>
    public void Remove(long id) => Exec("DELETE FROM recordings WHERE id = @id", ("@id", id));

    /// <summary>Lower-cased, distinct, comma separated, in one order</summary>
    public static string NormaliseTags(string tags)
        => string.Join(",", tags.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries).Select(t => t.Trim().ToLowerInvariant()).Where(t => t.Length > 0).Distinct());

    /// <summary>
    /// Tags are gathered from every row into a SortedSet, which removes duplicates across clips and
    /// returns them in the default string order.
    /// </summary>
    public List<string> AllTags()
    {
        var set = new SortedSet<string>();
        lock (_gate)
        {
            using var c = Cmd("SELECT tags FROM recordings WHERE tags <> ''");
            using var r = c.ExecuteReader();
            while (r.Read()) foreach (var t in r.GetString(0).Split(',', StringSplitOptions.RemoveEmptyEntries)) set.Add(t);
        }
        return [..set];
    }

    public (int count, long bytes) Totals()
    {
        lock (_gate)
        {
            // Missing clips are left out of the totals. COALESCE turns the NULL that SUM gives for
            // no rows into 0, so an empty library reports (0, 0).
            using var c = Cmd("SELECT COUNT(*), COALESCE(SUM(size), 0) FROM recordings WHERE missing = 0");
            using var r = c.ExecuteReader();
            r.Read();
            return (r.GetInt32(0), r.GetInt64(1));
        }
    }

    // -----------------------------------------------------------------------------------
    // the journal, which is what makes an unexpected exit survivable

    /// <summary>Notes a recording in progress, so an unexpected exit leaves a record of its part file</summary>
    public void JournalStart(string part, string final, string source, int mode)
        => Exec("INSERT OR REPLACE INTO journal (part, final, started, source, mode, pid) VALUES (@p, @f, @s, @src, @m, @pid)",
                ("@p", part), ("@f", final), ("@s", Fmt.NowMs), ("@src", source), ("@m", mode), ("@pid", Environment.ProcessId));

    /// <summary>
    /// The part column uses NOCASE, so a path that differs only in letter case still removes its
    /// row.
    /// </summary>
    public void JournalEnd(string part) => Exec("DELETE FROM journal WHERE part = @p", ("@p", part));

    /// <summary>
    /// Pid is the process that started the recording, which lets Library.Recover skip entries whose
    /// writer is still running.
    /// </summary>
    public sealed record Unfinished(string Part, string Final, long Started, string Source, int Mode, int Pid);

    public List<Unfinished> Journal()
    {
        var list = new List<Unfinished>();
        lock (_gate)
        {
            // Oldest first, so interrupted recordings are recovered in the order they began.
            using var c = Cmd("SELECT part, final, started, source, mode, pid FROM journal ORDER BY started");
            using var r = c.ExecuteReader();
            while (r.Read()) list.Add(new(r.GetString(0), r.GetString(1), r.GetInt64(2), r.GetString(3), r.GetInt32(4), r.GetInt32(5)));
        }
        return list;
    }
}
