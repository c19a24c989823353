/*
 * Appends one line per call to an installer log under the common application data folder, holding
 * a UTC round-trip timestamp, the category, the assembly version and any non-blank detail.
 */
namespace RentaFen.KeyManager.BrowserExtensionSetup;

internal static class InstallerLog
{
    internal static void Write(string category, string? detail = null)
    {
        try
        {
            var logDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Obratra", "KeyManager");
            // Creating the folder on every call lets the first write on a computer succeed.
            Directory.CreateDirectory(logDirectory);
            var version = typeof(Program).Assembly.GetName().Version;
            var line = $"{DateTimeOffset.UtcNow:O} category={category} installer={version}";
            if (!string.IsNullOrWhiteSpace(detail)) line += " detail=" + detail;
            File.AppendAllText(Path.Combine(logDirectory, "browser-extension-installer.log"), line + Environment.NewLine);
        }
        catch
        {
            // Logging must never change the outcome of a security-sensitive install decision.
        }
    }
}
