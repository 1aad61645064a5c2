using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

/// <summary>
/// Hashing, named keys, signing and verifying on the stand-in of the native library, called as a
/// caller would: through the public NativeInterop methods.
/// </summary>
public class HashSignVerifyTests {
    /// <summary>
    /// Results are compared to these codes directly, so they must match what the native calls
    /// return.
    /// </summary>
    const int BadParameter = 0x02, FileError = 0x07, KeyNotFound = 0x11, BadPassword = 0x12, KeyExists = 0x13, KeyExpired = 0x15;
    const int BadFormat = 0x21, BadSignature = 0x22, BadIndex = 0x23, NoData = 0x24, BadHash = 0x25, BadState = 0x41;

    // A P-256 private key made with openssl, for preparing a named key from a key one has.
    const string PreparedKey = "MHcCAQEEIPvZyLMtFrg919gvFV42OGtdr3lZnI0Y73Bs/QfDBBLMoAoGCCqGSM49AwEHoUQDQgAE3NhteuHJ+tGAkj9R8HeG8rFmS5QbW3OR6NMfqOl2Cy6InuOSQKFsubbKcGX48MVD9d5lPJfQWkmZKBH7TEO0wA==";

    /// <summary>
    /// Each run gets its own folder from a new GUID. Within a run, the tests share it and keep
    /// their files apart by name.
    /// </summary>
    static readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "eu-files-" + Guid.NewGuid().ToString("N"))).FullName;
    static readonly NativeInterop.ContextData Media = default(NativeInterop.ContextData);

    static byte[] Bytes(string text) { return Encoding.UTF8.GetBytes(text); }
    static byte[] Sha256(string text) { using(var sha = SHA256.Create()) return sha.ComputeHash(Bytes(text)); }
    /// <summary>
    /// Without content the path is only built, not created. This serves output paths and files that
    /// must be missing.
    /// </summary>
    static string Temp(string name, string content = null) {
        var path = Path.Combine(Folder, name);
        if(content != null) File.WriteAllText(path, content);
        return path;
    }

    /// <summary>A new key read into the default context, so that it signs; gives its handle.</summary>
    static IntPtr Signer(string cn, out string name) {
        name = StandIn.NewKey("pw", new NativeInterop.DataBlock { Name = cn });
        NativeInterop.ContextHandle owner;
        return StandIn.Read(name, "pw", out owner);
    }

    /// <summary>
    /// Uses the password "pw", so it works only for keys made with it, as Signer's are.
    /// </summary>
    static byte[] Certificate(string name) {
        byte[] certificate;
        Assert.Equal(0, NativeInterop.FetchContextPayload(IntPtr.Zero, Media, name, "pw", out certificate));
        return certificate;
    }

    /// <summary>
    /// The signer's common name comes back in Version. The result is closed here, and a closed
    /// result reports IsActive as false.
    /// </summary>
    static void Signed(int result, NativeInterop.NativeResult signer, string cn) {
        Assert.Equal(0, result);
        Assert.True(signer.Succeeded);
        Assert.Equal(cn, signer.Version);
        NativeInterop.CloseStream(signer);
    }

    // ---- hashing ----------------------------------------------------------------------------

    [Fact]
    public void HashingTextBytesAndFilesGivesTheirSha256Digest() {
        string text;
        byte[] bytes;
        Assert.Equal(0, NativeInterop.ReadStringValue("hello", out text));
        // The text form is the base64 of the digest; the byte form is the 32 raw bytes.
        Assert.Equal(Convert.ToBase64String(Sha256("hello")), text);
        Assert.Equal(0, NativeInterop.ReadBytesValue(Bytes("привіт"), out bytes));
        Assert.Equal(Sha256("привіт"), bytes);
        // Empty input is not an error; it gives the digest of zero bytes.
        Assert.Equal(0, NativeInterop.ReadStringValue("", out text));
        Assert.Equal(Convert.ToBase64String(Sha256("")), text);

        var file = Temp("hashed.txt", "file body");
        Assert.Equal(0, NativeInterop.ReadStringBytesOut(file, out bytes));
        Assert.Equal(Sha256("file body"), bytes);
        // With a zero context, parameter 0 and no certificate, the digest is plain SHA-256.
        Assert.Equal(0, NativeInterop.ReadBlockText(IntPtr.Zero, 0, null, "hello", out text));
        Assert.Equal(Convert.ToBase64String(Sha256("hello")), text);
        Assert.Equal(0, NativeInterop.ReadBlockBytesChecked(IntPtr.Zero, 0, null, file, out bytes));
        Assert.Equal(Sha256("file body"), bytes);

        // Temp without content leaves no file, so this path does not exist.
        Assert.Equal(FileError, NativeInterop.ReadStringOut(Temp("missing.txt"), out text));
        Assert.Equal(BadParameter, NativeInterop.ReadBytesValue(null, out bytes));
    }

    [Fact]
    public void HashingWithACertificatesParametersGivesTheSameDigest() {
        string name;
        Signer("Hash Params", out name);
        var certificate = Certificate(name);
        string text;
        // Starts as null only because UpdateBytes takes it by ref. The call overwrites it with the
        // file's digest.
        byte[] bytes = null;
        Assert.Equal(0, NativeInterop.ReadTextFrom(certificate, "hello", out text));
        Assert.Equal(Convert.ToBase64String(Sha256("hello")), text);
        Assert.Equal(0, NativeInterop.ReadBytesPair(certificate, Bytes("abc"), out bytes));
        Assert.Equal(Sha256("abc"), bytes);
        Assert.Equal(0, NativeInterop.UpdateBytes(certificate, Temp("params.txt", "xyz"), ref bytes));
        Assert.Equal(Sha256("xyz"), bytes);
        Assert.Equal(0, NativeInterop.ReadBlockByBytes(IntPtr.Zero, 0, certificate, Bytes("abc"), out bytes));
        Assert.Equal(Sha256("abc"), bytes);

        Assert.Equal(BadFormat, NativeInterop.ReadTextFrom(Bytes("not a certificate"), "hello", out text));
    }

    [Fact]
    public void HashingInStepsMatchesHashingAtOnce() {
        string name;
        Signer("Hash Steps", out name);
        var certificate = Certificate(name);
        string text;
        byte[] bytes;
        Assert.Equal(0, NativeInterop.ApplyBytesAlone(certificate));
        // The pieces join in order, so "hel" then "lo" hashes as "hello".
        Assert.Equal(0, NativeInterop.ApplyString("hel"));
        Assert.Equal(0, NativeInterop.ApplyBytes(Bytes("lo")));
        Assert.Equal(0, NativeInterop.ReadEmptyText(out text));
        Assert.Equal(Convert.ToBase64String(Sha256("hello")), text);
        // A stepwise hash is used up by the read that ends it, so a second read gives BadState.
        Assert.Equal(BadState, NativeInterop.ReadEmptyBytes(out bytes));

        IntPtr handle;
        Assert.Equal(0, NativeInterop.ReadHandleFromBytes(certificate, out handle));
        Assert.Equal(0, NativeInterop.ApplyHandleText(ref handle, "ab"));
        Assert.Equal(0, NativeInterop.ApplyHandleBytes(ref handle, Bytes("c")));
        Assert.Equal(0, NativeInterop.ReadHandleBytes(handle, out bytes));
        Assert.Equal(Sha256("abc"), bytes);
        NativeInterop.CloseHandle(handle);

        // Passing a zero handle by ref makes the call create one, which must be closed like any
        // other.
        var made = IntPtr.Zero;
        Assert.Equal(0, NativeInterop.ApplyHandleText(ref made, "made here"));
        Assert.NotEqual(IntPtr.Zero, made);
        Assert.Equal(0, NativeInterop.ReadHandleText(made, out text));
        Assert.Equal(Convert.ToBase64String(Sha256("made here")), text);
        NativeInterop.CloseHandle(made);

        Assert.Equal(0, NativeInterop.ReadBlockHandle(IntPtr.Zero, 0, null, out handle));
        Assert.Equal(0, NativeInterop.ApplyHandleName(handle, "in a "));
        Assert.Equal(0, NativeInterop.ApplyHandleData(handle, Bytes("context")));
        Assert.Equal(0, NativeInterop.ReadHandleTextChain(handle, out text));
        Assert.Equal(Convert.ToBase64String(Sha256("in a context")), text);
        // Once a handle's digest has been read, further data is refused with BadState.
        Assert.Equal(BadState, NativeInterop.ApplyHandleName(handle, "after the end"));
        NativeInterop.CloseHandle(handle);
    }

    // ---- named keys -------------------------------------------------------------------------

    [Fact]
    public void ANamedKeyIsFoundListedDescribedAndOpenedWithItsPassword() {
        string name;
        Signer("Iryna Bondar", out name);
        bool exists;
        // The call succeeds whether or not the key exists; the answer is only in exists.
        Assert.Equal(0, NativeInterop.TryFetchFlag(IntPtr.Zero, Media, name, "pw", out exists));
        Assert.True(exists);
        Assert.Equal(0, NativeInterop.TryFetchFlag(IntPtr.Zero, Media, name + "-none", "pw", out exists));
        Assert.False(exists);

        var index = -1;
        string listed;
        // Walks the list until the first nonzero result. The index found is what ContextData takes
        // below.
        for(var i = 0; NativeInterop.FetchContextText(IntPtr.Zero, Media, i, out listed) == 0; i++)
            if(listed == name) index = i;
        Assert.True(index >= 0);

        var certificate = Certificate(name);
        Assert.Equal("EUSTUBCT", Encoding.ASCII.GetString(certificate, 0, 8));

        IntPtr key;
        Assert.Equal(0, NativeInterop.FetchHandle(IntPtr.Zero, new NativeInterop.ContextData(0, index, "pw"), out key));
        NativeInterop.DetailedRecord record;
        byte[] own;
        Assert.Equal(0, NativeInterop.FetchBlockWithSize(key, 0, 0, out record, out own));
        Assert.Equal("Iryna Bondar", record.Version);
        Assert.Equal(certificate, own);
        // The key holds one certificate, so index 1 is out of range.
        Assert.Equal(BadIndex, NativeInterop.FetchBlockWithSize(key, 1, 0, out record, out own));
    }

    [Fact]
    public void AChangedPasswordReadsTheKeyAndADestroyedKeyIsGone() {
        var name = StandIn.NewKey("old");
        Assert.Equal(0, NativeInterop.ApplyContextTriple(IntPtr.Zero, Media, name, "old", "new"));
        NativeInterop.ContextHandle owner;
        StandIn.Read(name, "new", out owner);
        // For a key made without a DataBlock, Comments gives back the key's name. With a
        // DataBlock, it gives the DataBlock's Name.
        Assert.Equal(name, owner.Comments);

        Assert.Equal(0, NativeInterop.ApplyContextPair(IntPtr.Zero, Media, name, "new"));
        bool exists;
        // A null password still answers whether the key exists.
        Assert.Equal(0, NativeInterop.TryFetchFlag(IntPtr.Zero, Media, name, null, out exists));
        Assert.False(exists);
        // Destroying the key a second time fails with KeyNotFound.
        Assert.Equal(KeyNotFound, NativeInterop.ApplyContextPair(IntPtr.Zero, Media, name, "new"));
    }

    [Fact]
    public void APreparedKeySignsWithTheKeyItWasGiven() {
        var der = Convert.FromBase64String(PreparedKey);
        // The random suffix keeps the name apart from keys made before, since a taken name gives
        // KeyExists.
        var first = "prepared-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        var second = first + "-again";
        Assert.Equal(0, NativeInterop.ApplyNamedBytes(IntPtr.Zero, first, "pw", der));
        Assert.Equal(0, NativeInterop.ApplyNamedBytes(IntPtr.Zero, second, "pw", der));
        NativeInterop.ContextHandle owner;
        StandIn.Read(first, "pw", out owner);
        Assert.Equal(first, owner.Comments);
        string raw;
        Assert.Equal(0, NativeInterop.ExecuteAndReturnOutputsChecked("prepared", out raw));

        // Both names hold the same imported key, so a signature made after reading the first
        // verifies after reading the second.
        StandIn.Read(second, "pw", out owner);
        NativeInterop.NativeResult signer;
        Assert.Equal(0, NativeInterop.ExecuteWithKeyAndDataChecked("prepared", raw, out signer));

        Assert.Equal(KeyExists, NativeInterop.ApplyNamedBytes(IntPtr.Zero, first, "pw", der));
        Assert.Equal(BadFormat, NativeInterop.ApplyNamedBytes(IntPtr.Zero, first + "-bad", "pw", Bytes("no key")));
    }

    // ---- signing ----------------------------------------------------------------------------

    [Fact]
    public void SigningInternallyKeepsTheDataAndExternallyLeavesItOut() {
        string name;
        Signer("Petro Lysenko", out name);
        byte[] inside, data;
        string outside;
        NativeInterop.NativeResult signer;
        // For this call false keeps the data inside the signature and true leaves it out.
        // ProcessWithFlagsChecked and the stepwise reads take the opposite sense, where true keeps
        // the data.
        Assert.Equal(0, NativeInterop.CallWithFlagChecked(false, "kept inside", out inside));
        Signed(NativeInterop.CallWithBytesOutChecked(inside, out data, out signer), signer, "Petro Lysenko");
        Assert.Equal(Bytes("kept inside"), data);
        Assert.Equal(0, NativeInterop.CallWithFlagChecked(true, Bytes("left out"), out outside));
        // An external signature carries no data, so reading data out of it gives NoData. It
        // verifies only together with the data.
        Assert.Equal(NoData, NativeInterop.CallWithBytesOutChecked(outside, out data, out signer));
        Signed(NativeInterop.OpenStreamNamed("left out", outside, out signer), signer, "Petro Lysenko");

        Assert.Equal(0, NativeInterop.ProcessWithFlagsChecked("rsa inside", true, true, out inside));
        Signed(NativeInterop.CallWithBytesOutChecked(inside, out data, out signer), signer, "Petro Lysenko");
        Assert.Equal(Bytes("rsa inside"), data);
        Assert.Equal(0, NativeInterop.ProcessWithFlagsChecked(Bytes("rsa outside"), false, true, out outside));
        Signed(NativeInterop.OpenStreamNamed("rsa outside", outside, out signer), signer, "Petro Lysenko");

        // Signing refuses empty data, although hashing empty text succeeds.
        Assert.Equal(BadParameter, NativeInterop.CallWithFlagChecked(false, "", out inside));
    }

    [Fact]
    public void SigningADigestVerifiesAgainstTheDataAndTheDigest() {
        string name;
        Signer("Hash Signer", out name);
        byte[] signature;
        string text;
        NativeInterop.NativeResult signer;
        Assert.Equal(0, NativeInterop.ExecuteWithOutputsChecked(Sha256("digest me"), out signature));
        Signed(NativeInterop.OpenStreamBytes("digest me", signature, out signer), signer, "Hash Signer");
        Assert.Equal(0, NativeInterop.FetchTextChecked(Convert.ToBase64String(Sha256("rsa digest")), out text));
        Signed(NativeInterop.DispatchWithKeyAndDataChecked(Convert.ToBase64String(Sha256("rsa digest")), text, out signer), signer, "Hash Signer");
        Assert.Equal(BadSignature, NativeInterop.DispatchWithKeyAndDataChecked(Convert.ToBase64String(Sha256("other")), text, out signer));

        // Only a 32-byte digest is accepted. This text is 12 bytes and gives BadHash.
        Assert.Equal(BadHash, NativeInterop.ExecuteWithOutputsChecked(Bytes("not 32 bytes"), out signature));
    }

    [Fact]
    public void SigningAFileWritesTheSignedFileTheCallerNames() {
        string name;
        Signer("File Signer", out name);
        var file = Temp("contract.txt", "the contract");
        NativeInterop.NativeResult signer;
        Assert.Equal(0, NativeInterop.ApplyNamedFlag(file, Temp("contract.inside"), false));
        // With the data inside the signature, the first path is where the data is written out.
        // With the data outside, as below, the first path is the data file itself.
        Signed(NativeInterop.CallWithStringsOutChecked(Temp("contract.out"), Temp("contract.inside"), out signer), signer, "File Signer");
        Assert.Equal("the contract", File.ReadAllText(Temp("contract.out")));
        Assert.Equal(0, NativeInterop.ApplyNamedFlag(file, Temp("contract.outside"), true));
        Signed(NativeInterop.CallWithStringsOutChecked(file, Temp("contract.outside"), out signer), signer, "File Signer");
        Assert.Equal(0, NativeInterop.CompareNamesChecked(file, Temp("contract.rsa"), true));
        Signed(NativeInterop.CreateResultFromStringsChecked(0, file, Temp("contract.rsa"), out signer), signer, "File Signer");

        Assert.Equal(FileError, NativeInterop.ApplyNamedFlag(Temp("no-such.txt"), Temp("no-such.p7s"), false));
    }

    [Fact]
    public void SigningInStepsMatchesSigningAtOnce() {
        string name;
        var key = Signer("Step Signer", out name);
        string text;
        byte[] bytes, data;
        NativeInterop.NativeResult signer;
        Assert.Equal(BadState, NativeInterop.ReadOutText(out text));
        Assert.Equal(0, NativeInterop.ReadTextRaw("in "));
        Assert.Equal(0, NativeInterop.ReadBytesRaw(Bytes("steps")));
        Assert.Equal(0, NativeInterop.ReadOutText(out text));
        Signed(NativeInterop.OpenStreamNamed("in steps", text, out signer), signer, "Step Signer");

        Assert.Equal(0, NativeInterop.ValidateTextInputChecked("rsa "));
        Assert.Equal(0, NativeInterop.ValidateTextInputChecked(Bytes("steps")));
        // Here true keeps the data inside the signature, as the data read below shows.
        Assert.Equal(0, NativeInterop.ReadFlaggedPayloadChecked(true, out bytes));
        Signed(NativeInterop.CallWithBytesOutChecked(bytes, out data, out signer), signer, "Step Signer");
        Assert.Equal(Bytes("rsa steps"), data);

        var made = IntPtr.Zero;
        Assert.Equal(0, NativeInterop.OpenHandleFromBytesChecked(ref made, "a new "));
        Assert.Equal(0, NativeInterop.OpenHandleFromBytesChecked(ref made, Bytes("handle")));
        Assert.Equal(0, NativeInterop.QueryFlaggedValueChecked(made, false, out text));
        Signed(NativeInterop.OpenStreamNamed("a new handle", text, out signer), signer, "Step Signer");
        NativeInterop.CloseHandle(made);

        Assert.Equal(0, NativeInterop.AcquireHandleChecked(ref key, "the key's "));
        Assert.Equal(0, NativeInterop.AcquireHandleChecked(ref key, Bytes("handle")));
        Assert.Equal(0, NativeInterop.QueryFlaggedPayloadChecked(key, true, out bytes));
        Signed(NativeInterop.CallWithBytesOutChecked(bytes, out data, out signer), signer, "Step Signer");
        Assert.Equal(Bytes("the key's handle"), data);
    }

    [Fact]
    public void SigningInAContextUsesTheKeyOfItsHandle() {
        string name;
        var key = Signer("Context Signer", out name);
        // This reads a second key into the default context, yet the calls that take key still sign
        // as the first one.
        Signer("Someone Else", out name);
        byte[] bytes, data;
        string text;
        NativeInterop.NativeResult signer;
        Assert.Equal(0, NativeInterop.InvokeBytes(key, 0, "in context", true, true, out bytes));
        Signed(NativeInterop.CallWithBytesOutChecked(bytes, out data, out signer), signer, "Context Signer");
        Assert.Equal(0, NativeInterop.InvokeText(key, 0, Convert.ToBase64String(Sha256("value")), false, out text));
        Signed(NativeInterop.OpenStreamNamed("value", text, out signer), signer, "Context Signer");

        IntPtr hash;
        Assert.Equal(0, NativeInterop.ReadBlockHandle(key, 0, null, out hash));
        Assert.Equal(0, NativeInterop.ApplyHandleName(hash, "hashed in a handle"));
        // The hash handle is signed after its data has been fed. The signature verifies both
        // through the handle and against the plain data.
        Assert.Equal(0, NativeInterop.SubmitBytes(key, 0, hash, true, out bytes));
        Signed(NativeInterop.InvokeResult(hash, 0, bytes, out signer), signer, "Context Signer");
        Signed(NativeInterop.OpenStreamBytes("hashed in a handle", bytes, out signer), signer, "Context Signer");
        NativeInterop.CloseHandle(hash);

        var file = Temp("context.txt", "context file");
        Assert.Equal(0, NativeInterop.SubmitText(key, 0, file, true, true, Temp("context.p7s")));
        // The signature was made with the data inside, so verifying writes the data to the given
        // output path.
        Signed(NativeInterop.SubmitResult(key, 0, Temp("context.p7s"), Temp("context.out"), out signer), signer, "Context Signer");
        Assert.Equal("context file", File.ReadAllText(Temp("context.out")));

        // The key's handle is not a hash handle, so giving it in that place gives BadState.
        Assert.Equal(BadState, NativeInterop.SubmitBytes(key, 0, key, true, out bytes));
    }

    [Fact]
    public void RawSignaturesVerifyAgainstTheSignersCertificate() {
        string first, second;
        var key = Signer("Raw Signer", out first);
        string raw;
        byte[] rawBytes;
        NativeInterop.NativeResult signer;
        Assert.Equal(0, NativeInterop.ExecuteAndReturnOutputsChecked("raw data", out raw));
        Signed(NativeInterop.ExecuteWithKeyAndDataChecked("raw data", raw, out signer), signer, "Raw Signer");
        Assert.Equal(0, NativeInterop.RunTextOrBytesWithOutputsChecked(Sha256("raw data"), out rawBytes));
        Signed(NativeInterop.ProcessWithResultChecked(Sha256("raw data"), rawBytes, out signer), signer, "Raw Signer");
        // A raw signature made from the digest verifies against the data it came from. The bytes
        // form is also accepted where the text form was used.
        Signed(NativeInterop.ExecuteWithKeyAndDataChecked("raw data", rawBytes, out signer), signer, "Raw Signer");
        Assert.Equal(0, NativeInterop.QueryBytes(key, Sha256("in context"), out rawBytes));
        Signed(NativeInterop.ExecuteWithKeyAndDataChecked("in context", rawBytes, out signer), signer, "Raw Signer");
        Assert.Equal(0, NativeInterop.SubmitBytes(key, "in context", out rawBytes));
        Signed(NativeInterop.ProcessWithResultChecked(Sha256("in context"), rawBytes, out signer), signer, "Raw Signer");
        // Signed has closed the result, and a closed result is no longer active.
        Assert.False(signer.IsActive);

        var file = Temp("raw.txt", "raw file");
        Assert.Equal(0, NativeInterop.ValidateTextPairChecked(file, Temp("raw.sig")));
        Signed(NativeInterop.CreateResultFromTextsChecked(file, Temp("raw.sig"), out signer), signer, "Raw Signer");

        Signer("Other Raw", out second);
        // The default verifier now uses the second key, so the first key's signature fails. Naming
        // the first certificate explicitly makes it pass again.
        Assert.Equal(BadSignature, NativeInterop.ExecuteWithKeyAndDataChecked("raw data", raw, out signer));
        Signed(NativeInterop.CallWithByteArraysChecked(Certificate(first), "raw data", raw, out signer), signer, "Raw Signer");
        Assert.Equal(BadSignature, NativeInterop.CallWithByteArraysChecked(Certificate(second), "raw data", raw, out signer));
    }

    // ---- verifying --------------------------------------------------------------------------

    [Fact]
    public void VerifyingGivesTheSignerInEveryFormAndRefusesABadIndex() {
        string name;
        Signer("Verify Signer", out name);
        string text;
        byte[] inside, data;
        NativeInterop.NativeResult signer;
        Assert.Equal(0, NativeInterop.ReadTextBlock("signed text", out text));
        Signed(NativeInterop.CreateResultWithCodeChecked("signed text", 0, text, out signer), signer, "Verify Signer");
        Signed(NativeInterop.CreateResultFromMixedInputsChecked(Convert.ToBase64String(Sha256("signed text")), 0, text, out signer), signer, "Verify Signer");
        Assert.Equal(0, NativeInterop.CallWithFlagChecked(false, "inside", out inside));
        Signed(NativeInterop.ExtractBytesAndResultChecked(0, null, inside, out data, out signer), signer, "Verify Signer");
        Assert.Equal(Bytes("inside"), data);

        IntPtr context = IntPtr.Zero;
        Signed(NativeInterop.SubmitResult(context, "signed text", 0, text, out signer), signer, "Verify Signer");
        Signed(NativeInterop.InvokeResult(context, 0, inside, out data, out signer), signer, "Verify Signer");
        Signed(NativeInterop.InvokeResult(context, Sha256("signed text"), 0, text, out signer), signer, "Verify Signer");

        // There is one signer, so index 1 gives BadIndex.
        Assert.Equal(BadIndex, NativeInterop.CreateResultWithCodeChecked("signed text", 1, text, out signer));
        Assert.Equal(BadFormat, NativeInterop.OpenStreamBytes("signed text", Bytes("not signed"), out signer));
    }

    [Fact]
    public void VerifyingOnATimeNeedsTheCertificateValidThen() {
        string name;
        Signer("Time Signer", out name);
        string text, inside;
        byte[] data;
        NativeInterop.NativeResult signer;
        // Times are sortable "s" text in UTC. The certificate is valid tomorrow, while a time long
        // past or two years ahead gives KeyExpired.
        var tomorrow = DateTime.UtcNow.AddDays(1).ToString("s");
        Assert.Equal(0, NativeInterop.ReadTextBlock("on time", out text));
        Signed(NativeInterop.OpenStreamFlags("on time", 0, text, null, false, false, out signer), signer, "Time Signer");
        Signed(NativeInterop.OpenStreamFlags("on time", 0, text, tomorrow, true, true, out signer), signer, "Time Signer");
        Signed(NativeInterop.DispatchWithOptionsChecked(Convert.ToBase64String(Sha256("on time")), 0, text, tomorrow, false, false, out signer), signer, "Time Signer");
        Assert.Equal(0, NativeInterop.CallWithFlagChecked(false, "inside on time", out inside));
        Signed(NativeInterop.CallWithFullOutputChecked(0, inside, tomorrow, false, false, out data, out signer), signer, "Time Signer");
        Assert.Equal(Bytes("inside on time"), data);
        var file = Temp("timed.txt", "timed");
        Assert.Equal(0, NativeInterop.ApplyNamedFlag(file, Temp("timed.p7s"), true));
        Signed(NativeInterop.CallWithTimestampChecked(0, file, Temp("timed.p7s"), tomorrow, false, false, out signer), signer, "Time Signer");

        Assert.Equal(KeyExpired, NativeInterop.OpenStreamFlags("on time", 0, text, "2000-01-01", false, false, out signer));
        Assert.Equal(KeyExpired, NativeInterop.CallWithTimestampChecked(0, file, Temp("timed.p7s"), DateTime.UtcNow.AddYears(2).ToString("s"), false, false, out signer));
        Assert.Equal(KeyExpired, NativeInterop.ApplyIntTextFlags(0, text, "2000-01-01", false, false));
        // The literal 2 is the value of BadParameter, so text that is not a time is refused as a
        // bad parameter.
        Assert.Equal(2, NativeInterop.OpenStreamFlags("on time", 0, text, "not a time", false, false, out signer));
    }

    [Fact]
    public void VerifyingWithParamsChecksTheExpectedSigner() {
        string name, other;
        Signer("Param Signer", out name);
        string text, inside;
        byte[] data;
        NativeInterop.NativeResult signer;
        Assert.Equal(0, NativeInterop.ReadTextBlock("with params", out text));
        Assert.Equal(0, NativeInterop.CallWithFlagChecked(false, "params inside", out inside));
        Signer("Not The Signer", out other);
        // With the last argument true, the given certificate must be the signer's. With false it
        // is not checked, so another key's certificate still passes. The signatures were made
        // before the second key was read, so they are the first key's.
        Signed(NativeInterop.OpenStreamWithData("with params", 0, text, null, false, false, Certificate(name), true, out signer), signer, "Param Signer");
        Signed(NativeInterop.OpenStreamWithData("with params", 0, text, null, false, false, Certificate(other), false, out signer), signer, "Param Signer");
        Signed(NativeInterop.CallWithExtendedOutputChecked(0, inside, null, false, false, Certificate(name), true, out data, out signer), signer, "Param Signer");
        Assert.Equal(Bytes("params inside"), data);

        Assert.Equal(BadSignature, NativeInterop.OpenStreamWithData("with params", 0, text, null, false, false, Certificate(other), true, out signer));
        // Asking for the signer check without a certificate gives BadParameter.
        Assert.Equal(BadParameter, NativeInterop.OpenStreamWithData("with params", 0, text, null, false, false, null, true, out signer));
    }

    [Fact]
    public void VerifyingInStepsMatchesVerifyingAtOnce() {
        string name;
        Signer("Stream Verifier", out name);
        string text;
        byte[] bytes;
        NativeInterop.NativeResult signer;
        Assert.Equal(0, NativeInterop.ReadTextBlock("verified in steps", out text));
        Assert.Equal(0, NativeInterop.ReadTextBytesBlock("verified in steps", out bytes));
        // Ending before any signature or data gives BadState.
        Assert.Equal(BadState, NativeInterop.ReleaseStreamOut(out signer));
        Assert.Equal(0, NativeInterop.ApplyTextOnly(text));
        Assert.Equal(0, NativeInterop.ApplyTextMode("verified "));
        Assert.Equal(0, NativeInterop.ApplyBytesMode(Bytes("in steps")));
        Signed(NativeInterop.ReleaseStreamOut(out signer), signer, "Stream Verifier");

        Assert.Equal(0, NativeInterop.ValidateWithCodeAndBytesChecked(0, bytes));
        Assert.Equal(0, NativeInterop.ApplyTextMode("verified in step"));
        // The data fed is one byte short of what was signed, so this fails.
        Assert.Equal(BadSignature, NativeInterop.ReleaseStreamOut(out signer));
        // A new stream is started, this time with a time, before the full data is fed again.
        Assert.Equal(0, NativeInterop.ApplyIntBytesFlags(0, bytes, DateTime.UtcNow.ToString("s"), false, false));
        Assert.Equal(0, NativeInterop.ApplyBytesMode(Bytes("verified in steps")));
        Signed(NativeInterop.ReleaseStreamOut(out signer), signer, "Stream Verifier");

        IntPtr handle;
        Assert.Equal(0, NativeInterop.GetHandleFromTextChecked(text, out handle));
        Assert.Equal(0, NativeInterop.CloseHandleTextChecked(handle, "verified"));
        Assert.Equal(0, NativeInterop.CloseHandleTextChecked(handle, Bytes(" in steps")));
        Signed(NativeInterop.ReadResultInfoChecked(handle, out signer), signer, "Stream Verifier");
        // After the result is read, the handle takes no more data.
        Assert.Equal(BadState, NativeInterop.CloseHandleTextChecked(handle, "after the end"));
        NativeInterop.CloseHandle(handle);

        // The signature has one signer, so index 1 is refused.
        Assert.Equal(BadIndex, NativeInterop.ValidateWithCodeAndBytesChecked(1, bytes));
    }

    // ---- the error paths the jobs rest on ---------------------------------------------------

    [Fact]
    public void AWrongPasswordIsRefusedByEveryNamedKeyCallAndChangesNothing() {
        string name;
        Signer("Guarded Key", out name);
        var index = -1;
        string listed;
        for(var i = 0; NativeInterop.FetchContextText(IntPtr.Zero, Media, i, out listed) == 0; i++)
            if(listed == name) index = i;
        IntPtr handle;
        NativeInterop.ContextHandle owner;
        byte[] info;
        // Each named-key call checks the password before acting. The final read with "pw" shows
        // that the wrong-password change and destroy left the key as it was.
        Assert.Equal(BadPassword, NativeInterop.FetchHandleAndSession(IntPtr.Zero, Media, name, "wrong", out handle, out owner));
        Assert.Equal(BadPassword, NativeInterop.FetchContextPayload(IntPtr.Zero, Media, name, "wrong", out info));
        Assert.Equal(BadPassword, NativeInterop.FetchHandle(IntPtr.Zero, new NativeInterop.ContextData(0, index, "wrong"), out handle));
        Assert.Equal(BadPassword, NativeInterop.ApplyContextTriple(IntPtr.Zero, Media, name, "wrong", "new"));
        Assert.Equal(BadPassword, NativeInterop.ApplyContextPair(IntPtr.Zero, Media, name, "wrong"));
        StandIn.Read(name, "pw", out owner);
        Assert.Equal("Guarded Key", owner.Comments);
    }

    [Fact]
    public void AChangedByteFailsEveryFormOfVerifying() {
        string name;
        Signer("Changed Byte", out name);
        string text, raw;
        byte[] inside, data;
        NativeInterop.NativeResult signer;
        Assert.Equal(0, NativeInterop.ReadTextBlock("original", out text));
        Assert.Equal(0, NativeInterop.CallWithFlagChecked(false, "original", out inside));
        Assert.Equal(0, NativeInterop.ExecuteAndReturnOutputsChecked("original", out raw));
        // "originaL" differs from "original" in one byte, the case of the last letter.
        Assert.Equal(BadSignature, NativeInterop.OpenStreamNamed("originaL", text, out signer));
        Assert.Equal(BadSignature, NativeInterop.DispatchWithKeyAndDataChecked(Convert.ToBase64String(Sha256("originaL")), text, out signer));
        Assert.Equal(BadSignature, NativeInterop.ExecuteWithKeyAndDataChecked("originaL", raw, out signer));
        var changed = (byte[])inside.Clone();
        // Flips the low bit of the first 'o' at or after offset 8, so exactly one byte changes:
        // 'o' (0x6F) becomes 'n' (0x6E). If no 'o' were found, IndexOf would give -1 and the
        // indexing would throw instead of testing.
        changed[Array.IndexOf(changed, (byte)'o', 8)] ^= 1;
        Assert.Equal(BadSignature, NativeInterop.CallWithBytesOutChecked(changed, out data, out signer));

        var file = Temp("original.txt", "original");
        Assert.Equal(0, NativeInterop.ApplyNamedFlag(file, Temp("original.p7s"), true));
        // The file changes after its external signature was made, so verifying against it must
        // fail.
        File.WriteAllText(file, "originaL");
        Assert.Equal(BadSignature, NativeInterop.CallWithStringsOutChecked(file, Temp("original.p7s"), out signer));

        IntPtr handle;
        Assert.Equal(0, NativeInterop.GetHandleFromTextChecked(text, out handle));
        Assert.Equal(0, NativeInterop.CloseHandleTextChecked(handle, "originaL"));
        Assert.Equal(BadSignature, NativeInterop.ReadResultInfoChecked(handle, out signer));
        NativeInterop.CloseHandle(handle);
    }
}
