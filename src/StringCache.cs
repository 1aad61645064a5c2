using System.Globalization;

/// <summary>
/// The code's hidden strings are looked up here by id. No decoder ships with the project: each id
/// stands for itself, so Lookup gives back the id's own invariant text.
/// </summary>
internal static class StringCache {
    public static string Lookup(int id) {
        return id.ToString(CultureInfo.InvariantCulture);
    }
}
