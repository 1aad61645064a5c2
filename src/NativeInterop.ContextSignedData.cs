/*
 * Wraps the native signing library's context-based and ASiC entry points so that callers get
 * managed arrays, counts, flags, handles and result records instead of raw pointers. These cover
 * appending signers, creating empty signed files, two-step couple signing, reading signers and
 * embedded data, verifying, and building or reading ASiC containers. Most methods follow one path:
 * decode optional Base64 text, copy the inputs into NativeBuffer objects, allocate output slots,
 * call the native function, and read the outputs only when it returns 0. A finally block releases
 * the buffers on every path. Each method returns 0, the native code, a NativeException's code, or
 * 0xFFFF for any other exception.
 */
using System;
using System.Runtime.InteropServices;

public sealed partial class NativeInterop {
    /// <summary>
    /// Adds a signer to in-memory signed data through EUCtxAppendSigner and returns the new signed
    /// data in output. signer and sign can each arrive as bytes or as Base64 text. certificate is
    /// optional. On any nonzero return, output stays null because it is assigned only after the
    /// native call succeeds.
    /// </summary>
    private static int CtxAppendSigner(IntPtr context, int mode, string signerText, byte[] signer, byte[] certificate, string signText, byte[] sign, out byte[] output) {
        NativeBuffer signerBuffer = null, signBuffer = null, certificateBuffer = null;
        NativeBuffer outputBuffer = null;
        // An out parameter must be assigned before any return. Clearing it here means every
        // failure path, including the decode failures below, hands back null.
        output = null;
        try {
            // When a text argument is given, Base64Decode replaces the byte array passed in, so the
            // text always wins over the bytes. It is read before any native buffer exists, so an
            // early return has nothing to release.
            if (signerText != null) {
                int signerTextResult = Base64Decode(signerText, out signer);
                if (signerTextResult != 0) return signerTextResult;
            }
            if (signText != null) {
                int signTextResult = Base64Decode(signText, out sign);
                if (signTextResult != 0) return signTextResult;
            }
            signerBuffer = new NativeBuffer(signer);
            signBuffer = new NativeBuffer(sign);
            // With no certificate, this empty buffer's pointer and length are what the library
            // receives, which lets the native call run without a certificate.
            certificateBuffer = new NativeBuffer();
            if (certificate != null) certificateBuffer = new NativeBuffer(certificate);
            // This output slot is bound to the context. The library fills it through the pointer
            // and writes the produced length through the size pointer, and ReadBytes then copies
            // that many bytes into a managed array before the slot is disposed.
            outputBuffer = new NativeBuffer(true, context);
            int result = EUCtxAppendSigner(context, mode, signerBuffer.GetPointer(), signerBuffer.GetLength(), certificateBuffer.GetPointer(), certificateBuffer.GetLength(), signBuffer.GetPointer(),
                signBuffer.GetLength(), outputBuffer.GetPointer(), outputBuffer.GetSizePointer());
            // A nonzero native code is passed straight back to the caller. The finally block still
            // releases every buffer created so far.
            if (result != 0) return result;
            output = outputBuffer.ReadBytes();
        } catch (NativeException e) { return e.GetErrorCode(); } catch (Exception) { return 0xFFFF; } finally {
            if (signerBuffer != null) signerBuffer.Dispose();
            if (signBuffer != null) signBuffer.Dispose();
            if (certificateBuffer != null) certificateBuffer.Dispose();
            if (outputBuffer != null) outputBuffer.Dispose();
        }
        return 0;
    }

    /// <summary>
    /// Creates an empty signed file through EUCtxCreateEmptySignFile. The signed file name and the
    /// optional data file name are marshalled as strings with the true flag, and nothing is returned
    /// except the code.
    /// </summary>
    private static int CtxCreateEmptySignFile(IntPtr context, int mode, string dataFileName, byte[] certificate, string signedFileName) {
        NativeBuffer dataFileNameBuffer = null, certificateBuffer = null, signedFileNameBuffer = null;
        try {
            dataFileNameBuffer = new NativeBuffer();
            // Unlike CtxAppendSigner, the certificate is wrapped unconditionally here. A null
            // certificate therefore goes straight to the NativeBuffer constructor.
            certificateBuffer = new NativeBuffer(certificate);
            signedFileNameBuffer = new NativeBuffer(signedFileName, true);
            // A null data file name leaves the empty buffer in place, so the library receives that
            // empty buffer's pointer for the data file name argument.
            if (dataFileName != null) dataFileNameBuffer = new NativeBuffer(dataFileName, true);
            // The certificate is passed as pointer plus length, but the file names are passed as
            // pointers only. The library must rely on the string marshalling from the true flag to
            // know where each name ends.
            int result = EUCtxCreateEmptySignFile(context, mode, dataFileNameBuffer.GetPointer(), certificateBuffer.GetPointer(), certificateBuffer.GetLength(), signedFileNameBuffer.GetPointer());
            if (result != 0) return result;
        } catch (NativeException e) { return e.GetErrorCode(); } catch (Exception) { return 0xFFFF; } finally {
            if (dataFileNameBuffer != null) dataFileNameBuffer.Dispose();
            if (certificateBuffer != null) certificateBuffer.Dispose();
            if (signedFileNameBuffer != null) signedFileNameBuffer.Dispose();
        }
        return 0;
    }

