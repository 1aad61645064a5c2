using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

/// <summary>
/// ASiC containers, XAdES documents and signed PDFs of the stand-in (stubs/containers.c), made and
/// read through the public NativeInterop methods.
/// </summary>
public class ContainerTests {
    // The stand-in's codes (stubs/eusign.h) and the numbers it takes (stubs/containers.c).
    private const int BadParameter = 0x02, NotSupported = 0x08, BadFormat = 0x21, BadSignature = 0x22, BadIndex = 0x23, NoData = 0x24;
    /// <summary>
    /// Only the int value crosses to the native side. These names exist for the tests alone.
    /// </summary>
    private static readonly NativeInterop.AlgorithmId2 Simple = (NativeInterop.AlgorithmId2) 1, Extended = (NativeInterop.AlgorithmId2) 2;
    private static readonly NativeInterop.Channel CAdES = (NativeInterop.Channel) 1, XAdES = (NativeInterop.Channel) 2;
    private static readonly NativeInterop.Request Enveloping = (NativeInterop.Request) 1, Detached = (NativeInterop.Request) 2;

    private static readonly string[] Names = { "order.txt", "terms.txt" };
    /// <summary>
    /// Names and Payloads pair by index: "terms.txt" holds Payloads[1], as PullBytes checks.
    /// </summary>
    private static readonly byte[][] Payloads = { Encoding.UTF8.GetBytes("order 42: three boxes"), Encoding.UTF8.GetBytes("terms: paid in 30 days") };
    /// <summary>
    /// This is a minimal PDF ending in "%%EOF\n". A signed copy must keep these bytes as its prefix
    /// and end the same way.
    /// </summary>
    private static readonly byte[] Pdf = Encoding.ASCII.GetBytes("%PDF-1.4\n1 0 obj << /Type /Catalog >> endobj\ntrailer << /Root 1 0 R >>\n%%EOF\n");

    /// <summary>
    /// A new key with this common name, read into the default context (it signs the calls without
    /// a context from now on); its handle is a context of its own.
    /// </summary>
    private static IntPtr Signer(string commonName) {
        // Each call makes a new key and reads it into the default context, so calls without a
        // handle sign with the latest Signer's key. Tests that take a handle call Signer again
        // afterwards. A result naming the first key then proves that the handle's key signed.
        var name = StandIn.NewKey("pw", new NativeInterop.DataBlock { Name = commonName });
        NativeInterop.ContextHandle owner;
        return StandIn.Read(name, "pw", out owner);
    }

    /// <summary>
    /// The version field holds the signer's common name, which each test compares with the one it
    /// gave Signer.
    /// </summary>
    private static string Verified(int code, NativeInterop.NativeResult result) {
        Assert.Equal(0, code);
        Assert.True(result.Succeeded);
        return result.Version;
    }

    private static void AssertRecent(NativeInterop.SYSTEMTIME time) {
        // The native time is read as UTC, so a local time would be off by the zone offset.
        var when = new DateTime(time.wYear, time.wMonth, time.wDay, time.wHour, time.wMinute, time.wSecond, DateTimeKind.Utc);
        // The range allows a minute ahead for clock skew and five minutes behind for slow runs.
        Assert.InRange((DateTime.UtcNow - when).TotalMinutes, -1, 5);
    }

    private static byte[] Flipped(byte[] data, byte[] inside) {
        var copy = (byte[]) data.Clone();
        // Flips the lowest bit of the first byte of the first match: in "order 42", 'o' (0x6F)
        // becomes 'n' (0x6E). First throws InvalidOperationException when inside does not occur.
        var at = Enumerable.Range(0, data.Length - inside.Length + 1).First(i => data.Skip(i).Take(inside.Length).SequenceEqual(inside));
        copy[at] ^= 1;
        return copy;
    }

