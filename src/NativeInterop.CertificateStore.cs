/*
 * Wraps the native library's EU-prefixed certificate, OCSP, CRL and storage-parameter calls as
 * private static methods that return an int status. A status is 0 on success, the native nonzero
 * result passed through unchanged, the code carried by a caught NativeException, or 65535 for any
 * other exception. Managed inputs are copied into NativeBuffer instances whose pointers and sizes
 * go to the native call. Outputs are read back, in nearly every method only after a zero result,
 * and the buffers are disposed or freed in finally blocks. Structures the library fills are
 * released through the free helpers, after the managed record has been built from them on success.
 * Out parameters get an empty, null or default value first, so they are defined on every return
 * path.
 */
using System;

public sealed partial class NativeInterop
{
    /// <summary>
    /// Reads a named storage parameter through a buffer created with size 32768, the same size
    /// SetStorageParameter's length check is measured against. flag crosses to the native side as 1
    /// or 0.
    /// </summary>
    private static int GetStorageParameter(bool flag, string name, out string value) {
        NativeBuffer nameBuffer = null;
        NativeBuffer valueBuffer = null;
        // An out parameter must be assigned on every path, including the catch returns, so value
        // is set before anything can throw. It stays string.Empty unless the native call returns
        // 0.
        value = string.Empty;
        try {
            nameBuffer = new NativeBuffer(name);
            valueBuffer = new NativeBuffer(32768);
            int result = EUGetStorageParameter(flag ? 1 : 0, nameBuffer.GetPointer(), valueBuffer.GetPointer());
            // Returning from inside try still runs the finally block, so both buffers are disposed
            // on this early exit too.
            if (result != 0) { return result; }
            value = valueBuffer.ReadString();
        } catch (NativeException error) {
            return error.GetErrorCode();
        } catch (Exception) {
            // Any non-NativeException failure, such as one thrown while building a buffer,
            // collapses to 65535, the catch-all code used throughout this file.
            return 65535;
        } finally {
            // Both null checks are needed because construction can fail partway. If the name
            // buffer throws, valueBuffer is still null when finally runs.
            if (nameBuffer != null) { nameBuffer.Dispose(); }
            if (valueBuffer != null) { valueBuffer.Dispose(); }
        }
        return 0;
    }

    /// <summary>
    /// Worked example for the bound below: a 32766-character value passes and is sent, while a
    /// 32767-character value returns 2 without calling the library.
    /// </summary>
    private static int SetStorageParameter(bool flag, string name, string value) {
        // The bound keeps a stored value below the 32768-unit buffer that GetStorageParameter
        // reads into. Too-long input returns 2 before any native memory is allocated.
        if (value.Length >= 32767) { return 2; }
        NativeBuffer nameBuffer = null;
        NativeBuffer valueBuffer = null;
        try {
            nameBuffer = new NativeBuffer(name);
            valueBuffer = new NativeBuffer(value);
            int result = EUSetStorageParameter(flag ? 1 : 0, nameBuffer.GetPointer(), valueBuffer.GetPointer());
            if (result != 0) { return result; }
        } catch (NativeException error) {
            return error.GetErrorCode();
        } catch (Exception) {
            return 65535;
        } finally {
            if (nameBuffer != null) { nameBuffer.Dispose(); }
            if (valueBuffer != null) { valueBuffer.Dispose(); }
        }
        return 0;
    }

    /// <summary>
    /// enabled is true only when the native call returns 0 and the flag it wrote reads back as
    /// true. Every other outcome leaves it false.
    /// </summary>
    private static int GetOCSPAccessInfoModeSettings(out bool enabled) {
        NativeBuffer buffer = null;
        enabled = false;
        try {
            // The buffer is sized by NativeBuffer.DwordSize to receive the single flag value the
            // native call writes, which ReadBool then interprets.
            buffer = new NativeBuffer(NativeBuffer.DwordSize);
            int result = EUGetOCSPAccessInfoModeSettings(buffer.GetPointer());
            if (result != 0) { return result; }
            enabled = buffer.ReadBool();
        } catch (NativeException error) {
            return error.GetErrorCode();
        } catch (Exception) {
            return 65535;
        } finally {
            if (buffer != null) { buffer.Dispose(); }
        }
        return 0;
    }

    /// <summary>
    /// There are no buffers here, so there is no finally block. Only Exception is caught, so even a
    /// NativeException thrown by the call would come back as 65535 rather than its own code.
    /// </summary>
    private static int SetOCSPAccessInfoModeSettings(bool enabled) {
        try {
            int result = EUSetOCSPAccessInfoModeSettings(enabled ? 1 : 0);
            if (result != 0) { return result; }
        } catch (Exception) {
            return 65535;
        }
        return 0;
    }

    /// <summary>
    /// Reads the issuer, address and port stored at position index into three fixed-size buffers.
    /// All three outputs stay empty unless the call returns 0.
    /// </summary>
    private static int EnumOCSPAccessInfoSettings(int index, out string issuerName, out string address, out string port) {
        NativeBuffer issuerBuffer = null;
        NativeBuffer addressBuffer = null;
        NativeBuffer portBuffer = null;
        // The chained assignment gives all three out parameters string.Empty before the try block,
        // so they are defined even on a catch return.
        address = port = issuerName = string.Empty;
        try {
            // Each size is one more than the limit enforced when settings are written: 64 + 1 =
            // 65, 256 + 1 = 257 and 5 + 1 = 6. The extra unit leaves room for the terminator.
            issuerBuffer = new NativeBuffer(65);
            addressBuffer = new NativeBuffer(257);
            portBuffer = new NativeBuffer(6);
            // index goes to the library unchanged. The wrapper does no range check, so an
            // out-of-range index is reported only by the native result.
            int result = EUEnumOCSPAccessInfoSettings(index, issuerBuffer.GetPointer(), addressBuffer.GetPointer(), portBuffer.GetPointer());
            if (result != 0) { return result; }
            issuerName = issuerBuffer.ReadString();
            address = addressBuffer.ReadString();
            port = portBuffer.ReadString();
        } catch (NativeException error) {
            return error.GetErrorCode();
        } catch (Exception) {
            return 65535;
        } finally {
            if (issuerBuffer != null) { issuerBuffer.Dispose(); }
            if (addressBuffer != null) { addressBuffer.Dispose(); }
            if (portBuffer != null) { portBuffer.Dispose(); }
        }
        return 0;
    }

