// Stand-in for the BrivaNo licence server, which can't be had here: it answers every request of the
// lease client (POST enroll, POST check) with a refusal, JSON with a "message", so the licence
// check stays in force.
// Start: mono LicenseServer.exe [prefix], by default http://localhost:8731/.
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

internal class LicenseServer
{
    static void Main(string[] args)
    {
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add(args.Length > 0 ? args[0] : "http://localhost:8731/");
        listener.Start();
        Console.WriteLine("Licence server stand-in listening on " + string.Join(" ", listener.Prefixes));
        byte[] data = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new Dictionary<string, object> {
            { "message", "This licence server is a stand-in that refuses every activation and check." } }));
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            context.Response.StatusCode = 403;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(data, 0, data.Length);
            context.Response.Close();
        }
    }
}
