/*
 * Checks that InstallerArguments.Parse maps each action switch and its flags to a record, and
 * rejects bad command lines with the invalid-arguments exit code.
 */
using RentaFen.KeyManager.BrowserExtensionSetup;
using Xunit;

public class InstallerArgumentsTests
{
    [Theory]
    [InlineData("/install", (int)InstallerAction.Install)]
    [InlineData("--install", (int)InstallerAction.Install)]
    [InlineData("/repair", (int)InstallerAction.Repair)]
    [InlineData("--repair", (int)InstallerAction.Repair)]
    [InlineData("/uninstall", (int)InstallerAction.Uninstall)]
    [InlineData("--uninstall", (int)InstallerAction.Uninstall)]
    public void ParseTakesEachActionAndItsSwitches(string action, int expected)
    {
        // Each action is accepted with either a "/" or a "--" prefix, before or after the quiet
        // and elevated switches. Both flags are expected to be set.
        Assert.Equal(new InstallerArguments((InstallerAction)expected, true, true), InstallerArguments.Parse([action, "/quiet", "--elevated"]));
        Assert.Equal(new InstallerArguments((InstallerAction)expected, true, true), InstallerArguments.Parse(["--quiet", action, "/elevated"]));
    }

    [Theory]
    [InlineData("/install", "--repair")]
    [InlineData("/repair", "/bogus")]
    public void ParseRefusesASecondActionOrAnUnknownSwitch(string first, string second)
    {
        // A second action, or a switch Parse does not know, fails with InvalidArguments rather
        // than being ignored.
        var refused = Assert.Throws<InstallerException>(() => InstallerArguments.Parse([first, second]));
        Assert.Equal(InstallerExitCode.InvalidArguments, refused.ExitCode);
    }
}