    private static int GetOCSPAccessInfoSettings(string issuerName, out string address, out string port) {
        NativeBuffer addressBuffer;
        NativeBuffer portBuffer;
        NativeBuffer issuerBuffer = null;
        addressBuffer = null;
        portBuffer = null;
        address = port = string.Empty;
        // The issuer limit matches SetOCSPAccessInfoSettings. A 64-character name passes, and a
        // 65-character name returns 2 before any buffer is made. Address and port are outputs
        // here, so only their buffer sizes, 257 and 6, matter.
        if (issuerName.Length > 64) { return 2; }
        try {
            issuerBuffer = new NativeBuffer(issuerName);
            // These output sizes are the same ones EnumOCSPAccessInfoSettings uses, so a value
            // stored through SetOCSPAccessInfoSettings fits on the way back.
            addressBuffer = new NativeBuffer(257);
            portBuffer = new NativeBuffer(6);
            int result = EUGetOCSPAccessInfoSettings(issuerBuffer.GetPointer(), addressBuffer.GetPointer(), portBuffer.GetPointer());
            if (result != 0) { return result; }
            address = addressBuffer.ReadString();
            port = portBuffer.ReadString();
        } catch (NativeException error) {
            return error.GetErrorCode();
        } catch (Exception) {
            return 65535;
        } finally {
            if (issuerBuffer != null) { issuerBuffer.Dispose(); }
            if (addressBuffer != null) { addressBuffer.Dispose(); }
            if (portBuffer != null) { portBuffer.Dispose(); }
        }
        return 0;
    }

    private static int SetOCSPAccessInfoSettings(string issuerName, string address, string port) {
        // Each field is checked against its own limit, and one failure returns 2 with nothing
        // sent. For example, port "65535" (5 characters) passes, while "123456" (6 characters)
        // returns 2 even if the issuer and address are valid.
        if (issuerName.Length > 64 || address.Length > 256 || port.Length > 5) { return 2; }
        NativeBuffer issuerBuffer = null;
        NativeBuffer addressBuffer = null;
        NativeBuffer portBuffer = null;
        try {
            issuerBuffer = new NativeBuffer(issuerName);
            addressBuffer = new NativeBuffer(address);
            portBuffer = new NativeBuffer(port);
            int result = EUSetOCSPAccessInfoSettings(issuerBuffer.GetPointer(), addressBuffer.GetPointer(), portBuffer.GetPointer());
            if (result != 0) { return result; }
        } catch (NativeException error) {
            return error.GetErrorCode();
        } catch (Exception) {
            return 65535;
        } finally {
            if (issuerBuffer != null) { issuerBuffer.Dispose(); }
            if (addressBuffer != null) { addressBuffer.Dispose(); }
            if (portBuffer != null) { portBuffer.Dispose(); }
        }
        return 0;
    }

    private static int DeleteOCSPAccessInfoSettings(string issuerName) {
        // Uses the same 64-character issuer limit as the get and set methods, checked before any
        // buffer is allocated.
        if (issuerName.Length > 64) { return 2; }
        NativeBuffer issuerBuffer = null;
        try {
            issuerBuffer = new NativeBuffer(issuerName);
            int result = EUDeleteOCSPAccessInfoSettings(issuerBuffer.GetPointer());
            if (result != 0) { return result; }
        } catch (NativeException error) {
            return error.GetErrorCode();
        } catch (Exception) {
            return 65535;
        } finally {
            if (issuerBuffer != null) { issuerBuffer.Dispose(); }
        }
        return 0;
    }

    /// <summary>
    /// expireTime is passed to the library unchanged. No range check is made on the managed side.
    /// </summary>
    private static int SetOCSPResponseExpireTime(int expireTime) {
        try {
            int result = EUSetOCSPResponseExpireTime(expireTime);
            if (result != 0) { return result; }
        } catch (Exception) {
            return 65535;
        }
        return 0;
    }

    /// <summary>
    /// Both integers reach EUInitializeCertificateStatusCache unchanged and in the same order.
    /// </summary>
    private static int InitializeCertificateStatusCache(int first, int second) {
        try {
            int result = EUInitializeCertificateStatusCache(first, second);
            if (result != 0) { return result; }
        } catch (Exception) {
            return 65535;
        }
        return 0;
    }

    /// <summary>
    /// reload is converted to 1 or 0. Any native refusal comes back as the raw result.
    /// </summary>
    private static int RefreshFileStore(bool reload) {
        try {
            int result = EURefreshFileStore(reload ? 1 : 0);
            if (result != 0) { return result; }
        } catch (Exception) {
            return 65535;
        }
        return 0;
    }

    /// <summary>
    /// Hands the library a caption and an encoded certificate for display. The native call's return
    /// value is not captured, so this method returns 0 unless an exception is thrown.
    /// </summary>
    private static int ShowCertificate(string caption, byte[] certificate) {
        NativeBuffer captionBuffer = null;
        NativeBuffer certificateBuffer = null;
        try {
            // A null caption is replaced by an empty NativeBuffer, so GetPointer can still be
            // called on it and no null reference reaches the call.
            captionBuffer = caption != null ? new NativeBuffer(caption) : new NativeBuffer();
            certificateBuffer = new NativeBuffer(certificate);
            // The certificate is passed as a pointer plus the size reported by its buffer. The
            // library gets no length from the byte array itself.
            EUShowCertificate(captionBuffer.GetPointer(), certificateBuffer.GetPointer(), certificateBuffer.GetSize());
        } catch (NativeException error) {
            return error.GetErrorCode();
        } catch (Exception) {
            return 65535;
        } finally {
            if (captionBuffer != null) { captionBuffer.Dispose(); }
            if (certificateBuffer != null) { certificateBuffer.Dispose(); }
        }
        return 0;
    }

    /// <summary>
    /// As with ShowCertificate, the native result is ignored. Only an exception changes the
    /// returned code from 0.
    /// </summary>
    private static int ShowCertificates() {
        try {
            EUShowCertificates();
        } catch (Exception) {
            return 65535;
        }
        return 0;
    }

    /// <summary>
    /// Releases a certificate-owner structure that the library filled in place. A null info, or a
    /// buffer whose address is zero, returns 0 without any native call. A nonzero context selects
    /// EUCtxFreeCertOwnerInfo, otherwise EUFreeCertOwnerInfo is used. Both receive the buffer's own
    /// address, the same one the fill call wrote into, and this method does not call Dispose on
    /// info.
    /// </summary>
    private static int FreeCertOwnerInfo(NativeBuffer info, nint context) {
        if (info == null) { return 0; }
        try {
            if (info.GetPointer() != IntPtr.Zero) {
                if (context != IntPtr.Zero) {
                    EUCtxFreeCertOwnerInfo(context, info.GetPointer());
                } else {
                    EUFreeCertOwnerInfo(info.GetPointer());
                }
            }
        } catch (Exception) {
            return 65535;
        }
        return 0;
    }

