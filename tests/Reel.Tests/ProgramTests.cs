using Xunit;

namespace Reel.Tests;

public sealed class ProgramTests
{
    [Theory]
    [InlineData(new string[0], "show", false)]                       // none means show
    [InlineData(new[] { "--tray" }, "show", true)]
    [InlineData(new[] { "REGION", "--Tray" }, "region", true)]       // either case
    [InlineData(new[] { "--tray", "nonsense", "library" }, "library", true)]  // an unknown word is passed over
    public void Main_takes_one_command_and_the_tray_flag(string[] args, string command, bool tray)
        => Assert.Equal((command, tray), Program.Read(args));
}