    private static byte[] AsicSigned(string[] names, byte[][] payloads) {
        byte[] container;
        // Signs with the latest Signer's key. The number passed is the one ReadCount later returns
        // for the sign.
        Assert.Equal(0, NativeInterop.SubmitBytes(Extended, CAdES, 1, names, payloads, out container));
        return container;
    }

    [Fact]
    public void ASiCContainerSignedByAKeyVerifiesAndTellsWhatItHolds() {
        Signer("Ivan Petrenko");
        byte[] container, content, certificate;
        Assert.Equal(0, NativeInterop.SubmitBytes(Extended, XAdES, 3, Names, Payloads, out container));

        NativeInterop.NativeResult result;
        Assert.Equal("Ivan Petrenko", Verified(NativeInterop.ReadResult(0, container, out result), result));
        int count, level;
        NativeInterop.AlgorithmId2 type;
        NativeInterop.Channel signType;
        Assert.Equal(0, NativeInterop.PollCount(container, out count));
        Assert.Equal(1, count);
        Assert.Equal(0, NativeInterop.SubmitSession(container, out type));
        Assert.Equal(Extended, type);
        Assert.Equal(0, NativeInterop.SubmitChannel(container, out signType));
        Assert.Equal(XAdES, signType);
        Assert.Equal(0, NativeInterop.ReadCount(0, container, out level));
        Assert.Equal(3, level);
        NativeInterop.Descriptor time;
        Assert.Equal(0, NativeInterop.PollDescriptor(0, container, out time));
        Assert.True(time.IsFirst);
        AssertRecent(time.Stamp);
        NativeInterop.DetailedRecord record;
        Assert.Equal(0, NativeInterop.PushToken(0, container, out record, out certificate));
        Assert.Equal("Ivan Petrenko", record.Version);
        Assert.Equal("EUSTUBCT", Encoding.ASCII.GetString(certificate, 0, 8));
        string[] references;
        Assert.Equal(0, NativeInterop.ReadNames(0, container, out references));
        Assert.Equal(Names, references);
        Assert.Equal(0, NativeInterop.PullBytes(container, "terms.txt", out content));
        Assert.Equal(Payloads[1], content);
        bool all;
        Assert.Equal(0, NativeInterop.SubmitFlag(0, container, out all));
        Assert.True(all);
    }

    [Fact]
    public void ASiCContainerTakesAnAppendedSignOverPartOfItAndLosesARemovedOne() {
        Signer("First Signer");
        var container = AsicSigned(Names, Payloads);
        Signer("Second Signer");
        byte[] appended, removed;
        // The new sign covers only "order.txt" and is made with the second key. The first sign
        // still covers both files.
        Assert.Equal(0, NativeInterop.SubmitBytes(2, new[] { "order.txt" }, container, out appended));

        int count, level;
        bool all;
        string[] references;
        NativeInterop.NativeResult result;
        Assert.Equal(0, NativeInterop.PollCount(appended, out count));
        Assert.Equal(2, count);
        Assert.Equal("First Signer", Verified(NativeInterop.ReadResult(0, appended, out result), result));
        Assert.Equal("Second Signer", Verified(NativeInterop.ReadResult(1, appended, out result), result));
        Assert.Equal(0, NativeInterop.ReadNames(1, appended, out references));
        Assert.Equal(new[] { "order.txt" }, references);
        // The appended sign covers one of two files, so SubmitFlag reports false for it.
        Assert.Equal(0, NativeInterop.SubmitFlag(1, appended, out all));
        Assert.False(all);
        Assert.Equal(0, NativeInterop.ReadCount(1, appended, out level));
        Assert.Equal(2, level);

        // Removing sign 0 shifts the remaining sign to index 0.
        Assert.Equal(0, NativeInterop.PollBytes(0, appended, out removed));
        Assert.Equal(0, NativeInterop.PollCount(removed, out count));
        Assert.Equal(1, count);
        Assert.Equal("Second Signer", Verified(NativeInterop.ReadResult(0, removed, out result), result));
    }

