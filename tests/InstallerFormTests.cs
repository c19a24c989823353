/*
 * Opens the install window on the test host and checks that it reports not-ready and that the
 * install button leaves policy alone.
 */
using System.Reflection;
using RentaFen.KeyManager.BrowserExtensionSetup;
using Xunit;

public class InstallerFormTests
{
    [Fact]
    public void WindowShowsReadinessAndInstallStopsBeforeAnyPolicyChange()
    {
        using var form = new InstallerForm(InstallerAction.Install);
        var status = Control<Label>(form, "status");
        form.Show();
        // Pending window messages are processed before the status label is read.
        Application.DoEvents();
        Assert.Equal("Not ready: This installer requires 64-bit Windows 11 or newer.\r\n\r\nNo Chrome policy was changed.", status.Text);

        Control<Button>(form, "install").PerformClick();
        Assert.StartsWith("Install could not start: ", status.Text);
        Assert.EndsWith("No Chrome policy was changed.", status.Text);
    }

    /// <summary>
    /// Reads a private control field by name through reflection. A renamed field makes GetField
    /// return null, and the test then fails with a null dereference.
    /// </summary>
    private static T Control<T>(InstallerForm form, string name) =>
        (T)typeof(InstallerForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;
}
