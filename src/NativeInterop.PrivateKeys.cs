/*
 * Wraps native private-key, key-store and own-certificate functions in static helpers that return
 * an int status. The status is 0 on success, the native function's nonzero code unchanged, the
 * code carried by a NativeException in most helpers, or 65535 for any other exception. Most
 * helpers marshal their managed arguments into NativeBuffer objects and pass those buffers'
 * pointers to the matching EU function. They copy results into out or ref parameters only after a
 * zero return and dispose their buffers in a finally block. Outputs are preset before the call, so
 * a nonzero status leaves them null, empty, zero or default. Ctx-prefixed helpers pass an IntPtr
 * context to the native call, and most also pass it to the NativeBuffer constructors that receive
 * output.
 */
using System;
using System.Runtime.InteropServices;

public sealed partial class NativeInterop
{
    /// <summary>
    /// Calls EUBackupPrivateKey with one pointer for the source key media and one for the target.
    /// When useDefault is true, the pointers come from argument-less buffers and source and target
    /// are never marshalled.
    /// </summary>
    private static int BackupPrivateKey(bool useDefault, ContextData source, ContextData target)
    {
        NativeBuffer sourceBuffer = null;
        NativeBuffer targetBuffer = null;
        try
        {
            // Argument-less buffers are built first, so the native call has two buffers to read
            // pointers from whichever branch runs.
            sourceBuffer = new NativeBuffer();
            targetBuffer = new NativeBuffer();
            if (!useDefault)
            {
                // With useDefault false, the marshalled key media descriptions replace the
                // argument-less buffers as the source and target of both pointers.
                sourceBuffer = new NativeBuffer(source);
                targetBuffer = new NativeBuffer(target);
            }
            // A nonzero result is returned as it is. Control reaches the final return 0 only when
            // the native call reports 0.
            int error = EUBackupPrivateKey(sourceBuffer.GetPointer(), targetBuffer.GetPointer());
            if (error != 0)
            {
                return error;
            }
        }
        catch (NativeException exception)
        {
            // A NativeException thrown anywhere in the try block carries its own code, and that
            // code is returned instead of the generic 65535.
            return exception.GetErrorCode();
        }
        catch (Exception)
        {
            // Any other exception becomes 65535, so the caller cannot tell its type or message
            // from the result.
            return 65535;
        }
        finally
        {
            // The null checks cover a constructor that throws before both variables are assigned.
            // Disposal then touches only what exists.
            if (sourceBuffer != null)
            {
                sourceBuffer.Dispose();
            }
            if (targetBuffer != null)
            {
                targetBuffer.Dispose();
            }
        }
        return 0;
    }

    /// <summary>
    /// Runs the native private-key destroy on one key. When useDefault is true, the argument-less
    /// buffer is passed and keyMedia is ignored.
    /// </summary>
    private static int DestroyPrivateKey(bool useDefault, ContextData keyMedia)
    {
        NativeBuffer keyMediaBuffer = null;
        try
        {
            // The argument-less buffer is the default pointer source. It is replaced only on the
            // useDefault-false branch.
            keyMediaBuffer = new NativeBuffer();
            if (!useDefault)
            {
                keyMediaBuffer = new NativeBuffer(keyMedia);
            }
            // The single buffer pointer is the only argument. A nonzero status flows back
            // unchanged.
            int error = EUDestroyPrivateKey(keyMediaBuffer.GetPointer());
            if (error != 0)
            {
                return error;
            }
        }
        catch (NativeException exception)
        {
            return exception.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            if (keyMediaBuffer != null)
            {
                keyMediaBuffer.Dispose();
            }
        }
        return 0;
    }

    /// <summary>
    /// Fetches key info for the key described by keyMedia. keyInfo stays null on any failure.
    /// </summary>
    private static int GetKeyInfo(ContextData keyMedia, out byte[] keyInfo)
    {
        NativeBuffer outputBuffer = null;
        NativeBuffer keyMediaBuffer = null;
        keyInfo = null;
        try
        {
            keyMediaBuffer = new NativeBuffer(keyMedia);
            // The buffer built with true is the output receiver. Both its data pointer and its
            // size pointer go to the native call, and ToBytes copies the result after success.
            outputBuffer = new NativeBuffer(true);
            int error = EUGetKeyInfo(keyMediaBuffer.GetPointer(), outputBuffer.GetPointer(), outputBuffer.GetSizePointer());
            if (error != 0)
            {
                return error;
            }
            // keyInfo is assigned only after a zero status, so every error path leaves the null
            // set above.
            keyInfo = outputBuffer.ToBytes();
        }
        catch (NativeException exception)
        {
            return exception.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            if (keyMediaBuffer != null)
            {
                keyMediaBuffer.Dispose();
            }
            if (outputBuffer != null)
            {
                outputBuffer.Dispose();
            }
        }
        return 0;
    }

    /// <summary>
    /// Returns key info for a private key held in memory and opened with password. The key bytes go
    /// to EUGetKeyInfoBinary as a pointer plus GetLength, the password as a text pointer, and the
    /// result comes back through an output buffer built with true.
    /// </summary>
    private static int GetKeyInfoBinary(byte[] privateKey, string password, out byte[] keyInfo)
    {
        NativeBuffer keyBuffer = null;
        NativeBuffer passwordBuffer = null;
        NativeBuffer outputBuffer = null;
        // keyInfo is preset before the try, so a native error code and a caught exception both
        // leave it null.
        keyInfo = null;
        try
        {
            keyBuffer = new NativeBuffer(privateKey);
            passwordBuffer = new NativeBuffer(password);
            outputBuffer = new NativeBuffer(true);
            // Argument order is key pointer, key length, password pointer, then the output pointer
            // and its size pointer.
            int error = EUGetKeyInfoBinary(keyBuffer.GetPointer(), keyBuffer.GetLength(), passwordBuffer.GetPointer(), outputBuffer.GetPointer(), outputBuffer.GetSizePointer());
            if (error != 0)
            {
                return error;
            }
            // The result is copied into a managed array before finally disposes the output buffer.
            keyInfo = outputBuffer.ToBytes();
        }
        catch (NativeException exception)
        {
            return exception.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            // Each of the three buffers is disposed on its own null check, so a failure while
            // building the password or output buffer still frees the key buffer.
            if (keyBuffer != null)
            {
                keyBuffer.Dispose();
            }
            if (passwordBuffer != null)
            {
                passwordBuffer.Dispose();
            }
            if (outputBuffer != null)
            {
                outputBuffer.Dispose();
            }
        }
        return 0;
    }

    /// <summary>
    /// Same as GetKeyInfoBinary, but the private key is read from the file named by fileName.
    /// </summary>
    private static int GetKeyInfoFile(string fileName, string password, out byte[] keyInfo)
    {
        NativeBuffer fileNameBuffer = null;
        NativeBuffer passwordBuffer = null;
        NativeBuffer outputBuffer = null;
        keyInfo = null;
        try
        {
            // Unlike the in-memory variant, no length is passed. The file name and the password
            // both travel as text buffers.
            fileNameBuffer = new NativeBuffer(fileName);
            passwordBuffer = new NativeBuffer(password);
            outputBuffer = new NativeBuffer(true);
            // The native side receives the file name pointer in place of key bytes and length; the
            // output pointer pair is the same as in the in-memory variant.
            int error = EUGetKeyInfoFile(fileNameBuffer.GetPointer(), passwordBuffer.GetPointer(), outputBuffer.GetPointer(), outputBuffer.GetSizePointer());
            if (error != 0)
            {
                return error;
            }
            // keyInfo is set only on this success path and stays null on every other path.
            keyInfo = outputBuffer.ToBytes();
        }
        catch (NativeException exception)
        {
            return exception.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            if (fileNameBuffer != null)
            {
                fileNameBuffer.Dispose();
            }
            if (passwordBuffer != null)
            {
                passwordBuffer.Dispose();
            }
            if (outputBuffer != null)
            {
                outputBuffer.Dispose();
            }
        }
        return 0;
    }

