using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

internal sealed partial class Throttler {
    /// <summary>
    /// Number of TryRelease calls needed while blocked before the block lifts; each Block call
    /// resets the count.
    /// </summary>
    private const int ReleaseThreshold = 10;
    private readonly FileLogger log;
    private bool blocked;
    private int releaseChecks;
    private Action<string> announce;
    private readonly object gate = new object();
    /// <summary>
    /// Keys are compared ordinally and case-sensitively, unlike the tag lookup in EntryLoader.
    /// </summary>
    private readonly Dictionary<string, KeyState> states = new Dictionary<string, KeyState>(StringComparer.Ordinal);
    /// <summary>
    /// Read under the lock whenever a failure sets a lock; a change affects only locks set
    /// afterwards.
    /// </summary>
    public int LockMinutes = 10;

    public Throttler(FileLogger log) {
        this.log = log;
    }

    /// <summary>
    /// Lock-free add: retries the compare-exchange until no other thread has swapped the delegate
    /// in between, so concurrent subscribes are not lost.
    /// </summary>
    public void Subscribe(Action<string> listener) {
        Action<string> prior = announce;
        Action<string> seen;
        do {
            seen = prior;
            var combined = (Action<string>) Delegate.Combine(seen, listener);
            prior = Interlocked.CompareExchange(ref announce, combined, seen);
        } while(!ReferenceEquals(prior, seen));
    }

    public void Unsubscribe(Action<string> listener) {
        Action<string> prior = announce;
        Action<string> seen;
        do {
            seen = prior;
            var reduced = (Action<string>) Delegate.Remove(seen, listener);
            prior = Interlocked.CompareExchange(ref announce, reduced, seen);
        } while(!ReferenceEquals(prior, seen));
    }

    /// <summary>
    /// Creates state on first query, so even IsKeyLocked grows the dictionary; callers must hold
    /// gate.
    /// </summary>
    private KeyState StateFor(string name) {
        KeyState state;
        if(!states.TryGetValue(name, out state)) states[name] = state = new KeyState();
        return state;
    }

    public bool IsKeyLocked(string name) {
        lock(gate) return StateFor(name).IsLockedAt(DateTime.UtcNow);
    }

    public bool AnyLocked() {
        lock(gate) {
            var now = DateTime.UtcNow;
            foreach(var state in states.Values) {
                if(state.IsLockedAt(now)) return true;
            }
            return false;
        }
    }

    public string Describe() {
        lock(gate) {
            return BuildBanner(true);
        }
    }

    /// <summary>
    /// Returns null when no key is currently locked. firstAt is the earliest first failure and
    /// untilAt the soonest expiry among locked keys.
    /// </summary>
    private string BuildBanner(bool withExpiry) {
        var now = DateTime.UtcNow;
        var faulted = new List<string>();
        DateTime? firstAt = null, untilAt = null;
        var any = false;
        foreach(var pair in states) {
            var state = pair.Value;
            // A key reset during its lock still holds it, but has no open outage to describe.
            if(!state.IsLockedAt(now) || !state.FirstAttempt.HasValue) continue;
            faulted.Add(StatusMapper.NormalizeStatus(pair.Key));
            if(!firstAt.HasValue || (state.FirstAttempt.HasValue && state.FirstAttempt.Value < firstAt.Value))
                firstAt = state.FirstAttempt;
            if(!untilAt.HasValue || state.LockedUntil < untilAt.Value)
                untilAt = state.LockedUntil;
        }
        if(faulted.Count == 0) return null;
        var culture = CultureInfo.InvariantCulture;
        string head;
        if(!any) head = "Webhook unreachable since " + string.Join(", ", faulted) + " (since " + firstAt.Value.ToLocalTime().ToString("HH:mm dd/MM/yyyy", culture) + ") - alerts are muted";
        else head = "Webhook recovered - alerts are live again (outage from " + firstAt.Value.ToLocalTime().ToString("HH:mm dd/MM/yyyy", culture) + ")";
        if(!withExpiry) return head;
        return head + "; until " + untilAt.Value.ToLocalTime().ToString("HH:mm dd/MM/yyyy", culture);
    }

