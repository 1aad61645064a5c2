using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Xunit;

/// <summary>
/// Private keys, their containers and key stores, own certificates, key media, couple signing
/// and the show calls of the stand-in, through the public NativeInterop methods.
/// </summary>
public class KeyStoreTests {
    const int BadParameter = 0x02, NotSupported = 0x08, BadHandle = 0x09, KeyNotFound = 0x11, BadPassword = 0x12,
        KeyExists = 0x13, BadFormat = 0x21, BadSignature = 0x22, BadIndex = 0x23, BadState = 0x41;

    /// <summary>
    /// The key media block of a named key: the key folder (type 0), the key's index among the
    /// sorted names, and a password.
    /// </summary>
    static NativeInterop.ContextData Media(string name, string password) {
        // The media index is the key's place among the folder's names, so it is worked out afresh
        // on each call: adding or destroying a key shifts the others. Ordinal order keeps it from
        // depending on culture, and a name not in the folder gives -1, which 338 shows is refused
        // as not found.
        var names = Directory.GetFiles(StandIn.KeyFolder, "*.key").Select(Path.GetFileNameWithoutExtension).OrderBy(n => n, StringComparer.Ordinal).ToList();
        return new NativeInterop.ContextData(0, names.IndexOf(name), password);
    }

    static IntPtr ReadNew(string password, out string name) {
        name = StandIn.NewKey(password);
        NativeInterop.ContextHandle owner;
        return StandIn.Read(name, password, out owner);
    }

    static byte[] Certificate(IntPtr key, string password, out NativeInterop.DetailedRecord record) {
        byte[] certificate;
        Assert.Equal(0, NativeInterop.FetchNamedBlock(key, password, out record, out certificate));
        return certificate;
    }

    static byte[] Container(IntPtr key, string password, string containerPassword) {
        byte[] container;
        Assert.Equal(0, NativeInterop.FetchNamedPayload(key, password, containerPassword, out container));
        return container;
    }

    /// <summary>
    /// A new key and its request, the key's certificate as its generation hands it out.
    /// </summary>
    static byte[] NewKeyRequest(string password, out string name) {
        name = "key-" + Guid.NewGuid().ToString("N").Substring(0, 12);
        // The outputs this file wants start as empty arrays or strings; the null slots are ones it
        // never reads.
        byte[] request = new byte[0], none = null;
        string noName = null;
        Assert.Equal(0, NativeInterop.ExecuteRefSet(IntPtr.Zero, default(NativeInterop.ContextData), name, password, 0, 0, 0, null, 0, 0, null, ref request, ref noName, ref none, ref noName, ref none, ref noName));
        return request;
    }

    [DllImport("libc")] static extern int dup(int fd);
    [DllImport("libc")] static extern int dup2(int fd, int to);
    [DllImport("libc")] static extern int close(int fd);
    [DllImport("libc")] static extern int open(string path, int flags, int mode);

    /// <summary>
    /// What the native side writes to standard output while the action runs.
    /// </summary>
    static string StandardOutput(Action action) {
        var path = Path.Combine(StandIn.KeyFolder, Guid.NewGuid().ToString("N") + ".out");
        File.WriteAllText(path, string.Empty);
        // Managed text still buffered must reach the real standard output before descriptor 1 is
        // swapped, or it would land in the file.
        Console.Out.Flush();
        // The original descriptor 1 is kept in saved so it can be put back. The file already
        // exists, so opening it write-only works without a create flag.
        int saved = dup(1), file = open(path, 1, 0);
        dup2(file, 1);
        // Descriptor 1 now refers to the file, so the extra descriptor from open is no longer
        // needed.
        close(file);
        try {
            action();
        } finally {
            // This runs in finally so a throwing action still leaves standard output restored.
            dup2(saved, 1);
            close(saved);
        }
        return File.ReadAllText(path);
    }

