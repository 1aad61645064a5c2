/*
 * Wrappers over native entry points for opening and enveloping data, adding recipients, two-step
 * and dynamic-key sessions, session encryption, library contexts and a gate client. Most wrappers
 * follow one shape: allocate NativeBuffer objects for inputs and out slots, call the EU entry
 * point, fill out parameters only when it returns zero, and dispose or free the buffers in
 * finally. Errors come back as an int: the native code unchanged, a NativeException's own code, or
 * 65535 for any other exception. Session and context handles come back as pointer-sized values
 * that the caller keeps and later passes to SessionDestroy or CtxFree.
 */
using System;
using System.Runtime.InteropServices;

public sealed partial class NativeInterop
{
    /// <summary>
    /// Runs the develop call under a context on text or data, with an optional certificate. Text
    /// takes precedence: when both text and data are given, only text is marshalled and the data
    /// buffer goes out empty. On success, output holds the bytes the library wrote and result wraps
    /// the 164-byte info block. On any failure, output is null and result keeps the not-succeeded
    /// defaults set below.
    /// </summary>
    private static int CtxDevelopData(nint context, string text, byte[] data, byte[] certificate, out byte[] output, out NativeResult2 result)
    {
        NativeBuffer infoBuffer = null;
        NativeBuffer certificateBuffer = null;
        NativeBuffer textBuffer = null;
        NativeBuffer dataBuffer = null;
        NativeBuffer outputBuffer = null;
        // The out parameters are filled before anything can throw, so every early return and catch
        // path leaves result not succeeded, with no pointer and no buffer.
        result = default(NativeResult2);
        result.Succeeded = false;
        result.Pointer = IntPtr.Zero;
        result.Buffer = null;
        output = null;
        try
        {
            certificateBuffer = new NativeBuffer();
            textBuffer = new NativeBuffer();
            dataBuffer = new NativeBuffer();
            // The output buffer is made with the context, unlike the context-free wrappers that
            // use NativeBuffer(true). The library gets both its pointer and a pointer to its size
            // slot.
            outputBuffer = new NativeBuffer(true, context);
            // Info block of 164 bytes. Only its first 32-bit word is zeroed here; the rest is left
            // as allocated.
            infoBuffer = new NativeBuffer(164);
            Marshal.WriteInt32(infoBuffer.GetPointer(), 0);
            if (certificate != null)
            {
                certificateBuffer = new NativeBuffer(certificate);
            }
            if (text != null)
            {
                textBuffer = new NativeBuffer(text);
            }
            else if (data != null)
            {
                dataBuffer = new NativeBuffer(data);
            }
            // Empty buffers stand in for whichever of text, data and certificate were not
            // supplied, so the native call gets a pointer, and a size where one is expected, for
            // each slot.
            int error = EUCtxDevelopData(context, textBuffer.GetPointer(), dataBuffer.GetPointer(), dataBuffer.GetSize(), certificateBuffer.GetPointer(), certificateBuffer.GetSize(), outputBuffer.GetPointer(), outputBuffer.GetSizePointer(), infoBuffer.GetPointer());
            if (error != 0)
            {
                return error;
            }
            // Ownership hand-off: once NativeResult2 keeps the block, infoBuffer is cleared so
            // finally does not free it. If the result keeps no buffer, or its constructor throws,
            // the block is freed through FreeSenderInfo with the context.
            result = new NativeResult2(infoBuffer);
            if (result.Buffer != null)
            {
                infoBuffer = null;
            }
            // Read before finally disposes outputBuffer. On any earlier failure, output stays
            // null.
            output = outputBuffer.ToBytes();
            return 0;
        }
        catch (NativeException ex)
        {
            // Library errors raised as NativeException keep their own code. This clause has to
            // stay ahead of the general one, which maps every other exception to 65535.
            return ex.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            // Cleanup runs on every path. Each buffer is disposed only if it was assigned, which
            // covers a failure partway through allocation.
            if (certificateBuffer != null)
            {
                certificateBuffer.Dispose();
            }
            if (textBuffer != null)
            {
                textBuffer.Dispose();
            }
            if (dataBuffer != null)
            {
                dataBuffer.Dispose();
            }
            if (infoBuffer != null)
            {
                // The info block goes through FreeSenderInfo with the context rather than Dispose.
                // This branch runs only when ownership did not pass to the result.
                FreeSenderInfo(infoBuffer, context);
            }
            if (outputBuffer != null)
            {
                outputBuffer.Dispose();
            }
        }
    }

    /// <summary>
    /// File-based variant of CtxDevelopData: the library reads the source file and writes the
    /// opened content to the target file, so only the info block comes back.
    /// </summary>
    private static int CtxDevelopFile(nint context, string sourceFileName, byte[] certificate, string targetFileName, out NativeResult2 result)
    {
        NativeBuffer targetBuffer = null;
        NativeBuffer certificateBuffer = null;
        NativeBuffer sourceBuffer = null;
        NativeBuffer infoBuffer = null;
        result = default(NativeResult2);
        result.Succeeded = false;
        result.Pointer = IntPtr.Zero;
        result.Buffer = null;
        try
        {
            // If a string conversion throws, the catch blocks return an error code and finally
            // disposes whatever was already created.
            targetBuffer = new NativeBuffer(targetFileName);
            certificateBuffer = new NativeBuffer();
            sourceBuffer = new NativeBuffer(sourceFileName);
            // Same 164-byte info block as CtxDevelopData, with its first word zeroed. It is freed
            // with FreeSenderInfo unless handed to result.
            infoBuffer = new NativeBuffer(164);
            Marshal.WriteInt32(infoBuffer.GetPointer(), 0);
            if (certificate != null)
            {
                certificateBuffer = new NativeBuffer(certificate);
            }
            // The certificate pointer and size are passed even when the certificate buffer is
            // empty.
            int error = EUCtxDevelopFile(context, sourceBuffer.GetPointer(), certificateBuffer.GetPointer(), certificateBuffer.GetSize(), targetBuffer.GetPointer(), infoBuffer.GetPointer());
            if (error != 0)
            {
                return error;
            }
            // Clearing infoBuffer stops finally from freeing memory that result now keeps.
            result = new NativeResult2(infoBuffer);
            if (result.Buffer != null)
            {
                infoBuffer = null;
            }
            return 0;
        }
        catch (NativeException ex)
        {
            return ex.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            if (targetBuffer != null)
            {
                targetBuffer.Dispose();
            }
            if (certificateBuffer != null)
            {
                certificateBuffer.Dispose();
            }
            if (sourceBuffer != null)
            {
                sourceBuffer.Dispose();
            }
            if (infoBuffer != null)
            {
                FreeSenderInfo(infoBuffer, context);
            }
        }
    }

