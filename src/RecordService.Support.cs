using System;
using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// A subscription's sync target: FillSyncTarget fills it, and SaveSyncStatus writes its
/// status and cursor back.
/// </summary>
internal sealed class SyncState {
    public string deviceId;
    public string locale;
    public string timeZone;
    public string region;
    public string userName;
    public string email;
    public List<string> pathSegments;
    public string primaryStatus;
    public string cursorToken;
}

/// <summary>
/// A subscription's status is known when it is already in the display form StatusMapper gives.
/// </summary>
internal static class StatusValidator {
    public static bool IsKnownStatus(string status) {
        return !string.IsNullOrEmpty(status) && StatusMapper.NormalizeStatus(status) == status;
    }
}

internal sealed partial class RecordService {
    /// <summary>
    /// The member rules that GetMemberSummary and the validations pass around as delegates.
    /// </summary>
    private sealed partial class Rules {
        /// <summary>
        /// A member whose flag is set.
        /// </summary>
        public bool IsFlagged(Transaction member) { return member.IsActive; }

        public bool GetFlag(Dictionary<string, object> view) { return (bool) view["flag"]; }

        public string GetKey(Dictionary<string, object> view) { return (string) view["key"]; }

        public string ToText(object value) { return Convert.ToString(value, CultureInfo.InvariantCulture); }

        /// <summary>
        /// An author is a key of the member table: no white space or control characters.
        /// </summary>
        public bool IsInvalidChar(char c) { return char.IsWhiteSpace(c) || char.IsControl(c); }
    }

    private sealed partial class MemberSummary {
        public Dictionary<string, object> ToMemberView(Transaction member) {
            return new Dictionary<string, object> { ["key"] = member.Code, ["note"] = member.Description, ["flag"] = member.IsActive };
        }
    }
}
