/*
 * Wraps native EU* functions for transport and crypto headers, ID card device contexts, a
 * signing-server client and a client-list context, each as a private static method of the partial
 * NativeInterop class. Every wrapper follows one pattern. It copies inputs into NativeBuffer
 * instances and passes their pointers, and lengths where needed, to the native function. It reads
 * outputs back from other NativeBuffer instances only when the native result is zero, and disposes
 * every buffer in finally. Each method returns an int status: the native code when non-zero, the
 * code of a caught NativeException, 65535 for any other exception, and 0 on success. The open
 * calls hand back an IntPtr context that later card and client-list wrappers take as their first
 * argument; the methods keep no state between calls.
 */
using System;
using System.Runtime.InteropServices;

public sealed partial class NativeInterop
{
    /// <summary>
    /// Splits data into a length value and a payload through EUParseTransportHeader and returns
    /// both in info. Length and Payload are set only after the native call returns 0, so on any
    /// non-zero status info stays at its default and callers must check the status first.
    /// </summary>
    private static int ParseTransportHeader(byte[] data, out BinaryBlob info)
    {
        // Buffers start as null so the finally block disposes only those that were actually
        // created if a constructor throws partway through.
        NativeBuffer input = null;
        NativeBuffer length = null;
        NativeBuffer payload = null;
        info = default(BinaryBlob);
        try
        {
            input = new NativeBuffer(data);
            // LongSize slot for the integer the native call writes; ReadInt32 takes it back as a
            // 32-bit value.
            length = new NativeBuffer(NativeBuffer.LongSize);
            // Variable-size output: the native call receives both this buffer's pointer and its
            // GetLengthPointer, and ReadBytes later reads the payload from it.
            payload = new NativeBuffer(true);
            int res = EUParseTransportHeader(input.GetPointer(), input.GetLength(), length.GetPointer(), payload.GetPointer(), payload.GetLengthPointer());
            // A native failure code is returned unchanged and nothing is read from the output
            // buffers.
            if (res != 0)
                return res;
            // Outputs are read inside try, while their buffers still exist; the finally block
            // disposes them afterwards.
            info.Length = length.ReadInt32();
            info.Payload = payload.ReadBytes();
        }
        catch (NativeException e)
        {
            // A NativeException supplies its own code, which becomes the status instead of the
            // generic 65535.
            return e.GetErrorCode();
        }
        catch (Exception)
        {
            // Any other exception, for example from allocating or reading a buffer, is folded into
            // the single status 65535.
            return 65535;
        }
        finally
        {
            // Runs on every path, including the early returns inside try, so native memory is
            // released whether or not the call succeeded.
            input?.Dispose();
            length?.Dispose();
            payload?.Dispose();
        }
        // Reached only when the native call returned 0 and every read completed.
        return 0;
    }

    /// <summary>
    /// Builds a crypto header from name and mode through EUAppendCryptoHeader and returns the
    /// resulting bytes in output, which stays null on failure. mode is passed to the native call as
    /// its integer value.
    /// </summary>
    private static int AppendCryptoHeader(string name, ConnectionMode mode, byte[] data, out byte[] output)
    {
        NativeBuffer nameBuffer = null;
        NativeBuffer input = null;
        NativeBuffer result = null;
        output = null;
        try
        {
            input = new NativeBuffer(data);
            // A null name is sent as an empty NativeBuffer instead of being rejected, so the call
            // still goes through without a name.
            nameBuffer = name != null ? new NativeBuffer(name) : new NativeBuffer();
            result = new NativeBuffer(true);
            int res = EUAppendCryptoHeader(nameBuffer.GetPointer(), (int)mode, input.GetPointer(), input.GetLength(), result.GetPointer(), result.GetLengthPointer());
            if (res != 0)
                return res;
            // Assigned only after a zero status, so output stays null after any failure or
            // exception.
            output = result.ReadBytes();
        }
        catch (NativeException e)
        {
            return e.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            nameBuffer?.Dispose();
            input?.Dispose();
            result?.Dispose();
        }
        return 0;
    }

    /// <summary>
    /// Extracts a name, a kind, a size and a payload from data through EUParseCryptoHeader into
    /// details, which stays default on failure. The kind integer is cast straight to ConnectionMode
    /// with no range check, so a value outside the enum gives an unnamed enum value and not an
    /// error.
    /// </summary>
    private static int ParseCryptoHeader(byte[] data, out DetailsResult details)
    {
        NativeBuffer input = null;
        NativeBuffer name = null;
        NativeBuffer kind = null;
        NativeBuffer size = null;
        NativeBuffer payload = null;
        details = default(DetailsResult);
        try
        {
            input = new NativeBuffer(data);
            // The name comes back in a fixed buffer of 4 bytes that ReadString reads after the
            // call.
            name = new NativeBuffer(4);
            kind = new NativeBuffer(NativeBuffer.LongSize);
            size = new NativeBuffer(NativeBuffer.LongSize);
            payload = new NativeBuffer(true);
            // The payload is passed as a pointer plus length pointer, while name, kind and size
            // each get a single slot.
            int res = EUParseCryptoHeader(input.GetPointer(), input.GetLength(), name.GetPointer(), kind.GetPointer(), size.GetPointer(), payload.GetPointer(), payload.GetLengthPointer());
            if (res != 0)
                return res;
            // The fields are filled in order; if a later read throws, the earlier fields are
            // already set while the method returns 65535.
            details.Name = name.ReadString();
            details.Kind = (ConnectionMode)kind.ReadInt32();
            details.Size = size.ReadInt32();
            details.Payload = payload.ReadBytes();
        }
        catch (NativeException e)
        {
            return e.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            input?.Dispose();
            name?.Dispose();
            kind?.Dispose();
            size?.Dispose();
            payload?.Dispose();
        }
        return 0;
    }