    /// <summary>
    /// Appends recipients to existing enveloped data held in memory. When certificate text is
    /// given, its decoded bytes replace any certificate array passed in.
    /// </summary>
    private static int CtxEnvelopAppendData(nint context, string text, byte[] data, byte[] envelopedData, string certificateText, byte[] certificate, out byte[] output)
    {
        NativeBuffer dataBuffer = null;
        NativeBuffer envelopedBuffer = null;
        NativeBuffer certificateBuffer = null;
        NativeBuffer outputBuffer = null;
        output = null;
        try
        {
            int error;
            if (certificateText != null)
            {
                // A decoding failure returns before any native buffer is allocated, so the finally
                // block only sees nulls.
                error = Base64Decode(certificateText, out certificate);
                if (error != 0)
                {
                    return error;
                }
            }
            dataBuffer = new NativeBuffer();
            envelopedBuffer = new NativeBuffer();
            // Built from whichever array is current: the decoded one when certificateText was
            // given, otherwise the caller's array.
            certificateBuffer = new NativeBuffer(certificate);
            if (text != null)
            {
                // Text is marshalled with the false flag here, as not secret, which is what the
                // single-argument string constructor used for file names does as well.
                dataBuffer = new NativeBuffer(text, false);
            }
            else if (data != null)
            {
                // Text wins over data here as well; when both are given, only text is sent.
                dataBuffer = new NativeBuffer(data);
            }
            if (envelopedData != null)
            {
                envelopedBuffer = new NativeBuffer(envelopedData);
            }
            // The output buffer is created after every input and is tied to the context.
            outputBuffer = new NativeBuffer(true, context);
            // Enveloped input may be absent, in which case its empty buffer's pointer and size are
            // passed.
            error = EUCtxEnvelopAppendData(context, dataBuffer.GetPointer(), dataBuffer.GetSize(), envelopedBuffer.GetPointer(), envelopedBuffer.GetSize(), certificateBuffer.GetPointer(), certificateBuffer.GetSize(), outputBuffer.GetPointer(), outputBuffer.GetSizePointer());
            if (error != 0)
            {
                return error;
            }
            // The bytes are taken from the output buffer before finally disposes it. On failure,
            // output stays null.
            output = outputBuffer.ToBytes();
            return 0;
        }
        catch (NativeException ex)
        {
            return ex.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            if (dataBuffer != null)
            {
                dataBuffer.Dispose();
            }
            if (envelopedBuffer != null)
            {
                envelopedBuffer.Dispose();
            }
            if (certificateBuffer != null)
            {
                certificateBuffer.Dispose();
            }
            if (outputBuffer != null)
            {
                outputBuffer.Dispose();
            }
        }
    }

    /// <summary>
    /// Passes three file names and an optional certificate to the library under the context and
    /// returns only a status. Unlike the in-memory variant, there is no certificate-text path and
    /// no output bytes. A null certificate is sent as an empty buffer.
    /// </summary>
    private static int CtxEnvelopAppendFile(nint context, string fileName, byte[] certificate, string envelopedFileName, string outputFileName)
    {
        NativeBuffer certificateBuffer = null;
        NativeBuffer fileNameBuffer = null;
        NativeBuffer envelopedBuffer = null;
        NativeBuffer outputBuffer = null;
        try
        {
            certificateBuffer = new NativeBuffer();
            fileNameBuffer = new NativeBuffer(fileName);
            envelopedBuffer = new NativeBuffer(envelopedFileName);
            outputBuffer = new NativeBuffer(outputFileName);
            if (certificate != null)
            {
                certificateBuffer = new NativeBuffer(certificate);
            }
            // The three names are passed as pointers only, while the certificate goes with its
            // size.
            int error = EUCtxEnvelopAppendFile(context, fileNameBuffer.GetPointer(), certificateBuffer.GetPointer(), certificateBuffer.GetSize(), envelopedBuffer.GetPointer(), outputBuffer.GetPointer());
            if (error != 0)
            {
                return error;
            }
            return 0;
        }
        catch (NativeException ex)
        {
            return ex.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            if (certificateBuffer != null)
            {
                certificateBuffer.Dispose();
            }
            if (fileNameBuffer != null)
            {
                fileNameBuffer.Dispose();
            }
            if (envelopedBuffer != null)
            {
                envelopedBuffer.Dispose();
            }
            if (outputBuffer != null)
            {
                outputBuffer.Dispose();
            }
        }
    }

    /// <summary>
    /// Envelopes text or data for all certificates in recipientCertificates in one call.
    /// AllocateArrays fills certificatesPointer and sizesPointer from the array, and its Length is
    /// passed as the count. The options value and both bools are converted to ints: for example,
    /// sign true and appendCertificate false reach the library as 1 and 0. Text wins over data when
    /// both are given.
    /// </summary>
    private static int CtxEnvelopDataRSA(nint context, byte[][] recipientCertificates, CallOptions options, bool sign, bool appendCertificate, string text, byte[] data, out byte[] output)
    {
        NativeBuffer dataBuffer = null;
        NativeBuffer outputBuffer = null;
        nint certificatesPointer = IntPtr.Zero;
        nint sizesPointer = IntPtr.Zero;
        output = null;
        try
        {
            dataBuffer = new NativeBuffer();
            // Both pointers start as IntPtr.Zero and are passed by ref, so finally can hand them
            // to FreeArrays whether or not allocation set them.
            NativeBuffer.AllocateArrays(recipientCertificates, ref certificatesPointer, ref sizesPointer);
            if (text != null)
            {
                dataBuffer = new NativeBuffer(text, false);
            }
            else if (data != null)
            {
                dataBuffer = new NativeBuffer(data);
            }
            outputBuffer = new NativeBuffer(true, context);
            // The count, the two arrays and the data pointer and size all travel together. The
            // output buffer is tied to the context.
            int error = EUCtxEnvelopDataRSA(context, recipientCertificates.Length, certificatesPointer, sizesPointer, (int)options, sign ? 1 : 0, appendCertificate ? 1 : 0, dataBuffer.GetPointer(), dataBuffer.GetSize(), outputBuffer.GetPointer(), outputBuffer.GetSizePointer());
            if (error != 0)
            {
                return error;
            }
            output = outputBuffer.ToBytes();
            return 0;
        }
        catch (NativeException ex)
        {
            return ex.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            if (dataBuffer != null)
            {
                dataBuffer.Dispose();
            }
            // FreeArrays receives the same Length that was passed to the native call and the same
            // two pointers.
            NativeBuffer.FreeArrays(recipientCertificates.Length, certificatesPointer, sizesPointer);
            if (outputBuffer != null)
            {
                outputBuffer.Dispose();
            }
        }
    }

