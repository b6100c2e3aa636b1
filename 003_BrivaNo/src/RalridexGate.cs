/*
 * Starts the activation dialog on a single-threaded apartment thread and builds the lease settings
 * its checks use: the server from the environment, a fixed key name and a state file under local
 * application data. Check runs one lease check and folds its status into five strings.
 */
using System;
using System.IO;
using System.Windows.Forms;

internal class RalridexGate
{
    [STAThread]
    static void Main()
    {
        Application.Run(new ActivateForm());
    }

    internal static BrivaNo.LeaseSettings Settings()
    {
        BrivaNo.LeaseSettings settings = new BrivaNo.LeaseSettings();
        // BRIVANO_SERVER names the licence server; without it, the stand-in on this machine.
        settings.Server = Environment.GetEnvironmentVariable("BRIVANO_SERVER") ?? "http://localhost:8731/";
        settings.KeyName = "BLocInDesign";
        // In the data folder that InstallRalridex makes and UninstallRalridex deletes.
        settings.StateFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BLocInDesign", "lease.json");
        return settings;
    }

    internal static string Check(bool force)
    {
        return StatusText(BrivaNo.LeaseClient.Production(Settings()).Check(force));
    }

    internal static string StatusText(BrivaNo.LeaseOutcome outcome)
    {
        switch (outcome.Status)
        {
            case "OK":
            case "BLOCKED":
            case "EXPIRED":
            case "OFFLINE":
                return outcome.Status;
            default:
                // Any status not listed above, including null, reads as NEED, so callers only ever
                // see these five values.
                return "NEED";
        }
    }
}
