/*
 * Tests PolicyEngine.Apply and InstallerOperations.Execute against the 64-bit local machine
 * registry. Each test seeds Chrome policy values through the helpers below, runs one action and
 * reads the values back. The constructor and Dispose both delete the Chrome policy root, so every
 * test starts and ends without it. List policies are held as subkeys whose value names are decimal
 * numbers, which Set writes and Values reads in numeric order.
 */
using System.Text.Json.Nodes;
using Microsoft.Win32;
using RentaFen.KeyManager.BrowserExtensionSetup;
using Xunit;

// Every test that touches Mono's registry stays in this class, so xunit never runs two of them at once.
public class ChromePolicyTests : IDisposable
{
    private const string Origin = "chrome-extension://" + InstallerContract.ExtensionId;
    /// <summary>
    /// An entry for an unrelated extension. Other wraps it alone as a JSON object, so comparing
    /// against it as a string checks that the entry survives exactly as written.
    /// </summary>
    private const string OtherEntry = "\"otherextensionidotherextensionid\":{\"installation_mode\":\"allowed\"}";
    private const string Other = "{" + OtherEntry + "}";
    /// <summary>
    /// The entry that install is expected to write for the key manager. Uninstall must remove it.
    /// </summary>
    private const string KeyManagerEntry = "\"" + InstallerContract.ExtensionId
        + "\":{\"installation_mode\":\"normal_installed\",\"update_url\":\"" + InstallerContract.UpdateManifestUrl + "\"}";

    /// <summary>
    /// Running the cleanup first clears keys that an earlier aborted run left behind.
    /// </summary>
    public ChromePolicyTests() => Dispose();

    public void Dispose()
    {
        using var machine = Machine();
        // Passing false makes cleanup succeed when the root was never created.
        machine.DeleteSubKeyTree(InstallerContract.ChromePolicyRoot, throwOnMissingSubKey: false);
    }

    [Fact]
    public void QuietInstallStopsAtWindows11AndLeavesPolicy()
    {
        SetSettings(Other);
        // On the test host Execute is expected to return the unsupported-Windows code. It must
        // also leave the seeded settings string and the address space list untouched.
        Assert.Equal((int)InstallerExitCode.UnsupportedWindows, InstallerOperations.Execute(InstallerAction.Install));
        Assert.Equal(Other, Settings());
        Assert.Empty(Values(InstallerContract.AddressSpacePolicyPath));
    }

    [Fact]
    public void InstallWritesKeyManagerPolicyAndRemovesLegacyForcelist()
    {
        SetSettings(Other);
        // A legacy forcelist entry for this extension with an old update URL sits beside another
        // extension's entry, which must remain.
        Set(InstallerContract.ForceInstallPolicyPath,
            InstallerContract.ExtensionId + ";https://old.example/updates.xml", "otherext;https://other.example/updates.xml");

        PolicyEngine.Apply(InstallerAction.Install);

        // The settings are parsed rather than compared as text, so the test checks the entries and
        // not their formatting.
        var settings = JsonNode.Parse(Settings()!)!.AsObject();
        Assert.NotNull(settings["otherextensionidotherextensionid"]);
        Assert.Equal("normal_installed", (string?)settings[InstallerContract.ExtensionId]!["installation_mode"]);
        Assert.Equal(InstallerContract.UpdateManifestUrl, (string?)settings[InstallerContract.ExtensionId]!["update_url"]);
        foreach (var path in InstallerContract.LocalNetworkPolicyPaths)
            Assert.Equal([Origin], Values(path));
        Assert.Equal([InstallerContract.AddressSpaceOverride], Values(InstallerContract.AddressSpacePolicyPath));
        Assert.Equal(["otherext;https://other.example/updates.xml"], Values(InstallerContract.ForceInstallPolicyPath));
    }

    [Fact]
    public void RepairLeavesOneOfEachDuplicateAndKeepsUnrelatedValues()
    {
        foreach (var path in InstallerContract.LocalNetworkPolicyPaths)
            Set(path, Origin, "https://intranet.example", Origin);
        Set(InstallerContract.AddressSpacePolicyPath,
            InstallerContract.AddressSpaceOverride, "10.0.0.1:443=private", InstallerContract.AddressSpaceOverride);

        PolicyEngine.Apply(InstallerAction.Repair);

        foreach (var path in InstallerContract.LocalNetworkPolicyPaths)
            Assert.Equal([Origin, "https://intranet.example"], Values(path));
        Assert.Equal([InstallerContract.AddressSpaceOverride, "10.0.0.1:443=private"], Values(InstallerContract.AddressSpacePolicyPath));
    }