    [Fact]
    public void AKeyGivesItsCertificateAsInfoFromItsMediaItsContextAndItsEnumeration() {
        string name;
        var key = ReadNew("pw-1", out name);
        NativeInterop.DetailedRecord record;
        var certificate = Certificate(key, "pw-1", out record);
        byte[] info;
        Assert.Equal(0, NativeInterop.FetchHandleBytes(Media(name, "pw-1"), out info));
        Assert.Equal(certificate, info);
        Assert.Equal(0, NativeInterop.FetchRawBytes(key, out info));
        Assert.Equal(certificate, info);
        NativeInterop.ArgumentList entry;
        Assert.Equal(0, NativeInterop.FetchItem(key, 0, out entry));
        Assert.Equal(new[] { name, name, record.Description }, entry.Items);
        Assert.Equal(256, entry.Length);
    }

    [Fact]
    public void ExportedContainersAndKeyStoresReadBackUnderTheirPasswords() {
        string name;
        var key = ReadNew("pw-1", out name);
        NativeInterop.DetailedRecord record;
        var certificate = Certificate(key, "pw-1", out record);
        byte[] info, moved;
        Assert.Equal(0, NativeInterop.FetchNamedBytes(Container(key, "pw-1", "box-1"), "box-1", out info));
        Assert.Equal(certificate, info);
        Assert.Equal(0, NativeInterop.ReadNamedBytes(Container(key, "pw-1", "box-1"), "box-1", "box-2", out moved));
        Assert.Equal(0, NativeInterop.FetchNamedBytes(moved, "box-2", out info));
        Assert.Equal(certificate, info);
        var file = Path.Combine(StandIn.KeyFolder, name + ".box");
        Assert.Equal(0, NativeInterop.SetNamedPair(key, file, "pw-1", "box-3"));
        Assert.Equal(0, NativeInterop.FetchTextBytes(file, "box-3", out info));
        Assert.Equal(certificate, info);

        byte[] store, stored;
        byte[][] certificates;
        string alias;
        // The third argument decides whether certificates go into the store: true here gives one,
        // false at 125 gives none. Of the two aliases, only the one flagged true is read back at
        // index 0.
        Assert.Equal(0, NativeInterop.FetchFlaggedPayload(key, "pw-1", true, new[] { false, true }, new[] { "certificate", "signing" }, out store));
        Assert.Equal(0, NativeInterop.ReadIndexedText(store, 0, out alias));
        Assert.Equal("signing", alias);
        Assert.Equal(0, NativeInterop.FetchByteArrays(store, "signing", out stored, out certificates));
        Assert.Equal(certificate, certificates.Single());
        Assert.Equal(0, NativeInterop.FetchNamedBytes(stored, "pw-1", out info));
        Assert.Equal(certificate, info);
        var storeFile = Path.Combine(StandIn.KeyFolder, name + ".jks");
        Assert.Equal(0, NativeInterop.SetFlaggedValue(key, "pw-1", false, new[] { true }, new[] { "only" }, storeFile));
        Assert.Equal(0, NativeInterop.ReadIndexedString(storeFile, 0, out alias));
        Assert.Equal(0, NativeInterop.FetchStringArrays(storeFile, alias, out stored, out certificates));
        Assert.Empty(certificates);
        Assert.Equal(0, NativeInterop.FetchNamedBytes(stored, "pw-1", out info));
    }

    [Fact]
    public void AKeyIsBackedUpGetsANewPasswordAndIsDestroyedOnItsMediaOrInTheDefaultContext() {
        string name;
        var key = ReadNew("pw-1", out name);
        NativeInterop.DetailedRecord record;
        var certificate = Certificate(key, "pw-1", out record);
        var backup = Path.Combine(StandIn.KeyFolder, name + ".bak");
        byte[] info;
        Assert.Equal(0, NativeInterop.ReleaseContextPair(Media(name, "pw-1"), new NativeInterop.ContextData(0, 0, "backup")));
        Assert.Equal(0, NativeInterop.FetchTextBytes(backup, "backup", out info));
        Assert.Equal(certificate, info);
        // Once the default session is released, the same backup opens under the key's own
        // password.
        Assert.Equal(0, NativeInterop.ReleaseDefaultSession());
        Assert.Equal(0, NativeInterop.FetchTextBytes(backup, "pw-1", out info));

        Assert.Equal(0, NativeInterop.ReleaseNamedContext(Media(name, "pw-1"), "pw-2"));
        Assert.Equal(0, NativeInterop.FetchHandleBytes(Media(name, "pw-2"), out info));
        Assert.Equal(0, NativeInterop.ReleaseHandle(Media(name, "pw-2")));
        Assert.False(File.Exists(Path.Combine(StandIn.KeyFolder, name + ".key")));

        ReadNew("pw-3", out name);
        // This destroys the last key read, so signing at 155 then fails.
        Assert.Equal(0, NativeInterop.ReleaseDefaultHandle());
        Assert.False(File.Exists(Path.Combine(StandIn.KeyFolder, name + ".key")));
        string signature;
        Assert.NotEqual(0, NativeInterop.ReadTextBlock("data", out signature));
    }

