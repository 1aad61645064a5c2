using System.Collections.Generic;
using Xunit;

public class ServiceTests {
    /// <summary>
    /// The second check has only a tag and key columns, so it tests the defaults.
    /// </summary>
    private const string Checks = "[{\"tag\":\"daily\",\"note\":\"Orders\",\"reportPath\":\"r/orders\",\"reportName\":\"Orders\",\"keyColumns\":[\"ORDERS\",\"order-daily\"]},"
        + "{\"tag\":\"stock\",\"keyColumns\":[\"STOCK\"]}]";

    [Fact]
    public void ScheduledChecksLoadAtStartAndAreFoundByTagWhateverItsCase() {
        using(var host = new ServiceHost(Checks)) {
            object answer;
            Assert.Equal(200, host.Call("GET", "/checks", null, out answer));
            var list = (List<object>) answer;
            Assert.Equal(2, list.Count);
            // Entries are listed in file order, named by their tag.
            Assert.Equal("daily", ((Dictionary<string, object>) list[0])["Name"]);
            Assert.Equal("Check", ((Dictionary<string, object>) list[1])["Kind"]);
            Assert.Equal("stock", host.Ok("GET", "/checks/stock")["Name"]);
            // Lookup also matches key columns, ignoring case: "Order-Daily" finds "order-daily".
            Assert.Equal("daily", host.Ok("GET", "/checks/Order-Daily")["Name"]);
            Assert.Equal(404, host.Call("GET", "/checks/weekly", null, out answer));
            // Error answers carry a JSON error code.
            Assert.Equal("not_found", ((Dictionary<string, object>) answer)["error"]);
            Assert.Contains("Loaded scheduled check entries: 2", host.Log);
        }
    }

    [Fact]
    public void BadChecksFileIsLoggedAndTheServiceStillStarts() {
        // An object where an array belongs is logged as a load failure. The service still starts,
        // with no checks.
        using(var host = new ServiceHost("{\"tag\": \"not an array\"}")) {
            object answer;
            Assert.Equal(200, host.Call("GET", "/checks", null, out answer));
            Assert.Empty((List<object>) answer);
            Assert.Contains("Failed to load scheduled checks", host.Log);
        }
    }

    [Fact]
    public void WebhookHealthLocksOnTheSecondFailureAndRecovers() {
        using(var host = new ServiceHost("[]")) {
            var first = host.Ok("POST", "/webhook-health/failures", "{\"key\":\"billing\",\"reason\":\"timeout\"}");
            // The first failure neither locks nor lists the key.
            Assert.Equal(false, first["locked"]);
            Assert.Empty((List<object>) first["entries"]);
            var second = host.Ok("POST", "/webhook-health/failures", "{\"key\":\"billing\",\"reason\":\"timeout\"}");
            Assert.Equal(true, second["locked"]);
            // The banner shows the key in upper case. The entry keeps it as sent.
            Assert.Contains("BILLING", (string) second["banner"]);
            var entry = (Dictionary<string, object>) ((List<object>) host.Ok("GET", "/webhook-health")["entries"])[0];
            Assert.Equal("billing", entry["key"]);
            Assert.Equal("timeout", entry["source"]);
            Assert.NotNull(entry["since"]);
            Assert.NotNull(entry["until"]);
            Assert.Contains("Banner: Webhook unreachable since BILLING", host.Log);

            // Over HTTP a reset empties the entry list and clears the banner.
            var reset = host.Ok("POST", "/webhook-health/reset", "{\"key\":\"billing\"}");
            Assert.Empty((List<object>) reset["entries"]);
            Assert.Null(reset["banner"]);

            host.Ok("POST", "/webhook-health/failures", "{\"key\":\"orders\",\"reason\":\"refused\"}");
            host.Ok("POST", "/webhook-health/failures", "{\"key\":\"orders\",\"reason\":\"refused\"}");
            // Refresh releases the lock just set and reports that it expired.
            var released = host.Ok("POST", "/webhook-health/refresh");
            Assert.Equal(false, released["locked"]);
            Assert.Equal(true, released["expired"]);
            Assert.Contains("all locks released", host.Log);
        }
    }

    [Fact]
    public void BlockLiftsAfterTenReleaseChecks() {
        using(var host = new ServiceHost("[]")) {
            Assert.Equal(true, host.Ok("POST", "/webhook-health/block")["blocked"]);
            // Nine release checks keep the block. The tenth lifts it.
            for(var i = 0; i < 9; i++) Assert.Equal(true, host.Ok("POST", "/webhook-health/release")["blocked"]);
            Assert.Equal(false, host.Ok("POST", "/webhook-health/release")["blocked"]);
        }
    }

    [Fact]
    public void UnknownRoutesAndBadBodiesAnswerWithJsonErrors() {
        using(var host = new ServiceHost("[]")) {
            object answer;
            Assert.Equal(404, host.Call("GET", "/nowhere", null, out answer));
            // Malformed JSON and a body without a key are both a 400.
            Assert.Equal(400, host.Call("POST", "/webhook-health/failures", "{\"key\":", out answer));
            Assert.Equal(400, host.Call("POST", "/webhook-health/failures", "{\"reason\":\"x\"}", out answer));
            Assert.Equal("bad_request", ((Dictionary<string, object>) answer)["error"]);
        }
    }
}