    /// <summary>
    /// Returns one virtual device name per call through text and uses handle as in/out enumeration
    /// state. The handle is copied into a pointer-sized buffer whose address the native call
    /// receives, so the native side can store a handle there.
    /// </summary>
    private static int DevCtxEnumVirtual(ref IntPtr handle, out string text)
    {
        NativeBuffer textBuffer = null;
        NativeBuffer handleBuffer = null;
        text = null;
        try
        {
            // Fixed 257-byte buffer that receives the device name.
            textBuffer = new NativeBuffer(257);
            handleBuffer = new NativeBuffer(Marshal.SizeOf(typeof(IntPtr)));
            // The caller's current handle goes into the slot before the call, so both IntPtr.Zero
            // and an earlier handle reach the native function.
            Marshal.WriteIntPtr(handleBuffer.GetPointer(), handle);
            int res = EUDevCtxEnumVirtual(handleBuffer.GetPointer(), textBuffer.GetPointer());
            if (res != 0)
                return res;
            text = textBuffer.ReadString();
            // Only a zero handle is replaced with the value the native call stored. A non-zero
            // handle is left as passed, so a caller that starts from IntPtr.Zero receives the
            // handle once, and passing that handle back leaves it unchanged.
            if (handle == IntPtr.Zero)
                handle = handleBuffer.ReadIntPtr();
        }
        catch (NativeException e)
        {
            return e.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            textBuffer?.Dispose();
            handleBuffer?.Dispose();
        }
        return 0;
    }

    /// <summary>
    /// Enumerates devices as DevCtxEnumVirtual does virtual ones, but the handle is passed by value
    /// and never updated.
    /// </summary>
    private static int DevCtxEnum(IntPtr handle, out string text)
    {
        NativeBuffer textBuffer = null;
        text = null;
        try
        {
            // Same fixed 257-byte name buffer as in DevCtxEnumVirtual.
            textBuffer = new NativeBuffer(257);
            int res = EUDevCtxEnum(handle, textBuffer.GetPointer());
            if (res != 0)
                return res;
            // text is assigned only on success; after a failure it stays null.
            text = textBuffer.ReadString();
        }
        catch (NativeException e)
        {
            return e.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            textBuffer?.Dispose();
        }
        return 0;
    }

    /// <summary>
    /// Closes a device context through EUDevCtxClose. The native return value is not examined, so
    /// the status is 0 unless an exception is thrown. Any exception, NativeException included,
    /// becomes 65535.
    /// </summary>
    private static int Release(IntPtr context)
    {
        try
        {
            EUDevCtxClose(context);
        }
        catch (Exception)
        {
            return 65535;
        }
        return 0;
    }

    /// <summary>
    /// Opens an ID card device context from a type name, a device name and a password plus flags,
    /// and returns the handle in context. The handle is read back from a pointer-sized buffer after
    /// the call, and context stays IntPtr.Zero on any failure.
    /// </summary>
    private static int OpenIDCard(string typeName, string deviceName, string password, int flags, out IntPtr context)
    {
        NativeBuffer typeBuffer = null;
        NativeBuffer deviceBuffer = null;
        NativeBuffer passwordBuffer = null;
        NativeBuffer contextBuffer = null;
        context = IntPtr.Zero;
        try
        {
            typeBuffer = new NativeBuffer(typeName);
            deviceBuffer = new NativeBuffer(deviceName);
            // The password is copied into a native buffer only for this call, and finally disposes
            // it with the other buffers.
            passwordBuffer = new NativeBuffer(password);
            contextBuffer = new NativeBuffer(Marshal.SizeOf(typeof(IntPtr)));
            int res = EUDevCtxOpenIDCard(typeBuffer.GetPointer(), deviceBuffer.GetPointer(), passwordBuffer.GetPointer(), flags, contextBuffer.GetPointer());
            if (res != 0)
                return res;
            // Read only after a zero status, so a failed open never hands out whatever the slot
            // held.
            context = contextBuffer.ReadIntPtr();
        }
        catch (NativeException e)
        {
            return e.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            typeBuffer?.Dispose();
            deviceBuffer?.Dispose();
            passwordBuffer?.Dispose();
            contextBuffer?.Dispose();
        }
        return 0;
    }

    /// <summary>
    /// Passes an open context and two password strings to EUDevCtxChangeIDCardPasswords. The only
    /// result is the status: a non-zero native code is returned and success falls through to 0.
    /// </summary>
    private static int ChangeIDCardPasswords(IntPtr context, string firstPassword, string secondPassword)
    {
        NativeBuffer firstBuffer = null;
        NativeBuffer secondBuffer = null;
        try
        {
            firstBuffer = new NativeBuffer(firstPassword);
            secondBuffer = new NativeBuffer(secondPassword);
            int res = EUDevCtxChangeIDCardPasswords(context, firstBuffer.GetPointer(), secondBuffer.GetPointer());
            if (res != 0)
                return res;
        }
        catch (NativeException e)
        {
            return e.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            firstBuffer?.Dispose();
            secondBuffer?.Dispose();
        }
        return 0;
    }

