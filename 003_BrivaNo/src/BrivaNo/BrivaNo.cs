using System.Collections.Generic;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;

namespace BrivaNo
{
    /// <summary>
    /// Device key operations are addressed by key name.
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
    /// A server call sends a method, URL and body map, and returns a response map.
    /// </summary>
    public interface ILeaseTransport
    {
        Dictionary<string, object> Call(string method, string url, Dictionary<string, object> body);
    }
}