    [Fact]
    public void ASiCSignsAndAppendsWithTheKeyOfAContextHandle() {
        var handle = Signer("Context Owner");
        Signer("Default Owner");
        byte[] container, appended, certificate;
        Assert.Equal(0, NativeInterop.SubmitBytes(handle, 1, Simple, CAdES, 1, new[] { "a.txt" }, new[] { Payloads[0] }, out container));
        // The handle appends at index 1, after its own sign at 0. The default key made later signs
        // neither.
        Assert.Equal(0, NativeInterop.InvokeBytes(handle, 0, Simple, CAdES, 4, new string[0], container, out appended));

        NativeInterop.DetailedRecord record;
        NativeInterop.NativeResult result;
        Assert.Equal(0, NativeInterop.PollToken(handle, 1, appended, out record, out certificate));
        Assert.Equal("Context Owner", record.Version);
        Assert.Equal("Context Owner", Verified(NativeInterop.ReadResult(1, appended, out result), result));
    }

    [Fact]
    public void ASiCEmptyContainerIsSignedBySignersBegunAndEnded() {
        Signer("Remote Signer");
        byte[] empty, toSign, state, signature, container, certificate;
        string name;
        int count;
        // This container has data and no signs, and begun signs are added into it.
        Assert.Equal(0, NativeInterop.SubmitBytes(Extended, CAdES, Names, Payloads, out empty));
        Assert.Equal(0, NativeInterop.PollCount(empty, out count));
        Assert.Equal(0, count);

        // Beginning gives the entry name, the bytes to sign and a state. Ending needs the same
        // name, state and level.
        Assert.Equal(0, NativeInterop.SubmitText(2, Extended, CAdES, new[] { "terms.txt" }, empty, out name, out toSign, out state));
        Assert.Equal("META-INF/signature1.p7s", name);
        // The default key signs toSign, as a remote signer would.
        Assert.Equal(0, NativeInterop.ReadBytesBlock(toSign, out signature));
        Assert.Equal(0, NativeInterop.SubmitBytes(Extended, CAdES, 2, name, state, signature, out container));
        NativeInterop.NativeResult result;
        Assert.Equal("Remote Signer", Verified(NativeInterop.ReadResult(0, container, out result), result));

        // Begun for a named certificate: its key's signature is taken.
        NativeInterop.DetailedRecord record;
        Assert.Equal(0, NativeInterop.PushToken(0, container, out record, out certificate));
        // The sign is begun for the certificate of sign 0, so that certificate's key must sign.
        // The entry name's number grows with each sign.
        Assert.Equal(0, NativeInterop.SubmitText(certificate, 1, Extended, CAdES, new string[0], container, out name, out toSign, out state));
        Assert.Equal("META-INF/signature2.p7s", name);
        Assert.Equal(0, NativeInterop.ReadBytesBlock(toSign, out signature));
        Assert.Equal(0, NativeInterop.SubmitBytes(Extended, CAdES, 1, name, state, signature, out container));
        Assert.Equal(0, NativeInterop.PollCount(container, out count));
        Assert.Equal(2, count);
        Assert.Equal("Remote Signer", Verified(NativeInterop.ReadResult(1, container, out result), result));
    }

