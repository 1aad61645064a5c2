/*
 * Wraps calls into a native library so that the rest of the class gets Int32 status codes instead
 * of exceptions. Most Try methods follow one path: copy managed arguments into NativeBuffer
 * instances, call the matching EU function, read the results back from those buffers, and dispose
 * every buffer in a finally block. A Try method returns 0 on success, the library's own code when
 * the call reports an error, the code carried by a NativeException, or 0xFFFF for any other
 * exception. Text crosses the boundary as zero-terminated bytes in an encoding named by a
 * StringCache entry. ThrowIfError reads the shared isInitialized and context fields to turn a
 * nonzero code into a NativeException.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

public sealed partial class NativeInterop
{
    #region TRANSLATION
    /// <summary>
    /// Copies Length bytes from Source to Destination through a managed array. The whole source
    /// range is read into the array before anything is written, so overlapping ranges still end up
    /// with the original source bytes. A Length of zero copies nothing.
    /// </summary>
    private static void CopyMemory(IntPtr Destination, IntPtr Source, uint Length)
    {
        byte[] Buffer;

        Buffer = new byte[Length];

        Marshal.Copy(Source, Buffer, 0, (int)Length);
        Marshal.Copy(Buffer, 0, Destination, (int)Length);
    }


    /// <summary>
    /// Compares length first, so arrays of different sizes return false without scanning, and two
    /// empty arrays are equal. A null argument throws at the Length check. TryCompareBytes turns
    /// that into 0xFFFF.
    /// </summary>
    static Boolean ByteArraysEqual(byte[] Source, byte[] Destination)
    {

        if (Source.Length != Destination.Length)
            return false;

        //
        //  Compare it byte by byte
        //

        for (Int64 i = 0; i < Source.Length; i++)
        {
            // Returns at the first differing byte. For {1,2,3} against {1,9,3} the loop stops at
            // index 1.
            if (Source[i] != Destination[i])
                return false;
        }

        return true;
    }



    /// <summary>
    /// Reads a zero-terminated byte string from unmanaged memory and decodes it. It returns
    /// String.Empty when the first byte is the terminator. Any exception, such as an unknown
    /// encoding name, makes it return null rather than throw, so callers must expect null as well
    /// as text.
    /// </summary>
    static string PointerToEncodedString(IntPtr pStr)
    {
        String sRetval;
        Int64 lPointer;
        byte[] bBuffer;
        Int32 iLength;

        try
        {
            // EncodedStringToPointer looks up this same StringCache key, so strings are decoded
            // here with the same encoding that one uses to encode them.
            String AnsiPageName = StringCache.Lookup(-1907451928);
            //
            //  Get the length of the string
            //

            lPointer = pStr.ToInt64();
            // Scans forward byte by byte until the terminating zero. The pointer must therefore
            // point at memory that really contains a terminator, or the scan runs past the
            // intended data.
            while (Marshal.ReadByte((IntPtr)lPointer) != 0)
            {
                lPointer++;
            }

            // The length is the distance from the start to the terminator, without the terminator
            // itself. For bytes 41 42 00 at pStr, lPointer stops at pStr+2 and iLength is 2.
            iLength = (Int32)(lPointer - pStr.ToInt64());

            if (iLength == 0)
            {
                sRetval = String.Empty;
            }
            else
            {
                bBuffer = new byte[iLength];
                Marshal.Copy(pStr, bBuffer, 0, iLength);
                sRetval = Encoding.GetEncoding(AnsiPageName).GetString(bBuffer);
            }
        }
        catch (Exception)
        {
            sRetval = null;
        }
        return sRetval;
    }

    /// <summary>
    /// Encodes sSource into a newly allocated unmanaged block and adds a terminating zero. The
    /// block comes from Marshal.AllocHGlobal, so whoever receives the pointer must release it with
    /// Marshal.FreeHGlobal. Any exception, including a null sSource rejected by GetBytes, makes it
    /// return IntPtr.Zero.
    /// </summary>
    static IntPtr EncodedStringToPointer(String sSource)
    {
        try
        {
            Byte[] bBuffer;
            IntPtr pBuffer;

            String AnsiPageName = StringCache.Lookup(-1907451928);
            //
            //  Convert the string to byte array
            //

            bBuffer = Encoding.GetEncoding(AnsiPageName).GetBytes(sSource);

            // One extra byte is reserved for the terminator. If the encoding yields 3 bytes, 4 are
            // allocated and offset 3 is set to zero.
            pBuffer = Marshal.AllocHGlobal(bBuffer.Length + 1);
            if (pBuffer == IntPtr.Zero)
                return IntPtr.Zero;

            //
            //  Copy the byte array to allocated buffer
            //

            Marshal.Copy(bBuffer, 0, pBuffer, bBuffer.Length);
            // The terminator is written at offset bBuffer.Length, the last byte of the allocation,
            // so PointerToEncodedString can find the end again.
            Marshal.WriteByte((IntPtr)(pBuffer.ToInt64() + bBuffer.Length), 0);

            return pBuffer;
        }
        catch (Exception)
        {
            return IntPtr.Zero;
        }

    }
    #endregion
    #region PRIVATE_FUNCTIONS

    /// <summary>
    /// Converts a status code into a NativeException. It does nothing until isInitialized is true,
    /// and it does nothing for 0. Code 3 takes its message from one of three StringCache entries
    /// chosen by the shared context field: 0 and 1 share an entry, 2 and 3 each have their own, and
    /// any other context gives an empty message. Every other code is described by
    /// GetErrorLangMessage in the language given by context.
    /// </summary>
    static void ThrowIfError(Int32 Result)
    {
        String sMsg;

        if (isInitialized == false)
        {
            return;
        }

        if (Result == 0)
        {
            return;
        }

        if (Result == 3)
        {
            if ((Int32)context == 0 || (Int32)context == 1)
                sMsg = StringCache.Lookup(-1907451961);
            else if ((Int32)context == 2)
                sMsg = StringCache.Lookup(-1907452072);
            else if ((Int32)context == 3)
                sMsg = StringCache.Lookup(-1907452207);
            else
                sMsg = String.Empty;
        }
        else
        {
            sMsg = GetErrorLangMessage(Result, context);
        }

        // The exception carries the original code, so a catch block can read it back through
        // ErrorCode(), as the Try methods below do.
        throw new NativeException(Result, sMsg);
    }


    /// <summary>
    /// Passes EUInitialize's own result straight through. 0xFFFF appears only when the call itself
    /// throws, which keeps a managed failure apart from any code the library returns.
    /// </summary>
    static Int32 TryInitialize()
    {
        try
        {

            return EUInitialize();
        }
        catch (Exception)
        {
            return 0xFFFF;
        }
    }


    /// <summary>
    /// Reports 0 whenever EUFinalize returns without throwing. The library's side of the call is
    /// not inspected here.
    /// </summary>
    static Int32 TryFinalize()
    {
        try
        {
            EUFinalize();

        }
        catch (Exception)
        {
            return 0xFFFF;
        }

        return 0;
    }

    /// <summary>
    /// bInitialized is cleared before the call, so a thrown exception yields false together with
    /// 0xFFFF. Any nonzero value from EUIsInitialized counts as initialized.
    /// </summary>
    static Int32 TryIsInitialized(out Boolean bInitialized)
    {
        bInitialized = false;
        try
        {
            bInitialized = EUIsInitialized() != 0;
        }
        catch (Exception)
        {
            return 0xFFFF;
        }

        return 0;
    }

    /// <summary>
    /// Like TryFinalize, success here only means that EUResetOperation did not throw.
    /// </summary>
    static Int32 TryReset()
    {
        try
        {
            EUResetOperation();
        }
        catch (Exception)
        {
            return 0xFFFF;
        }

        return 0;
    }

    /// <summary>
    /// The context handle is passed through unchanged. Its validity is left to the library, and
    /// only a thrown exception is turned into 0xFFFF.
    /// </summary>
    static Int32 TryResetOperationCtx(IntPtr operationContext)
    {
        try
        {
            EUResetOperationCtx(operationContext);
        }
        catch (Exception)
        {
            return 0xFFFF;
        }

        return 0;
    }

    /// <summary>
    /// A zero pointer from the library becomes String.Empty. A thrown exception becomes its own
    /// ToString text, so a message is returned instead of an error code. Decoding can still give
    /// null, because PointerToEncodedString returns null when it fails.
    /// </summary>
    static String GetErrorMessage(Int32 iResult)
    {
        try
        {
            IntPtr str = EUGetErrorDesc(iResult);
            if (str == IntPtr.Zero)
                return String.Empty;

            // The text pointer belongs to the library and is only read here, not freed.
            return PointerToEncodedString(str);
        }
        catch (Exception exp)
        {
            return exp.ToString();
        }

    }

    /// <summary>
    /// The language-aware form of GetErrorMessage. ThrowIfError uses it for every code except 3,
    /// with the same handling of a zero pointer and of exceptions.
    /// </summary>
    static String GetErrorLangMessage(Int32 iResult, Context language)
    {
        try
        {
            // The context is passed as the library's integer language id.
            IntPtr str = EUGetErrorLangDesc(iResult, (Int32)language);
            if (str == IntPtr.Zero)
                return String.Empty;

            return PointerToEncodedString(str);
        }
        catch (Exception exp)
        {
            return exp.ToString();
        }

    }

    /// <summary>
    /// Copies data into a native buffer and hands the library the input handle and length together
    /// with an empty output buffer to fill. The text is read only after a zero result, so text
    /// stays null on every failure path. A NativeException raised while building buffers returns
    /// its own code rather than 0xFFFF.
    /// </summary>
    static Int32 Base64Encode(byte[] data, out String text)
    {
        NativeBuffer phData = null;
        NativeBuffer phText = null;
        text = null;
        try
        {
            phData = new NativeBuffer(data);
            phText = new NativeBuffer(false);

            // The input length comes from the buffer, not from data.Length, so the library sees
            // exactly what NativeBuffer holds.
            Int32 result = EUBASE64Encode(phData.GetHandle(), phData.GetLength(), phText.GetHandle());
            if (result != 0)
            {
                return result;
            }

            text = phText.GetStr();

        }
        catch (NativeException exp)
        {
            return exp.ErrorCode();
        }
        catch (Exception)
        {
            return 0xFFFF;
        }
        finally
        {
            // Both buffers are disposed on every exit, including the early return of a library
            // error code. The null checks cover a constructor that threw before assignment.
            if (phData != null)
                phData.Dispose();

            if (phText != null)
                phText.Dispose();
        }


        return 0;
    }

    /// <summary>
    /// Mirrors Base64Encode in reverse. The text goes in as an encoded string buffer, and the
    /// decoded bytes come back in an output buffer whose length the library writes through
    /// GetLengthPointer. data stays null unless the call returns 0.
    /// </summary>
    static Int32 Base64Decode(string text, out byte[] data)
    {
        NativeBuffer phText = null;
        NativeBuffer phData = null;
        data = null;
        try
        {
            phText = new NativeBuffer(text);
            phData = new NativeBuffer(true);

            Int32 result = EUBASE64Decode(phText.GetHandle(), phData.GetHandle(), phData.GetLengthPointer());
            if (result != 0)
            {
                return result;
            }
            data = phData.GetBytes();
        }
        catch (NativeException exp)
        {
            return exp.ErrorCode();
        }
        catch (Exception)
        {
            return 0xFFFF;
        }
        finally
        {
            if (phText != null)
                phText.Dispose();

            if (phData != null)
                phData.Dispose();
        }
        return 0;
    }

    /// <summary>
    /// Gives ByteArraysEqual the status-code shape of the other helpers. A null array throws inside
    /// the try, so result stays false and the method returns 0xFFFF.
    /// </summary>
    static Int32 TryCompareBytes(byte[] lic1, byte[] lic2, out Boolean result)
    {

        result = false;
        try
        {
            result = ByteArraysEqual(lic1, lic2);
        }
        catch (Exception)
        {
            return 0xFFFF;
        }

        return 0;
    }

    /// <summary>
    /// Sends the URL and file name as encoded strings and receives the downloaded bytes in an
    /// output buffer sized through GetLengthPointer. data is assigned only on success, so callers
    /// see null on every error.
    /// </summary>
    static Int32 TryDownloadFileViaHTTP(String fileUrl, String fileName, out Byte[] data)
    {


        NativeBuffer phOutput = null;
        NativeBuffer phFileUrl = null;
        NativeBuffer phFileName = null;
        data = null;

        try
        {
            phFileUrl = new NativeBuffer(fileUrl);
            phFileName = new NativeBuffer(fileName);
            phOutput = new NativeBuffer(true);

            Int32 result = EUDownloadFileViaHTTP(phFileUrl.GetHandle(), phFileName.GetHandle(), phOutput.GetHandle(), phOutput.GetLengthPointer());
            if (result != 0)
            {
                return result;
            }

            data = phOutput.GetBytes();
        }
        catch (NativeException exp)
        {
            return exp.ErrorCode();
        }
        catch (Exception)
        {
            return 0xFFFF;
        }
        finally
        {
            if (phOutput != null)
                phOutput.Dispose();

            if (phFileUrl != null)
                phFileUrl.Dispose();

            if (phFileName != null)
                phFileName.Dispose();
        }
        return 0;
    }

    /// <summary>
    /// The array is copied into native memory, the library fills that memory in place, and on
    /// success the bytes are copied back over the same array. The caller's array object is not
    /// replaced, even though it is passed by ref. On a library error the array keeps its original
    /// contents.
    /// </summary>
    static Int32 TryGeneratePRNGSequence(ref byte[] buffer)
    {
        NativeBuffer phBuffer = null;

        try
        {
            phBuffer = new NativeBuffer(buffer);

            Int32 result = EUGeneratePRNGSequence(phBuffer.GetHandle(), phBuffer.GetLength());
            if (result != 0)
            {
                return result;
            }

            // Copies buffer.Length bytes back. This relies on the native buffer being at least as
            // long as the array it was built from.
            Marshal.Copy(phBuffer.GetHandle(), buffer, 0, buffer.Length);
        }
        catch (NativeException exp)
        {
            return exp.ErrorCode();
        }
        catch (Exception)
        {
            return 0xFFFF;
        }
        finally
        {
            if (phBuffer != null)
                phBuffer.Dispose();
        }

        return 0;
    }

    /// <summary>
    /// Unlike the other helpers, this returns Boolean. True means the library returned nonzero,
    /// while any exception or a zero result gives false, so a failure cannot be told apart from a
    /// refusal. A null title, text or dialog is passed as the handle of an empty buffer.
    /// </summary>
    static Boolean TryShowSecureConfirmDialog(String title, String text, String dialog)
    {

        NativeBuffer phTitle = null;
        NativeBuffer phText = null;
        NativeBuffer phDialog = null;

        try
        {
            phTitle = new NativeBuffer();
            phText = new NativeBuffer();
            phDialog = new NativeBuffer();

            if (title != null)
                phTitle = new NativeBuffer(title);

            if (text != null)
                phText = new NativeBuffer(text);

            if (dialog != null)
                phDialog = new NativeBuffer(dialog);


            return EUShowSecureConfirmDialog(phTitle.GetHandle(), phText.GetHandle(), phDialog.GetHandle()) != 0;
        }
        catch (Exception)
        {
            return false;
        }
        finally
        {
            if (phTitle != null)
                phTitle.Dispose();

            if (phText != null)
                phText.Dispose();

            if (phDialog != null)
                phDialog.Dispose();
        }
    }

    /// <summary>
    /// Host information comes back in an output buffer filled by the library and is decoded with
    /// GetStr only after a zero result. Otherwise text stays null.
    /// </summary>
    static Int32 TryGetHostInfo(out String text)
    {
        NativeBuffer phText = null;
        text = null;

        try
        {
            phText = new NativeBuffer(false);

            Int32 result = EUGetHostInfo(phText.GetHandle());
            if (result != 0)
            {
                return result;
            }

            text = phText.GetStr();
        }
        catch (NativeException exp)
        {
            return exp.ErrorCode();
        }
        catch (Exception)
        {
            return 0xFFFF;
        }
        finally
        {
            if (phText != null)
                phText.Dispose();
        }

        return 0;
    }

    /// <summary>
    /// The flag is read from a DwordSize buffer that the library writes, and GetBool turns it into
    /// a Boolean. value stays false on every failure path.
    /// </summary>
    static Int32 TryIsRemotelyControlled(out Boolean value)
    {
        NativeBuffer phValue = null;
        value = false;

        try
        {
            phValue = new NativeBuffer(NativeBuffer.DwordSize);

            Int32 result = EUIsRemotelyControlled(phValue.GetHandle());
            if (result != 0)
            {
                return result;
            }

            value = phValue.GetBool();
        }
        catch (NativeException exp)
        {
            return exp.ErrorCode();
        }
        catch (Exception)
        {
            return 0xFFFF;
        }
        finally
        {
            if (phValue != null)
                phValue.Dispose();
        }

        return 0;
    }

    /// <summary>
    /// value starts as true, so a thrown exception reports true together with 0xFFFF. Only a
    /// positive result means true; zero or a negative value gives false.
    /// </summary>
    static Int32 TryDoesNeedSetSettings(out Boolean value)
    {
        value = true;
        try
        {
            value = EUDoesNeedSetSettings() > 0;
        }
        catch (Exception)
        {
            return 0xFFFF;
        }

        return 0;
    }

    /// <summary>
    /// EUSetSettings' own outcome is not inspected. As with TrySetUIMode, only an exception is
    /// turned into 0xFFFF.
    /// </summary>
    static Int32 TrySetSettings()
    {
        try
        {
            EUSetSettings();
        }
        catch (Exception)
        {
            return 0xFFFF;
        }

        return 0;
    }

    /// <summary>
    /// The path goes across as an encoded zero-terminated string, and the library's result is
    /// passed back unchanged.
    /// </summary>
    static Int32 TrySetSettingsFilePath(String path)
    {
        NativeBuffer phPath = null;

        try
        {
            phPath = new NativeBuffer(path);

            Int32 result = EUSetSettingsFilePath(phPath.GetHandle());
            if (result != 0)
            {
                return result;
            }
        }
        catch (NativeException exp)
        {
            return exp.ErrorCode();
        }
        catch (Exception)
        {
            return 0xFFFF;
        }
        finally
        {
            if (phPath != null)
                phPath.Dispose();
        }

        return 0;
    }

    static Int32 TrySetSettingsFilePathEx(String path, Int32 mode, String password)
    {
        NativeBuffer phPath = null;
        NativeBuffer phPassword = null;

        try
        {
            phPath = new NativeBuffer(path);
            // A null password is passed as the handle of an empty buffer.
            phPassword = new NativeBuffer();

            if (password != null)
                phPassword = new NativeBuffer(password);

            Int32 result = EUSetSettingsFilePathEx(phPath.GetHandle(), mode, phPassword.GetHandle());
            if (result != 0)
            {
                return result;
            }
        }
        catch (NativeException exp)
        {
            return exp.ErrorCode();
        }
        catch (Exception)
        {
            return 0xFFFF;
        }
        finally
        {
            if (phPath != null)
                phPath.Dispose();

            if (phPassword != null)
                phPassword.Dispose();
        }

        return 0;
    }

    /// <summary>
    /// A null path is passed as the handle of an empty buffer instead of being rejected, while code
    /// goes through unchanged.
    /// </summary>
    static Int32 TrySetSettingsRegPath(Int32 code, String path)
    {
        NativeBuffer phPath = null;

        try
        {
            phPath = new NativeBuffer();

            if (path != null)
                phPath = new NativeBuffer(path);

            Int32 result = EUSetSettingsRegPath(code, phPath.GetHandle());
            if (result != 0)
            {
                return result;
            }
        }
        catch (NativeException exp)
        {
            return exp.ErrorCode();
        }
        catch (Exception)
        {
            return 0xFFFF;
        }
        finally
        {
            if (phPath != null)
                phPath.Dispose();
        }

        return 0;
    }

    /// <summary>
    /// The Boolean is sent as 1 or 0, and the call's return value is not checked.
    /// </summary>
    static Int32 TrySetUIMode(Boolean bEnabled)
    {

        try
        {
            EUSetUIMode(bEnabled ? 1 : 0);
        }
        catch (Exception)
        {
            return 0xFFFF;
        }

        return 0;
    }

    /// <summary>
    /// Reads the mode flag the same way TryIsRemotelyControlled reads its flag: a DwordSize buffer,
    /// then GetBool on success.
    /// </summary>
    static Int32 TryGetModeSettings(out Boolean value)
    {
        NativeBuffer phValue = null;
        value = false;

        try
        {
            phValue = new NativeBuffer(NativeBuffer.DwordSize);

            Int32 result = EUGetModeSettings(phValue.GetHandle());
            if (result != 0)
            {
                return result;
            }

            value = phValue.GetBool();
        }
        catch (NativeException exp)
        {
            return exp.ErrorCode();
        }
        catch (Exception)
        {
            return 0xFFFF;
        }
        finally
        {
            if (phValue != null)
                phValue.Dispose();
        }

        return 0;
    }

    /// <summary>
    /// No buffers are needed, and only a generic catch is present, so any exception becomes 0xFFFF.
    /// </summary>
    static Int32 TrySetModeSettings(Boolean flag)
    {
        try
        {
            Int32 result = EUSetModeSettings(flag ? 1 : 0);
            if (result != 0)
            {
                return result;
            }
        }
        catch (Exception)
        {
            return 0xFFFF;
        }

        return 0;
    }

    /// <summary>
    /// Reads one path and seven numeric settings in a single library call. Every output is reset
    /// before the try, so on any failure the caller sees a null path, false flags and an expire
    /// time of 0, never a mix of old and new values.
    /// </summary>
    static Int32 TryGetFileStoreSettings(out String path, out Boolean checkCRLs, out Boolean autoRefresh, out Boolean ownCRLsOnly,
                                 out Boolean fullAndDeltaCRLs, out Boolean autoDownloadCRLs, out Boolean saveLoadedCerts, out Int32 expireTime)
    {
        NativeBuffer phPath = null;
        NativeBuffer phCheckCRLs = null;
        NativeBuffer phAutoRefresh = null;
        NativeBuffer phOwnCRLsOnly = null;
        NativeBuffer phFullAndDeltaCRLs = null;
        NativeBuffer phAutoDownloadCRLs = null;
        NativeBuffer phSaveLoadedCerts = null;
        NativeBuffer phExpireTime = null;

        path = null;
        checkCRLs = autoRefresh = ownCRLsOnly = fullAndDeltaCRLs = autoDownloadCRLs = saveLoadedCerts = false;
        expireTime = 0;

        try
        {
            // 1041 bytes hold up to 1040 characters plus the terminator, matching the check in
            // TrySetFileStoreSettings.
            phPath = new NativeBuffer(1041);
            phCheckCRLs = new NativeBuffer(NativeBuffer.DwordSize);
            phAutoRefresh = new NativeBuffer(NativeBuffer.DwordSize);
            phOwnCRLsOnly = new NativeBuffer(NativeBuffer.DwordSize);
            phFullAndDeltaCRLs = new NativeBuffer(NativeBuffer.DwordSize);
            phAutoDownloadCRLs = new NativeBuffer(NativeBuffer.DwordSize);
            phSaveLoadedCerts = new NativeBuffer(NativeBuffer.DwordSize);
            // The expire time gets a LongSize buffer but is read back with GetInt32.
            phExpireTime = new NativeBuffer(NativeBuffer.LongSize);

            // The handles are passed in the order of the out parameters. Changing the order of
            // arguments here would silently swap settings.
            Int32 result = EUGetFileStoreSettings(phPath.GetHandle(), phCheckCRLs.GetHandle(), phAutoRefresh.GetHandle(),
                                phOwnCRLsOnly.GetHandle(), phFullAndDeltaCRLs.GetHandle(), phAutoDownloadCRLs.GetHandle(), phSaveLoadedCerts.GetHandle(),
                                phExpireTime.GetHandle());
            if (result != 0)
            {
                return result;
            }

            path = phPath.GetStr();
            checkCRLs = phCheckCRLs.GetBool();
            autoRefresh = phAutoRefresh.GetBool();
            ownCRLsOnly = phOwnCRLsOnly.GetBool();
            fullAndDeltaCRLs = phFullAndDeltaCRLs.GetBool();
            autoDownloadCRLs = phAutoDownloadCRLs.GetBool();
            saveLoadedCerts = phSaveLoadedCerts.GetBool();
            expireTime = phExpireTime.GetInt32();
        }
        catch (NativeException exp)
        {
            return exp.ErrorCode();
        }
        catch (Exception)
        {
            return 0xFFFF;
        }
        finally
        {
            if (phPath != null)
                phPath.Dispose();
            if (phCheckCRLs != null)
                phCheckCRLs.Dispose();
            if (phAutoRefresh != null)
                phAutoRefresh.Dispose();
            if (phOwnCRLsOnly != null)
                phOwnCRLsOnly.Dispose();
            if (phFullAndDeltaCRLs != null)
                phFullAndDeltaCRLs.Dispose();
            if (phAutoDownloadCRLs != null)
                phAutoDownloadCRLs.Dispose();
            if (phSaveLoadedCerts != null)
                phSaveLoadedCerts.Dispose();
            if (phExpireTime != null)
                phExpireTime.Dispose();
        }

        return 0;
    }

    /// <summary>
    /// Each Boolean is sent as 1 or 0, and expireTime is passed as given.
    /// </summary>
    static Int32 TrySetFileStoreSettings(String path, Boolean checkCRLs, Boolean autoRefresh, Boolean ownCRLsOnly,
                              Boolean fullAndDeltaCRLs, Boolean autoDownloadCRLs, Boolean saveLoadedCerts, Int32 expireTime)
    {
        // The length limit is checked before any native buffer is allocated, so an overlong path
        // returns 2 without calling the library. The 1040 characters match the 1041-byte read
        // buffer in TryGetFileStoreSettings, which leaves one byte for the terminating zero. A null path
        // throws here, outside the try block, so the exception reaches the caller instead of
        // becoming 0xFFFF.
        if (path.Length > 1040)
            return 2;

        NativeBuffer phPath = null;

        try
        {
            phPath = new NativeBuffer(path);

            // The flags follow the same order that TryGetFileStoreSettings reads them back in.
            Int32 result = EUSetFileStoreSettings(phPath.GetHandle(), checkCRLs ? 1 : 0, autoRefresh ? 1 : 0, ownCRLsOnly ? 1 : 0,
                                fullAndDeltaCRLs ? 1 : 0, autoDownloadCRLs ? 1 : 0, saveLoadedCerts ? 1 : 0, expireTime);
            if (result != 0)
            {
                return result;
            }
        }
        catch (NativeException exp)
        {
            return exp.ErrorCode();
        }
        catch (Exception)
        {
            return 0xFFFF;
        }
        finally
        {
            if (phPath != null)
                phPath.Dispose();
        }

        return 0;
    }

    /// <summary>
    /// Unlike the file-store path, the string outputs default to String.Empty, so a failed read
    /// gives empty strings rather than nulls.
    /// </summary>
    static Int32 TryGetProxySettings(out Boolean useProxy, out Boolean anonymous, out String address, out String port,
                                     out String user, out String password, out Boolean savePassword)
    {
        NativeBuffer phUseProxy = null;
        NativeBuffer phAnonymous = null;
        NativeBuffer phAddress = null;
        NativeBuffer phPort = null;
        NativeBuffer phUser = null;
        NativeBuffer phPassword = null;
        NativeBuffer phSavePassword = null;

        useProxy = anonymous = savePassword = false;
        address = port = user = password = String.Empty;

        try
        {
            phUseProxy = new NativeBuffer(NativeBuffer.DwordSize);
            phAnonymous = new NativeBuffer(NativeBuffer.DwordSize);
            // The sizes 257, 6, 65 and 65 are the limits in TrySetProxySettings plus one
            // terminator byte each.
            phAddress = new NativeBuffer(257);
            phPort = new NativeBuffer(6);
            phUser = new NativeBuffer(65);
            phPassword = new NativeBuffer(65);
            phSavePassword = new NativeBuffer(NativeBuffer.DwordSize);

            Int32 result = EUGetProxySettings(phUseProxy.GetHandle(), phAnonymous.GetHandle(), phAddress.GetHandle(),
                                phPort.GetHandle(), phUser.GetHandle(), phPassword.GetHandle(), phSavePassword.GetHandle());
            if (result != 0)
            {
                return result;
            }

            useProxy = phUseProxy.GetBool();
            anonymous = phAnonymous.GetBool();
            address = phAddress.GetStr();
            port = phPort.GetStr();
            user = phUser.GetStr();
            password = phPassword.GetStr();
            savePassword = phSavePassword.GetBool();
        }
        catch (NativeException exp)
        {
            return exp.ErrorCode();
        }
        catch (Exception)
        {
            return 0xFFFF;
        }
        finally
        {
            if (phUseProxy != null)
                phUseProxy.Dispose();
            if (phAnonymous != null)
                phAnonymous.Dispose();
            if (phAddress != null)
                phAddress.Dispose();
            if (phPort != null)
                phPort.Dispose();
            if (phUser != null)
                phUser.Dispose();
            if (phPassword != null)
                phPassword.Dispose();
            if (phSavePassword != null)
                phSavePassword.Dispose();
        }

        return 0;
    }

    /// <summary>
    /// The flags are sent as 1 or 0, and every string, password included, is copied into its own
    /// encoded buffer.
    /// </summary>
    static Int32 TrySetProxySettings(Boolean useProxy, Boolean anonymous, String address, String port,
                                     String user, String password, Boolean savePassword)
    {
        // Each limit is one less than the matching read buffer in TryGetProxySettings (257, 6, 65,
        // 65), so any value accepted here fits when read back with its terminator. For example, a
        // five-character port fits in six bytes. These checks run outside the try block, so a null
        // argument throws rather than returning a code.
        if (address.Length > 256 || port.Length > 5 || user.Length > 64 || password.Length > 64)
            return 2;

        NativeBuffer phAddress = null;
        NativeBuffer phPort = null;
        NativeBuffer phUser = null;
        NativeBuffer phPassword = null;

        try
        {
            phAddress = new NativeBuffer(address);
            phPort = new NativeBuffer(port);
            phUser = new NativeBuffer(user);
            phPassword = new NativeBuffer(password);

            Int32 result = EUSetProxySettings(useProxy ? 1 : 0, anonymous ? 1 : 0, phAddress.GetHandle(), phPort.GetHandle(),
                                phUser.GetHandle(), phPassword.GetHandle(), savePassword ? 1 : 0);
            if (result != 0)
            {
                return result;
            }
        }
        catch (NativeException exp)
        {
            return exp.ErrorCode();
        }
        catch (Exception)
        {
            return 0xFFFF;
        }
        finally
        {
            if (phAddress != null)
                phAddress.Dispose();
            if (phPort != null)
                phPort.Dispose();
            if (phUser != null)
                phUser.Dispose();
            if (phPassword != null)
                phPassword.Dispose();
        }

        return 0;
    }

    /// <summary>
    /// Reads the OCSP flags and endpoint. The address and port use the same 257- and 6-byte buffers
    /// as the proxy settings, so a read value is at most 256 and 5 characters.
    /// </summary>
    static Int32 TryGetOCSPSettings(out Boolean useOCSP, out Boolean beforeStore, out String address, out String port)
    {
        NativeBuffer phUseOCSP = null;
        NativeBuffer phBeforeStore = null;
        NativeBuffer phAddress = null;
        NativeBuffer phPort = null;

        useOCSP = beforeStore = false;
        address = port = String.Empty;

        try
        {
            phUseOCSP = new NativeBuffer(NativeBuffer.DwordSize);
            phBeforeStore = new NativeBuffer(NativeBuffer.DwordSize);
            phAddress = new NativeBuffer(257);
            phPort = new NativeBuffer(6);

            Int32 result = EUGetOCSPSettings(phUseOCSP.GetHandle(), phBeforeStore.GetHandle(), phAddress.GetHandle(), phPort.GetHandle());
            if (result != 0)
            {
                return result;
            }

            useOCSP = phUseOCSP.GetBool();
            beforeStore = phBeforeStore.GetBool();
            address = phAddress.GetStr();
            port = phPort.GetStr();
        }
        catch (NativeException exp)
        {
            return exp.ErrorCode();
        }
        catch (Exception)
        {
            return 0xFFFF;
        }
        finally
        {
            if (phUseOCSP != null)
                phUseOCSP.Dispose();
            if (phBeforeStore != null)
                phBeforeStore.Dispose();
            if (phAddress != null)
                phAddress.Dispose();
            if (phPort != null)
                phPort.Dispose();
        }

        return 0;
    }

    /// <summary>
    /// Sends both flags as 1 or 0 with the encoded address and port. The library's error code is
    /// returned unchanged.
    /// </summary>
    static Int32 TrySetOCSPSettings(Boolean useOCSP, Boolean beforeStore, String address, String port)
    {
        // The limits match the 257- and 6-byte buffers TryGetOCSPSettings reads into. A null argument
        // throws here, outside the try block.
        if (address.Length > 256 || port.Length > 5)
            return 2;

        NativeBuffer phAddress = null;
        NativeBuffer phPort = null;

        try
        {
            phAddress = new NativeBuffer(address);
            phPort = new NativeBuffer(port);

            Int32 result = EUSetOCSPSettings(useOCSP ? 1 : 0, beforeStore ? 1 : 0, phAddress.GetHandle(), phPort.GetHandle());
            if (result != 0)
            {
                return result;
            }
        }
        catch (NativeException exp)
        {
            return exp.ErrorCode();
        }
        catch (Exception)
        {
            return 0xFFFF;
        }
        finally
        {
            if (phAddress != null)
                phAddress.Dispose();
            if (phPort != null)
                phPort.Dispose();
        }

        return 0;
    }

    /// <summary>
    /// The TSP read returns one flag and an endpoint. Outputs default to false and String.Empty
    /// when any step fails.
    /// </summary>
    static Int32 TryGetTSPSettings(out Boolean getStamps, out String address, out String port)
    {
        NativeBuffer phGetStamps = null;
        NativeBuffer phAddress = null;
        NativeBuffer phPort = null;

        getStamps = false;
        address = port = String.Empty;

        try
        {
            phGetStamps = new NativeBuffer(NativeBuffer.DwordSize);
            phAddress = new NativeBuffer(257);
            phPort = new NativeBuffer(6);

            Int32 result = EUGetTSPSettings(phGetStamps.GetHandle(), phAddress.GetHandle(), phPort.GetHandle());
            if (result != 0)
            {
                return result;
            }

            getStamps = phGetStamps.GetBool();
            address = phAddress.GetStr();
            port = phPort.GetStr();
        }
        catch (NativeException exp)
        {
            return exp.ErrorCode();
        }
        catch (Exception)
        {
            return 0xFFFF;
        }
        finally
        {
            if (phGetStamps != null)
                phGetStamps.Dispose();
            if (phAddress != null)
                phAddress.Dispose();
            if (phPort != null)
                phPort.Dispose();
        }

        return 0;
    }

    /// <summary>
    /// Same shape as TrySetOCSPSettings, with a single flag.
    /// </summary>
    static Int32 TrySetTSPSettings(Boolean getStamps, String address, String port)
    {
        // The limits match the 257- and 6-byte buffers TryGetTSPSettings reads into. A null argument
        // throws here, outside the try block.
        if (address.Length > 256 || port.Length > 5)
            return 2;

        NativeBuffer phAddress = null;
        NativeBuffer phPort = null;

        try
        {
            phAddress = new NativeBuffer(address);
            phPort = new NativeBuffer(port);

            Int32 result = EUSetTSPSettings(getStamps ? 1 : 0, phAddress.GetHandle(), phPort.GetHandle());
            if (result != 0)
            {
                return result;
            }
        }
        catch (NativeException exp)
        {
            return exp.ErrorCode();
        }
        catch (Exception)
        {
            return 0xFFFF;
        }
        finally
        {
            if (phAddress != null)
                phAddress.Dispose();
            if (phPort != null)
                phPort.Dispose();
        }

        return 0;
    }

    /// <summary>
    /// flag1 and flag2 are kept apart by position: flag1 comes before the address and flag2 before
    /// the user name, in both the read call and the write call below.
    /// </summary>
    static Int32 TryGetLDAPSettings(out Boolean flag1, out String address, out String port,
                                out Boolean flag2, out String user, out String password)
    {
        NativeBuffer phFlag1 = null;
        NativeBuffer phAddress = null;
        NativeBuffer phPort = null;
        NativeBuffer phFlag2 = null;
        NativeBuffer phUser = null;
        NativeBuffer phPassword = null;

        flag1 = flag2 = false;
        address = port = user = password = String.Empty;

        try
        {
            phFlag1 = new NativeBuffer(NativeBuffer.DwordSize);
            phAddress = new NativeBuffer(257);
            phPort = new NativeBuffer(6);
            phFlag2 = new NativeBuffer(NativeBuffer.DwordSize);
            phUser = new NativeBuffer(65);
            phPassword = new NativeBuffer(65);

            Int32 result = EUGetLDAPSettings(phFlag1.GetHandle(), phAddress.GetHandle(), phPort.GetHandle(),
                                phFlag2.GetHandle(), phUser.GetHandle(), phPassword.GetHandle());
            if (result != 0)
            {
                return result;
            }

            flag1 = phFlag1.GetBool();
            address = phAddress.GetStr();
            port = phPort.GetStr();
            flag2 = phFlag2.GetBool();
            user = phUser.GetStr();
            password = phPassword.GetStr();
        }
        catch (NativeException exp)
        {
            return exp.ErrorCode();
        }
        catch (Exception)
        {
            return 0xFFFF;
        }
        finally
        {
            if (phFlag1 != null)
                phFlag1.Dispose();
            if (phAddress != null)
                phAddress.Dispose();
            if (phPort != null)
                phPort.Dispose();
            if (phFlag2 != null)
                phFlag2.Dispose();
            if (phUser != null)
                phUser.Dispose();
            if (phPassword != null)
                phPassword.Dispose();
        }

        return 0;
    }

    /// <summary>
    /// The flags are sent as 1 or 0 in the same positions that TryGetLDAPSettings reads them from.
    /// </summary>
    static Int32 TrySetLDAPSettings(Boolean flag1, String address, String port,
                                Boolean flag2, String user, String password)
    {
        // The limits match the buffers TryGetLDAPSettings reads into (257, 6, 65, 65). A null argument
        // throws here, outside the try block.
        if (address.Length > 256 || port.Length > 5 || user.Length > 64 || password.Length > 64)
            return 2;

        NativeBuffer phAddress = null;
        NativeBuffer phPort = null;
        NativeBuffer phUser = null;
        NativeBuffer phPassword = null;

        try
        {
            phAddress = new NativeBuffer(address);
            phPort = new NativeBuffer(port);
            phUser = new NativeBuffer(user);
            phPassword = new NativeBuffer(password);

            Int32 result = EUSetLDAPSettings(flag1 ? 1 : 0, phAddress.GetHandle(), phPort.GetHandle(),
                                flag2 ? 1 : 0, phUser.GetHandle(), phPassword.GetHandle());
            if (result != 0)
            {
                return result;
            }
        }
        catch (NativeException exp)
        {
            return exp.ErrorCode();
        }
        catch (Exception)
        {
            return 0xFFFF;
        }
        finally
        {
            if (phAddress != null)
                phAddress.Dispose();
            if (phPort != null)
                phPort.Dispose();
            if (phUser != null)
                phUser.Dispose();
            if (phPassword != null)
                phPassword.Dispose();
        }

        return 0;
    }

    /// <summary>
    /// Reads the CMP flag, endpoint and a name of up to 64 characters in its 65-byte buffer. The
    /// outputs are reset before the try.
    /// </summary>
    static Int32 TryGetCMPSettings(out Boolean useCMP, out String address, out String port, out String name)
    {
        useCMP = false;
        address = port = name = String.Empty;

        NativeBuffer phUseCMP = null;
        NativeBuffer phAddress = null;
        NativeBuffer phPort = null;
        NativeBuffer phName = null;

        try
        {
            phUseCMP = new NativeBuffer(NativeBuffer.DwordSize);
            phAddress = new NativeBuffer(257);
            phPort = new NativeBuffer(6);
            phName = new NativeBuffer(65);

            Int32 result = EUGetCMPSettings(phUseCMP.GetHandle(), phAddress.GetHandle(), phPort.GetHandle(), phName.GetHandle());
            if (result != 0)
            {
                return result;
            }

            useCMP = phUseCMP.GetBool();
            address = phAddress.GetStr();
            port = phPort.GetStr();
            name = phName.GetStr();
        }
        catch (NativeException exp)
        {
            return exp.ErrorCode();
        }
        catch (Exception)
        {
            return 0xFFFF;
        }
        finally
        {
            if (phUseCMP != null)
                phUseCMP.Dispose();
            if (phAddress != null)
                phAddress.Dispose();
            if (phPort != null)
                phPort.Dispose();
            if (phName != null)
                phName.Dispose();
        }

        return 0;
    }

    /// <summary>
    /// The name limit of 64 matches the 65-byte buffer that TryGetCMPSettings reads into.
    /// </summary>
    static Int32 TrySetCMPSettings(Boolean useCMP, String address, String port, String name)
    {
        // The limits match the 257-, 6- and 65-byte buffers TryGetCMPSettings reads into. A null
        // argument throws here, outside the try block.
        if (address.Length > 256 || port.Length > 5 || name.Length > 64)
            return 2;

        NativeBuffer phAddress = null;
        NativeBuffer phPort = null;
        NativeBuffer phName = null;

        try
        {
            phAddress = new NativeBuffer(address);
            phPort = new NativeBuffer(port);
            phName = new NativeBuffer(name);

            Int32 result = EUSetCMPSettings(useCMP ? 1 : 0, phAddress.GetHandle(), phPort.GetHandle(), phName.GetHandle());
            if (result != 0)
            {
                return result;
            }
        }
        catch (NativeException exp)
        {
            return exp.ErrorCode();
        }
        catch (Exception)
        {
            return 0xFFFF;
        }
        finally
        {
            if (phAddress != null)
                phAddress.Dispose();
            if (phPort != null)
                phPort.Dispose();
            if (phName != null)
                phName.Dispose();
        }

        return 0;
    }

    /// <summary>
    /// Reads three flags and an endpoint. The flags are positional, so flag1, flag2 and flag3 must
    /// stay in the same order as in TrySetLogSettings.
    /// </summary>
    static Int32 TryGetLogSettings(out Boolean flag1, out Boolean flag2, out String address, out String port, out Boolean flag3)
    {
        flag1 = false;
        flag2 = false;
        address = String.Empty;
        port = String.Empty;
        flag3 = false;

        NativeBuffer phFlag1 = null;
        NativeBuffer phFlag2 = null;
        NativeBuffer phAddress = null;
        NativeBuffer phPort = null;
        NativeBuffer phFlag3 = null;

        try
        {
            phFlag1 = new NativeBuffer(NativeBuffer.DwordSize);
            phFlag2 = new NativeBuffer(NativeBuffer.DwordSize);
            phAddress = new NativeBuffer(257);
            phPort = new NativeBuffer(6);
            phFlag3 = new NativeBuffer(NativeBuffer.DwordSize);

            Int32 result = EUGetLogSettings(phFlag1.GetHandle(), phFlag2.GetHandle(), phAddress.GetHandle(),
                                phPort.GetHandle(), phFlag3.GetHandle());
            if (result != 0)
            {
                return result;
            }

            flag1 = phFlag1.GetBool();
            flag2 = phFlag2.GetBool();
            address = phAddress.GetStr();
            port = phPort.GetStr();
            flag3 = phFlag3.GetBool();
        }
        catch (NativeException exp)
        {
            return exp.ErrorCode();
        }
        catch (Exception)
        {
            return 0xFFFF;
        }
        finally
        {
            if (phFlag1 != null)
                phFlag1.Dispose();
            if (phFlag2 != null)
                phFlag2.Dispose();
            if (phAddress != null)
                phAddress.Dispose();
            if (phPort != null)
                phPort.Dispose();
            if (phFlag3 != null)
                phFlag3.Dispose();
        }

        return 0;
    }

    /// <summary>
    /// Sends the three flags as 1 or 0 around the encoded address and port, in the order
    /// TryGetLogSettings reads them.
    /// </summary>
    static Int32 TrySetLogSettings(Boolean flag1, Boolean flag2, String address, String port, Boolean flag3)
    {
        // The limits match the 257- and 6-byte buffers TryGetLogSettings reads into. A null argument
        // throws here, outside the try block.
        if (address.Length > 256 || port.Length > 5)
            return 2;

        NativeBuffer phAddress = null;
        NativeBuffer phPort = null;

        try
        {
            phAddress = new NativeBuffer(address);
            phPort = new NativeBuffer(port);

            Int32 result = EUSetLogSettings(flag1 ? 1 : 0, flag2 ? 1 : 0, phAddress.GetHandle(), phPort.GetHandle(), flag3 ? 1 : 0);
            if (result != 0)
            {
                return result;
            }
        }
        catch (NativeException exp)
        {
            return exp.ErrorCode();
        }
        catch (Exception)
        {
            return 0xFFFF;
        }
        finally
        {
            if (phAddress != null)
                phAddress.Dispose();
            if (phPort != null)
                phPort.Dispose();
        }

        return 0;
    }

    /// <summary>
    /// Reads two flags and an address that can be much longer than the other endpoints. The
    /// 2561-byte buffer gives up to 2560 characters.
    /// </summary>
    static Int32 TryGetTSLSettings(out Boolean useTSL, out Boolean useHTTP, out String address)
    {
        useTSL = false;
        useHTTP = false;
        address = String.Empty;

        NativeBuffer phUseTSL = null;
        NativeBuffer phUseHTTP = null;
        NativeBuffer phAddress = null;

        try
        {
            phUseTSL = new NativeBuffer(NativeBuffer.DwordSize);
            phUseHTTP = new NativeBuffer(NativeBuffer.DwordSize);
            // 2561 bytes allow 2560 characters plus the terminator, matching TrySetTSLSettings.
            phAddress = new NativeBuffer(2561);

            Int32 result = EUGetTSLSettings(phUseTSL.GetHandle(), phUseHTTP.GetHandle(), phAddress.GetHandle());
            if (result != 0)
            {
                return result;
            }

            useTSL = phUseTSL.GetBool();
            useHTTP = phUseHTTP.GetBool();
            address = phAddress.GetStr();
        }
        catch (NativeException exp)
        {
            return exp.ErrorCode();
        }
        catch (Exception)
        {
            return 0xFFFF;
        }
        finally
        {
            if (phUseTSL != null)
                phUseTSL.Dispose();
            if (phUseHTTP != null)
                phUseHTTP.Dispose();
            if (phAddress != null)
                phAddress.Dispose();
        }

        return 0;
    }

    /// <summary>
    /// This limit check runs outside the try, so a null address throws instead of returning 0xFFFF.
    /// </summary>
    static Int32 TrySetTSLSettings(Boolean useTSL, Boolean useHTTP, String address)
    {
        // The 2560-character limit matches the 2561-byte buffer TryGetTSLSettings reads into, leaving
        // one byte for the terminator.
        if (address.Length > 2560)
            return 2;

        NativeBuffer phAddress = null;

        try
        {
            phAddress = new NativeBuffer(address);

            Int32 result = EUSetTSLSettings(useTSL ? 1 : 0, useHTTP ? 1 : 0, phAddress.GetHandle());
            if (result != 0)
            {
                return result;
            }
        }
        catch (NativeException exp)
        {
            return exp.ErrorCode();
        }
        catch (Exception)
        {
            return 0xFFFF;
        }
        finally
        {
            if (phAddress != null)
                phAddress.Dispose();
        }

        return 0;
    }

    /// <summary>
    /// Both strings come from output buffers filled by the library: first holds up to 64
    /// characters, second up to 256. Each is decoded only after a zero result.
    /// </summary>
    static Int32 TrySelectCMPServer(out String first, out String second)
    {
        NativeBuffer phFirst = null;
        NativeBuffer phSecond = null;

        first = second = String.Empty;

        try
        {
            phFirst = new NativeBuffer(65);
            phSecond = new NativeBuffer(257);

            Int32 result = EUSelectCMPServer(phFirst.GetHandle(), phSecond.GetHandle());
            if (result != 0)
            {
                return result;
            }

            first = phFirst.GetStr();
            second = phSecond.GetStr();
        }
        catch (NativeException exp)
        {
            return exp.ErrorCode();
        }
        catch (Exception)
        {
            return 0xFFFF;
        }
        finally
        {
            if (phFirst != null)
                phFirst.Dispose();
            if (phSecond != null)
                phSecond.Dispose();
        }

        return 0;
    }

    /// <summary>
    /// The defaults on failure are (ResultKind)1 and true, not zero and false. Callers cannot take
    /// false or 0 to mean the read failed.
    /// </summary>
    static Int32 TryGetPrivateKeyMediaSettings(out ResultKind kind, out Boolean flag, out Int32 first, out Int32 second, out String name)
    {
        NativeBuffer phKind = null;
        NativeBuffer phFlag = null;
        NativeBuffer phFirst = null;
        NativeBuffer phSecond = null;
        NativeBuffer phName = null;

        kind = (ResultKind)1;
        flag = true;
        first = second = 0;
        name = String.Empty;

        try
        {
            phKind = new NativeBuffer(NativeBuffer.LongSize);
            phFlag = new NativeBuffer(NativeBuffer.DwordSize);
            phFirst = new NativeBuffer(NativeBuffer.LongSize);
            phSecond = new NativeBuffer(NativeBuffer.LongSize);
            phName = new NativeBuffer(65);

            Int32 result = EUGetPrivateKeyMediaSettings(phKind.GetHandle(), phFlag.GetHandle(), phFirst.GetHandle(),
                                phSecond.GetHandle(), phName.GetHandle());
            if (result != 0)
            {
                return result;
            }

            // kind, first and second are read from LongSize buffers with GetInt32, and kind is
            // then cast to ResultKind without a range check.
            kind = (ResultKind)phKind.GetInt32();
            flag = phFlag.GetBool();
            first = phFirst.GetInt32();
            second = phSecond.GetInt32();
            name = phName.GetStr();
        }
        catch (NativeException exp)
        {
            return exp.ErrorCode();
        }
        catch (Exception)
        {
            return 0xFFFF;
        }
        finally
        {
            if (phKind != null)
                phKind.Dispose();
            if (phFlag != null)
                phFlag.Dispose();
            if (phFirst != null)
                phFirst.Dispose();
            if (phSecond != null)
                phSecond.Dispose();
            if (phName != null)
                phName.Dispose();
        }

        return 0;
    }

    /// <summary>
    /// kind is sent as its Int32 value and flag as 1 or 0.
    /// </summary>
    static Int32 TrySetPrivateKeyMediaSettings(ResultKind kind, Boolean flag, Int32 first, Int32 second, String name)
    {
        // Negative counts and overlong names are rejected with 2 before the library is called. The
        // 64-character name limit matches the 65-byte buffer used by TryGetPrivateKeyMediaSettings.
        if (name.Length > 64 || first < 0 || second < 0)
            return 2;

        NativeBuffer phName = null;

        try
        {
            phName = new NativeBuffer(name);

            Int32 result = EUSetPrivateKeyMediaSettings((Int32)kind, flag ? 1 : 0, first, second, phName.GetHandle());
            if (result != 0)
            {
                return result;
            }
        }
        catch (NativeException exp)
        {
            return exp.ErrorCode();
        }
        catch (Exception)
        {
            return 0xFFFF;
        }
        finally
        {
            if (phName != null)
                phName.Dispose();
        }

        return 0;
    }

    /// <summary>
    /// Sends a named parameter whose value type decides how it is marshalled. Boolean and Int32 go
    /// as a 32-bit value in a DwordSize buffer, and a String goes as an encoded zero-terminated
    /// buffer. Any other type, including null, returns 2 before the library is called, and the
    /// finally block still disposes the name buffer. The length passed is that of the value buffer.
    /// </summary>
    static Int32 TrySetRuntimeParameter(String name, Object value)
    {

        NativeBuffer phName = null;
        NativeBuffer phValue = null;

        try
        {
            phName = new NativeBuffer(name);
            phValue = new NativeBuffer();

            if (value is Boolean)
            {
                phValue = new NativeBuffer(NativeBuffer.DwordSize);
                // true is written as 1 and false as 0. For an Int32 value of 5 the buffer holds 5
                // and the length passed is DwordSize.
                Marshal.WriteInt32(phValue.GetHandle(), ((Boolean)value) ? 1 : 0);
            }
            else if (value is Int32)
            {
                phValue = new NativeBuffer(NativeBuffer.DwordSize);
                Marshal.WriteInt32(phValue.GetHandle(), (Int32)value);
            }
            else if (value is String)
            {
                phValue = new NativeBuffer((String)value);
            }
            else
            {
                return 2;
            }

            // The library receives the value's size from GetLength, so a string is passed with the
            // length of its encoded buffer rather than its character count.
            Int32 result = EUSetRuntimeParameter(phName.GetHandle(), phValue.GetHandle(), phValue.GetLength());
            if (result != 0)
            {
                return result;
            }

        }
        catch (NativeException exp)
        {
            return exp.ErrorCode();
        }
        catch (Exception)
        {
            return 0xFFFF;
        }
        finally
        {
            if (phName != null)
                phName.Dispose();

            if (phValue != null)
                phValue.Dispose();
        }
        return 0;
    }
    #endregion
}
