using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

/// <summary>
/// Starts the service as Main does, on a free port in a folder of its own, and sends it requests.
/// </summary>
internal sealed class ServiceHost : IDisposable {
    /// <summary>
    /// A fresh folder per host, so tests never share a database, log or checks file.
    /// </summary>
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "sodcheck-" + Guid.NewGuid().ToString("N"));
    private readonly SodCheckServer server;
    private readonly int port;

    public ServiceHost(string checks) {
        Directory.CreateDirectory(Folder);
        // Port 0 lets the system choose a free port. The probe is stopped so the service can bind
        // it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        port = ((IPEndPoint) probe.LocalEndpoint).Port;
        probe.Stop();
        File.WriteAllText(Path.Combine(Folder, "checks.json"), checks);
        var settings = Path.Combine(Folder, "settings.json");
        // File names are relative, and the Log property reads service.log from this folder.
        File.WriteAllText(settings, "{\"port\": " + port + ", \"logFile\": \"service.log\", \"checksFile\": \"checks.json\", \"database\": \"records.db\"}");
        server = new SodCheckServer(settings);
        // A background thread, so a Serve loop that never returns does not keep the test run
        // alive.
        new Thread(server.Serve) { IsBackground = true }.Start();
    }

    public string Log { get { return File.ReadAllText(Path.Combine(Folder, "service.log")); } }

    public int Call(string method, string path, string body, out object answer) {
        var request = (HttpWebRequest) WebRequest.Create("http://127.0.0.1:" + port + path);
        request.Method = method;
        // GET goes without a body. Every other method sends one, empty when none is given.
        if(method != "GET") {
            var bytes = Encoding.UTF8.GetBytes(body ?? string.Empty);
            request.ContentType = "application/json";
            using(var stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
        }
        HttpWebResponse response;
        try {
            response = (HttpWebResponse) request.GetResponse();
        } catch(WebException ex) when(ex.Response != null) {
            response = (HttpWebResponse) ex.Response;
        }
        using(response)
        using(var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) {
            answer = JsonCodec.Parse(reader.ReadToEnd());
            return (int) response.StatusCode;
        }
    }

    public Dictionary<string, object> Ok(string method, string path, string body = null) {
        object answer;
        var status = Call(method, path, body, out answer);
        if(status != 200) throw new InvalidOperationException(method + " " + path + " answered " + status + ": " + JsonCodec.Serialize(answer));
        // Null when a 200 answer is not a JSON object.
        return answer as Dictionary<string, object>;
    }

    public void Dispose() {
        server.Dispose();
        // A folder that cannot be removed is left behind rather than failing the test.
        try { Directory.Delete(Folder, true); } catch(IOException) { }
    }
}