    /// <summary>
    /// Appends a signer to file-based data through EUCtxAppendSignerFile. certificate is optional,
    /// and both names are always marshalled, even when null.
    /// </summary>
    private static int CtxAppendSignerFile(IntPtr context, int mode, string signerText, byte[] signer, byte[] certificate, string dataFileName, string signedFileName) {
        NativeBuffer signerBuffer = null, certificateBuffer = null;
        NativeBuffer dataFileNameBuffer = null, signedFileNameBuffer = null;
        try {
            if (signerText != null) {
                int signerTextResult = Base64Decode(signerText, out signer);
                if (signerTextResult != 0) return signerTextResult;
            }
            // The signer decoded from signerText, if any, replaces the signer argument before it
            // is copied into native memory, just as in CtxAppendSigner.
            signerBuffer = new NativeBuffer(signer);
            certificateBuffer = new NativeBuffer();
            dataFileNameBuffer = new NativeBuffer(dataFileName, true);
            signedFileNameBuffer = new NativeBuffer(signedFileName, true);
            if (certificate != null) certificateBuffer = new NativeBuffer(certificate);
            // The library reads the data from dataFileName and writes the signed result to
            // signedFileName. No bytes come back to the managed side, only the code.
            int result = EUCtxAppendSignerFile(context, mode, signerBuffer.GetPointer(), signerBuffer.GetLength(), certificateBuffer.GetPointer(), certificateBuffer.GetLength(), dataFileNameBuffer.GetPointer(), signedFileNameBuffer.GetPointer());
            if (result != 0) return result;
        } catch (NativeException e) { return e.GetErrorCode(); } catch (Exception) { return 0xFFFF; } finally {
            if (signerBuffer != null) signerBuffer.Dispose();
            if (certificateBuffer != null) certificateBuffer.Dispose();
            if (dataFileNameBuffer != null) dataFileNameBuffer.Dispose();
            if (signedFileNameBuffer != null) signedFileNameBuffer.Dispose();
        }
        return 0;
    }

    /// <summary>
    /// Releases a couple-sign handle from either Step1 method. Every exception is swallowed and
    /// nothing is returned, so the call can sit in cleanup code without throwing, but the caller
    /// cannot learn whether the release failed.
    /// </summary>
    private static void CtxFreeCoupleSign(IntPtr handle) { try { EUCtxFreeCoupleSign(handle); } catch (Exception) { } }

    /// <summary>
    /// First client step of couple signing. It produces data to send onward and a native handle,
    /// and the handle stays live after this call returns. On failure, handle stays IntPtr.Zero, so
    /// there is nothing for the caller to free.
    /// </summary>
    private static int CtxClientCreateCoupleSignStep1(IntPtr context, int mode, out byte[] data, out IntPtr handle) {
        NativeBuffer dataBuffer = null, handleBuffer = null;
        data = null; handle = IntPtr.Zero;
        try {
            dataBuffer = new NativeBuffer(true, context);
            // The slot is sized with Marshal.SizeOf(typeof(IntPtr)), so it is 8 bytes in a 64-bit
            // process and 4 in a 32-bit one. This matches the pointer the library writes.
            handleBuffer = new NativeBuffer(Marshal.SizeOf(typeof(IntPtr)));
            int result = EUCtxClientCreateCoupleSignStep1(context, mode, dataBuffer.GetPointer(), dataBuffer.GetSizePointer(), handleBuffer.GetPointer());
            if (result != 0) return result;
            data = dataBuffer.ReadBytes();
            // The handle is copied out before handleBuffer is disposed. Disposing the buffer frees
            // only the slot, not the handle it held, which can be released through
            // CtxFreeCoupleSign.
            handle = handleBuffer.ReadIntPtr();
        } catch (NativeException e) { return e.GetErrorCode(); } catch (Exception) { return 0xFFFF; } finally {
            if (dataBuffer != null) dataBuffer.Dispose();
            if (handleBuffer != null) handleBuffer.Dispose();
        }
        return 0;
    }

    /// <summary>
    /// First server step of couple signing. It takes two input blocks and, like the client step,
    /// returns both output bytes and a handle that outlives this call and can be released with
    /// CtxFreeCoupleSign.
    /// </summary>
    private static int CtxServerCreateCoupleSignStep1(IntPtr context, int mode, byte[] firstData, byte[] secondData, out byte[] output, out IntPtr handle) {
        NativeBuffer firstBuffer = null, secondBuffer = null, outputBuffer = null, handleBuffer = null;
        output = null; handle = IntPtr.Zero;
        try {
            firstBuffer = new NativeBuffer(firstData);
            secondBuffer = new NativeBuffer(secondData);
            outputBuffer = new NativeBuffer(true, context);
            handleBuffer = new NativeBuffer(Marshal.SizeOf(typeof(IntPtr)));
            int result = EUCtxServerCreateCoupleSignStep1(context, mode, firstBuffer.GetPointer(), firstBuffer.GetLength(), secondBuffer.GetPointer(), secondBuffer.GetLength(),
                outputBuffer.GetPointer(), outputBuffer.GetSizePointer(), handleBuffer.GetPointer());
            if (result != 0) return result;
            output = outputBuffer.ReadBytes();
            // The handle is read only after output has been copied. If ReadBytes throws, handle is
            // still IntPtr.Zero and 0xFFFF is returned.
            handle = handleBuffer.ReadIntPtr();
        } catch (NativeException e) { return e.GetErrorCode(); } catch (Exception) { return 0xFFFF; } finally {
            if (firstBuffer != null) firstBuffer.Dispose();
            if (secondBuffer != null) secondBuffer.Dispose();
            if (outputBuffer != null) outputBuffer.Dispose();
            if (handleBuffer != null) handleBuffer.Dispose();
        }
        return 0;
    }

    /// <summary>
    /// Second client step. Unlike step 1, it takes no handle argument, only the context and the
    /// data, and it returns the output bytes.
    /// </summary>
    private static int CtxClientCreateCoupleSignStep2(IntPtr context, byte[] data, out byte[] output) {
        NativeBuffer dataBuffer = null, outputBuffer = null;
        output = null;
        try {
            dataBuffer = new NativeBuffer(data);
            outputBuffer = new NativeBuffer(true, context);
            int result = EUCtxClientCreateCoupleSignStep2(context, dataBuffer.GetPointer(), dataBuffer.GetLength(), outputBuffer.GetPointer(), outputBuffer.GetSizePointer());
            if (result != 0) return result;
            output = outputBuffer.ReadBytes();
        } catch (NativeException e) { return e.GetErrorCode(); } catch (Exception) { return 0xFFFF; } finally {
            if (dataBuffer != null) dataBuffer.Dispose();
            if (outputBuffer != null) outputBuffer.Dispose();
        }
        return 0;
    }