    [Fact]
    public void XAdESDocumentSignedByAKeyVerifiesAndTellsWhatItHolds() {
        Signer("Maria Shevchenko");
        byte[] document, content, certificate;
        Assert.Equal(0, NativeInterop.SubmitBytes(Enveloping, (NativeInterop.KeyKind) 2, Names, Payloads, out document));
        Assert.StartsWith("<?xml", Encoding.UTF8.GetString(document));

        NativeInterop.NativeResult result;
        Assert.Equal("Maria Shevchenko", Verified(NativeInterop.SubmitResult(null, null, 0, document, out result), result));
        int count;
        NativeInterop.Request type;
        NativeInterop.KeyKind level;
        Assert.Equal(0, NativeInterop.PullCount(document, out count));
        Assert.Equal(1, count);
        Assert.Equal(0, NativeInterop.SubmitRequest(document, out type));
        Assert.Equal(Enveloping, type);
        Assert.Equal(0, NativeInterop.ReadKind(0, document, out level));
        Assert.Equal(2, (int) level);
        NativeInterop.Descriptor time;
        Assert.Equal(0, NativeInterop.PullDescriptor(0, document, out time));
        AssertRecent(time.Stamp);
        NativeInterop.DetailedRecord record;
        Assert.Equal(0, NativeInterop.StoreToken(0, document, out record, out certificate));
        Assert.Equal("Maria Shevchenko", record.Version);
        string[] references;
        Assert.Equal(0, NativeInterop.QueryNames(0, document, out references));
        Assert.Equal(Names, references);
        Assert.Equal(0, NativeInterop.StoreBytes(document, "order.txt", out content));
        Assert.Equal(Payloads[0], content);
    }

    [Fact]
    public void DetachedXAdESSignedWithAContextKeyVerifiesAgainstItsDataGivenAgain() {
        var handle = Signer("Context XAdES");
        Signer("Default XAdES");
        byte[] document, certificate;
        Assert.Equal(0, NativeInterop.SubmitBytes(handle, 1, Detached, (NativeInterop.KeyKind) 1, Names, Payloads, out document));
        // A detached document does not hold the payload's base64, so verifying needs the names and
        // data again.
        Assert.DoesNotContain(Convert.ToBase64String(Payloads[0]), Encoding.UTF8.GetString(document));

        NativeInterop.NativeResult result;
        NativeInterop.Request type;
        NativeInterop.DetailedRecord record;
        Assert.Equal("Context XAdES", Verified(NativeInterop.SubmitResult(Names, Payloads, 0, document, out result), result));
        Assert.Equal(0, NativeInterop.SubmitRequest(document, out type));
        Assert.Equal(Detached, type);
        Assert.Equal(0, NativeInterop.PullToken(handle, 0, document, out record, out certificate));
        Assert.Equal("Context XAdES", record.Version);
    }

    [Fact]
    public void XAdESSignerBegunAndEndedMakesADocumentThatVerifies() {
        Signer("XAdES Remote");
        byte[] toSign, state, signature, document;
        string name;
        // A null certificate begins without naming a signer.
        Assert.Equal(0, NativeInterop.SubmitText(null, 3, Enveloping, Names, Payloads, out name, out toSign, out state));
        Assert.Equal("S-1", name);
        Assert.Equal(0, NativeInterop.ReadBytesBlock(toSign, out signature));
        Assert.Equal(0, NativeInterop.InvokeBytes((NativeInterop.KeyKind) 3, name, state, signature, out document));

        NativeInterop.NativeResult result;
        NativeInterop.KeyKind level;
        Assert.Equal("XAdES Remote", Verified(NativeInterop.SubmitResult(null, null, 0, document, out result), result));
        Assert.Equal(0, NativeInterop.ReadKind(0, document, out level));
        Assert.Equal(3, (int) level);
    }

