/*
 * Runs the readiness checks and then the policy change for one action, turning every outcome into
 * a logged integer exit code used by both the quiet path and the form.
 */
namespace RentaFen.KeyManager.BrowserExtensionSetup;

internal static class InstallerOperations
{
    internal static int Execute(InstallerAction action)
    {
        try
        {
            ReadinessChecks.Ensure(action);
            PolicyEngine.Apply(action);
            InstallerLog.Write("completed", action.ToString().ToLowerInvariant());
            return 0;
        }
        catch (InstallerException ex)
        {
            InstallerLog.Write(ex.ExitCode.ToString().ToLowerInvariant(), ex.Message);
            return (int)ex.ExitCode;
        }
        catch (Exception ex)
        {
            // Any other failure reports PolicyWriteFailed and logs only the exception type name.
            InstallerLog.Write("unexpected-failure", ex.GetType().Name);
            return (int)InstallerExitCode.PolicyWriteFailed;
        }
    }
}