    /// <summary>
    /// Develop call without a context, using a password. The input is text or data, and the
    /// recipient is recipientText or recipientData, with the text form winning in each pair. For
    /// example, passing both recipientText and recipientData sends only recipientText, and the
    /// recipient data buffer goes out empty. Since there is no context, the output buffer is made
    /// without one and the info block is freed with FreeSenderInfoNoContext.
    /// </summary>
    private static int PasswordRecipientDevelopData(string text, byte[] data, string recipientText, byte[] recipientData, string password, out byte[] output, out NativeResult2 result)
    {
        NativeBuffer textBuffer = null;
        NativeBuffer dataBuffer = null;
        NativeBuffer recipientTextBuffer = null;
        NativeBuffer recipientDataBuffer = null;
        NativeBuffer passwordBuffer = null;
        NativeBuffer outputBuffer = null;
        NativeBuffer infoBuffer = null;
        result = default(NativeResult2);
        result.Succeeded = false;
        result.Pointer = IntPtr.Zero;
        result.Buffer = null;
        output = null;
        try
        {
            textBuffer = new NativeBuffer();
            dataBuffer = new NativeBuffer();
            recipientTextBuffer = new NativeBuffer();
            recipientDataBuffer = new NativeBuffer();
            // The password uses the true flag, the opposite of the false flag given to envelope
            // text elsewhere in this class.
            passwordBuffer = new NativeBuffer(password, true);
            outputBuffer = new NativeBuffer(true);
            infoBuffer = new NativeBuffer(164);
            // First 32-bit word of the 164-byte info block is zeroed, as in the context variants.
            Marshal.WriteInt32(infoBuffer.GetPointer(), 0);
            if (text != null)
            {
                textBuffer = new NativeBuffer(text);
            }
            else if (data != null)
            {
                dataBuffer = new NativeBuffer(data);
            }
            if (recipientText != null)
            {
                recipientTextBuffer = new NativeBuffer(recipientText);
            }
            else if (recipientData != null)
            {
                recipientDataBuffer = new NativeBuffer(recipientData);
            }
            int error = EUPasswordRecipientDevelopData(textBuffer.GetPointer(), dataBuffer.GetPointer(), dataBuffer.GetSize(), recipientTextBuffer.GetPointer(), recipientDataBuffer.GetPointer(), recipientDataBuffer.GetSize(), passwordBuffer.GetPointer(), outputBuffer.GetPointer(), outputBuffer.GetSizePointer(), infoBuffer.GetPointer());
            if (error != 0)
            {
                return error;
            }
            // Same hand-off as CtxDevelopData: a result that keeps the buffer takes ownership, and
            // finally skips freeing it.
            result = new NativeResult2(infoBuffer);
            if (result.Buffer != null)
            {
                infoBuffer = null;
            }
            output = outputBuffer.ToBytes();
            return 0;
        }
        catch (NativeException ex)
        {
            return ex.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            if (textBuffer != null)
            {
                textBuffer.Dispose();
            }
            if (dataBuffer != null)
            {
                dataBuffer.Dispose();
            }
            if (recipientTextBuffer != null)
            {
                recipientTextBuffer.Dispose();
            }
            if (recipientDataBuffer != null)
            {
                recipientDataBuffer.Dispose();
            }
            if (passwordBuffer != null)
            {
                passwordBuffer.Dispose();
            }
            if (infoBuffer != null)
            {
                FreeSenderInfoNoContext(infoBuffer);
            }
            if (outputBuffer != null)
            {
                outputBuffer.Dispose();
            }
        }
    }

