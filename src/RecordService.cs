using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

// The service's expected errors, with an error code and an HTTP status.
internal sealed class ServiceException : Exception {
    private readonly string _errorCode;
    private readonly int _statusCode;
    private readonly bool _isTransient;

    public ServiceException(string code, int status, string message, bool isTransient = false)
        : base(message) { _errorCode = code; _statusCode = status; _isTransient = isTransient; }

    public string ErrorCode() { return _errorCode; }
    public int StatusCode() { return _statusCode; }
    public bool IsTransient() { return _isTransient; }
}

internal sealed partial class RecordService {
    private readonly SqliteStore _store;
    private readonly EngineHost _host;

    public RecordService(SqliteStore store, EngineHost host) { _store = store; _host = host; }

    // Passwords are protected with DPAPI, bound to the machine.
    private static readonly byte[] DpapiEntropy = Encoding.UTF8.GetBytes(StringCache.Lookup(-1907429323));

    public Dictionary<string, object> CheckLogin(string login, string password) {
        var report = Authenticate(login, password);
        // A null day count (unparsable date) never raises the under-30-days flag; 29 raises it and
        // 30 does not.
        var daysLeft = DaysUntil(report.ValidTo);
        return new Dictionary<string, object> {
            [StringCache.Lookup(-1907429356)] = report.Serial, [StringCache.Lookup(-1907429352)] = report.Subject,
            [StringCache.Lookup(-1907453417)] = report.Organisation, [StringCache.Lookup(-1907429363)] = report.Email,
            [StringCache.Lookup(-1907425294)] = report.ValidTo, [StringCache.Lookup(-1907425308)] = daysLeft,
            [StringCache.Lookup(-1907425328)] = daysLeft != null && (long) daysLeft < 30L,
            [StringCache.Lookup(-1907425341)] = ToPartnerView(report)
        };
    }

    // Registers a grant. When the same name already exists, it is updated instead of duplicated.
    public Dictionary<string, object> UpsertGrant(string loginName, string password, string description, string title, string author) {
        var report = Authenticate(loginName, password);
        // Title and author are checked, and the author checked for uniqueness, before SaveGrant. A
        // subscription conflict therefore fails before the grant is written; CreateSubscription
        // repeats the checks later.
        var withSubscription = title != null || author != null;
        if (withSubscription) {
            ValidateTitleAndAuthor(title, author);
            EnsureAuthorFree(author);
        }
        var existing = _store.FindGrantByName(loginName);
        // When the name already exists, its Id, CreatedAt and Description (if none is given) are
        // kept, so an upsert replaces the secret and report fields without changing the record's
        // identity.
        var grant = new TokenRecord {
            Id = existing != null ? existing.Id : NewId(),
            Name = loginName,
            Secret = Protect(password),
            Description = description ?? (existing != null ? existing.Description : null),
            CreatedAt = existing != null ? existing.CreatedAt : Timestamp()
        };
        ApplyReport(grant, report);
        _store.SaveGrant(grant);
        var view = ToGrantView(grant);
        view[StringCache.Lookup(-1907425341)] = ToPartnerView(report);
        if (withSubscription)
            view[StringCache.Lookup(-1907425346)] = CreateSubscription(title, author, grant.Id, null, true);
        return view;
    }

    private static Dictionary<string, object> ToPartnerView(ReportRow report) {
        var name = report.CommonName ?? report.Serial;
        // The serial is prefixed to the common name only when the common name contains the marker
        // text and does not already contain the serial, case-insensitively.
        if (report.Serial != null && report.CommonName != null
                && report.CommonName.IndexOf(StringCache.Lookup(-1907425372), StringComparison.OrdinalIgnoreCase) >= 0
                && report.CommonName.IndexOf(report.Serial, StringComparison.OrdinalIgnoreCase) < 0)
            name = report.Serial + StringCache.Lookup(-1907452530) + report.CommonName;
        return new Dictionary<string, object> {
            [StringCache.Lookup(-1907453408)] = name, [StringCache.Lookup(-1907453417)] = report.Organisation ?? report.Subject
        };
    }