    /// <summary>
    /// Same buffer handling as ChangeIDCardPasswords, but calls EUDevCtxAuthenticateIDCard with the
    /// context and the two password strings.
    /// </summary>
    private static int AuthenticateIDCard(IntPtr context, string firstPassword, string secondPassword)
    {
        NativeBuffer firstBuffer = null;
        NativeBuffer secondBuffer = null;
        try
        {
            firstBuffer = new NativeBuffer(firstPassword);
            secondBuffer = new NativeBuffer(secondPassword);
            int res = EUDevCtxAuthenticateIDCard(context, firstBuffer.GetPointer(), secondBuffer.GetPointer());
            if (res != 0)
                return res;
        }
        catch (NativeException e)
        {
            return e.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            firstBuffer?.Dispose();
            secondBuffer?.Dispose();
        }
        return 0;
    }

    /// <summary>
    /// Asks the native side to verify the card data selected by dataType. No buffers are needed
    /// because both arguments are passed by value. With only a general catch, a NativeException
    /// also becomes 65535 here and does not keep its own code.
    /// </summary>
    private static int VerifyIDCardData(IntPtr context, byte dataType)
    {
        try
        {
            int res = EUDevCtxVerifyIDCardData(context, dataType);
            if (res != 0)
                return res;
        }
        catch (Exception)
        {
            return 65535;
        }
        return 0;
    }

    /// <summary>
    /// Writes data for dataType to the card through EUDevCtxUpdateIDCardData. key is passed to the
    /// native call unchanged, together with the data pointer and its length.
    /// </summary>
    private static int UpdateIDCardData(IntPtr context, IntPtr key, byte dataType, byte[] data)
    {
        NativeBuffer input = null;
        try
        {
            // data is copied into native memory and disposed in finally after the call.
            input = new NativeBuffer(data);
            int res = EUDevCtxUpdateIDCardData(context, key, dataType, input.GetPointer(), input.GetLength());
            if (res != 0)
                return res;
        }
        catch (NativeException e)
        {
            return e.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            input?.Dispose();
        }
        return 0;
    }

    /// <summary>
    /// Fetches the item at index for dataType into data. data is ref and not out, so on failure it
    /// keeps the value the caller passed in and is not reset to null.
    /// </summary>
    private static int DevCtxEnumIDCardData(IntPtr context, byte dataType, int index, ref byte[] data)
    {
        NativeBuffer output = null;
        try
        {
            output = new NativeBuffer(true);
            // Variable-size output, passed as a data pointer plus length pointer like the other
            // byte results.
            int res = EUDevCtxEnumIDCardData(context, dataType, index, output.GetPointer(), output.GetLengthPointer());
            if (res != 0)
                return res;
            data = output.ReadBytes();
        }
        catch (NativeException e)
        {
            return e.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            output?.Dispose();
        }
        return 0;
    }

    /// <summary>
    /// Returns the change date of the item at index for dataType as a SYSTEMTIME, left at its
    /// default on failure.
    /// </summary>
    private static int EnumIDCardDataChangeDate(IntPtr context, byte dataType, int index, out SYSTEMTIME changeDate)
    {
        NativeBuffer timeBuffer = null;
        changeDate = default(SYSTEMTIME);
        try
        {
            // Sized with Marshal.SizeOf(SYSTEMTIME) so the native struct fits exactly in the
            // buffer.
            timeBuffer = new NativeBuffer(Marshal.SizeOf(typeof(SYSTEMTIME)));
            int res = EUDevCtxEnumIDCardDataChangeDate(context, dataType, index, timeBuffer.GetPointer());
            if (res != 0)
                return res;
            // Marshal.PtrToStructure copies the struct into a managed value before finally
            // disposes the buffer.
            changeDate = (SYSTEMTIME)Marshal.PtrToStructure(timeBuffer.GetPointer(), typeof(SYSTEMTIME));
        }
        catch (NativeException e)
        {
            return e.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            timeBuffer?.Dispose();
        }
        return 0;
    }

    /// <summary>
    /// Sends the document string for verification against the open card context; the status is the
    /// only result.
    /// </summary>
    private static int VerifyIDCardSecurityObjectDocument(IntPtr context, string document)
    {
        NativeBuffer documentBuffer = null;
        try
        {
            documentBuffer = new NativeBuffer(document);
            int res = EUDevCtxVerifyIDCardSecurityObjectDocument(context, documentBuffer.GetPointer());
            if (res != 0)
                return res;
        }
        catch (NativeException e)
        {
            return e.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            documentBuffer?.Dispose();
        }
        return 0;
    }

    /// <summary>
    /// Passes a list of byte arrays, data and name to EUDevCtxInternalAuthenticateIDCard.
    /// NativeBuffer.AllocateArrays fills itemPointers and itemLengths from items, and the native
    /// call receives items.Length together with both.
    /// </summary>
    private static int InternalAuthenticateIDCard(IntPtr context, byte[][] items, byte[] data, string name)
    {
        NativeBuffer input = null;
        NativeBuffer nameBuffer = null;
        // Both IntPtr values start at IntPtr.Zero before AllocateArrays sets them through ref.
        IntPtr itemPointers = IntPtr.Zero;
        IntPtr itemLengths = IntPtr.Zero;
        try
        {
            // The arrays are allocated first, before the single-value buffers are created.
            NativeBuffer.AllocateArrays(items, ref itemPointers, ref itemLengths);
            input = new NativeBuffer(data);
            nameBuffer = new NativeBuffer(name);
            int res = EUDevCtxInternalAuthenticateIDCard(context, items.Length, itemPointers, itemLengths, input.GetPointer(), input.GetLength(), nameBuffer.GetPointer());
            if (res != 0)
                return res;
        }
        catch (NativeException e)
        {
            return e.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            input?.Dispose();
            nameBuffer?.Dispose();
            // FreeArrays is called with the same count, items.Length, that the native call
            // received.
            NativeBuffer.FreeArrays(items.Length, itemPointers, itemLengths);
        }
        return 0;
    }