    [Fact]
    public void SignedPdfStaysAPdfAndEachOfItsSignsVerifies() {
        Signer("Olha Bondar");
        byte[] signed, twice, certificate;
        Assert.Equal(0, NativeInterop.SubmitBytes(Pdf, (NativeInterop.AlgorithmId) 1, out signed));
        // Signing appends, so the original bytes stay as the prefix.
        Assert.True(signed.Take(Pdf.Length).SequenceEqual(Pdf));
        Assert.EndsWith("%%EOF\n", Encoding.ASCII.GetString(signed));
        Signer("Taras Melnyk");
        Assert.Equal(0, NativeInterop.SubmitBytes(signed, (NativeInterop.AlgorithmId) 2, out twice));

        int count;
        NativeInterop.NativeResult result;
        NativeInterop.AlgorithmId type;
        Assert.Equal(0, NativeInterop.PushCount(twice, out count));
        Assert.Equal(2, count);
        Assert.Equal("Olha Bondar", Verified(NativeInterop.QueryResult(0, twice, out result), result));
        Assert.Equal("Taras Melnyk", Verified(NativeInterop.QueryResult(1, twice, out result), result));
        Assert.Equal(0, NativeInterop.SubmitOptions(1, twice, out type));
        Assert.Equal(2, (int) type);
        NativeInterop.Descriptor time;
        Assert.Equal(0, NativeInterop.PushDescriptor(1, twice, out time));
        AssertRecent(time.Stamp);
        NativeInterop.DetailedRecord record;
        Assert.Equal(0, NativeInterop.PullToken(0, twice, out record, out certificate));
        Assert.Equal("Olha Bondar", record.Version);
    }

    [Fact]
    public void PdfSignsWithTheKeyOfAContextHandle() {
        var handle = Signer("PDF Context");
        Signer("PDF Default");
        byte[] signed, certificate;
        Assert.Equal(0, NativeInterop.SubmitBytes(handle, 1, Pdf, (NativeInterop.AlgorithmId) 3, out signed));

        NativeInterop.DetailedRecord record;
        NativeInterop.NativeResult result;
        Assert.Equal(0, NativeInterop.PushToken(handle, 0, signed, out record, out certificate));
        Assert.Equal("PDF Context", record.Version);
        Assert.Equal("PDF Context", Verified(NativeInterop.QueryResult(0, signed, out result), result));
    }

    [Fact]
    public void PdfSignerBegunAndEndedAppendsASignThatVerifies() {
        Signer("PDF Remote");
        byte[] toSign, digest, signature, signed;
        string name;
        Assert.Equal(0, NativeInterop.SubmitText(1, Pdf, out name, out toSign, out digest));
        Assert.Equal("Signature1", name);
        // The digest is the SHA-256 of toSign.
        Assert.Equal(SHA256.Create().ComputeHash(toSign), digest);
        Assert.Equal(0, NativeInterop.ReadBytesBlock(toSign, out signature));
        Assert.Equal(0, NativeInterop.SubmitBytes(Pdf, (NativeInterop.AlgorithmId) 1, name, signature, out signed));

        NativeInterop.NativeResult result;
        Assert.Equal("PDF Remote", Verified(NativeInterop.QueryResult(0, signed, out result), result));
    }

    // ---- error paths ----------------------------------------------------------------------------

    [Fact]
    public void AChangedByteFailsVerificationOfEachKind() {
        Signer("Careful Signer");
        byte[] container = AsicSigned(Names, Payloads), document, pdf;
        Assert.Equal(0, NativeInterop.SubmitBytes(Enveloping, (NativeInterop.KeyKind) 1, Names, Payloads, out document));
        Assert.Equal(0, NativeInterop.SubmitBytes(Pdf, (NativeInterop.AlgorithmId) 1, out pdf));
        NativeInterop.NativeResult result;

        Assert.Equal(BadSignature, NativeInterop.ReadResult(0, Flipped(container, Payloads[1]), out result));
        Assert.False(result.Succeeded);
        // The enveloped data is base64 text, so the bit is flipped inside that text.
        var data = Encoding.ASCII.GetBytes(Convert.ToBase64String(Payloads[0]));
        Assert.Equal(BadSignature, NativeInterop.SubmitResult(null, null, 0, Flipped(document, data), out result));
        // "order 42" with its first byte flipped reads "nrder 42" and no longer matches the sign.
        Assert.Equal(BadSignature, NativeInterop.SubmitResult(new[] { "order.txt" }, new[] { Flipped(Payloads[0], Payloads[0]) }, 0, document, out result));
        // "Catalog" becomes "Batalog" ('C' 0x43 to 'B' 0x42).
        Assert.Equal(BadSignature, NativeInterop.QueryResult(0, Flipped(pdf, Encoding.ASCII.GetBytes("Catalog")), out result));
    }

