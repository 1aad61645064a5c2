using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

/// <summary>
/// The service's start: reads the settings file, creates the parts and serves them over HTTP on
/// 127.0.0.1, JSON in and out.
/// </summary>
internal sealed class SodCheckServer : IDisposable {
    private readonly HttpListener listener = new HttpListener();
    private readonly FileLogger log;
    private readonly EntryLoader checks;
    private readonly Throttler throttler;

    public readonly int Port;

    public static void Main(string[] args) {
        var settings = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.json");
        using(var server = new SodCheckServer(settings)) {
            Console.WriteLine("Listening on http://127.0.0.1:" + server.Port + "/");
            server.Serve();
        }
    }

    public SodCheckServer(string settingsPath) {
        var folder = Path.GetDirectoryName(Path.GetFullPath(settingsPath));
        var settings = (Dictionary<string, object>) JsonCodec.Parse(File.ReadAllText(settingsPath, Encoding.UTF8));
        Port = Convert.ToInt32(settings["port"], CultureInfo.InvariantCulture);
        log = new FileLogger(Path.Combine(folder, (string) settings["logFile"]));
        checks = new EntryLoader(log);
        checks.Load(Path.Combine(folder, (string) settings["checksFile"]));
        throttler = new Throttler(log);
        throttler.Subscribe(banner => log.Log("Banner: " + banner));
        listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
        listener.Start();
        log.Log("Service listening on port " + Port);
    }

    /// <summary>
    /// Answers requests until the listener is stopped, each on a pool thread.
    /// </summary>
    public void Serve() {
        while(listener.IsListening) {
            HttpListenerContext context;
            try {
                context = listener.GetContext();
            } catch(Exception) {
                return;
            }
            ThreadPool.QueueUserWorkItem(_ => Answer(context));
        }
    }

    public void Dispose() {
        listener.Close();
    }

    private void Answer(HttpListenerContext context) {
        int status = 200;
        object body;
        try {
            string text;
            using(var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) text = reader.ReadToEnd();
            var input = string.IsNullOrWhiteSpace(text) ? new Dictionary<string, object>() : JsonCodec.Parse(text) as Dictionary<string, object>;
            if(input == null) throw new Failure(400, "bad_request", "the body must be a JSON object");
            var path = context.Request.Url.AbsolutePath.Trim('/').Split('/');
            for(var i = 0; i < path.Length; i++) path[i] = Uri.UnescapeDataString(path[i]);
            body = Route(context.Request.HttpMethod, path, input);
        } catch(Failure failure) {
            status = failure.Status;
            body = new Dictionary<string, object> { ["error"] = failure.Code, ["message"] = failure.Message };
        } catch(FormatException ex) {
            status = 400;
            body = new Dictionary<string, object> { ["error"] = "bad_request", ["message"] = ex.Message };
        } catch(Exception ex) {
            log.Log("Request failed: " + ex);
            status = 500;
            body = new Dictionary<string, object> { ["error"] = "internal", ["message"] = ex.Message };
        }
        try {
            var bytes = Encoding.UTF8.GetBytes(JsonCodec.Serialize(body));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        } catch(Exception ex) {
            log.Log("Answer failed: " + ex.Message);
        }
    }

    private object Route(string method, string[] path, Dictionary<string, object> input) {
        var route = method + " " + path[0];
        if(route == "GET checks" && path.Length == 1) return checks.GetItems();
        if(route == "GET checks" && path.Length == 2) {
            var entry = checks.FindByTag(path[1]);
            if(entry == null) throw new Failure(404, "not_found", "no scheduled check has the tag " + path[1]);
            return entry;
        }
        if(route == "GET webhook-health" && path.Length == 1) return throttler.GetStatus();
        if(method == "POST" && path[0] == "webhook-health" && path.Length == 2) {
            switch(path[1]) {
                case "failures":
                    throttler.RecordFailure(Text(input, "key"), Text(input, "reason"), input.ContainsKey("permanent") && Convert.ToBoolean(input["permanent"], CultureInfo.InvariantCulture));
                    return throttler.GetStatus();
                case "reset":
                    throttler.Reset(Text(input, "key"));
                    return throttler.GetStatus();
                case "refresh":
                    throttler.RefreshBlocks();
                    return throttler.GetStatus();
                case "block":
                    throttler.Block();
                    return Blocked();
                case "release":
                    throttler.TryRelease();
                    return Blocked();
            }
        }
        throw new Failure(404, "not_found", "no route " + method + " /" + string.Join("/", path));
    }

    private Dictionary<string, object> Blocked() {
        return new Dictionary<string, object> { ["blocked"] = throttler.IsBlocked() };
    }

    private static string Text(Dictionary<string, object> input, string name) {
        object value;
        if(!input.TryGetValue(name, out value) || value == null) throw new Failure(400, "bad_request", "'" + name + "' is required");
        return Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A request that is answered with an error status and a JSON body.
    /// </summary>
    private sealed class Failure : Exception {
        public readonly int Status;
        public readonly string Code;

        public Failure(int status, string code, string message) : base(message) { Status = status; Code = code; }
    }
}