    /// <summary>
    /// Reads the alias of the entry selected by index from a JKS container held in memory. alias
    /// starts as string.Empty and keeps that value on any failure, so callers must check the status
    /// rather than test for null.
    /// </summary>
    private static int EnumJKSPrivateKeys(byte[] container, int index, out string alias)
    {
        NativeBuffer containerBuffer = null;
        NativeBuffer aliasBuffer = null;
        alias = string.Empty;
        try
        {
            containerBuffer = new NativeBuffer(container);
            // The alias buffer uses the false constructor, unlike the true one used for byte
            // outputs. Only its data pointer is passed, with no size pointer, and ToText reads the
            // result back.
            aliasBuffer = new NativeBuffer(false);
            // The container goes in as pointer plus length, and index is passed as a plain int
            // with no range check here.
            int error = EUEnumJKSPrivateKeys(containerBuffer.GetPointer(), containerBuffer.GetLength(), index, aliasBuffer.GetPointer());
            if (error != 0)
            {
                return error;
            }
            // ToText runs only after a zero status. On error the preset empty string is returned
            // to the caller.
            alias = aliasBuffer.ToText();
        }
        catch (NativeException exception)
        {
            return exception.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            if (containerBuffer != null)
            {
                containerBuffer.Dispose();
            }
            if (aliasBuffer != null)
            {
                aliasBuffer.Dispose();
            }
        }
        return 0;
    }

    /// <summary>
    /// File-based variant of EnumJKSPrivateKeys. It reads the alias at index from the key-store file.
    /// </summary>
    private static int EnumJKSPrivateKeysFile(string fileName, int index, out string alias)
    {
        NativeBuffer fileNameBuffer = null;
        NativeBuffer aliasBuffer = null;
        alias = string.Empty;
        try
        {
            // The file name replaces the container pointer and length. The rest of the call
            // follows the in-memory variant.
            fileNameBuffer = new NativeBuffer(fileName);
            aliasBuffer = new NativeBuffer(false);
            // Only three arguments are passed: file name pointer, index and alias pointer.
            int error = EUEnumJKSPrivateKeysFile(fileNameBuffer.GetPointer(), index, aliasBuffer.GetPointer());
            if (error != 0)
            {
                return error;
            }
            alias = aliasBuffer.ToText();
        }
        catch (NativeException exception)
        {
            return exception.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            if (fileNameBuffer != null)
            {
                fileNameBuffer.Dispose();
            }
            if (aliasBuffer != null)
            {
                aliasBuffer.Dispose();
            }
        }
        return 0;
    }

    /// <summary>
    /// Takes the private key stored under alias in an in-memory JKS container, together with an
    /// array of certificates. The key comes back through a byte output buffer, and the certificates
    /// come back as a native array whose items, count and sizes pointers belong to a
    /// CallbackRegistration.
    /// </summary>
    private static int GetJKSPrivateKey(byte[] container, string alias, out byte[] privateKey, out byte[][] certificates)
    {
        NativeBuffer containerBuffer = null;
        NativeBuffer aliasBuffer = null;
        NativeBuffer keyBuffer = null;
        CallbackRegistration certificatesRegistration = null;
        // Both outputs start null and are set together only after a zero status, so a caller never
        // sees a key without its certificate array.
        privateKey = null;
        certificates = null;
        try
        {
            containerBuffer = new NativeBuffer(container);
            aliasBuffer = new NativeBuffer(alias);
            keyBuffer = new NativeBuffer(true);
            // The registration is built with EUFreeCertificatesArray as its delegate. It supplies
            // the three pointers the native call fills and is disposed in finally with the other
            // buffers.
            certificatesRegistration = new CallbackRegistration(new CallbackRegistration.AllocateDelegate(EUFreeCertificatesArray));
            // The argument order is container pointer and length, alias, key pointer and size
            // pointer, then certificate items, count and sizes.
            int error = EUGetJKSPrivateKey(containerBuffer.GetPointer(), containerBuffer.GetLength(), aliasBuffer.GetPointer(), keyBuffer.GetPointer(), keyBuffer.GetSizePointer(), certificatesRegistration.GetItemsPointer(), certificatesRegistration.GetCountPointer(), certificatesRegistration.GetSizesPointer());
            if (error != 0)
            {
                return error;
            }
            privateKey = keyBuffer.ToBytes();
            // ToByteArrays(true) turns the native array into one managed byte array per
            // certificate.
            certificates = certificatesRegistration.ToByteArrays(true);
        }
        catch (NativeException exception)
        {
            return exception.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            if (containerBuffer != null)
            {
                containerBuffer.Dispose();
            }
            if (aliasBuffer != null)
            {
                aliasBuffer.Dispose();
            }
            if (keyBuffer != null)
            {
                keyBuffer.Dispose();
            }
            // The registration is disposed last, after the plain buffers, on success and failure
            // alike.
            if (certificatesRegistration != null)
            {
                certificatesRegistration.Dispose();
            }
        }
        return 0;
    }

    /// <summary>
    /// File-based variant of GetJKSPrivateKey. It takes the same outputs and handles the
    /// certificate array the same way.
    /// </summary>
    private static int GetJKSPrivateKeyFile(string fileName, string alias, out byte[] privateKey, out byte[][] certificates)
    {
        NativeBuffer fileNameBuffer = null;
        NativeBuffer aliasBuffer = null;
        NativeBuffer keyBuffer = null;
        CallbackRegistration certificatesRegistration = null;
        privateKey = null;
        certificates = null;
        try
        {
            // The file name takes the place of the in-memory container pointer and length. The
            // alias still uses the plain string constructor.
            fileNameBuffer = new NativeBuffer(fileName);
            aliasBuffer = new NativeBuffer(alias);
            keyBuffer = new NativeBuffer(true);
            certificatesRegistration = new CallbackRegistration(new CallbackRegistration.AllocateDelegate(EUFreeCertificatesArray));
            // The pointers are the same as in the in-memory variant, minus the container length.
            int error = EUGetJKSPrivateKeyFile(fileNameBuffer.GetPointer(), aliasBuffer.GetPointer(), keyBuffer.GetPointer(), keyBuffer.GetSizePointer(), certificatesRegistration.GetItemsPointer(), certificatesRegistration.GetCountPointer(), certificatesRegistration.GetSizesPointer());
            if (error != 0)
            {
                return error;
            }
            privateKey = keyBuffer.ToBytes();
            // The certificate array is converted only after the key bytes have been copied.
            certificates = certificatesRegistration.ToByteArrays(true);
        }
        catch (NativeException exception)
        {
            return exception.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            if (fileNameBuffer != null)
            {
                fileNameBuffer.Dispose();
            }
            if (aliasBuffer != null)
            {
                aliasBuffer.Dispose();
            }
            if (keyBuffer != null)
            {
                keyBuffer.Dispose();
            }
            if (certificatesRegistration != null)
            {
                certificatesRegistration.Dispose();
            }
        }
        return 0;
    }