    private static int SelectCertificateInfo(out ContextHandle info) {
        NativeBuffer buffer = null;
        info = default(ContextHandle);
        try {
            // The library writes the certificate-owner structure directly into this fixed-size
            // buffer rather than returning a pointer to it. The same size is used by
            // EnumCertificates.
            buffer = new NativeBuffer(140);
            // The first four bytes are set to zero before the call, so that field starts from a
            // known value instead of whatever the allocation held.
            System.Runtime.InteropServices.Marshal.WriteInt32(buffer.GetPointer(), 0);
            int result = EUSelectCertificateInfo(buffer.GetPointer());
            if (result != 0) { return result; }
            // ContextHandle is constructed from the buffer address while the native data is still
            // in place. The finally block releases it afterwards.
            info = new ContextHandle(buffer.GetPointer());
        } catch (NativeException error) {
            return error.GetErrorCode();
        } catch (Exception) {
            return 65535;
        } finally {
            // This runs on success as well as on failure. It frees the owner info only after the
            // try block has built the ContextHandle from it, so ContextHandle must take what it
            // needs before this point. Moving the construction below the finally would read freed
            // memory.
            FreeCertOwnerInfo(buffer, IntPtr.Zero);
        }
        return 0;
    }

    /// <summary>
    /// kind and flags are cast to their int values for the native call. count stays 0 unless the
    /// call returns 0.
    /// </summary>
    private static int GetCertificatesCount(HandleKind kind, HandleFlags flags, out int count) {
        NativeBuffer countBuffer = null;
        count = 0;
        try {
            countBuffer = new NativeBuffer(NativeBuffer.DwordSize);
            int result = EUGetCertificatesCount((int)kind, (int)flags, countBuffer.GetPointer());
            if (result != 0) { return result; }
            count = countBuffer.ReadInt32();
        } catch (NativeException error) {
            return error.GetErrorCode();
        } catch (Exception) {
            return 65535;
        } finally {
            if (countBuffer != null) { countBuffer.Dispose(); }
        }
        return 0;
    }

    /// <summary>
    /// Follows the SelectCertificateInfo pattern: a 140-size buffer with its first four bytes
    /// zeroed, a ContextHandle built on success, and FreeCertOwnerInfo with a zero context in
    /// finally. The only difference is that kind, flags and index choose which certificate is
    /// returned.
    /// </summary>
    private static int EnumCertificates(HandleKind kind, HandleFlags flags, int index, out ContextHandle info) {
        NativeBuffer buffer = null;
        info = default(ContextHandle);
        try {
            buffer = new NativeBuffer(140);
            System.Runtime.InteropServices.Marshal.WriteInt32(buffer.GetPointer(), 0);
            int result = EUEnumCertificates((int)kind, (int)flags, index, buffer.GetPointer());
            if (result != 0) { return result; }
            info = new ContextHandle(buffer.GetPointer());
        } catch (NativeException error) {
            return error.GetErrorCode();
        } catch (Exception) {
            return 65535;
        } finally {
            FreeCertOwnerInfo(buffer, IntPtr.Zero);
        }
        return 0;
    }

    /// <summary>
    /// Unlike FreeCertOwnerInfo, this has no context variant and it disposes info in its finally
    /// block. The NativeBuffer is therefore released even when EUFreeCertificateInfo throws.
    /// </summary>
    private static int FreeCertificateInfo(NativeBuffer info) {
        if (info == null) { return 0; }
        try {
            if (info.GetPointer() != IntPtr.Zero) {
                EUFreeCertificateInfo(info.GetPointer());
            }
        } catch (Exception) {
            return 65535;
        } finally {
            info.Dispose();
        }
        return 0;
    }

    /// <summary>
    /// Looks up a stored certificate by issuer and serial. The library fills a 368-size structure
    /// in place, DescriptorInfo is built from it, and FreeCertificateInfo then frees and disposes
    /// the buffer.
    /// </summary>
    private static int GetCertificateInfo(string issuer, string serial, out DescriptorInfo info) {
        NativeBuffer infoBuffer;
        NativeBuffer issuerBuffer = null;
        NativeBuffer serialBuffer = null;
        infoBuffer = null;
        info = default(DescriptorInfo);
        try {
            issuerBuffer = new NativeBuffer(issuer);
            serialBuffer = new NativeBuffer(serial);
            infoBuffer = new NativeBuffer(368);
            System.Runtime.InteropServices.Marshal.WriteInt32(infoBuffer.GetPointer(), 0);
            int result = EUGetCertificateInfo(issuerBuffer.GetPointer(), serialBuffer.GetPointer(), infoBuffer.GetPointer());
            if (result != 0) { return result; }
            info = new DescriptorInfo(infoBuffer.GetPointer());
        } catch (NativeException error) {
            return error.GetErrorCode();
        } catch (Exception) {
            return 65535;
        } finally {
            if (issuerBuffer != null) { issuerBuffer.Dispose(); }
            if (serialBuffer != null) { serialBuffer.Dispose(); }
            // This runs on failure too. If the info buffer was never created, FreeCertificateInfo
            // sees null and returns at once.
            FreeCertificateInfo(infoBuffer);
        }
        return 0;
    }

    /// <summary>
    /// Used by the Ex methods, whose buffer holds only a pointer the library stored there. This
    /// method reads that pointer and frees what it points to, not the buffer, and then disposes the
    /// buffer. Each caller writes IntPtr.Zero into the slot before its native call.
    /// </summary>
    private static int ReleaseBuffer(NativeBuffer info, nint context) {
        if (info == null) { return 0; }
        try {
            // This tests the buffer's own address, not the stored pointer. The stored value is
            // read on the next line and passed to the free call as it is.
            if (info.GetPointer() == IntPtr.Zero) { return 0; }
            nint pointer = info.ReadPointer(false);
            // A nonzero context selects the context-bound free. It must match the context used to
            // allocate, which is why the context overload of ParseCertificateEx passes its context
            // through.
            if (context != IntPtr.Zero) {
                EUCtxFreeCertificateInfoEx(context, pointer);
            } else {
                EUFreeCertificateInfoEx(pointer);
            }
        } catch (Exception) {
            return 65535;
        } finally {
            info.Dispose();
        }
        return 0;
    }