    /// <summary>
    /// Second server step, with the same shape as the client step 2: the data goes in, and the
    /// bytes the library produces come back through output.
    /// </summary>
    private static int CtxServerCreateCoupleSignStep2(IntPtr context, byte[] data, out byte[] output) {
        NativeBuffer dataBuffer = null, outputBuffer = null;
        output = null;
        try {
            dataBuffer = new NativeBuffer(data);
            outputBuffer = new NativeBuffer(true, context);
            int result = EUCtxServerCreateCoupleSignStep2(context, dataBuffer.GetPointer(), dataBuffer.GetLength(), outputBuffer.GetPointer(), outputBuffer.GetSizePointer());
            if (result != 0) return result;
            output = outputBuffer.ReadBytes();
        } catch (NativeException e) { return e.GetErrorCode(); } catch (Exception) { return 0xFFFF; } finally {
            if (dataBuffer != null) dataBuffer.Dispose();
            if (outputBuffer != null) outputBuffer.Dispose();
        }
        return 0;
    }

    /// <summary>
    /// Counts the signatures in signed data. When text is given, it is Base64-decoded and replaces
    /// data, and a decode failure returns its code with count left at 0.
    /// </summary>
    private static int CtxGetSignsCount(IntPtr context, string text, byte[] data, out int count) {
        NativeBuffer dataBuffer = null, countBuffer = null;
        count = 0;
        try {
            if (text != null) {
                int textResult = Base64Decode(text, out data);
                if (textResult != 0) return textResult;
            }
            dataBuffer = new NativeBuffer(data);
            // A DWORD-sized slot receives the native count, which is then read back as a 32-bit
            // signed integer.
            countBuffer = new NativeBuffer(NativeBuffer.DwordSize);
            int result = EUCtxGetSignsCount(context, dataBuffer.GetPointer(), dataBuffer.GetLength(), countBuffer.GetPointer());
            if (result != 0) return result;
            count = countBuffer.ReadInt32();
        } catch (NativeException e) { return e.GetErrorCode(); } catch (Exception) { return 0xFFFF; } finally {
            if (dataBuffer != null) dataBuffer.Dispose();
            if (countBuffer != null) countBuffer.Dispose();
        }
        return 0;
    }

    private static int CtxGetFileSignsCount(IntPtr context, string fileName, out int count) {
        NativeBuffer nameBuffer = null, countBuffer = null;
        count = 0;
        try {
            // The single-argument constructor is used for this file name, unlike the true-flag
            // form used for names in CtxCreateEmptySignFile and CtxAppendSignerFile.
            nameBuffer = new NativeBuffer(fileName);
            countBuffer = new NativeBuffer(NativeBuffer.DwordSize);
            int result = EUCtxGetFileSignsCount(context, nameBuffer.GetPointer(), countBuffer.GetPointer());
            if (result != 0) return result;
            count = countBuffer.ReadInt32();
        } catch (NativeException e) { return e.GetErrorCode(); } catch (Exception) { return 0xFFFF; } finally {
            if (nameBuffer != null) nameBuffer.Dispose();
            if (countBuffer != null) countBuffer.Dispose();
        }
        return 0;
    }

    /// <summary>
    /// Reads the signer at index from signed data, returning its details as a DetailedRecord and
    /// its certificate bytes. The details arrive as a pointer written into a pointer-sized slot,
    /// and that slot is released through ReleaseBuffer with the same context.
    /// </summary>
    private static int CtxGetSignerInfo(IntPtr context, int index, string text, byte[] data, out DetailedRecord info, out byte[] certificate) {
        NativeBuffer dataBuffer = null, infoBuffer = null, certificateBuffer = null;
        info = default(DetailedRecord); certificate = null;
        try {
            if (text != null) {
                int textResult = Base64Decode(text, out data);
                if (textResult != 0) return textResult;
            }
            dataBuffer = new NativeBuffer(data);
            infoBuffer = new NativeBuffer(Marshal.SizeOf(typeof(IntPtr)));
            // The slot is set to IntPtr.Zero before the call, so it holds a known value if the
            // library does not write a pointer. That is also the value ReleaseBuffer sees in
            // finally.
            Marshal.WriteIntPtr(infoBuffer.GetPointer(), IntPtr.Zero);
            certificateBuffer = new NativeBuffer(true, context);
            int result = EUCtxGetSignerInfo(context, index, dataBuffer.GetPointer(), dataBuffer.GetLength(), infoBuffer.GetPointer(), certificateBuffer.GetPointer(), certificateBuffer.GetSizePointer());
            if (result != 0) return result;
            // info is built before the certificate is read. If ReadBytes then throws, info is
            // already set while the method returns 0xFFFF.
            info = new DetailedRecord(infoBuffer.ReadPointer(false));
            certificate = certificateBuffer.ReadBytes();
        } catch (NativeException e) { return e.GetErrorCode(); } catch (Exception) { return 0xFFFF; } finally {
            if (dataBuffer != null) dataBuffer.Dispose();
            // There is no null check here, unlike the Dispose calls. ReleaseBuffer is reached with
            // a null argument when an earlier step threw before infoBuffer was assigned.
            ReleaseBuffer(infoBuffer, context);
            if (certificateBuffer != null) certificateBuffer.Dispose();
        }
        return 0;
    }

    /// <summary>
    /// File-based twin of CtxGetSignerInfo. The library reads the signed data from fileName instead
    /// of from a byte buffer, and the info slot is released the same way.
    /// </summary>
    private static int CtxGetFileSignerInfo(IntPtr context, int index, string fileName, out DetailedRecord info, out byte[] certificate) {
        NativeBuffer certificateBuffer = null, nameBuffer = null, infoBuffer = null; info = default(DetailedRecord); certificate = null;
        try {
            nameBuffer = new NativeBuffer(fileName);
            infoBuffer = new NativeBuffer(Marshal.SizeOf(typeof(IntPtr)));
            Marshal.WriteIntPtr(infoBuffer.GetPointer(), IntPtr.Zero);
            certificateBuffer = new NativeBuffer(true, context);
            int result = EUCtxGetFileSignerInfo(context, index, nameBuffer.GetPointer(), infoBuffer.GetPointer(), certificateBuffer.GetPointer(), certificateBuffer.GetSizePointer());
            if (result != 0) return result;
            info = new DetailedRecord(infoBuffer.ReadPointer(false));
            certificate = certificateBuffer.ReadBytes();
        } catch (NativeException e) { return e.GetErrorCode(); } catch (Exception) { return 0xFFFF; } finally {
            if (nameBuffer != null) nameBuffer.Dispose();
            ReleaseBuffer(infoBuffer, context);
            if (certificateBuffer != null) certificateBuffer.Dispose();
        }
        return 0;
    }