    [Fact]
    public void OwnCertificatesAreListedChangeStatusAndAreMadeAnewForTheKeyANamedKeyOrAContainer() {
        string name;
        var key = ReadNew("pw", out name);
        NativeInterop.DetailedRecord record, own;
        var certificate = Certificate(key, "pw", out record);
        byte[] listed;
        // Only Minor is used, so the empty password does not matter. The folder index of a key
        // also picks its own certificate.
        Assert.Equal(0, NativeInterop.FetchBlockPair(IntPtr.Zero, Media(name, "").Minor, out own, out listed));
        Assert.Equal(certificate, listed);
        Assert.Equal("active", own.Status);
        Assert.Equal(0, NativeInterop.ApplyIndexed(key, 1, 1));
        Assert.Equal(0, NativeInterop.FetchBlockPair(IntPtr.Zero, Media(name, "").Minor, out own, out listed));
        Assert.Equal(1, own.Code);
        Assert.Equal(0, NativeInterop.ApplyIntPair2(0, 2));
        Certificate(key, "pw", out own);
        Assert.Equal("revoked", own.Status);

        // A new certificate gets a new description and starts active, and later signatures at 181
        // name it as signer.
        Assert.Equal(0, NativeInterop.ApplyFullOptions(key, 0, 256, false, 0, null, 0, 0, null));
        Certificate(key, "pw", out own);
        Assert.NotEqual(record.Description, own.Description);
        Assert.Equal("active", own.Status);
        string signature;
        NativeInterop.NativeResult signer;
        Assert.Equal(0, NativeInterop.ReadTextBlock("data", out signature));
        Assert.Equal(0, NativeInterop.OpenStreamNamed("data", signature, out signer));
        Assert.Equal(own.Description, signer.Description);
        string requested;
        var request = NewKeyRequest("pw-r", out requested);
        NativeInterop.ContextHandle before, after;
        StandIn.Read(requested, "pw-r", out before);
        Assert.Equal(0, NativeInterop.ApplyByteQuad(IntPtr.Zero, null, request, null, null));
        StandIn.Read(requested, "pw-r", out after);
        Assert.NotEqual(before.Copyright, after.Copyright);

        var renamed = StandIn.NewKey("pw-n");
        byte[] none = null, renewed = new byte[0], info;
        // The named key is renewed into a new key file named renamed + "-2" under pw-2, and the
        // subject name given shows up in its Comments.
        Assert.Equal(0, NativeInterop.ExecuteWithContext(IntPtr.Zero, default(NativeInterop.ContextData), renamed, "pw-n", null, null, 30, 0, true, 0, "Renewed CN", 0, 0, null, default(NativeInterop.ContextData), renamed + "-2", "pw-2", null, ref none));
        NativeInterop.ContextHandle owner;
        StandIn.Read(renamed + "-2", "pw-2", out owner);
        Assert.Equal("Renewed CN", owner.Comments);
        // With a container instead of a name, the result comes back through renewed, wrapped under
        // box-2.
        Assert.Equal(0, NativeInterop.ExecuteWithContext(IntPtr.Zero, default(NativeInterop.ContextData), null, null, Container(key, "pw", "box"), "box", 0, 0, false, 0, null, 0, 0, null, default(NativeInterop.ContextData), null, null, "box-2", ref renewed));
        Assert.Equal(0, NativeInterop.ExecuteBytes(renewed, "box-2", 10, 0, false, 0, "Other CN", 0, 0, null, "box-3", out renewed));
        Assert.Equal(0, NativeInterop.FetchNamedBytes(renewed, "box-3", out info));
        Assert.Contains("Other CN", Encoding.UTF8.GetString(info));
    }