    /// <summary>
    /// Same lookup as GetCertificateInfo, but the library returns the detailed record by writing a
    /// pointer into a slot of IntPtr.Size. The slot is read, wrapped in DetailedRecord, and then
    /// released through ReleaseBuffer.
    /// </summary>
    private static int GetCertificateInfoEx(string issuer, string serial, out DetailedRecord info) {
        NativeBuffer infoBuffer;
        NativeBuffer issuerBuffer = null;
        NativeBuffer serialBuffer = null;
        infoBuffer = null;
        info = default(DetailedRecord);
        try {
            issuerBuffer = new NativeBuffer(issuer);
            serialBuffer = new NativeBuffer(serial);
            infoBuffer = new NativeBuffer(IntPtr.Size);
            // The slot starts at IntPtr.Zero, so it holds a defined value even if the library
            // writes nothing.
            System.Runtime.InteropServices.Marshal.WriteIntPtr(infoBuffer.GetPointer(), IntPtr.Zero);
            int result = EUGetCertificateInfoEx(issuerBuffer.GetPointer(), serialBuffer.GetPointer(), infoBuffer.GetPointer());
            if (result != 0) { return result; }
            // The record is built from the stored pointer before ReleaseBuffer in the finally
            // block frees it. The same order holds in both ParseCertificateEx overloads and in
            // EnumOwnCertificates.
            info = new DetailedRecord(infoBuffer.ReadPointer(false));
        } catch (NativeException error) {
            return error.GetErrorCode();
        } catch (Exception) {
            return 65535;
        } finally {
            if (issuerBuffer != null) { issuerBuffer.Dispose(); }
            if (serialBuffer != null) { serialBuffer.Dispose(); }
            ReleaseBuffer(infoBuffer, IntPtr.Zero);
        }
        return 0;
    }

    /// <summary>
    /// Returns the certificate named by issuer and serial as text or as bytes, chosen by which ref
    /// argument is non-null on entry. The ref values are replaced only when the call returns 0, so
    /// on failure the caller's original values stay as they were.
    /// </summary>
    private static int GetCertificate(string issuer, string serial, ref string text, ref byte[] data) {
        NativeBuffer issuerBuffer = null;
        NativeBuffer serialBuffer = null;
        NativeBuffer textBuffer = null;
        NativeBuffer dataBuffer = null;
        try {
            issuerBuffer = new NativeBuffer(issuer);
            serialBuffer = new NativeBuffer(serial);
            textBuffer = new NativeBuffer();
            dataBuffer = new NativeBuffer();
            // Only one output form is requested. When both text and data are non-null, text wins
            // and data is left untouched. When both are null, the two empty buffers made just
            // above are passed.
            if (text != null) {
                textBuffer = new NativeBuffer(false);
            } else if (data != null) {
                dataBuffer = new NativeBuffer(true);
            }
            // The size pointer always comes from dataBuffer, so the native call gets a size
            // location whether or not byte output was requested.
            int result = EUGetCertificate(issuerBuffer.GetPointer(), serialBuffer.GetPointer(), textBuffer.GetPointer(), dataBuffer.GetPointer(), dataBuffer.GetSizePointer());
            if (result != 0) { return result; }
            // This branch mirrors the choice made before the call, so the value read back matches
            // the buffer the library filled.
            if (text != null) {
                text = textBuffer.ReadString();
            } else if (data != null) {
                data = dataBuffer.ReadBytes();
            }
        } catch (NativeException error) {
            return error.GetErrorCode();
        } catch (Exception) {
            return 65535;
        } finally {
            if (issuerBuffer != null) { issuerBuffer.Dispose(); }
            if (serialBuffer != null) { serialBuffer.Dispose(); }
            if (textBuffer != null) { textBuffer.Dispose(); }
            if (dataBuffer != null) { dataBuffer.Dispose(); }
        }
        return 0;
    }

    /// <summary>
    /// Passes the encoded certificate and its buffer size to EUCheckCertificate. A nonzero verdict
    /// or error from the library is returned unchanged.
    /// </summary>
    private static int CheckCertificate(byte[] certificate) {
        NativeBuffer certificateBuffer = null;
        try {
            certificateBuffer = new NativeBuffer(certificate);
            int result = EUCheckCertificate(certificateBuffer.GetPointer(), certificateBuffer.GetSize());
            if (result != 0) { return result; }
        } catch (NativeException error) {
            return error.GetErrorCode();
        } catch (Exception) {
            return 65535;
        } finally {
            if (certificateBuffer != null) { certificateBuffer.Dispose(); }
        }
        return 0;
    }

    /// <summary>
    /// Same shape as CheckCertificate, but it calls EUCheckCertificateByOCSP. The wrapper itself
    /// does no network or OCSP work.
    /// </summary>
    private static int CheckCertificateByOCSP(byte[] certificate) {
        NativeBuffer certificateBuffer = null;
        try {
            certificateBuffer = new NativeBuffer(certificate);
            int result = EUCheckCertificateByOCSP(certificateBuffer.GetPointer(), certificateBuffer.GetSize());
            if (result != 0) { return result; }
        } catch (NativeException error) {
            return error.GetErrorCode();
        } catch (Exception) {
            return 65535;
        } finally {
            if (certificateBuffer != null) { certificateBuffer.Dispose(); }
        }
        return 0;
    }

    /// <summary>
    /// Sends the certificate, address and port to the library and returns the raw response bytes.
    /// response stays null unless the call returns 0.
    /// </summary>
    private static int GetOCSPResponseByAccessInfo(byte[] certificate, string address, string port, out byte[] response) {
        NativeBuffer certificateBuffer = null;
        NativeBuffer addressBuffer = null;
        NativeBuffer portBuffer = null;
        NativeBuffer responseBuffer = null;
        response = null;
        try {
            certificateBuffer = new NativeBuffer(certificate);
            addressBuffer = new NativeBuffer(address);
            portBuffer = new NativeBuffer(port);
            // This buffer also supplies the size location through GetSizePointer, and ReadBytes
            // uses that location to copy the returned data.
            responseBuffer = new NativeBuffer(true);
            int result = EUGetOCSPResponseByAccessInfo(certificateBuffer.GetPointer(), certificateBuffer.GetSize(), addressBuffer.GetPointer(), portBuffer.GetPointer(), responseBuffer.GetPointer(), responseBuffer.GetSizePointer());
            if (result != 0) { return result; }
            response = responseBuffer.ReadBytes();
        } catch (NativeException error) {
            return error.GetErrorCode();
        } catch (Exception) {
            return 65535;
        } finally {
            if (certificateBuffer != null) { certificateBuffer.Dispose(); }
            if (addressBuffer != null) { addressBuffer.Dispose(); }
            if (portBuffer != null) { portBuffer.Dispose(); }
            if (responseBuffer != null) { responseBuffer.Dispose(); }
        }
        return 0;
    }

    /// <summary>
    /// The SYSTEMTIME value is copied into its own NativeBuffer, so the library receives it by
    /// pointer, next to the response bytes and their size.
    /// </summary>
    private static int CheckOCSPResponse(byte[] response, SYSTEMTIME time) {
        NativeBuffer responseBuffer = null;
        NativeBuffer timeBuffer = null;
        try {
            responseBuffer = new NativeBuffer(response);
            timeBuffer = new NativeBuffer(time);
            int result = EUCheckOCSPResponse(responseBuffer.GetPointer(), responseBuffer.GetSize(), timeBuffer.GetPointer());
            if (result != 0) { return result; }
        } catch (NativeException error) {
            return error.GetErrorCode();
        } catch (Exception) {
            return 65535;
        } finally {
            if (responseBuffer != null) { responseBuffer.Dispose(); }
            if (timeBuffer != null) { timeBuffer.Dispose(); }
        }
        return 0;
    }

