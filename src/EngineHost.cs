using System;
using System.Globalization;

/// <summary>
/// What the engine reports of a login: the key owner's details and its certificate's validity
/// dates; a null Subject means the login failed.
/// </summary>
internal sealed class ReportRow {
    public string Serial;
    public string CommonName;
    public string Subject;
    public string Organisation;
    public string Email;
    public string ValidTo;
    public string ValidFrom;
}

/// <summary>
/// The signing engine behind RecordService: a login is a named key of the native library, read
/// with its password.
/// </summary>
internal sealed class EngineHost {
    private readonly object gate = new object();

    /// <summary>
    /// Reads the named key login with password (its owner) and its own certificate (its validity).
    /// </summary>
    public ReportRow ReadKeyReport(string login, string password) {
        IntPtr key;
        NativeInterop.ContextHandle owner;
        NativeInterop.DetailedRecord certificate;
        byte[] encoded;
        lock(gate) {
            if(NativeInterop.FetchHandleAndSession(IntPtr.Zero, default(NativeInterop.ContextData), login, password, out key, out owner) != 0 || !owner.Succeeded)
                return new ReportRow();
            if(NativeInterop.FetchBlockWithSize(key, 0, 0, out certificate, out encoded) != 0 || !certificate.Succeeded)
                return new ReportRow();
        }
        return new ReportRow {
            Serial = owner.Copyright, CommonName = owner.Comments, Subject = owner.Trademark,
            Organisation = owner.FileDescription, Email = owner.Charset,
            ValidTo = Date(certificate.EndTime), ValidFrom = Date(certificate.StartTime)
        };
    }

    private static string Date(NativeInterop.SYSTEMTIME time) {
        return new DateTime(time.wYear, time.wMonth, time.wDay).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }
}
