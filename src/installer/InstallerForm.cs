/*
 * Hosts the interactive installer window. When the window is shown, it checks readiness for the
 * action from the command line. Each action button re-checks readiness and then either applies the
 * action in process when already an administrator, or relaunches the installer elevated and waits
 * for it. Every outcome, including a failed check or a declined approval prompt, is written to the
 * status label rather than shown in a dialog.
 */
using System.Diagnostics;

namespace RentaFen.KeyManager.BrowserExtensionSetup;

internal sealed class InstallerForm : Form
{
    /// <summary>
    /// The action from the command line only picks the default button and the first readiness
    /// check; each button then runs its own action.
    /// </summary>
    private readonly InstallerAction initialAction;
    private readonly Label status = new();
    private readonly Button install = new();
    private readonly Button repair = new();
    private readonly Button uninstall = new();
    private readonly Button cancel = new();

    internal InstallerForm(InstallerAction action)
    {
        initialAction = action;
        Text = "KeyManager Chrome installer";
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96F, 96F);
        MinimumSize = new Size(720, 520);
        ClientSize = new Size(800, 600);
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true;

        var title = new Label
        {
            AutoSize = true,
            Font = new Font(Font, FontStyle.Bold),
            Text = "Install RentaFen KeyManager for Chrome",
            Dock = DockStyle.Top,
            Margin = new Padding(0, 0, 0, 10)
        };
        var description = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(720, 0),
            Text = "This installer configures the KeyManager Chrome extension on an AD-joined, Microsoft Entra-joined, or Chrome Enterprise-managed Windows computer. Windows may ask for administrator approval. Close every Chrome window and reopen Chrome after installation; future extension updates are automatic.",
            Dock = DockStyle.Top,
            Margin = new Padding(0, 0, 0, 12)
        };
        // The status label fills the stretch row and shows its full text, because failure messages
        // can span several lines.
        status.AutoSize = false;
        status.BorderStyle = BorderStyle.FixedSingle;
        status.Dock = DockStyle.Fill;
        status.Text = "Ready to check this computer.";
        status.Padding = new Padding(10);
        status.Margin = new Padding(0, 0, 0, 12);
        status.TextAlign = ContentAlignment.TopLeft;
        status.AutoEllipsis = false;
        install.Text = "Install";
        install.DialogResult = DialogResult.None;
        repair.Text = "Repair";
        uninstall.Text = "Uninstall";
        cancel.Text = "Close";
        // Close carries a Cancel result and is also the CancelButton, so Escape closes the form,
        // while the action buttons keep None so clicking them leaves it open.
        cancel.DialogResult = DialogResult.Cancel;
        // Tab order runs Close, Install, Repair, Uninstall, matching their left-to-right
        // placement.
        ConfigureActionButton(cancel, 0);
        ConfigureActionButton(install, 1);
        ConfigureActionButton(repair, 2);
        ConfigureActionButton(uninstall, 3);
        // Enter triggers the button for the action passed in, so starting with "/repair" makes
        // Repair the default.
        AcceptButton = action switch
        {
            InstallerAction.Repair => repair,
            InstallerAction.Uninstall => uninstall,
            _ => install
        };
        CancelButton = cancel;

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4,
            Padding = new Padding(28, 26, 28, 22)
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // The title and description take their natural height, the status row takes all remaining
        // space, and the button row stays 58 pixels high.
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = false,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Margin = new Padding(0),
            Padding = new Padding(0, 8, 0, 0)
        };
        // With right-to-left flow the first control added sits at the far right, so Uninstall ends
        // up rightmost and Close leftmost.
        buttons.Controls.Add(uninstall);
        buttons.Controls.Add(repair);
        buttons.Controls.Add(install);
        buttons.Controls.Add(cancel);

        layout.Controls.Add(title, 0, 0);
        layout.Controls.Add(description, 0, 1);
        layout.Controls.Add(status, 0, 2);
        layout.Controls.Add(buttons, 0, 3);
        Controls.Add(layout);

        cancel.Click += (_, _) => Close();
        install.Click += (_, _) => Run(InstallerAction.Install);
        repair.Click += (_, _) => Run(InstallerAction.Repair);
        uninstall.Click += (_, _) => Run(InstallerAction.Uninstall);
        // Readiness is checked only after the window is visible, so failures appear in the status
        // label; the check runs synchronously on the UI thread.
        Shown += (_, _) => RunReadiness(initialAction);
    }

    private static void ConfigureActionButton(Button button, int tabIndex)
    {
        button.AutoSize = false;
        button.Size = new Size(132, 42);
        button.MinimumSize = new Size(132, 42);
        button.Padding = new Padding(10, 5, 10, 5);
        button.Margin = new Padding(6, 0, 0, 0);
        button.TabIndex = tabIndex;
        button.TextAlign = ContentAlignment.MiddleCenter;
    }

    private void RunReadiness(InstallerAction action)
    {
        try
        {
            status.Text = ReadinessChecks.Check(action).Summary;
        }
        catch (InstallerException exception)
        {
            status.Text = "Not ready: " + exception.Message + "\r\n\r\nNo Chrome policy was changed.";
        }
    }

    private void Run(InstallerAction action)
    {
        // A failed check stops here, before any elevation prompt, so a computer that is not ready
        // never asks for approval.
        try { ReadinessChecks.Ensure(action); }
        catch (InstallerException exception)
        {
            status.Text = $"{action} could not start: {exception.Message}\r\n\r\nNo Chrome policy was changed.";
            return;
        }

        // An elevated process applies the action directly, and InstallerOperations.Execute repeats
        // the readiness checks and returns 0 only on success.
        if (Program.IsAdministrator())
        {
            var result = InstallerOperations.Execute(action);
            status.Text = result == 0
                ? "KeyManager policy was verified. Close every Chrome window and reopen Chrome."
                : $"The installer stopped with result code {result}. See the support instructions and retry.";
            return;
        }

        // Otherwise the same executable is relaunched through the runas verb, which shows the
        // Windows approval prompt; /elevated and /quiet make that copy run without a window and
        // report back through its exit code.
        var startInfo = new ProcessStartInfo(Environment.ProcessPath
            ?? throw new InvalidOperationException("Installer path is unavailable."))
        {
            Arguments = $"/{action.ToString().ToLowerInvariant()} /elevated /quiet",
            Verb = "runas",
            UseShellExecute = true
        };
        try
        {
            using var process = Process.Start(startInfo)
                ?? throw new InvalidOperationException("Elevation did not start.");
            process.WaitForExit();
            status.Text = process.ExitCode == 0
                ? "KeyManager policy was verified. Close every Chrome window and reopen Chrome."
                : $"The elevated installer stopped with result code {process.ExitCode}. No partial policy was retained.";
        }
        catch (System.ComponentModel.Win32Exception exception) when (exception.NativeErrorCode == 1223)
        {
            // Native error 1223 is the cancellation Windows reports when the approval prompt is
            // declined.
            status.Text = "Windows administrator approval was cancelled. No Chrome policy was changed.";
        }
        catch
        {
            status.Text = "Windows could not start the elevated installer. No Chrome policy was changed.";
        }
    }
}