    /// <summary>
    /// Combines the certificate, the response and the check time into one native call. All three
    /// buffers are disposed in finally whatever the outcome.
    /// </summary>
    private static int CheckCertificateByOCSPResponse(byte[] certificate, byte[] response, SYSTEMTIME time) {
        NativeBuffer certificateBuffer = null;
        NativeBuffer responseBuffer = null;
        NativeBuffer timeBuffer = null;
        try {
            certificateBuffer = new NativeBuffer(certificate);
            responseBuffer = new NativeBuffer(response);
            timeBuffer = new NativeBuffer(time);
            int result = EUCheckCertificateByOCSPResponse(certificateBuffer.GetPointer(), certificateBuffer.GetSize(), responseBuffer.GetPointer(), responseBuffer.GetSize(), timeBuffer.GetPointer());
            if (result != 0) { return result; }
        } catch (NativeException error) {
            return error.GetErrorCode();
        } catch (Exception) {
            return 65535;
        } finally {
            if (certificateBuffer != null) { certificateBuffer.Dispose(); }
            if (responseBuffer != null) { responseBuffer.Dispose(); }
            if (timeBuffer != null) { timeBuffer.Dispose(); }
        }
        return 0;
    }

    /// <summary>
    /// Unlike the other lookups, this method returns status alongside a nonzero result. Text or
    /// byte output follows the same rule as GetCertificate: text first, and only when the call
    /// returns 0.
    /// </summary>
    private static int CheckCertificateByIssuerAndSerialEx(string issuer, string serial, ref string text, ref byte[] data, out int status) {
        NativeBuffer dataBuffer, statusBuffer, textBuffer;
        NativeBuffer issuerBuffer = null;
        NativeBuffer serialBuffer = null;
        statusBuffer = null;
        textBuffer = null;
        dataBuffer = null;
        status = 0;
        try {
            issuerBuffer = new NativeBuffer(issuer);
            serialBuffer = new NativeBuffer(serial);
            statusBuffer = new NativeBuffer(NativeBuffer.DwordSize);
            textBuffer = new NativeBuffer();
            dataBuffer = new NativeBuffer();
            if (text != null) {
                textBuffer = new NativeBuffer(false);
            } else if (data != null) {
                dataBuffer = new NativeBuffer(true);
            }
            int result = EUCheckCertificateByIssuerAndSerialEx(issuerBuffer.GetPointer(), serialBuffer.GetPointer(), textBuffer.GetPointer(), dataBuffer.GetPointer(), dataBuffer.GetSizePointer(), statusBuffer.GetPointer());
            if (result != 0) {
                // The status is read before the failure is returned, so a caller sees the value
                // the library left in the slot even when the check itself reports an error. If an
                // exception is thrown instead, status stays 0.
                status = statusBuffer.ReadInt32();
                return result;
            }
            status = statusBuffer.ReadInt32();
            if (text != null) {
                text = textBuffer.ReadString();
            } else if (data != null) {
                data = dataBuffer.ReadBytes();
            }
        } catch (NativeException error) {
            return error.GetErrorCode();
        } catch (Exception) {
            return 65535;
        } finally {
            if (issuerBuffer != null) { issuerBuffer.Dispose(); }
            if (serialBuffer != null) { serialBuffer.Dispose(); }
            if (statusBuffer != null) { statusBuffer.Dispose(); }
            if (textBuffer != null) { textBuffer.Dispose(); }
            if (dataBuffer != null) { dataBuffer.Dispose(); }
        }
        return 0;
    }

    /// <summary>
    /// Parses certificate bytes into the same 368-size in-place structure that GetCertificateInfo
    /// uses, and releases it the same way through FreeCertificateInfo.
    /// </summary>
    private static int ParseCertificate(byte[] certificate, out DescriptorInfo info) {
        NativeBuffer certificateBuffer = null;
        NativeBuffer infoBuffer = null;
        info = default(DescriptorInfo);
        try {
            certificateBuffer = new NativeBuffer(certificate);
            infoBuffer = new NativeBuffer(368);
            System.Runtime.InteropServices.Marshal.WriteInt32(infoBuffer.GetPointer(), 0);
            int result = EUParseCertificate(certificateBuffer.GetPointer(), certificateBuffer.GetSize(), infoBuffer.GetPointer());
            if (result != 0) { return result; }
            info = new DescriptorInfo(infoBuffer.GetPointer());
        } catch (NativeException error) {
            return error.GetErrorCode();
        } catch (Exception) {
            return 65535;
        } finally {
            if (certificateBuffer != null) { certificateBuffer.Dispose(); }
            FreeCertificateInfo(infoBuffer);
        }
        return 0;
    }

    /// <summary>
    /// Parses certificate bytes into a detailed record through the pointer-slot pattern, freeing
    /// the record with the context-free call.
    /// </summary>
    private static int ParseCertificateEx(byte[] certificate, out DetailedRecord info) {
        NativeBuffer certificateBuffer = null;
        NativeBuffer infoBuffer = null;
        info = default(DetailedRecord);
        try {
            certificateBuffer = new NativeBuffer(certificate);
            infoBuffer = new NativeBuffer(IntPtr.Size);
            System.Runtime.InteropServices.Marshal.WriteIntPtr(infoBuffer.GetPointer(), IntPtr.Zero);
            int result = EUParseCertificateEx(certificateBuffer.GetPointer(), certificateBuffer.GetSize(), infoBuffer.GetPointer());
            if (result != 0) { return result; }
            info = new DetailedRecord(infoBuffer.ReadPointer(false));
        } catch (NativeException error) {
            return error.GetErrorCode();
        } catch (Exception) {
            return 65535;
        } finally {
            if (certificateBuffer != null) { certificateBuffer.Dispose(); }
            ReleaseBuffer(infoBuffer, IntPtr.Zero);
        }
        return 0;
    }

    /// <summary>
    /// This context overload uses EUCtxParseCertificateEx and must free the record with the same
    /// context.
    /// </summary>
    private static int ParseCertificateEx(nint context, byte[] certificate, out DetailedRecord info) {
        NativeBuffer certificateBuffer = null;
        NativeBuffer infoBuffer = null;
        info = default(DetailedRecord);
        try {
            certificateBuffer = new NativeBuffer(certificate);
            infoBuffer = new NativeBuffer(IntPtr.Size);
            System.Runtime.InteropServices.Marshal.WriteIntPtr(infoBuffer.GetPointer(), IntPtr.Zero);
            int result = EUCtxParseCertificateEx(context, certificateBuffer.GetPointer(), certificateBuffer.GetSize(), infoBuffer.GetPointer());
            if (result != 0) { return result; }
            info = new DetailedRecord(infoBuffer.ReadPointer(false));
        } catch (NativeException error) {
            return error.GetErrorCode();
        } catch (Exception) {
            return 65535;
        } finally {
            if (certificateBuffer != null) { certificateBuffer.Dispose(); }
            // Passing context here makes ReleaseBuffer choose EUCtxFreeCertificateInfoEx. Passing
            // IntPtr.Zero would send a context-allocated record to the context-free release call.
            ReleaseBuffer(infoBuffer, context);
        }
        return 0;
    }