    [Fact]
    public void ASignIndexBeyondTheSignsIsRefused() {
        Signer("Index Signer");
        byte[] container = AsicSigned(Names, Payloads), document, pdf, removed, certificate;
        Assert.Equal(0, NativeInterop.SubmitBytes(Enveloping, (NativeInterop.KeyKind) 1, Names, Payloads, out document));
        Assert.Equal(0, NativeInterop.SubmitBytes(Pdf, (NativeInterop.AlgorithmId) 1, out pdf));
        NativeInterop.NativeResult result;
        NativeInterop.DetailedRecord record;
        NativeInterop.AlgorithmId type;

        // Each object holds one sign, so 1 and -1 are both out of range. A failed call leaves its
        // output null.
        Assert.Equal(BadIndex, NativeInterop.ReadResult(1, container, out result));
        Assert.Equal(BadIndex, NativeInterop.PushToken(-1, container, out record, out certificate));
        Assert.Equal(BadIndex, NativeInterop.PollBytes(1, container, out removed));
        Assert.Null(removed);
        Assert.Equal(BadIndex, NativeInterop.SubmitResult(null, null, 1, document, out result));
        Assert.Equal(BadIndex, NativeInterop.QueryResult(1, pdf, out result));
        // The PDF holds one sign, so index 2 is beyond it.
        Assert.Equal(BadIndex, NativeInterop.SubmitOptions(2, pdf, out type));
    }

    [Fact]
    public void DataOfAnotherKindIsNotReadAsAContainer() {
        Signer("Format Signer");
        var container = AsicSigned(Names, Payloads);
        byte[] signed;
        int count;

        Assert.Equal(BadFormat, NativeInterop.PollCount(Pdf, out count));
        Assert.Equal(BadFormat, NativeInterop.PullCount(container, out count));
        Assert.Equal(BadFormat, NativeInterop.PushCount(container, out count));
        Assert.Equal(BadFormat, NativeInterop.SubmitBytes(Payloads[0], (NativeInterop.AlgorithmId) 1, out signed));
        // Dropping only the last byte is enough to stop the data being read as a container.
        Assert.Equal(BadFormat, NativeInterop.PollCount(container.Take(container.Length - 1).ToArray(), out count));
    }

    [Fact]
    public void HarmlessMistakesAreRefusedAsBadParameters() {
        var handle = Signer("Mistaken Signer");
        var container = AsicSigned(Names, Payloads);
        byte[] output;

        // Each call differs from a succeeding one in one input: Simple for Extended, level 0 for
        // 1, a repeated name, a name not in the container, the name "<a>", or AlgorithmId 9.
        Assert.Equal(BadParameter, NativeInterop.SubmitBytes(Simple, CAdES, 1, Names, Payloads, out output));
        Assert.Equal(BadParameter, NativeInterop.SubmitBytes(Extended, CAdES, 0, Names, Payloads, out output));
        Assert.Equal(BadParameter, NativeInterop.SubmitBytes(Extended, CAdES, 1, new[] { "a", "a" }, Payloads, out output));
        Assert.Equal(BadParameter, NativeInterop.SubmitBytes(1, new[] { "invoice.txt" }, container, out output));
        Assert.Equal(BadParameter, NativeInterop.SubmitBytes(Enveloping, (NativeInterop.KeyKind) 1, new[] { "<a>" }, new[] { Payloads[0] }, out output));
        Assert.Equal(BadParameter, NativeInterop.SubmitBytes(Pdf, (NativeInterop.AlgorithmId) 9, out output));
        // A failed call leaves the output null.
        Assert.Equal(NotSupported, NativeInterop.SubmitBytes(handle, 7, Pdf, (NativeInterop.AlgorithmId) 1, out output));
        Assert.Null(output);
    }

