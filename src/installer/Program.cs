/*
 * Chooses how the installer runs. Invalid arguments end with their exit code. A quiet run with
 * neither administrator rights nor the elevated flag stops with ElevationRequired. Quiet or
 * elevated runs apply the action without a window and return its code, and anything else opens the
 * form.
 */
using System.Security.Principal;

namespace RentaFen.KeyManager.BrowserExtensionSetup;

internal static class Program
{
    /// <summary>
    /// WinForms needs a single-threaded apartment on the main thread.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        InstallerArguments arguments;
        try
        {
            arguments = InstallerArguments.Parse(args);
        }
        catch (InstallerException ex)
        {
            InstallerLog.Write("invalid-arguments", ex.Message);
            return (int)ex.ExitCode;
        }

        if (arguments.Quiet && !arguments.Elevated && !IsAdministrator())
        {
            InstallerLog.Write("elevation-required", arguments.Action.ToString().ToLowerInvariant());
            return (int)InstallerExitCode.ElevationRequired;
        }

        if (arguments.Quiet || arguments.Elevated)
        {
            return InstallerOperations.Execute(arguments.Action);
        }

        ApplicationConfiguration.Initialize();
        Application.Run(new InstallerForm(arguments.Action));
        return 0;
    }

    internal static bool IsAdministrator()
    {
        // Under UAC an administrator running unelevated holds a filtered token, so this returns
        // false until the process is elevated.
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }
}

internal sealed class InstallerException(InstallerExitCode exitCode, string message, Exception? inner = null)
    : Exception(message, inner)
{
    /// <summary>
    /// The code that Main or Execute returns as the process exit code for this failure.
    /// </summary>
    internal InstallerExitCode ExitCode { get; } = exitCode;
}