    /// <summary>
    /// Both native calls take the same pointer and size. several only decides which one runs:
    /// EUSaveCertificates when true, EUSaveCertificate when false.
    /// </summary>
    private static int SaveCertificates(byte[] certificates, bool several) {
        NativeBuffer certificatesBuffer = null;
        try {
            certificatesBuffer = new NativeBuffer(certificates);
            int result;
            if (several) {
                result = EUSaveCertificates(certificatesBuffer.GetPointer(), certificatesBuffer.GetSize());
            } else {
                result = EUSaveCertificate(certificatesBuffer.GetPointer(), certificatesBuffer.GetSize());
            }
            if (result != 0) { return result; }
        } catch (NativeException error) {
            return error.GetErrorCode();
        } catch (Exception) {
            return 65535;
        } finally {
            if (certificatesBuffer != null) { certificatesBuffer.Dispose(); }
        }
        return 0;
    }

    /// <summary>
    /// second is optional. When it is null, the empty NativeBuffer made first supplies the pointer
    /// and size passed for it.
    /// </summary>
    private static int SaveCertificatesEx(byte[] first, byte[] second) {
        NativeBuffer firstBuffer = null;
        NativeBuffer secondBuffer = null;
        try {
            secondBuffer = new NativeBuffer();
            firstBuffer = new NativeBuffer(first);
            if (second != null) {
                secondBuffer = new NativeBuffer(second);
            }
            int result = EUSaveCertificatesEx(firstBuffer.GetPointer(), firstBuffer.GetSize(), secondBuffer.GetPointer(), secondBuffer.GetSize());
            if (result != 0) { return result; }
        } catch (NativeException error) {
            return error.GetErrorCode();
        } catch (Exception) {
            return 65535;
        } finally {
            if (firstBuffer != null) { firstBuffer.Dispose(); }
            if (secondBuffer != null) { secondBuffer.Dispose(); }
        }
        return 0;
    }

    /// <summary>
    /// Removes the certificate identified by issuer and serial. Any native error is returned
    /// unchanged.
    /// </summary>
    private static int DeleteCertificate(string issuer, string serial) {
        NativeBuffer issuerBuffer = null;
        NativeBuffer serialBuffer = null;
        try {
            issuerBuffer = new NativeBuffer(issuer);
            serialBuffer = new NativeBuffer(serial);
            int result = EUDeleteCertificate(issuerBuffer.GetPointer(), serialBuffer.GetPointer());
            if (result != 0) { return result; }
        } catch (NativeException error) {
            return error.GetErrorCode();
        } catch (Exception) {
            return 65535;
        } finally {
            if (issuerBuffer != null) { issuerBuffer.Dispose(); }
            if (serialBuffer != null) { serialBuffer.Dispose(); }
        }
        return 0;
    }

    /// <summary>
    /// The native result is returned as it is. This wrapper adds no interpretation of what a
    /// nonzero value means.
    /// </summary>
    private static int IsCertificates(byte[] data) {
        NativeBuffer dataBuffer = null;
        try {
            dataBuffer = new NativeBuffer(data);
            int result = EUIsCertificates(dataBuffer.GetPointer(), dataBuffer.GetSize());
            if (result != 0) { return result; }
        } catch (NativeException error) {
            return error.GetErrorCode();
        } catch (Exception) {
            return 65535;
        } finally {
            if (dataBuffer != null) { dataBuffer.Dispose(); }
        }
        return 0;
    }

    /// <summary>
    /// Passes only the file name. Any file access happens inside the library, and its result comes
    /// back unchanged.
    /// </summary>
    private static int IsCertificatesFile(string fileName) {
        NativeBuffer fileNameBuffer = null;
        try {
            fileNameBuffer = new NativeBuffer(fileName);
            int result = EUIsCertificatesFile(fileNameBuffer.GetPointer());
            if (result != 0) { return result; }
        } catch (NativeException error) {
            return error.GetErrorCode();
        } catch (Exception) {
            return 65535;
        } finally {
            if (fileNameBuffer != null) { fileNameBuffer.Dispose(); }
        }
        return 0;
    }

    /// <summary>
    /// As with the other Show methods, the native result is discarded, and 0 is returned unless an
    /// exception occurs.
    /// </summary>
    private static int ShowOwnCertificate() {
        try {
            EUShowOwnCertificate();
        } catch (Exception) {
            return 65535;
        }
        return 0;
    }

    /// <summary>
    /// Enumerates the caller's own certificates by index through the pointer-slot pattern. The
    /// record is freed with a zero context by ReleaseBuffer.
    /// </summary>
    private static int EnumOwnCertificates(int index, out DetailedRecord info) {
        NativeBuffer infoBuffer = null;
        info = default(DetailedRecord);
        try {
            infoBuffer = new NativeBuffer(IntPtr.Size);
            System.Runtime.InteropServices.Marshal.WriteIntPtr(infoBuffer.GetPointer(), IntPtr.Zero);
            int result = EUEnumOwnCertificates(index, infoBuffer.GetPointer());
            if (result != 0) { return result; }
            info = new DetailedRecord(infoBuffer.ReadPointer(false));
        } catch (NativeException error) {
            return error.GetErrorCode();
        } catch (Exception) {
            return 65535;
        } finally {
            ReleaseBuffer(infoBuffer, IntPtr.Zero);
        }
        return 0;
    }

    /// <summary>
    /// Follows the same selector rule as GetCertificate: text has priority, and neither being set
    /// requests nothing.
    /// </summary>
    private static int GetOwnCertificate(ref string text, ref byte[] data) {
        NativeBuffer textBuffer = null;
        NativeBuffer dataBuffer = null;
        try {
            dataBuffer = new NativeBuffer();
            textBuffer = new NativeBuffer();
            if (text != null) {
                textBuffer = new NativeBuffer(false);
            } else if (data != null) {
                dataBuffer = new NativeBuffer(true);
            }
            // No issuer or serial is given. Otherwise the buffers and the size pointer are passed
            // exactly as in GetCertificate.
            int result = EUGetOwnCertificate(textBuffer.GetPointer(), dataBuffer.GetPointer(), dataBuffer.GetSizePointer());
            if (result != 0) { return result; }
            if (text != null) {
                text = textBuffer.ReadString();
            } else if (data != null) {
                data = dataBuffer.ReadBytes();
            }
        } catch (NativeException error) {
            return error.GetErrorCode();
        } catch (Exception) {
            return 65535;
        } finally {
            if (textBuffer != null) { textBuffer.Dispose(); }
            if (dataBuffer != null) { dataBuffer.Dispose(); }
        }
        return 0;
    }