    /// <summary>
    /// Asks whether the signed data carries the signed content itself. The answer is written by the
    /// library into a DWORD slot and read back as a bool.
    /// </summary>
    private static int CtxIsDataInSignedDataAvailable(IntPtr context, string text, byte[] data, out bool available) {
        NativeBuffer flagBuffer = null, dataBuffer = null;
        available = false;
        try {
            if (text != null) {
                int textResult = Base64Decode(text, out data);
                if (textResult != 0) return textResult;
            }
            flagBuffer = new NativeBuffer(NativeBuffer.DwordSize);
            dataBuffer = new NativeBuffer(data);
            int result = EUCtxIsDataInSignedDataAvailable(context, dataBuffer.GetPointer(), dataBuffer.GetLength(), flagBuffer.GetPointer());
            if (result != 0) return result;
            // available stays false on every failure path, so false alone does not tell the caller
            // whether the call succeeded. The return code must be checked.
            available = flagBuffer.ReadBoolean();
        } catch (NativeException e) { return e.GetErrorCode(); } catch (Exception) { return 0xFFFF; } finally {
            if (flagBuffer != null) flagBuffer.Dispose();
            if (dataBuffer != null) dataBuffer.Dispose();
        }
        return 0;
    }

    /// <summary>
    /// File-based twin of CtxIsDataInSignedDataAvailable, with the name passed through the
    /// single-argument NativeBuffer constructor.
    /// </summary>
    private static int CtxIsDataInSignedFileAvailable(IntPtr context, string fileName, out bool available) {
        NativeBuffer nameBuffer = null, flagBuffer = null;
        available = false;
        try {
            nameBuffer = new NativeBuffer(fileName);
            flagBuffer = new NativeBuffer(NativeBuffer.DwordSize);
            int result = EUCtxIsDataInSignedFileAvailable(context, nameBuffer.GetPointer(), flagBuffer.GetPointer());
            if (result != 0) return result;
            available = flagBuffer.ReadBoolean();
        } catch (NativeException e) { return e.GetErrorCode(); } catch (Exception) { return 0xFFFF; } finally {
            if (nameBuffer != null) nameBuffer.Dispose();
            if (flagBuffer != null) flagBuffer.Dispose();
        }
        return 0;
    }

    /// <summary>
    /// Extracts the signed content from signed data into a managed array. text, when present, is
    /// Base64-decoded and takes precedence over data.
    /// </summary>
    private static int CtxGetDataFromSignedData(IntPtr context, string text, byte[] data, out byte[] output) {
        NativeBuffer dataBuffer = null, outputBuffer = null;
        output = null;
        try {
            if (text != null) {
                int textResult = Base64Decode(text, out data);
                if (textResult != 0) return textResult;
            }
            dataBuffer = new NativeBuffer(data);
            outputBuffer = new NativeBuffer(true, context);
            int result = EUCtxGetDataFromSignedData(context, dataBuffer.GetPointer(), dataBuffer.GetLength(), outputBuffer.GetPointer(), outputBuffer.GetSizePointer());
            if (result != 0) return result;
            output = outputBuffer.ReadBytes();
        } catch (NativeException e) { return e.GetErrorCode(); } catch (Exception) { return 0xFFFF; } finally {
            if (dataBuffer != null) dataBuffer.Dispose();
            if (outputBuffer != null) outputBuffer.Dispose();
        }
        return 0;
    }

    /// <summary>
    /// The library reads signedFileName and writes the extracted content to outputFileName. Nothing
    /// but the code is returned.
    /// </summary>
    private static int CtxGetDataFromSignedFile(IntPtr context, string signedFileName, string outputFileName) {
        NativeBuffer signedNameBuffer = null, outputNameBuffer = null;
        try {
            signedNameBuffer = new NativeBuffer(signedFileName);
            outputNameBuffer = new NativeBuffer(outputFileName);
            int result = EUCtxGetDataFromSignedFile(context, signedNameBuffer.GetPointer(), outputNameBuffer.GetPointer());
            if (result != 0) return result;
        } catch (NativeException e) { return e.GetErrorCode(); } catch (Exception) { return 0xFFFF; } finally {
            if (signedNameBuffer != null) signedNameBuffer.Dispose();
            if (outputNameBuffer != null) outputNameBuffer.Dispose();
        }
        return 0;
    }

    /// <summary>
    /// Verifies the signer at index in signed data whose input, given as bytes or Base64 text, goes
    /// to EUCtxVerifyHash. The outcome comes back in a 164-byte block that NativeResult either
    /// takes over or leaves for FreeSignInfo in finally.
    /// </summary>
    private static int CtxVerifyHash(IntPtr context, int index, string text, byte[] data, out NativeResult info) {
        NativeBuffer dataBuffer = null, infoBuffer = null;
        // The preset state, with Succeeded false and Handle zero, is what the caller sees after
        // any nonzero return.
        info = default(NativeResult); info.Succeeded = false; info.Handle = IntPtr.Zero;
        try {
            if (text != null) {
                int textResult = Base64Decode(text, out data);
                if (textResult != 0) return textResult;
            }
            dataBuffer = new NativeBuffer(data);
            // The block is 164 bytes, and only its first 32-bit word is set to 0 before the
            // library fills it.
            infoBuffer = new NativeBuffer(164); Marshal.WriteInt32(infoBuffer.GetPointer(), 0);
            int result = EUCtxVerifyHash(context, index, dataBuffer.GetPointer(), dataBuffer.GetLength(), infoBuffer.GetPointer());
            if (result != 0) return result;
            info = new NativeResult(infoBuffer);
            // When NativeResult keeps the block, it takes ownership and the local is cleared so
            // the finally block does not release it a second time. Otherwise the finally block
            // still releases it through FreeSignInfo with the same context.
            if (info.Buffer != null) infoBuffer = null;
        } catch (NativeException e) { return e.GetErrorCode(); } catch (Exception) { return 0xFFFF; } finally {
            if (dataBuffer != null) dataBuffer.Dispose();
            if (infoBuffer != null) FreeSignInfo(infoBuffer, context);
        }
        return 0;
    }

