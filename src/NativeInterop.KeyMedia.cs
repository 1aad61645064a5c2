/*
 * Wraps one native library's calls for key media, private keys, certificates and timestamp checks
 * in private static methods that return an int status instead of throwing. Each method copies its
 * managed arguments into NativeBuffer instances and passes their addresses, and where needed their
 * lengths or length slots, to the matching native routine. Outputs are copied back into managed
 * values only when the routine returns zero. A NativeException becomes its own ErrorCode and any
 * other caught exception becomes 65535, so callers see a single code space. Optional inputs go as
 * empty buffers rather than being left out, which keeps each native argument list fixed. Info
 * structures the library fills are released in finally through FreeCRInfo or FreeCertOwnerInfo,
 * with IntPtr.Zero or the context that made them.
 */
using System;
using System.Runtime.InteropServices;

public sealed partial class NativeInterop
{
    /// <summary>
    /// Reads info from a blob into a library-allocated structure whose pointer lands in
    /// pointerBuffer. Every wrapper here returns the library code, the code carried by a
    /// NativeException, or 65535 for any other exception.
    /// </summary>
    private static int GetCRInfo(byte[] data, out CodeInfo info)
    {
        // Both locals start null so the finally block can tell which buffers exist when a
        // constructor throws. If dataBuffer's constructor throws, pointerBuffer is still null when
        // FreeCRInfo is called.
        NativeBuffer dataBuffer = null;
        NativeBuffer pointerBuffer = null;
        // info is an out parameter and must be set before any exit. default(CodeInfo) is what
        // callers get with every non-zero result.
        info = default(CodeInfo);
        int result;
        try
        {
            dataBuffer = new NativeBuffer(data);
            // The slot is sized with Marshal.SizeOf(typeof(IntPtr)), so it is 4 bytes in a 32-bit
            // process and 8 in a 64-bit one, matching the pointer the library writes into it.
            pointerBuffer = new NativeBuffer(Marshal.SizeOf(typeof(IntPtr)));
            // Clears the pointer slot before the call so the read on success starts from a known
            // value.
            Marshal.WriteIntPtr(pointerBuffer.Address(), IntPtr.Zero);
            // The library gets the address of the pointer slot, not its contents, together with
            // the data address and length. The structure it allocates is reachable only through
            // that slot.
            int error = EUGetCRInfo(dataBuffer.Address(), dataBuffer.Length(), pointerBuffer.Address());
            // A non-zero library code is returned unchanged. For example, a code of 5 gives a
            // result of 5, and info stays default(CodeInfo).
            if (error != 0)
            {
                result = error;
            }
            else
            {
                // CodeInfo receives the original data alongside the native pointer.
                info = new CodeInfo(pointerBuffer.ReadPointer(false), data);
                result = 0;
            }
        }
        catch (NativeException ex)
        {
            // A NativeException thrown anywhere in the try block reports its own code, so it is
            // not folded into the generic value below.
            result = ex.ErrorCode();
        }
        catch (Exception)
        {
            // Any other exception, including one from a NativeBuffer constructor, ends as 65535
            // and its details are dropped. Callers cannot tell these cases apart.
            result = 65535;
        }
        finally
        {
            // dataBuffer is disposed only if its constructor finished. Null here means the throw
            // happened before it existed.
            if (dataBuffer != null)
            {
                dataBuffer.Dispose();
            }
            // Always runs, even on failure, so that whatever the library put in pointerBuffer is
            // released along with the buffer.
            FreeCRInfo(pointerBuffer, IntPtr.Zero);
        }
        // Every path, whether success, library error or exception, reaches this single return, so
        // the cleanup in finally has already run.
        return result;
    }

    /// <summary>
    /// Context-scoped form of GetCRInfo. Result handling is the same; the info is freed through the
    /// context that made it.
    /// </summary>
    private static int CtxGetCRInfo(IntPtr context, byte[] data, out CodeInfo info)
    {
        NativeBuffer dataBuffer = null;
        NativeBuffer pointerBuffer = null;
        info = default(CodeInfo);
        int result;
        try
        {
            // The data and pointer-slot setup matches GetCRInfo step for step, including clearing
            // the slot before the call.
            dataBuffer = new NativeBuffer(data);
            pointerBuffer = new NativeBuffer(Marshal.SizeOf(typeof(IntPtr)));
            Marshal.WriteIntPtr(pointerBuffer.Address(), IntPtr.Zero);
            // Same call shape as EUGetCRInfo with the context handle in front. context is
            // forwarded as is and is not checked here.
            int error = EUCtxGetCRInfo(context, dataBuffer.Address(), dataBuffer.Length(), pointerBuffer.Address());
            if (error != 0)
            {
                result = error;
            }
            else
            {
                // On success info pairs the pointer the library wrote with the caller's own data
                // array, as in GetCRInfo.
                info = new CodeInfo(pointerBuffer.ReadPointer(false), data);
                result = 0;
            }
        }
        catch (NativeException ex)
        {
            // The exception mapping matches GetCRInfo: the NativeException code first, then 65535
            // for anything else.
            result = ex.ErrorCode();
        }
        catch (Exception)
        {
            result = 65535;
        }
        finally
        {
            if (dataBuffer != null)
            {
                dataBuffer.Dispose();
            }
            // The context handle goes to FreeCRInfo where GetCRInfo passes IntPtr.Zero, so the
            // structure is released through the same context that allocated it.
            FreeCRInfo(pointerBuffer, context);
        }
        return result;
    }

    /// <summary>
    /// Gets the certificate chain of the certificate in data as an array of encoded certificates.
    /// The registration holds the library's item, length and count slots and its free routine.
    /// </summary>
    private static int GetCertificateChain(byte[] data, out byte[][] items)
    {
        NativeBuffer dataBuffer = null;
        // The registration starts null so finally can skip disposing it if dataBuffer's
        // constructor throws first.
        CallbackRegistration registration = null;
        items = null;
        int result;
        try
        {
            dataBuffer = new NativeBuffer(data);
            // The registration is created before the native call so that it exists to be disposed
            // in finally whether or not the call succeeds.
            registration = new CallbackRegistration(new CallbackRegistration.AllocateDelegate(EUFreeCertificatesArray));
            // The library writes into the three slots whose addresses come from the registration.
            // None of them is read when the returned code is non-zero.
            int error = EUGetCertificateChain(dataBuffer.Address(), dataBuffer.Length(), registration.ItemsAddress(), registration.LengthsAddress(), registration.CountAddress());
            if (error != 0)
            {
                result = error;
            }
            else
            {
                // The items are copied out before the registration is disposed in finally.
                items = registration.ReadItems(true);
                result = 0;
            }
        }
        catch (NativeException ex)
        {
            // The exception handling matches the other wrappers, and items stays null on every
            // failure path.
            result = ex.ErrorCode();
        }
        catch (Exception)
        {
            result = 65535;
        }
        finally
        {
            if (dataBuffer != null)
            {
                dataBuffer.Dispose();
            }
            // registration can be null here if creating dataBuffer or the registration itself
            // threw.
            if (registration != null)
            {
                registration.Dispose();
            }
        }
        return result;
    }

    /// <summary>
    /// text takes precedence over data. If both are null, the library gets empty buffers for both,
    /// and the output stays null unless the call succeeds.
    /// </summary>
    private static int GetTSPByAccessInfo(int code, string text, byte[] data, string firstText, string secondText, out byte[] output)
    {
        NativeBuffer textBuffer = null;
        NativeBuffer dataBuffer = null;
        NativeBuffer firstTextBuffer = null;
        NativeBuffer secondTextBuffer = null;
        NativeBuffer outputBuffer = null;
        output = null;
        int result;
        try
        {
            // Every input starts as an empty NativeBuffer so that each Address() and Length()
            // below is valid even when the caller gives neither text nor data.
            textBuffer = new NativeBuffer();
            dataBuffer = new NativeBuffer();
            // firstText and secondText are wrapped whether or not they are null, unlike text and
            // data, which are wrapped only on their branch.
            firstTextBuffer = new NativeBuffer(firstText);
            secondTextBuffer = new NativeBuffer(secondText);
            // The output buffer exposes both an address and a length address. The library fills
            // both, and ToByteArray reads them after success.
            outputBuffer = new NativeBuffer(true);
            if (text != null)
            {
                // Only this branch uses the two-argument string constructor with true. firstText
                // and secondText use the one-argument form.
                textBuffer = new NativeBuffer(text, true);
            }
            else if (data != null)
            {
                // This runs only when text is null. If both are given, dataBuffer stays empty and
                // its Length() goes to the library instead of data's length.
                dataBuffer = new NativeBuffer(data);
            }
            // code goes by value. The text, both strings and the output go by address, and the
            // data goes with its length and the output with its length slot.
            int error = EUGetTSPByAccessInfo(code, textBuffer.Address(), dataBuffer.Address(), dataBuffer.Length(), firstTextBuffer.Address(), secondTextBuffer.Address(), outputBuffer.Address(), outputBuffer.LengthAddress());
            if (error != 0)
            {
                result = error;
            }
            else
            {
                // The bytes are copied into a managed array here, before finally disposes
                // outputBuffer.
                output = outputBuffer.ToByteArray();
                result = 0;
            }
        }
        catch (NativeException ex)
        {
            result = ex.ErrorCode();
        }
        catch (Exception)
        {
            result = 65535;
        }
        finally
        {
            // Each buffer is checked for null on its own because any of the constructors above may
            // throw and leave the later ones unassigned.
            if (textBuffer != null)
            {
                textBuffer.Dispose();
            }
            if (dataBuffer != null)
            {
                dataBuffer.Dispose();
            }
            if (firstTextBuffer != null)
            {
                firstTextBuffer.Dispose();
            }
            if (secondTextBuffer != null)
            {
                secondTextBuffer.Dispose();
            }
            if (outputBuffer != null)
            {
                outputBuffer.Dispose();
            }
        }
        return result;
    }