    /// <summary>
    /// The native result is ignored. Only an exception makes this return something other than 0.
    /// </summary>
    private static int ShowCRLs() {
        try {
            EUShowCRLs();
        } catch (Exception) {
            return 65535;
        }
        return 0;
    }

    /// <summary>
    /// count stays 0 unless the call returns 0, the same pattern as GetCertificatesCount.
    /// </summary>
    private static int GetCRLsCount(out int count) {
        NativeBuffer countBuffer = null;
        count = 0;
        try {
            countBuffer = new NativeBuffer(NativeBuffer.DwordSize);
            int result = EUGetCRLsCount(countBuffer.GetPointer());
            if (result != 0) { return result; }
            count = countBuffer.ReadInt32();
        } catch (NativeException error) {
            return error.GetErrorCode();
        } catch (Exception) {
            return 65535;
        } finally {
            if (countBuffer != null) { countBuffer.Dispose(); }
        }
        return 0;
    }

    /// <summary>
    /// Same shape as FreeCertificateInfo, but it calls EUFreeCRLInfo. Dispose runs in finally even
    /// if that call throws.
    /// </summary>
    private static int FreeCRLInfo(NativeBuffer info) {
        if (info == null) { return 0; }
        try {
            if (info.GetPointer() != IntPtr.Zero) {
                EUFreeCRLInfo(info.GetPointer());
            }
        } catch (Exception) {
            return 65535;
        } finally {
            info.Dispose();
        }
        return 0;
    }

    /// <summary>
    /// The library fills a 60-size structure in place, with its first four bytes zeroed first.
    /// LinkInfo is built from the structure, and FreeCRLInfo frees and disposes it on every path.
    /// </summary>
    private static int EnumCRLs(int index, out LinkInfo info) {
        NativeBuffer infoBuffer = null;
        info = default(LinkInfo);
        try {
            infoBuffer = new NativeBuffer(60);
            System.Runtime.InteropServices.Marshal.WriteInt32(infoBuffer.GetPointer(), 0);
            int result = EUEnumCRLs(index, infoBuffer.GetPointer());
            if (result != 0) { return result; }
            info = new LinkInfo(infoBuffer.GetPointer());
        } catch (NativeException error) {
            return error.GetErrorCode();
        } catch (Exception) {
            return 65535;
        } finally {
            FreeCRLInfo(infoBuffer);
        }
        return 0;
    }

    /// <summary>
    /// Paired with the 84-size structures filled by GetCRLDetailedInfo and ParseCRL. It frees
    /// through EUFreeCRLDetailedInfo and then always disposes the buffer.
    /// </summary>
    private static int FreeCRLDetailedInfo(NativeBuffer info) {
        if (info == null) { return 0; }
        try {
            if (info.GetPointer() != IntPtr.Zero) {
                EUFreeCRLDetailedInfo(info.GetPointer());
            }
        } catch (Exception) {
            return 65535;
        } finally {
            info.Dispose();
        }
        return 0;
    }

    /// <summary>
    /// Selects a CRL by file name and index, fills an 84-size structure, and wraps it in
    /// DeviceRecord before FreeCRLDetailedInfo releases it.
    /// </summary>
    private static int GetCRLDetailedInfo(string fileName, int index, out DeviceRecord info) {
        NativeBuffer fileNameBuffer = null;
        NativeBuffer infoBuffer = null;
        info = default(DeviceRecord);
        try {
            fileNameBuffer = new NativeBuffer(fileName);
            infoBuffer = new NativeBuffer(84);
            System.Runtime.InteropServices.Marshal.WriteInt32(infoBuffer.GetPointer(), 0);
            int result = EUGetCRLDetailedInfo(fileNameBuffer.GetPointer(), index, infoBuffer.GetPointer());
            if (result != 0) { return result; }
            info = new DeviceRecord(infoBuffer.GetPointer());
        } catch (NativeException error) {
            return error.GetErrorCode();
        } catch (Exception) {
            return 65535;
        } finally {
            if (fileNameBuffer != null) { fileNameBuffer.Dispose(); }
            FreeCRLDetailedInfo(infoBuffer);
        }
        return 0;
    }

    /// <summary>
    /// flag is converted to 1 or 0 and passed ahead of the CRL bytes and their size.
    /// </summary>
    private static int SaveCRL(bool flag, byte[] crl) {
        NativeBuffer crlBuffer = null;
        try {
            crlBuffer = new NativeBuffer(crl);
            int result = EUSaveCRL(flag ? 1 : 0, crlBuffer.GetPointer(), crlBuffer.GetSize());
            if (result != 0) { return result; }
        } catch (NativeException error) {
            return error.GetErrorCode();
        } catch (Exception) {
            return 65535;
        } finally {
            if (crlBuffer != null) { crlBuffer.Dispose(); }
        }
        return 0;
    }

    /// <summary>
    /// Uses the same 84-size structure, DeviceRecord and FreeCRLDetailedInfo as GetCRLDetailedInfo,
    /// but parses CRL bytes supplied by the caller instead of naming a stored file.
    /// </summary>
    private static int ParseCRL(byte[] crl, out DeviceRecord info) {
        NativeBuffer crlBuffer = null;
        NativeBuffer infoBuffer = null;
        info = default(DeviceRecord);
        try {
            crlBuffer = new NativeBuffer(crl);
            infoBuffer = new NativeBuffer(84);
            System.Runtime.InteropServices.Marshal.WriteInt32(infoBuffer.GetPointer(), 0);
            int result = EUParseCRL(crlBuffer.GetPointer(), crlBuffer.GetSize(), infoBuffer.GetPointer());
            if (result != 0) { return result; }
            info = new DeviceRecord(infoBuffer.GetPointer());
        } catch (NativeException error) {
            return error.GetErrorCode();
        } catch (Exception) {
            return 65535;
        } finally {
            if (crlBuffer != null) { crlBuffer.Dispose(); }
            FreeCRLDetailedInfo(infoBuffer);
        }
        return 0;
    }

