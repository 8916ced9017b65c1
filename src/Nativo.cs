/*
 * Gives the window code access to user32 and dwmapi calls. PintarBarra is the only helper with
 * logic: it sets the title bar's dark-mode flag, then the caption and border color, then a
 * near-white or near-black caption text color, each passed by reference as a 4-byte int.
 */
using System;
using System.Runtime.InteropServices;

namespace DranoRex {
    static class Nativo {
        public const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
        public const int DWMWA_BORDER_COLOR = 34;
        public const int DWMWA_CAPTION_COLOR = 35;
        public const int DWMWA_TEXT_COLOR = 36;
        public const int SW_RESTORE = 9;
        public const int ASFW_ANY = -1;
        public const int MF_STRING = 0x0, MF_SEPARATOR = 0x800, WM_SYSCOMMAND = 0x112;

        /// <summary>
        /// PintarBarra ignores the returned status; its catch sees only thrown exceptions, such as
        /// a missing DLL or entry point.
        /// </summary>
        [DllImport("dwmapi.dll")]
        public static extern int DwmSetWindowAttribute(IntPtr hwnd, int atributo, ref int valor, int tamanho);
        [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")] public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        [DllImport("user32.dll")] public static extern bool AllowSetForegroundWindow(int dwProcessId);
        [DllImport("user32.dll")] public static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern bool AppendMenu(IntPtr hMenu, int uFlags, int uIDNewItem, string lpNewItem);

        /// <summary>COLORREF: r na parte baixa.</summary>
        public static int CorDoWindows(int r, int g, int b) { return (b << 16) | (g << 8) | r; }

        public static void PintarBarra(IntPtr janela, int r, int g, int b, bool escura) {
            try {
                int v = escura ? 1 : 0;
                DwmSetWindowAttribute(janela, DWMWA_USE_IMMERSIVE_DARK_MODE, ref v, 4);
                // Caption and border share one value: with r=5, g=5, b=6, CorDoWindows puts blue
                // high and red low, giving 0x060505.
                int cor = CorDoWindows(r, g, b);
                DwmSetWindowAttribute(janela, DWMWA_CAPTION_COLOR, ref cor, 4);
                DwmSetWindowAttribute(janela, DWMWA_BORDER_COLOR, ref cor, 4);
                // A dark caption gets light text and a light caption gets dark text, following
                // escura.
                int texto = escura ? CorDoWindows(0xF4, 0xF4, 0xF5) : CorDoWindows(0x09, 0x09, 0x0B);
                DwmSetWindowAttribute(janela, DWMWA_TEXT_COLOR, ref texto, 4);
            } catch { /* Windows antigo sem DWM: janela segue do jeito que estiver */ }
        }
    }
}