    /// <summary>
    /// Same precedence as GetTSPByAccessInfo: text wins over key, and when neither is given both go as
    /// empty buffers. Only the return code carries the outcome.
    /// </summary>
    private static int CheckTSP(byte[] data, int code, string text, byte[] key)
    {
        NativeBuffer dataBuffer = null;
        NativeBuffer textBuffer = null;
        NativeBuffer keyBuffer = null;
        int result;
        try
        {
            // data is always wrapped. It is the only input here with no empty fallback.
            dataBuffer = new NativeBuffer(data);
            textBuffer = new NativeBuffer();
            keyBuffer = new NativeBuffer();
            // Example: text "x" with a non-null key sends the text and leaves keyBuffer empty, so
            // the library sees the empty buffer's length for the key.
            if (text != null)
            {
                textBuffer = new NativeBuffer(text, true);
            }
            else if (key != null)
            {
                keyBuffer = new NativeBuffer(key);
            }
            // code goes by value. text goes as an address only, while data and key each go with
            // their lengths.
            int error = EUCheckTSP(dataBuffer.Address(), dataBuffer.Length(), code, textBuffer.Address(), keyBuffer.Address(), keyBuffer.Length());
            if (error != 0)
            {
                result = error;
            }
            else
            {
                // Zero means the library accepted the check. No value is read back, so the return
                // code is the whole answer.
                result = 0;
            }
        }
        catch (NativeException ex)
        {
            result = ex.ErrorCode();
        }
        catch (Exception)
        {
            result = 65535;
        }
        finally
        {
            // All three buffers are disposed independently, and a null check covers a constructor
            // that threw part way.
            if (dataBuffer != null)
            {
                dataBuffer.Dispose();
            }
            if (textBuffer != null)
            {
                textBuffer.Dispose();
            }
            if (keyBuffer != null)
            {
                keyBuffer.Dispose();
            }
        }
        return result;
    }

    /// <summary>
    /// Two inputs produce two outputs. Both outputs are set only on success and remain null on any
    /// failure.
    /// </summary>
    private static int CreateCoupleCRBegin(byte[] first, byte[] second, out byte[] firstOutput, out byte[] secondOutput)
    {
        NativeBuffer firstBuffer = null;
        NativeBuffer secondBuffer = null;
        NativeBuffer firstOutputBuffer = null;
        NativeBuffer secondOutputBuffer = null;
        firstOutput = null;
        secondOutput = null;
        int result;
        try
        {
            // Both inputs are wrapped with no null branch, so each goes to the library with its
            // own length.
            firstBuffer = new NativeBuffer(first);
            secondBuffer = new NativeBuffer(second);
            // Each output gets its own buffer and length slot, and the library fills the two
            // separately.
            firstOutputBuffer = new NativeBuffer(true);
            secondOutputBuffer = new NativeBuffer(true);
            // The arguments follow a fixed order: first input, second input, first output, second
            // output, each address followed by its length or length slot.
            int error = EUCreateCoupleCRBegin(firstBuffer.Address(), firstBuffer.Length(), secondBuffer.Address(), secondBuffer.Length(), firstOutputBuffer.Address(), firstOutputBuffer.LengthAddress(), secondOutputBuffer.Address(), secondOutputBuffer.LengthAddress());
            if (error != 0)
            {
                result = error;
            }
            else
            {
                // Both copies are made before finally disposes the output buffers. After that
                // point the native memory is gone.
                firstOutput = firstOutputBuffer.ToByteArray();
                secondOutput = secondOutputBuffer.ToByteArray();
                result = 0;
            }
        }
        catch (NativeException ex)
        {
            result = ex.ErrorCode();
        }
        catch (Exception)
        {
            result = 65535;
        }
        finally
        {
            // The four buffers are released independently, and each null check covers a
            // constructor that threw earlier.
            if (firstBuffer != null)
            {
                firstBuffer.Dispose();
            }
            if (secondBuffer != null)
            {
                secondBuffer.Dispose();
            }
            if (firstOutputBuffer != null)
            {
                firstOutputBuffer.Dispose();
            }
            if (secondOutputBuffer != null)
            {
                secondOutputBuffer.Dispose();
            }
        }
        return result;
    }

    /// <summary>
    /// Single-output counterpart of CreateCoupleCRBegin, with the same null-on-failure rule.
    /// </summary>
    private static int CreateCREnd(byte[] first, byte[] second, out byte[] output)
    {
        NativeBuffer firstBuffer = null;
        NativeBuffer secondBuffer = null;
        NativeBuffer outputBuffer = null;
        output = null;
        int result;
        try
        {
            // Input handling matches CreateCoupleCRBegin: both inputs are always wrapped and sent
            // with their lengths.
            firstBuffer = new NativeBuffer(first);
            secondBuffer = new NativeBuffer(second);
            outputBuffer = new NativeBuffer(true);
            // One output address and length slot, in place of the two in CreateCoupleCRBegin.
            int error = EUCreateCREnd(firstBuffer.Address(), firstBuffer.Length(), secondBuffer.Address(), secondBuffer.Length(), outputBuffer.Address(), outputBuffer.LengthAddress());
            if (error != 0)
            {
                result = error;
            }
            else
            {
                // output is copied only after a zero code, so on any library error it stays null.
                output = outputBuffer.ToByteArray();
                result = 0;
            }
        }
        catch (NativeException ex)
        {
            result = ex.ErrorCode();
        }
        catch (Exception)
        {
            result = 65535;
        }
        finally
        {
            if (firstBuffer != null)
            {
                firstBuffer.Dispose();
            }
            if (secondBuffer != null)
            {
                secondBuffer.Dispose();
            }
            if (outputBuffer != null)
            {
                outputBuffer.Dispose();
            }
        }
        return result;
    }

    /// <summary>
    /// Fills a media descriptor from the library. keyMedia starts as (-1, -1, null) so that a
    /// success call that leaves the fields untouched can be detected.
    /// </summary>
    private static int GetPrivateKeyMedia(out ContextData keyMedia)
    {
        NativeBuffer keyMediaBuffer = null;
        // keyMedia is assigned first because it also serves as the template copied into
        // keyMediaBuffer below, so the library starts from -1, -1 and null.
        keyMedia = new ContextData(-1, -1, null);
        int result;
        try
        {
            // The buffer holds the sentinel descriptor, and its address is the only argument the
            // library receives.
            keyMediaBuffer = new NativeBuffer(keyMedia);
            int error = EUGetPrivateKeyMedia(keyMediaBuffer.Address());
            if (error != 0)
            {
                result = error;
            }
            else
            {
                // The descriptor is rebuilt from the buffer memory, so fields the library wrote
                // replace the sentinels. On a non-zero code keyMedia stays at (-1, -1, null).
                keyMedia = new ContextData(keyMediaBuffer.Address());
                // A zero code with both Major and Minor still at -1 means nothing was selected, so
                // it is reported as 65535 rather than success.
                result = ((keyMedia.Major != -1 || keyMedia.Minor != -1) ? 0 : 65535);
            }
        }
        catch (NativeException ex)
        {
            // An exception leaves keyMedia at the sentinel value set at the start, the same as a
            // library error.
            result = ex.ErrorCode();
        }
        catch (Exception)
        {
            result = 65535;
        }
        finally
        {
            if (keyMediaBuffer != null)
            {
                keyMediaBuffer.Dispose();
            }
        }
        return result;
    }

