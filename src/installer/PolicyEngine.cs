/*
 * Manages one extension's Chrome machine policy in the 64-bit HKLM registry view, with rollback.
 * Apply snapshots the ExtensionSettings value and every value under the managed policy keys, then
 * makes the install or uninstall edits and verifies the result. Any failure restores the snapshot
 * and surfaces as an InstallerException. Install merges an entry into the ExtensionSettings JSON,
 * keeps exactly one matching value in each list-style policy key, and strips legacy force-install
 * entries; uninstall removes all of them. ReadExtensionSettings is the single parser, and it
 * rejects a present value that is not a JSON object.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace RentaFen.KeyManager.BrowserExtensionSetup;

/// <summary>
/// Apply only checks for Uninstall, so Repair takes exactly the same path as Install.
/// </summary>
internal enum InstallerAction
{
    Install = 0,
    Repair = 1,
    Uninstall = 2
}

/// <summary>
/// Of these codes, PolicyEngine itself raises only PolicyMalformed, PolicyWriteFailed,
/// RollbackFailed and PolicyVerificationFailed.
/// </summary>
internal enum InstallerExitCode
{
    Success = 0,
    InvalidArguments = 2,
    UnsupportedWindows = 10,
    ChromeMissing = 11,
    ChromeTooOld = 12,
    UnmanagedComputer = 13,
    UpdateFeedUnavailable = 14,
    UpdateFeedTlsFailure = 15,
    ExtensionIdentityMismatch = 16,
    PolicyMalformed = 17,
    ElevationRequired = 18,
    PolicyWriteFailed = 19,
    RollbackFailed = 20,
    PolicyVerificationFailed = 21
}

/// <summary>
/// The value and its registry kind are stored together so that a restore writes the value back with
/// its original type.
/// </summary>
internal sealed record RegistryValueSnapshot(
    object Value,
    RegistryValueKind Kind);

/// <summary>
/// A null ExtensionSettings means the value did not exist. ExistingPaths separates a key that
/// existed but was empty from a key that was absent, and Values holds entries only for paths in
/// ExistingPaths.
/// </summary>
internal sealed class RegistrySnapshot
{
    internal RegistryValueSnapshot? ExtensionSettings { get; set; }
    internal Dictionary<string, Dictionary<string, RegistryValueSnapshot>> Values { get; } =
        new(StringComparer.OrdinalIgnoreCase);
    internal HashSet<string> ExistingPaths { get; } = new(StringComparer.OrdinalIgnoreCase);
}

internal static class PolicyEngine
{
    /// <summary>
    /// Rollback treats these keys as wholly owned. On restore, each key is either cleared and
    /// refilled from the snapshot or deleted with its subtree if it did not exist before.
    /// </summary>
    private static readonly string[] ManagedPaths =
    {
        InstallerContract.LocalNetworkPolicyPaths[0],
        InstallerContract.LocalNetworkPolicyPaths[1],
        InstallerContract.AddressSpacePolicyPath,
        InstallerContract.ForceInstallPolicyPath
    };

    /// <summary>
    /// Performs no writes. It only parses, so a malformed ExtensionSettings value throws
    /// PolicyMalformed before any change is attempted.
    /// </summary>
    internal static void ValidateExistingPolicy()
    {
        using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        ReadExtensionSettings(key);
    }

    internal static void Apply(InstallerAction action)
    {
        using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        // Capture runs outside the try, so an exception while snapshotting propagates unwrapped
        // and nothing is rolled back.
        var snapshot = Capture(baseKey);

        try
        {
            if (action == InstallerAction.Uninstall)
                ApplyUninstall(baseKey);
            else
                ApplyInstall(baseKey);
            // Verify sits inside the try, so a state mismatch also triggers the restore.
            Verify(baseKey, action);
        }
        catch (InstallerException)
        {
            // Keeps the original code, such as PolicyMalformed or PolicyVerificationFailed. If the
            // restore itself fails, RollbackFailed is thrown instead and this rethrow is never
            // reached.
            RestoreOrThrow(baseKey, snapshot);
            throw;
        }
        catch (Exception ex)
        {
            RestoreOrThrow(baseKey, snapshot);
            // Any other failure, such as a registry access error, is reported as PolicyWriteFailed
            // after the restore.
            throw new InstallerException(
                InstallerExitCode.PolicyWriteFailed,
                "Chrome policy could not be updated; the prior policy was restored.",
                ex);
        }
    }

    private static void ApplyInstall(RegistryKey baseKey)
    {
        // Entries for other extensions are preserved. Only this extension's entry is replaced as a
        // whole, and a missing value starts from an empty object.
        var settings = ReadExtensionSettings(baseKey) ?? new JsonObject();
        settings[InstallerContract.ExtensionId] = new JsonObject
        {
            ["installation_mode"] = "normal_installed",
            ["update_url"] = InstallerContract.UpdateManifestUrl
        };

        using (var chrome = baseKey.CreateSubKey(
            InstallerContract.ChromePolicyRoot,
            writable: true))
        {
            // The compact JSON is stored as REG_SZ. The value list edits below reuse the same
            // baseKey.
            chrome.SetValue(
                InstallerContract.ExtensionSettings,
                settings.ToJsonString(new JsonSerializerOptions { WriteIndented = false }),
                RegistryValueKind.String);

            EnsurePolicyValue(
                baseKey,
                InstallerContract.LocalNetworkPolicyPaths[0],
                "chrome-extension://" + InstallerContract.ExtensionId,
                false);
            EnsurePolicyValue(
                baseKey,
                InstallerContract.LocalNetworkPolicyPaths[1],
                "chrome-extension://" + InstallerContract.ExtensionId,
                false);
            EnsurePolicyValue(
                baseKey,
                InstallerContract.AddressSpacePolicyPath,
                InstallerContract.AddressSpaceOverride,
                false);
            // legacy=true matches values equal to the extension id or beginning with the id
            // followed by ";". Any force-install entry for it is removed even on install.
            RemovePolicyValues(
                baseKey,
                InstallerContract.ForceInstallPolicyPath,
                true);
        }
    }

    private static void ApplyUninstall(RegistryKey baseKey)
    {
        var settings = ReadExtensionSettings(baseKey);
        // Remove returns true only when the entry existed. If there is no value or no entry,
        // ExtensionSettings is left untouched.
        if (settings?.Remove(InstallerContract.ExtensionId) == true)
        {
            using var chrome = baseKey.CreateSubKey(
                InstallerContract.ChromePolicyRoot,
                writable: true);
            // When no extensions remain, the value is deleted rather than written as an empty
            // object.
            if (settings.Count == 0)
                chrome.DeleteValue(InstallerContract.ExtensionSettings, throwOnMissingValue: false);
            else
                chrome.SetValue(InstallerContract.ExtensionSettings, settings.ToJsonString(), RegistryValueKind.String);
        }

        foreach (var path in InstallerContract.LocalNetworkPolicyPaths)
            RemovePolicyValues(baseKey, path, false);
        RemovePolicyValues(
            baseKey,
            InstallerContract.AddressSpacePolicyPath,
            false);
        RemovePolicyValues(
            baseKey,
            InstallerContract.ForceInstallPolicyPath,
            true);
    }

    private static JsonObject? ReadExtensionSettings(RegistryKey baseKey)
    {
        using var chrome = baseKey.OpenSubKey(InstallerContract.ChromePolicyRoot);
        // DoNotExpandEnvironmentNames returns REG_EXPAND_SZ text raw, so the parsed JSON is
        // exactly what is stored.
        var value = chrome?.GetValue(
            InstallerContract.ExtensionSettings,
            null,
            RegistryValueOptions.DoNotExpandEnvironmentNames);
        if (value is null)
            return null;
        // Rejects a non-string kind, such as DWORD or multi-string, and also a blank string.
        if (value is not string text || string.IsNullOrWhiteSpace(text))
        {
            throw new InstallerException(
                InstallerExitCode.PolicyMalformed,
                "The existing Chrome ExtensionSettings policy is not valid JSON; no policy was changed.");
        }

        try
        {
            // Valid JSON that is not an object, such as "[]", gives null from the cast. That null
            // becomes an InvalidOperationException, which the catch converts to PolicyMalformed.
            return JsonNode.Parse(text) as JsonObject
                ?? throw new InvalidOperationException();
        }
        catch (Exception ex)
        {
            throw new InstallerException(
                InstallerExitCode.PolicyMalformed,
                "The existing Chrome ExtensionSettings policy is not valid JSON; no policy was changed.",
                ex);
        }
    }

    private static void EnsurePolicyValue(
        RegistryKey baseKey,
        string path,
        string exactValue,
        bool legacy)
    {
        using var key = baseKey.CreateSubKey(path, writable: true);
        // Matching compares the whole value ordinally and ignores value names, so a match stored
        // under any name counts.
        var matches = MatchingValueNames(key, exactValue, legacy);
        if (matches.Count == 0)
        {
            // An existing ExtensionSettings entry is not needed here. The value is appended under
            // the lowest free positive integer name.
            key.SetValue(NextNumericName(key), exactValue, RegistryValueKind.String);
            return;
        }

        // Keep the first compatible value and discard duplicates so retries are idempotent.
        foreach (var duplicate in matches.Skip(1))
            key.DeleteValue(duplicate, throwOnMissingValue: false);
    }

    private static void RemovePolicyValues(RegistryKey baseKey, string path, bool legacy)
    {
        using var key = baseKey.OpenSubKey(path, writable: true);
        if (key is null)
            return;
        // Only the address-space key holds the override string. The local-network keys hold the
        // extension origin.
        var exact = path.Equals(
            InstallerContract.AddressSpacePolicyPath,
            StringComparison.OrdinalIgnoreCase)
            ? InstallerContract.AddressSpaceOverride
            : "chrome-extension://" + InstallerContract.ExtensionId;
        foreach (var name in MatchingValueNames(key, exact, legacy))
            key.DeleteValue(name, throwOnMissingValue: false);
    }

    /// <summary>
    /// Registry values that are not strings are treated as empty text. In legacy mode exactValue is
    /// ignored, which is why Verify passes string.Empty.
    /// </summary>
    private static List<string> MatchingValueNames(RegistryKey key, string exactValue, bool legacy) =>
        key.GetValueNames().Where(name =>
        {
            var value = key.GetValue(
                name,
                null,
                RegistryValueOptions.DoNotExpandEnvironmentNames) as string ?? string.Empty;
            return legacy
                ? value.StartsWith(InstallerContract.ExtensionId + ";", StringComparison.Ordinal)
                  || value.Equals(InstallerContract.ExtensionId, StringComparison.Ordinal)
                : value.Equals(exactValue, StringComparison.Ordinal);
        }).ToList();

    private static string NextNumericName(RegistryKey key)
    {
        // Names that are not numeric, and numeric names of zero or below, never block a slot. For
        // example, "1", "2", "5" and "abc" occupy {1,2,5}, so the result is "3".
        var occupied = key.GetValueNames()
            .Select(name => int.TryParse(name, out var n) ? n : 0)
            .Where(n => n > 0)
            .ToHashSet();
        var next = 1;
        while (occupied.Contains(next)) next++;
        return next.ToString(CultureInfo.InvariantCulture);
    }

    private static RegistrySnapshot Capture(RegistryKey baseKey)
    {
        var snapshot = new RegistrySnapshot();
        using (var chrome = baseKey.OpenSubKey(InstallerContract.ChromePolicyRoot))
        {
            // Listing the names first distinguishes an absent value from one that is present.
            if (chrome?.GetValueNames().Contains(
                    InstallerContract.ExtensionSettings,
                    StringComparer.OrdinalIgnoreCase) == true)
            {
                snapshot.ExtensionSettings = SnapshotValue(chrome, InstallerContract.ExtensionSettings);
            }
        }

        foreach (var path in ManagedPaths)
        {
            using var key = baseKey.OpenSubKey(path);
            if (key is null)
                continue;
            snapshot.ExistingPaths.Add(path);
            // The key is opened read-only. Every value is copied whatever its kind, including
            // values unrelated to this extension.
            snapshot.Values[path] = key.GetValueNames().ToDictionary(
                name => name,
                name => SnapshotValue(key, name),
                StringComparer.OrdinalIgnoreCase);
        }

        return snapshot;
    }

    private static RegistryValueSnapshot SnapshotValue(RegistryKey key, string name)
    {
        // Throws if the value is deleted between GetValueNames and this read. Because Capture runs
        // before the try in Apply, that exception reaches the caller directly.
        var value = key.GetValue(
            name,
            null,
            RegistryValueOptions.DoNotExpandEnvironmentNames)
            ?? throw new InvalidOperationException(
                "A Chrome policy value disappeared while reading it.");
        if (value is byte[] bytes)
            value = bytes.ToArray();
        return new RegistryValueSnapshot(value, key.GetValueKind(name));
    }

    private static void RestoreOrThrow(RegistryKey baseKey, RegistrySnapshot snapshot)
    {
        try
        {
            using var chrome = baseKey.CreateSubKey(
                InstallerContract.ChromePolicyRoot,
                writable: true);
            // Deleting first means that a value absent before Apply stays absent after the
            // restore.
            chrome.DeleteValue(InstallerContract.ExtensionSettings, throwOnMissingValue: false);
            if (snapshot.ExtensionSettings is not null)
            {
                chrome.SetValue(
                    InstallerContract.ExtensionSettings,
                    snapshot.ExtensionSettings.Value,
                    snapshot.ExtensionSettings.Kind);
            }

            foreach (var path in ManagedPaths)
            {
                if (snapshot.ExistingPaths.Contains(path))
                {
                    using var key = baseKey.CreateSubKey(path, writable: true);
                    // Clears everything currently in the key, including values Apply added, before
                    // rewriting the snapshot's values with their original kinds.
                    foreach (var name in key.GetValueNames())
                        key.DeleteValue(name, throwOnMissingValue: false);
                    foreach (var (name, value) in snapshot.Values[path])
                        key.SetValue(name, value.Value, value.Kind);
                }
                else
                {
                    // Any ArgumentException from the subtree delete is swallowed.
                    try { baseKey.DeleteSubKeyTree(path, throwOnMissingSubKey: false); }
                    catch (ArgumentException) { }
                }
            }
        }
        catch (Exception ex)
        {
            // In Apply this replaces the original error, so callers see RollbackFailed rather than
            // the failure that caused the restore.
            throw new InstallerException(
                InstallerExitCode.RollbackFailed,
                "Chrome policy update failed and rollback could not be verified.",
                ex);
        }
    }

    private static void Verify(RegistryKey baseKey, InstallerAction action)
    {
        var settings = ReadExtensionSettings(baseKey);
        var shouldExist = action != InstallerAction.Uninstall;
        // Present requires both fields to match exactly. For uninstall, an entry with other field
        // values would still pass this check.
        bool present = settings?[InstallerContract.ExtensionId] is JsonObject entry
            && entry["installation_mode"]?.GetValue<string>() == "normal_installed"
            && entry["update_url"]?.GetValue<string>() == InstallerContract.UpdateManifestUrl;
        if ((shouldExist && !present) || (!shouldExist && present))
        {
            throw new InstallerException(
                InstallerExitCode.PolicyVerificationFailed,
                "Chrome ExtensionSettings did not match the requested KeyManager state.");
        }

        foreach (var path in InstallerContract.LocalNetworkPolicyPaths)
        {
            using var key = baseKey.OpenSubKey(path);
            var count = key is null ? 0
                : MatchingValueNames(
                    key,
                    "chrome-extension://" + InstallerContract.ExtensionId,
                    false).Count;
            // Install requires exactly one matching value, so a leftover duplicate fails
            // verification rather than passing.
            if ((shouldExist && count != 1) || (!shouldExist && count != 0))
            {
                throw new InstallerException(
                    InstallerExitCode.PolicyVerificationFailed,
                    "Chrome local-network policy did not match the requested KeyManager state.");
            }
        }

        using (var addressSpace = baseKey.OpenSubKey(
            InstallerContract.AddressSpacePolicyPath))
        {
            var count = addressSpace is null ? 0 : MatchingValueNames(
                addressSpace,
                InstallerContract.AddressSpaceOverride,
                false).Count;
            if ((shouldExist && count != 1) || (!shouldExist && count != 0))
            {
                throw new InstallerException(
                    InstallerExitCode.PolicyVerificationFailed,
                    "Chrome address-space policy did not match the requested KeyManager state.");
            }
        }

        // The legacy check applies to every action, because both install and uninstall remove
        // force-install entries.
        using var forcelist = baseKey.OpenSubKey(
            InstallerContract.ForceInstallPolicyPath);
        if (forcelist is not null && MatchingValueNames(forcelist, string.Empty, true).Count != 0)
        {
            throw new InstallerException(
                InstallerExitCode.PolicyVerificationFailed,
                "The legacy KeyManager Chrome policy entry could not be removed.");
        }
    }
}