    [Fact]
    public void AKeyMediaDeviceIsAKeyOfTheFolderWhosePasswordCanBeSetForLaterCalls() {
        var name = StandIn.NewKey("pw");
        NativeInterop.InfoBlock device;
        Assert.Equal(0, NativeInterop.FetchInfo(Media(name, ""), out device));
        Assert.Equal(name, device.Name);
        Assert.Equal(Media(name, "").Minor, device.Index);
        byte[] info;
        // A device read with no password is refused until ReleaseContext sets one at 213, and
        // after ReleaseDefaultContext at 215 it is refused again.
        Assert.Equal(BadPassword, NativeInterop.FetchHandleBytes(Media(name, ""), out info));
        Assert.Equal(0, NativeInterop.ReleaseContext(Media(name, "pw")));
        Assert.Equal(0, NativeInterop.FetchHandleBytes(Media(name, ""), out info));
        Assert.Equal(0, NativeInterop.ReleaseDefaultContext());
        Assert.Equal(BadPassword, NativeInterop.FetchHandleBytes(Media(name, ""), out info));
    }

    /// <summary>
    /// Both steps of both sides; the server is given the data, or its hash when its mode is 1.
    /// </summary>
    static byte[] CoupleSign(IntPtr client, int clientMode, IntPtr server, int serverMode, byte[] data) {
        byte[] clientInfo, serverInfo, last, signature;
        IntPtr clientHandle, serverHandle;
        Assert.Equal(0, NativeInterop.SubmitHandle(client, clientMode, out clientInfo, out clientHandle));
        Assert.Equal(0, NativeInterop.SubmitBytes(server, serverMode, clientInfo, data, out serverInfo, out serverHandle));
        Assert.Equal(0, NativeInterop.PushBytes(clientHandle, serverInfo, out last));
        Assert.Equal(0, NativeInterop.PullBytes(serverHandle, last, out signature));
        NativeInterop.Close3(clientHandle);
        NativeInterop.Close3(serverHandle);
        return signature;
    }

    [Fact]
    public void ClientAndServerStepsMakeOneSignatureOfTheClientThatVerifies() {
        var owner = new NativeInterop.DataBlock { Name = "Client" };
        var client = StandIn.NewKey("c", owner);
        string server;
        var serverKey = ReadNew("s", out server);
        NativeInterop.ContextHandle info;
        var clientKey = StandIn.Read(client, "c", out info);
        var data = Encoding.UTF8.GetBytes("two parties");
        NativeInterop.NativeResult signer;
        Assert.Equal(0, NativeInterop.OpenStreamBytePair(data, CoupleSign(clientKey, 0, serverKey, 0, data), out signer));
        Assert.Equal("Client", signer.Version);
        // A signature made with client mode 1 verifies without the data being passed.
        Assert.Equal(0, NativeInterop.OpenStreamBytePair(null, CoupleSign(clientKey, 1, serverKey, 0, data), out signer));
        Assert.Equal(0, NativeInterop.OpenStreamBytePair(data, CoupleSign(clientKey, 0, serverKey, 1, SHA256.Create().ComputeHash(data)), out signer));
        // A single changed character in the data makes verification fail.
        Assert.NotEqual(0, NativeInterop.OpenStreamBytePair(Encoding.UTF8.GetBytes("two partieS"), CoupleSign(clientKey, 0, serverKey, 0, data), out signer));
    }