    /// <summary>
    /// Like GetPrivateKeyMedia, but driven by text, with the same -1/-1 check for an untouched result.
    /// </summary>
    private static int GetPrivateKeyMediaEx(string text, out ContextData keyMedia)
    {
        NativeBuffer textBuffer = null;
        NativeBuffer keyMediaBuffer = null;
        keyMedia = new ContextData(-1, -1, null);
        int result;
        try
        {
            // text goes through the one-argument string constructor whether or not it is null.
            textBuffer = new NativeBuffer(text);
            keyMediaBuffer = new NativeBuffer(keyMedia);
            // The text address comes before the descriptor address, and the descriptor starts as
            // the same sentinel as in GetPrivateKeyMedia.
            int error = EUGetPrivateKeyMediaEx(textBuffer.Address(), keyMediaBuffer.Address());
            if (error != 0)
            {
                result = error;
            }
            else
            {
                // The descriptor is rebuilt from the buffer. Example: if the library returns 0 and
                // writes Major 3 while Minor stays -1, the check below gives 0.
                keyMedia = new ContextData(keyMediaBuffer.Address());
                // Zero from the library with both fields still at -1 is turned into 65535.
                result = ((keyMedia.Major != -1 || keyMedia.Minor != -1) ? 0 : 65535);
            }
        }
        catch (NativeException ex)
        {
            result = ex.ErrorCode();
        }
        catch (Exception)
        {
            result = 65535;
        }
        finally
        {
            // Both buffers are released whatever the outcome, and keyMedia keeps its last assigned
            // value.
            if (textBuffer != null)
            {
                textBuffer.Dispose();
            }
            if (keyMediaBuffer != null)
            {
                keyMediaBuffer.Dispose();
            }
        }
        return result;
    }

    /// <summary>
    /// id selects an entry. The fixed 257-byte buffer bounds the returned text.
    /// </summary>
    private static int EnumKeyMediaTypes(int id, out string text)
    {
        NativeBuffer textBuffer = null;
        text = null;
        int result;
        try
        {
            // Only the buffer address goes to the library and the size is not passed, so the
            // 257-byte allocation is the only limit on what it writes.
            textBuffer = new NativeBuffer(257);
            // id is forwarded as is. Which values are accepted is for the library to decide, and a
            // rejected id comes back as a non-zero code.
            int error = EUEnumKeyMediaTypes(id, textBuffer.Address());
            if (error != 0)
            {
                result = error;
            }
            else
            {
                // The buffer is turned into a string only on success, so text stays null on every
                // failure path.
                text = textBuffer.ToText();
                result = 0;
            }
        }
        catch (NativeException ex)
        {
            result = ex.ErrorCode();
        }
        catch (Exception)
        {
            result = 65535;
        }
        finally
        {
            if (textBuffer != null)
            {
                textBuffer.Dispose();
            }
        }
        return result;
    }

    /// <summary>
    /// Same as EnumKeyMediaTypes with a second selector, using the same 257-byte limit.
    /// </summary>
    private static int EnumKeyMediaDevices(int id, int code, out string text)
    {
        NativeBuffer textBuffer = null;
        text = null;
        int result;
        try
        {
            // Same fixed 257-byte buffer as EnumKeyMediaTypes, again passed without its size.
            textBuffer = new NativeBuffer(257);
            // id and code are passed in that order, and either one can cause a non-zero code.
            int error = EUEnumKeyMediaDevices(id, code, textBuffer.Address());
            if (error != 0)
            {
                result = error;
            }
            else
            {
                // As in EnumKeyMediaTypes, text is read only after a zero code.
                text = textBuffer.ToText();
                result = 0;
            }
        }
        catch (NativeException ex)
        {
            result = ex.ErrorCode();
        }
        catch (Exception)
        {
            result = 65535;
        }
        finally
        {
            if (textBuffer != null)
            {
                textBuffer.Dispose();
            }
        }
        return result;
    }

    /// <summary>
    /// Any non-zero native value counts as true. value stays false if the call throws.
    /// </summary>
    private static int IsPrivateKeyReaded(out bool value)
    {
        // value is preset so the out parameter has a defined value on the exception path.
        value = false;
        try
        {
            // Example: a native 1 or -1 gives true, and only 0 gives false. No error code is read
            // from this call, so the result is 0 whenever it returns.
            value = (EUIsPrivateKeyReaded() != 0);
        }
        catch (Exception)
        {
            // There is no NativeException branch here, so a NativeException also yields 65535
            // rather than its own code.
            return 65535;
        }
        return 0;
    }

    /// <summary>
    /// Only an exception gives a non-zero result here, since the native call returns nothing
    /// checked.
    /// </summary>
    private static int ResetPrivateKey()
    {
        try
        {
            // The wrapper adds nothing around the call, with no buffers to prepare or release.
            EUResetPrivateKey();
        }
        catch (Exception)
        {
            // As in IsPrivateKeyReaded, a NativeException is not separated from other exceptions
            // and also gives 65535.
            return 65535;
        }
        return 0;
    }

    /// <summary>
    /// The key info goes into a 140-byte buffer whose first int is cleared first.
    /// FreeCertOwnerInfo runs in finally on every path, with IntPtr.Zero because there is no
    /// context.
    /// </summary>
    private static int ReadPrivateKey(ContextData keyMedia, out ContextHandle info)
    {
        NativeBuffer keyMediaBuffer = null;
        NativeBuffer infoBuffer = null;
        info = default(ContextHandle);
        int result;
        try
        {
            // keyMedia is copied into a native buffer whose address is the first argument.
            keyMediaBuffer = new NativeBuffer(keyMedia);
            infoBuffer = new NativeBuffer(140);
            // WriteInt32 sets only the first 4 of the 140 bytes. The other 136 are not written by
            // this method.
            Marshal.WriteInt32(infoBuffer.Address(), 0);
            // The library receives the address of infoBuffer to fill in place. No separate
            // allocation is returned for the info.
            int error = EUReadPrivateKey(keyMediaBuffer.Address(), infoBuffer.Address());
            if (error != 0)
            {
                result = error;
            }
            else
            {
                // info is built from the buffer contents before finally releases that
                // buffer.
                info = new ContextHandle(infoBuffer.Address());
                result = 0;
            }
        }
        catch (NativeException ex)
        {
            // info stays default(ContextHandle) on every failure, including a throw from either
            // buffer constructor.
            result = ex.ErrorCode();
        }
        catch (Exception)
        {
            result = 65535;
        }
        finally
        {
            if (keyMediaBuffer != null)
            {
                // keyMediaBuffer is disposed before the info release below, and both steps run on
                // every path.
                keyMediaBuffer.Dispose();
            }
            // infoBuffer can still be null here if keyMediaBuffer or infoBuffer itself failed to
            // construct, and it is passed as is.
            FreeCertOwnerInfo(infoBuffer, IntPtr.Zero);
        }
        return result;
    }

    /// <summary>
    /// Reads a key from bytes plus a password, with the same 140-byte info buffer and release rule
    /// as ReadPrivateKey.
    /// </summary>
    private static int ReadPrivateKeyBinary(byte[] data, string password, out ContextHandle info)
    {
        NativeBuffer dataBuffer = null;
        NativeBuffer infoBuffer = null;
        NativeBuffer passwordBuffer = null;
        info = default(ContextHandle);
        int result;
        try
        {
            // The buffers are built in the order data, password, info. A throw part way leaves the
            // later ones null for finally.
            dataBuffer = new NativeBuffer(data);
            // password goes through the one-argument string constructor whether or not it is null.
            passwordBuffer = new NativeBuffer(password);
            infoBuffer = new NativeBuffer(140);
            // As in ReadPrivateKey, only the first 4 bytes of the 140-byte info block are cleared
            // before the call.
            Marshal.WriteInt32(infoBuffer.Address(), 0);
            // data goes with its length, while the password goes only as an address.
            int error = EUReadPrivateKeyBinary(dataBuffer.Address(), dataBuffer.Length(), passwordBuffer.Address(), infoBuffer.Address());
            if (error != 0)
            {
                result = error;
            }
            else
            {
                info = new ContextHandle(infoBuffer.Address());
                result = 0;
            }
        }
        catch (NativeException ex)
        {
            result = ex.ErrorCode();
        }
        catch (Exception)
        {
            result = 65535;
        }
        finally
        {
            if (dataBuffer != null)
            {
                dataBuffer.Dispose();
            }
            if (passwordBuffer != null)
            {
                passwordBuffer.Dispose();
            }
            // The info buffer is released with IntPtr.Zero, as in ReadPrivateKey, after the data
            // and password buffers are disposed.
            FreeCertOwnerInfo(infoBuffer, IntPtr.Zero);
        }
        return result;
    }