    /// <summary>
    /// Like OpenIDCard, but passes three extra integer parameters through to the extended native
    /// open call.
    /// </summary>
    private static int OpenIDCardEx(string typeName, string deviceName, string password, int first, int second, int third, out IntPtr context)
    {
        NativeBuffer typeBuffer = null;
        NativeBuffer deviceBuffer = null;
        NativeBuffer passwordBuffer = null;
        NativeBuffer contextBuffer = null;
        context = IntPtr.Zero;
        try
        {
            typeBuffer = new NativeBuffer(typeName);
            deviceBuffer = new NativeBuffer(deviceName);
            passwordBuffer = new NativeBuffer(password);
            contextBuffer = new NativeBuffer(Marshal.SizeOf(typeof(IntPtr)));
            int res = EUDevCtxOpenIDCardEx(typeBuffer.GetPointer(), deviceBuffer.GetPointer(), passwordBuffer.GetPointer(), first, second, third, contextBuffer.GetPointer());
            if (res != 0)
                return res;
            context = contextBuffer.ReadIntPtr();
        }
        catch (NativeException e)
        {
            return e.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            typeBuffer?.Dispose();
            deviceBuffer?.Dispose();
            passwordBuffer?.Dispose();
            contextBuffer?.Dispose();
        }
        return 0;
    }

