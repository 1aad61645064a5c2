using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

/// <summary>
/// Signed data read and built in steps, and envelopes, through the public NativeInterop methods on
/// the stand-in of the native library.
/// </summary>
public class SignedDataTests {
    private static readonly byte[] Data = Encoding.UTF8.GetBytes("contract no. 7, two parties");
    /// <summary>
    /// The SHA-256 of Data. Signs made over this hash are expected to join signs made over Data
    /// itself.
    /// </summary>
    private static readonly byte[] Hash = SHA256.Create().ComputeHash(Data);

    /// <summary>A new key read into the default context, where it signs from now on.</summary>
    private static IntPtr Signer(string name) {
        var owner = new NativeInterop.DataBlock { Name = name };
        NativeInterop.ContextHandle info;
        return StandIn.Read(StandIn.NewKey("pass", owner), "pass", out info);
    }

    /// <summary>Olena's internal sign of Data with Taras's sign appended; Taras's key signs by default.</summary>
    private static byte[] SignedByTwo(out IntPtr olena, out IntPtr taras) {
        olena = Signer("Olena Koval");
        byte[] first, both = new byte[0];
        // The first sign carries its data, so StoreBytes later hands Data back.
        Assert.Equal(0, NativeInterop.InvokeBytes(olena, 0, Data, true, true, out first));
        // Read only after the first sign exists, because reading makes this key the default signer
        // that the append below uses.
        taras = Signer("Taras Bondar");
        // No data is passed: the internal sign already carries it.
        Assert.Equal(0, NativeInterop.RunWithOptionalOutputChecked((byte[]) null, first, ref both));
        return both;
    }

    private static string TempFile(byte[] bytes) {
        var path = Path.GetTempFileName();
        File.WriteAllBytes(path, bytes);
        return path;
    }

    [Fact]
    public void TwoSignersTheirCertificatesTimesAndTheDataAreReadFromSignedData() {
        IntPtr olena, taras;
        var signed = SignedByTwo(out olena, out taras);
        int count, type;
        Assert.Equal(0, NativeInterop.ReadIntFromBytesOnly(signed, out count));
        Assert.Equal(2, count);
        // Counting through a context handle gives the same result as counting without one.
        Assert.Equal(0, NativeInterop.InvokeCount(olena, signed, out count));
        Assert.Equal(2, count);

        NativeInterop.DetailedRecord info;
        byte[] certificate = new byte[0], signer, other;
        // Signers are indexed in append order, so index 1 is the one appended. The certificate
        // also comes back through the ref argument.
        Assert.Equal(0, NativeInterop.ApplyIntBlockBytes(1, signed, out info, ref certificate));
        Assert.Equal("Taras Bondar", info.Version);
        Assert.Equal(0, NativeInterop.ReadBytesFromInt(1, signed, out signer));
        Assert.Equal(certificate, signer);
        Assert.Equal(0, NativeInterop.ReadIntBlockBytes(0, signed, out info, out other));
        Assert.Equal("Olena Koval", info.Version);
        // The index picks the signer, not the handle: the second key's handle with index 0 still
        // yields the first signer's certificate.
        Assert.Equal(0, NativeInterop.QueryToken(taras, 0, signed, out info, out signer));
        Assert.Equal(other, signer);

        NativeInterop.Descriptor time;
        Assert.Equal(0, NativeInterop.ReadIntValueBytes(1, signed, out time));
        Assert.True(time.IsFirst);
        Assert.Equal(DateTime.UtcNow.Year, time.Stamp.wYear);
        Assert.Equal(0, NativeInterop.ReadIntFromBytes(0, signed, out type));
        Assert.Equal(1, type);
        byte[] hash, held;
        Assert.Equal(0, NativeInterop.ReadIntBytesBlock(1, signed, out hash));
        // The hash read from the sign equals the SHA-256 of Data.
        Assert.Equal(Hash, hash);
        Assert.Equal(0, NativeInterop.StoreBytes(olena, signed, out held));
        Assert.Equal(Data, held);

        bool flag;
        Assert.Equal(0, NativeInterop.InvokeFlag(olena, signed, out flag));
        Assert.True(flag);
        Assert.Equal(0, NativeInterop.ReadFlagFromTextOrBytesChecked(signed, out flag));
        Assert.True(flag);
        // Removes the sign at index 1. This flag turns false, while the indexed check on sign 0
        // below stays true.
        Assert.Equal(0, NativeInterop.RunWithCodeAndOutputChecked(1, signed, out held));
        Assert.Equal(0, NativeInterop.ReadFlagFromTextOrBytesChecked(held, out flag));
        Assert.False(flag);
        Assert.Equal(0, NativeInterop.InvokeFlag(olena, 0, held, out flag));
        Assert.True(flag);
        Assert.Equal(0, NativeInterop.TestBytesEnabledChecked(signed, out flag));
        Assert.False(flag);
    }

