using System;
using System.Globalization;

/// <summary>
/// What the engine reports of a login: Author holds the expiry date and Published the start
/// date; a null Summary means the login failed.
/// </summary>
internal sealed class ReportRow {
    public string Code;
    public string Title;
    public string Summary;
    public string Category;
    public string Link;
    public string Author;
    public string Published;
}

/// <summary>
/// The signing engine behind RecordService: a login is a named key of the native library, read
/// with its password.
/// </summary>
internal sealed class EngineHost {
    private readonly object gate = new object();

    /// <summary>
    /// Reads the named key login with password (its owner) and its own certificate (its validity).
    /// The owner's serial, common name, subject, organisation and e-mail fill Code, Title, Summary,
    /// Category and Link.
    /// </summary>
    public ReportRow ReadFileDetails(string login, string password) {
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
            Code = owner.Copyright, Title = owner.Comments, Summary = owner.Trademark,
            Category = owner.FileDescription, Link = owner.Charset,
            Author = Date(certificate.EndTime), Published = Date(certificate.StartTime)
        };
    }

    private static string Date(NativeInterop.SYSTEMTIME time) {
        return new DateTime(time.wYear, time.wMonth, time.wDay).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }
}
