/*
 * Lists recordings from App.Data with a search box, tag filter pills, a size summary and one
 * editable card per recording. Typing, tag clicks, Show more and library-change events all lead to
 * Reload, which rebuilds the totals, size warning, pills and rows from scratch. Row builds each
 * card and writes title and tag edits straight to the database. Play, Reveal and Delete check the
 * file on disk first. When the file is gone, the record is flagged as missing or removed, and a
 * library change is raised.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Reel.Core;

namespace Reel.Ui;

public sealed class LibraryPage : PageBase
{
    public override string Title => "Library";

    readonly TextBox _search;
    readonly WrapPanel _tags = new();
    readonly StackPanel _list = new();
    readonly TextBlock _total = Kit.T("", 12.5, Kit.Dim, false, false), _warn = Kit.T("", 12.5, Kit.Watch, true, true);
    /// <summary>
    /// Each keystroke stops and restarts this timer, so a search runs only once typing has paused
    /// for 250 ms.
    /// </summary>
    readonly DispatcherTimer _typing = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// An empty string means no tag filter, shown as the All pill.
    /// </summary>
    string _tag = "";
    int _shown = 60;                                  // rows on screen, grown by Show more
    /// <summary>
    /// Set when the library changes while the page is hidden, so Shown knows a rebuild is owed;
    /// Reload clears it.
    /// </summary>
    bool _dirty = true;

    public LibraryPage()
    {
        _search = new TextBox { Width = 280, TextAlignment = TextAlignment.Left };
        _search.TextChanged += (_, _) => { _typing.Stop(); _typing.Start(); };
        // Stopping in Tick makes the timer fire once per pause, and a new search starts again from
        // the first 60 rows.
        _typing.Tick += (_, _) => { _typing.Stop(); _shown = 60; Reload(); };

        var folder = new Button { Content = "Open folder", Style = (Style)Application.Current.FindResource("Ghost") };
        folder.Click += (_, _) => App.OpenRecordingsFolder();

        var head = new DockPanel();
        DockPanel.SetDock(folder, Dock.Right);
        head.Children.Add(folder);
        _total.VerticalAlignment = VerticalAlignment.Center;
        head.Children.Add(Kit.Inline(14, Kit.T("Search", 13, Kit.Dim, false, false), _search, _total));

        _warn.Visibility = Visibility.Collapsed;
        Content = Kit.Stack(12, head, _warn, _tags, _list);

        // A visible page rebuilds at once; a hidden one waits until Shown sees the flag.
        App.LibraryChanged += () => { _dirty = true; if (IsVisible) Reload(); };
    }

    public override void Shown()
    {
        if (_dirty) Reload();
        // The pending reload shows current data first; Library.Refresh is then handed to Load with
        // a dummy result of 0, and its callback reloads again.
        Load(() => { Library.Refresh(App.Data); return 0; }, _ => Reload());
    }

    void Reload()
    {
        // Without a full licence nothing is rebuilt and _dirty stays true, so the next Shown tries
        // again.
        if (!Licensing.Full) return;
        _dirty = false;
        var db = App.Data;

        var (count, bytes) = db.Totals();
        _total.Text = count == 0 ? "" : $"{count:N0} recording{(count == 1 ? "" : "s")}  ·  {Fmt.Size(bytes)} used";
        var warn = App.Cfg.WarnGb;
        // Gigabytes are decimal: a WarnGb of 50 means 50,000,000,000 bytes. The long literal keeps
        // the product from overflowing int, and zero or less turns the warning off.
        _warn.Visibility = warn > 0 && bytes >= warn * 1_000_000_000L ? Visibility.Visible : Visibility.Collapsed;
        _warn.Text = $"Your recordings use {Fmt.Size(bytes)}, more than the {warn} GB you asked to be warned at. Delete some, or raise the figure in Settings.";

        _tags.Children.Clear();
        var tags = db.AllTags();
        // If the selected tag no longer exists, the filter falls back to All so the list is not
        // filtered by a vanished tag.
        if (_tag != "" && !tags.Contains(_tag)) _tag = "";
        // Pills appear only when at least one tag exists, with the empty All entry placed first.
        if (tags.Count > 0)
            foreach (var t in new[] { "" }.Concat(tags))
            {
                var pill = new RadioButton { Content = t == "" ? "All" : t, Style = (Style)Application.Current.FindResource("Pill"),
                                             GroupName = "LibraryTags", IsChecked = t == _tag, Margin = new Thickness(0, 0, 0, 6) };
                // Each pill captures its own t, and choosing a tag starts again from 60 rows.
                pill.Click += (_, _) => { _tag = t; _shown = 60; Reload(); };
                _tags.Children.Add(pill);
            }

        // Up to 100,000 matches are fetched, but only the first _shown become rows.
        var all = db.Recordings(_search.Text.Trim(), _tag, 100_000);

        _list.Children.Clear();
        if (all.Count == 0)
        {
            // count covers the whole library, so an empty library and a search with no hits get
            // different messages.
            var none = Kit.T(count == 0
                ? "Nothing recorded yet. Your recordings will be listed here."
                : "No recording matches.", 13, Kit.Faint, false, false);
            none.Margin = new Thickness(0, 24, 0, 0);
            _list.Children.Add(none);
            return;
        }
        foreach (var r in all.Take(_shown)) _list.Children.Add(Row(r));

        // With 200 matches and 60 shown the button reads 140 more; one click raises _shown to 180,
        // leaving 20.
        if (all.Count > _shown)
        {
            var more = new Button { Content = $"Show more ({all.Count - _shown} more)",
                                    Style = (Style)Application.Current.FindResource("Ghost"),
                                    HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0) };
            more.Click += (_, _) => { _shown += 120; Reload(); };
            _list.Children.Add(more);
        }
    }

    Border Row(Recording r)
    {
        var thumb = Pictures.Thumb(r.Thumb, 160, 90);
        thumb.Cursor = Cursors.Hand;
        thumb.ToolTip = "Play";
        thumb.MouseLeftButtonUp += (_, _) => Play(r);

        var title = new TextBox
        {
            Text = r.Title != "" ? r.Title : Path.GetFileNameWithoutExtension(r.File),
            FontSize = 14.5, FontWeight = FontWeights.SemiBold, MaxLength = 200,
            BorderThickness = new Thickness(0), Background = Brushes.Transparent, Foreground = Kit.Fg, CaretBrush = Kit.Fg,
            Padding = new Thickness(0), TextAlignment = TextAlignment.Left, ToolTip = "Click to give this recording a title",
        };
        Plain(title);
        // Last committed text; Commit compares the trimmed text against it, so an unchanged title
        // writes nothing.
        string was = title.Text;
        void Commit()
        {
            var now = title.Text.Trim();
            if (now == was) return;
            was = now;
            // A title equal to the file name is stored as empty, so the card keeps falling back to
            // the file name.
            App.Data.SetTitle(r.Id, now == Path.GetFileNameWithoutExtension(r.File) ? "" : now);
        }
        title.LostFocus += (_, _) => Commit();
        title.KeyDown += (_, e) => { if (e.Key == Key.Return) { Commit(); Keyboard.ClearFocus(); } };

        // Empty parts are dropped so no doubled separators appear; "no sound" is added only for an
        // MP4 without audio.
        var sub = string.Join("  ·  ", new[]
        {
            Fmt.When(r.Created), Fmt.Clock(r.DurationMs / 1000.0), Fmt.Size(r.Size),
            r.Width > 0 ? $"{r.Width} × {r.Height}" : "",
            r.Kind,
            r.Kind == "MP4" && !r.HasAudio ? "no sound" : "",
        }.Where(x => x != ""));

        var from = Kit.T(r.Source == "" ? "" : "From " + r.Source, 12, Kit.Faint, false, false);

        var tags = new TextBox
        {
            Text = r.Tags.Replace(",", ", "), FontSize = 12, Width = 260, MaxLength = 200,
            TextAlignment = TextAlignment.Left, ToolTip = "Tags, separated by commas",
        };
        string tagsWas = tags.Text;
        void CommitTags()
        {
            if (tags.Text == tagsWas) return;
            App.Data.SetTags(r.Id, tags.Text);
            // The raw text is saved, then the box shows the normalised form with ", " separators,
            // and tagsWas takes that form so an untouched box does not save again.
            tagsWas = tags.Text = Db.NormaliseTags(tags.Text).Replace(",", ", ");
            // Refresh the tag filter once focus has moved on, without taking it from the user.
            Dispatcher.BeginInvoke(Reload);
        }
        tags.LostFocus += (_, _) => CommitTags();
        tags.KeyDown += (_, e) => { if (e.Key == Key.Return) { CommitTags(); Keyboard.ClearFocus(); } };

        // For a missing file only the last button stays enabled, and it removes the entry; Edit
        // also needs an MP4.
        var present = !r.Missing;
        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        actions.Children.Add(ActionButton("Play", () => Play(r), present));
        actions.Children.Add(ActionButton("Edit", () => App.OpenEditor(r.Id), present && r.Kind == "MP4"));
        actions.Children.Add(ActionButton("Show in folder", () => Reveal(r), present));
        actions.Children.Add(ActionButton(present ? "Delete" : "Remove from list", () => Delete(r), true));

        var text = Kit.Stack(5,
            title,
            Kit.T(sub, 12.5, Kit.Dim, false, false),
            from,
            r.Missing ? Kit.T("The file is no longer where Reel saved it.", 12, Kit.Watch, false, false)
                      : Kit.Inline(8, Kit.T("Tags", 12, Kit.Dim, false, false), tags));
        text.Margin = new Thickness(16, 0, 12, 0);
        text.VerticalAlignment = VerticalAlignment.Center;

        var inner = new DockPanel();
        DockPanel.SetDock(thumb, Dock.Left);
        DockPanel.SetDock(actions, Dock.Right);
        inner.Children.Add(thumb);
        inner.Children.Add(actions);
        inner.Children.Add(text);

        var card = Kit.Card(inner, 12);
        card.Margin = new Thickness(0, 0, 0, 10);
        if (r.Missing) thumb.Opacity = 0.45;
        return card;
    }

    /// <summary>
    /// Replaces the template with a bare ScrollViewer named PART_ContentHost, the part TextBox
    /// hosts its text in, so the title shows no box chrome.
    /// </summary>
    static void Plain(TextBox box) => box.Template = new ControlTemplate(typeof(TextBox))
    {
        VisualTree = new FrameworkElementFactory(typeof(ScrollViewer)) { Name = "PART_ContentHost" },
    };

    static void Play(Recording r)
    {
        if (!Licensing.Full) return;
        if (!File.Exists(r.File)) { Missing(r); return; }
        Kit.Open(r.File);
    }

    static void Reveal(Recording r)
    {
        if (!File.Exists(r.File)) { Missing(r); return; }
        // The /select argument opens Explorer with the file highlighted; a failure is only logged.
        try { Process.Start("explorer.exe", "/select,\"" + r.File + "\"")?.Dispose(); }
        catch (Exception e) { Log.Write("Show in folder: " + e.Message); }
    }

    static void Missing(Recording r) { App.Data.SetMissing(r.Id, true); App.RaiseLibraryChanged(); }

    void Delete(Recording r)
    {
        if (!Licensing.Full) return;
        // A file already gone is removed from the list without asking.
        if (!File.Exists(r.File))
        {
            App.Data.Remove(r.Id);
            App.RaiseLibraryChanged();
            return;
        }
        var name = r.Title != "" ? r.Title : Path.GetFileName(r.File);
        if (MessageBox.Show(Window.GetWindow(this),
                $"Send this recording to the Recycle Bin?\n\n{name}\n{Fmt.Clock(r.DurationMs / 1000.0)}, {Fmt.Size(r.Size)}",
                "Reel", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;

        try
        {
            // With ThrowException, cancelling the shell dialog throws OperationCanceledException,
            // which is swallowed. The record is removed only after the delete succeeds.
            Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(r.File,
                Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin,
                Microsoft.VisualBasic.FileIO.UICancelOption.ThrowException);
            App.Data.Remove(r.Id);
        }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            MessageBox.Show(Window.GetWindow(this),
                "The recording could not be moved to the Recycle Bin, so it has been left where it is.\n\n" + e.Message,
                "Reel", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        // Raised in every outcome past the dialog, so the list reflects whatever happened.
        App.RaiseLibraryChanged();
    }

    /// <summary>
    /// Shared button builder; enabled lets a card show an action it cannot run yet.
    /// </summary>
    internal static Button ActionButton(string text, Action click, bool enabled = true)
    {
        var b = new Button { Content = text, Style = (Style)Application.Current.FindResource("Ghost"),
                             Margin = new Thickness(8, 0, 0, 0), IsEnabled = enabled, FontSize = 12.5 };
        b.Click += (_, _) => click();
        return b;
    }
}