    /// <summary>
    /// Releases a buffer holding a pointer to a native device-info structure. It reads that
    /// pointer, passes it to EUFreeKeyMediaDeviceInfo, and then disposes the buffer itself.
    /// </summary>
    private static int ReleaseBuffer(NativeBuffer buffer)
    {
        // A null buffer returns 0 at once, so callers can pass a buffer whose creation failed.
        if (buffer == null)
        {
            return 0;
        }
        try
        {
            // A zero data pointer returns 0 before the free, but finally still disposes the
            // buffer.
            if (buffer.GetPointer() == IntPtr.Zero)
            {
                return 0;
            }
            // ReadPointer(false) fetches the structure pointer stored in the buffer.
            // GetKeyMediaDeviceInfo zeroes that slot before its native call, so the value read
            // here is IntPtr.Zero unless the native side wrote one.
            EUFreeKeyMediaDeviceInfo(buffer.ReadPointer(false));
        }
        catch (Exception)
        {
            // There is no NativeException case here, so any exception, that type included, returns
            // 65535. GetKeyMediaDeviceInfo ignores this return value.
            return 65535;
        }
        finally
        {
            // Disposal runs on every path past the null check, including the early zero-pointer
            // return.
            buffer.Dispose();
        }
        return 0;
    }

    /// <summary>
    /// Gets device info for the key media described by keyMedia. The returned structure is freed in
    /// finally.
    /// </summary>
    private static int GetKeyMediaDeviceInfo(ContextData keyMedia, out InfoBlock info)
    {
        NativeBuffer keyMediaBuffer = null;
        NativeBuffer infoBuffer = null;
        info = default(InfoBlock);
        try
        {
            keyMediaBuffer = new NativeBuffer(keyMedia);
            // The buffer is one pointer wide. The native call gets its address and may store a
            // structure pointer in it.
            infoBuffer = new NativeBuffer(NativeBuffer.PointerSize);
            // Zeroing the slot first means that, if the native call writes nothing, ReleaseBuffer
            // reads IntPtr.Zero rather than whatever the new allocation held.
            Marshal.WriteIntPtr(infoBuffer.GetPointer(), IntPtr.Zero);
            int error = EUGetKeyMediaDeviceInfo(keyMediaBuffer.GetPointer(), infoBuffer.GetPointer());
            if (error != 0)
            {
                return error;
            }
            // InfoBlock is built from the stored structure pointer before finally frees that
            // structure.
            info = new InfoBlock(infoBuffer.ReadPointer(false));
        }
        catch (NativeException exception)
        {
            return exception.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            if (keyMediaBuffer != null)
            {
                keyMediaBuffer.Dispose();
            }
            // ReleaseBuffer accepts null, so it is called without a check. It frees the native
            // structure and disposes the slot.
            ReleaseBuffer(infoBuffer);
        }
        return 0;
    }

    /// <summary>
    /// Reads one of the context's own certificates by index and keyType. It returns a
    /// DetailedRecord built from a native pointer and the raw certificate bytes.
    /// </summary>
    private static int CtxGetOwnCertificate(IntPtr context, int index, int keyType, out DetailedRecord info, out byte[] certificate)
    {
        NativeBuffer infoBuffer = null;
        NativeBuffer certificateBuffer = null;
        info = default(DetailedRecord);
        certificate = null;
        try
        {
            // A pointer-sized slot receives the native record pointer. It is zeroed first, so the
            // release in finally sees IntPtr.Zero if the native call wrote nothing.
            infoBuffer = new NativeBuffer(Marshal.SizeOf(typeof(IntPtr)));
            Marshal.WriteIntPtr(infoBuffer.GetPointer(), IntPtr.Zero);
            // The certificate output buffer is built with true and the context, which differs from
            // the context-free true buffers of the non-Ctx helpers.
            certificateBuffer = new NativeBuffer(true, context);
            int error = EUCtxGetOwnCertificate(context, index, keyType, infoBuffer.GetPointer(), certificateBuffer.GetPointer(), certificateBuffer.GetSizePointer());
            if (error != 0)
            {
                return error;
            }
            // The record is read from the native pointer before finally releases it, and the
            // certificate bytes are copied just after.
            info = new DetailedRecord(infoBuffer.ReadPointer(false));
            certificate = certificateBuffer.ToBytes();
        }
        catch (NativeException exception)
        {
            return exception.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            // The info slot is released with the context on every path, including the one where
            // the slot was never created.
            ReleaseBuffer(infoBuffer, context);
            if (certificateBuffer != null)
            {
                certificateBuffer.Dispose();
            }
        }
        return 0;
    }

    /// <summary>
    /// Enumerates the context's own certificates one index at a time. It has the same output and
    /// release rules as CtxGetOwnCertificate, but without a key-type filter.
    /// </summary>
    private static int CtxEnumOwnCertificates(IntPtr context, int index, out DetailedRecord info, out byte[] certificate)
    {
        NativeBuffer infoBuffer = null;
        NativeBuffer certificateBuffer = null;
        info = default(DetailedRecord);
        certificate = null;
        try
        {
            // The zeroed pointer slot follows the same reasoning as in CtxGetOwnCertificate.
            infoBuffer = new NativeBuffer(Marshal.SizeOf(typeof(IntPtr)));
            Marshal.WriteIntPtr(infoBuffer.GetPointer(), IntPtr.Zero);
            certificateBuffer = new NativeBuffer(true, context);
            // index is the only selector. No keyType is passed.
            int error = EUCtxEnumOwnCertificates(context, index, infoBuffer.GetPointer(), certificateBuffer.GetPointer(), certificateBuffer.GetSizePointer());
            if (error != 0)
            {
                return error;
            }
            // Both outputs are filled only after a zero status. Otherwise info stays default and
            // certificate stays null.
            info = new DetailedRecord(infoBuffer.ReadPointer(false));
            certificate = certificateBuffer.ToBytes();
        }
        catch (NativeException exception)
        {
            return exception.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            // The release uses the context here too, before the certificate buffer is disposed.
            ReleaseBuffer(infoBuffer, context);
            if (certificateBuffer != null)
            {
                certificateBuffer.Dispose();
            }
        }
        return 0;
    }

    /// <summary>
    /// Reads entry index of the context's private-key info: two DWORD values and a list of names,
    /// combined into an ArgumentList.
    /// </summary>
    private static int CtxEnumPrivateKeyInfo(IntPtr context, int index, out ArgumentList info)
    {
        NativeBuffer firstValueBuffer = null;
        NativeBuffer secondValueBuffer = null;
        NativeBuffer countBuffer = null;
        NativeBuffer namesBuffer = null;
        info = default(ArgumentList);
        try
        {
            // Three DWORD-sized buffers receive the two values and the name count.
            firstValueBuffer = new NativeBuffer(NativeBuffer.DwordSize);
            secondValueBuffer = new NativeBuffer(NativeBuffer.DwordSize);
            countBuffer = new NativeBuffer(NativeBuffer.DwordSize);
            // The names buffer uses the false constructor with the context. ToStringArray converts
            // it after the call.
            namesBuffer = new NativeBuffer(false, context);
            int error = EUCtxEnumPrivateKeyInfo(context, index, firstValueBuffer.GetPointer(), secondValueBuffer.GetPointer(), countBuffer.GetPointer(), namesBuffer.GetPointer());
            if (error != 0)
            {
                return error;
            }
            string[] names = namesBuffer.ToStringArray();
            // The parsed names must match the count the native call reported. A mismatch returns 2
            // and leaves info at default. Example: a count of 3 with only 2 parsed names returns
            // 2.
            if (names.Length != countBuffer.ToInt32())
            {
                return 2;
            }
            // ArgumentList is built only after the count check, from the two DWORD values and the
            // names.
            info = new ArgumentList(firstValueBuffer.ToInt32(), secondValueBuffer.ToInt32(), names);
        }
        catch (NativeException exception)
        {
            return exception.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            if (firstValueBuffer != null)
            {
                firstValueBuffer.Dispose();
            }
            if (secondValueBuffer != null)
            {
                secondValueBuffer.Dispose();
            }
            if (countBuffer != null)
            {
                countBuffer.Dispose();
            }
            if (namesBuffer != null)
            {
                namesBuffer.Dispose();
            }
        }
        return 0;
    }

