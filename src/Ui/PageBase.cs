using System.Windows.Controls;
using Reel.Core;

namespace Reel.Ui;

/// <summary>A page of the main window. MainWindow shows one at a time and tells it so.</summary>
public abstract class PageBase : UserControl
{
    /// <summary>The name in the sidebar and the heading above the page.</summary>
    public abstract string Title { get; }

    /// <summary>The page has come on screen; pages reload what may have changed meanwhile.</summary>
    public virtual void Shown() { }

    /// <summary>The page has left the screen, or the window was hidden.</summary>
    public virtual void Hidden() { }

    /// <summary>The main window's regular tick, for the page on screen.</summary>
    public virtual void Tick() { }

    /// <summary>Runs slow work off the UI thread, then hands its result to the page back on it.</summary>
    protected async void Load<T>(Func<T> work, Action<T> done)
    {
        // Nothing awaits this, so a failure is caught here rather than lost with the task.
        try { done(await Task.Run(work)); }
        catch (Exception e) { Log.Write(Title + ": " + e.Message); }
    }
}