    [Fact]
    public void TheShowCallsWriteTheSignerAndTheSenderToStandardOutput() {
        var name = StandIn.NewKey("pw", new NativeInterop.DataBlock { Name = "Shown Signer", Title = "Shown Org" });
        NativeInterop.ContextHandle owner;
        StandIn.Read(name, "pw", out owner);
        string signature;
        NativeInterop.NativeResult signer;
        Assert.Equal(0, NativeInterop.ReadTextBlock("shown", out signature));
        Assert.Equal(0, NativeInterop.OpenStreamNamed("shown", signature, out signer));
        var shown = StandardOutput(() => NativeInterop.CloseStream(signer));
        Assert.StartsWith("Signer\n", shown);
        Assert.Contains("Subject CN: Shown Signer\n", shown);
        Assert.Contains("Organization: Shown Org\n", shown);
        // The same buffer, wrapped as NativeResult2, shows the sender instead of the signer.
        shown = StandardOutput(() => NativeInterop.Release(new NativeInterop.NativeResult2(signer.Buffer)));
        Assert.StartsWith("Sender\n", shown);
        Assert.Contains("Serial: " + owner.Copyright + "\n", shown);
    }

    [Fact]
    public void KeysGeneratedWithAHandleBatchesOfContainersAndSignedDataAreTheJoinedCallsOfThisPart() {
        var name = "key-" + Guid.NewGuid().ToString("N").Substring(0, 12);
        IntPtr handle = IntPtr.Zero;
        byte[] first = new byte[0], none = null, fourth = new byte[0];
        string firstName = string.Empty, noName = null, fourthName = string.Empty;
        Assert.Equal(0, NativeInterop.ExecuteHandleChain(IntPtr.Zero, default(NativeInterop.ContextData), name, "pw", false, 0, 0, 0, null, 0, 0, null, 30, "Test CA", ref handle, ref first, ref firstName, ref none, ref noName, ref none, ref noName, ref fourth, ref fourthName));
        // The fourth output gets its own name and holds the same bytes as the first.
        Assert.Equal(name + "-4.p10", fourthName);
        Assert.Equal(first, fourth);
        NativeInterop.DetailedRecord record;
        Assert.Equal(first, Certificate(handle, "pw", out record));
        Assert.Equal("Test CA", record.Title);
        byte[] o1, o2, o3, o4, info;
        Assert.Equal(0, NativeInterop.ExecuteMultiOutput(IntPtr.Zero, name, Container(handle, "pw", "old"), null, Container(handle, "pw", "old"), null, "old", "new", out o1, out o2, out o3, out o4));
        // Null containers in give null outputs; the given ones come back rewrapped under "new".
        Assert.Null(o2);
        Assert.Null(o4);
        Assert.Equal(0, NativeInterop.FetchNamedBytes(o1, "new", out info));
        Assert.Equal(0, NativeInterop.FetchNamedBytes(o3, "new", out info));
        Assert.Equal(first, info);

        Assert.Equal(0, NativeInterop.ExecuteHandleChainWithOptions(IntPtr.Zero, default(NativeInterop.ContextData), name + "-o", "pw", true, 0, 0, 0, null, 0, 0, null, 0, null, new NativeInterop.DataBlock { Name = "With Owner" }, null, ref handle, ref none, ref noName, ref none, ref noName, ref none, ref noName, ref none, ref noName));
        // A zero key handle reads the key just generated.
        Certificate(IntPtr.Zero, "pw", out record);
        Assert.Equal("With Owner", record.Version);
        string signature;
        Assert.Equal(0, NativeInterop.ReadTextBlock("data", out signature));
        // The flag holds for the decoded signature and not for plain data.
        Assert.True(NativeInterop.TestBytesFlag(Convert.FromBase64String(signature)));
        Assert.False(NativeInterop.TestBytesFlag(Encoding.UTF8.GetBytes("data")));
    }