    /// <summary>
    /// Exports a container from the context's key and returns its bytes. password and
    /// containerPassword travel as two separate text pointers in that order.
    /// </summary>
    private static int CtxExportPrivateKeyContainer(IntPtr context, string password, string containerPassword, out byte[] container)
    {
        NativeBuffer passwordBuffer = null;
        NativeBuffer containerPasswordBuffer = null;
        NativeBuffer containerBuffer = null;
        container = null;
        try
        {
            passwordBuffer = new NativeBuffer(password);
            containerPasswordBuffer = new NativeBuffer(containerPassword);
            containerBuffer = new NativeBuffer(true, context);
            // The container comes back through a context-bound output buffer and its size pointer.
            int error = EUCtxExportPrivateKeyContainer(context, passwordBuffer.GetPointer(), containerPasswordBuffer.GetPointer(), containerBuffer.GetPointer(), containerBuffer.GetSizePointer());
            if (error != 0)
            {
                return error;
            }
            // container stays null unless the native call returned 0.
            container = containerBuffer.ToBytes();
        }
        catch (NativeException exception)
        {
            return exception.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            if (passwordBuffer != null)
            {
                passwordBuffer.Dispose();
            }
            if (containerPasswordBuffer != null)
            {
                containerPasswordBuffer.Dispose();
            }
            if (containerBuffer != null)
            {
                containerBuffer.Dispose();
            }
        }
        return 0;
    }

    /// <summary>
    /// Exports a PFX container from the context's key. flags and names are parallel arrays of equal
    /// length, and names.Length is passed as their count.
    /// </summary>
    private static int CtxExportPrivateKeyPFXContainer(IntPtr context, string password, bool flag, bool[] flags, string[] names, out byte[] container)
    {
        NativeBuffer passwordBuffer = null;
        NativeBuffer flagsBuffer = null;
        NativeBuffer namesBuffer = null;
        NativeBuffer containerBuffer = null;
        container = null;
        // The length check runs before any buffer exists, so a mismatch returns 2 with nothing to
        // dispose. Example: 2 flags and 3 names return 2. Because this check is outside the try, a
        // null array throws to the caller instead of returning 65535.
        if (flags.Length != names.Length)
        {
            return 2;
        }
        try
        {
            passwordBuffer = new NativeBuffer(password);
            // The bool array and the string array each get their own buffer constructor, and only
            // their pointers reach the native call.
            flagsBuffer = new NativeBuffer(flags);
            namesBuffer = new NativeBuffer(names);
            containerBuffer = new NativeBuffer(true, context);
            // flag is passed as 1 or 0, followed by the count, then the flags and names pointers.
            int error = EUCtxExportPrivateKeyPFXContainer(context, passwordBuffer.GetPointer(), flag ? 1 : 0, names.Length, flagsBuffer.GetPointer(), namesBuffer.GetPointer(), containerBuffer.GetPointer(), containerBuffer.GetSizePointer());
            if (error != 0)
            {
                return error;
            }
            container = containerBuffer.ToBytes();
        }
        catch (NativeException exception)
        {
            return exception.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            if (passwordBuffer != null)
            {
                passwordBuffer.Dispose();
            }
            if (flagsBuffer != null)
            {
                flagsBuffer.Dispose();
            }
            if (namesBuffer != null)
            {
                namesBuffer.Dispose();
            }
            if (containerBuffer != null)
            {
                containerBuffer.Dispose();
            }
        }
        return 0;
    }

    /// <summary>
    /// File variant of CtxExportPrivateKeyContainer. It writes the container to fileName and has no output
    /// buffer.
    /// </summary>
    private static int CtxExportPrivateKeyContainerFile(IntPtr context, string fileName, string password, string containerPassword)
    {
        NativeBuffer fileNameBuffer = null;
        NativeBuffer passwordBuffer = null;
        NativeBuffer containerPasswordBuffer = null;
        try
        {
            fileNameBuffer = new NativeBuffer(fileName);
            passwordBuffer = new NativeBuffer(password);
            containerPasswordBuffer = new NativeBuffer(containerPassword);
            // No output buffer is built. The container is named by the file name pointer, and the
            // status is the only result.
            int error = EUCtxExportPrivateKeyContainerFile(context, fileNameBuffer.GetPointer(), passwordBuffer.GetPointer(), containerPasswordBuffer.GetPointer());
            if (error != 0)
            {
                return error;
            }
        }
        catch (NativeException exception)
        {
            return exception.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            if (fileNameBuffer != null)
            {
                fileNameBuffer.Dispose();
            }
            if (passwordBuffer != null)
            {
                passwordBuffer.Dispose();
            }
            if (containerPasswordBuffer != null)
            {
                containerPasswordBuffer.Dispose();
            }
        }
        return 0;
    }

    /// <summary>
    /// File variant of CtxExportPrivateKeyPFXContainer. It has the same pairing rule and the same pre-try
    /// length check, which returns 2.
    /// </summary>
    private static int CtxExportPrivateKeyPFXContainerFile(IntPtr context, string password, bool flag, bool[] flags, string[] names, string fileName)
    {
        NativeBuffer passwordBuffer = null;
        NativeBuffer flagsBuffer = null;
        NativeBuffer namesBuffer = null;
        NativeBuffer fileNameBuffer = null;
        // The check guards the count taken from names.Length below, which must also describe
        // flags.
        if (flags.Length != names.Length)
        {
            return 2;
        }
        try
        {
            passwordBuffer = new NativeBuffer(password);
            flagsBuffer = new NativeBuffer(flags);
            namesBuffer = new NativeBuffer(names);
            // The file name buffer is built last and replaces the output buffer and size pointer
            // of the in-memory variant.
            fileNameBuffer = new NativeBuffer(fileName);
            // The argument order matches the in-memory variant up to the names pointer, and the
            // file name pointer is the final argument.
            int error = EUCtxExportPrivateKeyPFXContainerFile(context, passwordBuffer.GetPointer(), flag ? 1 : 0, names.Length, flagsBuffer.GetPointer(), namesBuffer.GetPointer(), fileNameBuffer.GetPointer());
            if (error != 0)
            {
                return error;
            }
        }
        catch (NativeException exception)
        {
            return exception.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            if (passwordBuffer != null)
            {
                passwordBuffer.Dispose();
            }
            if (flagsBuffer != null)
            {
                flagsBuffer.Dispose();
            }
            if (namesBuffer != null)
            {
                namesBuffer.Dispose();
            }
            if (fileNameBuffer != null)
            {
                fileNameBuffer.Dispose();
            }
        }
        return 0;
    }

