/// <summary>
/// The display form of a status key, as the webhook-health banner, log lines and status show it.
/// </summary>
internal static class StatusMapper {
    public static string NormalizeStatus(string key) {
        return (key ?? string.Empty).Trim().ToUpperInvariant();
    }
}
