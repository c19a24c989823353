/*
 * Turns the command line into one action plus quiet and elevated flags, and rejects anything else
 * with an InvalidArguments exit code before any check or policy work begins.
 */
namespace RentaFen.KeyManager.BrowserExtensionSetup;

internal sealed record InstallerArguments(InstallerAction Action, bool Quiet, bool Elevated)
{
    internal static InstallerArguments Parse(string[] args)
    {
        // With no action flag the action stays Install, so an empty command line means
        // installation.
        var action = InstallerAction.Install;
        var actionChosen = false;
        var quiet = false;
        var elevated = false;

        foreach (var raw in args)
        {
            // Trimming and lower-casing make "/Repair " and "--REPAIR" equivalent, and blank
            // arguments are skipped.
            switch (raw.Trim().ToLowerInvariant())
            {
                case "":
                    break;
                case "/install" or "--install":
                    // Any second action flag fails, even a repeat of the same one: "/install
                    // --install" throws, while repeated quiet or elevated flags are harmless.
                    if (actionChosen) throw new InstallerException(InstallerExitCode.InvalidArguments, "Choose only one installer action.");
                    action = InstallerAction.Install; actionChosen = true; break;
                case "--repair" or "/repair":
                    if (actionChosen) throw new InstallerException(InstallerExitCode.InvalidArguments, "Choose only one installer action.");
                    action = InstallerAction.Repair; actionChosen = true; break;
                case "/uninstall" or "--uninstall":
                    if (actionChosen) throw new InstallerException(InstallerExitCode.InvalidArguments, "Choose only one installer action.");
                    action = InstallerAction.Uninstall; actionChosen = true; break;
                case "--quiet" or "/quiet": quiet = true; break;
                case "/elevated" or "--elevated": elevated = true; break;
                default: throw new InstallerException(InstallerExitCode.InvalidArguments, "The installer accepts only an action and optional quiet mode.");
            }
        }

        return new InstallerArguments(action, quiet, elevated);
    }
}