    /// <summary>
    /// Opens the context's private key with password and reads the certificate that matches it. It
    /// has the same output and release rules as CtxGetOwnCertificate.
    /// </summary>
    private static int CtxGetCertificateFromPrivateKey(IntPtr context, string password, out DetailedRecord info, out byte[] certificate)
    {
        NativeBuffer passwordBuffer = null;
        NativeBuffer infoBuffer = null;
        NativeBuffer certificateBuffer = null;
        info = default(DetailedRecord);
        certificate = null;
        try
        {
            passwordBuffer = new NativeBuffer(password);
            infoBuffer = new NativeBuffer(Marshal.SizeOf(typeof(IntPtr)));
            // The slot is zeroed before the call, so the release in finally always has a defined
            // value to read.
            Marshal.WriteIntPtr(infoBuffer.GetPointer(), IntPtr.Zero);
            certificateBuffer = new NativeBuffer(true, context);
            // The password pointer comes right after the context. The info slot and certificate
            // output follow in the same order as in CtxGetOwnCertificate.
            int error = EUCtxGetCertificateFromPrivateKey(context, passwordBuffer.GetPointer(), infoBuffer.GetPointer(), certificateBuffer.GetPointer(), certificateBuffer.GetSizePointer());
            if (error != 0)
            {
                return error;
            }
            info = new DetailedRecord(infoBuffer.ReadPointer(false));
            certificate = certificateBuffer.ToBytes();
        }
        catch (NativeException exception)
        {
            return exception.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            if (passwordBuffer != null)
            {
                passwordBuffer.Dispose();
            }
            // The password buffer is disposed first. The info slot is then released with the
            // context, and the certificate buffer is disposed last.
            ReleaseBuffer(infoBuffer, context);
            if (certificateBuffer != null)
            {
                certificateBuffer.Dispose();
            }
        }
        return 0;
    }

    /// <summary>
    /// Sets the status for own certificates of keyType through one native call with no buffers. Its
    /// single catch means a NativeException also returns 65535 instead of its own code.
    /// </summary>
    private static int ChangeOwnCertificatesStatus(int keyType, int status)
    {
        try
        {
            // keyType and status pass through unchanged. No range is checked here.
            int error = EUChangeOwnCertificatesStatus(keyType, status);
            if (error != 0)
            {
                return error;
            }
        }
        catch (Exception)
        {
            return 65535;
        }
        return 0;
    }

    /// <summary>
    /// Context-bound variant of ChangeOwnCertificatesStatus. Exceptions of every kind map to 65535 in the same
    /// way.
    /// </summary>
    private static int CtxChangeOwnCertificatesStatus(IntPtr context, int keyType, int status)
    {
        try
        {
            // The context is the first argument. keyType and status follow unchanged, as in the
            // context-free form.
            int error = EUCtxChangeOwnCertificatesStatus(context, keyType, status);
            if (error != 0)
            {
                return error;
            }
        }
        catch (Exception)
        {
            return 65535;
        }
        return 0;
    }

    /// <summary>
    /// Checks whether the named key exists on the key media and reports the answer through exists.
    /// The return value is only the status, so 0 with exists false means the check ran and found no
    /// key.
    /// </summary>
    private static int CtxIsNamedPrivateKeyExists(IntPtr context, ContextData keyMedia, string keyName, string password, out bool exists)
    {
        NativeBuffer keyMediaBuffer = null;
        NativeBuffer keyNameBuffer = null;
        NativeBuffer passwordBuffer = null;
        NativeBuffer existsBuffer = null;
        exists = false;
        try
        {
            keyMediaBuffer = new NativeBuffer(keyMedia);
            // The key name and password use the (string, bool) constructor, as in every
            // named-key call in this file. The other text arguments use the plain string
            // constructor.
            keyNameBuffer = new NativeBuffer(keyName, true);
            passwordBuffer = new NativeBuffer(password, true);
            // A DWORD-sized buffer receives the native yes or no value.
            existsBuffer = new NativeBuffer(NativeBuffer.DwordSize);
            int error = EUCtxIsNamedPrivateKeyExists(context, keyMediaBuffer.GetPointer(), keyNameBuffer.GetPointer(), passwordBuffer.GetPointer(), existsBuffer.GetPointer());
            if (error != 0)
            {
                return error;
            }
            // ToBoolean reads the DWORD the native call wrote. exists stays false on any nonzero
            // status or exception.
            exists = existsBuffer.ToBoolean();
        }
        catch (NativeException exception)
        {
            return exception.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            if (keyMediaBuffer != null)
            {
                keyMediaBuffer.Dispose();
            }
            if (keyNameBuffer != null)
            {
                keyNameBuffer.Dispose();
            }
            if (passwordBuffer != null)
            {
                passwordBuffer.Dispose();
            }
            if (existsBuffer != null)
            {
                existsBuffer.Dispose();
            }
        }
        return 0;
    }

    /// <summary>
    /// Passes key settings for two key types straight to the native call. Only the two parameter
    /// paths are marshalled as text, and flag becomes 1 or 0.
    /// </summary>
    private static int CtxMakeNewOwnCertificate(IntPtr context, int keyType, int keyLength, bool flag, int keyParameter, string parameterPath, int secondKeyType, int secondKeyLength, string secondParameterPath)
    {
        NativeBuffer parameterPathBuffer = null;
        NativeBuffer secondParameterPathBuffer = null;
        try
        {
            parameterPathBuffer = new NativeBuffer(parameterPath);
            secondParameterPathBuffer = new NativeBuffer(secondParameterPath);
            // The order is the first key's type, length, flag, parameter and path, then the second
            // key's type, length and path.
            int error = EUCtxMakeNewOwnCertificate(context, keyType, keyLength, flag ? 1 : 0, keyParameter, parameterPathBuffer.GetPointer(), secondKeyType, secondKeyLength, secondParameterPathBuffer.GetPointer());
            if (error != 0)
            {
                return error;
            }
        }
        catch (NativeException exception)
        {
            return exception.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            if (parameterPathBuffer != null)
            {
                parameterPathBuffer.Dispose();
            }
            if (secondParameterPathBuffer != null)
            {
                secondParameterPathBuffer.Dispose();
            }
        }
        return 0;
    }

    /// <summary>
    /// Sends up to four requests, each optional. A null array keeps the argument-less buffer in
    /// place for that slot.
    /// </summary>
    private static int CtxMakeNewOwnCertificateWithCR(IntPtr context, byte[] firstRequest, byte[] secondRequest, byte[] thirdRequest, byte[] fourthRequest)
    {
        NativeBuffer firstBuffer = null;
        NativeBuffer secondBuffer = null;
        NativeBuffer thirdBuffer = null;
        NativeBuffer fourthBuffer = null;
        try
        {
            // All four argument-less buffers are built up front, so every pointer and length pair
            // below has a buffer to read from.
            firstBuffer = new NativeBuffer();
            secondBuffer = new NativeBuffer();
            thirdBuffer = new NativeBuffer();
            fourthBuffer = new NativeBuffer();
            if (firstRequest != null)
            {
                firstBuffer = new NativeBuffer(firstRequest);
            }
            if (secondRequest != null)
            {
                secondBuffer = new NativeBuffer(secondRequest);
            }
            if (thirdRequest != null)
            {
                thirdBuffer = new NativeBuffer(thirdRequest);
            }
            if (fourthRequest != null)
            {
                fourthBuffer = new NativeBuffer(fourthRequest);
            }
            // Each request goes as a pointer and length pair. For a null request, the
            // argument-less buffer supplies both values.
            int error = EUCtxMakeNewOwnCertificateWithCR(context, firstBuffer.GetPointer(), firstBuffer.GetLength(), secondBuffer.GetPointer(), secondBuffer.GetLength(), thirdBuffer.GetPointer(), thirdBuffer.GetLength(), fourthBuffer.GetPointer(), fourthBuffer.GetLength());
            if (error != 0)
            {
                return error;
            }
        }
        catch (NativeException exception)
        {
            return exception.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            // The four request buffers are disposed one by one on their own null checks.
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
        }
        return 0;
    }