    [Fact]
    public void TheSameIsReadFromASignedFile() {
        IntPtr olena, taras;
        var file = TempFile(SignedByTwo(out olena, out taras));
        // True for a signed file. Unsigned data gives false in the refusal test.
        Assert.True(NativeInterop.TestTextFlag(file));
        int count, type;
        Assert.Equal(0, NativeInterop.ReadIntFromTextOut(file, out count));
        Assert.Equal(2, count);
        Assert.Equal(0, NativeInterop.ReadCount(olena, file, out count));
        Assert.Equal(2, count);

        NativeInterop.DetailedRecord info;
        byte[] certificate = new byte[0], signer;
        // The file readers mirror the byte readers: the same index gives the same signer.
        Assert.Equal(0, NativeInterop.ReadIntBlockRef(1, file, out info, ref certificate));
        Assert.Equal("Taras Bondar", info.Version);
        Assert.Equal(0, NativeInterop.ReadIntBytes(1, file, out signer));
        Assert.Equal(certificate, signer);
        Assert.Equal(0, NativeInterop.ReadToken(olena, 0, file, out info, out signer));
        Assert.Equal("Olena Koval", info.Version);

        NativeInterop.Descriptor time;
        Assert.Equal(0, NativeInterop.ReadIntValueOnly(0, file, out time));
        Assert.Equal(DateTime.UtcNow.Year, time.Stamp.wYear);
        Assert.Equal(0, NativeInterop.ReadIntWithText(1, file, out type));
        Assert.Equal(1, type);
        byte[] hash;
        Assert.Equal(0, NativeInterop.ReadIntBytesRef(0, file, out hash));
        Assert.Equal(Hash, hash);

        bool flag;
        Assert.Equal(0, NativeInterop.ReadFlag(olena, file, out flag));
        Assert.True(flag);
        Assert.Equal(0, NativeInterop.ReadFlagFromTextChecked(file, out flag));
        Assert.True(flag);
        Assert.Equal(0, NativeInterop.ReadFlag(olena, 0, file, out flag));
        Assert.True(flag);
        Assert.Equal(0, NativeInterop.TestNameEnabledChecked(file, out flag));
        Assert.False(flag);
        var data = Path.GetTempFileName();
        // Writes the carried data to the given path.
        Assert.Equal(0, NativeInterop.QueryText(olena, file, data));
        Assert.Equal(Data, File.ReadAllBytes(data));
    }

