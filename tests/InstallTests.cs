/*
 * Runs the installer and uninstaller through Boxes against a temporary home that both XDG
 * variables point at, so InDesign setups and the helper folder live under it. MakeSetups builds a
 * mix of folders under Adobe/InDesign, of which only versioned, locale-named setups with a Scripts
 * folder receive the startup script; Dispose removes the whole home.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

// Each test has its own ApplicationData and LocalApplicationData (XDG_CONFIG_HOME, XDG_DATA_HOME).
public class InstallTests : IDisposable
{
    readonly string home = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()), adobe, helpers;

    public InstallTests()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        adobe = Path.Combine(home, "Adobe", "InDesign");
        helpers = Path.Combine(home, "BLocInDesign");
    }

    public void Dispose()
    {
        if (Directory.Exists(home)) Directory.Delete(home, true);
    }

    static Boxes Install(string exe = "InstallRalridex.exe")
    {
        // The program gets the argument array { "quiet" } as its only parameter.
        return new Boxes(exe, new object[] { new[] { "quiet" } });
    }

    // Two setups that count; a version folder, a setup without Scripts and setup names that don't.
    void MakeSetups()
    {
        foreach (string setup in new[] { "Version 19.0/en_US/Scripts", "Version 18.0/de_DE/Scripts", "Backup 19.0/en_US/Scripts",
            "Version 17.0/fr_FR", "Version 19.0/en-US/Scripts", "Version 19.0/Presets/Scripts" })
            Directory.CreateDirectory(Path.Combine(adobe, setup));
    }

    string[] Scripts()
    {
        // Sorted so the comparison with the expected paths does not depend on directory order.
        return Directory.GetFiles(home, "*.jsx", SearchOption.AllDirectories).OrderBy(f => f).ToArray();
    }

    [Fact]
    public void Install_puts_the_script_into_each_setup_and_the_helpers_into_the_data_folder()
    {
        MakeSetups();
        Boxes install = Install();

        Assert.Equal(new object[] { 0, 0 }, new object[] { install.Result, install.Texts.Count });
        // Backup, the setup without Scripts, en-US with a hyphen and Presets receive no script.
        Assert.Equal(new[] { "Version 18.0/de_DE", "Version 19.0/en_US" }.Select(setup =>
            Path.Combine(adobe, setup, "Scripts/Startup Scripts/BLocInDesign.jsx")), Scripts());
        Assert.Equal(new[] { "BLocGate.exe", "BLocTools.enc" }, Directory.GetFiles(helpers).Select(Path.GetFileName).OrderBy(f => f));
    }

    [Fact]
    public void Install_without_InDesign_returns_2_and_keeps_the_helpers()
    {
        // With no Adobe folder the result is 2, yet both helpers are already in the data folder.
        Assert.Equal(2, Install().Result);
        Assert.Equal(2, Directory.GetFiles(helpers).Length);
    }

    [Fact]
    public void Install_without_the_AddIn_folder_warns_and_returns_1()
    {
        // A copy of the installer alone in home has no AddIn folder beside it.
        Directory.CreateDirectory(home);
        File.Copy(Path.Combine(Boxes.Layout, "InstallRalridex.exe"), Path.Combine(home, "InstallRalridex.exe"));
        Boxes install = Install(Path.Combine(home, "InstallRalridex.exe"));

        Assert.Equal(1, install.Result);
        Assert.Equal(new[] { "The install files are missing. Keep the AddIn folder next to this program." }, install.Texts);
    }

    [Fact]
    public void Uninstall_removes_each_installed_script_and_the_data_folder()
    {
        MakeSetups();
        Install();
        Boxes uninstall = new Boxes("UninstallRalridex.exe", null);

        Assert.Equal(0, uninstall.Result);
        // Both setups that received the script are counted, and the data folder goes with them.
        Assert.Equal(new[] { "BLoc InDesign was removed from 2 InDesign setups.\nClose InDesign if it is open." }, uninstall.Texts);
        Assert.Empty(Scripts());
        Assert.False(Directory.Exists(helpers));
    }
}