    private ReportRow Authenticate(string login, string password) {
        var report = _host.ReadKeyReport(login, password);
        // A null Subject from the engine is the sign that the login failed, so it becomes a 400
        // and not a stored record.
        if (report.Subject == null) throw new ServiceException(StringCache.Lookup(-1907425403), 400, StringCache.Lookup(-1907442823));
        DateTime date;
        // Credentials that have expired or are not yet valid are rejected here, before anything
        // is stored. Unparsable dates skip both checks.
        if (TryParseDate(report.ValidTo, out date) && date < DateTime.Now)
            throw new ServiceException(StringCache.Lookup(-1907425419), 400, StringCache.Lookup(-1907425437) + date.ToString(StringCache.Lookup(-1907425476), CultureInfo.InvariantCulture));
        if (TryParseDate(report.ValidFrom, out date) && date > DateTime.Now)
            throw new ServiceException(StringCache.Lookup(-1907425419), 400, StringCache.Lookup(-1907425513) + date.ToString(StringCache.Lookup(-1907425476), CultureInfo.InvariantCulture));
        return report;
    }

    private static bool TryParseDate(string value, out DateTime date) {
        return DateTime.TryParseExact(value, StringCache.Lookup(-1907451030), CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
    }

    public List<Dictionary<string, object>> ListGrants() =>
        _store.GetGrants().Select(ToGrantView).ToList();

    public Dictionary<string, object> UpdateGrant(string id, string loginName, string password, string description) {
        var grant = _store.GetGrant(id);
        if (grant == null) throw NotFound(StringCache.Lookup(-1907425594));
        if (loginName != null || password != null) {
            var name = loginName ?? grant.Name;
            var other = _store.FindGrantByName(name);
            // The new name must not belong to a different record; keeping one's own name is
            // allowed.
            if (other != null && other.Id != id)
                throw new ServiceException(StringCache.Lookup(-1907425601), 409, StringCache.Lookup(-1907425620));
            // With no new password, the stored secret is decrypted again. This throws a 409 if the
            // data can no longer be unprotected on this machine.
            var secret = password ?? Unprotect(grant.Secret);
            // Authenticate runs before Name and Secret change, so a rejected login leaves the
            // loaded record untouched and nothing is saved.
            ApplyReport(grant, Authenticate(name, secret));
            grant.Name = name;
            grant.Secret = Protect(secret);
        }
        if (description != null) grant.Description = description;
        _store.SaveGrant(grant);
        return ToGrantView(grant);
    }

    public void DeleteGrant(string id) {
        if (_store.GetGrant(id) == null) throw NotFound(StringCache.Lookup(-1907425594));
        if (_store.IsGrantInUse(id)) throw new ServiceException(StringCache.Lookup(-1907425709), 409, StringCache.Lookup(-1907425728));
        _store.RemoveGrant(id);
    }

    public Dictionary<string, object> CreateSubscription(string title, string author, string grantId, List<string> languages, bool isPublished) {
        ValidateSubscription(title, author, grantId);
        EnsureAuthorFree(author);
        var subscription = new Options {
            Name = NewId(), Title = title, Author = author, Publisher = grantId,
            Language = JsonCodec.Serialize(languages ?? new List<string>()), IsPublished = isPublished
        };
        _store.SaveSubscription(subscription);
        return ToSubscriptionView(subscription);
    }

    public List<Dictionary<string, object>> ListSubscriptions() =>
        _store.GetSubscriptions().Select(ToSubscriptionView).ToList();

    public static DateTime EarliestStart() {
        return DateTime.Today.AddYears(-1);
    }

    // A subscription's start: 1 January by default, never more than a year back.
    public static string GetSubscriptionStart(Options subscription) {
        DateTime start;
        // A null subscription, null Start or unparsable Start all fall back to 1 January of
        // the current year.
        if (subscription == null || !DateTime.TryParseExact(subscription.Start ?? string.Empty, StringCache.Lookup(-1907452546), CultureInfo.InvariantCulture, DateTimeStyles.None, out start))
            start = new DateTime(DateTime.Today.Year, 1, 1);
        // Today minus one year always falls in the previous year, so the 1 January default is
        // never clamped. Only a stored Start older than a year is raised to EarliestStart.
        if (start < EarliestStart()) start = EarliestStart();
        return start.ToString(StringCache.Lookup(-1907452546), CultureInfo.InvariantCulture);
    }

    public Dictionary<string, object> UpdateSubscription(string id, string title, string author, string grantId,
            List<string> languages, bool? isPublished, string status, string start) {
        var subscription = _store.GetSubscription(id);
        if (subscription == null) throw NotFound(StringCache.Lookup(-1907425777));
        if (status != null && !StatusValidator.IsKnownStatus(status))
            throw new ServiceException(StringCache.Lookup(-1907451154), 400, StringCache.Lookup(-1907425816));
        if (start != null) {
            DateTime parsed;
            // An empty start clears the stored one, a null start leaves it as is, and any
            // other value must parse in the same format.
            if (start.Length > 0 && !DateTime.TryParseExact(start, StringCache.Lookup(-1907452546), CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
                throw new ServiceException(StringCache.Lookup(-1907451154), 400, StringCache.Lookup(-1907425893));
            if (start.Length > 0) {
                var startDate = DateTime.ParseExact(start, StringCache.Lookup(-1907452546), CultureInfo.InvariantCulture);
                // The accepted range is EarliestStart through today inclusive, so future starts
                // and starts more than a year back are both rejected.
                if (startDate < EarliestStart() || startDate > DateTime.Today)
                    throw new ServiceException(StringCache.Lookup(-1907451154), 400, StringCache.Lookup(-1907425980)
                        + EarliestStart().ToString(StringCache.Lookup(-1907426019), CultureInfo.InvariantCulture) + StringCache.Lookup(-1907426038));
            }
            subscription.Start = start.Length == 0 ? null : start;
        }
        // A null argument means "keep the current value"; only non-null arguments overwrite.
        subscription.Status = status ?? subscription.Status;
        subscription.Title = title ?? subscription.Title;
        subscription.Author = author ?? subscription.Author;
        subscription.Publisher = grantId ?? subscription.Publisher;
        if (languages != null) subscription.Language = JsonCodec.Serialize(languages);
        if (isPublished.HasValue) subscription.IsPublished = isPublished.Value;
        // Validation runs on the merged values, so a partial update still has to leave a complete
        // subscription.
        ValidateSubscription(subscription.Title, subscription.Author, subscription.Publisher);
        // Author uniqueness ignores this subscription itself, so resaving the same author is
        // allowed.
        var other = _store.FindSubscriptionByAuthor(subscription.Author);
        if (other != null && other.Name != id)
            throw new ServiceException(StringCache.Lookup(-1907426087), 409, StringCache.Lookup(-1907426122));
        _store.SaveSubscription(subscription);
        return ToSubscriptionView(subscription);
    }

    public void DeleteSubscription(string id) {
        if (!_store.RemoveSubscription(id)) throw NotFound(StringCache.Lookup(-1907425777));
    }

    // Imports grants and subscriptions in bulk: one result for each element.
    public List<Dictionary<string, object>> ImportSubscriptions(List<object> resources) {
        var results = new List<Dictionary<string, object>>();
        // Results are numbered from 1 in input order, including elements that fail.
        long index = 0;
        foreach (var element in resources) {
            index++;
            var result = new Dictionary<string, object> { [StringCache.Lookup(-1907426177)] = index };
            // Only ServiceException is turned into a per-element failure. Any other exception ends
            // the whole import, and elements already handled stay saved.
            try {
                var resource = element as Dictionary<string, object>;
                if (resource == null) throw new ServiceException(StringCache.Lookup(-1907451154), 400, StringCache.Lookup(-1907426203));
                var login = OptionalText(resource, StringCache.Lookup(-1907426232)); var password = OptionalText(resource, StringCache.Lookup(-1907426246));
                if (string.IsNullOrEmpty(login) || string.IsNullOrEmpty(password)) throw new ServiceException(StringCache.Lookup(-1907451154), 400, StringCache.Lookup(-1907426259));
                // The grant is upserted with no title or author, so no subscription is created
                // here; that happens below.
                var grant = UpsertGrant(login, password, null, null, null);
                var partner = (Dictionary<string, object>) grant[StringCache.Lookup(-1907425341)];
                // An empty or missing title or author in the element falls back to the value taken
                // from the engine's report.
                var title = NullIfEmpty(OptionalText(resource, StringCache.Lookup(-1907453408))) ?? partner[StringCache.Lookup(-1907453408)] as string;
                var author = NullIfEmpty(OptionalText(resource, StringCache.Lookup(-1907453417))) ?? partner[StringCache.Lookup(-1907453417)] as string;
                var grantId = (string) grant[StringCache.Lookup(-1907426332)];
                // An existing subscription with the same author is updated with the new title and
                // grant instead of being duplicated; a null author goes straight to creation,
                // which rejects it.
                var existing = author == null ? null : _store.FindSubscriptionByAuthor(author);
                var subscription = existing != null
                    ? UpdateSubscription(existing.Name, title, null, grantId, null, null, null, null)
                    : CreateSubscription(title, author, grantId, null, true);
                result[StringCache.Lookup(-1907453918)] = true; result[StringCache.Lookup(-1907426332)] = grantId;
                result[StringCache.Lookup(-1907453380)] = subscription[StringCache.Lookup(-1907453380)]; result[StringCache.Lookup(-1907453408)] = subscription[StringCache.Lookup(-1907453408)];
                result[StringCache.Lookup(-1907453417)] = subscription[StringCache.Lookup(-1907453417)]; result[StringCache.Lookup(-1907426328)] = existing != null;
            } catch (ServiceException ex) {
                result[StringCache.Lookup(-1907453918)] = false; result[StringCache.Lookup(-1907451791)] = ex.ErrorCode(); result[StringCache.Lookup(-1907451761)] = ex.Message;
            }
            results.Add(result);
        }
        return results;
    }

    public void FillSyncTarget(SyncState target, string id) {
        var subscription = _store.GetSubscription(id);
        if (subscription == null) throw NotFound(StringCache.Lookup(-1907425777));
        // Unpublished subscriptions cannot be prepared for synchronisation (409).
        if (!subscription.IsPublished) throw new ServiceException(StringCache.Lookup(-1907426342), 409, StringCache.Lookup(-1907426359));
        var grant = _store.GetGrant(subscription.Publisher);
        if (grant == null) throw NotFound(StringCache.Lookup(-1907426426));
        target.deviceId = subscription.Name;
        target.locale = subscription.Title;
        // A subscription with no Status gets the same default shown in ToSubscriptionView.
        target.timeZone = subscription.Status ?? StringCache.Lookup(-1907451033);
        target.region = subscription.Author;
        target.userName = grant.Name;
        // The target receives the decrypted secret; decryption failure surfaces as a 409.
        target.email = Unprotect(grant.Secret);
        target.pathSegments = GetLanguages(subscription);
    }

    public Dictionary<string, object> GetMemberSummary(string id) {
        var summary = new MemberSummary();
        var members = _store.GetMembers(GetSubscriptionAuthor(id));
        summary.AnyFlagged = members.Any(Rules.Instance.IsFlagged);
        var rows = members.Select(summary.ToMemberView)
            .OrderBy(Rules.Instance.GetFlag)
            .ThenBy(Rules.Instance.GetKey, StringComparer.Ordinal)
            .ToList();
        return new Dictionary<string, object> {
            [StringCache.Lookup(-1907426473)] = summary.AnyFlagged, [StringCache.Lookup(-1907445159)] = rows.Cast<object>().ToList()
        };
    }

    public void AddMember(string id, string number) {
        // After trimming, exactly 10 characters are needed, all passing char.IsDigit, which also
        // accepts non-ASCII decimal digits.
        number = (number ?? string.Empty).Trim();
        if (number.Length != 10 || !number.All(char.IsDigit))
            throw new ServiceException(StringCache.Lookup(-1907451154), 400, StringCache.Lookup(-1907426490));
        _store.AddMember(GetSubscriptionAuthor(id), number);
    }

    public void RemoveMember(string id, string key) {
        if (!_store.RemoveMember(GetSubscriptionAuthor(id), key))
            throw NotFound(StringCache.Lookup(-1907426559));
    }

    public void ClearMemberFlag(string id, string key) {
        if (!_store.SetMemberFlag(GetSubscriptionAuthor(id), key, false))
            throw NotFound(StringCache.Lookup(-1907426559));
    }

    public void SetMemberNote(string id, string key, string description) {
        description = (description ?? string.Empty).Trim();
        // The limit of 100 characters applies after trimming; an empty or null description is
        // stored as an empty string.
        if (description.Length > 100) throw new ServiceException(StringCache.Lookup(-1907451154), 400, StringCache.Lookup(-1907426604));
        if (!_store.SetMemberNote(GetSubscriptionAuthor(id), key, description))
            throw NotFound(StringCache.Lookup(-1907426559));
    }

    private string GetSubscriptionAuthor(string id) {
        var subscription = _store.GetSubscription(id);
        if (subscription == null) throw NotFound(StringCache.Lookup(-1907425777));
        return subscription.Author;
    }

    public void SaveSyncStatus(SyncState target) {
        // A target with no deviceId was never filled, so nothing is written back.
        if (target.deviceId != null) _store.SaveSyncStatus(target.deviceId, target.primaryStatus, target.cursorToken);
    }

    private void ValidateSubscription(string title, string author, string grantId) {
        ValidateTitleAndAuthor(title, author);
        if (string.IsNullOrEmpty(grantId) || _store.GetGrant(grantId) == null)
            throw NotFound(StringCache.Lookup(-1907425594));
    }

    private static void ValidateTitleAndAuthor(string title, string author) {
        if (string.IsNullOrEmpty(title))
            throw new ServiceException(StringCache.Lookup(-1907451154), 400, StringCache.Lookup(-1907426659));
        if (string.IsNullOrEmpty(author) || author.Any(Rules.Instance.IsInvalidChar))
            throw new ServiceException(StringCache.Lookup(-1907451154), 400, StringCache.Lookup(-1907426710));
    }

    private void EnsureAuthorFree(string author) {
        if (_store.FindSubscriptionByAuthor(author) != null)
            throw new ServiceException(StringCache.Lookup(-1907426087), 409, StringCache.Lookup(-1907426122));
    }

    private static void ApplyReport(TokenRecord grant, ReportRow report) {
        grant.Serial = report.Serial;
        grant.Subject = report.Subject;
        grant.Organisation = report.Organisation;
        grant.Email = report.Email;
        grant.ExpiresOn = report.ValidTo;
    }

    private static Dictionary<string, object> ToGrantView(TokenRecord grant) {
        var daysLeft = DaysUntil(grant.ExpiresOn);
        return new Dictionary<string, object> {
            [StringCache.Lookup(-1907426332)] = grant.Id, [StringCache.Lookup(-1907426232)] = grant.Name,
            [StringCache.Lookup(-1907426783)] = grant.Description, [StringCache.Lookup(-1907429356)] = grant.Serial,
            [StringCache.Lookup(-1907429352)] = grant.Subject, [StringCache.Lookup(-1907453417)] = grant.Organisation,
            [StringCache.Lookup(-1907429363)] = grant.Email, [StringCache.Lookup(-1907425294)] = grant.ExpiresOn,
            [StringCache.Lookup(-1907425308)] = daysLeft, [StringCache.Lookup(-1907425328)] = daysLeft != null && (long) daysLeft < 30L,
            [StringCache.Lookup(-1907426795)] = CanUnprotect(grant.Secret)
        };
    }

    private Dictionary<string, object> ToSubscriptionView(Options subscription) {
        var grant = _store.GetGrant(subscription.Publisher);
        // A subscription whose grant is missing still renders, with null grant fields and the
        // expiry flag false.
        object daysLeft = grant == null ? null : DaysUntil(grant.ExpiresOn);
        string syncStatus, syncCursor, syncedAt;
        _store.ReadSyncStatus(subscription.Name, out syncStatus, out syncCursor, out syncedAt);
        return new Dictionary<string, object> {
            [StringCache.Lookup(-1907453380)] = subscription.Name, [StringCache.Lookup(-1907453408)] = subscription.Title,
            [StringCache.Lookup(-1907453417)] = subscription.Author, [StringCache.Lookup(-1907426332)] = subscription.Publisher,
            [StringCache.Lookup(-1907445159)] = GetLanguages(subscription), [StringCache.Lookup(-1907453475)] = subscription.IsPublished,
            [StringCache.Lookup(-1907426814)] = subscription.Status ?? StringCache.Lookup(-1907451033),
            [StringCache.Lookup(-1907426829)] = subscription.Category != null, [StringCache.Lookup(-1907426848)] = subscription.Category,
            [StringCache.Lookup(-1907426849)] = GetSubscriptionStart(subscription),
            [StringCache.Lookup(-1907426866)] = EarliestStart().ToString(StringCache.Lookup(-1907452546), CultureInfo.InvariantCulture),
            [StringCache.Lookup(-1907429356)] = grant != null ? grant.Serial : null,
            [StringCache.Lookup(-1907425294)] = grant != null ? grant.ExpiresOn : null,
            [StringCache.Lookup(-1907425308)] = daysLeft, [StringCache.Lookup(-1907425328)] = daysLeft != null && (long) daysLeft < 30L,
            [StringCache.Lookup(-1907426884)] = subscription.Url, [StringCache.Lookup(-1907426899)] = subscription.Path,
            [StringCache.Lookup(-1907429308)] = subscription.Notes, [StringCache.Lookup(-1907426915)] = syncStatus,
            [StringCache.Lookup(-1907426935)] = syncCursor, [StringCache.Lookup(-1907426970)] = syncedAt
        };
    }

    /// <summary>
    /// Language must hold a JSON array; a subscription with any other JSON there makes this cast
    /// throw.
    /// </summary>
    private static List<string> GetLanguages(Options subscription) {
        return ((List<object>) JsonCodec.Parse(subscription.Language)).Select(Rules.Instance.ToText).ToList();
    }

    // Days left until the expiry date (null when the date does not parse).
    private static object DaysUntil(string value) {
        DateTime date;
        if (!DateTime.TryParseExact(value, StringCache.Lookup(-1907451030), CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
            return null;
        // Floor counts whole days and rounds toward the past. An expiry 1.5 days away gives 1; one
        // that passed half a day ago gives -1. A date parsed without a time is midnight, so on the
        // expiry day itself the result is already -1 once the day has begun.
        return (long) Math.Floor((date - DateTime.Now).TotalDays);
    }

    private static byte[] Protect(string value) {
        // The UTF-8 plaintext buffer is cleared even if Protect throws; the original string
        // remains in memory.
        var bytes = Encoding.UTF8.GetBytes(value);
        try {
            // LocalMachine scope ties the data to this machine, so any process on the machine can
            // unprotect it and another machine cannot.
            return ProtectedData.Protect(bytes, DpapiEntropy, DataProtectionScope.LocalMachine);
        } finally {
            Array.Clear(bytes, 0, bytes.Length);
        }
    }

    private static string Unprotect(byte[] data) {
        byte[] bytes;
        try {
            bytes = ProtectedData.Unprotect(data, DpapiEntropy, DataProtectionScope.LocalMachine);
        } catch (CryptographicException) {
            throw new ServiceException(StringCache.Lookup(-1907426989), 409, StringCache.Lookup(-1907427019));
        }
        try {
            return Encoding.UTF8.GetString(bytes);
        } finally {
            Array.Clear(bytes, 0, bytes.Length);
        }
    }

    /// <summary>
    /// Reports whether the stored secret still decrypts on this machine, without returning it.
    /// </summary>
    private static bool CanUnprotect(byte[] data) {
        try {
            var bytes = ProtectedData.Unprotect(data, DpapiEntropy, DataProtectionScope.LocalMachine);
            Array.Clear(bytes, 0, bytes.Length);
            return true;
        } catch (CryptographicException) {
            return false;
        }
    }

    private static ServiceException NotFound(string message) {
        return new ServiceException(StringCache.Lookup(-1907451389), 404, message);
    }

    private static string NewId() {
        return Guid.NewGuid().ToString(StringCache.Lookup(-1907451239));
    }

    private static string Timestamp() {
        // CreatedAt is UTC, unlike the local-time comparisons used for expiry.
        return DateTime.UtcNow.ToString(StringCache.Lookup(-1907450459), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Missing keys and null values both give null; other values become text using the invariant
    /// culture.
    /// </summary>
    private static string OptionalText(Dictionary<string, object> input, string name) { object value; return input.TryGetValue(name, out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : null; }
    private static string NullIfEmpty(string value) { return string.IsNullOrEmpty(value) ? null : value; }

    private sealed partial class Rules {
        public static readonly Rules Instance = new Rules();
    }

    private sealed partial class MemberSummary {
        public bool AnyFlagged;
    }
}

/// <summary>
/// Secret holds DPAPI-protected bytes and is never stored as plaintext; ExpiresOn is kept as the
/// engine's text and parsed when read.
/// </summary>
internal sealed class TokenRecord {
    public string Id;
    public string Name;
    public byte[] Secret;
    public string Description;
    public string Serial;
    public string Subject;
    public string Organisation;
    public string Email;
    public string ExpiresOn;
    public string CreatedAt;
}

internal sealed class SessionState {
    public string Endpoint;
    public string ClientId;
    public string ClientSecret;
    public string RedirectUri;
    public string AccessToken;
    public string RefreshToken;
    public string TokenType;
    public int ExpiresIn;
    /// <summary>
    /// The volatile fields are read and written across threads without a lock; the others are not
    /// marked volatile.
    /// </summary>
    public volatile string StatusMessage;
    public volatile bool IsConnected;
    public volatile string LastError;
    public volatile bool IsBusy;
    public string UserName;
    public bool IsSignedIn;
    public string SessionId;
    public volatile SyncState Target;
    public DateTime? LastSyncTime;
    public volatile string Culture = StringCache.Lookup(-1907451072);
    public DateTime CreatedAt = DateTime.Now;
    public readonly List<Dictionary<string, object>> Records = new List<Dictionary<string, object>>();
    public readonly CancellationTokenSource CancelSource = new CancellationTokenSource();
}