    /// <summary>
    /// Generates a named key on the key media and can return up to three requests with their names.
    /// Each ref parameter acts as a switch: a non-null value on entry asks for that output and is
    /// overwritten on success, while null skips the output and stays null.
    /// </summary>
    private static int CtxGenerateNamedPrivateKeyEx(IntPtr context, ContextData keyMedia, string keyName, string password, int keyType, int keyLength, int keyParameter, string parameterPath, int secondKeyType, int secondKeyLength, string secondParameterPath, bool useData, DataBlock data, string label, ref byte[] firstRequest, ref string firstRequestName, ref byte[] secondRequest, ref string secondRequestName, ref byte[] thirdRequest, ref string thirdRequestName)
    {
        NativeBuffer keyMediaBuffer = null;
        NativeBuffer keyNameBuffer = null;
        NativeBuffer passwordBuffer = null;
        NativeBuffer dataBuffer = null;
        NativeBuffer labelBuffer = null;
        NativeBuffer firstNameBuffer = null;
        NativeBuffer secondNameBuffer = null;
        NativeBuffer thirdNameBuffer = null;
        NativeBuffer parameterPathBuffer = null;
        NativeBuffer secondParameterPathBuffer = null;
        NativeBuffer firstRequestBuffer = null;
        NativeBuffer secondRequestBuffer = null;
        NativeBuffer thirdRequestBuffer = null;
        try
        {
            keyMediaBuffer = new NativeBuffer(keyMedia);
            keyNameBuffer = new NativeBuffer(keyName, true);
            passwordBuffer = new NativeBuffer(password, true);
            // The optional buffers start argument-less, so every pointer argument below exists
            // even when its output is not requested.
            dataBuffer = new NativeBuffer();
            labelBuffer = new NativeBuffer();
            firstNameBuffer = new NativeBuffer();
            secondNameBuffer = new NativeBuffer();
            thirdNameBuffer = new NativeBuffer();
            parameterPathBuffer = new NativeBuffer(parameterPath);
            secondParameterPathBuffer = new NativeBuffer(secondParameterPath);
            firstRequestBuffer = new NativeBuffer();
            secondRequestBuffer = new NativeBuffer();
            thirdRequestBuffer = new NativeBuffer();
            // useData, not a null check, decides whether data is marshalled.
            if (useData)
            {
                dataBuffer = new NativeBuffer(data);
            }
            // A null label keeps the argument-less buffer. Otherwise the label goes as text.
            if (label != null)
            {
                labelBuffer = new NativeBuffer(label);
            }
            if (firstRequest != null)
            {
                // A requested output becomes a context-bound byte buffer. The caller's array
                // contents are never sent to the native call; only whether the array is null
                // matters.
                firstRequestBuffer = new NativeBuffer(true, context);
            }
            if (firstRequestName != null)
            {
                // A requested name becomes a fixed buffer of 1041 made with the int constructor.
                // Unrequested names keep the argument-less buffer.
                firstNameBuffer = new NativeBuffer(1041);
            }
            if (secondRequest != null)
            {
                secondRequestBuffer = new NativeBuffer(true, context);
            }
            if (secondRequestName != null)
            {
                secondNameBuffer = new NativeBuffer(1041);
            }
            if (thirdRequest != null)
            {
                thirdRequestBuffer = new NativeBuffer(true, context);
            }
            if (thirdRequestName != null)
            {
                thirdNameBuffer = new NativeBuffer(1041);
            }
            // Argument order matters: each request pointer is followed by its size pointer and
            // then its name buffer, after the key settings, data and label.
            int error = EUCtxGenerateNamedPrivateKeyEx(context, keyMediaBuffer.GetPointer(), keyNameBuffer.GetPointer(), passwordBuffer.GetPointer(), keyType, keyLength, keyParameter, parameterPathBuffer.GetPointer(), secondKeyType, secondKeyLength, secondParameterPathBuffer.GetPointer(), dataBuffer.GetPointer(), labelBuffer.GetPointer(), firstRequestBuffer.GetPointer(), firstRequestBuffer.GetSizePointer(), firstNameBuffer.GetPointer(), secondRequestBuffer.GetPointer(), secondRequestBuffer.GetSizePointer(), secondNameBuffer.GetPointer(), thirdRequestBuffer.GetPointer(), thirdRequestBuffer.GetSizePointer(), thirdNameBuffer.GetPointer());
            if (error != 0)
            {
                return error;
            }
            // The same null tests as above choose which outputs to copy back. On a nonzero status
            // none of these run, and every ref parameter keeps its value from entry.
            if (firstRequest != null)
            {
                firstRequest = firstRequestBuffer.ToBytes();
            }
            if (firstRequestName != null)
            {
                // ToText reads the name the native call wrote into the 1041 buffer.
                firstRequestName = firstNameBuffer.ToText();
            }
            if (secondRequest != null)
            {
                secondRequest = secondRequestBuffer.ToBytes();
            }
            if (secondRequestName != null)
            {
                secondRequestName = secondNameBuffer.ToText();
            }
            if (thirdRequest != null)
            {
                thirdRequest = thirdRequestBuffer.ToBytes();
            }
            if (thirdRequestName != null)
            {
                thirdRequestName = thirdNameBuffer.ToText();
            }
        }
        catch (NativeException exception)
        {
            return exception.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            // Thirteen buffers are disposed on separate null checks, so an exception partway
            // through setup frees only those already assigned.
            if (keyMediaBuffer != null)
            {
                keyMediaBuffer.Dispose();
            }
            if (keyNameBuffer != null)
            {
                keyNameBuffer.Dispose();
            }
            if (passwordBuffer != null)
            {
                passwordBuffer.Dispose();
            }
            if (dataBuffer != null)
            {
                dataBuffer.Dispose();
            }
            if (labelBuffer != null)
            {
                labelBuffer.Dispose();
            }
            if (firstNameBuffer != null)
            {
                firstNameBuffer.Dispose();
            }
            if (secondNameBuffer != null)
            {
                secondNameBuffer.Dispose();
            }
            if (thirdNameBuffer != null)
            {
                thirdNameBuffer.Dispose();
            }
            if (parameterPathBuffer != null)
            {
                parameterPathBuffer.Dispose();
            }
            if (secondParameterPathBuffer != null)
            {
                secondParameterPathBuffer.Dispose();
            }
            if (firstRequestBuffer != null)
            {
                firstRequestBuffer.Dispose();
            }
            if (secondRequestBuffer != null)
            {
                secondRequestBuffer.Dispose();
            }
            if (thirdRequestBuffer != null)
            {
                thirdRequestBuffer.Dispose();
            }
        }
        return 0;
    }

