/*
 * Reads a JSON settings file, builds the logger, check loader, throttler and record service from
 * it, and serves them over HTTP on the loopback address with JSON in and out. Main picks the
 * settings path, the constructor wires the parts together and starts the listener, and Serve
 * blocks on incoming requests and hands each one to a pool thread that runs Answer. Answer parses
 * the body, unescapes the path segments and passes them to Route. Route sends grants and
 * subscriptions paths on to RouteRecords and handles checks and webhook-health itself. Because
 * requests are handled concurrently, the shared components can be called from several threads at
 * once.
 */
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
    private readonly RecordService records;

    public readonly int Port;

    public static void Main(string[] args) {
        // The first command-line argument wins; otherwise settings.json is looked up in the
        // application's base directory.
        var settings = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.json");
        // The using block closes the listener when Serve returns, and also when an exception
        // leaves it.
        using(var server = new SodCheckServer(settings)) {
            Console.WriteLine("Listening on http://127.0.0.1:" + server.Port + "/");
            server.Serve();
        }
    }

    public SodCheckServer(string settingsPath) {
        // The log, checks and database paths are combined with this folder, so relative names
        // resolve next to the settings file. For example, /srv/app/settings.json with "database":
        // "data.db" gives /srv/app/data.db.
        var folder = Path.GetDirectoryName(Path.GetFullPath(settingsPath));
        // There is no catch here, so a top-level value that is not an object, or a missing key
        // below, makes construction throw and the service never starts.
        var settings = (Dictionary<string, object>) JsonCodec.Parse(File.ReadAllText(settingsPath, Encoding.UTF8));
        Port = Convert.ToInt32(settings["port"], CultureInfo.InvariantCulture);
        log = new FileLogger(Path.Combine(folder, (string) settings["logFile"]));
        checks = new EntryLoader(log);
        checks.Load(Path.Combine(folder, (string) settings["checksFile"]));
        throttler = new Throttler(log);
        // Each banner passed to this subscriber goes to the log with a "Banner: " prefix.
        throttler.Subscribe(banner => log.Log("Banner: " + banner));
        records = new RecordService(new SqliteStore(Path.Combine(folder, (string) settings["database"])), new EngineHost());
        listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
        listener.Start();
        log.Log("Service listening on port " + Port);
    }

    /// <summary>
    /// Answers requests until the listener is stopped, each on a pool thread.
    /// </summary>
    public void Serve() {
        // The loop ends once the listener stops. Closing it makes GetContext throw, and Serve then
        // returns quietly.
        while(listener.IsListening) {
            HttpListenerContext context;
            try {
                context = listener.GetContext();
            } catch(Exception) {
                return;
            }
            // context is declared inside the loop, so each queued closure captures its own
            // request.
            ThreadPool.QueueUserWorkItem(_ => Answer(context));
        }
    }

    public void Dispose() {
        // Closing the listener also ends a running Serve loop, through the GetContext exception.
        listener.Close();
    }

    private void Answer(HttpListenerContext context) {
        // The status stays 200 unless one of the catch blocks below replaces it.
        int status = 200;
        object body;
        try {
            string text;
            using(var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) text = reader.ReadToEnd();
            object input;
            try {
                // An empty or whitespace body counts as an empty object, so routes still run and
                // report missing fields themselves. Malformed JSON becomes a 400 bad_request
                // error.
                input = string.IsNullOrWhiteSpace(text) ? new Dictionary<string, object>() : JsonCodec.Parse(text);
            } catch(FormatException ex) {
                throw new ServiceException("bad_request", 400, ex.Message);
            }
            // Trimming before splitting makes "/grants/abc/" yield ["grants","abc"], while "/"
            // yields [""], which matches no route. Unescaping after the split keeps an encoded %2F
            // inside its own segment.
            var path = context.Request.Url.AbsolutePath.Trim('/').Split('/');
            for(var i = 0; i < path.Length; i++) path[i] = Uri.UnescapeDataString(path[i]);
            body = Route(context.Request.HttpMethod, path, input);
        } catch(ServiceException failure) {
            status = failure.StatusCode();
            body = new Dictionary<string, object> { ["error"] = failure.ErrorCode(), ["message"] = failure.Message };
        } catch(Exception ex) {
            log.Log("Request failed: " + ex);
            status = 500;
            body = new Dictionary<string, object> { ["error"] = "internal", ["message"] = ex.Message };
        }
        // Errors while serializing or writing the response, such as a closed connection, are only
        // logged, because no further answer can be sent.
        try {
            var bytes = Encoding.UTF8.GetBytes(JsonCodec.Serialize(body));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            // The length is the UTF-8 byte count, not the string length, so non-ASCII text is
            // sized correctly.
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        } catch(Exception ex) {
            log.Log("Answer failed: " + ex.Message);
        }
    }

    private object Route(string method, string[] path, object body) {
        // Grants and subscriptions check the body per route because import takes an array. Every
        // other route requires an object up front, including GET requests.
        if(path[0] == "grants" || path[0] == "subscriptions") return RouteRecords(method, path, body);
        var input = Object(body);
        var route = method + " " + path[0];
        // One segment lists all checks, and two segments look one up by tag. Longer paths fall
        // through to NoRoute.
        if(route == "GET checks" && path.Length == 1) return checks.GetItems();
        if(route == "GET checks" && path.Length == 2) {
            var entry = checks.FindByTag(path[1]);
            if(entry == null) throw new ServiceException("not_found", 404, "no scheduled check has the tag " + path[1]);
            return entry;
        }
        if(route == "GET webhook-health" && path.Length == 1) return throttler.GetStatus();
        // An action not named in the switch falls out of it and gets a 404 from NoRoute.
        if(method == "POST" && path[0] == "webhook-health" && path.Length == 2) {
            switch(path[1]) {
                case "failures":
                    // key and reason are required, and permanent defaults to false when it is
                    // absent or null.
                    throttler.RecordFailure(Text(input, "key"), Text(input, "reason"), Flag(input, "permanent") ?? false);
                    return throttler.GetStatus();
                case "reset":
                    throttler.Reset(Text(input, "key"));
                    return throttler.GetStatus();
                case "refresh":
                    throttler.ReleaseLocks();
                    return throttler.GetStatus();
                case "block":
                    throttler.Block();
                    // block and release answer only with the blocked flag; the other actions
                    // return the full status.
                    return Blocked();
                case "release":
                    throttler.TryRelease();
                    return Blocked();
            }
        }
        throw NoRoute(method, path);
    }

    /// <summary>
    /// Grants, subscriptions, their members and their sync target: one route per public method of
    /// RecordService.
    /// </summary>
    private object RouteRecords(string method, string[] path, object body) {
        // Variable segments are replaced by placeholders while fixed ones are kept. For example,
        // DELETE /subscriptions/42/members/7/flag becomes "DELETE
        // /subscriptions/{id}/members/{key}/flag", with id "42" and key "7".
        var route = method + " /" + path[0] + (path.Length > 1 ? "/{id}" : "") + (path.Length > 2 ? "/" + path[2] : "") + (path.Length > 3 ? "/{key}" : "") + (path.Length > 4 ? "/" + path[4] : "");
        var id = path.Length > 1 ? path[1] : null;
        var key = path.Length > 3 ? path[3] : null;
        // This shared reply is returned by operations that produce no value of their own.
        var done = new Dictionary<string, object> { ["done"] = true };
        switch(route) {
            case "GET /grants": return records.ListGrants();
            case "POST /grants": {
                var input = Object(body);
                return records.UpsertGrant(Text(input, "login"), Text(input, "password"), Optional(input, "description"), Optional(input, "title"), Optional(input, "author"));
            }
            // The when clause makes "login" the only id accepted by POST /grants/{id}; any other
            // id reaches NoRoute.
            case "POST /grants/{id}" when id == "login": {
                var input = Object(body);
                return records.CheckLogin(Text(input, "login"), Text(input, "password"));
            }
            case "PUT /grants/{id}": {
                var input = Object(body);
                return records.UpdateGrant(id, Optional(input, "login"), Optional(input, "password"), Optional(input, "description"));
            }
            case "DELETE /grants/{id}": records.DeleteGrant(id); return done;
            case "GET /subscriptions": return records.ListSubscriptions();
            case "POST /subscriptions": {
                var input = Object(body);
                // published defaults to true here, while the update route below passes null
                // through when it is absent.
                return records.CreateSubscription(Optional(input, "title"), Optional(input, "author"), Optional(input, "grant"), Texts(input, "languages"), Flag(input, "published") ?? true);
            }
            case "POST /subscriptions/{id}" when id == "import": {
                var items = body as List<object>;
                if(items == null) throw new ServiceException("bad_request", 400, "the body must be a JSON array");
                return records.ImportSubscriptions(items);
            }
            case "PUT /subscriptions/{id}": {
                var input = Object(body);
                return records.UpdateSubscription(id, Optional(input, "title"), Optional(input, "author"), Optional(input, "grant"), Texts(input, "languages"), Flag(input, "published"), Optional(input, "status"), Optional(input, "start"));
            }
            case "DELETE /subscriptions/{id}": records.DeleteSubscription(id); return done;
            case "GET /subscriptions/{id}/members": return records.GetMemberSummary(id);
            case "POST /subscriptions/{id}/members": records.AddMember(id, Optional(Object(body), "number")); return done;
            case "DELETE /subscriptions/{id}/members/{key}": records.RemoveMember(id, key); return done;
            case "DELETE /subscriptions/{id}/members/{key}/flag": records.ClearMemberFlag(id, key); return done;
            case "PUT /subscriptions/{id}/members/{key}": records.SetMemberNote(id, key, Optional(Object(body), "description")); return done;
            case "POST /subscriptions/{id}/sync": {
                // A fresh SyncState is filled for the path's id and returned as the response body.
                var target = new SyncState();
                records.FillSyncTarget(target, id);
                return target;
            }
            case "DELETE /subscriptions/{id}/sync": {
                var input = Object(body);
                // The path id is stored as the device id, and status and cursor come from the
                // body, each null when absent.
                records.SaveSyncStatus(new SyncState { deviceId = id, primaryStatus = Optional(input, "status"), cursorToken = Optional(input, "cursor") });
                return done;
            }
        }
        throw NoRoute(method, path);
    }

    private static ServiceException NoRoute(string method, string[] path) {
        // The message is rebuilt from the already unescaped segments.
        return new ServiceException("not_found", 404, "no route " + method + " /" + string.Join("/", path));
    }

    private static Dictionary<string, object> Object(object body) {
        var input = body as Dictionary<string, object>;
        if(input == null) throw new ServiceException("bad_request", 400, "the body must be a JSON object");
        return input;
    }

    private static string Optional(Dictionary<string, object> input, string name) {
        object value;
        // A missing key and JSON null both give null, and other values become invariant text. For
        // example, 12.5 gives "12.5" and true gives "True".
        return input.TryGetValue(name, out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : null;
    }

    private static bool? Flag(Dictionary<string, object> input, string name) {
        object value;
        // Convert.ToBoolean throws FormatException for strings other than "true" or "false". That
        // exception is not a ServiceException, so Answer reports it as 500.
        return input.TryGetValue(name, out value) && value != null ? Convert.ToBoolean(value, CultureInfo.InvariantCulture) : (bool?) null;
    }

    private static List<string> Texts(Dictionary<string, object> input, string name) {
        object value;
        // An absent or null field gives null, and a present value that is not an array is rejected
        // with 400.
        if(!input.TryGetValue(name, out value) || value == null) return null;
        var items = value as List<object>;
        if(items == null) throw new ServiceException("bad_request", 400, "'" + name + "' must be a JSON array");
        return items.ConvertAll(item => Convert.ToString(item, CultureInfo.InvariantCulture));
    }

    private Dictionary<string, object> Blocked() {
        // The flag is read after the action, so it shows the state that results from it.
        return new Dictionary<string, object> { ["blocked"] = throttler.IsBlocked() };
    }

    private static string Text(Dictionary<string, object> input, string name) {
        var value = Optional(input, name);
        // Only missing or null values are rejected; an empty string passes.
        if(value == null) throw new ServiceException("bad_request", 400, "'" + name + "' is required");
        return value;
    }
}