    [Fact]
    public void DataThatIsNotThereIsReportedAsSuch() {
        Signer("Detached Signer");
        var container = AsicSigned(Names, Payloads);
        byte[] document, content;
        Assert.Equal(0, NativeInterop.SubmitBytes(Detached, (NativeInterop.KeyKind) 1, Names, Payloads, out document));
        NativeInterop.NativeResult result;

        // A detached document needs its data, and giving only one of its two files still reports
        // NoData.
        Assert.Equal(NoData, NativeInterop.SubmitResult(null, null, 0, document, out result));
        Assert.Equal(NoData, NativeInterop.SubmitResult(new[] { "order.txt" }, new[] { Payloads[0] }, 0, document, out result));
        // A detached document holds no data to extract. A name the container lacks reports the
        // same.
        Assert.Equal(NoData, NativeInterop.StoreBytes(document, "order.txt", out content));
        Assert.Equal(NoData, NativeInterop.PullBytes(container, "invoice.txt", out content));
    }

    [Fact]
    public void ASignerEndedWithWhatWasNotBegunIsRefused() {
        Signer("Begun Signer");
        byte[] empty, toSign, state, signature, output, certificate;
        string name;
        Assert.Equal(0, NativeInterop.SubmitBytes(Extended, CAdES, Names, Payloads, out empty));
        Assert.Equal(0, NativeInterop.SubmitText(1, Extended, CAdES, new string[0], empty, out name, out toSign, out state));
        Assert.Equal(0, NativeInterop.ReadBytesBlock(toSign, out signature));

        // Ending with a level, entry name or channel other than the begun one is refused.
        // Beginning with Simple is refused too.
        Assert.Equal(BadSignature, NativeInterop.SubmitBytes(Extended, CAdES, 2, name, state, signature, out output));
        Assert.Equal(BadSignature, NativeInterop.SubmitBytes(Extended, CAdES, 1, "META-INF/other.p7s", state, signature, out output));
        Assert.Equal(BadParameter, NativeInterop.SubmitBytes(Extended, XAdES, 1, name, state, signature, out output));
        Assert.Equal(BadParameter, NativeInterop.SubmitText(1, Simple, CAdES, new string[0], empty, out name, out toSign, out state));

        // Begun for one signer's certificate, signed by another.
        var container = AsicSigned(Names, Payloads);
        NativeInterop.DetailedRecord record;
        Assert.Equal(0, NativeInterop.PushToken(0, container, out record, out certificate));
        Signer("Other Signer");
        Assert.Equal(0, NativeInterop.SubmitText(certificate, 1, Extended, CAdES, new string[0], container, out name, out toSign, out state));
        Assert.Equal(0, NativeInterop.ReadBytesBlock(toSign, out signature));
        // The sign was begun for the first key's certificate but signed with the latest key.
        Assert.Equal(BadSignature, NativeInterop.SubmitBytes(Extended, CAdES, 1, name, state, signature, out output));

        Assert.Equal(0, NativeInterop.SubmitText(null, 1, Enveloping, Names, Payloads, out name, out toSign, out state));
        // The state is signed instead of toSign, so the signature cannot match.
        Assert.Equal(0, NativeInterop.ReadBytesBlock(state, out signature));
        Assert.Equal(BadSignature, NativeInterop.InvokeBytes((NativeInterop.KeyKind) 1, name, state, signature, out output));

        Assert.Equal(0, NativeInterop.SubmitText(1, Pdf, out name, out toSign, out state));
        Assert.Equal(0, NativeInterop.ReadBytesBlock(toSign, out signature));
        // The PDF is changed between begin and end, so the signature no longer matches it.
        Assert.Equal(BadSignature, NativeInterop.SubmitBytes(Flipped(Pdf, Encoding.ASCII.GetBytes("Root")), (NativeInterop.AlgorithmId) 1, name, signature, out output));
        Assert.Null(output);
    }
}