    /// <summary>
    /// Extended variant of CtxGenerateNamedPrivateKeyEx. It adds a flag, an option code with text, a fourth
    /// request and name, and a handle returned through handle. It follows the same ref-as-switch
    /// rule, and handle is assigned only on success.
    /// </summary>
    private static int CtxGenerateNamedPrivateKey2Ex(IntPtr context, ContextData keyMedia, string keyName, string password, bool flag, int keyType, int keyLength, int keyParameter, string parameterPath, int secondKeyType, int secondKeyLength, string secondParameterPath, int option, string optionText, bool useData, DataBlock data, string label, ref IntPtr handle, ref byte[] firstRequest, ref string firstRequestName, ref byte[] secondRequest, ref string secondRequestName, ref byte[] thirdRequest, ref string thirdRequestName, ref byte[] fourthRequest, ref string fourthRequestName)
    {
        NativeBuffer keyMediaBuffer = null;
        NativeBuffer keyNameBuffer = null;
        NativeBuffer passwordBuffer = null;
        NativeBuffer dataBuffer = null;
        NativeBuffer labelBuffer = null;
        NativeBuffer handleBuffer = null;
        NativeBuffer firstNameBuffer = null;
        NativeBuffer secondNameBuffer = null;
        NativeBuffer thirdNameBuffer = null;
        NativeBuffer fourthNameBuffer = null;
        NativeBuffer parameterPathBuffer = null;
        NativeBuffer secondParameterPathBuffer = null;
        NativeBuffer optionTextBuffer = null;
        NativeBuffer firstRequestBuffer = null;
        NativeBuffer secondRequestBuffer = null;
        NativeBuffer thirdRequestBuffer = null;
        NativeBuffer fourthRequestBuffer = null;
        try
        {
            keyMediaBuffer = new NativeBuffer(keyMedia);
            keyNameBuffer = new NativeBuffer(keyName, true);
            passwordBuffer = new NativeBuffer(password, true);
            dataBuffer = new NativeBuffer();
            labelBuffer = new NativeBuffer();
            // The handle slot starts argument-less like the other optional buffers, but it is
            // replaced below on every run.
            handleBuffer = new NativeBuffer();
            firstNameBuffer = new NativeBuffer();
            secondNameBuffer = new NativeBuffer();
            thirdNameBuffer = new NativeBuffer();
            fourthNameBuffer = new NativeBuffer();
            parameterPathBuffer = new NativeBuffer(parameterPath);
            secondParameterPathBuffer = new NativeBuffer(secondParameterPath);
            optionTextBuffer = new NativeBuffer(optionText);
            firstRequestBuffer = new NativeBuffer();
            secondRequestBuffer = new NativeBuffer();
            thirdRequestBuffer = new NativeBuffer();
            fourthRequestBuffer = new NativeBuffer();
            if (useData)
            {
                dataBuffer = new NativeBuffer(data);
            }
            if (label != null)
            {
                labelBuffer = new NativeBuffer(label);
            }
            // The pointer-sized handle buffer replaces the placeholder unconditionally, so the
            // handle slot is always passed.
            handleBuffer = new NativeBuffer(Marshal.SizeOf(typeof(IntPtr)));
            if (firstRequest != null)
            {
                firstRequestBuffer = new NativeBuffer(true, context);
            }
            if (firstRequestName != null)
            {
                firstNameBuffer = new NativeBuffer(1041);
            }
            if (secondRequest != null)
            {
                secondRequestBuffer = new NativeBuffer(true, context);
            }
            if (secondRequestName != null)
            {
                secondNameBuffer = new NativeBuffer(1041);
            }
            if (thirdRequest != null)
            {
                thirdRequestBuffer = new NativeBuffer(true, context);
            }
            // The fourth request buffer is built before the third name buffer. Each setup depends
            // only on its own ref parameter, so this order does not change the call.
            if (fourthRequest != null)
            {
                fourthRequestBuffer = new NativeBuffer(true, context);
            }
            if (thirdRequestName != null)
            {
                thirdNameBuffer = new NativeBuffer(1041);
            }
            if (fourthRequestName != null)
            {
                fourthNameBuffer = new NativeBuffer(1041);
            }
            // option goes as an int with optionText as a text pointer. The handle pointer comes
            // right after data and label, and the request, size and name triplets follow in order
            // for all four requests.
            int error = EUCtxGenerateNamedPrivateKey2Ex(context, keyMediaBuffer.GetPointer(), keyNameBuffer.GetPointer(), passwordBuffer.GetPointer(), flag ? 1 : 0, keyType, keyLength, keyParameter, parameterPathBuffer.GetPointer(), secondKeyType, secondKeyLength, secondParameterPathBuffer.GetPointer(), option, optionTextBuffer.GetPointer(), dataBuffer.GetPointer(), labelBuffer.GetPointer(), handleBuffer.GetPointer(), firstRequestBuffer.GetPointer(), firstRequestBuffer.GetSizePointer(), firstNameBuffer.GetPointer(), secondRequestBuffer.GetPointer(), secondRequestBuffer.GetSizePointer(), secondNameBuffer.GetPointer(), thirdRequestBuffer.GetPointer(), thirdRequestBuffer.GetSizePointer(), thirdNameBuffer.GetPointer(), fourthRequestBuffer.GetPointer(), fourthRequestBuffer.GetSizePointer(), fourthNameBuffer.GetPointer());
            if (error != 0)
            {
                return error;
            }
            // The handle is copied from the slot on every success, before the optional request
            // outputs are read.
            handle = handleBuffer.ToIntPtr();
            if (firstRequest != null)
            {
                firstRequest = firstRequestBuffer.ToBytes();
            }
            if (firstRequestName != null)
            {
                firstRequestName = firstNameBuffer.ToText();
            }
            if (secondRequest != null)
            {
                secondRequest = secondRequestBuffer.ToBytes();
            }
            if (secondRequestName != null)
            {
                secondRequestName = secondNameBuffer.ToText();
            }
            if (thirdRequest != null)
            {
                thirdRequest = thirdRequestBuffer.ToBytes();
            }
            if (thirdRequestName != null)
            {
                thirdRequestName = thirdNameBuffer.ToText();
            }
            if (fourthRequest != null)
            {
                // The fourth request and name are copied back only when they were non-null on
                // entry, like the first three.
                fourthRequest = fourthRequestBuffer.ToBytes();
            }
            if (fourthRequestName != null)
            {
                fourthRequestName = fourthNameBuffer.ToText();
            }
        }
        catch (NativeException exception)
        {
            return exception.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            // Seventeen buffers are disposed on separate null checks, the handle slot among them,
            // after its value has been copied.
            if (keyMediaBuffer != null)
            {
                keyMediaBuffer.Dispose();
            }
            if (keyNameBuffer != null)
            {
                keyNameBuffer.Dispose();
            }
            if (passwordBuffer != null)
            {
                passwordBuffer.Dispose();
            }
            if (dataBuffer != null)
            {
                dataBuffer.Dispose();
            }
            if (labelBuffer != null)
            {
                labelBuffer.Dispose();
            }
            if (handleBuffer != null)
            {
                handleBuffer.Dispose();
            }
            if (firstNameBuffer != null)
            {
                firstNameBuffer.Dispose();
            }
            if (secondNameBuffer != null)
            {
                secondNameBuffer.Dispose();
            }
            if (thirdNameBuffer != null)
            {
                thirdNameBuffer.Dispose();
            }
            if (fourthNameBuffer != null)
            {
                fourthNameBuffer.Dispose();
            }
            if (parameterPathBuffer != null)
            {
                parameterPathBuffer.Dispose();
            }
            if (secondParameterPathBuffer != null)
            {
                secondParameterPathBuffer.Dispose();
            }
            if (optionTextBuffer != null)
            {
                optionTextBuffer.Dispose();
            }
            if (firstRequestBuffer != null)
            {
                firstRequestBuffer.Dispose();
            }
            if (secondRequestBuffer != null)
            {
                secondRequestBuffer.Dispose();
            }
            if (thirdRequestBuffer != null)
            {
                thirdRequestBuffer.Dispose();
            }
            if (fourthRequestBuffer != null)
            {
                fourthRequestBuffer.Dispose();
            }
        }
        return 0;
    }

