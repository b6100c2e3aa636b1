/*
 * Removes a startup script from the user's roaming Adobe InDesign folders, deletes the local
 * install folder, and reports how many copies it removed. Main calls RemoveScripts before deleting
 * the folder. Any exception skips the remaining steps, shows its message as a warning, and returns
 * exit code 1.
 */
using System;
using System.IO;
using System.Windows.Forms;

class UninstallRalridex {
    [STAThread]
    static int Main() {
        try {
            int removedCopies = RemoveScripts();
            string installDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BLocInDesign"
            );
            if (Directory.Exists(installDir)) {
                // The recursive delete removes the whole folder tree, and a missing folder is
                // skipped.
                Directory.Delete(installDir, true);
            }

            // The plural suffix follows the count: 1 gives "setup", while 0 or 2 give "setups".
            MessageBox.Show(
                "BLoc InDesign was removed from " + removedCopies + " InDesign setup" + (removedCopies == 1 ? "" : "s") + ".\nClose InDesign if it is open.",
                "BLoc InDesign",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information
            );
            return 0;
        } catch (Exception ex) {
            MessageBox.Show(
                ex.Message,
                "BLoc InDesign",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning
            );
            return 1;
        }
    }

    static int RemoveScripts() {
        string adobeRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Adobe",
            "InDesign"
        );
        if (!Directory.Exists(adobeRoot)) {
            return 0;
        }

        int removed = 0;
        string[] versionDirs = Directory.GetDirectories(adobeRoot);
        for (int v = 0; v < versionDirs.Length; v++) {
            // Each version folder is searched one level down, matching
            // Version\Locale\Scripts\Startup Scripts\BLocInDesign.jsx.
            string[] localeDirs = Directory.GetDirectories(versionDirs[v]);
            for (int l = 0; l < localeDirs.Length; l++) {
                string scriptPath = Path.Combine(
                    localeDirs[l],
                    "Scripts",
                    "Startup Scripts",
                    "BLocInDesign.jsx"
                );
                if (File.Exists(scriptPath)) {
                    File.Delete(scriptPath);
                    // Only files that exist are counted, so the count is 0 when none are present.
                    removed++;
                }
            }
        }
        return removed;
    }
}