    /// <summary>
    /// Reads a key from a path plus a password, with the same info buffer handling.
    /// </summary>
    private static int ReadPrivateKeyFile(string path, string password, out ContextHandle info)
    {
        NativeBuffer infoBuffer = null;
        NativeBuffer pathBuffer = null;
        NativeBuffer passwordBuffer = null;
        info = default(ContextHandle);
        int result;
        try
        {
            // path and password both use the one-argument string form, and neither has a null
            // branch.
            pathBuffer = new NativeBuffer(path);
            passwordBuffer = new NativeBuffer(password);
            infoBuffer = new NativeBuffer(140);
            Marshal.WriteInt32(infoBuffer.Address(), 0);
            // Only addresses are passed (path, password, info) and no lengths.
            int error = EUReadPrivateKeyFile(pathBuffer.Address(), passwordBuffer.Address(), infoBuffer.Address());
            if (error != 0)
            {
                result = error;
            }
            else
            {
                // info is built from the buffer before the release in finally, as in the other
                // read methods.
                info = new ContextHandle(infoBuffer.Address());
                result = 0;
            }
        }
        catch (NativeException ex)
        {
            result = ex.ErrorCode();
        }
        catch (Exception)
        {
            result = 65535;
        }
        finally
        {
            if (pathBuffer != null)
            {
                pathBuffer.Dispose();
            }
            if (passwordBuffer != null)
            {
                passwordBuffer.Dispose();
            }
            // The release order matches ReadPrivateKeyBinary: inputs first, then FreeCertOwnerInfo
            // on the info buffer.
            FreeCertOwnerInfo(infoBuffer, IntPtr.Zero);
        }
        return result;
    }

    /// <summary>
    /// Passes a null descriptor so the library picks its default source.
    /// </summary>
    private static int ReadDefaultPrivateKey(out ContextHandle info)
    {
        NativeBuffer infoBuffer = null;
        info = default(ContextHandle);
        int result;
        try
        {
            // The same 140-byte info block as ReadPrivateKey, with its first int cleared before
            // the call.
            infoBuffer = new NativeBuffer(140);
            Marshal.WriteInt32(infoBuffer.Address(), 0);
            // EUReadPrivateKey is shared with ReadPrivateKey, so both fill the info block in the
            // same way.
            int error = EUReadPrivateKey(IntPtr.Zero, infoBuffer.Address());
            if (error != 0)
            {
                result = error;
            }
            else
            {
                info = new ContextHandle(infoBuffer.Address());
                result = 0;
            }
        }
        catch (NativeException ex)
        {
            result = ex.ErrorCode();
        }
        catch (Exception)
        {
            result = 65535;
        }
        finally
        {
            // infoBuffer is the only buffer this method creates, so it is the only thing released
            // here.
            FreeCertOwnerInfo(infoBuffer, IntPtr.Zero);
        }
        return result;
    }

    /// <summary>
    /// Errors from the native call itself are not visible here; only a thrown exception yields
    /// 65535.
    /// </summary>
    private static int CtxFreePrivateKey(IntPtr handle)
    {
        try
        {
            // handle is forwarded without any check, and IntPtr.Zero is passed through as is.
            EUCtxFreePrivateKey(handle);
        }
        catch (Exception)
        {
            // Like IsPrivateKeyReaded, this has no NativeException branch, so a NativeException
            // also becomes 65535.
            return 65535;
        }
        return 0;
    }

    /// <summary>
    /// Context-scoped read that also returns a key handle. The info buffer is released with the
    /// same context that filled it.
    /// </summary>
    private static int CtxReadPrivateKey(IntPtr context, ContextData keyMedia, out IntPtr keyHandle, out ContextHandle info)
    {
        NativeBuffer keyMediaBuffer = null;
        NativeBuffer handleBuffer = null;
        NativeBuffer infoBuffer = null;
        // keyHandle is preset to IntPtr.Zero so callers see that value on every failure path.
        keyHandle = IntPtr.Zero;
        info = default(ContextHandle);
        int result;
        try
        {
            keyMediaBuffer = new NativeBuffer(keyMedia);
            // The handle slot is pointer-sized, 4 or 8 bytes depending on the process, like the
            // pointer slot in GetCRInfo.
            handleBuffer = new NativeBuffer(Marshal.SizeOf(typeof(IntPtr)));
            infoBuffer = new NativeBuffer(140);
            Marshal.WriteInt32(infoBuffer.Address(), 0);
            // The arguments are context, descriptor, handle slot and info block, in that order.
            int error = EUCtxReadPrivateKey(context, keyMediaBuffer.Address(), handleBuffer.Address(), infoBuffer.Address());
            if (error != 0)
            {
                result = error;
            }
            else
            {
                // keyHandle is set only on success and is IntPtr.Zero otherwise. Whoever receives
                // it owns it, and CtxFreePrivateKey is the shown way to free it.
                keyHandle = handleBuffer.ReadIntPtr();
                // info is built from the info block after keyHandle has been read, and both happen
                // only on success.
                info = new ContextHandle(infoBuffer.Address());
                result = 0;
            }
        }
        catch (NativeException ex)
        {
            result = ex.ErrorCode();
        }
        catch (Exception)
        {
            result = 65535;
        }
        finally
        {
            if (keyMediaBuffer != null)
            {
                keyMediaBuffer.Dispose();
            }
            // Disposing handleBuffer releases only the slot. The native handle copied into
            // keyHandle is not freed here.
            if (handleBuffer != null)
            {
                handleBuffer.Dispose();
            }
            // The context is passed to FreeCertOwnerInfo where the non-context reads pass
            // IntPtr.Zero.
            FreeCertOwnerInfo(infoBuffer, context);
        }
        return result;
    }

    /// <summary>
    /// Byte-based form of CtxReadPrivateKey, with the same keyHandle ownership and context-bound
    /// release.
    /// </summary>
    private static int CtxReadPrivateKeyBinary(IntPtr context, byte[] data, string password, out IntPtr keyHandle, out ContextHandle info)
    {
        NativeBuffer dataBuffer = null;
        NativeBuffer passwordBuffer = null;
        NativeBuffer handleBuffer = null;
        NativeBuffer infoBuffer = null;
        keyHandle = IntPtr.Zero;
        info = default(ContextHandle);
        int result;
        try
        {
            // The buffers are built as data, password, handle slot, info block. A throw part way
            // leaves the later ones null.
            dataBuffer = new NativeBuffer(data);
            passwordBuffer = new NativeBuffer(password);
            handleBuffer = new NativeBuffer(Marshal.SizeOf(typeof(IntPtr)));
            infoBuffer = new NativeBuffer(140);
            Marshal.WriteInt32(infoBuffer.Address(), 0);
            // data goes with its length and the password as an address, followed by the handle
            // slot and the info block.
            int error = EUCtxReadPrivateKeyBinary(context, dataBuffer.Address(), dataBuffer.Length(), passwordBuffer.Address(), handleBuffer.Address(), infoBuffer.Address());
            if (error != 0)
            {
                result = error;
            }
            else
            {
                // As in CtxReadPrivateKey, keyHandle is copied out only after a zero code.
                keyHandle = handleBuffer.ReadIntPtr();
                info = new ContextHandle(infoBuffer.Address());
                result = 0;
            }
        }
        catch (NativeException ex)
        {
            result = ex.ErrorCode();
        }
        catch (Exception)
        {
            result = 65535;
        }
        finally
        {
            if (dataBuffer != null)
            {
                dataBuffer.Dispose();
            }
            if (passwordBuffer != null)
            {
                passwordBuffer.Dispose();
            }
            if (handleBuffer != null)
            {
                handleBuffer.Dispose();
            }
            // The info block is released with the context, after the three other buffers have been
            // disposed.
            FreeCertOwnerInfo(infoBuffer, context);
        }
        return result;
    }

