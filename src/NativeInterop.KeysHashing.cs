/*
 * Static wrappers that each forward one call to a method of the same class, such as
 * MakeNewCertificate, HashData, SignData or VerifyData, and check its integer result. Nearly every
 * wrapper passes a nonzero result to ThrowIfError and then returns it, so callers normally see 0.
 * The four HashDataWithParams readers ReadTextFrom, ReadBytesFrom, ReadBytesPair and ReadTextPair
 * return the code without that check. Many callees take an input as either a string or a byte
 * array and give an output as either a string or a byte array. Sibling wrappers pick one of each
 * by passing null in the unused input slot and a null local for the unused output. Handle-based
 * groups take an IntPtr handle, a few return a new IntPtr through out, and no wrapper reads or
 * writes any field.
 */
using System;

public sealed partial class NativeInterop
{
  public static int ExecuteBytes(byte[] data, string name, int mode, int kind, bool useFlag, int flags, string label, int first, int second, string path, string extra, out byte[] output)
  {
    // One ContextData built from two zeros and an empty string is passed in both context slots of
    // MakeNewCertificate, so the caller never supplies a context here; the two false arguments
    // accompany them.
    ContextData context = new ContextData(0, 0, string.Empty);
    // output is set to an empty array before it is handed over by ref, so the callee receives a
    // non-null buffer, and if it leaves the reference untouched the caller gets a zero-length
    // array.
    output = new byte[0];
    int result = MakeNewCertificate(false, context, data, name, mode, kind, useFlag, flags, label, first, second, path, false, context, extra, ref output);
    if (result != 0)
      ThrowIfError(result);
    // Returns 0 on success; a nonzero value reaches the caller only when ThrowIfError returns
    // normally for that code, and the same holds for every checked wrapper below.
    return result;
  }

