using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

/// <summary>
/// Loads entries once into an in-memory list; calling Load again appends to the existing entries
/// rather than replacing them.
/// </summary>
internal sealed class EntryLoader {
    private readonly FileLogger log;
    private readonly List<ResourceItem> entries = new List<ResourceItem>();

    public EntryLoader(FileLogger log) { this.log = log; }

    public IList<ResourceItem> GetItems() { return entries; }

    public void Load(string path) {
        try {
            // Any read or parse failure is caught below and only logged, so a bad file leaves the
            // list as it was and startup continues.
            var root = JsonCodec.Parse(File.ReadAllText(path, Encoding.UTF8)) as List<object>;
            if(root == null) throw new FormatException("scheduled check store must contain a JSON array");
            foreach(var item in root) {
                var row = item as Dictionary<string, object>;
                // Array elements that are not JSON objects are skipped silently.
                if(row == null) continue;
                var entry = new ResourceItem {
                    Name = Get(row, "tag", string.Empty),
                    Summary = Get(row, "note", string.Empty),
                    Detail = Get(row, "reportPath", string.Empty),
                    Kind = Get(row, "reportName", "Check")
                };
                object keys;
                // Non-string or empty values in keyColumns are dropped, so an entry can end up
                // with no tags and never be found by tag.
                if(row.TryGetValue("keyColumns", out keys) && keys is List<object>) {
                    foreach(var key in (List<object>)keys) {
                        var text = key as string; if(!string.IsNullOrEmpty(text)) entry.Tags.Add(text);
                    }
                }
                entries.Add(entry);
            }
            log.Log("Loaded scheduled check entries: " + entries.Count);
        } catch(Exception ex) {
            log.Log("Failed to load scheduled checks: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns the first entry in load order whose tag matches, ignoring case; duplicate tags
    /// across entries resolve to the earliest one.
    /// </summary>
    public ResourceItem FindByTag(string tag) {
        if(string.IsNullOrEmpty(tag)) return null;
        foreach(var entry in entries)
            foreach(var candidate in entry.Tags)
                if(string.Equals(candidate, tag, StringComparison.OrdinalIgnoreCase))
                    return entry;
        return null;
    }

    private static string Get(Dictionary<string, object> map, string name, string fallback) {
        object value;
        // A missing key or JSON null yields the fallback; any other value, such as a number, is
        // converted with the invariant culture.
        if(!map.TryGetValue(name, out value) || value == null) return fallback;
        return Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}