    /// <summary>
    /// Path-based form of CtxReadPrivateKey, with the same ownership and release rules.
    /// </summary>
    private static int CtxReadPrivateKeyFile(IntPtr context, string path, string password, out IntPtr keyHandle, out ContextHandle info)
    {
        NativeBuffer pathBuffer = null;
        NativeBuffer passwordBuffer = null;
        NativeBuffer handleBuffer = null;
        NativeBuffer infoBuffer = null;
        keyHandle = IntPtr.Zero;
        info = default(ContextHandle);
        int result;
        try
        {
            // path and password use the one-argument string form, with no null branch for either.
            pathBuffer = new NativeBuffer(path);
            passwordBuffer = new NativeBuffer(password);
            handleBuffer = new NativeBuffer(Marshal.SizeOf(typeof(IntPtr)));
            infoBuffer = new NativeBuffer(140);
            Marshal.WriteInt32(infoBuffer.Address(), 0);
            // Only addresses follow the context here, with no lengths, as in ReadPrivateKeyFile.
            int error = EUCtxReadPrivateKeyFile(context, pathBuffer.Address(), passwordBuffer.Address(), handleBuffer.Address(), infoBuffer.Address());
            if (error != 0)
            {
                result = error;
            }
            else
            {
                // keyHandle and info are set together and only on success, with the same ownership
                // as the other context reads.
                keyHandle = handleBuffer.ReadIntPtr();
                info = new ContextHandle(infoBuffer.Address());
                result = 0;
            }
        }
        catch (NativeException ex)
        {
            result = ex.ErrorCode();
        }
        catch (Exception)
        {
            result = 65535;
        }
        finally
        {
            if (pathBuffer != null)
            {
                pathBuffer.Dispose();
            }
            if (passwordBuffer != null)
            {
                passwordBuffer.Dispose();
            }
            if (handleBuffer != null)
            {
                handleBuffer.Dispose();
            }
            // The context-bound release matches CtxReadPrivateKey and CtxReadPrivateKeyBinary.
            FreeCertOwnerInfo(infoBuffer, context);
        }
        return result;
    }

    /// <summary>
    /// useDefault sends an empty descriptor and ignores keyMedia. The answer is read from a
    /// DWORD-sized buffer.
    /// </summary>
    private static int IsHardwareKeyMedia(bool useDefault, ContextData keyMedia, out bool value)
    {
        NativeBuffer keyMediaBuffer = null;
        NativeBuffer flagBuffer = null;
        value = false;
        int result;
        try
        {
            // The flag buffer is created before the descriptor, so a throw while building the
            // descriptor still leaves it to be disposed.
            flagBuffer = new NativeBuffer(NativeBuffer.DwordSize);
            // Example: useDefault true with any keyMedia sends the empty buffer. useDefault false
            // sends a copy of keyMedia.
            if (useDefault)
            {
                keyMediaBuffer = new NativeBuffer();
            }
            else
            {
                keyMediaBuffer = new NativeBuffer(keyMedia);
            }
            // The descriptor address and the flag address are the only arguments.
            int error = EUIsHardwareKeyMedia(keyMediaBuffer.Address(), flagBuffer.Address());
            if (error != 0)
            {
                result = error;
            }
            else
            {
                // The flag is read only after a zero code. So false with result 0 is the library's
                // answer, while false with a non-zero result means no answer was read.
                value = flagBuffer.ReadBoolean();
                result = 0;
            }
        }
        catch (NativeException ex)
        {
            result = ex.ErrorCode();
        }
        catch (Exception)
        {
            result = 65535;
        }
        finally
        {
            if (keyMediaBuffer != null)
            {
                keyMediaBuffer.Dispose();
            }
            if (flagBuffer != null)
            {
                flagBuffer.Dispose();
            }
        }
        return result;
    }

    /// <summary>
    /// Same shape as IsHardwareKeyMedia, asking the other native query.
    /// </summary>
    private static int IsPrivateKeyExists(bool useDefault, ContextData keyMedia, out bool value)
    {
        NativeBuffer keyMediaBuffer = null;
        NativeBuffer flagBuffer = null;
        value = false;
        int result;
        try
        {
            // The flag and descriptor setup is identical to IsHardwareKeyMedia.
            flagBuffer = new NativeBuffer(NativeBuffer.DwordSize);
            if (useDefault)
            {
                keyMediaBuffer = new NativeBuffer();
            }
            else
            {
                keyMediaBuffer = new NativeBuffer(keyMedia);
            }
            // Only the native routine differs from IsHardwareKeyMedia. The arguments and their
            // order are the same.
            int error = EUIsPrivateKeyExists(keyMediaBuffer.Address(), flagBuffer.Address());
            if (error != 0)
            {
                result = error;
            }
            else
            {
                // As above, false together with result 0 is a real answer from the library, not a
                // default.
                value = flagBuffer.ReadBoolean();
                result = 0;
            }
        }
        catch (NativeException ex)
        {
            result = ex.ErrorCode();
        }
        catch (Exception)
        {
            result = 65535;
        }
        finally
        {
            if (keyMediaBuffer != null)
            {
                keyMediaBuffer.Dispose();
            }
            if (flagBuffer != null)
            {
                flagBuffer.Dispose();
            }
        }
        return result;
    }

