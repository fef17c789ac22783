/*
 * Registers Ctrl+Shift+Space as a system-wide hotkey on a hidden NativeWindow, and opens the quick
 * window through Tray.I.ShowQuick when Windows posts WM_HOTKEY to that window. Register creates
 * the window only once. Unregister releases the hotkey first and then destroys the window.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PrileNix
{
    // Ctrl+Shift+Space — 어느 창에서든 빠른 창을 열어요
    internal static class Hotkey
    {
        const int WM_HOTKEY = 0x0312, ID = 1;
        /// <summary>
        /// MOD_NOREPEAT stops Windows from posting WM_HOTKEY again while the keys are held down.
        /// </summary>
        const uint MOD_CONTROL = 0x2, MOD_SHIFT = 0x4, MOD_NOREPEAT = 0x4000;
        [DllImport("user32.dll")] static extern bool RegisterHotKey(IntPtr hWnd, int id, uint mods, uint vk);
        [DllImport("user32.dll")] static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        class Sink : NativeWindow
        {
            protected override void WndProc(ref Message m)
            {
                if (m.Msg == WM_HOTKEY) Tray.I.ShowQuick();
                base.WndProc(ref m);
            }
        }
        static Sink sink;

        public static void Register()
        {
            if (sink == null) { sink = new Sink(); sink.CreateHandle(new CreateParams { Caption = "PrileNix hotkey" }); }
            // If another program already holds the combination, the failure is only logged and the
            // hidden window is kept.
            if (!RegisterHotKey(sink.Handle, ID, MOD_CONTROL | MOD_SHIFT | MOD_NOREPEAT, (uint)Keys.Space)) Program.Log("단축키를 쓸 수 없어요 (다른 프로그램이 쓰는 중)");
        }

        public static void Unregister()
        {
            if (sink == null) return;
            UnregisterHotKey(sink.Handle, ID);
            // Setting sink to null makes a later Register create a fresh window before it
            // registers again.
            sink.DestroyHandle(); sink = null;
        }
    }
}
