/*
 * Keeps a device-bound licence lease on the client side. Enrollment sends a License ID, an
 * activation code and the public half of a per-user RSA key, and later checks sign a fresh message
 * with that key. LeaseClient drives both through ILeaseTransport for the JSON POST and IDeviceKeys
 * for the key store, which Production wires to JsonLeaseTransport and CspDeviceKeys. The last
 * answer is cached as JSON at StateFile, with licenseId, status and UTC tick times for the last
 * check and last OK. Check reads that file to skip checks within 15 minutes and to ride out
 * outages for up to 7 days.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace BrivaNo
{
    /// <summary>
    /// Keys are addressed by name, and LeaseClient always passes settings.KeyName; Enroll sends the
    /// DER bytes from PublicSpki base64-encoded.
    /// </summary>
    public interface IDeviceKeys
    {
        bool Exists(string name);
        void Create(string name);
        byte[] PublicSpki(string name);
        byte[] Sign(string name, byte[] message);
        void Delete(string name);
    }

    /// <summary>
    /// Check relies on a server refusal surfacing as LeaseException and an unreachable server as
    /// WebException.
    /// </summary>
    public interface ILeaseTransport
    {
        Dictionary<string, object> Call(string method, string url, Dictionary<string, object> body);
    }

    public class LeaseSettings
    {
        /// <summary>
        /// Server is a base URL that "enroll" or "check" is appended to; StateFile's directory is
        /// created on first write.
        /// </summary>
        public string Server, KeyName, StateFile;
    }

    // Status is "OK", "BLOCKED", "EXPIRED", "OFFLINE" or "NEED"; Message is the server's.
    public class LeaseOutcome
    {
        public string Status, Message;
        public bool Ok { get { return Status == "OK"; } }
    }

    // A refusal by the licence server, with its message.
    public class LeaseException : Exception
    {
        public LeaseException(string message) : base(message) { }
    }

    public class LeaseClient
    {
        readonly ILeaseTransport transport;
        readonly IDeviceKeys keys;
        readonly LeaseSettings settings;
        readonly JavaScriptSerializer json = new JavaScriptSerializer();

        public LeaseClient(ILeaseTransport transport, IDeviceKeys keys, LeaseSettings settings)
        {
            this.transport = transport;
            this.keys = keys;
            this.settings = settings;
        }

        /// <summary>
        /// Any other ILeaseTransport and IDeviceKeys can be passed to the constructor instead.
        /// </summary>
        public static LeaseClient Production(LeaseSettings settings)
        {
            return new LeaseClient(new JsonLeaseTransport(), new CspDeviceKeys(), settings);
        }

        public LeaseOutcome Enroll(string licenseId, string code)
        {
            // An existing key is reused, so enrolling again sends the same public key.
            if (!keys.Exists(settings.KeyName)) keys.Create(settings.KeyName);
            LeaseOutcome outcome = Call("enroll", new Dictionary<string, object> {
                { "licenseId", licenseId }, { "code", code },
                { "publicKey", Convert.ToBase64String(keys.PublicSpki(settings.KeyName)) } });
            // Only success writes the state file, starting a fresh lease holding just licenseId;
            // Keep adds status and times. A refused or failed enrollment leaves any earlier file
            // untouched.
            if (outcome.Ok) Keep(new Dictionary<string, object> { { "licenseId", licenseId } }, outcome.Status);
            return outcome;
        }

        // With no stored lease, "NEED" without asking. A stored lease is checked online at most every
        // 15 minutes unless forced; with the server out of reach, one confirmed within 7 days keeps its status.
        public LeaseOutcome Check(bool force)
        {
            if (!File.Exists(settings.StateFile)) return new LeaseOutcome { Status = "NEED" };
            var lease = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(settings.StateFile));
            string status = (string)lease["status"];
            // Example: a lease checked 10 minutes ago returns its stored status with no network
            // call unless force is true.
            if (!force && Age(lease, "checked") < TimeSpan.FromMinutes(15)) return new LeaseOutcome { Status = status };

            // A fresh message, signed by the device key, lets the server tell the enrolled device.
            byte[] message = Encoding.UTF8.GetBytes(lease["licenseId"] + "|" + DateTime.UtcNow.ToString("o") + "|" + Guid.NewGuid());
            LeaseOutcome outcome;
            try
            {
                outcome = Call("check", new Dictionary<string, object> {
                    { "licenseId", lease["licenseId"] }, { "message", Convert.ToBase64String(message) },
                    { "signature", Convert.ToBase64String(keys.Sign(settings.KeyName, message)) } });
            }
            catch (LeaseException ex)
            {
                // A refusal becomes NEED and, unlike an answered check, does not rewrite the state
                // file.
                return new LeaseOutcome { Status = "NEED", Message = ex.Message };
            }
            catch (WebException)
            {
                // Only an OK lease can lapse: OK confirmed 8 days ago gives OFFLINE, 6 days ago
                // stays OK, and a stored BLOCKED or EXPIRED is returned as is.
                bool lapsed = status == "OK" && Age(lease, "confirmed") > TimeSpan.FromDays(7);
                return new LeaseOutcome { Status = lapsed ? "OFFLINE" : status };
            }
            // Every answered check records its status and time, so the 15-minute skip restarts
            // even when the status is not OK.
            Keep(lease, outcome.Status);
            return outcome;
        }

        LeaseOutcome Call(string path, Dictionary<string, object> body)
        {
            // A trailing slash on Server is dropped so the path joins with exactly one slash.
            Dictionary<string, object> answer = transport.Call("POST", settings.Server.TrimEnd('/') + "/" + path, body);
            object status, message;
            // Missing or non-string fields become null, and a null Status makes Ok false.
            answer.TryGetValue("status", out status);
            answer.TryGetValue("message", out message);
            return new LeaseOutcome { Status = status as string, Message = message as string };
        }

        static TimeSpan Age(Dictionary<string, object> lease, string name)
        {
            // The stored value is UtcNow ticks written by Keep; after the JSON round trip it comes
            // back as a number Convert.ToInt64 accepts.
            return new TimeSpan(DateTime.UtcNow.Ticks - Convert.ToInt64(lease[name]));
        }

        void Keep(Dictionary<string, object> lease, string status)
        {
            lease["status"] = status;
            lease["checked"] = DateTime.UtcNow.Ticks;
            // confirmed moves only on OK, so the offline grace in Check counts from the last
            // successful check.
            if (status == "OK") lease["confirmed"] = lease["checked"];
            Directory.CreateDirectory(Path.GetDirectoryName(settings.StateFile));
            File.WriteAllText(settings.StateFile, json.Serialize(lease));
        }
    }

    /// <summary>
    /// JSON over HTTP: an error answer becomes a LeaseException, a failed connection stays a WebException.
    /// </summary>
    public class JsonLeaseTransport : ILeaseTransport
    {
        readonly JavaScriptSerializer json = new JavaScriptSerializer();

        public Dictionary<string, object> Call(string method, string url, Dictionary<string, object> body)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.ContentType = "application/json";
            byte[] data = Encoding.UTF8.GetBytes(json.Serialize(body));
            try
            {
                using (Stream stream = request.GetRequestStream()) stream.Write(data, 0, data.Length);
                using (WebResponse response = request.GetResponse()) return Read(response);
            }
            catch (WebException ex)
            {
                // No response means the server was never reached; rethrowing the WebException lets
                // Check treat it as offline.
                if (ex.Response == null) throw;
                // An HTTP error with a body becomes a LeaseException carrying the body's message
                // field, and the error response is disposed.
                using (ex.Response) throw new LeaseException(Read(ex.Response)["message"] as string);
            }
        }

        Dictionary<string, object> Read(WebResponse response)
        {
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
        }
    }

    /// <summary>
    /// RSA keys kept in the user's key store under their container name.
    /// </summary>
    public class CspDeviceKeys : IDeviceKeys
    {
        /// <summary>
        /// With the default UseExistingKey, a name with no container throws CryptographicException,
        /// which Exists relies on; 2048 bits applies only when a key is made.
        /// </summary>
        static RSACryptoServiceProvider Open(string name, CspProviderFlags flags = CspProviderFlags.UseExistingKey)
        {
            // Provider type 24 (PROV_RSA_AES) signs with SHA-256 on Windows.
            CspParameters parameters = new CspParameters(24);
            parameters.KeyContainerName = name;
            parameters.Flags = flags;
            return new RSACryptoServiceProvider(2048, parameters);
        }

        public bool Exists(string name)
        {
            try
            {
                using (Open(name)) return true;
            }
            catch (CryptographicException)
            {
                return false;
            }
        }

        public void Create(string name)
        {
            // Mono makes and stores the key on its first use, Windows when it is opened.
            using (RSACryptoServiceProvider rsa = Open(name, CspProviderFlags.NoFlags)) rsa.ExportParameters(false);
        }

        public byte[] PublicSpki(string name)
        {
            RSAParameters key;
            using (RSACryptoServiceProvider rsa = Open(name)) key = rsa.ExportParameters(false);
            // Builds SEQUENCE { SEQUENCE { these bytes }, BIT STRING { SEQUENCE { INTEGER modulus,
            // INTEGER exponent } } }; the BIT STRING's leading 0x00 is its unused-bit count.
            byte[] rsaEncryption = { 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01, 0x05, 0x00 };
            // The modulus's top bit is set, so its DER INTEGER, which is signed, gets a leading zero.
            return Der(0x30, Der(0x30, rsaEncryption), Der(0x03, new byte[] { 0x00 },
                Der(0x30, Der(0x02, new byte[] { 0x00 }, key.Modulus), Der(0x02, key.Exponent))));
        }

        public byte[] Sign(string name, byte[] message)
        {
            // Hashes the message with SHA-256 and signs it with the stored private key.
            using (RSACryptoServiceProvider rsa = Open(name)) return rsa.SignData(message, "SHA256");
        }

        public void Delete(string name)
        {
            // Clearing with PersistKeyInCsp false removes the container from the store, so a later
            // Exists returns false.
            RSACryptoServiceProvider rsa = Open(name);
            rsa.PersistKeyInCsp = false;
            rsa.Clear();
        }

        /// <summary>
        /// Concatenates the parts and prefixes tag and length: short form below 128, else 0x81 or
        /// 0x82 then one or two length bytes. Examples: 5 bytes give {tag, 0x05}; 200 give {tag,
        /// 0x81, 0xC8}; 270 give {tag, 0x82, 0x01, 0x0E}.
        /// </summary>
        static byte[] Der(byte tag, params byte[][] parts)
        {
            byte[] content = parts.SelectMany(part => part).ToArray();
            int length = content.Length;
            byte[] head = length < 0x80 ? new[] { tag, (byte)length }
                : length < 0x100 ? new byte[] { tag, 0x81, (byte)length }
                : new byte[] { tag, 0x82, (byte)(length >> 8), (byte)length };
            return head.Concat(content).ToArray();
        }
    }
}