    /// <summary>
    /// Returns the context's private-key info bytes. keyInfo starts as an empty array, not null, so
    /// a caller gets a zero-length array on failure, unlike GetKeyInfo.
    /// </summary>
    private static int CtxGetPrivateKeyInfo(IntPtr context, out byte[] keyInfo)
    {
        NativeBuffer outputBuffer = null;
        keyInfo = new byte[0];
        try
        {
            // The output buffer is built with true and the context, and its pointer and size
            // pointer are the only arguments after context.
            outputBuffer = new NativeBuffer(true, context);
            int error = EUCtxGetPrivateKeyInfo(context, outputBuffer.GetPointer(), outputBuffer.GetSizePointer());
            if (error != 0)
            {
                return error;
            }
            keyInfo = outputBuffer.ToBytes();
        }
        catch (NativeException exception)
        {
            return exception.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            if (outputBuffer != null)
            {
                outputBuffer.Dispose();
            }
        }
        return 0;
    }

    /// <summary>
    /// Opens the private key described by keyMedia in context. handle stays IntPtr.Zero on failure.
    /// </summary>
    private static int CtxOpenPrivateKey(IntPtr context, ContextData keyMedia, out IntPtr handle)
    {
        NativeBuffer keyMediaBuffer = null;
        NativeBuffer handleBuffer = null;
        handle = IntPtr.Zero;
        try
        {
            keyMediaBuffer = new NativeBuffer(keyMedia);
            // Only the handle value is kept. The pointer-sized slot is disposed in finally once
            // ToIntPtr has copied it.
            handleBuffer = new NativeBuffer(Marshal.SizeOf(typeof(IntPtr)));
            // Key media and handle slot are the only arguments after context.
            int error = EUCtxOpenPrivateKey(context, keyMediaBuffer.GetPointer(), handleBuffer.GetPointer());
            if (error != 0)
            {
                return error;
            }
            handle = handleBuffer.ToIntPtr();
        }
        catch (NativeException exception)
        {
            return exception.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            if (keyMediaBuffer != null)
            {
                keyMediaBuffer.Dispose();
            }
            if (handleBuffer != null)
            {
                handleBuffer.Dispose();
            }
        }
        return 0;
    }

    /// <summary>
    /// Sends data to the native call as a pointer plus GetLength, along with the key name and
    /// password. The status is its only result.
    /// </summary>
    private static int CtxPrepareNamedPrivateKey(IntPtr context, string keyName, string password, byte[] data)
    {
        NativeBuffer keyNameBuffer = null;
        NativeBuffer passwordBuffer = null;
        NativeBuffer dataBuffer = null;
        try
        {
            keyNameBuffer = new NativeBuffer(keyName, true);
            passwordBuffer = new NativeBuffer(password, true);
            dataBuffer = new NativeBuffer(data);
            // The data length comes from the buffer rather than from the array, so the two always
            // agree.
            int error = EUCtxPrepareNamedPrivateKey(context, keyNameBuffer.GetPointer(), passwordBuffer.GetPointer(), dataBuffer.GetPointer(), dataBuffer.GetLength());
            if (error != 0)
            {
                return error;
            }
        }
        catch (NativeException exception)
        {
            return exception.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            if (keyNameBuffer != null)
            {
                keyNameBuffer.Dispose();
            }
            if (passwordBuffer != null)
            {
                passwordBuffer.Dispose();
            }
            if (dataBuffer != null)
            {
                dataBuffer.Dispose();
            }
        }
        return 0;
    }

    /// <summary>
    /// Reads a named key from the key media and returns a handle plus a ContextHandle built from a
    /// 140-byte info buffer. handle stays IntPtr.Zero and info stays default on failure.
    /// </summary>
    private static int CtxReadNamedPrivateKey(IntPtr context, ContextData keyMedia, string keyName, string password, out IntPtr handle, out ContextHandle info)
    {
        NativeBuffer keyMediaBuffer = null;
        NativeBuffer keyNameBuffer = null;
        NativeBuffer passwordBuffer = null;
        NativeBuffer handleBuffer = null;
        NativeBuffer infoBuffer = null;
        handle = IntPtr.Zero;
        info = default(ContextHandle);
        try
        {
            keyMediaBuffer = new NativeBuffer(keyMedia);
            keyNameBuffer = new NativeBuffer(keyName, true);
            passwordBuffer = new NativeBuffer(password, true);
            handleBuffer = new NativeBuffer(Marshal.SizeOf(typeof(IntPtr)));
            // 140 bytes are allocated for the native structure the call fills.
            infoBuffer = new NativeBuffer(140);
            // Only the first four bytes are zeroed before the call. The rest of the buffer is left
            // as allocated.
            Marshal.WriteInt32(infoBuffer.GetPointer(), 0);
            int error = EUCtxReadNamedPrivateKey(context, keyMediaBuffer.GetPointer(), keyNameBuffer.GetPointer(), passwordBuffer.GetPointer(), handleBuffer.GetPointer(), infoBuffer.GetPointer());
            if (error != 0)
            {
                return error;
            }
            // The handle is copied out before the info structure is read.
            handle = handleBuffer.ToIntPtr();
            // ContextHandle is built from the buffer while it still exists. FreeCertOwnerInfo in
            // finally runs afterwards on every path.
            info = new ContextHandle(infoBuffer.GetPointer());
        }
        catch (NativeException exception)
        {
            return exception.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            if (keyMediaBuffer != null)
            {
                keyMediaBuffer.Dispose();
            }
            if (keyNameBuffer != null)
            {
                keyNameBuffer.Dispose();
            }
            if (passwordBuffer != null)
            {
                passwordBuffer.Dispose();
            }
            if (handleBuffer != null)
            {
                handleBuffer.Dispose();
            }
            // FreeCertOwnerInfo takes the info buffer and context. It is called without a null
            // check, on success and failure alike, after the other buffers are disposed.
            FreeCertOwnerInfo(infoBuffer, context);
        }
        return 0;
    }

    /// <summary>
    /// Passes key media, key name and password to EUCtxDestroyNamedPrivateKey. The status is its
    /// only result.
    /// </summary>
    private static int CtxDestroyNamedPrivateKey(IntPtr context, ContextData keyMedia, string keyName, string password)
    {
        NativeBuffer keyMediaBuffer = null;
        NativeBuffer keyNameBuffer = null;
        NativeBuffer passwordBuffer = null;
        try
        {
            keyMediaBuffer = new NativeBuffer(keyMedia);
            keyNameBuffer = new NativeBuffer(keyName, true);
            passwordBuffer = new NativeBuffer(password, true);
            // The context comes first, then the three marshalled pointers in the same order as in
            // CtxReadNamedPrivateKey.
            int error = EUCtxDestroyNamedPrivateKey(context, keyMediaBuffer.GetPointer(), keyNameBuffer.GetPointer(), passwordBuffer.GetPointer());
            if (error != 0)
            {
                return error;
            }
        }
        catch (NativeException exception)
        {
            return exception.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            if (keyMediaBuffer != null)
            {
                keyMediaBuffer.Dispose();
            }
            if (keyNameBuffer != null)
            {
                keyNameBuffer.Dispose();
            }
            if (passwordBuffer != null)
            {
                passwordBuffer.Dispose();
            }
        }
        return 0;
    }
}
