/*
 * Shows the licence state and lets the user activate, check, deactivate or update, with every
 * control built once in the constructor. Render redraws the licence half from Licensing.Status
 * when the page is built, whenever Licensing.Changed fires and each time the page is shown. Every
 * button action runs through Busy, so only one runs at a time, and any unexpected exception
 * becomes a log entry and a red note. The update half shares Licensing.PendingUpdate: CheckUpdate
 * fills it, and ShowPendingUpdate and Install read it back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Mint.Client;

namespace Reel.Ui;

/// <summary>The licence and updates page: the trial's state, the key, where to buy, and the update button.</summary>
public sealed class LicencePage : PageBase
{
    readonly TextBlock _state;
    readonly TextBlock _message;
    readonly TextBlock _detail;
    readonly TextBlock _note;
    readonly TextBox _key;
    readonly Button _activate, _buy, _check, _deactivate, _manage, _folder;
    /// <summary>
    /// Render shows _keyPanel only while there is no licence and _ownerPanel only while there is
    /// one, so exactly one of them is visible.
    /// </summary>
    readonly StackPanel _keyPanel, _ownerPanel;

    readonly TextBlock _updateText;
    readonly Button _updateCheck, _install;

    /// <summary>
    /// Set only by Busy; a click that arrives while another action is still awaiting is dropped,
    /// not queued, and the licence and update actions share this one flag.
    /// </summary>
    bool _busy;

    public override string Title => "Licence";

    /// <summary>
    /// The right margin of 10 spaces out buttons that sit side by side in a Line.
    /// </summary>
    static Button Btn(string text)
    {
        var b = new Button { Content = text };
        b.Margin = new Thickness(0, 0, 10, 0);
        return b;
    }

    /// <summary>
    /// Each framework element is centred vertically so the text box and the buttons line up on one
    /// row.
    /// </summary>
    static StackPanel Line(params UIElement[] kids)
    {
        var line = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var kid in kids)
        {
            if (kid is FrameworkElement fe) fe.VerticalAlignment = VerticalAlignment.Center;
            line.Children.Add(kid);
        }
        return line;
    }

    public LicencePage()
    {
        _state = Kit.T("", 24, null, true);
        _message = Kit.T("", 13.5, null, wrap: true);
        _detail = Kit.T("", 12.5, Kit.Dim, wrap: true);
        _note = Kit.T("", 12.5, Kit.Dim, wrap: true);
        _key = new TextBox
        {
            Width = 330,
            TextAlignment = TextAlignment.Left,
            CharacterCasing = CharacterCasing.Upper
        };
        _activate = Btn("Enter licence key");
        _buy = Btn("Buy");
        _check = Btn("Check licence now");
        _deactivate = Btn("Deactivate this PC");
        _manage = Btn("Manage licence online");
        _folder = new Button
        {
            Content = "Open my recordings folder",
            Style = (Style)Application.Current.FindResource("Ghost"),
            HorizontalAlignment = HorizontalAlignment.Left
        };

        _updateText = Kit.T("", 13, wrap: true);
        _updateCheck = Btn("Check for updates");
        _install = Btn("Download and install");

        _key.Margin = new Thickness(0, 0, 10, 0);
        _keyPanel = Kit.Stack(12,
            Kit.T("Enter the licence key from your purchase email to use Reel on this PC.", 13, Kit.Dim, wrap: true),
            Line(_key, _activate, _buy));

        _ownerPanel = Kit.Stack(0, Line(_check, _deactivate, _manage));

        _activate.Click += async (_, _) => await Activate();
        // Return in the key box starts the same Activate as the button; Busy drops the call if one
        // is already running.
        _key.KeyDown += async (_, e) => { if (e.Key == System.Windows.Input.Key.Return) await Activate(); };
        _buy.Click += (_, _) => Open(Licensing.StoreUrl);
        _folder.Click += (_, _) => App.OpenRecordingsFolder();
        _manage.Click += (_, _) => Open(Licensing.ManageUrl);
        _check.Click += async (_, _) => await Check();
        _deactivate.Click += async (_, _) => await Deactivate();
        _updateCheck.Click += async (_, _) => await CheckUpdate();
        _install.Click += async (_, _) => await Install();

        Content = Kit.Stack(14,
            Kit.Card(Kit.Stack(10, _state, _message, _detail, _folder)),
            Kit.Card(Kit.Stack(12, _keyPanel, _ownerPanel, _note)),
            Kit.Titled("How the licence works", Kit.Stack(10,
                Kit.T("Reel needs a licence. The 14-day trial has everything, with no watermark; when it ends without a licence, Reel stops working and only this page opens. " +
                      "Your recordings are ordinary video files in your own folder: they stay yours, and play in any player, with or without Reel. The library (titles, tags) is kept and opens again as soon as a licence is active.",
                    12.5, Kit.Dim, wrap: true),
                Kit.T("A licence is a one-time purchase for one PC and covers every version released in the following 12 months. The version you have keeps working after that.",
                    12.5, Kit.Dim, wrap: true))),
            Kit.Titled("Updates", Kit.Stack(12, _updateText, Line(_updateCheck, _install))));

        _updateText.Text = $"You have version {Licensing.Version}.";
        // The install button stays hidden until ShowPendingUpdate finds an update waiting.
        _install.Visibility = Visibility.Collapsed;

        Licensing.Changed += Render;
        Render();
    }

    public override void Shown()
    {
        // The note is cleared before Render, because Render sets the note's visibility from its
        // current text and would otherwise keep a message from an earlier visit.
        _note.Text = "";
        Render();
        ShowPendingUpdate();
    }

    void Render()
    {
        var st = Licensing.Status;
        _state.Text = Licensing.ShortLabel(st);
        // Licensed is Good; any other state that can still run, such as Trial, is Accent; a state
        // that cannot run is Watch.
        _state.Foreground = st.State == LicenceState.Licensed ? Kit.Good : st.CanRun ? Kit.Accent : Kit.Watch;

        // Trial, TrialEnded and Licensed get their own text. Any other state falls to the last
        // arm, which adds that the app has stopped.
        _message.Text = st.State switch
        {
            LicenceState.Trial =>
                "Everything is unlocked during the trial, with no watermark on what you record. When it ends, Reel stops working and opens only this page until a licence key is entered.",
            LicenceState.TrialEnded =>
                "The trial has ended, so Reel has stopped working: recording, the quick editor, exporting and the library are closed, and Reel's keyboard shortcuts have been given back to Windows. " +
                "Enter a licence key, or buy one, to carry on. Everything you recorded is still in your recordings folder and plays in any video player.",
            LicenceState.Licensed => st.Message,
            _ => st.Message + " Reel has stopped working until this is put right. Your recordings are still in your recordings folder."
        };

        // The recordings-folder button is offered only when the app cannot run, as the way back to
        // the files.
        _folder.Visibility = st.CanRun ? Visibility.Collapsed : Visibility.Visible;

        var bits = new List<string>();
        if (st.Licence is { } l)
        {
            bits.Add($"Covers versions released until {l.UpdatesUntil:d MMM yyyy}.");
            // A null OfflineUntil means no offline deadline; a set one is converted to local time
            // before formatting.
            bits.Add(l.OfflineUntil is { } off
                ? $"Works without reaching the licence server until {off.LocalDateTime:d MMM yyyy}; it re-checks by itself when it can."
                : "Works without reaching the licence server indefinitely.");
        }
        if (st.LicenceFileRejected) bits.Add("A licence file on this PC was not genuine and was ignored.");
        _detail.Text = string.Join(" ", bits);
        // With no licence and no rejected file the list is empty, and the detail line is collapsed
        // so it takes no space.
        _detail.Visibility = bits.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        _keyPanel.Visibility = st.Licence is null ? Visibility.Visible : Visibility.Collapsed;
        _ownerPanel.Visibility = st.Licence is null ? Visibility.Collapsed : Visibility.Visible;

        // Render never writes the note's text, only its visibility, so the last Say message
        // survives a redraw.
        _note.Visibility = _note.Text == "" ? Visibility.Collapsed : Visibility.Visible;
    }

    void Say(string text, bool problem = false)
    {
        _note.Text = text;
        // Say("") is how callers clear the note; it also hides it.
        _note.Foreground = problem ? Kit.Bad : Kit.Good;
        _note.Visibility = text == "" ? Visibility.Collapsed : Visibility.Visible;
    }

    static void Open(string url)
    {
        // UseShellExecute must be true so the URL goes to the default browser, because on .NET it
        // defaults to false; Start can return null, hence the null-conditional Dispose.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose(); }
        catch (Exception ex) { Core.Log.Write("Open link: " + ex.Message); }
    }

    async Task Busy(Func<Task> action)
    {
        // A second call while busy returns straight away without running its action.
        if (_busy) return;
        _busy = true;
        try { await action(); }
        catch (Exception ex) { Core.Log.Write("Licence action: " + ex); Say("Something went wrong: " + ex.Message, true); }
        finally { _busy = false; }
    }

    Task Activate() => Busy(async () =>
    {
        var key = _key.Text.Trim();
        // An empty or whitespace-only key is rejected here, before any server call.
        if (key == "") { Say("Enter your licence key first.", true); return; }
        // The previous note is cleared first so a stale message is not shown during the await.
        Say("");
        var r = await Licensing.Client.ActivateAsync(key);
        // The key is kept on failure so the user can correct a typo instead of retyping it.
        if (r.Success) _key.Clear();
        // The returned status is applied whether or not activation succeeded.
        Licensing.Set(r.Status);
        Say(r.Success ? "Activated. Thank you." : r.Message, !r.Success);
    });

    Task Check() => Busy(async () =>
    {
        var r = await Licensing.Client.RefreshAsync(true);
        Licensing.Set(r.Status);
        // Only these three outcomes write a note; any other outcome leaves the note as it was.
        switch (r.Outcome)
        {
            case CheckOutcome.Verified: Say("Confirmed with the licence server just now."); break;
            case CheckOutcome.ServerUnreachable: Say("The licence server could not be reached, so nothing changed.", true); break;
            case CheckOutcome.ServerRefused: Say(r.Status.Message, true); break;
        }
    });

    Task Deactivate() => Busy(async () =>
    {
        var owner = Window.GetWindow(this);
        // Cancelling returns before any server call; Busy still resets the flag.
        if (MessageBox.Show(owner, "Deactivate this PC so the licence can be used on another one?", "Reel", MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
        var done = await Licensing.Client.DeactivateAsync();
        // The status is reloaded and passed to Set whatever DeactivateAsync returned.
        Licensing.Reload();
        Licensing.Set(Licensing.Status);
        Say(done ? "This PC is deactivated. The licence can now be used on another PC." : "The licence server could not be reached, so this PC is still activated.", !done);
    });

    void ShowPendingUpdate()
    {
        // With nothing pending, the version text and install button are left unchanged.
        if (Licensing.PendingUpdate is not { } u) return;
        // Size is in bytes, so 52,428,800 / 1,048,576 shows as 50.0 MB; TrimEnd drops the trailing
        // newline when Notes is empty.
        _updateText.Text = $"Version {u.Version} is available ({u.Size / 1_048_576.0:0.0} MB). You have {Licensing.Version}.\n{u.Notes}".TrimEnd();
        _install.Visibility = Visibility.Visible;
    }

    Task CheckUpdate() => Busy(async () =>
    {
        // The old pending update is cleared first, so a check that throws leaves no stale install
        // button behind.
        _install.Visibility = Visibility.Collapsed;
        Licensing.PendingUpdate = null;
        try
        {
            var r = await Licensing.Client.CheckForUpdateAsync();
            Licensing.PendingUpdate = r.Update;
            if (r.Update is not null) { ShowPendingUpdate(); return; }
            // No update while not entitled means a newer version exists outside the licence's
            // update period.
            _updateText.Text = r.Entitled
                ? $"You have the latest version ({Licensing.Version})."
                : $"Version {r.LatestVersion} is out, but your licence's update period has ended. Renew at {r.RenewUrl} to get it. Version {Licensing.Version} keeps working.";
        }
        catch (UpdateVerificationException ex) { _updateText.Text = ex.Message; }
        catch (MintUnreachableException) { _updateText.Text = "The update server could not be reached."; }
    });

    Task Install() => Busy(async () =>
    {
        // Install does nothing unless a pending update is stored.
        if (Licensing.PendingUpdate is not { } u) return;
        try
        {
            // Progress created on the UI thread reports back on it, so the text can be set here; p
            // is a fraction, so 0.456 shows as 46%.
            var progress = new Progress<double>(p => _updateText.Text = $"Downloading version {u.Version}… {p * 100:0}%");
            var file = await Licensing.Client.DownloadUpdateAsync(u, progress);
            _updateText.Text = "Verified. Installing…";
            Licensing.Client.LaunchInstaller(file, u, "/SILENT /SUPPRESSMSGBOXES /NORESTART");
            // The app quits only after the installer has launched; if launching throws, this line
            // is skipped and Reel keeps running with the error text shown.
            App.QuitForUpdate();
        }
        catch (UpdateVerificationException ex) { _updateText.Text = ex.Message; }
        catch (MintUnreachableException) { _updateText.Text = "The update could not be downloaded. Nothing was installed."; }
        catch (System.ComponentModel.Win32Exception) { _updateText.Text = "The installer could not be started. Nothing was installed."; }
    });
}