    [Fact]
    public void SignersMadeAloneOrBegunAndEndedAreAppendedToAnEmptySignAndVerify() {
        var olena = Signer("Olena Koval");
        var taras = Signer("Taras Bondar");
        byte[] bySign, certificate, empty, alone, begun, toSign, value, ended, withAttribute, values, refs, withValidation;
        // Made by the default key, the last one read, so this certificate belongs to the second
        // signer.
        Assert.Equal(0, NativeInterop.ReadBytesBlock(Data, out bySign));
        Assert.Equal(0, NativeInterop.ReadBytesFromInt(0, bySign, out certificate));
        // A sign with no signers: it counts 0 and is the base the later signers are appended to.
        Assert.Equal(0, NativeInterop.SubmitBytes(olena, 0, Data, certificate, out empty));
        int count;
        Assert.Equal(0, NativeInterop.ReadIntFromBytesOnly(empty, out count));
        Assert.Equal(0, count);

        Assert.Equal(0, NativeInterop.ReadBytes(olena, 0, Hash, out alone));
        // A signer made on its own is appended without a certificate.
        Assert.Equal(0, NativeInterop.RunWithFullOutputChecked(alone, null, empty, out empty));
        // Begun from a certificate and the hash: the begun state plus the bytes the key must sign.
        // Ending with a value from another key is refused further down.
        Assert.Equal(0, NativeInterop.ProcessBytePairOutChecked(certificate, Hash, out begun, out toSign));
        Assert.Equal(0, NativeInterop.TransformBlockChecked(taras, 0, toSign, out value));
        Assert.Equal(0, NativeInterop.ProcessBytesOutChecked(begun, value, out ended));
        Assert.Equal(0, NativeInterop.RunCipherTextPairChecked(ended, "1.2.804.2.1.1.1.11.1.4.1.1", Encoding.UTF8.GetBytes("note"), out withAttribute));
        Assert.Equal(0, NativeInterop.ImportChunksChecked(new[] { certificate }, out values, out refs));
        Assert.Equal(0, NativeInterop.RunWithBytesAndOutputsChecked(withAttribute, values, out withValidation));
        Assert.Equal(0, NativeInterop.ExportChunksChecked(1, new[] { Data }, out values, out refs));
        Assert.Equal(0, NativeInterop.RunCipherTextChecked(withValidation, refs, 1, out withValidation));
        byte[] signed;
        // One signer here carries the added attribute and validation data. It reports type 3,
        // where plain signers report 1.
        Assert.Equal(0, NativeInterop.InvokeBytes(taras, 0, withValidation, certificate, empty, out signed));

        int type;
        Assert.Equal(0, NativeInterop.ReadIntFromBytes(1, signed, out type));
        Assert.Equal(3, type);
        NativeInterop.DetailedRecord info;
        byte[] carried;
        Assert.Equal(0, NativeInterop.ReadIntBlockBytes(0, signed, out info, out carried));
        Assert.Equal("Taras Bondar", info.Version);
        NativeInterop.NativeResult result;
        Assert.Equal(0, NativeInterop.OpenStreamBytePair(null, signed, out result));
        Assert.Equal("Olena Koval", result.Version);
        byte[] rest;
        // Removing index 0 leaves the other signer, which verification then names.
        Assert.Equal(0, NativeInterop.RunWithCodeAndOutputChecked(0, signed, out rest));
        Assert.Equal(0, NativeInterop.OpenStreamBytePair(null, rest, out result));
        Assert.Equal("Taras Bondar", result.Version);
    }

    [Fact]
    public void SignersAreAlsoMadeFromASignOrFromDataAndBegunFromData() {
        var taras = Signer("Taras Bondar");
        byte[] bySign, certificate, signer, begun, toSign, value, basic, signed;
        Assert.Equal(0, NativeInterop.ReadBytesBlock(Data, out bySign));
        Assert.Equal(0, NativeInterop.ReadBytesFromInt(0, bySign, out certificate));
        Assert.Equal(0, NativeInterop.RunOnTextOrBytesOutChecked(bySign, out signer));
        // Both ways of taking the signer out of a sign give identical bytes.
        Assert.Equal(0, NativeInterop.RunWithFlagCodeOutputsChecked(bySign, false, 0, out basic));
        Assert.Equal(signer, basic);
        Assert.Equal(0, NativeInterop.InvokeBytes(taras, 0, Data, false, 0, out basic));
        Assert.Equal(0, NativeInterop.ProcessBytePairFlagsChecked(certificate, Data, false, true, out begun, out toSign));
        Assert.Equal(0, NativeInterop.TransformBlockChecked(taras, 0, toSign, out value));
        Assert.Equal(0, NativeInterop.ProcessBytesOutChecked(begun, value, out begun));

        // Two appends onto a one-sign base give 3 signs.
        Assert.Equal(0, NativeInterop.RunWithFullOutputChecked(basic, certificate, bySign, out signed));
        Assert.Equal(0, NativeInterop.RunWithFullOutputChecked(begun, null, signed, out signed));
        int count;
        Assert.Equal(0, NativeInterop.ReadIntFromBytesOnly(signed, out count));
        Assert.Equal(3, count);
        NativeInterop.NativeResult result;
        Assert.Equal(0, NativeInterop.OpenStreamBytePair(Data, signed, out result));
        Assert.Equal("Taras Bondar", result.Version);
    }

