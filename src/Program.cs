using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using Mint.Client;
using Reel.Capture;
using Reel.Core;
using Reel.Ui;
namespace Reel;

public static class Program
{
    // Exit code when the licence does not allow running.
    const int NeedsLicence = 2;
    public static bool Refused { get; private set; }

    // The commands the program accepts.
    public static readonly string[] Commands = new[] { "show", "region", "window", "screen", "stop", "pause", "library" };
}
