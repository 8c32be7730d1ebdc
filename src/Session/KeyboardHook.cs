using System.Runtime.InteropServices;

namespace NorvoRio.Remote.App.Session;

/// <summary>A low-level keyboard hook (WH_KEYBOARD_LL): every key goes to the callback, which swallows it by
/// returning true, so Alt+Tab and the Windows key reach the remote machine while the window has focus.</summary>
public sealed class KeyboardHook : IDisposable
{
    private delegate nint HookProc(int code, nint wParam, nint lParam);

    [StructLayout(LayoutKind.Sequential)]
    private struct KbdLlHookStruct { public uint VkCode, ScanCode, Flags, Time; public nint ExtraInfo; }

    [DllImport("user32.dll", SetLastError = true)] private static extern nint SetWindowsHookEx(int id, HookProc proc, nint module, uint thread);
    [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("user32.dll")] private static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);
    [DllImport("kernel32.dll")] private static extern nint GetModuleHandle(string? name);

    private readonly Func<ushort, ushort, bool, bool, bool> _onKey;
    private readonly HookProc _proc;   // held so the delegate outlives the native hook
    private nint _hook;

    public KeyboardHook(Func<ushort, ushort, bool, bool, bool> onKey)
    {
        _onKey = onKey;
        _proc = Proc;
        _hook = SetWindowsHookEx(13, _proc, GetModuleHandle(null), 0);
    }

    private nint Proc(int code, nint wParam, nint lParam)
    {
        if (code >= 0)
        {
            var k = Marshal.PtrToStructure<KbdLlHookStruct>(lParam);
            var down = wParam is 0x100 or 0x104;   // WM_KEYDOWN, WM_SYSKEYDOWN
            if (_onKey((ushort)k.ScanCode, (ushort)k.VkCode, (k.Flags & 1) != 0, down)) return 1;
        }
        return CallNextHookEx(_hook, code, wParam, lParam);
    }

    public void Dispose()
    {
        if (_hook != 0) UnhookWindowsHookEx(_hook);
        _hook = 0;
    }
}
