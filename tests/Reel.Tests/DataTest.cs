using Microsoft.Data.Sqlite;
using Reel.Core;
using Xunit;

namespace Reel.Tests;

// REEL_DATA_DIR is process-wide, so every class that sets it is in this one collection and they
// never run at the same time.
[CollectionDefinition("data")]
public sealed class DataCollection;

/// <summary>A fresh data folder and library database for each test, removed after it.</summary>
public abstract class DataTest : IDisposable
{
    protected readonly string Dir = Directory.CreateTempSubdirectory("reel-test-").FullName;
    protected readonly Db Db;

    protected DataTest()
    {
        Environment.SetEnvironmentVariable("REEL_DATA_DIR", Dir);
        Db = new Db();
    }

    protected Recording Add(string file, long created = 1, string title = "", string tags = "", long size = 0)
    {
        var r = new Recording { File = file, Created = created, Title = title, Tags = tags, Size = size };
        Db.Upsert(r);
        return r;
    }

    public void Dispose()
    {
        Db.Dispose();
        // Pooled connections would otherwise keep the database open past Db.Dispose.
        SqliteConnection.ClearAllPools();
        Environment.SetEnvironmentVariable("REEL_DATA_DIR", null);
        Directory.Delete(Dir, true);
    }
}
