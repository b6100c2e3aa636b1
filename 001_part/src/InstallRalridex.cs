/*
 * Installs the add-in for the current Windows user and reports the result by exit code. Main first
 * checks that the script, the executable and the encrypted file sit in an AddIn folder beside the
 * installer. It copies the executable and encrypted file into a per-user local application data
 * folder, then InstallScripts copies the script into each matching InDesign profile's Startup
 * Scripts folder. Exit code 0 means installed, 2 means no profile was found, and 1 means missing
 * files or any exception.
 */
using System;
using System.IO;
using System.Windows.Forms;

internal class InstallRalridex
{
    [STAThread]
    static int Main(string[] args)
    {
        // Quiet mode applies only when the first argument is exactly "quiet", and it hides only
        // the two information boxes; warnings still appear.
        bool quiet = args.Length > 0 && args[0] == "quiet";
        try
        {
            // Paths resolve from the installer's own location, so launching it from another
            // working directory still finds AddIn.
            string root = Path.GetDirectoryName(typeof(InstallRalridex).Assembly.Location);
            string addin = Path.Combine(root, "AddIn");
            string jsx = Path.Combine(addin, "BLocInDesign.jsx");
            string exe = Path.Combine(addin, "BLocGate.exe");
            string enc = Path.Combine(addin, "BLocTools.enc");
            // All three files are checked before any copy, so an incomplete AddIn folder leaves
            // the machine untouched.
            if (!File.Exists(jsx) || !File.Exists(exe) || !File.Exists(enc))
            {
                MessageBox.Show(
                    "The install files are missing. Keep the AddIn folder next to this program.",
                    "BLoc InDesign",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return 1;
            }

            string app = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BLocInDesign");
            Directory.CreateDirectory(app);
            // Overwrite is on, so running the installer again replaces earlier copies.
            File.Copy(exe, Path.Combine(app, "BLocGate.exe"), true);
            File.Copy(enc, Path.Combine(app, "BLocTools.enc"), true);

            int n = InstallScripts(jsx);
            if (n == 0)
            {
                if (!quiet) MessageBox.Show(
                    "InDesign was not found yet.\n"
                    + "Open InDesign once, then run Install BLoc again.",
                    "BLoc InDesign",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return 2;
            }
            if (!quiet) MessageBox.Show(
                "BLoc InDesign is installed for " + n + " InDesign setup"
                + (n == 1 ? "" : "s") + ".\n"
                + "Close InDesign if it is open, then open it again.\n"
                + "The BLoc InDesign menu is on the top bar.",
                "BLoc InDesign",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "BLoc InDesign", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return 1;
        }
    }

    private static int InstallScripts(string jsx)
    {
        string user = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Adobe",
            "InDesign");
        if (!Directory.Exists(user)) return 0;

        int n = 0;
        foreach (string dir in Directory.GetDirectories(user))
        {
            // An index of 0 means the folder name starts with "Version ".
            if (Path.GetFileName(dir).IndexOf("Version ") != 0) continue;
            foreach (string child in Directory.GetDirectories(dir))
            {
                string name = Path.GetFileName(child);
                // Only five-character names with an underscore in the middle pass, such as
                // "en_US".
                if (name.Length != 5 || name[2] != '_') continue;
                string scripts = Path.Combine(child, "Scripts");
                // Profiles without a Scripts folder are skipped, but a missing Startup Scripts
                // folder is created.
                if (!Directory.Exists(scripts)) continue;
                string startup = Path.Combine(scripts, "Startup Scripts");
                Directory.CreateDirectory(startup);
                File.Copy(jsx, Path.Combine(startup, "BLocInDesign.jsx"), true);
                // The count is per profile, so one version with two locale folders gives 2.
                n++;
            }
        }
        return n;
    }
}
