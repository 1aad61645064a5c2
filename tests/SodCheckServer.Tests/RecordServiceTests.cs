using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

/// <summary>
/// Grants, subscriptions, members and the sync target through the service as Main wires it: the
/// real store and the real EngineHost on the stand-in. New grants and subscriptions take their id
/// from a hidden format, so their rows are written through SqliteStore first, as the service
/// does. The views' keys are the code's hidden ids: K(id) gives one.
/// </summary>
public class RecordServiceTests : IDisposable {
    private readonly ServiceHost host = new ServiceHost("[]");
    private readonly SqliteStore store;
    private readonly string login = StandIn.NewKey("pw-1", new NativeInterop.DataBlock { Name = "Olena Koval", Title = "Acme", Label = "olena@acme.test" });

    public RecordServiceTests() {
        store = new SqliteStore(Path.Combine(host.Folder, "records.db"));
    }

    public void Dispose() { host.Dispose(); }

    private static string K(int id) { return StringCache.Lookup(id); }

    private static string Body(params object[] pairs) {
        var map = new Dictionary<string, object>();
        for(var i = 0; i < pairs.Length; i += 2) map[(string) pairs[i]] = pairs[i + 1];
        return JsonCodec.Serialize(map);
    }

    private int Status(string method, string path, string body = null) {
        object answer;
        return host.Call(method, path, body, out answer);
    }

    /// <summary>
    /// A grant row for the key, registered through the service so that its secret is protected.
    /// </summary>
    private Dictionary<string, object> Grant(string id, string name, string password = "pw-1") {
        store.SaveGrant(new TokenRecord { Id = id, Name = name });
        return host.Ok("POST", "/grants", Body("login", name, "password", password, "description", "first"));
    }

    private void Subscription(string id, string author, string grant, bool published = true) {
        store.SaveSubscription(new Options { Name = id, Title = "Title " + id, Author = author, Publisher = grant, Language = "[\"uk\"]", IsPublished = published });
    }

    [Fact]
    public void LoginCheckGivesTheGrantViewForTheRightPasswordOnly() {
        var view = host.Ok("POST", "/grants/login", Body("login", login, "password", "pw-1"));
        Assert.Equal("Olena Koval", ((Dictionary<string, object>) view[K(-1907425341)])[K(-1907453408)]);
        Assert.Equal("Acme", view[K(-1907453417)]);
        Assert.Equal("olena@acme.test", view[K(-1907429363)]);
        Assert.Equal(400, Status("POST", "/grants/login", Body("login", login, "password", "wrong")));
        Assert.Equal(400, Status("POST", "/grants/login", Body("login", "no-such-key", "password", "pw-1")));
    }

    [Fact]
    public void GrantsAreRegisteredListedUpdatedAndDeleted() {
        var registered = Grant("g-1", login);
        Assert.Equal("g-1", registered[K(-1907426332)]);
        Assert.Equal(true, registered[K(-1907426795)]);
        var other = StandIn.NewKey("pw-2");
        Grant("g-2", other, "pw-2");
        object answer;
        Assert.Equal(200, host.Call("GET", "/grants", null, out answer));
        Assert.Equal(2, ((List<object>) answer).Count);

        Assert.Equal("second", host.Ok("PUT", "/grants/g-1", Body("description", "second"))[K(-1907426783)]);
        Assert.Equal(409, Status("PUT", "/grants/g-1", Body("login", other)));
        Assert.Equal(400, Status("PUT", "/grants/g-1", Body("password", "wrong")));
        Assert.Equal("second", store.GetGrant("g-1").Description);

        Assert.Equal(404, Status("DELETE", "/grants/g-9"));
        Subscription("s-1", "acme", "g-1");
        Assert.Equal(409, Status("DELETE", "/grants/g-1"));
        host.Ok("DELETE", "/grants/g-2");
        Assert.Null(store.GetGrant("g-2"));
    }

