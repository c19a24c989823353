// Stand-in for Application.SetHighDpiMode and HighDpiMode, which Windows Forms has only from .NET Core 3.0 on;
// net48 (and Mono) lack them. On Windows it asks user32 for system DPI awareness; elsewhere it does nothing.
using System.Runtime.InteropServices;

namespace System.Windows.Forms;

internal enum HighDpiMode
{
    SystemAware = 1
}

internal static class ApplicationHighDpi
{
    /// <summary>
    /// Adds a static member to Application, so existing calls to Application.SetHighDpiMode compile
    /// unchanged.
    /// </summary>
    extension(Application)
    {
        // Returns false off Windows, for any other mode, or when user32 reports failure.
        public static bool SetHighDpiMode(HighDpiMode mode) =>
            OperatingSystem.IsWindows() && mode == HighDpiMode.SystemAware && SetProcessDPIAware();
    }

    [DllImport("user32.dll")]
    private static extern bool SetProcessDPIAware();
}