    /// <summary>
    /// Finds a certificate by e-mail, key type, key usage and time, and returns its issuer and
    /// serial. Unlike the OCSP outputs, these are null rather than empty on any failure.
    /// </summary>
    private static int GetCertificateByEMail(string email, int keyType, int keyUsage, SYSTEMTIME time, out string issuer, out string serial) {
        NativeBuffer emailBuffer = null;
        NativeBuffer issuerBuffer = null;
        NativeBuffer serialBuffer = null;
        NativeBuffer timeBuffer = null;
        issuer = null;
        serial = null;
        try {
            emailBuffer = new NativeBuffer(email);
            // Fixed output sizes of 1025 for the issuer and 65 for the serial. The same sizes are
            // used by GetCertificateByNBUCode.
            issuerBuffer = new NativeBuffer(1025);
            serialBuffer = new NativeBuffer(65);
            timeBuffer = new NativeBuffer(time);
            int result = EUGetCertificateByEMail(emailBuffer.GetPointer(), keyType, keyUsage, timeBuffer.GetPointer(), issuerBuffer.GetPointer(), serialBuffer.GetPointer());
            if (result != 0) { return result; }
            issuer = issuerBuffer.ReadString();
            serial = serialBuffer.ReadString();
        } catch (NativeException error) {
            return error.GetErrorCode();
        } catch (Exception) {
            return 65535;
        } finally {
            if (emailBuffer != null) { emailBuffer.Dispose(); }
            if (issuerBuffer != null) { issuerBuffer.Dispose(); }
            if (serialBuffer != null) { serialBuffer.Dispose(); }
            if (timeBuffer != null) { timeBuffer.Dispose(); }
        }
        return 0;
    }

    /// <summary>
    /// Same buffers and null-on-failure rule as GetCertificateByEMail. Only the lookup key differs.
    /// </summary>
    private static int GetCertificateByNBUCode(string code, int keyType, int keyUsage, SYSTEMTIME time, out string issuer, out string serial) {
        NativeBuffer codeBuffer = null;
        NativeBuffer issuerBuffer = null;
        NativeBuffer serialBuffer = null;
        NativeBuffer timeBuffer = null;
        issuer = null;
        serial = null;
        try {
            codeBuffer = new NativeBuffer(code);
            issuerBuffer = new NativeBuffer(1025);
            serialBuffer = new NativeBuffer(65);
            timeBuffer = new NativeBuffer(time);
            int result = EUGetCertificateByNBUCode(codeBuffer.GetPointer(), keyType, keyUsage, timeBuffer.GetPointer(), issuerBuffer.GetPointer(), serialBuffer.GetPointer());
            if (result != 0) { return result; }
            issuer = issuerBuffer.ReadString();
            serial = serialBuffer.ReadString();
        } catch (NativeException error) {
            return error.GetErrorCode();
        } catch (Exception) {
            return 65535;
        } finally {
            if (codeBuffer != null) { codeBuffer.Dispose(); }
            if (issuerBuffer != null) { issuerBuffer.Dispose(); }
            if (serialBuffer != null) { serialBuffer.Dispose(); }
            if (timeBuffer != null) { timeBuffer.Dispose(); }
        }
        return 0;
    }

    /// <summary>
    /// The address and port arrays are each converted into a single NativeBuffer. certificates
    /// stays null unless the call returns 0.
    /// </summary>
    private static int GetCertificatesByKeyInfo(byte[] keyInfo, string[] addresses, string[] ports, out byte[] certificates) {
        NativeBuffer keyInfoBuffer = null;
        NativeBuffer addressesBuffer = null;
        NativeBuffer portsBuffer = null;
        NativeBuffer certificatesBuffer = null;
        certificates = null;
        try {
            keyInfoBuffer = new NativeBuffer(keyInfo);
            addressesBuffer = new NativeBuffer(addresses);
            portsBuffer = new NativeBuffer(ports);
            certificatesBuffer = new NativeBuffer(true);
            int result = EUGetCertificatesByKeyInfo(keyInfoBuffer.GetPointer(), keyInfoBuffer.GetSize(), addressesBuffer.GetPointer(), portsBuffer.GetPointer(), certificatesBuffer.GetPointer(), certificatesBuffer.GetSizePointer());
            if (result != 0) { return result; }
            certificates = certificatesBuffer.ReadBytes();
        } catch (NativeException error) {
            return error.GetErrorCode();
        } catch (Exception) {
            return 65535;
        } finally {
            if (keyInfoBuffer != null) { keyInfoBuffer.Dispose(); }
            if (addressesBuffer != null) { addressesBuffer.Dispose(); }
            if (portsBuffer != null) { portsBuffer.Dispose(); }
            if (certificatesBuffer != null) { certificatesBuffer.Dispose(); }
        }
        return 0;
    }

    /// <summary>
    /// Same output rules as GetCertificatesByKeyInfo. The certificates output is filled only on success.
    /// </summary>
    private static int GetCertificatesFromLDAPByEDRPOUCode(string code, int keyType, int keyUsage, string[] addresses, string[] ports, out byte[] certificates) {
        NativeBuffer codeBuffer = null;
        NativeBuffer addressesBuffer = null;
        NativeBuffer portsBuffer = null;
        NativeBuffer certificatesBuffer = null;
        certificates = null;
        try {
            // keyType and keyUsage go to the native call unchanged, between the code and the
            // address and port buffers.
            codeBuffer = new NativeBuffer(code);
            addressesBuffer = new NativeBuffer(addresses);
            portsBuffer = new NativeBuffer(ports);
            certificatesBuffer = new NativeBuffer(true);
            int result = EUGetCertificatesFromLDAPByEDRPOUCode(codeBuffer.GetPointer(), keyType, keyUsage, addressesBuffer.GetPointer(), portsBuffer.GetPointer(), certificatesBuffer.GetPointer(), certificatesBuffer.GetSizePointer());
            if (result != 0) { return result; }
            certificates = certificatesBuffer.ReadBytes();
        } catch (NativeException error) {
            return error.GetErrorCode();
        } catch (Exception) {
            return 65535;
        } finally {
            if (codeBuffer != null) { codeBuffer.Dispose(); }
            if (addressesBuffer != null) { addressesBuffer.Dispose(); }
            if (portsBuffer != null) { portsBuffer.Dispose(); }
            if (certificatesBuffer != null) { certificatesBuffer.Dispose(); }
        }
        return 0;
    }

    /// <summary>
    /// Same shape as ReleaseBuffer, for CR info. It reads the pointer stored in the buffer and
    /// chooses EUCtxFreeCRInfo when context is nonzero, otherwise EUFreeCRInfo.
    /// </summary>
    private static int FreeCRInfo(NativeBuffer info, nint context) {
        if (info == null) { return 0; }
        try {
            if (info.GetPointer() == IntPtr.Zero) { return 0; }
            nint pointer = info.ReadPointer(false);
            if (context != IntPtr.Zero) {
                EUCtxFreeCRInfo(context, pointer);
            } else {
                EUFreeCRInfo(pointer);
            }
        } catch (Exception) {
            return 65535;
        } finally {
            // Dispose runs even after the early return for a zero address.
            info.Dispose();
        }
        return 0;
    }
}
