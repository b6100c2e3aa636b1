/*
 * Tests the activation gate end to end and the lease rules in isolation. StandIn is an xUnit class
 * fixture: it launches LicenseServer.exe under mono on a free loopback port, waits for its first
 * output line, and points both XDG homes at a fresh temp folder, which Dispose kills and deletes.
 * GateTests aims BRIVANO_SERVER at that address, while LeaseRulesTests supplies LeaseClient's
 * transport and key store itself, so the rules can be driven call by call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using BrivaNo;
using Xunit;

// The licence server stand-in, and one ApplicationData for the gate's tests: Mono keeps its key store's path.
public class StandIn : IDisposable
{
    /// <summary>
    /// Home gets a random GUID name under the temp folder, so each fixture starts with an empty
    /// folder of its own.
    /// </summary>
    public readonly string Address = "http://127.0.0.1:" + FreePort() + "/", Home = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    readonly Process server;

    public StandIn()
    {
        server = Process.Start(new ProcessStartInfo("mono", "LicenseServer.exe " + Address) {
            WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory, UseShellExecute = false, RedirectStandardOutput = true });
        server.StandardOutput.ReadLine(); // printed once it listens
        // These are set after the server has started, so they reach this test process and any
        // program it starts later, not the running server.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Home);
    }

    public static int FreePort()
    {
        // Port 0 lets the system pick an unused port; stopping at once frees the number, so it can
        // be handed to the server or used as an address where nothing listens.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        server.Kill();
        if (Directory.Exists(Home)) Directory.Delete(Home, true);
    }
}

public class GateTests : IClassFixture<StandIn>
{
    public GateTests(StandIn standIn)
    {
        // xUnit builds a new instance for each test, so this runs before every test and undoes the
        // dead address the second test sets.
        Environment.SetEnvironmentVariable("BRIVANO_SERVER", standIn.Address);
    }

    /// <summary>
    /// The returned step fills the first two text boxes in control order with the License ID and
    /// the given code, then clicks the button whose caption matches exactly; First throws if no
    /// button does.
    /// </summary>
    static Action<Form> Press(string button, string code = "A-2002")
    {
        return dialog =>
        {
            TextBox[] fields = dialog.Controls.OfType<TextBox>().ToArray();
            fields[0].Text = "L-1001";
            fields[1].Text = code;
            dialog.Controls.OfType<Button>().First(b => b.Text == button).PerformClick();
        };
    }

    [Fact]
    public void The_dialog_shows_the_state_asks_for_both_fields_shows_the_servers_refusal_and_closes()
    {
        List<string> seen = new List<string>();
        // Each look records the first control's text and every text box's contents, joined with
        // bars.
        Action<Form> look = dialog => seen.Add(dialog.Controls[0].Text + "|" + string.Join("|", dialog.Controls.OfType<TextBox>().Select(t => t.Text)));
        // Steps in order: look at the empty dialog, activate with a blank code, activate with a
        // real one, look, blank the status line and check again, look, close.
        Boxes gate = new Boxes("AddIn/BLocGate.exe", null, look, Press("Activate", " "), Press("Activate"), look,
            dialog => { dialog.Controls[0].Text = ""; Press("Check again")(dialog); }, look, Press("Close"));

        string refused = "This PC is not activated.|L-1001|A-2002";
        // The third entry shows Check again rewrote the blanked status line; the two message texts
        // come from the blank-code attempt and from the refused activation.
        Assert.Equal(new[] { "This PC is not activated.||", refused, refused }, seen);
        Assert.Equal(new[] { "Enter the License ID and the Activation code.",
            "This licence server is a stand-in that refuses every activation and check." }, gate.Texts);
        Assert.False(gate.LeftOpen);
    }

    [Fact]
    public void Activate_with_no_server_listening_says_it_could_not_be_activated()
    {
        // A port just freed by FreePort has no listener, so every request to it fails.
        Environment.SetEnvironmentVariable("BRIVANO_SERVER", "http://127.0.0.1:" + StandIn.FreePort() + "/");
        Assert.StartsWith("The license could not be activated. ", Assert.Single(new Boxes("AddIn/BLocGate.exe", null, Press("Activate")).Texts));
    }

    [Fact]
    public void The_device_key_gives_its_public_part_as_SubjectPublicKeyInfo_and_signs_with_it()
    {
        CspDeviceKeys keys = new CspDeviceKeys();
        string name = Guid.NewGuid().ToString();
        keys.Create(name);
        // Export and signing run before Delete because both need the stored key; afterwards Exists
        // must report false.
        byte[] spki = keys.PublicSpki(name), message = { 1, 2, 3 }, signature = keys.Sign(name, message);
        keys.Delete(name);
        Assert.False(keys.Exists(name));

        // SEQUENCE { SEQUENCE { rsaEncryption, NULL }, BIT STRING { SEQUENCE { INTEGER n, INTEGER 65537 } } }
        byte[] modulus = spki.Skip(33).Take(256).ToArray();
        // The fixed prefix, the modulus and the exponent's encoding must make up the whole export,
        // so it holds no other fields and a modulus of exactly the length taken.
        Assert.Equal(Convert.FromBase64String("MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEA").Concat(modulus).Concat(new byte[] { 2, 3, 1, 0, 1 }), spki);
        RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
        rsa.ImportParameters(new RSAParameters { Modulus = modulus, Exponent = new byte[] { 1, 0, 1 } });
        // A key rebuilt from only the exported modulus and exponent 65537 verifies the signature,
        // which shows Sign uses the same key pair with SHA-256.
        Assert.True(rsa.VerifyData(message, "SHA256", signature));
    }
}

// The rules behind RalridexGate.Check, through LeaseClient with a server and keys of the test's own.
public class LeaseRulesTests : ILeaseTransport, IDeviceKeys
{
    /// <summary>
    /// GetTempFileName creates an empty file, so the test deletes it first to start with no saved
    /// lease.
    /// </summary>
    readonly LeaseSettings settings = new LeaseSettings { Server = "http://licence.test", StateFile = Path.GetTempFileName() };
    readonly List<Dictionary<string, object>> calls = new List<Dictionary<string, object>>();
    string answer;

    /// <summary>
    /// As the transport, it records every request body with its URL added, throws as an unreachable
    /// server would when answer is null, and otherwise replies with answer as the status.
    /// </summary>
    public Dictionary<string, object> Call(string method, string url, Dictionary<string, object> body)
    {
        body["url"] = url;
        calls.Add(body);
        if (answer == null) throw new WebException("unreachable");
        return new Dictionary<string, object> { { "status", answer } };
    }

    /// <summary>
    /// Keys that never exist and a signature that is just the reversed message let the test check
    /// signing without cryptography.
    /// </summary>
    bool IDeviceKeys.Exists(string name) => false;
    void IDeviceKeys.Create(string name) { }
    byte[] IDeviceKeys.PublicSpki(string name) => new byte[] { 7 };
    byte[] IDeviceKeys.Sign(string name, byte[] message) => message.Reverse().ToArray();
    void IDeviceKeys.Delete(string name) { }

    // Moves the lease's last check and confirmation back.
    void Age(int days)
    {
        // Every run of 15 or more digits in the state file is read as a tick count and moved back
        // by whole days; Age(6) subtracts 6 × 864,000,000,000 ticks.
        File.WriteAllText(settings.StateFile, Regex.Replace(File.ReadAllText(settings.StateFile), "[0-9]{15,}",
            ticks => (long.Parse(ticks.Value) - days * TimeSpan.TicksPerDay).ToString()));
    }

    [Fact]
    public void A_lease_is_checked_every_15_minutes_holds_offline_for_7_days_and_keeps_the_servers_word()
    {
        File.Delete(settings.StateFile);
        LeaseClient client = new LeaseClient(this, this, settings);
        // With no state file, even a forced check makes no call and reports NEED.
        Assert.Equal("NEED", client.Check(true).Status);
        Assert.Empty(calls);
        answer = "BLOCKED";
        // A refused enrolment saves nothing, so the forced check after it still makes no call;
        // calls[1] below is the second enrolment.
        Assert.False(client.Enroll("L-1", "A-1").Ok);
        Assert.Equal("NEED", client.Check(true).Status);
        answer = "OK";
        Assert.True(client.Enroll("L-1", "A-1").Ok);
        // The enrolment body carries the licence, the code and the base64 of the public key bytes,
        // with the URL added by Call.
        Assert.Equal("L-1 A-1 Bw== http://licence.test/enroll", string.Join(" ", calls[1].Values));

        answer = null;
        // Right after enrolment an unforced check makes no call and stays OK, even with the server
        // unreachable.
        Assert.Equal("OK", client.Check(false).Status);
        Assert.Equal(2, calls.Count);
        // A forced check does call the server; when the call fails, the lease still reads OK.
        Assert.Equal("OK", client.Check(true).Status);
        Age(6);
        Assert.Equal("OK", client.Check(false).Status);
        Age(2);
        // Six days without confirmation still hold; after eight in all, the unreachable server
        // turns the lease OFFLINE.
        Assert.Equal("OFFLINE", client.Check(false).Status);
        // Each check signs a fresh message: the signature is that message reversed, and two
        // consecutive messages differ.
        Assert.Equal(Convert.FromBase64String((string)calls[4]["message"]).Reverse(), Convert.FromBase64String((string)calls[4]["signature"]));
        Assert.NotEqual(calls[3]["message"], calls[4]["message"]);

        answer = "EXPIRED";
        Assert.Equal("EXPIRED", client.Check(true).Status);
        answer = null;
        // An EXPIRED answer is saved, so a server that cannot be reached afterwards does not bring
        // OK back.
        Assert.Equal("EXPIRED", client.Check(true).Status);
        File.Delete(settings.StateFile);
    }
}
