using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;
using Reel.Core;
namespace Reel;

public static class Program
{
    // Exit code when the licence does not allow running.
    const int NeedsLicence = 2;
    public static bool Refused { get; private set; }

    // The commands the program accepts.
    public static readonly string[] Commands = new[] { "show", "region", "window", "screen", "stop", "pause", "library" };

    [STAThread]
    public static int Main(string[] args)
    {
        var (command, tray) = Read(args);
        // One running copy per data folder: the name comes from the folder, so a copy started with
        // REEL_DATA_DIR elsewhere runs beside it with a library of its own.
        var name = "Reel-" + Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Paths.DataDir.ToLowerInvariant())));
        using var mutex = new Mutex(true, name, out var first);
        if (!first) return Send(name, command);

        var app = new App();
        app.Startup += (_, _) =>
        {
            App.Begin(tray);
            // A plain start shows the window, unless it was asked to stay in the tray.
            if (command != "show" || !tray) Carry(command);
            new Thread(() => Listen(name, app)) { IsBackground = true, Name = "Reel commands" }.Start();
        };
        var code = app.Run();
        return Refused ? NeedsLicence : code;
    }

    /// <summary>The command among the arguments (show when there is none) and whether --tray was given.</summary>
    public static (string Command, bool Tray) Read(string[] args)
    {
        var command = args.Select(a => a.ToLowerInvariant()).FirstOrDefault(a => Commands.Contains(a)) ?? "show";
        return (command, args.Any(a => a.Equals("--tray", StringComparison.OrdinalIgnoreCase)));
    }

    // A second start hands its command to the running copy and exits with its answer.
    static int Send(string name, string command)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.CurrentUserOnly);
            pipe.Connect(5000);
            // Windows lets only the copy just started take the foreground, so it lets the running
            // one bring its window or picker forward.
            if (GetNamedPipeServerProcessId(pipe.SafePipeHandle, out var pid)) AllowSetForegroundWindow(pid);
            using var reader = new StreamReader(pipe);
            using var writer = new StreamWriter(pipe) { AutoFlush = true };
            writer.WriteLine(command);
            return int.TryParse(reader.ReadLine(), out var code) ? code : 1;
        }
        catch (Exception e)
        {
            Log.Write("Could not reach the running copy: " + e.Message);
            return 1;
        }
    }

    [DllImport("kernel32.dll")]
    static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint pid);

    [DllImport("user32.dll")]
    static extern bool AllowSetForegroundWindow(uint pid);

    static void Listen(string name, App app)
    {
        while (true)
        {
            try
            {
                using var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly);
                pipe.WaitForConnection();
                using var reader = new StreamReader(pipe);
                using var writer = new StreamWriter(pipe) { AutoFlush = true };
                var command = reader.ReadLine()?.Trim().ToLowerInvariant() ?? "";
                var code = Commands.Contains(command) ? app.Dispatcher.Invoke(() => Carry(command)) : 1;
                writer.WriteLine(code);
            }
            catch (Exception e) { Log.Write("Command pipe: " + e.Message); }
        }
    }

    // Runs on the UI thread. A recording command while recording stops the recording under way.
    static int Carry(string command)
    {
        if (command != "show" && !Licensing.Full)
        {
            Refused = true;
            App.ShowWindow("Licence");
            return NeedsLicence;
        }
        switch (command)
        {
            case "show": App.ShowWindow(null); break;
            case "library": App.ShowWindow("Library"); break;
            case "stop": App.StopRecording(); break;
            case "pause": App.TogglePause(); break;
            default:
                var mode = command switch { "window" => RecordMode.Window, "screen" => RecordMode.Screen, _ => RecordMode.Region };
                if (App.Active != null) App.StopRecording();
                else App.StartFlow(mode, null);
                break;
        }
        return 0;
    }
}
