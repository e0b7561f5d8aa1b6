using Mint.Client;
using Reel.Core;
namespace Reel;

// The licence, per product by Bratavio. One client shared by the tray, the window, the settings and
// the command path, so they all read and write the same record.
public static class Licensing
{
    public const string ServerUrl = "https://bratavioapps.com";
    public const string Product = "reel";

    // Public halves of Bratavio's keys. These are public: verifying a signature needs no
    // secret, and they ship in every build so an installed copy can verify alone.
    const string LicencePublicKey = "UVB1j+gBV3N1b+HFydoLSoglJbXs/1JuZw2ghFX5E3g=";
    const string ReleasePublicKey = "8mbRCyjm3vg641S9pdPJEd0MPu9y5sFVQ1qZavb9Nec=";

    public const int TrialDays = 14;

    public static readonly DateOnly ReleasedOn = new DateOnly(2026, 10, 11);
    public static string StoreUrl => ServerUrl + "/p/reel";
    public static string ManageUrl => ServerUrl + "/licence";
    public static string Version
    {
        get
        {
            var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version!;
            return $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    // Fired on the thread that changed the status.
    public static event System.Action? Changed;

    // A newer covered update, set when it is found.
    public static UpdateInfo? PendingUpdate { get; set; }

    static MintClient? _client;
    /// <summary>
    /// Until the first load this reads as Trial with an empty second field, so nothing is gated
    /// before the client answers.
    /// </summary>
    static LicenceStatus _status = new LicenceStatus(LicenceState.Trial, "");
    static long _statusAt;

    /// <summary>
    /// Built on first use; every caller shares this one instance and its data directory.
    /// </summary>
    public static MintClient Client => _client ??= new MintClient(new MintOptions
    {
        ServerUrl = ServerUrl, Product = Product, AppVersion = Version, ReleasedOn = ReleasedOn,
        LicencePublicKey = LicencePublicKey, ReleasePublicKey = ReleasePublicKey,
        TrialDays = TrialDays, DataDirectory = Paths.LicenceDir
    });

    // Refreshed at most once a minute.
    public static LicenceStatus Status
    {
        get
        {
            // Environment.TickCount64 counts milliseconds since boot, so the 60_000 gap is one
            // minute; _statusAt starts at 0, so the first read always loads.
            if (Environment.TickCount64 - _statusAt >= 60_000) Reload();
            return _status;
        }
    }
    public static bool Full => Status.CanRun;

    public static void Reload()
    {
        // The time is stamped before the call, so a failing read is not retried on every access
        // but waits out the minute like a good one.
        _statusAt = Environment.TickCount64;
        try { _status = Client.GetStatus(); }
        // A licence that cannot be read keeps the last known status.
        catch (Exception ex) { Log.Write("Licence: " + ex.Message); }
    }

    public static void Set(LicenceStatus status)
    {
        _status = status;
        _statusAt = Environment.TickCount64;
        // Subscribers run on the caller's thread, so a UI handler must be safe for whichever
        // thread calls Set.
        Changed?.Invoke();
    }

    public static string ShortLabel(LicenceStatus s) => s.State switch
    {
        LicenceState.Licensed => "Licensed",
        LicenceState.Trial => s.TrialDaysLeft == 1 ? "Trial: 1 day left" : $"Trial: {s.TrialDaysLeft} days left",
        LicenceState.TrialEnded => "Trial ended",
        LicenceState.Revoked => "Licence revoked",
        LicenceState.Grace => "Licence needs a check",
        LicenceState.NotCovered => "Version not covered",
        _ => s.State.ToString()
    };
}