    /// <summary>
    /// Generates a key with many optional outputs. A ref output that is non-null on entry asks the
    /// library to fill it. A null one gets an empty buffer and stays null. The caller's incoming
    /// value is replaced on success and never read.
    /// </summary>
    private static int GeneratePrivateKeyEx(bool useDefault, bool flag, ContextData keyMedia, int first, int second, int third, string firstText, int fourth, int fifth, string secondText, bool hasBlock, DataBlock block, string extraText, ref byte[] firstOutput, ref byte[] secondOutput, ref byte[] thirdOutput, ref string firstOutputText, ref byte[] fourthOutput, ref string secondOutputText, ref byte[] fifthOutput, ref string thirdOutputText)
    {
        // Thirteen buffers start null so finally can dispose whichever ones were created before
        // any throw.
        NativeBuffer keyMediaBuffer = null;
        NativeBuffer firstOutputTextBuffer = null;
        NativeBuffer secondOutputTextBuffer = null;
        NativeBuffer thirdOutputTextBuffer = null;
        NativeBuffer firstTextBuffer = null;
        NativeBuffer secondTextBuffer = null;
        NativeBuffer blockBuffer = null;
        NativeBuffer extraTextBuffer = null;
        NativeBuffer firstOutputBuffer = null;
        NativeBuffer secondOutputBuffer = null;
        NativeBuffer thirdOutputBuffer = null;
        NativeBuffer fourthOutputBuffer = null;
        NativeBuffer fifthOutputBuffer = null;
        int result;
        try
        {
            // Every buffer starts empty so that all 24 arguments below have valid addresses and
            // length slots, including outputs the caller did not request.
            keyMediaBuffer = new NativeBuffer();
            firstOutputTextBuffer = new NativeBuffer();
            secondOutputTextBuffer = new NativeBuffer();
            thirdOutputTextBuffer = new NativeBuffer();
            // firstText and secondText are wrapped whether or not they are null, unlike extraText,
            // which has its own null check below.
            firstTextBuffer = new NativeBuffer(firstText);
            secondTextBuffer = new NativeBuffer(secondText);
            blockBuffer = new NativeBuffer();
            extraTextBuffer = new NativeBuffer();
            firstOutputBuffer = new NativeBuffer();
            secondOutputBuffer = new NativeBuffer();
            thirdOutputBuffer = new NativeBuffer();
            fourthOutputBuffer = new NativeBuffer();
            fifthOutputBuffer = new NativeBuffer();
            // useDefault leaves the key-media buffer empty, and keyMedia is then ignored.
            if (!useDefault)
            {
                keyMediaBuffer = new NativeBuffer(keyMedia);
            }
            // block is sent only when hasBlock is true; otherwise an empty buffer goes in its
            // place.
            if (hasBlock)
            {
                blockBuffer = new NativeBuffer(block);
            }
            if (extraText != null)
            {
                // Only a null extraText falls back to the empty buffer.
                extraTextBuffer = new NativeBuffer(extraText);
            }
            if (firstOutput != null)
            {
                // A byte output is requested by passing any non-null array. Its contents are
                // ignored, and the buffer gets the output form with a length slot.
                firstOutputBuffer = new NativeBuffer(true);
            }
            if (secondOutput != null)
            {
                secondOutputBuffer = new NativeBuffer(true);
            }
            if (thirdOutput != null)
            {
                thirdOutputBuffer = new NativeBuffer(true);
            }
            // Text outputs use a fixed 1041-byte buffer, unlike the byte outputs, which grow. Any
            // text longer than that must fit the library's own limit.
            if (firstOutputText != null)
            {
                firstOutputTextBuffer = new NativeBuffer(1041);
            }
            if (fourthOutput != null)
            {
                fourthOutputBuffer = new NativeBuffer(true);
            }
            if (secondOutputText != null)
            {
                // Requested text outputs have no length slot. Only the address of the 1041-byte
                // buffer goes to the library.
                secondOutputTextBuffer = new NativeBuffer(1041);
            }
            if (fifthOutput != null)
            {
                fifthOutputBuffer = new NativeBuffer(true);
            }
            if (thirdOutputText != null)
            {
                thirdOutputTextBuffer = new NativeBuffer(1041);
            }
            // flag is passed as the integer 1 for true and 0 for false.
            int error = EUGeneratePrivateKeyEx(keyMediaBuffer.Address(), flag ? 1 : 0, first, second, third, firstTextBuffer.Address(), fourth, fifth, secondTextBuffer.Address(), blockBuffer.Address(), extraTextBuffer.Address(), firstOutputBuffer.Address(), firstOutputBuffer.LengthAddress(), secondOutputBuffer.Address(), secondOutputBuffer.LengthAddress(), thirdOutputBuffer.Address(), thirdOutputBuffer.LengthAddress(), firstOutputTextBuffer.Address(), fourthOutputBuffer.Address(), fourthOutputBuffer.LengthAddress(), secondOutputTextBuffer.Address(), fifthOutputBuffer.Address(), fifthOutputBuffer.LengthAddress(), thirdOutputTextBuffer.Address());
            // On failure the ref arguments keep whatever the caller passed in.
            if (error != 0)
            {
                result = error;
            }
            else
            {
                // Each output is copied only if the caller asked for it. Example: firstOutput =
                // new byte[0] and secondOutput = null gives firstOutput the library's bytes, while
                // secondOutput stays null.
                if (firstOutput != null)
                {
                    firstOutput = firstOutputBuffer.ToByteArray();
                }
                if (secondOutput != null)
                {
                    secondOutput = secondOutputBuffer.ToByteArray();
                }
                if (thirdOutput != null)
                {
                    thirdOutput = thirdOutputBuffer.ToByteArray();
                }
                if (firstOutputText != null)
                {
                    // The text comes from the fixed 1041-byte buffer, so its length is bounded by
                    // that allocation.
                    firstOutputText = firstOutputTextBuffer.ToText();
                }
                if (fourthOutput != null)
                {
                    fourthOutput = fourthOutputBuffer.ToByteArray();
                }
                if (secondOutputText != null)
                {
                    secondOutputText = secondOutputTextBuffer.ToText();
                }
                if (fifthOutput != null)
                {
                    fifthOutput = fifthOutputBuffer.ToByteArray();
                }
                if (thirdOutputText != null)
                {
                    thirdOutputText = thirdOutputTextBuffer.ToText();
                }
                result = 0;
            }
        }
        catch (NativeException ex)
        {
            // The exception mapping matches the other wrappers. Ref outputs not yet copied keep
            // the values the caller passed in.
            result = ex.ErrorCode();
        }
        catch (Exception)
        {
            result = 65535;
        }
        finally
        {
            // All thirteen buffers are disposed independently, each behind its own null check.
            if (keyMediaBuffer != null)
            {
                keyMediaBuffer.Dispose();
            }
            if (firstOutputTextBuffer != null)
            {
                firstOutputTextBuffer.Dispose();
            }
            if (secondOutputTextBuffer != null)
            {
                secondOutputTextBuffer.Dispose();
            }
            if (thirdOutputTextBuffer != null)
            {
                thirdOutputTextBuffer.Dispose();
            }
            if (firstTextBuffer != null)
            {
                firstTextBuffer.Dispose();
            }
            if (secondTextBuffer != null)
            {
                secondTextBuffer.Dispose();
            }
            if (blockBuffer != null)
            {
                blockBuffer.Dispose();
            }
            if (extraTextBuffer != null)
            {
                extraTextBuffer.Dispose();
            }
            if (firstOutputBuffer != null)
            {
                firstOutputBuffer.Dispose();
            }
            if (secondOutputBuffer != null)
            {
                secondOutputBuffer.Dispose();
            }
            if (thirdOutputBuffer != null)
            {
                thirdOutputBuffer.Dispose();
            }
            if (fourthOutputBuffer != null)
            {
                fourthOutputBuffer.Dispose();
            }
            if (fifthOutputBuffer != null)
            {
                fifthOutputBuffer.Dispose();
            }
        }
        return result;
    }

    /// <summary>
    /// Builds a certificate from one key source and optionally stores the generated key to a second
    /// target. For the first source, keyData takes precedence over keyMedia, and useDefault passes
    /// neither. For the second target, a non-null output means the result comes back in memory,
    /// protected by secondPassword. Otherwise it is written to secondKeyMedia. skipSecond passes
    /// neither.
    /// </summary>
    private static int MakeNewCertificate(bool useDefault, ContextData keyMedia, byte[] keyData, string password, int first, int second, bool flag, int third, string firstText, int fourth, int fifth, string secondText, bool skipSecond, ContextData secondKeyMedia, string secondPassword, ref byte[] output)
    {
        NativeBuffer keyMediaBuffer = null;
        NativeBuffer keyBuffer = null;
        NativeBuffer passwordBuffer = null;
        NativeBuffer firstTextBuffer = null;
        NativeBuffer secondTextBuffer = null;
        NativeBuffer secondKeyMediaBuffer = null;
        NativeBuffer secondPasswordBuffer = null;
        NativeBuffer outputBuffer = null;
        int result;
        try
        {
            // All eight buffers start empty so the 16-argument call below has a valid address for
            // every input the caller leaves out.
            keyMediaBuffer = new NativeBuffer();
            keyBuffer = new NativeBuffer();
            passwordBuffer = new NativeBuffer();
            // firstText and secondText are wrapped whether or not they are null, like the integers
            // and flag that go by value.
            firstTextBuffer = new NativeBuffer(firstText);
            secondTextBuffer = new NativeBuffer(secondText);
            secondKeyMediaBuffer = new NativeBuffer();
            secondPasswordBuffer = new NativeBuffer();
            outputBuffer = new NativeBuffer();
            if (!useDefault)
            {
                // When both keyData and keyMedia are supplied, only keyData and password reach the
                // library and keyMedia is ignored.
                if (keyData != null)
                {
                    keyBuffer = new NativeBuffer(keyData);
                    // password is sent only with keyData. On the keyMedia path it stays the empty
                    // buffer even if the caller supplies one.
                    passwordBuffer = new NativeBuffer(password);
                }
                else
                {
                    // Example: useDefault false and keyData null send keyMedia, with empty key and
                    // password buffers.
                    keyMediaBuffer = new NativeBuffer(keyMedia);
                }
            }
            if (!skipSecond)
            {
                // Here output works as a request flag. Its incoming contents are never read. Only
                // whether it is null decides between the in-memory and the media path.
                if (output != null)
                {
                    outputBuffer = new NativeBuffer(true);
                    // secondPassword is paired with the in-memory output only. On the media path
                    // it stays empty.
                    secondPasswordBuffer = new NativeBuffer(secondPassword);
                }
                else
                {
                    // Example: skipSecond false and output null send secondKeyMedia, with empty
                    // secondPassword and output buffers.
                    secondKeyMediaBuffer = new NativeBuffer(secondKeyMedia);
                }
            }
            // flag goes as 1 or 0. When keyData was not used, keyBuffer.Length() is the empty
            // buffer's length.
            int error = EUMakeNewCertificate(keyMediaBuffer.Address(), keyBuffer.Address(), keyBuffer.Length(), passwordBuffer.Address(), first, second, flag ? 1 : 0, third, firstTextBuffer.Address(), fourth, fifth, secondTextBuffer.Address(), secondKeyMediaBuffer.Address(), secondPasswordBuffer.Address(), outputBuffer.Address(), outputBuffer.LengthAddress());
            if (error != 0)
            {
                result = error;
            }
            else
            {
                // On success a null output stays null, because nothing was requested back.
                if (output != null)
                {
                    // Only the in-memory path fills the output, so a caller that passed a non-null
                    // array gets the library's bytes here.
                    output = outputBuffer.ToByteArray();
                }
                result = 0;
            }
        }
        catch (NativeException ex)
        {
            result = ex.ErrorCode();
        }
        catch (Exception)
        {
            result = 65535;
        }
        finally
        {
            // All eight buffers are disposed independently, and output keeps the caller's value on
            // any failure.
            if (keyMediaBuffer != null)
            {
                keyMediaBuffer.Dispose();
            }
            if (keyBuffer != null)
            {
                keyBuffer.Dispose();
            }
            if (passwordBuffer != null)
            {
                passwordBuffer.Dispose();
            }
            if (firstTextBuffer != null)
            {
                firstTextBuffer.Dispose();
            }
            if (secondTextBuffer != null)
            {
                secondTextBuffer.Dispose();
            }
            if (secondKeyMediaBuffer != null)
            {
                secondKeyMediaBuffer.Dispose();
            }
            if (secondPasswordBuffer != null)
            {
                secondPasswordBuffer.Dispose();
            }
            if (outputBuffer != null)
            {
                outputBuffer.Dispose();
            }
        }
        return result;
    }