    [Fact]
    public void SignsAreAppendedOverDataHashesAndHeldData() {
        IntPtr olena, taras;
        var internalSign = SignedByTwo(out olena, out taras);
        byte[] signed, two = new byte[0], three, four, external = new byte[0];
        Assert.Equal(0, NativeInterop.InvokeBytes(olena, 0, Data, false, true, out signed));
        Assert.Equal(0, NativeInterop.RunWithTextAndBytesOutputChecked(Hash, signed, ref two));
        // Each step here adds exactly one sign: 1, 2, 3, then 4. Signs made over Data and over
        // Hash mix.
        Assert.Equal(0, NativeInterop.SubmitBytes(taras, 0, Data, two, true, out three));
        Assert.Equal(0, NativeInterop.InvokeBytes(olena, 0, Hash, three, true, out four));
        int count;
        Assert.Equal(0, NativeInterop.ReadIntFromBytesOnly(four, out count));
        Assert.Equal(4, count);
        NativeInterop.NativeResult result;
        Assert.Equal(0, NativeInterop.OpenStreamBytePair(Data, four, out result));
        Assert.Equal("Olena Koval", result.Version);

        // The result counts 3 signs where the input had 2. It no longer holds data, as the flag
        // below shows.
        Assert.Equal(0, NativeInterop.RunWithFlagAndOutputChecked(false, internalSign, ref external));
        Assert.Equal(0, NativeInterop.ReadIntFromBytesOnly(external, out count));
        Assert.Equal(3, count);
        bool available;
        Assert.Equal(0, NativeInterop.InvokeFlag(olena, external, out available));
        Assert.False(available);
        Assert.Equal(0, NativeInterop.OpenStreamBytePair(Data, external, out result));
        Assert.Equal("Olena Koval", result.Version);
    }

    [Fact]
    public void SignedFilesAreMadeEmptyGetSignsAndSignersAndLoseASign() {
        IntPtr olena, taras;
        byte[] signer;
        SignedByTwo(out olena, out taras);
        Assert.Equal(0, NativeInterop.ReadBytes(olena, 0, Hash, out signer));
        string data = TempFile(Data), empty = Path.GetTempFileName(), one = Path.GetTempFileName(), two = Path.GetTempFileName(), rest = Path.GetTempFileName();
        // An empty signed file, made with neither data nor a signer.
        Assert.Equal(0, NativeInterop.SubmitText(olena, 0, (string) null, null, empty));
        Assert.Equal(0, NativeInterop.InvokeText(olena, 0, signer, null, data, empty));
        Assert.Equal(0, NativeInterop.ValidateTextTripleChecked(data, empty, one, true));
        Assert.Equal(0, NativeInterop.SubmitText(olena, 0, null, one, true, two));
        // Removing index 1 leaves the two signs counted below.
        Assert.Equal(0, NativeInterop.ValidateWithCodeChecked(1, two, rest));

        int count;
        Assert.Equal(0, NativeInterop.ReadIntFromTextOut(rest, out count));
        Assert.Equal(2, count);
        NativeInterop.DetailedRecord info;
        byte[] certificate = new byte[0];
        Assert.Equal(0, NativeInterop.ReadIntBlockRef(1, rest, out info, ref certificate));
        Assert.Equal("Olena Koval", info.Version);
        NativeInterop.NativeResult result;
        Assert.Equal(0, NativeInterop.OpenStreamBytePair(null, File.ReadAllBytes(rest), out result));
        Assert.Equal("Olena Koval", result.Version);
        Assert.Equal(0, NativeInterop.ValidateTextOrBytesChecked(File.ReadAllBytes(rest)));
        // These calls build one result in steps: the remaining sign's bytes, then Data, then the
        // output. The output counts 3 signs against the file's 2.
        Assert.Equal(0, NativeInterop.ReadBytesRaw(Data));
        byte[] appended;
        Assert.Equal(0, NativeInterop.ReadOutBytes(out appended));
        Assert.Equal(0, NativeInterop.ReadIntFromTextOut(TempFile(appended), out count));
        Assert.Equal(3, count);
    }