    /// <summary>
    /// Verifies a hash against a signature through EUCtxVerifyHashValue. The hash is decoded before
    /// the signature, so a bad hashText returns its code without signText ever being looked at.
    /// </summary>
    private static int CtxVerifyHashValue(IntPtr context, string hashText, byte[] hash, int index, string signText, byte[] signature, out NativeResult info) {
        NativeBuffer hashBuffer = null, signatureBuffer = null, infoBuffer = null; info = default(NativeResult); info.Succeeded = false; info.Handle = IntPtr.Zero;
        try {
            if (hashText != null) {
                int hashTextResult = Base64Decode(hashText, out hash);
                if (hashTextResult != 0) return hashTextResult;
            }
            if (signText != null) {
                int signTextResult = Base64Decode(signText, out signature);
                if (signTextResult != 0) return signTextResult;
            }
            hashBuffer = new NativeBuffer(hash);
            signatureBuffer = new NativeBuffer(signature);
            infoBuffer = new NativeBuffer(164); Marshal.WriteInt32(infoBuffer.GetPointer(), 0);
            // index sits between the hash and the signature in this native call, so the argument
            // order differs from the managed parameter list only in where index is passed.
            int result = EUCtxVerifyHashValue(context, hashBuffer.GetPointer(), hashBuffer.GetLength(), index, signatureBuffer.GetPointer(), signatureBuffer.GetLength(), infoBuffer.GetPointer());
            if (result != 0) return result;
            info = new NativeResult(infoBuffer);
            if (info.Buffer != null) infoBuffer = null;
        } catch (NativeException e) { return e.GetErrorCode(); } catch (Exception) { return 0xFFFF; } finally {
            if (hashBuffer != null) hashBuffer.Dispose();
            if (signatureBuffer != null) signatureBuffer.Dispose();
            if (infoBuffer != null) FreeSignInfo(infoBuffer, context);
        }
        return 0;
    }

    /// <summary>
    /// Verifies a signature over data through EUCtxVerifyData. Only signText is Base64-decoded.
    /// dataText is marshalled as a string, not decoded, so its characters themselves are what gets
    /// verified.
    /// </summary>
    private static int CtxVerifyData(IntPtr context, string dataText, byte[] data, int index, string signText, byte[] signature, out NativeResult info) {
        NativeBuffer dataBuffer = null, signatureBuffer = null, infoBuffer = null; info = default(NativeResult); info.Succeeded = false; info.Handle = IntPtr.Zero;
        try {
            if (signText != null) {
                int signTextResult = Base64Decode(signText, out signature);
                if (signTextResult != 0) return signTextResult;
            }
            dataBuffer = new NativeBuffer();
            signatureBuffer = new NativeBuffer(signature);
            infoBuffer = new NativeBuffer(164); Marshal.WriteInt32(infoBuffer.GetPointer(), 0);
            // dataText wins over data, and with neither present the empty buffer is sent. For
            // example, dataText "abc" with a non-null data verifies "abc" and ignores data.
            if (dataText != null) dataBuffer = new NativeBuffer(dataText, false);
            else if (data != null) dataBuffer = new NativeBuffer(data);
            int result = EUCtxVerifyData(context, dataBuffer.GetPointer(), dataBuffer.GetLength(), index, signatureBuffer.GetPointer(), signatureBuffer.GetLength(), infoBuffer.GetPointer());
            if (result != 0) return result;
            info = new NativeResult(infoBuffer);
            if (info.Buffer != null) infoBuffer = null;
        } catch (NativeException e) { return e.GetErrorCode(); } catch (Exception) { return 0xFFFF; } finally {
            if (dataBuffer != null) dataBuffer.Dispose();
            if (signatureBuffer != null) signatureBuffer.Dispose();
            if (infoBuffer != null) FreeSignInfo(infoBuffer, context);
        }
        return 0;
    }

    /// <summary>
    /// Verifies signed data that carries its content and returns that content through output
    /// together with the verification result.
    /// </summary>
    private static int CtxVerifyDataInternal(IntPtr context, int index, string text, byte[] data, out byte[] output, out NativeResult info) {
        NativeBuffer dataBuffer = null, outputBuffer = null, infoBuffer = null;
        output = null; info = default(NativeResult); info.Succeeded = false; info.Handle = IntPtr.Zero;
        try {
            if (text != null) {
                int textResult = Base64Decode(text, out data);
                if (textResult != 0) return textResult;
            }
            dataBuffer = new NativeBuffer(data);
            outputBuffer = new NativeBuffer(true, context);
            infoBuffer = new NativeBuffer(164); Marshal.WriteInt32(infoBuffer.GetPointer(), 0);
            int result = EUCtxVerifyDataInternal(context, index, dataBuffer.GetPointer(), dataBuffer.GetLength(), outputBuffer.GetPointer(), outputBuffer.GetSizePointer(), infoBuffer.GetPointer());
            if (result != 0) return result;
            info = new NativeResult(infoBuffer);
            // Ownership of the info block passes to info before output is read. If ReadBytes then
            // throws, the block is not freed here and info is already populated while 0xFFFF is
            // returned.
            if (info.Buffer != null) infoBuffer = null;
            output = outputBuffer.ReadBytes();
        } catch (NativeException e) { return e.GetErrorCode(); } catch (Exception) { return 0xFFFF; } finally {
            if (dataBuffer != null) dataBuffer.Dispose();
            if (outputBuffer != null) outputBuffer.Dispose();
            if (infoBuffer != null) FreeSignInfo(infoBuffer, context);
        }
        return 0;
    }

