/*
 * Checks the short status text Licensing.ShortLabel gives for each licence state, including the
 * singular and plural wording for trial days.
 */
using Mint.Client;
using Xunit;

namespace Reel.Tests;

public sealed class LicensingTests
{
    /// <summary>
    /// Only the Trial cases use the day count; every other case passes zero.
    /// </summary>
    [Theory]
    [InlineData(LicenceState.Licensed, 0, "Licensed")]
    [InlineData(LicenceState.Trial, 1, "Trial: 1 day left")]
    [InlineData(LicenceState.Trial, 9, "Trial: 9 days left")]
    [InlineData(LicenceState.TrialEnded, 0, "Trial ended")]
    [InlineData(LicenceState.Revoked, 0, "Licence revoked")]
    [InlineData(LicenceState.Grace, 0, "Licence needs a check")]
    [InlineData(LicenceState.NotCovered, 0, "Version not covered")]
    public void ShortLabel_names_each_state(LicenceState state, int daysLeft, string expected)
        => Assert.Equal(expected, Licensing.ShortLabel(new LicenceStatus(state, "") { TrialDaysLeft = daysLeft }));
}