    /// <summary>
    /// Same as MakeNewCertificate, but scoped to a context and with optional name pairs for the
    /// media on each side. A name pair is used only on the key-media path, not the keyData path.
    /// </summary>
    private static int CtxMakeNewNamedCertificate(IntPtr context, bool useDefault, ContextData keyMedia, string firstName, string secondName, byte[] keyData, string password, int first, int second, bool flag, int third, string firstText, int fourth, int fifth, string secondText, bool skipSecond, ContextData secondKeyMedia, string secondFirstName, string secondSecondName, string secondPassword, ref byte[] output)
    {
        NativeBuffer keyMediaBuffer = null;
        NativeBuffer firstNameBuffer = null;
        NativeBuffer secondNameBuffer = null;
        NativeBuffer keyBuffer = null;
        NativeBuffer passwordBuffer = null;
        NativeBuffer firstTextBuffer = null;
        NativeBuffer secondTextBuffer = null;
        NativeBuffer secondKeyMediaBuffer = null;
        NativeBuffer secondFirstNameBuffer = null;
        NativeBuffer secondSecondNameBuffer = null;
        NativeBuffer secondPasswordBuffer = null;
        NativeBuffer outputBuffer = null;
        int result;
        try
        {
            // Twelve buffers start empty so every one of the 21 arguments below has a valid
            // address.
            keyMediaBuffer = new NativeBuffer();
            firstNameBuffer = new NativeBuffer();
            secondNameBuffer = new NativeBuffer();
            keyBuffer = new NativeBuffer();
            passwordBuffer = new NativeBuffer();
            firstTextBuffer = new NativeBuffer(firstText);
            secondTextBuffer = new NativeBuffer(secondText);
            secondKeyMediaBuffer = new NativeBuffer();
            secondFirstNameBuffer = new NativeBuffer();
            secondSecondNameBuffer = new NativeBuffer();
            secondPasswordBuffer = new NativeBuffer();
            outputBuffer = new NativeBuffer();
            if (!useDefault)
            {
                if (keyData != null)
                {
                    keyBuffer = new NativeBuffer(keyData);
                    // As in MakeNewCertificate, password goes only with keyData, and the name pair
                    // is never sent on this path.
                    passwordBuffer = new NativeBuffer(password);
                }
                else
                {
                    // On the media path keyMedia is wrapped first, and the names are then added
                    // only as a pair.
                    keyMediaBuffer = new NativeBuffer(keyMedia);
                    // Names are passed only as a pair. If just one of firstName and secondName is
                    // set, both go as empty buffers.
                    if (firstName != null && secondName != null)
                    {
                        // Example: firstName "a" with secondName null leaves both name buffers
                        // empty, so neither reaches the library.
                        firstNameBuffer = new NativeBuffer(firstName);
                        secondNameBuffer = new NativeBuffer(secondName);
                    }
                }
            }
            if (!skipSecond)
            {
                if (output != null)
                {
                    outputBuffer = new NativeBuffer(true);
                    // On the in-memory path only secondPassword is sent, and the second name pair
                    // stays empty.
                    secondPasswordBuffer = new NativeBuffer(secondPassword);
                }
                else
                {
                    secondKeyMediaBuffer = new NativeBuffer(secondKeyMedia);
                    // Same pairing rule for the second target: one missing name drops both.
                    if (secondFirstName != null && secondSecondName != null)
                    {
                        // The second pair follows the same rule as the first: both names must be
                        // non-null.
                        secondFirstNameBuffer = new NativeBuffer(secondFirstName);
                        secondSecondNameBuffer = new NativeBuffer(secondSecondName);
                    }
                }
            }
            // The 21 arguments run as context, first descriptor, its two names, key data, key
            // length, password, integers and flag, second descriptor, its names, second password,
            // then output and length slot.
            int error = EUCtxMakeNewNamedCertificate(context, keyMediaBuffer.Address(), firstNameBuffer.Address(), secondNameBuffer.Address(), keyBuffer.Address(), keyBuffer.Length(), passwordBuffer.Address(), first, second, flag ? 1 : 0, third, firstTextBuffer.Address(), fourth, fifth, secondTextBuffer.Address(), secondKeyMediaBuffer.Address(), secondFirstNameBuffer.Address(), secondSecondNameBuffer.Address(), secondPasswordBuffer.Address(), outputBuffer.Address(), outputBuffer.LengthAddress());
            if (error != 0)
            {
                result = error;
            }
            else
            {
                if (output != null)
                {
                    // As in MakeNewCertificate, output is replaced only when it was passed as
                    // non-null.
                    output = outputBuffer.ToByteArray();
                }
                result = 0;
            }
        }
        catch (NativeException ex)
        {
            result = ex.ErrorCode();
        }
        catch (Exception)
        {
            result = 65535;
        }
        finally
        {
            // The twelve buffers are disposed independently in the order they were declared.
            if (keyMediaBuffer != null)
            {
                keyMediaBuffer.Dispose();
            }
            if (firstNameBuffer != null)
            {
                firstNameBuffer.Dispose();
            }
            if (secondNameBuffer != null)
            {
                secondNameBuffer.Dispose();
            }
            if (keyBuffer != null)
            {
                keyBuffer.Dispose();
            }
            if (passwordBuffer != null)
            {
                passwordBuffer.Dispose();
            }
            if (firstTextBuffer != null)
            {
                firstTextBuffer.Dispose();
            }
            if (secondTextBuffer != null)
            {
                secondTextBuffer.Dispose();
            }
            if (secondKeyMediaBuffer != null)
            {
                secondKeyMediaBuffer.Dispose();
            }
            if (secondFirstNameBuffer != null)
            {
                secondFirstNameBuffer.Dispose();
            }
            if (secondSecondNameBuffer != null)
            {
                secondSecondNameBuffer.Dispose();
            }
            if (secondPasswordBuffer != null)
            {
                secondPasswordBuffer.Dispose();
            }
            if (outputBuffer != null)
            {
                outputBuffer.Dispose();
            }
        }
        return result;
    }