    /// <summary>
    /// Verifies the signer at index in a signed file and writes the content to outputFileName. It
    /// returns the result block the same way as CtxVerifyHash.
    /// </summary>
    private static int CtxVerifyFile(IntPtr context, int index, string signedFileName, string outputFileName, out NativeResult info) {
        NativeBuffer infoBuffer = null, signedNameBuffer = null, outputNameBuffer = null;
        info = default(NativeResult); info.Succeeded = false; info.Handle = IntPtr.Zero;
        try {
            signedNameBuffer = new NativeBuffer(signedFileName);
            outputNameBuffer = new NativeBuffer(outputFileName);
            infoBuffer = new NativeBuffer(164); Marshal.WriteInt32(infoBuffer.GetPointer(), 0);
            int result = EUCtxVerifyFile(context, index, signedNameBuffer.GetPointer(), outputNameBuffer.GetPointer(), infoBuffer.GetPointer());
            if (result != 0) return result;
            info = new NativeResult(infoBuffer);
            if (info.Buffer != null) infoBuffer = null;
        } catch (NativeException e) { return e.GetErrorCode(); } catch (Exception) { return 0xFFFF; } finally {
            if (signedNameBuffer != null) signedNameBuffer.Dispose();
            if (outputNameBuffer != null) outputNameBuffer.Dispose();
            if (infoBuffer != null) FreeSignInfo(infoBuffer, context);
        }
        return 0;
    }

    /// <summary>
    /// Reads the container type of ASiC data. No context is involved, so the buffers and the native
    /// call are context-free.
    /// </summary>
    private static int ASiCGetASiCType(byte[] data, out AlgorithmId2 algorithm) {
        NativeBuffer dataBuffer = null, valueBuffer = null;
        algorithm = default(AlgorithmId2);
        try {
            dataBuffer = new NativeBuffer(data);
            valueBuffer = new NativeBuffer(NativeBuffer.DwordSize);
            int result = EUASiCGetASiCType(dataBuffer.GetPointer(), dataBuffer.GetLength(), valueBuffer.GetPointer());
            if (result != 0) return result;
            // The DWORD is cast directly to AlgorithmId2, so a value with no named member passes
            // through unchanged.
            algorithm = (AlgorithmId2)valueBuffer.ReadDword();
        } catch (NativeException e) { return e.GetErrorCode(); } catch (Exception) { return 0xFFFF; } finally {
            if (dataBuffer != null) dataBuffer.Dispose();
            if (valueBuffer != null) valueBuffer.Dispose();
        }
        return 0;
    }

    /// <summary>
    /// Reads the signature type of ASiC data, casting the returned DWORD to Channel in the same
    /// unchecked way.
    /// </summary>
    private static int ASiCGetSignType(byte[] data, out Channel channel) {
        NativeBuffer dataBuffer = null, valueBuffer = null;
        channel = default(Channel);
        try {
            dataBuffer = new NativeBuffer(data);
            valueBuffer = new NativeBuffer(NativeBuffer.DwordSize);
            int result = EUASiCGetSignType(dataBuffer.GetPointer(), dataBuffer.GetLength(), valueBuffer.GetPointer());
            if (result != 0) return result;
            channel = (Channel)valueBuffer.ReadDword();
        } catch (NativeException e) { return e.GetErrorCode(); } catch (Exception) { return 0xFFFF; } finally {
            if (dataBuffer != null) dataBuffer.Dispose();
            if (valueBuffer != null) valueBuffer.Dispose();
        }
        return 0;
    }

    /// <summary>
    /// Counts the signatures in ASiC data, reading the DWORD slot as a signed 32-bit value.
    /// </summary>
    private static int ASiCGetSignsCount(byte[] data, out int count) {
        NativeBuffer dataBuffer = null, countBuffer = null;
        count = 0;
        try {
            dataBuffer = new NativeBuffer(data);
            countBuffer = new NativeBuffer(NativeBuffer.DwordSize);
            int result = EUASiCGetSignsCount(dataBuffer.GetPointer(), dataBuffer.GetLength(), countBuffer.GetPointer());
            if (result != 0) return result;
            count = countBuffer.ReadInt32();
        } catch (NativeException e) { return e.GetErrorCode(); } catch (Exception) { return 0xFFFF; } finally {
            if (dataBuffer != null) dataBuffer.Dispose();
            if (countBuffer != null) countBuffer.Dispose();
        }
        return 0;
    }

    /// <summary>
    /// Context-free variant of signer-info reading for ASiC data. The certificate slot is built
    /// without a context, and the info slot is released with IntPtr.Zero in place of a context.
    /// </summary>
    private static int ASiCGetSignerInfo(int index, byte[] data, out DetailedRecord info, out byte[] certificate) {
        NativeBuffer certificateBuffer = null, dataBuffer = null, infoBuffer = null;
        info = default(DetailedRecord); certificate = null;
        try {
            dataBuffer = new NativeBuffer(data);
            infoBuffer = new NativeBuffer(Marshal.SizeOf(typeof(IntPtr)));
            Marshal.WriteIntPtr(infoBuffer.GetPointer(), IntPtr.Zero);
            certificateBuffer = new NativeBuffer(true);
            int result = EUASiCGetSignerInfo(index, dataBuffer.GetPointer(), dataBuffer.GetLength(), infoBuffer.GetPointer(), certificateBuffer.GetPointer(), certificateBuffer.GetSizePointer());
            if (result != 0) return result;
            info = new DetailedRecord(infoBuffer.ReadPointer(false));
            certificate = certificateBuffer.ReadBytes();
        } catch (NativeException e) { return e.GetErrorCode(); } catch (Exception) { return 0xFFFF; } finally {
            if (dataBuffer != null) dataBuffer.Dispose();
            ReleaseBuffer(infoBuffer, IntPtr.Zero);
            if (certificateBuffer != null) certificateBuffer.Dispose();
        }
        return 0;
    }

