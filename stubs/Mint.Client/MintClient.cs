// Stands in for the maker's licence client, which is not public. The trial is real and kept in
// DataDirectory; there is no licence server here, so every server call is refused or unreachable.
using System.Globalization;

namespace Mint.Client;

public sealed class MintOptions
{
    public string ServerUrl { get; init; } = "";
    public string Product { get; init; } = "";
    public string AppVersion { get; init; } = "";
    public DateOnly ReleasedOn { get; init; }
    public string LicencePublicKey { get; init; } = "";
    public string ReleasePublicKey { get; init; } = "";
    public int TrialDays { get; init; }
    public string DataDirectory { get; init; } = "";
}

public enum CheckOutcome { Verified, ServerUnreachable, ServerRefused }

public sealed record ActivationResult(bool Success, LicenceStatus Status, string Message);
public sealed record RefreshResult(CheckOutcome Outcome, LicenceStatus Status);

public sealed class MintClient(MintOptions options)
{
    const string Refused = "Refused: this build has no licence server, so no key can be activated or checked.";
    const string NoServer = "This build has no update server.";

    readonly object _gate = new();
    // The record as last read, so deleting the file while running does not start a new trial.
    (DateTimeOffset Start, DateTimeOffset Latest)? _seen;

    // The record is kept in the data folder and again in one per-user place, so moving the data
    // folder (REEL_DATA_DIR) or emptying it does not start a new trial.
    string[] TrialFiles => [Path.Combine(options.DataDirectory, "trial"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Mint", options.Product + ".trial")];

    public LicenceStatus GetStatus()
    {
        lock (_gate)
        {
            var now = DateTimeOffset.UtcNow;
            var record = _seen ?? (now, now);
            foreach (var file in TrialFiles.Where(File.Exists))
            {
                // A record that does not read back as written ends the trial: garbling it must
                // not be a way to start a new one.
                var lines = File.ReadAllLines(file);
                if (lines.Length != 2 || !TryRead(lines[0], out var start) || !TryRead(lines[1], out var latest) || start > latest)
                    return new LicenceStatus(LicenceState.TrialEnded, "The trial record on this PC could not be read, so the trial has ended.");
                // The earliest start and the latest time seen in either record count.
                if (start < record.Start) record.Start = start;
                if (latest > record.Latest) record.Latest = latest;
            }
            // Days are counted to the latest time ever seen, so a clock set back gives none back.
            if (now > record.Latest) record.Latest = now;
            _seen = record;
            foreach (var file in TrialFiles)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                // Written beside and moved over, so a crash mid-write cannot leave a garbled record.
                File.WriteAllLines(file + ".tmp", [record.Start.ToString("O"), record.Latest.ToString("O")]);
                File.Move(file + ".tmp", file, true);
            }

            var left = options.TrialDays - (int)(record.Latest - record.Start).TotalDays;
            return left > 0
                ? new LicenceStatus(LicenceState.Trial, $"The trial has {left} of {options.TrialDays} days left.") { TrialDaysLeft = left }
                : new LicenceStatus(LicenceState.TrialEnded, "The trial has ended.");
        }
    }

    static bool TryRead(string s, out DateTimeOffset t) =>
        DateTimeOffset.TryParseExact(s, "O", CultureInfo.InvariantCulture, DateTimeStyles.None, out t);

    public Task<ActivationResult> ActivateAsync(string key) =>
        Task.FromResult(new ActivationResult(false, GetStatus(), Refused));

    public Task<RefreshResult> RefreshAsync(bool force) =>
        Task.FromResult(new RefreshResult(CheckOutcome.ServerRefused, GetStatus() with { Message = Refused }));

    // There is never an activation here to release.
    public Task<bool> DeactivateAsync() => Task.FromResult(false);

    public Task<UpdateCheck> CheckForUpdateAsync() =>
        Task.FromException<UpdateCheck>(new MintUnreachableException(NoServer));

    public Task<string> DownloadUpdateAsync(UpdateInfo update, IProgress<double>? progress) =>
        Task.FromException<string>(new MintUnreachableException(NoServer));

    // Only a download verified by the update server may be launched, and there is none.
    public void LaunchInstaller(string file, UpdateInfo update, string arguments) =>
        throw new MintUnreachableException(NoServer);
}