    [Fact]
    public void SubscriptionsAreListedUpdatedDeletedAndImported() {
        Grant("g-1", login);
        Subscription("s-1", "acme", "g-1");
        Subscription("s-2", "beta", "g-1");
        object answer;
        host.Call("GET", "/subscriptions", null, out answer);
        var listed = (Dictionary<string, object>) ((List<object>) answer)[0];
        Assert.Equal("s-1", listed[K(-1907453380)]);
        Assert.Equal(new List<object> { "uk" }, listed[K(-1907445159)]);

        var updated = host.Ok("PUT", "/subscriptions/s-1", Body("status", "PAUSED", "title", "Renamed"));
        Assert.Equal("PAUSED", updated[K(-1907426814)]);
        Assert.Equal("Renamed", updated[K(-1907453408)]);
        Assert.Equal(400, Status("PUT", "/subscriptions/s-1", Body("status", "paused")));
        Assert.Equal(409, Status("PUT", "/subscriptions/s-1", Body("author", "beta")));
        Assert.Equal(404, Status("PUT", "/subscriptions/s-1", Body("grant", "g-9")));

        host.Ok("DELETE", "/subscriptions/s-2");
        Assert.Equal(404, Status("DELETE", "/subscriptions/s-2"));

        Assert.Equal(200, host.Call("POST", "/subscriptions/import", "[" + Body(K(-1907426232), login, K(-1907426246), "pw-1", K(-1907453408), "Imported", K(-1907453417), "acme")
            + ", {}, 7]", out answer));
        var results = ((List<object>) answer).Cast<Dictionary<string, object>>().ToList();
        Assert.Equal(new object[] { true, false, false }, results.Select(r => r[K(-1907453918)]).ToArray());
        Assert.Equal(true, results[0][K(-1907426328)]);
        Assert.Equal("Imported", store.GetSubscription("s-1").Title);
        Assert.Equal(400, Status("POST", "/subscriptions/import", "{}"));
    }

    [Fact]
    public void MembersAreAddedFlaggedDescribedAndRemoved() {
        Grant("g-1", login);
        Subscription("s-1", "acme", "g-1");
        host.Ok("POST", "/subscriptions/s-1/members", Body("number", " 0501234567 "));
        host.Ok("POST", "/subscriptions/s-1/members", Body("number", "0671234567"));
        Assert.Equal(400, Status("POST", "/subscriptions/s-1/members", Body("number", "050123456")));
        var summary = host.Ok("GET", "/subscriptions/s-1/members");
        Assert.Equal(true, summary[K(-1907426473)]);
        Assert.Equal(2, ((List<object>) summary[K(-1907445159)]).Count);

        host.Ok("DELETE", "/subscriptions/s-1/members/0501234567/flag");
        host.Ok("DELETE", "/subscriptions/s-1/members/0671234567/flag");
        Assert.Equal(false, host.Ok("GET", "/subscriptions/s-1/members")[K(-1907426473)]);
        host.Ok("PUT", "/subscriptions/s-1/members/0671234567", Body("description", "  night shift  "));
        Assert.Equal(400, Status("PUT", "/subscriptions/s-1/members/0671234567", Body("description", new string('x', 101))));
        Assert.Equal("night shift", store.GetMembers("acme").Single(e => e.Code == "0671234567").Description);

        host.Ok("DELETE", "/subscriptions/s-1/members/0501234567");
        Assert.Equal(404, Status("DELETE", "/subscriptions/s-1/members/0501234567"));
        Assert.Equal(404, Status("DELETE", "/subscriptions/s-1/members/0501234567/flag"));
        Assert.Equal(404, Status("GET", "/subscriptions/s-9/members"));
    }

    [Fact]
    public void TheSyncTargetIsFilledForAPublishedSubscriptionAndWritesItsStatusBack() {
        Grant("g-1", login);
        Subscription("s-1", "acme", "g-1");
        Subscription("s-2", "beta", "g-1", false);
        var target = host.Ok("POST", "/subscriptions/s-1/sync");
        Assert.Equal("s-1", target["deviceId"]);
        Assert.Equal(login, target["userName"]);
        Assert.Equal("pw-1", target["email"]);
        Assert.Equal(new List<object> { "uk" }, target["pathSegments"]);
        Assert.Equal(409, Status("POST", "/subscriptions/s-2/sync"));

        host.Ok("DELETE", "/subscriptions/s-1/sync", Body("status", "SYNCED", "cursor", "c-42"));
        object answer;
        host.Call("GET", "/subscriptions", null, out answer);
        var listed = (Dictionary<string, object>) ((List<object>) answer)[0];
        Assert.Equal("SYNCED", listed[K(-1907426915)]);
        Assert.Equal("c-42", listed[K(-1907426935)]);
    }
}