    [Fact]
    public void UninstallRemovesOnlyKeyManagerPolicy()
    {
        SetSettings("{" + KeyManagerEntry + "}");
        PolicyEngine.Apply(InstallerAction.Uninstall);
        // When the key manager's entry was the only one, the settings value is expected to be
        // deleted, not left as an empty object.
        Assert.Null(Settings());

        SetSettings("{" + OtherEntry + "," + KeyManagerEntry + "}");
        foreach (var path in InstallerContract.LocalNetworkPolicyPaths)
            Set(path, "https://intranet.example", Origin);
        Set(InstallerContract.AddressSpacePolicyPath, InstallerContract.AddressSpaceOverride, "10.0.0.1:443=private");
        // This forcelist entry is the bare id without a ";url" part, and it is still expected to
        // be removed.
        Set(InstallerContract.ForceInstallPolicyPath, "otherext;https://other.example/updates.xml", InstallerContract.ExtensionId);

        PolicyEngine.Apply(InstallerAction.Uninstall);

        Assert.Equal(Other, Settings());
        foreach (var path in InstallerContract.LocalNetworkPolicyPaths)
            Assert.Equal(["https://intranet.example"], Values(path));
        Assert.Equal(["10.0.0.1:443=private"], Values(InstallerContract.AddressSpacePolicyPath));
        Assert.Equal(["otherext;https://other.example/updates.xml"], Values(InstallerContract.ForceInstallPolicyPath));
    }

    [Fact]
    public void MalformedExtensionSettingsStopsApplyAndLeavesTheKey()
    {
        SetSettings("not json");
        Set(InstallerContract.AddressSpacePolicyPath, "10.0.0.1:443=private");

        // Malformed JSON must throw before anything is written. The settings and address space
        // values stay as seeded, and the first local network list is never created.
        var failure = Assert.Throws<InstallerException>(() => PolicyEngine.Apply(InstallerAction.Install));

        Assert.Equal(InstallerExitCode.PolicyMalformed, failure.ExitCode);
        Assert.Equal("not json", Settings());
        Assert.Equal(["10.0.0.1:443=private"], Values(InstallerContract.AddressSpacePolicyPath));
        Assert.Empty(Values(InstallerContract.LocalNetworkPolicyPaths[0]));
    }

    /// <summary>
    /// Registry64 selects the 64-bit view whatever the bitness of the test process.
    /// </summary>
    private static RegistryKey Machine() => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

    private static void SetSettings(string json)
    {
        using var machine = Machine();
        using var chrome = machine.CreateSubKey(InstallerContract.ChromePolicyRoot);
        chrome.SetValue(InstallerContract.ExtensionSettings, json, RegistryValueKind.String);
    }

    private static string? Settings()
    {
        using var machine = Machine();
        using var chrome = machine.OpenSubKey(InstallerContract.ChromePolicyRoot);
        // Returns null when the root key or the value is missing, or when the value is not a
        // string.
        return chrome?.GetValue(InstallerContract.ExtensionSettings) as string;
    }

    // Lays out a policy list numbered from 1, adding to the values already there.
    private static void Set(string path, params string[] values)
    {
        using var machine = Machine();
        using var key = machine.CreateSubKey(path);
        // Numbering continues from the count of existing names. With "1" and "2" present, the new
        // values become "3" and "4". This holds only if the existing names already run from 1
        // without gaps.
        var next = key.GetValueNames().Length;
        foreach (var value in values)
            key.SetValue((++next).ToString(), value, RegistryValueKind.String);
    }

    private static string[] Values(string path)
    {
        using var machine = Machine();
        using var key = machine.OpenSubKey(path);
        // Names are sorted as integers, so "10" follows "9". A missing key yields an empty array,
        // and a non-numeric name would make int.Parse throw.
        return key is null ? [] : key.GetValueNames().OrderBy(int.Parse).Select(name => (string)key.GetValue(name)!).ToArray();
    }
}