    [Fact]
    public void DataThatIsNotEnvelopedHasNoRecipientsAndNoSender() {
        IntPtr olena, taras;
        var signed = SignedByTwo(out olena, out taras);
        var file = TempFile(signed);
        int count;
        // Signed data that is not enveloped answers 0x31 to every envelope query, whether given as
        // bytes, as a file or through a context.
        Assert.Equal(0x31, NativeInterop.StoreCount(signed, out count));
        Assert.Equal(0x31, NativeInterop.PollCount(file, out count));
        Assert.Equal(0x31, NativeInterop.QueryCount(olena, file, out count));
        bool given;
        NativeInterop.DetailedRecord sender;
        byte[] certificate = new byte[0];
        Assert.Equal(0x31, NativeInterop.InvokeToken(signed, null, out given, out sender, ref certificate));
        Assert.Equal(0x31, NativeInterop.SubmitToken(file, null, out given, out sender, ref certificate));
        // A missing file answers 0x07 instead.
        Assert.Equal(0x07, NativeInterop.PollCount(file + ".none", out count));
    }

    [Fact]
    public void AnIndexPastTheLastSignAndDataThatIsNotSignedAreRefused() {
        IntPtr olena, taras;
        var signed = SignedByTwo(out olena, out taras);
        NativeInterop.DetailedRecord info;
        byte[] bytes = new byte[0];
        int count;
        // Index 2 is past the last of two signs and answers 0x23, the same as -1.
        Assert.Equal(0x23, NativeInterop.ApplyIntBlockBytes(2, signed, out info, ref bytes));
        Assert.Equal(0x23, NativeInterop.RunWithCodeAndOutputChecked(-1, signed, out bytes));
        // Data that is not signed answers 0x21.
        Assert.Equal(0x21, NativeInterop.ReadIntFromBytesOnly(Data, out count));
        Assert.False(NativeInterop.TestTextFlag(TempFile(Data)));
        Assert.Equal(0x21, NativeInterop.InvokeCount(olena, Data, out count));

        byte[] external;
        Assert.Equal(0, NativeInterop.ReadBytesBlock(Data, out external));
        // A sign made by ReadBytesBlock holds no data, so asking for the data answers 0x24.
        Assert.Equal(0x24, NativeInterop.StoreBytes(olena, external, out bytes));
        Assert.Equal(0x24, NativeInterop.RunWithFlagAndOutputChecked(true, external, ref bytes));
        Assert.Equal(0x24, NativeInterop.SubmitBytes(olena, 0, null, external, true, out bytes));
    }

    [Fact]
    public void AppendingRefusesOtherDataAForeignSignValueAndAnotherCertificate() {
        IntPtr olena, taras;
        var signed = SignedByTwo(out olena, out taras);
        byte[] other = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("another contract"));
        byte[] bytes = new byte[0], signer, certificate, begun, toSign, value;
        // Any data or hash other than what the sign covers answers 0x25.
        Assert.Equal(0x25, NativeInterop.RunWithOptionalOutputChecked(Encoding.UTF8.GetBytes("another contract"), signed, ref bytes));
        Assert.Equal(0x25, NativeInterop.InvokeBytes(olena, 0, other, signed, true, out bytes));
        Assert.Equal(0x25, NativeInterop.InvokeBytes(olena, 0, Data, true, 0, out bytes));
        Assert.Equal(0, NativeInterop.ReadBytes(olena, 0, other, out signer));
        Assert.Equal(0x25, NativeInterop.InvokeBytes(olena, 0, signer, null, signed, out bytes));

        Assert.Equal(0, NativeInterop.ReadBytesFromInt(0, signed, out certificate));
        Assert.Equal(0, NativeInterop.ReadBytes(taras, 0, Hash, out signer));
        // A signer made by one key but paired with another key's certificate answers 0x02.
        Assert.Equal(0x02, NativeInterop.RunWithFullOutputChecked(signer, certificate, signed, out bytes));
        Assert.Equal(0, NativeInterop.ProcessBytePairOutChecked(certificate, Hash, out begun, out toSign));
        Assert.Equal(0, NativeInterop.TransformBlockChecked(taras, 0, toSign, out value));
        // Ending with a value signed by a key other than the certificate's answers 0x22.
        Assert.Equal(0x22, NativeInterop.ProcessBytesOutChecked(begun, value, out bytes));
        // Neither a begun state nor a bare signer next to data counts as a sign: both answer 0x21.
        Assert.Equal(0x21, NativeInterop.RunWithFullOutputChecked(begun, null, signed, out bytes));
        Assert.Equal(0x21, NativeInterop.RunWithBytesAndOutputsChecked(signer, Data, out bytes));
    }
}
