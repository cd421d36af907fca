using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Kiosk
{
    /// The DPI awareness modes the program asks for, valued as Windows' DPI_AWARENESS_CONTEXT.
    internal enum HighDpiMode
    {
        PerMonitorV2 = -4,
    }

    /// Members that newer .NET has and net48 lacks, as the program calls them.
    internal static class Compat
    {
        extension(Environment)
        {
            public static int ProcessId => Process.GetCurrentProcess().Id;

            /// The entry assembly's path: the exe on Windows, not the mono runtime that runs it here;
            /// the process's own file when no managed exe started it.
            public static string? ProcessPath =>
                Assembly.GetEntryAssembly()?.Location ?? Process.GetCurrentProcess().MainModule?.FileName;

            public static long TickCount64 => (long)GetTickCount64();
        }

        extension(Math)
        {
            public static int Clamp(int value, int min, int max) =>
                value < min ? min : value > max ? max : value;
        }

        extension(Application)
        {
            public static bool SetHighDpiMode(HighDpiMode mode) =>
                SetProcessDpiAwarenessContext((IntPtr)(int)mode);
        }

        extension(TextBox textBox)
        {
            /// The grey hint shown while the box is empty (EM_SETCUEBANNER).
            public string PlaceholderText
            {
                set => SendMessage(textBox.Handle, 0x1501, (IntPtr)1, value);
            }
        }

        [DllImport("kernel32.dll")]
        static extern ulong GetTickCount64();

        [DllImport("user32.dll", SetLastError = true)]
        static extern bool SetProcessDpiAwarenessContext(IntPtr value);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "SendMessageW")]
        static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, string lParam);
    }
}

namespace System.Runtime.CompilerServices
{
    /// Lets net48 compile the record's init-only members.
    internal static class IsExternalInit
    {
    }
}
