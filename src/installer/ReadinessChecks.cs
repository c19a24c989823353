/*
 * Decides whether this computer is ready for an install, repair or uninstall. The checks run in a
 * fixed order, and the first failure throws an InstallerException whose exit code names the
 * reason. The order is Windows edition and build, then Chrome's presence and major version, then
 * domain, Entra or Chrome Enterprise management, then the published update feed (skipped for
 * uninstall), and last the existing Chrome policy. A passing run returns a one-line summary for
 * the form.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Security.Authentication;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Win32;

namespace RentaFen.KeyManager.BrowserExtensionSetup;

internal sealed record ReadinessResult(string Summary);

internal static class ReadinessChecks
{
    internal static ReadinessResult Check(InstallerAction action)
    {
        if (!OperatingSystem.IsWindows() || !Environment.Is64BitOperatingSystem)
            throw new InstallerException(InstallerExitCode.UnsupportedWindows, "This installer requires 64-bit Windows 11 or newer.");
        if (Environment.OSVersion.Version.Build < InstallerContract.MinimumWindowsBuild)
            throw new InstallerException(InstallerExitCode.UnsupportedWindows, "This installer requires Windows 11 or newer.");

        var chromePath = FindChrome();
        var chromeVersion = FileVersionInfo.GetVersionInfo(chromePath);
        var chromeMajor = ParseMajor(chromeVersion.ProductVersion ?? chromeVersion.FileVersion ?? string.Empty);
        if (chromeMajor < InstallerContract.MinimumChromeMajor)
            throw new InstallerException(InstallerExitCode.ChromeTooOld, $"Google Chrome {InstallerContract.MinimumChromeMajor} or newer is required.");

        if (!IsManagedComputer())
            throw new InstallerException(InstallerExitCode.UnmanagedComputer, "This internal extension requires an AD-joined, Microsoft Entra-joined, or Chrome Enterprise-managed computer.");

        // Uninstall skips the network check, so policy can still be removed when the feed is
        // unreachable.
        if (action != InstallerAction.Uninstall) ValidateUpdateFeed();
        PolicyEngine.ValidateExistingPolicy();
        return new ReadinessResult($"Ready: Chrome {chromeMajor}, managed Windows, and a valid Chrome policy.");
    }

    internal static void Ensure(InstallerAction action) => Check(action);

    private static string FindChrome()
    {
        // Searches the machine-wide 64-bit, 32-bit and per-user Chrome locations in that order and
        // uses the first file that exists.
        var candidates = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Google", "Chrome", "Application", "chrome.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Google", "Chrome", "Application", "chrome.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google", "Chrome", "Application", "chrome.exe")
        };
        var chromePath = candidates.FirstOrDefault(File.Exists);
        if (chromePath is null)
            throw new InstallerException(InstallerExitCode.ChromeMissing, "Google Chrome was not found on this computer.");
        return chromePath;
    }

    /// <summary>
    /// Takes the text before the first dot: "150.0.1234.5" gives 150, while an empty or non-numeric
    /// version gives 0 and so fails the minimum with ChromeTooOld.
    /// </summary>
    private static int ParseMajor(string value)
    {
        var first = value.Split('.', 2, StringSplitOptions.None)[0];
        return int.TryParse(first, out var major) ? major : 0;
    }

    private static bool IsManagedComputer()
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo("dsregcmd.exe")
            {
                Arguments = "/status",
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true
            }) ?? throw new InvalidOperationException();
            // Reading output starts before waiting, so a full output pipe cannot stop dsregcmd
            // from exiting.
            var output = process.StandardOutput.ReadToEndAsync();
            // After 15 seconds the process is killed and the computer counts as unmanaged, without
            // trying the registry evidence below.
            if (!process.WaitForExit(15_000))
            {
                process.Kill();
                return false;
            }

            var text = output.GetAwaiter().GetResult();
            if (HasPositiveDsregValue(text, "DomainJoined") || HasPositiveDsregValue(text, "AzureAdJoined"))
                return true;
        }
        catch
        {
            // Fall through to enterprise policy enrollment evidence.
        }

        // A failure to run dsregcmd, or no YES join state, falls back to looking for a non-blank
        // Chrome cloud enrollment token in either the machine or the user policy hive, read
        // through the 64-bit registry view.
        foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
        {
            using var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
            using var root = baseKey.OpenSubKey(InstallerContract.ChromePolicyRoot);
            if (root?.GetValue("CloudManagementEnrollmentToken") is string token && !string.IsNullOrWhiteSpace(token))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Matches a whole line such as "  DomainJoined : YES", ignoring case and surrounding spaces;
    /// NO or any other value does not count.
    /// </summary>
    private static bool HasPositiveDsregValue(string output, string propertyName)
        => Regex.IsMatch(output, $@"(?im)^\s*{Regex.Escape(propertyName)}\s*:\s*YES\s*$", RegexOptions.CultureInvariant);

    private static void ValidateUpdateFeed()
    {
        // Redirects are not followed, so a 3xx reply counts as unsuccessful and the feed is
        // reported unavailable; the whole request is limited to 15 seconds.
        using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(15) };
        HttpResponseMessage response;
        try
        {
            response = client.GetAsync(InstallerContract.UpdateManifestUrl).GetAwaiter().GetResult();
        }
        catch (HttpRequestException exception) when (exception.InnerException is AuthenticationException)
        {
            // Certificate or handshake failures arrive as an HttpRequestException wrapping an
            // AuthenticationException and get their own exit code.
            throw new InstallerException(InstallerExitCode.UpdateFeedTlsFailure, "The KeyManager Chrome update feed failed TLS validation.", exception);
        }
        catch (Exception exception)
        {
            throw new InstallerException(InstallerExitCode.UpdateFeedUnavailable, "The KeyManager Chrome update feed is unavailable.", exception);
        }
        if (!response.IsSuccessStatusCode)
            throw new InstallerException(InstallerExitCode.UpdateFeedUnavailable, "The KeyManager Chrome update feed did not return a successful response.");
        var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

        try
        {
            var manifest = XDocument.Parse(body, LoadOptions.PreserveWhitespace);
            // Elements are matched by local name, so a namespaced manifest still works; only the
            // first app element and its first updatecheck child are read.
            var app = manifest.Descendants().FirstOrDefault(item => item.Name.LocalName == "app");
            var updateCheck = app?.Elements().FirstOrDefault(item => item.Name.LocalName == "updatecheck");
            var appId = (string?)app?.Attribute("appid") ?? string.Empty;
            var codebase = (string?)updateCheck?.Attribute("codebase") ?? string.Empty;
            var version = (string?)updateCheck?.Attribute("version") ?? string.Empty;
            // Every condition must hold: the appid equals the expected extension ID exactly, the
            // version parses as a Version (so "1" alone fails), and the codebase is an absolute
            // HTTPS URL on the manifest's host under /browser-extension/.
            if (!string.Equals(appId, InstallerContract.ExtensionId, StringComparison.Ordinal) ||
                !Version.TryParse(version, out _) ||
                !Uri.TryCreate(codebase, UriKind.Absolute, out var codebaseUrl) ||
                codebaseUrl.Scheme != Uri.UriSchemeHttps ||
                !string.Equals(codebaseUrl.Host, new Uri(InstallerContract.UpdateManifestUrl).Host, StringComparison.OrdinalIgnoreCase) ||
                !codebaseUrl.AbsolutePath.StartsWith("/browser-extension/", StringComparison.Ordinal))
            {
                throw new InstallerException(InstallerExitCode.ExtensionIdentityMismatch, "The KeyManager Chrome update feed does not identify the approved extension.");
            }
        }
        catch (InstallerException) { throw; }
        catch (Exception exception)
        {
            // The identity error is rethrown unchanged above, so only parse and other failures
            // become the malformed-feed result.
            throw new InstallerException(InstallerExitCode.UpdateFeedUnavailable, "The KeyManager Chrome update feed is malformed.", exception);
        }
    }
}
