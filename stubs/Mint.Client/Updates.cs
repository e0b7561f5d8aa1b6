// Stands in for the licence client's update types (the client is not public). With no update
// server here, the client's update calls only ever throw MintUnreachableException.
namespace Mint.Client;

public sealed record UpdateInfo(string Version, long Size, string Notes);

public sealed record UpdateCheck(UpdateInfo? Update, bool Entitled, string LatestVersion, string RenewUrl);

public sealed class UpdateVerificationException(string message) : Exception(message);

public sealed class MintUnreachableException(string message) : Exception(message);