    [Fact]
    public void WrongPasswordsAndChangedBytesAreRefused() {
        string name;
        var key = ReadNew("pw", out name);
        var container = Container(key, "pw", "box");
        byte[] output;
        NativeInterop.DetailedRecord record;
        Assert.Equal(BadPassword, NativeInterop.FetchNamedBytes(container, "bow", out output));
        Assert.Equal(BadPassword, NativeInterop.FetchNamedPayload(key, "pwd", "box", out output));
        Assert.Equal(BadPassword, NativeInterop.FetchNamedBlock(key, "pwd", out record, out output));
        Assert.Equal(BadPassword, NativeInterop.ReadNamedBytes(container, "bow", "new", out output));
        Assert.Equal(BadPassword, NativeInterop.ReleaseNamedContext(Media(name, "pwd"), "new"));
        Assert.Equal(BadPassword, NativeInterop.ReleaseContext(Media(name, "pwd")));
        Assert.Equal(BadPassword, NativeInterop.ReleaseHandle(Media(name, "pwd")));
        Assert.Equal(BadParameter, NativeInterop.ReleaseUnnamedContext());
        // Damage at the end of a container reads as a wrong password, so a bad password and
        // changed content can't be told apart; only the damaged first byte at 315 turns it into a
        // format error.
        container[container.Length - 1] ^= 1;
        Assert.Equal(BadPassword, NativeInterop.FetchNamedBytes(container, "box", out output));
        container[0] ^= 1;
        Assert.Equal(BadFormat, NativeInterop.FetchNamedBytes(container, "box", out output));
        Assert.Equal(BadFormat, NativeInterop.FetchByteArrays(container, "signing", out output, out _));
    }

    [Fact]
    public void IndexesAliasesDevicesAndTypesThatAreNotThereAreRefused() {
        string name;
        var key = ReadNew("pw", out name);
        byte[] store, output;
        string alias;
        NativeInterop.ArgumentList entry;
        NativeInterop.DetailedRecord record;
        NativeInterop.InfoBlock device;
        Assert.Equal(0, NativeInterop.FetchFlaggedPayload(key, "pw", true, new[] { true, false }, new[] { "key", "certificate" }, out store));
        Assert.Equal(BadIndex, NativeInterop.ReadIndexedText(store, 1, out alias));
        // An alias flagged false gives no readable entry, so it is not found like an alias never
        // given.
        Assert.Equal(KeyNotFound, NativeInterop.FetchByteArrays(store, "certificate", out output, out _));
        Assert.Equal(KeyNotFound, NativeInterop.FetchByteArrays(store, "missing", out output, out _));
        // Duplicate aliases are refused.
        Assert.Equal(BadParameter, NativeInterop.FetchFlaggedPayload(key, "pw", true, new[] { true, true }, new[] { "key", "key" }, out store));
        Assert.Equal(BadIndex, NativeInterop.FetchItem(key, 1, out entry));
        Assert.Equal(BadIndex, NativeInterop.FetchBlockPair(IntPtr.Zero, 1 << 20, out record, out output));
        // An index of 1 << 20, that is 1048576, lies past any folder used here.
        Assert.Equal(BadIndex, NativeInterop.FetchInfo(new NativeInterop.ContextData(0, 1 << 20, ""), out device));
        // Only media type 0, the key folder, is supported.
        Assert.Equal(NotSupported, NativeInterop.FetchInfo(new NativeInterop.ContextData(7, 0, ""), out device));
        Assert.Equal(KeyNotFound, NativeInterop.FetchHandleBytes(new NativeInterop.ContextData(0, -1, "pw"), out output));
        // The key has a single own certificate at index 1, so index 2 is not found, and 9 is not a
        // status code.
        Assert.Equal(KeyNotFound, NativeInterop.ApplyIndexed(key, 2, 1));
        Assert.Equal(BadParameter, NativeInterop.ApplyIndexed(key, 1, 9));
        Assert.Equal(0, NativeInterop.ApplyIndexed(key, 1, 2));
        // After status 2, which 171 to 173 show as revoked, the status can't be set back to 0.
        Assert.Equal(BadState, NativeInterop.ApplyIndexed(key, 1, 0));
    }