  public static int ExecuteWithContext(IntPtr handle, ContextData context, string name, string password, byte[] data, string label, int mode, int kind, bool useFlag, int flags, string text, int first, int second, string path, ContextData secondContext, string option1, string option2, string option3, ref byte[] output)
  {
    // Unlike ExecuteBytes, the caller supplies both contexts and the output buffer; output goes by
    // ref as given, so whatever array the caller holds is passed in and may come back replaced.
    int result = CtxMakeNewNamedCertificate(handle, false, context, name, password, data, label, mode, kind, useFlag, flags, text, first, second, path, false, secondContext, option1, option2, option3, ref output);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ExecuteMultiOutput(IntPtr handle, string name, byte[] first, byte[] second, byte[] third, byte[] fourth, string label, string password, out byte[] output1, out byte[] output2, out byte[] output3, out byte[] output4)
  {
    // All four outputs are out parameters assigned by ConfigureBuffers, so unlike ExecuteBytes no
    // empty arrays are prepared beforehand.
    int result = ConfigureBuffers(handle, name, first, second, third, fourth, label, password, out output1, out output2, out output3, out output4);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ReleaseDefaultContext()
  {
    // ReleaseDefaultContext and ReleaseContext call SetKeyMediaPassword in the same shape and
    // differ only in the leading bool: true with a default ContextData here, false with the
    // caller's context in ReleaseContext.
    int result = SetKeyMediaPassword(true, default(ContextData));
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ReleaseContext(ContextData context)
  {
    int result = SetKeyMediaPassword(false, context);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ReleaseUnnamedContext()
  {
    // Passes true, a default ContextData and a null name; ReleaseNamedContext is the false form
    // that forwards a real context and name to ChangePrivateKeyPassword.
    int result = ChangePrivateKeyPassword(true, default(ContextData), null);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ReleaseNamedContext(ContextData context, string name)
  {
    int result = ChangePrivateKeyPassword(false, context, name);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ReadNamedBytes(byte[] data, string name, string password, out byte[] output)
  {
    // The byte input, name and password are forwarded unchanged; output is an out parameter, so no
    // empty array is prepared first.
    int result = ChangeSoftwarePrivateKeyPassword(data, name, password, out output);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ReleaseDefaultSession()
  {
    // Both contexts are default values here. The true flag tells BackupPrivateKey to use its
    // default instead of reading either argument.
    int result = BackupPrivateKey(true, default(ContextData), default(ContextData));
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ReleaseContextPair(ContextData first, ContextData second)
  {
    // The false form of the BackupPrivateKey call, forwarding both of the caller's contexts in the
    // order given, first then second.
    int result = BackupPrivateKey(false, first, second);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ReleaseDefaultHandle()
  {
    // Same true-with-default versus false-with-context split as the two SetKeyMediaPassword
    // wrappers, here for DestroyPrivateKey; ReleaseHandle is the false form.
    int result = DestroyPrivateKey(true, default(ContextData));
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ReleaseHandle(ContextData context)
  {
    int result = DestroyPrivateKey(false, context);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int FetchHandleBytes(ContextData context, out byte[] output)
  {
    // The three wrappers that fetch bytes call GetKeyInfo, GetKeyInfoBinary and GetKeyInfoFile:
    // one takes a context, one a byte array plus password, and one a string plus password.
    int result = GetKeyInfo(context, out output);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int FetchNamedBytes(byte[] data, string password, out byte[] output)
  {
    int result = GetKeyInfoBinary(data, password, out output);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int FetchTextBytes(string text, string password, out byte[] output)
  {
    int result = GetKeyInfoFile(text, password, out output);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ReadIndexedText(byte[] data, int index, out string text)
  {
    // ReadIndexedText and ReadIndexedString take the same index but different sources: a byte
    // array for EnumJKSPrivateKeys and a string for EnumJKSPrivateKeysFile. No bound is applied to
    // index here.
    int result = EnumJKSPrivateKeys(data, index, out text);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ReadIndexedString(string value, int index, out string text)
  {
    int result = EnumJKSPrivateKeysFile(value, index, out text);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int FetchByteArrays(byte[] data, string password, out byte[] output, out byte[][] items)
  {
    // Both outputs are out parameters, a single byte array and a jagged array of byte arrays, each
    // set by GetJKSPrivateKey; FetchStringArrays is the twin with a string source.
    int result = GetJKSPrivateKey(data, password, out output, out items);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int FetchStringArrays(string text, string password, out byte[] output, out byte[][] items)
  {
    int result = GetJKSPrivateKeyFile(text, password, out output, out items);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int FetchInfo(ContextData context, out InfoBlock info)
  {
    // info is an out InfoBlock taken straight from GetKeyMediaDeviceInfo; the wrapper adds nothing
    // beyond the result check.
    int result = GetKeyMediaDeviceInfo(context, out info);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int FetchBlockWithSize(IntPtr handle, int index, int size, out DetailedRecord record, out byte[] output)
  {
    // FetchBlockWithSize passes an extra size after the index. FetchBlockPair calls
    // CtxEnumOwnCertificates with only the index, and both return a DetailedRecord and a byte
    // array through out.
    int result = CtxGetOwnCertificate(handle, index, size, out record, out output);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int FetchBlockPair(IntPtr handle, int index, out DetailedRecord record, out byte[] output)
  {
    int result = CtxEnumOwnCertificates(handle, index, out record, out output);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int FetchItem(IntPtr handle, int index, out ArgumentList item)
  {
    int result = CtxEnumPrivateKeyInfo(handle, index, out item);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int FetchNamedPayload(IntPtr handle, string name, string value, out byte[] output)
  {
    // FetchNamedPayload and SetNamedPair call the two CtxExportPrivateKeyContainer forms. This one
    // returns bytes through out, while SetNamedPair passes a second string instead and gets no
    // output.
    int result = CtxExportPrivateKeyContainer(handle, name, value, out output);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int FetchFlaggedPayload(IntPtr handle, string name, bool enabled, bool[] flags, string[] values, out byte[] output)
  {
    // flags and values are forwarded as given, with no length or null check here; SetFlaggedValue
    // uses the same argument shape but ends with a string instead of an out buffer.
    int result = CtxExportPrivateKeyPFXContainer(handle, name, enabled, flags, values, out output);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int SetNamedPair(IntPtr handle, string name, string first, string second)
  {
    int result = CtxExportPrivateKeyContainerFile(handle, name, first, second);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int SetFlaggedValue(IntPtr handle, string name, bool enabled, bool[] flags, string[] values, string value)
  {
    int result = CtxExportPrivateKeyPFXContainerFile(handle, name, enabled, flags, values, value);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int FetchNamedBlock(IntPtr handle, string name, out DetailedRecord record, out byte[] output)
  {
    int result = CtxGetCertificateFromPrivateKey(handle, name, out record, out output);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ApplyIntPair2(int first, int second)
  {
    // ApplyIntPair2 takes no handle, while ApplyIndexed passes the same two integers to
    // CtxChangeOwnCertificatesStatus along with a handle.
    int result = ChangeOwnCertificatesStatus(first, second);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ApplyIndexed(IntPtr handle, int first, int second)
  {
    int result = CtxChangeOwnCertificatesStatus(handle, first, second);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int TryFetchFlag(IntPtr handle, ContextData context, string name, string password, out bool flag)
  {
    // The flag comes back through out while the method still returns the result code, unlike
    // TestBytesFlag, which returns the flag itself.
    int result = CtxIsNamedPrivateKeyExists(handle, context, name, password, out flag);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ApplyFullOptions(IntPtr handle, int mode, int kind, bool useFlag, int flags, string label, int first, int second, string path)
  {
    // The arguments from mode through path match the same-named parameters of ExecuteBytes, here
    // sent to CtxMakeNewOwnCertificate with a handle and with no context or output.
    int result = CtxMakeNewOwnCertificate(handle, mode, kind, useFlag, flags, label, first, second, path);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ApplyByteQuad(IntPtr handle, byte[] first, byte[] second, byte[] third, byte[] fourth)
  {
    // The four byte arrays are forwarded in the caller's order, with no null or length check here.
    int result = CtxMakeNewOwnCertificateWithCR(handle, first, second, third, fourth);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ExecuteRefSet(IntPtr handle, ContextData context, string name, string password, int mode, int kind, int flags, string label, int first, int second, string path, ref byte[] output1, ref string text1, ref byte[] output2, ref string text2, ref byte[] output3, ref string text3)
  {
    // The non-option form of CtxGenerateNamedPrivateKeyEx. It passes false with a default DataBlock and a
    // null option, so the call ignores both. ExecuteWithOptions differs only in passing true
    // together with the caller's block and option.
    int result = CtxGenerateNamedPrivateKeyEx(handle, context, name, password, mode, kind, flags, label, first, second, path, false, default(DataBlock), null, ref output1, ref text1, ref output2, ref text2, ref output3, ref text3);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ExecuteWithOptions(IntPtr handle, ContextData context, string name, string password, int mode, int kind, int flags, string label, int first, int second, string path, DataBlock block, string option, ref byte[] output1, ref string text1, ref byte[] output2, ref string text2, ref byte[] output3, ref string text3)
  {
    // The three byte and string output pairs are passed by ref as given, so any values the caller
    // set beforehand reach the callee and may be replaced.
    int result = CtxGenerateNamedPrivateKeyEx(handle, context, name, password, mode, kind, flags, label, first, second, path, true, block, option, ref output1, ref text1, ref output2, ref text2, ref output3, ref text3);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ExecuteHandleChain(IntPtr handle, ContextData context, string name, string password, bool useFlag, int mode, int kind, int flags, string label, int first, int second, string path, int count, string extra, ref IntPtr outputHandle, ref byte[] output1, ref string text1, ref byte[] output2, ref string text2, ref byte[] output3, ref string text3, ref byte[] output4, ref string text4)
  {
    // Mirrors ExecuteRefSet for CtxGenerateNamedPrivateKey2Ex: false, a default DataBlock and a
    // null option go in the option slots, and the call adds useFlag, count, extra, an output
    // handle and a fourth byte and string pair.
    int result = CtxGenerateNamedPrivateKey2Ex(handle, context, name, password, useFlag, mode, kind, flags, label, first, second, path, count, extra, false, default(DataBlock), null, ref outputHandle, ref output1, ref text1, ref output2, ref text2, ref output3, ref text3, ref output4, ref text4);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ExecuteHandleChainWithOptions(IntPtr handle, ContextData context, string name, string password, bool useFlag, int mode, int kind, int flags, string label, int first, int second, string path, int count, string extra, DataBlock block, string option, ref IntPtr outputHandle, ref byte[] output1, ref string text1, ref byte[] output2, ref string text2, ref byte[] output3, ref string text3, ref byte[] output4, ref string text4)
  {
    // The option-carrying form of ExecuteHandleChain; outputHandle is ref, so its incoming value
    // is passed to the callee rather than being freshly assigned.
    int result = CtxGenerateNamedPrivateKey2Ex(handle, context, name, password, useFlag, mode, kind, flags, label, first, second, path, count, extra, true, block, option, ref outputHandle, ref output1, ref text1, ref output2, ref text2, ref output3, ref text3, ref output4, ref text4);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int FetchRawBytes(IntPtr handle, out byte[] output)
  {
    int result = CtxGetPrivateKeyInfo(handle, out output);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int FetchHandle(IntPtr handle, ContextData context, out IntPtr output)
  {
    // output is an out IntPtr produced by CtxOpenPrivateKey from the given handle and context.
    int result = CtxOpenPrivateKey(handle, context, out output);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ApplyNamedBytes(IntPtr handle, string name, string value, byte[] data)
  {
    int result = CtxPrepareNamedPrivateKey(handle, name, value, data);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int FetchHandleAndSession(IntPtr handle, ContextData context, string name, string password, out IntPtr output, out ContextHandle session)
  {
    // Two results come back through out: an IntPtr and a ContextHandle session, both from
    // CtxReadNamedPrivateKey.
    int result = CtxReadNamedPrivateKey(handle, context, name, password, out output, out session);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ApplyContextPair(IntPtr handle, ContextData context, string name, string password)
  {
    // ApplyContextPair, ApplyContextTriple, FetchContextPayload and FetchContextText all lead with
    // a handle and a context; this one adds a name and a password.
    int result = CtxDestroyNamedPrivateKey(handle, context, name, password);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ApplyContextTriple(IntPtr handle, ContextData context, string name, string password, string value)
  {
    // value is passed after password, as the fifth argument to CtxChangeNamedPrivateKeyPassword.
    int result = CtxChangeNamedPrivateKeyPassword(handle, context, name, password, value);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int FetchContextPayload(IntPtr handle, ContextData context, string name, string password, out byte[] output)
  {
    int result = CtxGetNamedPrivateKeyInfo(handle, context, name, password, out output);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int FetchContextText(IntPtr handle, ContextData context, int index, out string text)
  {
    int result = CtxEnumNamedPrivateKeys(handle, context, index, out text);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ReadStringValue(string name, out string value)
  {
    // HashData takes a string input or a byte input, and a string output or a byte
    // output. This wrapper sets name in and string out. The unused byte buffer is null so the call
    // can tell which output is wanted.
    byte[] unused = null;
    // value starts as string.Empty and, being passed by ref, ends up as whatever HashData leaves
    // in it.
    value = string.Empty;
    int result = HashData(name, null, ref value, ref unused);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ReadStringBytes(string text, out byte[] data)
  {
    // Same HashData call with the output slots swapped: the string slot gets a null local, and
    // data, set to an empty array first, takes the result.
    string unused = null;
    data = new byte[0];
    int result = HashData(text, null, ref unused, ref data);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ReadBytesValue(byte[] input, out byte[] output)
  {
    string unused = null;
    output = new byte[0];
    // The byte-input forms pass null for the string input; together with ReadBytesText this covers
    // all four input and output pairings of HashData.
    int result = HashData(null, input, ref unused, ref output);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ReadBytesText(byte[] input, out string text)
  {
    byte[] unused = null;
    text = string.Empty;
    int result = HashData(null, input, ref text, ref unused);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ApplyString(string text)
  {
    // ApplyString and ApplyBytes feed HashDataContinue one input at a time, string or bytes, with
    // the other slot null; neither takes a handle, unlike ApplyHandleBytes.
    int result = HashDataContinue(text, null);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ApplyBytes(byte[] data)
  {
    int result = HashDataContinue(null, data);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ReadEmptyText(out string text)
  {
    byte[] unused = null;
    text = string.Empty;
    // HashDataEnd takes no input, only the paired string and byte outputs, so the wrapper picks
    // the string form by nulling the byte slot.
    int result = HashDataEnd(ref text, ref unused);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ReadEmptyBytes(out byte[] data)
  {
    string unused = null;
    data = new byte[0];
    int result = HashDataEnd(ref unused, ref data);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ReadStringOut(string name, out string text)
  {
    byte[] unused = null;
    text = string.Empty;
    // HashFile takes one string input plus the same paired outputs; ReadStringBytesOut is the twin
    // with a byte output.
    int result = HashFile(name, ref text, ref unused);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ReadStringBytesOut(string name, out byte[] data)
  {
    string unused = null;
    data = new byte[0];
    int result = HashFile(name, ref unused, ref data);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ApplyRefPair(byte[] data, string name, byte[] extra, ref string text, ref byte[] output)
  {
    // Unlike its siblings, text and output come in by ref from the caller and are not reset, so
    // both may carry values into HashDataWithParams and either may be replaced.
    int result = HashDataWithParams(data, name, extra, ref text, ref output);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ReadTextFrom(byte[] data, string name, out string text)
  {
    byte[] unused = null;
    text = string.Empty;
    // Returns the HashDataWithParams code directly with no ThrowIfError call, so a nonzero code
    // reaches the caller as a return value; the same holds for the next three wrappers.
    return HashDataWithParams(data, name, null, ref text, ref unused);
  }

  public static int ReadBytesFrom(byte[] data, string name, out byte[] output)
  {
    string unused = null;
    output = new byte[0];
    return HashDataWithParams(data, name, null, ref unused, ref output);
  }

  public static int ReadBytesPair(byte[] first, byte[] second, out byte[] output)
  {
    string unused = null;
    output = new byte[0];
    // Here the second array goes in the third slot, where ApplyRefPair puts extra, and the name
    // slot is null; ReadTextPair is the twin with a string output.
    return HashDataWithParams(first, null, second, ref unused, ref output);
  }

  public static int ReadTextPair(byte[] first, byte[] second, out string text)
  {
    byte[] unused = null;
    text = string.Empty;
    return HashDataWithParams(first, null, second, ref text, ref unused);
  }

  public static int ApplyBytesAlone(byte[] data)
  {
    // A single byte array goes to HashDataBeginWithParams and no handle comes back, unlike
    // ReadHandleFromBytes.
    int result = HashDataBeginWithParams(data);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int UpdateText(byte[] data, string name, ref string text)
  {
    byte[] unused = null;
    // text is a ref parameter but is overwritten with string.Empty here, so the caller's incoming
    // value never reaches HashFileWithParams; only the result comes back.
    text = string.Empty;
    int result = HashFileWithParams(data, name, ref text, ref unused);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int UpdateBytes(byte[] data, string name, ref byte[] output)
  {
    string unused = null;
    // The same reset applies to output: whatever array the caller passed is replaced by an empty
    // one before the call.
    output = new byte[0];
    int result = HashFileWithParams(data, name, ref unused, ref output);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ReadHandleFromBytes(byte[] data, out IntPtr handle)
  {
    // handle is an out IntPtr created by HashDataBeginWithParamsCtx; ApplyHandleBytes,
    // ApplyHandleText, ReadHandleBytes and ReadHandleText each take an IntPtr handle.
    int result = HashDataBeginWithParamsCtx(data, out handle);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ApplyHandleBytes(ref IntPtr handle, byte[] data)
  {
    // handle goes by ref, so afterwards the caller's variable holds whatever HashDataContinueCtx
    // left there, and later calls receive that value only if the caller reuses the variable.
    int result = HashDataContinueCtx(ref handle, data, null);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ApplyHandleText(ref IntPtr handle, string text)
  {
    // In HashDataContinueCtx the byte slot comes before the text slot, the reverse of
    // HashDataContinue, so the null is the second argument here.
    int result = HashDataContinueCtx(ref handle, null, text);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ReadHandleBytes(IntPtr handle, out byte[] data)
  {
    string unused = null;
    data = new byte[0];
    // HashDataEndCtx takes the handle by value, unlike the continue step, and returns through the
    // paired string and byte outputs.
    int result = HashDataEndCtx(handle, ref unused, ref data);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ReadHandleText(IntPtr handle, out string text)
  {
    byte[] unused = null;
    text = string.Empty;
    int result = HashDataEndCtx(handle, ref text, ref unused);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ReadBlockText(IntPtr handle, int index, byte[] data, string name, out string text)
  {
    // text is set to null rather than string.Empty, which differs from the HashData wrappers
    // above.
    text = null;
    byte[] bytes;
    // This is a two-step read: raw bytes are fetched first, then Base64Encode turns them into Base64
    // text. Both steps must succeed for text to be set.
    int result = CtxHashData(handle, index, data, name, null, out bytes);
    if (result != 0)
    {
      // The return after ThrowIfError only takes effect if ThrowIfError does not throw for this
      // code. In that case Base64Encode is skipped and text stays null.
      ThrowIfError(result);
      return result;
    }
    // Reached only when CtxHashData returned 0, so bytes holds its out result; a failure here
    // leaves result as the code from Base64Encode.
    result = Base64Encode(bytes, out text);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ReadBlockBytes(IntPtr handle, int index, byte[] data, string name, out byte[] output)
  {
    // The name slot carries the string and the extra-buffer slot is null; ReadBlockByBytes swaps
    // this, passing null for name and the caller's extra array.
    int result = CtxHashData(handle, index, data, name, null, out output);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ReadBlockByBytes(IntPtr handle, int index, byte[] data, byte[] extra, out byte[] output)
  {
    int result = CtxHashData(handle, index, data, null, extra, out output);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ReadBlockTextByBytes(IntPtr handle, int index, byte[] data, byte[] extra, out string text)
  {
    text = null;
    byte[] bytes;
    // The byte-argument form of ReadBlockText: name is null and extra is passed, then the same
    // Base64Encode step follows on success.
    int result = CtxHashData(handle, index, data, null, extra, out bytes);
    if (result != 0)
    {
      ThrowIfError(result);
      return result;
    }
    result = Base64Encode(bytes, out text);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ReadBlockTextByName(IntPtr handle, int index, byte[] data, string name, out string text)
  {
    text = null;
    byte[] bytes;
    // Same two-step pattern as ReadBlockText, but the first step uses
    // CtxHashFile, which takes no extra buffer.
    int result = CtxHashFile(handle, index, data, name, out bytes);
    if (result != 0)
    {
      ThrowIfError(result);
      return result;
    }
    result = Base64Encode(bytes, out text);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ReadBlockBytesChecked(IntPtr handle, int index, byte[] data, string name, out byte[] output)
  {
    // The bytes from CtxHashFile go straight to the caller, without the Base64Encode step of
    // ReadBlockTextByName.
    int result = CtxHashFile(handle, index, data, name, out output);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ReadBlockHandle(IntPtr handle, int index, byte[] data, out IntPtr output)
  {
    // Produces an out IntPtr from a handle, an index and data; ApplyHandleName, ApplyHandleData
    // and the two ReadHandle chain wrappers take an IntPtr handle by value.
    int result = CtxHashDataBegin(handle, index, data, out output);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ApplyHandleName(IntPtr handle, string name)
  {
    // Unlike ApplyHandleText, the handle is passed by value, and the string slot comes before the
    // byte slot in CtxHashDataContinue.
    int result = CtxHashDataContinue(handle, name, null);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ApplyHandleData(IntPtr handle, byte[] data)
  {
    int result = CtxHashDataContinue(handle, null, data);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ReadHandleTextChain(IntPtr handle, out string text)
  {
    text = null;
    byte[] bytes;
    // CtxHashDataEnd gives bytes through out; on 0 they go to Base64Encode, otherwise text stays
    // null as in ReadBlockText.
    int result = CtxHashDataEnd(handle, out bytes);
    if (result != 0)
    {
      ThrowIfError(result);
      return result;
    }
    result = Base64Encode(bytes, out text);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ReadHandleBytesChain(IntPtr handle, out byte[] output)
  {
    int result = CtxHashDataEnd(handle, out output);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static void CloseHandle(IntPtr handle)
  {
    // Returns void, so a nonzero code from CtxFreeHash is seen by the caller only through
    // ThrowIfError.
    int result = CtxFreeHash(handle);
    if (result != 0)
      ThrowIfError(result);
  }

  public static void CloseStream(NativeResult stream)
  {
    // Despite its name, CloseStream calls ShowSignInfo with the stream by value; CloseStreamRef
    // and CloseStreamPair call ReleaseSignInfo by ref instead.
    int result = ShowSignInfo(stream);
    if (result != 0)
      ThrowIfError(result);
  }

  public static void CloseStreamRef(ref NativeResult stream)
  {
    // IntPtr.Zero is passed as the handle when none is given. CloseStreamPair passes the caller's
    // handle to the same ReleaseSignInfo call.
    int result = ReleaseSignInfo(ref stream, IntPtr.Zero);
    if (result != 0)
      ThrowIfError(result);
  }

  public static void CloseStreamPair(IntPtr handle, ref NativeResult stream)
  {
    int result = ReleaseSignInfo(ref stream, handle);
    if (result != 0)
      ThrowIfError(result);
  }

  public static bool TestBytesFlag(byte[] data)
  {
    bool flag;
    // The flag is returned instead of the result code.
    int result = IsSignedData(data, out flag);
    if (result != 0)
      ThrowIfError(result);
    return flag;
  }

  public static bool TestTextFlag(string text)
  {
    bool flag;
    // If IsSignedFile returns nonzero and ThrowIfError does not throw, the flag is still returned
    // and the code itself does not reach the caller.
    int result = IsSignedFile(text, out flag);
    if (result != 0)
      ThrowIfError(result);
    return flag;
  }

  public static int ReadIntFromText(int code, string text, out int value)
  {
    // GetSignType takes text or data. Exactly one is passed and the other is null, as in
    // ReadIntFromBytes.
    int result = GetSignType(code, text, null, out value);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ReadIntFromBytes(int code, byte[] data, out int value)
  {
    int result = GetSignType(code, null, data, out value);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ReadIntWithText(int code, string text, out int value)
  {
    // GetFileSignType takes only the code and the text, with no byte slot, unlike GetSignType in
    // the two wrappers above.
    int result = GetFileSignType(code, text, out value);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ReadIntFromString(string text, out int value)
  {
    // GetSignsCount has no code argument; the string or byte input is chosen the same way as for
    // GetSignType, with the other slot null.
    int result = GetSignsCount(text, null, out value);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ReadIntFromBytesOnly(byte[] data, out int value)
  {
    int result = GetSignsCount(null, data, out value);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ReadTextFromInt(int code, string text, out string output)
  {
    byte[] unused = null;
    output = string.Empty;
    // GetSigner combines the code with the pattern of one input and one output; ReadBytesFromInt
    // fills the byte slots instead.
    int result = GetSigner(code, text, null, ref output, ref unused);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ReadBytesFromInt(int code, byte[] data, out byte[] output)
  {
    string unused = null;
    output = new byte[0];
    int result = GetSigner(code, null, data, ref unused, ref output);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ApplyIntBlock(int code, string text, byte[] data, out DetailedRecord record, ref byte[] output)
  {
    // ApplyIntBlock may pass both text and data, since neither is nulled here, while
    // ApplyIntBlockRef and ApplyIntBlockBytes each pass only one; output stays ref and is not
    // reset.
    int result = GetSignerInfo(code, text, data, out record, ref output);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ApplyIntBlockRef(int code, string text, out DetailedRecord record, ref byte[] output)
  {
    int result = GetSignerInfo(code, text, null, out record, ref output);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ApplyIntBlockBytes(int code, byte[] data, out DetailedRecord record, ref byte[] output)
  {
    int result = GetSignerInfo(code, null, data, out record, ref output);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ReadIntBlockPair(int code, string text, out DetailedRecord record, out byte[] output)
  {
    // GetCertificateFromSignedData gets text with a null byte slot; ReadIntBlockBytes is the byte
    // form, and both return record and output through out.
    int result = GetCertificateFromSignedData(code, text, null, out record, out output);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ReadIntBlockBytes(int code, byte[] data, out DetailedRecord record, out byte[] output)
  {
    int result = GetCertificateFromSignedData(code, null, data, out record, out output);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ReadIntValue(int code, string text, byte[] data, out Descriptor descriptor)
  {
    // Like ApplyIntBlock, this passes both text and data as given; the Simple and Bytes variants
    // below null one of them.
    int result = GetSignTimeInfo(code, text, data, out descriptor);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ReadIntValueSimple(int code, string text, out Descriptor descriptor)
  {
    int result = GetSignTimeInfo(code, text, null, out descriptor);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ReadIntValueBytes(int code, byte[] data, out Descriptor descriptor)
  {
    int result = GetSignTimeInfo(code, null, data, out descriptor);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ReadIntFromTextOut(string text, out int value)
  {
    // The file-based count reads from text alone and takes no code argument, unlike the file-based
    // signer wrappers that follow.
    int result = GetFileSignsCount(text, out value);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ReadIntText(int code, string text, out string output)
  {
    byte[] unused = null;
    output = string.Empty;
    // GetFileSigner pairs a code and one string input with the usual string and byte outputs;
    // ReadIntBytes selects the byte output.
    int result = GetFileSigner(code, text, ref output, ref unused);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ReadIntBytes(int code, string text, out byte[] output)
  {
    string unused = null;
    output = new byte[0];
    int result = GetFileSigner(code, text, ref unused, ref output);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ReadIntBlockRef(int code, string text, out DetailedRecord record, ref byte[] output)
  {
    // record is out while output is ref, so the caller's current buffer goes in unchanged.
    int result = GetFileSignerInfo(code, text, out record, ref output);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ReadIntValueOnly(int code, string text, out Descriptor descriptor)
  {
    int result = GetFileSignTimeInfo(code, text, out descriptor);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ReadIntTextBlock(int code, string text, out string output)
  {
    byte[] unused = null;
    output = string.Empty;
    // GetDataHashFromSignedData takes text or data. Here text pairs with a string result, and
    // ReadIntBytesBlock pairs data with a byte result, so neither mixed pairing is offered.
    int result = GetDataHashFromSignedData(code, text, null, ref output, ref unused);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ReadIntBytesBlock(int code, byte[] data, out byte[] output)
  {
    string unused = null;
    output = new byte[0];
    int result = GetDataHashFromSignedData(code, null, data, ref unused, ref output);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ReadIntTextRef(int code, string text, out string output)
  {
    byte[] unused = null;
    output = string.Empty;
    // The file form offers both outputs for the same text input: a string here and bytes in
    // ReadIntBytesRef.
    int result = GetDataHashFromSignedFile(code, text, ref output, ref unused);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ReadIntBytesRef(int code, string text, out byte[] output)
  {
    string unused = null;
    output = new byte[0];
    int result = GetDataHashFromSignedFile(code, text, ref unused, ref output);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ReadTextBlock(string text, out string output)
  {
    byte[] unused = null;
    output = string.Empty;
    // SignData follows the same one-input, one-output null convention. These four
    // wrappers cover every in/out combination of string and bytes.
    int result = SignData(text, null, ref output, ref unused);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ReadTextBytesBlock(string text, out byte[] output)
  {
    string unused = null;
    output = new byte[0];
    int result = SignData(text, null, ref unused, ref output);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ReadBytesBlock(byte[] data, out byte[] output)
  {
    string unused = null;
    output = new byte[0];
    int result = SignData(null, data, ref unused, ref output);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ReadBytesTextBlock(byte[] data, out string output)
  {
    byte[] unused = null;
    output = string.Empty;
    int result = SignData(null, data, ref output, ref unused);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int OpenStreamNamed(string key, string text, out NativeResult stream)
  {
    // VerifyData takes the key as a string or as bytes, and the data as text or as
    // bytes. Each OpenStream overload sets one of each and nulls the other.
    int result = VerifyData(key, null, text, null, out stream);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int OpenStreamBytes(string key, byte[] data, out NativeResult stream)
  {
    // The text slot is null and the bytes are used, while the key stays a string.
    int result = VerifyData(key, null, null, data, out stream);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int OpenStreamBytePair(byte[] key, byte[] data, out NativeResult stream)
  {
    int result = VerifyData(null, key, null, data, out stream);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int OpenStreamByteText(byte[] key, string text, out NativeResult stream)
  {
    int result = VerifyData(null, key, text, null, out stream);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int OpenStreamFlags(string key, int code, string text, string label, bool first, bool second, out NativeResult stream)
  {
    // VerifyDataOnTimeEx adds code, label and two bools to the VerifyData layout; the four Flags
    // overloads choose their key and data slots the same way.
    int result = VerifyDataOnTimeEx(key, null, code, text, null, label, first, second, out stream);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int OpenStreamBytesFlags(string key, int code, byte[] data, string label, bool first, bool second, out NativeResult stream)
  {
    int result = VerifyDataOnTimeEx(key, null, code, null, data, label, first, second, out stream);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int OpenStreamBytePairFlags(byte[] key, int code, byte[] data, string label, bool first, bool second, out NativeResult stream)
  {
    int result = VerifyDataOnTimeEx(null, key, code, null, data, label, first, second, out stream);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int OpenStreamByteTextFlags(byte[] key, int code, string text, string label, bool first, bool second, out NativeResult stream)
  {
    int result = VerifyDataOnTimeEx(null, key, code, text, null, label, first, second, out stream);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int OpenStreamWithData(string key, int code, string text, string label, bool first, bool second, byte[] extra, bool useExtra, out NativeResult stream)
  {
    // VerifyDataWithParams extends that layout with extra and useExtra, both forwarded as given;
    // nothing here ties useExtra to whether extra is null.
    int result = VerifyDataWithParams(key, null, code, text, null, label, first, second, extra, useExtra, out stream);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int OpenStreamBytesWithData(string key, int code, byte[] data, string label, bool first, bool second, byte[] extra, bool useExtra, out NativeResult stream)
  {
    int result = VerifyDataWithParams(key, null, code, null, data, label, first, second, extra, useExtra, out stream);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int OpenStreamBytePairWithData(byte[] key, int code, byte[] data, string label, bool first, bool second, byte[] extra, bool useExtra, out NativeResult stream)
  {
    int result = VerifyDataWithParams(null, key, code, null, data, label, first, second, extra, useExtra, out stream);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int OpenStreamByteTextWithData(byte[] key, int code, string text, string label, bool first, bool second, byte[] extra, bool useExtra, out NativeResult stream)
  {
    int result = VerifyDataWithParams(null, key, code, text, null, label, first, second, extra, useExtra, out stream);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ReadTextRaw(string text)
  {
    // SignDataContinue takes a string or bytes with the other slot null; ReadTextRaw and
    // ReadBytesRaw return only the code, with no data.
    int result = SignDataContinue(text, null);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ReadBytesRaw(byte[] data)
  {
    int result = SignDataContinue(null, data);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ReadOutText(out string text)
  {
    byte[] unused = null;
    text = string.Empty;
    // SignDataEnd, like HashDataEnd, has no input and returns through the paired outputs; text is
    // the chosen output here.
    int result = SignDataEnd(ref text, ref unused);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ReadOutBytes(out byte[] data)
  {
    string unused = null;
    data = new byte[0];
    int result = SignDataEnd(ref unused, ref data);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ApplyTextOnly(string text)
  {
    // VerifyDataBegin, VerifyDataOnTimeBeginEx and VerifyDataContinue each take text or data and
    // return only the code; ReleaseStreamOut is the one wrapper in this group that gets a
    // NativeResult back.
    int result = VerifyDataBegin(text, null);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ApplyBytesOnly(byte[] data)
  {
    int result = VerifyDataBegin(null, data);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ApplyIntTextFlags(int code, string text, string label, bool first, bool second)
  {
    // The OnTime begin form takes code, label and two bools with text or data, the same arguments
    // as OpenStreamFlags without the key and the stream.
    int result = VerifyDataOnTimeBeginEx(code, text, null, label, first, second);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ApplyIntBytesFlags(int code, byte[] data, string label, bool first, bool second)
  {
    int result = VerifyDataOnTimeBeginEx(code, null, data, label, first, second);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ApplyTextMode(string text)
  {
    int result = VerifyDataContinue(text, null);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ApplyBytesMode(byte[] data)
  {
    int result = VerifyDataContinue(null, data);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ReleaseStreamOut(out NativeResult stream)
  {
    // VerifyDataEnd produces the stream through out. On a nonzero code, ThrowIfError runs before
    // the stream is used.
    int result = VerifyDataEnd(out stream);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }

  public static int ApplyNamedFlag(string name, string value, bool flag)
  {
    // SignFile receives name, value and flag as given, and only the code comes back.
    int result = SignFile(name, value, flag);
    if (result != 0)
      ThrowIfError(result);
    return result;
  }
}