    /// <summary>
    /// Each of the four inputs gets a matching output only when that input is non-null. A null
    /// input leaves its output null even on success. name is always sent, and the passwords only
    /// when they are non-null.
    /// </summary>
    private static int ConfigureBuffers(IntPtr context, string name, byte[] first, byte[] second, byte[] third, byte[] fourth, string firstPassword, string secondPassword, out byte[] firstOutput, out byte[] secondOutput, out byte[] thirdOutput, out byte[] fourthOutput)
    {
        NativeBuffer nameBuffer = null;
        NativeBuffer firstBuffer = null;
        NativeBuffer secondBuffer = null;
        NativeBuffer thirdBuffer = null;
        NativeBuffer fourthBuffer = null;
        NativeBuffer firstPasswordBuffer = null;
        NativeBuffer secondPasswordBuffer = null;
        NativeBuffer firstOutputBuffer = null;
        NativeBuffer secondOutputBuffer = null;
        NativeBuffer thirdOutputBuffer = null;
        NativeBuffer fourthOutputBuffer = null;
        firstOutput = null;
        secondOutput = null;
        thirdOutput = null;
        fourthOutput = null;
        int result;
        try
        {
            // name is wrapped with the two-argument form and true whether or not it is null. It
            // has no empty fallback, unlike every other input here.
            nameBuffer = new NativeBuffer(name, true);
            // The data, password and output buffers all start empty and are replaced only for the
            // arguments the caller supplies.
            firstBuffer = new NativeBuffer();
            secondBuffer = new NativeBuffer();
            thirdBuffer = new NativeBuffer();
            fourthBuffer = new NativeBuffer();
            firstPasswordBuffer = new NativeBuffer();
            secondPasswordBuffer = new NativeBuffer();
            firstOutputBuffer = new NativeBuffer();
            secondOutputBuffer = new NativeBuffer();
            thirdOutputBuffer = new NativeBuffer();
            fourthOutputBuffer = new NativeBuffer();
            if (first != null)
            {
                firstBuffer = new NativeBuffer(first);
            }
            if (second != null)
            {
                secondBuffer = new NativeBuffer(second);
            }
            if (third != null)
            {
                thirdBuffer = new NativeBuffer(third);
            }
            if (fourth != null)
            {
                fourthBuffer = new NativeBuffer(fourth);
            }
            if (firstPassword != null)
            {
                // The passwords use the same two-argument form as name, but only when they are
                // non-null.
                firstPasswordBuffer = new NativeBuffer(firstPassword, true);
            }
            if (secondPassword != null)
            {
                secondPasswordBuffer = new NativeBuffer(secondPassword, true);
            }
            if (first != null)
            {
                // Output buffers are created in a second pass, each one keyed to the same null
                // test as its input. Example: first and third given means the first and third
                // outputs are requested, while the second and fourth stay empty.
                firstOutputBuffer = new NativeBuffer(true);
            }
            if (second != null)
            {
                secondOutputBuffer = new NativeBuffer(true);
            }
            if (third != null)
            {
                thirdOutputBuffer = new NativeBuffer(true);
            }
            if (fourth != null)
            {
                fourthOutputBuffer = new NativeBuffer(true);
            }
            // The 20 arguments run as context, name, four inputs each with its length, two
            // passwords, then four outputs each with its length slot.
            int error = NativeConfigureBuffers(context, nameBuffer.Address(), firstBuffer.Address(), firstBuffer.Length(), secondBuffer.Address(), secondBuffer.Length(), thirdBuffer.Address(), thirdBuffer.Length(), fourthBuffer.Address(), fourthBuffer.Length(), firstPasswordBuffer.Address(), secondPasswordBuffer.Address(), firstOutputBuffer.Address(), firstOutputBuffer.LengthAddress(), secondOutputBuffer.Address(), secondOutputBuffer.LengthAddress(), thirdOutputBuffer.Address(), thirdOutputBuffer.LengthAddress(), fourthOutputBuffer.Address(), fourthOutputBuffer.LengthAddress());
            if (error != 0)
            {
                result = error;
            }
            else
            {
                // Each output is read only when its input was given, matching the buffers
                // requested above.
                if (first != null)
                {
                    firstOutput = firstOutputBuffer.ToByteArray();
                }
                if (second != null)
                {
                    secondOutput = secondOutputBuffer.ToByteArray();
                }
                if (third != null)
                {
                    thirdOutput = thirdOutputBuffer.ToByteArray();
                }
                if (fourth != null)
                {
                    fourthOutput = fourthOutputBuffer.ToByteArray();
                }
                result = 0;
            }
        }
        catch (NativeException ex)
        {
            result = ex.ErrorCode();
        }
        catch (Exception)
        {
            result = 65535;
        }
        finally
        {
            // All eleven buffers are disposed independently, and the outputs stay null on any
            // failure.
            if (nameBuffer != null)
            {
                nameBuffer.Dispose();
            }
            if (firstBuffer != null)
            {
                firstBuffer.Dispose();
            }
            if (secondBuffer != null)
            {
                secondBuffer.Dispose();
            }
            if (thirdBuffer != null)
            {
                thirdBuffer.Dispose();
            }
            if (fourthBuffer != null)
            {
                fourthBuffer.Dispose();
            }
            if (firstPasswordBuffer != null)
            {
                firstPasswordBuffer.Dispose();
            }
            if (secondPasswordBuffer != null)
            {
                secondPasswordBuffer.Dispose();
            }
            if (firstOutputBuffer != null)
            {
                firstOutputBuffer.Dispose();
            }
            if (secondOutputBuffer != null)
            {
                secondOutputBuffer.Dispose();
            }
            if (thirdOutputBuffer != null)
            {
                thirdOutputBuffer.Dispose();
            }
            if (fourthOutputBuffer != null)
            {
                fourthOutputBuffer.Dispose();
            }
        }
        return result;
    }

    /// <summary>
    /// useDefault sends an empty descriptor instead of keyMedia.
    /// </summary>
    private static int SetKeyMediaPassword(bool useDefault, ContextData keyMedia)
    {
        NativeBuffer keyMediaBuffer = null;
        int result;
        try
        {
            // Example: useDefault true sends the empty buffer whatever keyMedia holds. useDefault
            // false sends a copy of keyMedia.
            if (useDefault)
            {
                keyMediaBuffer = new NativeBuffer();
            }
            else
            {
                keyMediaBuffer = new NativeBuffer(keyMedia);
            }
            // Only the descriptor address goes to the library, and this wrapper passes no
            // password.
            int error = EUSetKeyMediaPassword(keyMediaBuffer.Address());
            if (error != 0)
            {
                result = error;
            }
            else
            {
                // No value is read back, so the return code alone tells the caller whether the
                // library accepted the call.
                result = 0;
            }
        }
        catch (NativeException ex)
        {
            result = ex.ErrorCode();
        }
        catch (Exception)
        {
            result = 65535;
        }
        finally
        {
            if (keyMediaBuffer != null)
            {
                keyMediaBuffer.Dispose();
            }
        }
        return result;
    }

    /// <summary>
    /// With useDefault, both keyMedia and password go as empty buffers, so password is ignored.
    /// </summary>
    private static int ChangePrivateKeyPassword(bool useDefault, ContextData keyMedia, string password)
    {
        NativeBuffer keyMediaBuffer = null;
        NativeBuffer passwordBuffer = null;
        int result;
        try
        {
            // Both buffers start empty, which is what the library receives when useDefault is
            // true.
            keyMediaBuffer = new NativeBuffer();
            passwordBuffer = new NativeBuffer();
            if (!useDefault)
            {
                // keyMedia and password are replaced together, so the library never gets one of
                // them without the other.
                keyMediaBuffer = new NativeBuffer(keyMedia);
                passwordBuffer = new NativeBuffer(password);
            }
            // Only the two addresses are passed. The password goes without a length.
            int error = EUChangePrivateKeyPassword(keyMediaBuffer.Address(), passwordBuffer.Address());
            if (error != 0)
            {
                result = error;
            }
            else
            {
                result = 0;
            }
        }
        catch (NativeException ex)
        {
            result = ex.ErrorCode();
        }
        catch (Exception)
        {
            result = 65535;
        }
        finally
        {
            // Both buffers exist by this point unless a constructor threw, and each is disposed on
            // its own.
            if (keyMediaBuffer != null)
            {
                keyMediaBuffer.Dispose();
            }
            if (passwordBuffer != null)
            {
                passwordBuffer.Dispose();
            }
        }
        return result;
    }

    /// <summary>
    /// data is re-protected from the old password to the new one. The result comes back as new
    /// bytes, and data itself is not modified here.
    /// </summary>
    private static int ChangeSoftwarePrivateKeyPassword(byte[] data, string oldPassword, string newPassword, out byte[] output)
    {
        NativeBuffer dataBuffer = null;
        NativeBuffer oldPasswordBuffer = null;
        NativeBuffer newPasswordBuffer = null;
        NativeBuffer outputBuffer = null;
        output = null;
        int result;
        try
        {
            // All four buffers are created with no null branches, so null passwords go through the
            // one-argument constructor as given.
            dataBuffer = new NativeBuffer(data);
            oldPasswordBuffer = new NativeBuffer(oldPassword);
            newPasswordBuffer = new NativeBuffer(newPassword);
            outputBuffer = new NativeBuffer(true);
            // data goes with its length, then the old and new password addresses, then the output
            // address and its length slot.
            int error = EUChangeSoftwarePrivateKeyPassword(dataBuffer.Address(), dataBuffer.Length(), oldPasswordBuffer.Address(), newPasswordBuffer.Address(), outputBuffer.Address(), outputBuffer.LengthAddress());
            if (error != 0)
            {
                result = error;
            }
            else
            {
                // The re-protected bytes are copied into a new array before finally disposes the
                // output buffer.
                output = outputBuffer.ToByteArray();
                result = 0;
            }
        }
        catch (NativeException ex)
        {
            result = ex.ErrorCode();
        }
        catch (Exception)
        {
            result = 65535;
        }
        finally
        {
            // The four buffers are released independently, and output stays null on every failure
            // path.
            if (dataBuffer != null)
            {
                dataBuffer.Dispose();
            }
            if (oldPasswordBuffer != null)
            {
                oldPasswordBuffer.Dispose();
            }
            if (newPasswordBuffer != null)
            {
                newPasswordBuffer.Dispose();
            }
            if (outputBuffer != null)
            {
                outputBuffer.Dispose();
            }
        }
        return result;
    }
}