    /// <summary>
    /// Sends enveloped bytes, an optional certificate and a password to the library under the
    /// context, and returns the bytes it produces. A null certificate is replaced by an empty
    /// buffer. On failure, output stays null.
    /// </summary>
    private static int CtxMakePasswordRecipient(nint context, byte[] envelopedData, byte[] certificate, string password, out byte[] output)
    {
        NativeBuffer envelopedBuffer = null;
        NativeBuffer certificateBuffer = null;
        NativeBuffer passwordBuffer = null;
        NativeBuffer outputBuffer = null;
        output = null;
        try
        {
            envelopedBuffer = new NativeBuffer(envelopedData);
            if (certificate != null)
            {
                certificateBuffer = new NativeBuffer(certificate);
            }
            else
            {
                certificateBuffer = new NativeBuffer();
            }
            // Password marshalled with the true flag, as in PasswordRecipientDevelopData.
            passwordBuffer = new NativeBuffer(password, true);
            outputBuffer = new NativeBuffer(true, context);
            int error = EUCtxMakePasswordRecipient(context, envelopedBuffer.GetPointer(), envelopedBuffer.GetSize(), certificateBuffer.GetPointer(), certificateBuffer.GetSize(), passwordBuffer.GetPointer(), outputBuffer.GetPointer(), outputBuffer.GetSizePointer());
            if (error != 0)
            {
                return error;
            }
            output = outputBuffer.ToBytes();
            return 0;
        }
        catch (NativeException ex)
        {
            return ex.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            if (envelopedBuffer != null)
            {
                envelopedBuffer.Dispose();
            }
            if (certificateBuffer != null)
            {
                certificateBuffer.Dispose();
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
    }

    /// <summary>
    /// Same flow as CtxMakePasswordRecipient without a password. Unlike there, the certificate is
    /// wrapped directly, with no empty-buffer fallback.
    /// </summary>
    private static int CtxMakeOtherRecipient(nint context, byte[] envelopedData, byte[] certificate, out byte[] output)
    {
        NativeBuffer envelopedBuffer = null;
        NativeBuffer certificateBuffer = null;
        NativeBuffer outputBuffer = null;
        output = null;
        try
        {
            envelopedBuffer = new NativeBuffer(envelopedData);
            certificateBuffer = new NativeBuffer(certificate);
            outputBuffer = new NativeBuffer(true, context);
            int error = EUCtxMakeOtherRecipient(context, envelopedBuffer.GetPointer(), envelopedBuffer.GetSize(), certificateBuffer.GetPointer(), certificateBuffer.GetSize(), outputBuffer.GetPointer(), outputBuffer.GetSizePointer());
            if (error != 0)
            {
                return error;
            }
            output = outputBuffer.ToBytes();
            return 0;
        }
        catch (NativeException ex)
        {
            return ex.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            if (envelopedBuffer != null)
            {
                envelopedBuffer.Dispose();
            }
            if (certificateBuffer != null)
            {
                certificateBuffer.Dispose();
            }
            if (outputBuffer != null)
            {
                outputBuffer.Dispose();
            }
        }
    }

    /// <summary>
    /// Calls EUCtxCheckAuthData with data and authData under the context, and returns two values.
    /// One is a DetailedRecord built from a pointer the library writes into a pointer-sized slot;
    /// the other is the output bytes. On any failure, record stays at its default and output stays
    /// null.
    /// </summary>
    private static int ExecuteWithHandle(nint context, byte[] data, byte[] authData, out DetailedRecord record, out byte[] output)
    {
        NativeBuffer dataBuffer = null;
        NativeBuffer authBuffer = null;
        NativeBuffer recordBuffer = null;
        NativeBuffer outputBuffer = null;
        record = default(DetailedRecord);
        output = null;
        try
        {
            dataBuffer = new NativeBuffer(data);
            authBuffer = new NativeBuffer(authData);
            recordBuffer = new NativeBuffer(Marshal.SizeOf(typeof(IntPtr)));
            // The slot is zeroed first, so it holds IntPtr.Zero if the library writes nothing into
            // it.
            Marshal.WriteIntPtr(recordBuffer.GetPointer(), IntPtr.Zero);
            outputBuffer = new NativeBuffer(true, context);
            int error = EUCtxCheckAuthData(context, dataBuffer.GetPointer(), dataBuffer.GetSize(), authBuffer.GetPointer(), authBuffer.GetSize(), recordBuffer.GetPointer(), outputBuffer.GetPointer(), outputBuffer.GetSizePointer());
            if (error != 0)
            {
                return error;
            }
            // The record is built from the slot before ReleaseBuffer runs with the context in
            // finally.
            record = new DetailedRecord(recordBuffer.ReadPointer(false));
            output = outputBuffer.ToBytes();
            return 0;
        }
        catch (NativeException ex)
        {
            return ex.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            if (dataBuffer != null)
            {
                dataBuffer.Dispose();
            }
            if (authBuffer != null)
            {
                authBuffer.Dispose();
            }
            ReleaseBuffer(recordBuffer, context);
            if (outputBuffer != null)
            {
                outputBuffer.Dispose();
            }
        }
    }

    /// <summary>
    /// Only an exception produces an error here; the call's own result is not used. With no
    /// NativeException clause, a library exception also becomes 65535.
    /// </summary>
    private static int SessionDestroy(nint session)
    {
        try
        {
            EUSessionDestroy(session);
        }
        catch (Exception)
        {
            return 65535;
        }
        return 0;
    }

    /// <summary>
    /// First client step of a two-step session. The library writes a new handle into a
    /// pointer-sized slot and fills the output buffer. If the call fails, session stays IntPtr.Zero
    /// and there is nothing to destroy. No context is used, so the output buffer is made with
    /// NativeBuffer(true).
    /// </summary>
    private static int ClientSessionCreateStep1(int expireTime, out nint session, out byte[] output)
    {
        NativeBuffer sessionBuffer = null;
        NativeBuffer outputBuffer = null;
        session = IntPtr.Zero;
        output = null;
        try
        {
            sessionBuffer = new NativeBuffer(Marshal.SizeOf(typeof(IntPtr)));
            outputBuffer = new NativeBuffer(true);
            int error = EUClientSessionCreateStep1(expireTime, sessionBuffer.GetPointer(), outputBuffer.GetPointer(), outputBuffer.GetSizePointer());
            if (error != 0)
            {
                return error;
            }
            // The slot buffer only carries the value. The handle is read here and the slot is
            // disposed in finally, which does not change the nint already copied into session.
            session = sessionBuffer.ReadIntPtr();
            output = outputBuffer.ToBytes();
            return 0;
        }
        catch (NativeException ex)
        {
            return ex.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            if (sessionBuffer != null)
            {
                sessionBuffer.Dispose();
            }
            if (outputBuffer != null)
            {
                outputBuffer.Dispose();
            }
        }
    }

    /// <summary>
    /// First server step: takes clientData, creates a session handle and returns the library's
    /// bytes in output. On failure, session stays IntPtr.Zero and output stays null.
    /// </summary>
    private static int ServerSessionCreateStep1(int expireTime, byte[] clientData, out nint session, out byte[] output)
    {
        NativeBuffer clientBuffer = null;
        NativeBuffer sessionBuffer = null;
        NativeBuffer outputBuffer = null;
        session = IntPtr.Zero;
        output = null;
        try
        {
            clientBuffer = new NativeBuffer(clientData);
            sessionBuffer = new NativeBuffer(Marshal.SizeOf(typeof(IntPtr)));
            outputBuffer = new NativeBuffer(true);
            int error = EUServerSessionCreateStep1(expireTime, clientBuffer.GetPointer(), clientBuffer.GetSize(), sessionBuffer.GetPointer(), outputBuffer.GetPointer(), outputBuffer.GetSizePointer());
            if (error != 0)
            {
                return error;
            }
            session = sessionBuffer.ReadIntPtr();
            output = outputBuffer.ToBytes();
            return 0;
        }
        catch (NativeException ex)
        {
            return ex.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            if (clientBuffer != null)
            {
                clientBuffer.Dispose();
            }
            if (sessionBuffer != null)
            {
                sessionBuffer.Dispose();
            }
            if (outputBuffer != null)
            {
                outputBuffer.Dispose();
            }
        }
    }

    /// <summary>
    /// As ServerSessionCreateStep1, but also passes the kind value to the native call as an int.
    /// </summary>
    private static int ServerSessionCreateStep1Ex(int expireTime, CallKind kind, byte[] clientData, out nint session, out byte[] output)
    {
        NativeBuffer clientBuffer = null;
        NativeBuffer sessionBuffer = null;
        NativeBuffer outputBuffer = null;
        session = IntPtr.Zero;
        output = null;
        try
        {
            clientBuffer = new NativeBuffer(clientData);
            sessionBuffer = new NativeBuffer(Marshal.SizeOf(typeof(IntPtr)));
            outputBuffer = new NativeBuffer(true);
            // The kind is cast to its underlying int value and passed through without a range
            // check.
            int error = EUServerSessionCreateStep1Ex(expireTime, (int)kind, clientBuffer.GetPointer(), clientBuffer.GetSize(), sessionBuffer.GetPointer(), outputBuffer.GetPointer(), outputBuffer.GetSizePointer());
            if (error != 0)
            {
                return error;
            }
            session = sessionBuffer.ReadIntPtr();
            output = outputBuffer.ToBytes();
            return 0;
        }
        catch (NativeException ex)
        {
            return ex.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            if (clientBuffer != null)
            {
                clientBuffer.Dispose();
            }
            if (sessionBuffer != null)
            {
                sessionBuffer.Dispose();
            }
            if (outputBuffer != null)
            {
                outputBuffer.Dispose();
            }
        }
    }

    /// <summary>
    /// Second client step, feeding serverData into an existing session. output is both a flag and a
    /// result: a non-null array asks for bytes back and is replaced by them. A null output sends an
    /// empty buffer and stays null. The contents and length of a non-null array passed in are never
    /// read.
    /// </summary>
    private static int ClientSessionCreateStep2(nint session, byte[] serverData, ref byte[] output)
    {
        NativeBuffer serverBuffer = null;
        NativeBuffer outputBuffer = null;
        try
        {
            serverBuffer = new NativeBuffer(serverData);
            outputBuffer = new NativeBuffer();
            if (output != null)
            {
                // Switch to a receiving buffer only when the caller asked for output.
                outputBuffer = new NativeBuffer(true);
            }
            int error = EUClientSessionCreateStep2(session, serverBuffer.GetPointer(), serverBuffer.GetSize(), outputBuffer.GetPointer(), outputBuffer.GetSizePointer());
            if (error != 0)
            {
                return error;
            }
            // Checked again so a null request stays null. With a non-null request, the caller's
            // original array is replaced, not filled.
            if (output != null)
            {
                output = outputBuffer.ToBytes();
            }
            return 0;
        }
        catch (NativeException ex)
        {
            return ex.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            if (serverBuffer != null)
            {
                serverBuffer.Dispose();
            }
            if (outputBuffer != null)
            {
                outputBuffer.Dispose();
            }
        }
    }

    /// <summary>
    /// Second server step: passes clientData into the session and returns only a status, with no
    /// out parameters.
    /// </summary>
    private static int ServerSessionCreateStep2(nint session, byte[] clientData)
    {
        NativeBuffer clientBuffer = null;
        try
        {
            clientBuffer = new NativeBuffer(clientData);
            int error = EUServerSessionCreateStep2(session, clientBuffer.GetPointer(), clientBuffer.GetSize());
            if (error != 0)
            {
                return error;
            }
            return 0;
        }
        catch (NativeException ex)
        {
            return ex.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            if (clientBuffer != null)
            {
                clientBuffer.Dispose();
            }
        }
    }

    /// <summary>
    /// Creates a client session from either an issuer and serial pair or a certificate. The pair is
    /// used only when both strings are non-null; otherwise the certificate, if any, is sent. For
    /// example, an issuer with a null serial falls to the certificate branch and the issuer is not
    /// sent. With all three null, empty buffers are passed for every input.
    /// </summary>
    private static int ClientDynamicKeySessionCreate(int expireTime, string issuer, string serial, byte[] certificate, out nint session, out byte[] output)
    {
        NativeBuffer issuerBuffer = null;
        NativeBuffer serialBuffer = null;
        NativeBuffer certificateBuffer = null;
        NativeBuffer sessionBuffer = null;
        NativeBuffer outputBuffer = null;
        session = IntPtr.Zero;
        output = null;
        try
        {
            issuerBuffer = new NativeBuffer();
            serialBuffer = new NativeBuffer();
            certificateBuffer = new NativeBuffer();
            sessionBuffer = new NativeBuffer(Marshal.SizeOf(typeof(IntPtr)));
            outputBuffer = new NativeBuffer(true);
            if (issuer != null && serial != null)
            {
                issuerBuffer = new NativeBuffer(issuer);
                serialBuffer = new NativeBuffer(serial);
            }
            else if (certificate != null)
            {
                certificateBuffer = new NativeBuffer(certificate);
            }
            // Each of the three inputs has a buffer, empty or filled, so the call keeps the same
            // shape whichever branch was taken.
            int error = EUClientDynamicKeySessionCreate(expireTime, issuerBuffer.GetPointer(), serialBuffer.GetPointer(), certificateBuffer.GetPointer(), certificateBuffer.GetSize(), sessionBuffer.GetPointer(), outputBuffer.GetPointer(), outputBuffer.GetSizePointer());
            if (error != 0)
            {
                return error;
            }
            session = sessionBuffer.ReadIntPtr();
            output = outputBuffer.ToBytes();
            return 0;
        }
        catch (NativeException ex)
        {
            return ex.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            if (issuerBuffer != null)
            {
                issuerBuffer.Dispose();
            }
            if (serialBuffer != null)
            {
                serialBuffer.Dispose();
            }
            if (certificateBuffer != null)
            {
                certificateBuffer.Dispose();
            }
            if (sessionBuffer != null)
            {
                sessionBuffer.Dispose();
            }
            if (outputBuffer != null)
            {
                outputBuffer.Dispose();
            }
        }
    }

    /// <summary>
    /// Creates a server session from clientData and returns only a handle, with no output bytes,
    /// unlike ServerSessionCreateStep1. On failure, session stays IntPtr.Zero.
    /// </summary>
    private static int ServerDynamicKeySessionCreate(int expireTime, byte[] clientData, out nint session)
    {
        NativeBuffer clientBuffer = null;
        NativeBuffer sessionBuffer = null;
        session = IntPtr.Zero;
        try
        {
            clientBuffer = new NativeBuffer(clientData);
            sessionBuffer = new NativeBuffer(Marshal.SizeOf(typeof(IntPtr)));
            int error = EUServerDynamicKeySessionCreate(expireTime, clientBuffer.GetPointer(), clientBuffer.GetSize(), sessionBuffer.GetPointer());
            if (error != 0)
            {
                return error;
            }
            session = sessionBuffer.ReadIntPtr();
            return 0;
        }
        catch (NativeException ex)
        {
            return ex.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            if (clientBuffer != null)
            {
                clientBuffer.Dispose();
            }
            if (sessionBuffer != null)
            {
                sessionBuffer.Dispose();
            }
        }
    }

    /// <summary>
    /// Context-bound form of ClientSessionCreateStep1. The context goes first in the native call
    /// and is also given to the output buffer. The handle and bytes are returned the same way.
    /// </summary>
    private static int CtxClientSessionCreateStep1(nint context, int expireTime, out nint session, out byte[] output)
    {
        NativeBuffer sessionBuffer = null;
        NativeBuffer outputBuffer = null;
        session = IntPtr.Zero;
        output = null;
        try
        {
            sessionBuffer = new NativeBuffer(Marshal.SizeOf(typeof(IntPtr)));
            outputBuffer = new NativeBuffer(true, context);
            int error = EUCtxClientSessionCreateStep1(context, expireTime, sessionBuffer.GetPointer(), outputBuffer.GetPointer(), outputBuffer.GetSizePointer());
            if (error != 0)
            {
                return error;
            }
            session = sessionBuffer.ReadIntPtr();
            output = outputBuffer.ToBytes();
            return 0;
        }
        catch (NativeException ex)
        {
            return ex.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            if (sessionBuffer != null)
            {
                sessionBuffer.Dispose();
            }
            if (outputBuffer != null)
            {
                outputBuffer.Dispose();
            }
        }
    }

    /// <summary>
    /// Context-bound form of ServerSessionCreateStep1, with the output buffer made from the
    /// context.
    /// </summary>
    private static int CtxServerSessionCreateStep1(nint context, int expireTime, byte[] clientData, out nint session, out byte[] output)
    {
        NativeBuffer clientBuffer = null;
        NativeBuffer sessionBuffer = null;
        NativeBuffer outputBuffer = null;
        session = IntPtr.Zero;
        output = null;
        try
        {
            clientBuffer = new NativeBuffer(clientData);
            sessionBuffer = new NativeBuffer(Marshal.SizeOf(typeof(IntPtr)));
            outputBuffer = new NativeBuffer(true, context);
            int error = EUCtxServerSessionCreateStep1(context, expireTime, clientBuffer.GetPointer(), clientBuffer.GetSize(), sessionBuffer.GetPointer(), outputBuffer.GetPointer(), outputBuffer.GetSizePointer());
            if (error != 0)
            {
                return error;
            }
            session = sessionBuffer.ReadIntPtr();
            output = outputBuffer.ToBytes();
            return 0;
        }
        catch (NativeException ex)
        {
            return ex.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            if (clientBuffer != null)
            {
                clientBuffer.Dispose();
            }
            if (sessionBuffer != null)
            {
                sessionBuffer.Dispose();
            }
            if (outputBuffer != null)
            {
                outputBuffer.Dispose();
            }
        }
    }

    /// <summary>
    /// Context-bound form of ServerDynamicKeySessionCreate; as there, only a handle is returned.
    /// </summary>
    private static int CtxServerDynamicKeySessionCreate(nint context, int expireTime, byte[] clientData, out nint session)
    {
        NativeBuffer clientBuffer = null;
        NativeBuffer sessionBuffer = null;
        session = IntPtr.Zero;
        try
        {
            clientBuffer = new NativeBuffer(clientData);
            sessionBuffer = new NativeBuffer(Marshal.SizeOf(typeof(IntPtr)));
            int error = EUCtxServerDynamicKeySessionCreate(context, expireTime, clientBuffer.GetPointer(), clientBuffer.GetSize(), sessionBuffer.GetPointer());
            if (error != 0)
            {
                return error;
            }
            session = sessionBuffer.ReadIntPtr();
            return 0;
        }
        catch (NativeException ex)
        {
            return ex.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            if (clientBuffer != null)
            {
                clientBuffer.Dispose();
            }
            if (sessionBuffer != null)
            {
                sessionBuffer.Dispose();
            }
        }
    }

    /// <summary>
    /// Turns the library's int into a bool, with any nonzero value counting as initialized: 1 or -1
    /// give true, and 0 gives false. Failure shows only as 65535 from an exception, with
    /// initialized left false.
    /// </summary>
    private static int SessionIsInitialized(nint session, out bool initialized)
    {
        initialized = false;
        try
        {
            initialized = EUSessionIsInitialized(session) != 0;
        }
        catch (Exception)
        {
            return 65535;
        }
        return 0;
    }

    /// <summary>
    /// Serializes a session to bytes so it can later be restored by SessionLoad or
    /// CtxSessionLoad.
    /// </summary>
    private static int SessionSave(nint session, out byte[] data)
    {
        NativeBuffer dataBuffer = null;
        data = null;
        try
        {
            // No context is involved, so the output buffer is made without one. data stays null
            // when the call fails.
            dataBuffer = new NativeBuffer(true);
            int error = EUSessionSave(session, dataBuffer.GetPointer(), dataBuffer.GetSizePointer());
            if (error != 0)
            {
                return error;
            }
            data = dataBuffer.ToBytes();
            return 0;
        }
        catch (NativeException ex)
        {
            return ex.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            if (dataBuffer != null)
            {
                dataBuffer.Dispose();
            }
        }
    }

    /// <summary>
    /// Restores a session from bytes produced by SessionSave; the new handle belongs to the caller
    /// and is destroyed with SessionDestroy.
    /// </summary>
    private static int SessionLoad(byte[] data, out nint session)
    {
        NativeBuffer dataBuffer = null;
        NativeBuffer sessionBuffer = null;
        session = IntPtr.Zero;
        try
        {
            dataBuffer = new NativeBuffer(data);
            sessionBuffer = new NativeBuffer(Marshal.SizeOf(typeof(IntPtr)));
            int error = EUSessionLoad(dataBuffer.GetPointer(), dataBuffer.GetSize(), sessionBuffer.GetPointer());
            if (error != 0)
            {
                return error;
            }
            // On failure, session stays IntPtr.Zero, so there is no handle to destroy.
            session = sessionBuffer.ReadIntPtr();
            return 0;
        }
        catch (NativeException ex)
        {
            return ex.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            if (dataBuffer != null)
            {
                dataBuffer.Dispose();
            }
            if (sessionBuffer != null)
            {
                sessionBuffer.Dispose();
            }
        }
    }

    /// <summary>
    /// Context-bound form of SessionLoad: the saved bytes are loaded under the given context, and
    /// the handle is returned only on success.
    /// </summary>
    private static int CtxSessionLoad(nint context, byte[] data, out nint session)
    {
        NativeBuffer dataBuffer = null;
        NativeBuffer sessionBuffer = null;
        session = IntPtr.Zero;
        try
        {
            dataBuffer = new NativeBuffer(data);
            sessionBuffer = new NativeBuffer(Marshal.SizeOf(typeof(IntPtr)));
            int error = EUCtxSessionLoad(context, dataBuffer.GetPointer(), dataBuffer.GetSize(), sessionBuffer.GetPointer());
            if (error != 0)
            {
                return error;
            }
            session = sessionBuffer.ReadIntPtr();
            return 0;
        }
        catch (NativeException ex)
        {
            return ex.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            if (dataBuffer != null)
            {
                dataBuffer.Dispose();
            }
            if (sessionBuffer != null)
            {
                sessionBuffer.Dispose();
            }
        }
    }

    /// <summary>
    /// Returns the library's code directly, with zero meaning success as elsewhere. A library
    /// exception becomes 65535 because only the general clause is present.
    /// </summary>
    private static int SessionCheckCertificates(nint session)
    {
        try
        {
            return EUSessionCheckCertificates(session);
        }
        catch (Exception)
        {
            return 65535;
        }
    }

    /// <summary>
    /// Encrypts or decrypts a whole buffer through a session, with the flag choosing
    /// EUSessionEncrypt or EUSessionDecrypt. Both branches share the buffers and error handling.
    /// The result is a new array in output, sized by what the library reports rather than by the
    /// input length.
    /// </summary>
    private static int SessionEncryptDecrypt(nint session, bool encrypt, byte[] data, out byte[] output)
    {
        NativeBuffer dataBuffer = null;
        NativeBuffer outputBuffer = null;
        output = null;
        try
        {
            dataBuffer = new NativeBuffer(data);
            outputBuffer = new NativeBuffer(true);
            int error;
            if (encrypt)
            {
                // Both entry points take the same five arguments, so only the callee differs
                // between the branches.
                error = EUSessionEncrypt(session, dataBuffer.GetPointer(), dataBuffer.GetSize(), outputBuffer.GetPointer(), outputBuffer.GetSizePointer());
            }
            else
            {
                error = EUSessionDecrypt(session, dataBuffer.GetPointer(), dataBuffer.GetSize(), outputBuffer.GetPointer(), outputBuffer.GetSizePointer());
            }
            if (error != 0)
            {
                return error;
            }
            output = outputBuffer.ToBytes();
            return 0;
        }
        catch (NativeException ex)
        {
            return ex.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            if (dataBuffer != null)
            {
                dataBuffer.Dispose();
            }
            if (outputBuffer != null)
            {
                outputBuffer.Dispose();
            }
        }
    }

    /// <summary>
    /// In-place form of SessionEncryptDecrypt, with no output buffer: the continue calls leave
    /// their result in the input buffer. On success, that buffer is copied back into the caller's
    /// array. On failure, the caller's array is left untouched, since the copy happens only after a
    /// zero return.
    /// </summary>
    private static int SessionEncryptDecryptContinue(nint session, bool encrypt, ref byte[] data)
    {
        NativeBuffer dataBuffer = null;
        try
        {
            dataBuffer = new NativeBuffer(data);
            int error;
            if (encrypt)
            {
                error = EUSessionEncryptContinue(session, dataBuffer.GetPointer(), dataBuffer.GetSize());
            }
            else
            {
                error = EUSessionDecryptContinue(session, dataBuffer.GetPointer(), dataBuffer.GetSize());
            }
            if (error != 0)
            {
                return error;
            }
            // Copies exactly data.Length bytes back over the caller's array: for a 16-byte input,
            // 16 bytes are written, starting at index 0.
            Marshal.Copy(dataBuffer.GetPointer(), data, 0, data.Length);
            return 0;
        }
        catch (NativeException ex)
        {
            return ex.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            if (dataBuffer != null)
            {
                dataBuffer.Dispose();
            }
        }
    }

    /// <summary>
    /// Reads the peer certificate details for a session into a 368-byte block, zeroing its first
    /// 32-bit word before the call. On success, DescriptorInfo is built from the block's pointer.
    /// FreeCertificateInfo runs in finally on every path, including failure.
    /// </summary>
    private static int SessionGetPeerCertificateInfo(nint session, out DescriptorInfo info)
    {
        NativeBuffer infoBuffer = null;
        info = default(DescriptorInfo);
        try
        {
            infoBuffer = new NativeBuffer(368);
            Marshal.WriteInt32(infoBuffer.GetPointer(), 0);
            int error = EUSessionGetPeerCertificateInfo(session, infoBuffer.GetPointer());
            if (error != 0)
            {
                return error;
            }
            info = new DescriptorInfo(infoBuffer.GetPointer());
            return 0;
        }
        catch (NativeException ex)
        {
            return ex.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            FreeCertificateInfo(infoBuffer);
        }
    }

    /// <summary>
    /// Creates a library context; the caller owns it and must free it with CtxFree.
    /// </summary>
    private static int CtxCreate(out nint context)
    {
        NativeBuffer contextBuffer = null;
        context = IntPtr.Zero;
        try
        {
            contextBuffer = new NativeBuffer(Marshal.SizeOf(typeof(IntPtr)));
            int error = EUCtxCreate(contextBuffer.GetPointer());
            if (error != 0)
            {
                return error;
            }
            // The slot is read only after a zero return. Disposing the slot in finally does not
            // touch the handle copied out of it.
            context = contextBuffer.ReadIntPtr();
            return 0;
        }
        catch (NativeException ex)
        {
            return ex.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            if (contextBuffer != null)
            {
                contextBuffer.Dispose();
            }
        }
    }

    /// <summary>
    /// Like SessionDestroy, reports only exceptions, as 65535, and does not use the call's own
    /// result.
    /// </summary>
    private static int CtxFree(nint context)
    {
        try
        {
            EUCtxFree(context);
        }
        catch (Exception)
        {
            return 65535;
        }
        return 0;
    }

    /// <summary>
    /// Marshals a parameter value by its runtime type. A bool becomes a DwordSize buffer holding 1
    /// or 0, an int a DwordSize buffer holding the number, and a string a string buffer. Any other
    /// type, and a null value, which matches none of the is tests, returns 2 without calling the
    /// library. For example, true is sent as 1, while a long such as 7L returns 2.
    /// </summary>
    private static int CtxSetParameter(nint context, string name, object value)
    {
        NativeBuffer nameBuffer = null;
        NativeBuffer valueBuffer = null;
        try
        {
            nameBuffer = new NativeBuffer(name);
            valueBuffer = new NativeBuffer();
            if (value is bool)
            {
                bool flag = (bool)value;
                valueBuffer = new NativeBuffer(NativeBuffer.DwordSize);
                Marshal.WriteInt32(valueBuffer.GetPointer(), flag ? 1 : 0);
            }
            else if (value is int)
            {
                int number = (int)value;
                valueBuffer = new NativeBuffer(NativeBuffer.DwordSize);
                Marshal.WriteInt32(valueBuffer.GetPointer(), number);
            }
            else if (value is string)
            {
                valueBuffer = new NativeBuffer((string)value);
            }
            else
            {
                return 2;
            }
            // The size passed is that of whichever buffer the type test produced, alongside the
            // name's pointer.
            int error = EUCtxSetParameter(context, nameBuffer.GetPointer(), valueBuffer.GetPointer(), valueBuffer.GetSize());
            if (error != 0)
            {
                return error;
            }
            return 0;
        }
        catch (NativeException ex)
        {
            return ex.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            if (nameBuffer != null)
            {
                nameBuffer.Dispose();
            }
            if (valueBuffer != null)
            {
                valueBuffer.Dispose();
            }
        }
    }

    /// <summary>
    /// Reads the running flag through a DwordSize slot, converted to a bool only after a zero
    /// return. running stays false on any failure.
    /// </summary>
    private static int SCClientIsRunning(out bool running)
    {
        NativeBuffer flagBuffer = null;
        running = false;
        try
        {
            flagBuffer = new NativeBuffer(NativeBuffer.DwordSize);
            int error = EUSCClientIsRunning(flagBuffer.GetPointer());
            if (error != 0)
            {
                return error;
            }
            running = flagBuffer.ReadBool();
            return 0;
        }
        catch (NativeException ex)
        {
            return ex.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            if (flagBuffer != null)
            {
                flagBuffer.Dispose();
            }
        }
    }

    /// <summary>
    /// Returns the library's start code directly. A library exception becomes 65535, since there is
    /// no NativeException clause.
    /// </summary>
    private static int SCClientStart()
    {
        try
        {
            return EUSCClientStart();
        }
        catch (Exception)
        {
            return 65535;
        }
    }

    /// <summary>
    /// Unlike the other wrappers, this returns nothing and swallows every exception, so the caller
    /// cannot see a failed stop.
    /// </summary>
    private static void SCClientStop()
    {
        try
        {
            EUSCClientStop();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Passes two addresses with their short ports and optional credentials to the library. Both
    /// addresses are always wrapped, while a null user or password falls back to an empty buffer.
    /// The ports go to the native call unchanged.
    /// </summary>
    private static int SCClientAddGate(string address, short port, string remoteAddress, short remotePort, string user, string password)
    {
        NativeBuffer addressBuffer = null;
        NativeBuffer remoteAddressBuffer = null;
        NativeBuffer userBuffer = null;
        NativeBuffer passwordBuffer = null;
        try
        {
            addressBuffer = new NativeBuffer(address);
            remoteAddressBuffer = new NativeBuffer(remoteAddress);
            userBuffer = user != null ? new NativeBuffer(user) : new NativeBuffer();
            passwordBuffer = password != null ? new NativeBuffer(password) : new NativeBuffer();
            int error = EUSCClientAddGate(addressBuffer.GetPointer(), port, remoteAddressBuffer.GetPointer(), remotePort, userBuffer.GetPointer(), passwordBuffer.GetPointer());
            if (error != 0)
            {
                return error;
            }
            return 0;
        }
        catch (NativeException ex)
        {
            return ex.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            if (addressBuffer != null)
            {
                addressBuffer.Dispose();
            }
            if (remoteAddressBuffer != null)
            {
                remoteAddressBuffer.Dispose();
            }
            if (userBuffer != null)
            {
                userBuffer.Dispose();
            }
            if (passwordBuffer != null)
            {
                passwordBuffer.Dispose();
            }
        }
    }

    /// <summary>
    /// Passes the port to EUSCClientRemoveGate. A nonzero code is returned as-is, and the final
    /// zero is reached only when the call returned zero.
    /// </summary>
    private static int SCClientRemoveGate(short port)
    {
        try
        {
            int error = EUSCClientRemoveGate(port);
            if (error != 0)
            {
                return error;
            }
        }
        catch (NativeException ex)
        {
            return ex.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        return 0;
    }

    /// <summary>
    /// The library returns a pointer to statistics in a pointer-sized slot; it is wrapped, then
    /// freed in finally through FreeCertificateInfoEx.
    /// </summary>
    private static int SCClientGetStatistic(out MemoryStatus statistic)
    {
        NativeBuffer statisticBuffer = null;
        statistic = default(MemoryStatus);
        try
        {
            statisticBuffer = new NativeBuffer(Marshal.SizeOf(typeof(IntPtr)));
            int error = EUSCClientGetStatistic(statisticBuffer.GetPointer());
            if (error != 0)
            {
                return error;
            }
            // MemoryStatus is built from the pointer in the slot before finally passes the same
            // slot to FreeCertificateInfoEx.
            statistic = new MemoryStatus(statisticBuffer.ReadIntPtr());
            return 0;
        }
        catch (NativeException ex)
        {
            return ex.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
        }
        finally
        {
            FreeCertificateInfoEx(statisticBuffer);
        }
    }

    /// <summary>
    /// Frees the pointer a slot holds, not the slot itself. A null buffer, or a buffer whose own
    /// pointer is IntPtr.Zero, returns 0 at once. Otherwise the stored pointer is read and passed
    /// to EUFreeCertificateInfoEx. The slot buffer is not disposed here.
    /// </summary>
    private static int FreeCertificateInfoEx(NativeBuffer buffer)
    {
        if (buffer == null)
        {
            return 0;
        }
        try
        {
            // This tests the buffer's own address, not the value stored in it; a slot holding
            // IntPtr.Zero still reaches EUFreeCertificateInfoEx.
            if (buffer.GetPointer() == IntPtr.Zero)
            {
                return 0;
            }
            EUFreeCertificateInfoEx(buffer.ReadIntPtr());
        }
        catch (Exception)
        {
            return 65535;
        }
        return 0;
    }

    /// <summary>
    /// Wraps three optional strings, a header and data, and returns the bytes the library produces.
    /// Each null string is sent as an empty buffer, while header and data are always wrapped. On
    /// failure, output stays null.
    /// </summary>
    private static int AppendTransportHeader(string firstText, string secondText, string thirdText, byte[] header, byte[] data, out byte[] output)
    {
        NativeBuffer outputBuffer;
        NativeBuffer firstBuffer = new NativeBuffer();
        NativeBuffer secondBuffer = new NativeBuffer();
        NativeBuffer thirdBuffer = new NativeBuffer();
        NativeBuffer headerBuffer = null;
        NativeBuffer dataBuffer = null;
        outputBuffer = null;
        output = null;
        try
        {
            // The buffers are made here, the first three replacing the empty ones made at
            // declaration, and only these later instances reach the finally block.
            firstBuffer = new NativeBuffer();
            secondBuffer = new NativeBuffer();
            thirdBuffer = new NativeBuffer();
            headerBuffer = new NativeBuffer(header);
            dataBuffer = new NativeBuffer(data);
            if (firstText != null)
            {
                firstBuffer = new NativeBuffer(firstText);
            }
            if (secondText != null)
            {
                secondBuffer = new NativeBuffer(secondText);
            }
            if (thirdText != null)
            {
                thirdBuffer = new NativeBuffer(thirdText);
            }
            outputBuffer = new NativeBuffer(true);
            // The three strings go as pointers without sizes, while header and data each go with
            // their sizes.
            int error = EUAppendTransportHeader(firstBuffer.GetPointer(), secondBuffer.GetPointer(), thirdBuffer.GetPointer(), headerBuffer.GetPointer(), headerBuffer.GetSize(), dataBuffer.GetPointer(), dataBuffer.GetSize(), outputBuffer.GetPointer(), outputBuffer.GetSizePointer());
            if (error != 0)
            {
                return error;
            }
            output = outputBuffer.ToBytes();
            return 0;
        }
        catch (NativeException ex)
        {
            return ex.GetErrorCode();
        }
        catch (Exception)
        {
            return 65535;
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
            if (thirdBuffer != null)
            {
                thirdBuffer.Dispose();
            }
            if (headerBuffer != null)
            {
                headerBuffer.Dispose();
            }
            if (dataBuffer != null)
            {
                dataBuffer.Dispose();
            }
            if (outputBuffer != null)
            {
                outputBuffer.Dispose();
            }
        }
    }
}