    /// <summary>
    /// Reads the timing details of the signature at index in ASiC data into a Descriptor, using the
    /// same zeroed pointer-slot pattern as the signer-info methods.
    /// </summary>
    private static int ASiCGetSignTimeInfo(int index, byte[] data, out Descriptor timeInfo) {
        NativeBuffer dataBuffer = null, infoBuffer = null;
        timeInfo = default(Descriptor);
        try {
            dataBuffer = new NativeBuffer(data);
            infoBuffer = new NativeBuffer(Marshal.SizeOf(typeof(IntPtr)));
            Marshal.WriteIntPtr(infoBuffer.GetPointer(), IntPtr.Zero);
            int result = EUASiCGetSignTimeInfo(index, dataBuffer.GetPointer(), dataBuffer.GetLength(), infoBuffer.GetPointer());
            if (result != 0) return result;
            timeInfo = new Descriptor(infoBuffer.ReadPointer(false));
        } catch (NativeException e) { return e.GetErrorCode(); } catch (Exception) { return 0xFFFF; } finally {
            if (dataBuffer != null) dataBuffer.Dispose();
            // Unlike the signer-info variants, this time-info block is released through
            // FreeTimeInfo, not ReleaseBuffer.
            FreeTimeInfo(infoBuffer);
        }
        return 0;
    }

    /// <summary>
    /// Lists the names that the signature at index refers to. The library fills a string-list slot,
    /// and ReadStringArray converts it, so names stays null on failure.
    /// </summary>
    private static int ASiCGetSignReferences(int index, byte[] data, out string[] names) {
        NativeBuffer dataBuffer = null, namesBuffer = null;
        names = null;
        try {
            dataBuffer = new NativeBuffer(data);
            namesBuffer = new NativeBuffer(false);
            int result = EUASiCGetSignReferences(index, dataBuffer.GetPointer(), dataBuffer.GetLength(), namesBuffer.GetPointer());
            if (result != 0) return result;
            names = namesBuffer.ReadStringArray();
        } catch (NativeException e) { return e.GetErrorCode(); } catch (Exception) { return 0xFFFF; } finally {
            if (dataBuffer != null) dataBuffer.Dispose();
            if (namesBuffer != null) namesBuffer.Dispose();
        }
        return 0;
    }

    /// <summary>
    /// Extracts the entry called name from ASiC data as bytes, with output left null on failure.
    /// </summary>
    private static int ASiCGetReference(byte[] data, string name, out byte[] output) {
        NativeBuffer outputBuffer = null, dataBuffer = null, nameBuffer = null;
        output = null;
        try {
            dataBuffer = new NativeBuffer(data);
            nameBuffer = new NativeBuffer(name);
            outputBuffer = new NativeBuffer(true);
            int result = EUASiCGetReference(dataBuffer.GetPointer(), dataBuffer.GetLength(), nameBuffer.GetPointer(), outputBuffer.GetPointer(), outputBuffer.GetSizePointer());
            if (result != 0) return result;
            output = outputBuffer.ReadBytes();
        } catch (NativeException e) { return e.GetErrorCode(); } catch (Exception) { return 0xFFFF; } finally {
            if (dataBuffer != null) dataBuffer.Dispose();
            if (nameBuffer != null) nameBuffer.Dispose();
            if (outputBuffer != null) outputBuffer.Dispose();
        }
        return 0;
    }

    /// <summary>
    /// Builds a new ASiC container from named payloads. AllocateArrays fills payloadsPointer and
    /// sizesPointer with unmanaged copies of the payloads and their lengths, and both enum
    /// arguments are cast to int for the native call.
    /// </summary>
    private static int ASiCSignData(AlgorithmId2 containerType, Channel signType, int level, string[] names, byte[][] payloads, out byte[] output) {
        NativeBuffer outputBuffer = null, namesBuffer = null;
        // Both pointers start at IntPtr.Zero, so FreeArrays in finally receives zero when
        // allocation never happened.
        IntPtr payloadsPointer = IntPtr.Zero, sizesPointer = IntPtr.Zero;
        output = null;
        try {
            namesBuffer = new NativeBuffer(names); NativeBuffer.AllocateArrays(payloads, ref payloadsPointer, ref sizesPointer);
            outputBuffer = new NativeBuffer(true);
            int result = EUASiCSignData((int)containerType, (int)signType, level, namesBuffer.GetPointer(), payloadsPointer, sizesPointer, outputBuffer.GetPointer(), outputBuffer.GetSizePointer());
            if (result != 0) return result;
            output = outputBuffer.ReadBytes();
        } catch (NativeException e) { return e.GetErrorCode(); } catch (Exception) { return 0xFFFF; } finally {
            if (namesBuffer != null) namesBuffer.Dispose();
            // FreeArrays is told payloads.Length so it knows how many entries to release. It runs
            // on every path, including native failures.
            NativeBuffer.FreeArrays(payloads.Length, payloadsPointer, sizesPointer);
            if (outputBuffer != null) outputBuffer.Dispose();
        }
        return 0;
    }

    /// <summary>
    /// Adds a signature to existing ASiC data, covering the entries listed in names at the given
    /// level, without a context.
    /// </summary>
    private static int ASiCAppendSign(int level, string[] names, byte[] data, out byte[] output) {
        NativeBuffer outputBuffer = null, dataBuffer = null, namesBuffer = null; output = null;
        try {
            dataBuffer = new NativeBuffer(data);
            namesBuffer = new NativeBuffer(names);
            outputBuffer = new NativeBuffer(true);
            int result = EUASiCAppendSign(level, namesBuffer.GetPointer(), dataBuffer.GetPointer(), dataBuffer.GetLength(), outputBuffer.GetPointer(), outputBuffer.GetSizePointer());
            if (result != 0) return result;
            output = outputBuffer.ReadBytes();
        } catch (NativeException e) { return e.GetErrorCode(); } catch (Exception) { return 0xFFFF; } finally {
            if (namesBuffer != null) namesBuffer.Dispose();
            if (dataBuffer != null) dataBuffer.Dispose();
            if (outputBuffer != null) outputBuffer.Dispose();
        }
        return 0;
    }