    [Fact]
    public void NewCertificatesNeedASupportedKeyAMatchingRequestAndAFreeName() {
        string name;
        var key = ReadNew("pw", out name);
        string requested;
        var request = NewKeyRequest("pw-r", out requested);
        NativeInterop.DetailedRecord record;
        var stale = Certificate(key, "pw", out record);
        byte[] none = null;
        // This size is refused while 256 and 0 at 358 are taken.
        Assert.Equal(NotSupported, NativeInterop.ApplyFullOptions(key, 0, 1024, false, 0, null, 0, 0, null));
        Assert.Equal(NotSupported, NativeInterop.ApplyFullOptions(key, 0, 256, false, 0, null, 1, 256, null));
        Assert.Equal(BadFormat, NativeInterop.ApplyByteQuad(key, Encoding.UTF8.GetBytes("not a request"), null, null, null));
        Assert.Equal(BadParameter, NativeInterop.ApplyByteQuad(key, null, null, null, null));
        Assert.Equal(0, NativeInterop.ApplyFullOptions(key, 0, 0, false, 0, null, 0, 0, null));
        // The request comes with the certificate read before 358 made a new one, and that pairing
        // is refused as not found.
        Assert.Equal(KeyNotFound, NativeInterop.ApplyByteQuad(key, request, stale, null, null));
        // A new key whose name is already in the folder is refused.
        Assert.Equal(KeyExists, NativeInterop.ExecuteWithContext(IntPtr.Zero, default(NativeInterop.ContextData), name, "pw", null, null, 0, 0, false, 0, null, 0, 0, null, default(NativeInterop.ContextData), name, "pw", null, ref none));
        IntPtr handle = IntPtr.Zero;
        string noName = null;
        Assert.Equal(KeyExists, NativeInterop.ExecuteHandleChain(IntPtr.Zero, default(NativeInterop.ContextData), name, "pw", false, 0, 0, 0, null, 0, 0, null, 0, null, ref handle, ref none, ref noName, ref none, ref noName, ref none, ref noName, ref none, ref noName));
        byte[] o1, o2, o3, o4;
        // name + "x" is not a key in the folder.
        Assert.Equal(KeyNotFound, NativeInterop.ExecuteMultiOutput(IntPtr.Zero, name + "x", Container(key, "pw", "old"), null, null, null, "old", "new", out o1, out o2, out o3, out o4));
        // Without any container there is nothing to convert.
        Assert.Equal(BadParameter, NativeInterop.ExecuteMultiOutput(IntPtr.Zero, name, null, null, null, null, "old", "new", out o1, out o2, out o3, out o4));
    }

    [Fact]
    public void CoupleStepsRefuseAChangedServerInfoTheOtherSidesHandleAndASecondRun() {
        string client, server;
        var clientKey = ReadNew("c", out client);
        var serverKey = ReadNew("s", out server);
        byte[] clientInfo, serverInfo, last, signature;
        IntPtr clientHandle, serverHandle;
        Assert.Equal(0, NativeInterop.SubmitHandle(clientKey, 0, out clientInfo, out clientHandle));
        // Mode 1 makes the server take a hash, as at 247 where a SHA-256 hash is passed; five
        // bytes are refused, while mode 0 at 378 takes the same bytes as data.
        Assert.Equal(BadParameter, NativeInterop.SubmitBytes(serverKey, 1, clientInfo, new byte[5], out serverInfo, out serverHandle));
        Assert.Equal(0, NativeInterop.SubmitBytes(serverKey, 0, clientInfo, new byte[5], out serverInfo, out serverHandle));
        // A server handle given to the client step is refused as the wrong handle.
        Assert.Equal(BadHandle, NativeInterop.PushBytes(serverHandle, serverInfo, out last));
        // One changed byte in the server info fails the client's check. It is flipped back at 382
        // so the same info then passes.
        serverInfo[20] ^= 1;
        Assert.Equal(BadSignature, NativeInterop.PushBytes(clientHandle, serverInfo, out last));
        serverInfo[20] ^= 1;
        Assert.Equal(0, NativeInterop.PushBytes(clientHandle, serverInfo, out last));
        // A client handle finishes only once; a second push is refused by state.
        Assert.Equal(BadState, NativeInterop.PushBytes(clientHandle, serverInfo, out signature));
        // The server's last step takes the client's last step output, not its first.
        Assert.Equal(BadFormat, NativeInterop.PullBytes(serverHandle, clientInfo, out signature));
        Assert.Equal(0, NativeInterop.PullBytes(serverHandle, last, out signature));
        NativeInterop.Close3(clientHandle);
        NativeInterop.Close3(serverHandle);
    }
}
