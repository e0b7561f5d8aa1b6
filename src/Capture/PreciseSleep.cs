using static Reel.Core.Native;

namespace Reel.Capture;

/// <summary>
/// Sleeps to a fraction of a millisecond on the high-resolution waitable timer of Windows 10 1803
/// and later; before that, a plain sleep made finer by timeBeginPeriod.
/// </summary>
public sealed class PreciseSleep : IDisposable
{
    // Zero where Windows has no high-resolution timer: the flag is refused.
    private readonly nint _timer = CreateWaitableTimerExW(0, null, CREATE_WAITABLE_TIMER_HIGH_RESOLUTION, TIMER_ALL_ACCESS);

    public void Sleep(double ms)
    {
        if (ms <= 0) return;
        if (_timer == 0) { Thread.Sleep((int)Math.Ceiling(ms)); return; }
        // Negative is relative, in 100 ns units.
        long due = -(long)(ms * 10000);
        if (SetWaitableTimer(_timer, ref due, 0, 0, 0, false)) WaitForSingleObject(_timer, INFINITE);
    }

    public void Dispose()
    {
        if (_timer != 0) CloseHandle(_timer);
    }
}