    /// <summary>
    /// Verifies the signature at index in ASiC data without a context. Here the info block is
    /// created before the data buffer, and its first word is cleared as in the context variants.
    /// </summary>
    private static int ASiCVerifyData(int index, byte[] data, out NativeResult info) {
        NativeBuffer dataBuffer = null, infoBuffer = null;
        info = default(NativeResult); info.Succeeded = false; info.Handle = IntPtr.Zero;
        try {
            infoBuffer = new NativeBuffer(164); Marshal.WriteInt32(infoBuffer.GetPointer(), 0);
            dataBuffer = new NativeBuffer(data);
            int result = EUASiCVerifyData(index, dataBuffer.GetPointer(), dataBuffer.GetLength(), infoBuffer.GetPointer());
            if (result != 0) return result;
            info = new NativeResult(infoBuffer);
            if (info.Buffer != null) infoBuffer = null;
        } catch (NativeException e) { return e.GetErrorCode(); } catch (Exception) { return 0xFFFF; } finally {
            if (dataBuffer != null) dataBuffer.Dispose();
            // With no context available, an info block that NativeResult did not keep is released
            // through ReleaseBufferDefault rather than FreeSignInfo.
            if (infoBuffer != null) ReleaseBufferDefault(infoBuffer);
        }
        return 0;
    }

    /// <summary>
    /// Context-bound variant of ASiCSignData. It additionally passes keyAlgorithm, and its output
    /// slot is bound to the context. The payload arrays are allocated and freed the same way.
    /// </summary>
    private static int CtxASiCSignData(IntPtr context, int keyAlgorithm, AlgorithmId2 containerType, Channel signType, int level, string[] names, byte[][] payloads, out byte[] output) {
        NativeBuffer outputBuffer = null, namesBuffer = null;
        IntPtr payloadsPointer = IntPtr.Zero, sizesPointer = IntPtr.Zero;
        output = null;
        try {
            namesBuffer = new NativeBuffer(names); NativeBuffer.AllocateArrays(payloads, ref payloadsPointer, ref sizesPointer);
            outputBuffer = new NativeBuffer(true, context);
            int result = EUCtxASiCSignData(context, keyAlgorithm, (int)containerType, (int)signType, level, namesBuffer.GetPointer(), payloadsPointer, sizesPointer, outputBuffer.GetPointer(), outputBuffer.GetSizePointer());
            if (result != 0) return result;
            output = outputBuffer.ReadBytes();
        } catch (NativeException e) { return e.GetErrorCode(); } catch (Exception) { return 0xFFFF; } finally {
            if (namesBuffer != null) namesBuffer.Dispose();
            NativeBuffer.FreeArrays(payloads.Length, payloadsPointer, sizesPointer);
            if (outputBuffer != null) outputBuffer.Dispose();
        }
        return 0;
    }

    /// <summary>
    /// Context-bound variant of ASiCAppendSign, with keyAlgorithm passed ahead of level and the
    /// output slot bound to the context.
    /// </summary>
    private static int CtxASiCAppendSign(IntPtr context, int keyAlgorithm, int level, string[] names, byte[] data, out byte[] output) {
        NativeBuffer outputBuffer = null, namesBuffer = null, dataBuffer = null; output = null;
        try {
            namesBuffer = new NativeBuffer(names);
            dataBuffer = new NativeBuffer(data);
            outputBuffer = new NativeBuffer(true, context);
            int result = EUCtxASiCAppendSign(context, keyAlgorithm, level, namesBuffer.GetPointer(), dataBuffer.GetPointer(), dataBuffer.GetLength(), outputBuffer.GetPointer(), outputBuffer.GetSizePointer());
            if (result != 0) return result;
            output = outputBuffer.ReadBytes();
        } catch (NativeException e) { return e.GetErrorCode(); } catch (Exception) { return 0xFFFF; } finally {
            if (namesBuffer != null) namesBuffer.Dispose();
            if (dataBuffer != null) dataBuffer.Dispose();
            if (outputBuffer != null) outputBuffer.Dispose();
        }
        return 0;
    }

    /// <summary>
    /// Context-bound variant of ASiCGetSignerInfo. Here ReleaseBuffer receives the real context
    /// instead of IntPtr.Zero.
    /// </summary>
    private static int CtxASiCGetSignerInfo(IntPtr context, int index, byte[] data, out DetailedRecord info, out byte[] certificate) {
        NativeBuffer certificateBuffer = null, dataBuffer = null, infoBuffer = null;
        info = default(DetailedRecord); certificate = null;
        try {
            dataBuffer = new NativeBuffer(data);
            infoBuffer = new NativeBuffer(Marshal.SizeOf(typeof(IntPtr)));
            Marshal.WriteIntPtr(infoBuffer.GetPointer(), IntPtr.Zero);
            certificateBuffer = new NativeBuffer(true, context);
            int result = EUCtxASiCGetSignerInfo(context, index, dataBuffer.GetPointer(), dataBuffer.GetLength(), infoBuffer.GetPointer(), certificateBuffer.GetPointer(), certificateBuffer.GetSizePointer());
            if (result != 0) return result;
            info = new DetailedRecord(infoBuffer.ReadPointer(false));
            certificate = certificateBuffer.ReadBytes();
        } catch (NativeException e) { return e.GetErrorCode(); } catch (Exception) { return 0xFFFF; } finally {
            if (dataBuffer != null) dataBuffer.Dispose();
            ReleaseBuffer(infoBuffer, context);
            if (certificateBuffer != null) certificateBuffer.Dispose();
        }
        return 0;
    }

    /// <summary>
    /// Reads the signature level at index in ASiC data. The DWORD slot is read with ReadDword, and
    /// level stays 0 on failure.
    /// </summary>
    private static int ASiCGetSignLevel(int index, byte[] data, out int level) {
        NativeBuffer dataBuffer = null, levelBuffer = null;
        level = 0;
        try {
            dataBuffer = new NativeBuffer(data);
            levelBuffer = new NativeBuffer(NativeBuffer.DwordSize);
            int result = EUASiCGetSignLevel(index, dataBuffer.GetPointer(), dataBuffer.GetLength(), levelBuffer.GetPointer());
            if (result != 0) return result;
            level = levelBuffer.ReadDword();
        } catch (NativeException e) { return e.GetErrorCode(); } catch (Exception) { return 0xFFFF; } finally {
            if (dataBuffer != null) dataBuffer.Dispose();
            if (levelBuffer != null) levelBuffer.Dispose();
        }
        return 0;
    }
}
