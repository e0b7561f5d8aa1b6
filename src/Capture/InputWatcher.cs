using Reel.Core;
using static Reel.Core.Native;

namespace Reel.Capture;

/// <summary>A key with the modifiers held, as RegisterHotKey bits; Text is what the overlay shows.</summary>
public readonly record struct KeyStroke(int Mods, int Key)
{
    public string Text => Keys.Combo(Mods, Key);
}

/// <summary>
/// Global mouse clicks and key presses, through low-level hooks on a thread of their own. Keys are
/// only passed on to the caller, never stored or logged.
/// </summary>
public sealed class InputWatcher : IDisposable
{
    /// <summary>Left and right presses, in screen pixels; true for the right button.</summary>
    public event Action<int, int, bool>? Click;
    public event Action<KeyStroke>? Key;

    private readonly bool _clicks, _keys, _allKeys;
    // Held in fields so the collector can't free them while Windows still calls them.
    private readonly HookProc _mouseProc, _keyProc;
    private readonly Thread _thread;
    private uint _threadId;
    private int _held; // the key down now, so its auto-repeat is not shown again

    public InputWatcher(bool clicks, bool keys, bool allKeys)
    {
        (_clicks, _keys, _allKeys) = (clicks, keys, allKeys);
        _mouseProc = OnMouse;
        _keyProc = OnKey;
        using var ready = new ManualResetEventSlim();
        _thread = new Thread(() => Run(ready)) { IsBackground = true, Name = "Reel input" };
        _thread.Start();
        ready.Wait();
    }

    /// <summary>
    /// Whether a key is shown: with Ctrl, Alt or Win held, or a function key, unless every key is
    /// wanted. Shift alone is typing capitals. A modifier on its own is never shown.
    /// </summary>
    public static bool Shows(int mods, int vk, bool allKeys)
        => !Keys.IsModifier(vk) && (allKeys || (mods & ~Settings.ModShift) != 0 || Keys.IsFunction(vk));

    private void Run(ManualResetEventSlim ready)
    {
        _threadId = GetCurrentThreadId();
        // Makes the thread's message queue, so Dispose's WM_QUIT can't be lost.
        PeekMessageW(out _, 0, 0, 0, PM_NOREMOVE);
        nint module = GetModuleHandleW(null);
        nint mouse = _clicks ? SetWindowsHookExW(WH_MOUSE_LL, _mouseProc, module, 0) : 0;
        nint keys = _keys ? SetWindowsHookExW(WH_KEYBOARD_LL, _keyProc, module, 0) : 0;
        ready.Set();
        // Low-level hooks are called on this thread while it waits here.
        while (GetMessageW(out _, 0, 0, 0) > 0) { }
        if (mouse != 0) UnhookWindowsHookEx(mouse);
        if (keys != 0) UnhookWindowsHookEx(keys);
    }

    private unsafe nint OnMouse(int code, nint wParam, nint lParam)
    {
        if (code >= 0 && wParam is WM_LBUTTONDOWN or WM_RBUTTONDOWN)
        {
            var m = (MSLLHOOKSTRUCT*)lParam;
            Click?.Invoke(m->Pt.X, m->Pt.Y, wParam == WM_RBUTTONDOWN);
        }
        return CallNextHookEx(0, code, wParam, lParam);
    }

    private unsafe nint OnKey(int code, nint wParam, nint lParam)
    {
        if (code >= 0)
        {
            int vk = (int)((KBDLLHOOKSTRUCT*)lParam)->VkCode;
            if (wParam is WM_KEYUP or WM_SYSKEYUP) { if (vk == _held) _held = 0; }
            else if (wParam is WM_KEYDOWN or WM_SYSKEYDOWN && vk != _held)
            {
                _held = vk;
                // AltGr arrives as left Ctrl with right Alt; what it types is typing, not a shortcut.
                bool altGr = Down(0xA2) && Down(0xA5);
                int mods = (Down(0x11) && !altGr ? Settings.ModCtrl : 0) | (Down(0x12) && !altGr ? Settings.ModAlt : 0)
                         | (Down(0x10) ? Settings.ModShift : 0) | (Down(0x5B) || Down(0x5C) ? Settings.ModWin : 0);
                if (Shows(mods, vk, _allKeys)) Key?.Invoke(new KeyStroke(mods, vk));
            }
        }
        return CallNextHookEx(0, code, wParam, lParam);
    }

    private static bool Down(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;

    public void Dispose()
    {
        PostThreadMessageW(_threadId, WM_QUIT, 0, 0);
        _thread.Join();
    }
}
