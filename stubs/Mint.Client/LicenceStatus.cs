// Stands in for the licence client's status types (the client is not public). Here only the local
// trial produces them; the licensed states name what the real server can grant.
namespace Mint.Client;

public enum LicenceState { Trial, TrialEnded, Licensed, Grace, Revoked, NotCovered }

public sealed record LicenceStatus(LicenceState State, string Message)
{
    // Only a licence in force or a running trial lets the program run; every other state stops it.
    public bool CanRun => State is LicenceState.Licensed or LicenceState.Trial;
    public int TrialDaysLeft { get; init; }
    public LicenceInfo? Licence { get; init; }
    public bool LicenceFileRejected { get; init; }
}

// UpdatesUntil is the last release date the licence covers; OfflineUntil is null when it never
// needs to reach the server.
public sealed record LicenceInfo(DateOnly UpdatesUntil, DateTimeOffset? OfflineUntil);