    public void RecordFailure(string name, string reason, bool permanent) {
        string banner;
        lock(gate) {
            var state = StateFor(name);
            var now = DateTime.UtcNow;
            // Counts every failure, including those ignored below.
            ++state.Attempts;
            var expired = state.FirstAttempt.HasValue && now >= state.LockedUntil;
            // The first failure of a fresh key only counts; the second starts a lock. Failures
            // during an active lock neither extend nor change it, and once a lock has expired, the
            // next failure relocks at once.
            if(state.IsLockedAt(now) || !expired && state.Attempts < 2) return;
            // FirstAttempt keeps the start of the outage across relocks until Reset clears it.
            if(!state.FirstAttempt.HasValue) state.FirstAttempt = now;
            state.LockedUntil = now.AddMinutes(LockMinutes);
            state.Source = reason;
            state.IsPermanent = permanent;
            banner = BuildBanner(true);
        }
        // Logging and notification run outside the lock so listeners cannot deadlock against gate.
        log.Log("Webhook-health: " + StatusMapper.NormalizeStatus(name) + " failed (" + reason + ") - " + banner + ".");
        try {
            // Copies the delegate once so a concurrent Unsubscribe cannot null it between the
            // check and the call.
            var fire = announce;
            if(fire != null)
                fire(banner);
        } catch(Exception ex) {
            log.Log("Webhook-health: " + ex.Message);
        }
    }

    /// <summary>
    /// Leaves LockedUntil unchanged, so an active lock still holds until it expires even after
    /// recovery.
    /// </summary>
    public void Reset(string name) {
        lock(gate) {
            var state = StateFor(name);
            state.Attempts = 0;
            if(!state.FirstAttempt.HasValue) return;
            state.FirstAttempt = null;
        }
        log.Log("Webhook-health: " + StatusMapper.NormalizeStatus(name) + " recovered.");
    }

    public void ReleaseLocks() {
        lock(gate) {
            foreach(var state in states.Values) {
                // Expiring at the current time makes IsLockedAt false from now on, while FirstAttempt
                // keeps the key listed in GetStatus as expired.
                if(state.FirstAttempt.HasValue) state.LockedUntil = DateTime.UtcNow;
            }
        }
        log.Log("Webhook-health: all locks released.");
    }

    public Dictionary<string, object> GetStatus() {
        lock(gate) {
            var now = DateTime.UtcNow;
            var culture = CultureInfo.InvariantCulture;
            var items = new List<object>();
            DateTime? earliest = null;
            var anyLocked = false;
            var anyExpired = false;
            foreach(var pair in states) {
                var state = pair.Value;
                // Only keys with an open outage are reported.
                if(!state.FirstAttempt.HasValue) continue;
                var locked = state.IsLockedAt(now);
                anyLocked |= locked;
                anyExpired |= !locked;
                if(locked && (!earliest.HasValue || state.LockedUntil < earliest.Value))
                    earliest = state.LockedUntil;
                items.Add(new Dictionary<string, object> {
                    ["key"] = pair.Key,
                    ["name"] = StatusMapper.NormalizeStatus(pair.Key),
                    ["locked"] = locked,
                    ["since"] = state.FirstAttempt.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", culture),
                    ["until"] = state.LockedUntil.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", culture),
                    ["permanent"] = state.IsPermanent,
                    ["source"] = state.Source
                });
            }
            return new Dictionary<string, object> {
                ["locked"] = anyLocked,
                ["expired"] = anyExpired && !anyLocked,
                ["secondsRemaining"] = !earliest.HasValue ? 0L : (long) Math.Max(0d, Math.Ceiling((earliest.Value - now).TotalSeconds)),
                ["banner"] = BuildBanner(false),
                ["entries"] = items
            };
        }
    }

    public bool IsBlocked() {
        lock(gate) return blocked;
    }

    public int CapAttempts(int attempts) {
        // While blocked, callers are limited to a single attempt.
        lock(gate) return blocked ? 1 : attempts;
    }

    public void Block() {
        lock(gate) {
            releaseChecks = 0;
            if(blocked) return;
            blocked = true;
        }
        log.Log("Webhook-health: blocked.");
    }

    public void TryRelease() {
        lock(gate) {
            if(!blocked) return;
            if(++releaseChecks < ReleaseThreshold) return;
            blocked = false;
            releaseChecks = 0;
        }
        log.Log("Webhook-health: block lifted after " + ReleaseThreshold + " checks.");
    }

    private sealed partial class KeyState {
        /// <summary>
        /// Attempts rises with each failure and is cleared only by Reset.
        /// </summary>
        public int Attempts;
        public DateTime? FirstAttempt;
        /// <summary>
        /// Meaningful only once a lock has been set; the default value reads as already expired.
        /// </summary>
        public DateTime LockedUntil;
        public string Source;
        public bool IsPermanent;

        /// <summary>
        /// The lock holds until LockedUntil, whatever Reset did to the attempts since.
        /// </summary>
        public bool IsLockedAt(DateTime at) { return at < LockedUntil; }
    }
}
