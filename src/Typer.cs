/*
 * Types a login into another window by sending synthetic keystrokes with SendInput. Fill brings
 * the given window to the front, waits, types the username, presses Tab and then types the
 * password. WindowTitle and ProcessName describe a window handle, for example one saved earlier
 * from GetForegroundWindow, so callers can tell which window will get the text. Type turns each
 * UTF-16 unit into a key-down and key-up pair. Send logs when Windows accepts fewer events than it
 * was given.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace PrileNix
{
    // 앞에 있던 창에 아이디 · Tab · 비밀번호를 쳐 줘요
    internal static class Typer
    {
        const uint INPUT_KEYBOARD = 1, KEYEVENTF_KEYUP = 0x2, KEYEVENTF_UNICODE = 0x4;
        const ushort VK_TAB = 0x09;

        [StructLayout(LayoutKind.Sequential)] struct MOUSEINPUT { public int dx, dy; public uint mouseData, dwFlags, time; public IntPtr dwExtraInfo; }
        [StructLayout(LayoutKind.Sequential)] struct KEYBDINPUT { public ushort wVk, wScan; public uint dwFlags, time; public IntPtr dwExtraInfo; }
        // the union is as large as MOUSEINPUT, so the size is what Windows expects (40 on 64-bit, 28 on 32-bit)
        [StructLayout(LayoutKind.Explicit)] struct InputUnion { [FieldOffset(0)] public MOUSEINPUT mi; [FieldOffset(0)] public KEYBDINPUT ki; }
        /// <summary>
        /// Send passes Marshal.SizeOf of this struct as the size argument, and SendInput rejects
        /// the batch if that size does not match.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] struct INPUT { public uint type; public InputUnion u; }

        [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr h);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(IntPtr h, StringBuilder s, int max);
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
        [DllImport("user32.dll", SetLastError = true)] static extern uint SendInput(uint n, INPUT[] inputs, int size);

        public static string WindowTitle(IntPtr h)
        {
            var sb = new StringBuilder(512);
            // GetWindowText copies at most Capacity minus one characters, so a title longer than
            // 511 characters is cut short.
            GetWindowText(h, sb, sb.Capacity);
            return sb.ToString();
        }

        public static string ProcessName(IntPtr h)
        {
            // Any failure, such as the process exiting between the two calls, gives an empty
            // string instead of an exception.
            try { uint pid; GetWindowThreadProcessId(h, out pid); return Process.GetProcessById((int)pid).ProcessName; }
            catch { return string.Empty; }
        }

        public static void Fill(IntPtr h, string username, string password)
        {
            if (h == IntPtr.Zero) return;
            SetForegroundWindow(h);
            Thread.Sleep(150); // let the window take the focus first
            // Tab is pressed only after a non-empty username, so a password-only entry types
            // straight into the field that has focus.
            if (!string.IsNullOrEmpty(username)) { Type(username); Key(VK_TAB); }
            // A null or empty password builds an empty array, which Send skips.
            Type(password ?? string.Empty);
        }

        static void Send(INPUT[] l)
        {
            // SendInput returns how many events it inserted. Any shortfall is logged with the last
            // Win32 error, and the call still returns normally.
            if (l.Length > 0 && SendInput((uint)l.Length, l, Marshal.SizeOf(typeof(INPUT))) != l.Length)
                Program.Log("입력 보내기 실패: " + Marshal.GetLastWin32Error());
        }

        static INPUT In(ushort vk, ushort scan, uint flags) { return new INPUT { type = INPUT_KEYBOARD, u = new InputUnion { ki = new KEYBDINPUT { wVk = vk, wScan = scan, dwFlags = flags } } }; }

        static void Type(string s)
        {
            var l = new INPUT[s.Length * 2];
            // With KEYEVENTF_UNICODE and wVk 0, the character goes in wScan, so the keyboard
            // layout does not matter. For example, "ab" gives four events: a down, a up, b down, b
            // up. A character outside the BMP is sent as two surrogate units, each with its own
            // pair.
            for (int i = 0; i < s.Length; i++) { l[2 * i] = In(0, s[i], KEYEVENTF_UNICODE); l[2 * i + 1] = In(0, s[i], KEYEVENTF_UNICODE | KEYEVENTF_KEYUP); }
            Send(l);
        }

        /// <summary>
        /// Key sends a virtual-key code with no scan code, as one down and one up event in a single
        /// batch.
        /// </summary>
        static void Key(ushort vk) { Send(new[] { In(vk, 0, 0), In(vk, 0, KEYEVENTF_KEYUP) }); }
    }
}