    /// <summary>
    /// Calls the native e-sign activation for the card context. It does not close the context,
    /// which stays open afterwards.
    /// </summary>
    private static int ActivateIDCardESign(IntPtr context)
    {
        try
        {
            int res = EUDevCtxActivateIDCardESign(context);
            if (res != 0)
                return res;
        }
        catch (NativeException e)
        {
            return e.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        return 0;
    }

    /// <summary>
    /// Reads the version of the card behind context into version, which stays 0 on failure. The
    /// value comes from a LongSize buffer read back as a 32-bit int.
    /// </summary>
    private static int GetIDCardVersion(IntPtr context, out int version)
    {
        NativeBuffer versionBuffer = null;
        version = 0;
        try
        {
            versionBuffer = new NativeBuffer(NativeBuffer.LongSize);
            int res = EUDevCtxGetIDCardVersion(context, versionBuffer.GetPointer());
            if (res != 0)
                return res;
            version = versionBuffer.ReadInt32();
        }
        catch (NativeException e)
        {
            return e.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            versionBuffer?.Dispose();
        }
        return 0;
    }

    /// <summary>
    /// Reads the card version from a device chosen by type name and device name, without an open
    /// context. version stays 0 on failure.
    /// </summary>
    private static int DevCtxGetIDCardVersionFromDevice(string typeName, string deviceName, out int version)
    {
        NativeBuffer typeBuffer = null;
        NativeBuffer deviceBuffer = null;
        NativeBuffer versionBuffer = null;
        version = 0;
        try
        {
            typeBuffer = new NativeBuffer(typeName);
            deviceBuffer = new NativeBuffer(deviceName);
            versionBuffer = new NativeBuffer(NativeBuffer.LongSize);
            int res = EUDevCtxGetIDCardVersionFromDevice(typeBuffer.GetPointer(), deviceBuffer.GetPointer(), versionBuffer.GetPointer());
            if (res != 0)
                return res;
            version = versionBuffer.ReadInt32();
        }
        catch (NativeException e)
        {
            return e.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            typeBuffer?.Dispose();
            deviceBuffer?.Dispose();
            versionBuffer?.Dispose();
        }
        return 0;
    }

    /// <summary>
    /// Same as InternalAuthenticateIDCard, but also passes extraData and extraName to the native call that ignores
    /// a key. items must not be null, for the same reason as in InternalAuthenticateIDCard.
    /// </summary>
    private static int InternalAuthenticateIDCardWithIgnoringKey(IntPtr context, byte[][] items, byte[] data, string name, byte[] extraData, string extraName)
    {
        NativeBuffer input = null;
        NativeBuffer nameBuffer = null;
        NativeBuffer extraInput = null;
        NativeBuffer extraNameBuffer = null;
        IntPtr itemPointers = IntPtr.Zero;
        IntPtr itemLengths = IntPtr.Zero;
        try
        {
            // Allocation order matches InternalAuthenticateIDCard, and the arrays are freed in
            // finally with the same count.
            NativeBuffer.AllocateArrays(items, ref itemPointers, ref itemLengths);
            input = new NativeBuffer(data);
            nameBuffer = new NativeBuffer(name);
            // extraData is passed with its own length, and extraName after it.
            extraInput = new NativeBuffer(extraData);
            extraNameBuffer = new NativeBuffer(extraName);
            int res = EUDevCtxInternalAuthenticateIDCardWithIgnoringKey(context, items.Length, itemPointers, itemLengths, input.GetPointer(), input.GetLength(), nameBuffer.GetPointer(), extraInput.GetPointer(), extraInput.GetLength(), extraNameBuffer.GetPointer());
            if (res != 0)
                return res;
        }
        catch (NativeException e)
        {
            return e.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            input?.Dispose();
            nameBuffer?.Dispose();
            extraInput?.Dispose();
            extraNameBuffer?.Dispose();
            NativeBuffer.FreeArrays(items.Length, itemPointers, itemLengths);
        }
        return 0;
    }

    /// <summary>
    /// Opens a context for a virtual device given only its name, with the same pointer-slot
    /// read-back as OpenIDCard. context stays IntPtr.Zero on failure.
    /// </summary>
    private static int OpenIDCardVirtual(string deviceName, out IntPtr context)
    {
        NativeBuffer deviceBuffer = null;
        NativeBuffer contextBuffer = null;
        context = IntPtr.Zero;
        try
        {
            deviceBuffer = new NativeBuffer(deviceName);
            contextBuffer = new NativeBuffer(Marshal.SizeOf(typeof(IntPtr)));
            int res = EUDevCtxOpenIDCardVirtual(deviceBuffer.GetPointer(), contextBuffer.GetPointer());
            if (res != 0)
                return res;
            context = contextBuffer.ReadIntPtr();
        }
        catch (NativeException e)
        {
            return e.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            deviceBuffer?.Dispose();
            contextBuffer?.Dispose();
        }
        return 0;
    }

    /// <summary>
    /// Calls EUDevCtxGenerateIDCardISPrivateKey on an open context with kind, three strings and
    /// options, and returns two byte arrays. Both outputs start as null.
    /// </summary>
    private static int GenerateCardKey(IntPtr context, int kind, string first, string second, string third, int options, out byte[] firstOutput, out byte[] secondOutput)
    {
        NativeBuffer firstBuffer = null;
        NativeBuffer secondBuffer = null;
        NativeBuffer thirdBuffer = null;
        NativeBuffer firstResult = null;
        NativeBuffer secondResult = null;
        firstOutput = null;
        secondOutput = null;
        try
        {
            firstBuffer = new NativeBuffer(first);
            secondBuffer = new NativeBuffer(second);
            thirdBuffer = new NativeBuffer(third);
            firstResult = new NativeBuffer(true);
            secondResult = new NativeBuffer(true);
            // Each result is passed as a data pointer plus its own length pointer.
            int res = EUDevCtxGenerateIDCardISPrivateKey(context, kind, firstBuffer.GetPointer(), secondBuffer.GetPointer(), thirdBuffer.GetPointer(), options, firstResult.GetPointer(), firstResult.GetLengthPointer(), secondResult.GetPointer(), secondResult.GetLengthPointer());
            if (res != 0)
                return res;
            // The two outputs are read in order. If reading the second one throws, firstOutput is
            // already set while the method returns 65535.
            firstOutput = firstResult.ReadBytes();
            secondOutput = secondResult.ReadBytes();
        }
        catch (NativeException e)
        {
            return e.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            firstBuffer?.Dispose();
            secondBuffer?.Dispose();
            thirdBuffer?.Dispose();
            firstResult?.Dispose();
            secondResult?.Dispose();
        }
        return 0;
    }

    /// <summary>
    /// Sends a reset for operationId to the signing server at address and port on behalf of userId.
    /// The port is passed as a string, and the status is the only result.
    /// </summary>
    private static int ResetServerOperation(string address, string port, string userId, string operationId)
    {
        NativeBuffer addressBuffer = null;
        NativeBuffer portBuffer = null;
        NativeBuffer userBuffer = null;
        NativeBuffer operationBuffer = null;
        try
        {
            addressBuffer = new NativeBuffer(address);
            portBuffer = new NativeBuffer(port);
            userBuffer = new NativeBuffer(userId);
            operationBuffer = new NativeBuffer(operationId);
            int res = EUSServerClientResetOperation(addressBuffer.GetPointer(), portBuffer.GetPointer(), userBuffer.GetPointer(), operationBuffer.GetPointer());
            if (res != 0)
                return res;
        }
        catch (NativeException e)
        {
            return e.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            addressBuffer?.Dispose();
            portBuffer?.Dispose();
            userBuffer?.Dispose();
            operationBuffer?.Dispose();
        }
        return 0;
    }

    /// <summary>
    /// Starts a server-side signing of either a text or a byte array and returns a result string.
    /// first, second and text may be null, and each null is sent as an empty NativeBuffer. address,
    /// port, userId and name are always built from the given strings.
    /// </summary>
    private static int SignHashAsync(string address, string port, string userId, string first, string second, string text, byte[] data, string name, out string result)
    {
        NativeBuffer addressBuffer = null;
        NativeBuffer portBuffer = null;
        NativeBuffer userBuffer = null;
        NativeBuffer firstBuffer = null;
        NativeBuffer secondBuffer = null;
        NativeBuffer textBuffer = null;
        NativeBuffer dataBuffer = null;
        NativeBuffer nameBuffer = null;
        NativeBuffer resultBuffer = null;
        result = null;
        try
        {
            addressBuffer = new NativeBuffer(address);
            portBuffer = new NativeBuffer(port);
            userBuffer = new NativeBuffer(userId);
            firstBuffer = first != null ? new NativeBuffer(first) : new NativeBuffer();
            secondBuffer = second != null ? new NativeBuffer(second) : new NativeBuffer();
            textBuffer = text != null ? new NativeBuffer(text) : new NativeBuffer();
            // data is used only when text is null. With text = "abc" and data = {1, 2}, dataBuffer
            // is empty and its empty length is what the native call receives, so the text takes
            // precedence.
            dataBuffer = text == null && data != null ? new NativeBuffer(data) : new NativeBuffer();
            nameBuffer = new NativeBuffer(name);
            // Created with false, and only its pointer goes to the native call, with no length
            // pointer. ReadString reads the result after a zero status.
            resultBuffer = new NativeBuffer(false);
            int res = EUSServerClientSignHashAsync(addressBuffer.GetPointer(), portBuffer.GetPointer(), userBuffer.GetPointer(), firstBuffer.GetPointer(), secondBuffer.GetPointer(), textBuffer.GetPointer(), dataBuffer.GetPointer(), dataBuffer.GetLength(), nameBuffer.GetPointer(), resultBuffer.GetPointer());
            if (res != 0)
                return res;
            result = resultBuffer.ReadString();
        }
        catch (NativeException e)
        {
            return e.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            addressBuffer?.Dispose();
            portBuffer?.Dispose();
            userBuffer?.Dispose();
            firstBuffer?.Dispose();
            secondBuffer?.Dispose();
            textBuffer?.Dispose();
            dataBuffer?.Dispose();
            nameBuffer?.Dispose();
            resultBuffer?.Dispose();
        }
        return 0;
    }

    /// <summary>
    /// Polls the state of operationId. text and data act as selectors as well as outputs: a
    /// non-null text requests a string result, otherwise a non-null data requests bytes. If both
    /// are null, neither is requested nor changed.
    /// </summary>
    private static int CheckSignHashStatus(string address, string port, string userId, string operationId, ref string text, ref byte[] data)
    {
        NativeBuffer addressBuffer = null;
        NativeBuffer portBuffer = null;
        NativeBuffer userBuffer = null;
        NativeBuffer operationBuffer = null;
        NativeBuffer textBuffer = null;
        NativeBuffer dataBuffer = null;
        try
        {
            addressBuffer = new NativeBuffer(address);
            portBuffer = new NativeBuffer(port);
            userBuffer = new NativeBuffer(userId);
            operationBuffer = new NativeBuffer(operationId);
            // Only the selected output gets a real buffer; the other one is an empty NativeBuffer.
            textBuffer = text != null ? new NativeBuffer(false) : new NativeBuffer();
            dataBuffer = text == null && data != null ? new NativeBuffer(true) : new NativeBuffer();
            int res = EUSServerClientCheckSignHashStatus(addressBuffer.GetPointer(), portBuffer.GetPointer(), userBuffer.GetPointer(), operationBuffer.GetPointer(), textBuffer.GetPointer(), dataBuffer.GetPointer(), dataBuffer.GetLengthPointer());
            if (res != 0)
                return res;
            // After success the selected output is replaced with the native result, or with null
            // when its buffer reports IsNull. For example, text = "" on input with no text
            // returned gives text = null.
            if (text != null)
                text = !textBuffer.IsNull() ? textBuffer.ReadString() : null;
            else if (data != null)
                data = !dataBuffer.IsNull() ? dataBuffer.ReadBytes() : null;
        }
        catch (NativeException e)
        {
            return e.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            addressBuffer?.Dispose();
            portBuffer?.Dispose();
            userBuffer?.Dispose();
            operationBuffer?.Dispose();
            textBuffer?.Dispose();
            dataBuffer?.Dispose();
        }
        return 0;
    }

    /// <summary>
    /// Starts a server-side signing of several items and returns a result string. names and values
    /// are built into NativeBuffers, or into empty buffers when null. items becomes native arrays
    /// only when values is null.
    /// </summary>
    private static int SignHashesAsync(string address, string port, string userId, string first, string second, string[] names, string[] values, byte[][] items, string name, out string result)
    {
        NativeBuffer addressBuffer = null;
        NativeBuffer portBuffer = null;
        NativeBuffer userBuffer = null;
        NativeBuffer firstBuffer = null;
        NativeBuffer secondBuffer = null;
        NativeBuffer namesBuffer = null;
        NativeBuffer valuesBuffer = null;
        NativeBuffer nameBuffer = null;
        NativeBuffer resultBuffer = null;
        IntPtr itemPointers = IntPtr.Zero;
        IntPtr itemLengths = IntPtr.Zero;
        result = null;
        try
        {
            addressBuffer = new NativeBuffer(address);
            portBuffer = new NativeBuffer(port);
            userBuffer = new NativeBuffer(userId);
            firstBuffer = first != null ? new NativeBuffer(first) : new NativeBuffer();
            secondBuffer = second != null ? new NativeBuffer(second) : new NativeBuffer();
            namesBuffer = names != null ? new NativeBuffer(names) : new NativeBuffer();
            valuesBuffer = values != null ? new NativeBuffer(values) : new NativeBuffer();
            nameBuffer = new NativeBuffer(name);
            resultBuffer = new NativeBuffer(false);
            // When values is given, itemPointers and itemLengths stay IntPtr.Zero and no item
            // arrays are built.
            if (values == null && items != null)
                NativeBuffer.AllocateArrays(items, ref itemPointers, ref itemLengths);
            // The item count is items.Length, or 0 when items is null.
            int res = EUSServerClientSignHashesAsync(addressBuffer.GetPointer(), portBuffer.GetPointer(), userBuffer.GetPointer(), firstBuffer.GetPointer(), secondBuffer.GetPointer(), namesBuffer.GetPointer(), valuesBuffer.GetPointer(), items != null ? items.Length : 0, itemPointers, itemLengths, nameBuffer.GetPointer(), resultBuffer.GetPointer());
            if (res != 0)
                return res;
            result = resultBuffer.ReadString();
        }
        catch (NativeException e)
        {
            return e.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            addressBuffer?.Dispose();
            portBuffer?.Dispose();
            userBuffer?.Dispose();
            firstBuffer?.Dispose();
            secondBuffer?.Dispose();
            namesBuffer?.Dispose();
            valuesBuffer?.Dispose();
            // FreeArrays runs whenever items is non-null, with the same count the native call
            // received.
            if (items != null)
                NativeBuffer.FreeArrays(items.Length, itemPointers, itemLengths);
            nameBuffer?.Dispose();
            resultBuffer?.Dispose();
        }
        return 0;
    }

    /// <summary>
    /// Polls a multi-item signing operation and returns its entries. entries starts as an empty
    /// array, which is what callers get on failure. After success it is null when no entry pointer
    /// came back, and otherwise holds countBuffer's value worth of EntryInfo items read through
    /// ReadEntries.
    /// </summary>
    private static int CheckSignHashesStatus(string address, string port, string userId, string operationId, out EntryInfo[] entries)
    {
        NativeBuffer addressBuffer = null;
        NativeBuffer portBuffer = null;
        NativeBuffer userBuffer = null;
        NativeBuffer operationBuffer = null;
        NativeBuffer entriesBuffer = null;
        NativeBuffer countBuffer = null;
        entries = new EntryInfo[0];
        try
        {
            addressBuffer = new NativeBuffer(address);
            portBuffer = new NativeBuffer(port);
            userBuffer = new NativeBuffer(userId);
            operationBuffer = new NativeBuffer(operationId);
            // One slot for a native pointer to the entries and one int-sized slot for their count.
            entriesBuffer = new NativeBuffer(Marshal.SizeOf(typeof(IntPtr)));
            countBuffer = new NativeBuffer(Marshal.SizeOf(typeof(int)));
            // Zeroes the pointer slot before the call, so a slot the native side leaves untouched
            // still holds zero when IsNull checks it.
            Marshal.WriteIntPtr(entriesBuffer.GetPointer(), IntPtr.Zero);
            int res = EUSServerClientCheckSignHashesStatus(addressBuffer.GetPointer(), portBuffer.GetPointer(), userBuffer.GetPointer(), operationBuffer.GetPointer(), entriesBuffer.GetPointer(), countBuffer.GetPointer());
            if (res != 0)
                return res;
            // The count is read only when a pointer came back. Failure leaves the empty array,
            // while success with no pointer gives null, so the two cases differ.
            entries = !entriesBuffer.IsNull() ? entriesBuffer.ReadEntries(countBuffer.ReadInt32()) : null;
        }
        catch (NativeException e)
        {
            return e.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            addressBuffer?.Dispose();
            portBuffer?.Dispose();
            userBuffer?.Dispose();
            operationBuffer?.Dispose();
            entriesBuffer?.Dispose();
            countBuffer?.Dispose();
        }
        return 0;
    }

    /// <summary>
    /// Starts server-side generation of a private key for userId and returns a result string.
    /// first, second, third and text may be null and are then sent as empty buffers.
    /// </summary>
    private static int GeneratePrivateKeyAsync(string address, string port, string userId, string first, string second, string third, int kind, bool enabled, int length, string text, int options, out string result)
    {
        NativeBuffer addressBuffer = null;
        NativeBuffer portBuffer = null;
        NativeBuffer userBuffer = null;
        NativeBuffer firstBuffer = null;
        NativeBuffer secondBuffer = null;
        NativeBuffer thirdBuffer = null;
        NativeBuffer textBuffer = null;
        NativeBuffer resultBuffer = null;
        result = null;
        try
        {
            addressBuffer = new NativeBuffer(address);
            portBuffer = new NativeBuffer(port);
            userBuffer = new NativeBuffer(userId);
            firstBuffer = first != null ? new NativeBuffer(first) : new NativeBuffer();
            secondBuffer = second != null ? new NativeBuffer(second) : new NativeBuffer();
            thirdBuffer = third != null ? new NativeBuffer(third) : new NativeBuffer();
            textBuffer = text != null ? new NativeBuffer(text) : new NativeBuffer();
            resultBuffer = new NativeBuffer(false);
            // enabled is sent as 1 or 0, while kind, length and options pass through unchanged.
            int res = EUSServerClientGeneratePrivateKeyAsync(addressBuffer.GetPointer(), portBuffer.GetPointer(), userBuffer.GetPointer(), firstBuffer.GetPointer(), secondBuffer.GetPointer(), thirdBuffer.GetPointer(), kind, enabled ? 1 : 0, length, textBuffer.GetPointer(), options, resultBuffer.GetPointer());
            if (res != 0)
                return res;
            result = resultBuffer.ReadString();
        }
        catch (NativeException e)
        {
            return e.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            addressBuffer?.Dispose();
            portBuffer?.Dispose();
            userBuffer?.Dispose();
            firstBuffer?.Dispose();
            secondBuffer?.Dispose();
            thirdBuffer?.Dispose();
            textBuffer?.Dispose();
            resultBuffer?.Dispose();
        }
        return 0;
    }

    /// <summary>
    /// Polls a key-generation operation and returns up to three data/text pairs, all starting as
    /// null.
    /// </summary>
    private static int CheckGeneratePrivateKeyStatus(string address, string port, string userId, string operationId, out byte[] firstData, out string firstText, out byte[] secondData, out string secondText, out byte[] thirdData, out string thirdText)
    {
        NativeBuffer addressBuffer = null;
        NativeBuffer portBuffer = null;
        NativeBuffer userBuffer = null;
        NativeBuffer operationBuffer = null;
        NativeBuffer firstDataBuffer = null;
        NativeBuffer firstTextBuffer = null;
        NativeBuffer secondDataBuffer = null;
        NativeBuffer secondTextBuffer = null;
        NativeBuffer thirdDataBuffer = null;
        NativeBuffer thirdTextBuffer = null;
        firstData = null;
        firstText = null;
        secondData = null;
        secondText = null;
        thirdData = null;
        thirdText = null;
        try
        {
            addressBuffer = new NativeBuffer(address);
            portBuffer = new NativeBuffer(port);
            userBuffer = new NativeBuffer(userId);
            operationBuffer = new NativeBuffer(operationId);
            firstDataBuffer = new NativeBuffer(true);
            // Each pair uses a variable-size byte buffer with a length pointer and a fixed
            // 1041-byte text buffer.
            firstTextBuffer = new NativeBuffer(1041);
            secondDataBuffer = new NativeBuffer(true);
            secondTextBuffer = new NativeBuffer(1041);
            thirdDataBuffer = new NativeBuffer(true);
            thirdTextBuffer = new NativeBuffer(1041);
            int res = EUSServerClientCheckGeneratePrivateKeyStatus(addressBuffer.GetPointer(), portBuffer.GetPointer(), userBuffer.GetPointer(), operationBuffer.GetPointer(),
                firstDataBuffer.GetPointer(), firstDataBuffer.GetLengthPointer(), firstTextBuffer.GetPointer(),
                secondDataBuffer.GetPointer(), secondDataBuffer.GetLengthPointer(), secondTextBuffer.GetPointer(),
                thirdDataBuffer.GetPointer(), thirdDataBuffer.GetLengthPointer(), thirdTextBuffer.GetPointer());
            if (res != 0)
                return res;
            // After success, each of the six outputs is set only if its buffer is not IsNull, so
            // any of them may stay null independently of the others.
            if (!firstDataBuffer.IsNull())
                firstData = firstDataBuffer.ReadBytes();
            if (!firstTextBuffer.IsNull())
                firstText = firstTextBuffer.ReadString();
            if (!secondDataBuffer.IsNull())
                secondData = secondDataBuffer.ReadBytes();
            if (!secondTextBuffer.IsNull())
                secondText = secondTextBuffer.ReadString();
            if (!thirdDataBuffer.IsNull())
                thirdData = thirdDataBuffer.ReadBytes();
            if (!thirdTextBuffer.IsNull())
                thirdText = thirdTextBuffer.ReadString();
        }
        catch (NativeException e)
        {
            return e.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            addressBuffer?.Dispose();
            portBuffer?.Dispose();
            userBuffer?.Dispose();
            operationBuffer?.Dispose();
            firstDataBuffer?.Dispose();
            firstTextBuffer?.Dispose();
            secondDataBuffer?.Dispose();
            secondTextBuffer?.Dispose();
            thirdDataBuffer?.Dispose();
            thirdTextBuffer?.Dispose();
        }
        return 0;
    }

    /// <summary>
    /// Opens a client-list context from three strings; it has to be released with CloseClientsContext.
    /// </summary>
    private static int OpenClientsContext(string first, string second, string third, out IntPtr context)
    {
        NativeBuffer firstBuffer = null;
        NativeBuffer secondBuffer = null;
        NativeBuffer thirdBuffer = null;
        NativeBuffer contextBuffer = null;
        context = IntPtr.Zero;
        try
        {
            firstBuffer = new NativeBuffer(first);
            secondBuffer = new NativeBuffer(second);
            thirdBuffer = new NativeBuffer(third);
            contextBuffer = new NativeBuffer(Marshal.SizeOf(typeof(IntPtr)));
            int res = EUClientsCtxOpen(firstBuffer.GetPointer(), secondBuffer.GetPointer(), thirdBuffer.GetPointer(), contextBuffer.GetPointer());
            if (res != 0)
                return res;
            // Read only after a zero status; context stays IntPtr.Zero otherwise.
            context = contextBuffer.ReadIntPtr();
        }
        catch (NativeException e)
        {
            return e.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            firstBuffer?.Dispose();
            secondBuffer?.Dispose();
            thirdBuffer?.Dispose();
            contextBuffer?.Dispose();
        }
        return 0;
    }

    /// <summary>
    /// Same shape as Release, for a client-list context. The native close result is not examined,
    /// so only an exception changes the status from 0 to 65535.
    /// </summary>
    private static int CloseClientsContext(IntPtr context)
    {
        try
        {
            EUClientsCtxClose(context);
        }
        catch (Exception)
        {
            return 65535;
        }
        return 0;
    }

    /// <summary>
    /// Reads the client at index from a client-list context into four strings and an integer. The
    /// strings stay null and the number 0 unless the native call returns 0.
    /// </summary>
    private static int EnumClients(IntPtr context, int index, out string first, out string second, out int number, out string third, out string fourth)
    {
        NativeBuffer firstBuffer = null;
        NativeBuffer secondBuffer = null;
        NativeBuffer numberBuffer = null;
        NativeBuffer thirdBuffer = null;
        NativeBuffer fourthBuffer = null;
        first = null;
        second = null;
        number = 0;
        third = null;
        fourth = null;
        try
        {
            // The text outputs use fixed buffers of 64, 32, 64 and 16 bytes. The number comes from
            // a LongSize slot read back as Int32.
            firstBuffer = new NativeBuffer(64);
            secondBuffer = new NativeBuffer(32);
            numberBuffer = new NativeBuffer(NativeBuffer.LongSize);
            thirdBuffer = new NativeBuffer(64);
            fourthBuffer = new NativeBuffer(16);
            int res = EUClientsCtxEnumClients(context, index, firstBuffer.GetPointer(), secondBuffer.GetPointer(), numberBuffer.GetPointer(), thirdBuffer.GetPointer(), fourthBuffer.GetPointer());
            if (res != 0)
                return res;
            // Read in order; if a later read throws, the earlier outputs are already set while the
            // method returns 65535.
            first = firstBuffer.ReadString();
            second = secondBuffer.ReadString();
            number = numberBuffer.ReadInt32();
            third = thirdBuffer.ReadString();
            fourth = fourthBuffer.ReadString();
        }
        catch (NativeException e)
        {
            return e.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            firstBuffer?.Dispose();
            secondBuffer?.Dispose();
            numberBuffer?.Dispose();
            thirdBuffer?.Dispose();
            fourthBuffer?.Dispose();
        }
        return 0;
    }
}
