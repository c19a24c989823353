/*
 * Holds the fixed values that the checks and policy code share: the extension identity, its update
 * feed, the minimum Chrome and Windows builds, and the Chrome policy registry paths.
 */
namespace RentaFen.KeyManager.BrowserExtensionSetup;

internal static class InstallerContract
{
    internal const string ProductName = "RentaFen KeyManager";
    internal const string ExtensionId = "ahnadlmoimiabpkfbngpblfncfmfjmdo";
    internal const string UpdateManifestUrl = "https://keymanager.rentafen.example/browser-extension/updates.xml";
    internal const string KeyManagerAddress = "192.168.14.1";
    /// <summary>
    /// Compared only with the part of Chrome's version before the first dot.
    /// </summary>
    internal const int MinimumChromeMajor = 150;
    internal const int MinimumWindowsBuild = 22000;

    internal const string ChromePolicyRoot = @"SOFTWARE\Policies\Google\Chrome";
    internal const string ExtensionSettings = "ExtensionSettings";
    /// <summary>
    /// Joins the address with port 443 and the public address-space label into one override entry.
    /// </summary>
    internal const string AddressSpaceOverride = KeyManagerAddress + ":443=public";
    internal const string AddressSpacePolicyPath = ChromePolicyRoot + @"\LocalNetworkAccessIpAddressSpaceOverrides";
    internal const string ForceInstallPolicyPath = ChromePolicyRoot + @"\ExtensionInstallForcelist";

    internal static readonly string[] LocalNetworkPolicyPaths =
    [
        ChromePolicyRoot + @"\LocalNetworkAccessAllowedForUrls",
        ChromePolicyRoot + @"\LocalNetworkAllowedForUrls"
    ];
}
