/*
 * Passes managed strings, byte arrays and file paths to native signing, verification and signer
 * routines as unmanaged buffers, and turns the native results back into managed values. Most
 * methods follow the same steps: create empty placeholder buffers, replace them with real buffers
 * for the inputs that were given, make one native call, and read outputs only when that call
 * returns zero. Every method returns an int status. It is 0 on success, the native code on
 * failure, the code carried by a NativeException, or 65535 for any other exception. Each finally
 * block disposes the buffers that are still referenced. Info buffers that a NativeResult has taken
 * over are left to that result.
 */
using System;
using System.Runtime.InteropServices;

public sealed partial class NativeInterop
{
  #region Marshals

  /// <summary>
  /// Signs hash input given as text or bytes and returns the signature in the form the caller
  /// chooses. The caller chooses the form by passing a non-null outText or outData. If both are
  /// non-null, only outText is filled. If both are null, the native call still runs but nothing is
  /// read back.
  /// </summary>
  private static int RawSignHash(string text, byte[] data, ref string outText, ref byte[] outData)
  {
    // The buffers are declared null before the try block so the finally block can dispose whatever
    // was created before an exception was thrown.
    NativeBuffer textBuf = null;
    NativeBuffer dataBuf = null;
    NativeBuffer outTextBuf = null;
    NativeBuffer outDataBuf = null;
    try
    {
      // The placeholders give the native call a pointer and a length even for inputs and outputs
      // that are not used.
      textBuf = new NativeBuffer();
      dataBuf = new NativeBuffer();
      outTextBuf = new NativeBuffer();
      outDataBuf = new NativeBuffer();
      // text takes precedence over data: if both are given, data is ignored. If neither is given,
      // the empty placeholders are sent.
      if (text != null)
        textBuf = new NativeBuffer(text);
      else if (data != null)
        dataBuf = new NativeBuffer(data);
      // The incoming value of outText or outData only selects the output form; its contents are
      // never sent to the native call.
      if (outText != null)
        outTextBuf = new NativeBuffer(false);
      else if (outData != null)
        outDataBuf = new NativeBuffer(true);
      // A size pointer is passed with the byte output but not with the text output. The length
      // argument always comes from dataBuf, so with text input it is the placeholder's length.
      int err = EURawSignHash(textBuf.GetPointer(), dataBuf.GetPointer(), dataBuf.GetLength(), outTextBuf.GetPointer(), outDataBuf.GetPointer(), outDataBuf.GetSizePointer());
      // On a nonzero status the ref outputs keep the values the caller passed in.
      if (err != 0) return err;
      // Reading uses the same precedence as the request, so the buffer that is read is the one
      // that was allocated for output.
      if (outText != null)
        outText = outTextBuf.ReadString();
      else if (outData != null)
        outData = outDataBuf.ReadBytes();
      return 0;
    }
    catch (NativeException e)
    {
      // Keeps the code carried by the exception instead of the generic failure value.
      return e.GetErrorCode();
    }
    catch
    {
      // Any other exception is reported as the fixed status 65535.
      return 65535;
    }
    finally
    {
      // Runs on every exit path, including the early return of a native error code.
      if (textBuf != null) textBuf.Dispose();
      if (dataBuf != null) dataBuf.Dispose();
      if (outTextBuf != null) outTextBuf.Dispose();
      if (outDataBuf != null) outDataBuf.Dispose();
    }
  }

  /// <summary>
  /// Verifies a signature over hash input given as text or bytes, and fills result with the signer
  /// details on success. The signature comes from signText or signData. In both input pairs the
  /// text form takes precedence, and the empty placeholder is sent when both members are null.
  /// </summary>
  public static int ProcessWithResult(string text, byte[] data, string signText, byte[] signData, out NativeResult result)
  {
    NativeBuffer textBuf = null;
    NativeBuffer dataBuf = null;
    NativeBuffer signTextBuf = null;
    NativeBuffer signDataBuf = null;
    NativeBuffer infoBuf = null;
    // result is put into a defined failed state first, so a caller that gets any nonzero status
    // sees Succeeded false and a zero Handle.
    result = default(NativeResult);
    result.Succeeded = false;
    result.Handle = IntPtr.Zero;
    try
    {
      textBuf = new NativeBuffer();
      dataBuf = new NativeBuffer();
      signTextBuf = new NativeBuffer();
      signDataBuf = new NativeBuffer();
      // This is a 164-byte info area. Its first 32-bit value is cleared before the native call
      // fills the area.
      infoBuf = new NativeBuffer(164);
      Marshal.WriteInt32(infoBuf.GetPointer(), 0);
      if (text != null)
        textBuf = new NativeBuffer(text);
      else if (data != null)
        dataBuf = new NativeBuffer(data);
      if (signText != null)
        signTextBuf = new NativeBuffer(signText);
      else if (signData != null)
        signDataBuf = new NativeBuffer(signData);
      // Both the hash and signature lengths come from the byte buffers, so a text input sends its
      // placeholder's length.
      int err = EURawVerifyHash(textBuf.GetPointer(), dataBuf.GetPointer(), dataBuf.GetLength(), signTextBuf.GetPointer(), signDataBuf.GetPointer(), signDataBuf.GetLength(), infoBuf.GetPointer());
      if (err != 0) return err;
      // The NativeResult is built from the filled info buffer. When it keeps that buffer, infoBuf
      // is set to null so the finally block does not release memory that result now owns.
      result = new NativeResult(infoBuf);
      if (result.Buffer != null)
        infoBuf = null;
      return 0;
    }
    catch (NativeException e)
    {
      return e.GetErrorCode();
    }
    catch
    {
      return 65535;
    }
    finally
    {
      if (textBuf != null) textBuf.Dispose();
      if (dataBuf != null) dataBuf.Dispose();
      if (signTextBuf != null) signTextBuf.Dispose();
      if (signDataBuf != null) signDataBuf.Dispose();
      // An info buffer that was not handed over, for example after a native error, is freed
      // through ReleaseBufferDefault instead of Dispose.
      if (infoBuf != null) ReleaseBufferDefault(infoBuf);
    }
  }

  /// <summary>
  /// Signs the file at fileIn and writes the output to the fileOut path; only a status comes back.
  /// Both paths are wrapped without a null check, unlike the optional text inputs in the other
  /// methods.
  /// </summary>
  private static int RawSignFile(string fileIn, string fileOut)
  {
    NativeBuffer inBuf = null;
    NativeBuffer outBuf = null;
    try
    {
      inBuf = new NativeBuffer(fileIn);
      outBuf = new NativeBuffer(fileOut);
      int err = EURawSignFile(inBuf.GetPointer(), outBuf.GetPointer());
      // The native status is returned unchanged; 0 is the only success value the caller sees.
      if (err != 0) return err;
      return 0;
    }
    catch (NativeException e)
    {
      return e.GetErrorCode();
    }
    catch
    {
      return 65535;
    }
    finally
    {
      if (inBuf != null) inBuf.Dispose();
      if (outBuf != null) outBuf.Dispose();
    }
  }

  /// <summary>
  /// Verifies a file signature from two paths and fills result with the signer details. It uses the
  /// same info-buffer setup and handover as ProcessWithResult.
  /// </summary>
  private static int RawVerifyFile(string first, string second, out NativeResult result)
  {
    NativeBuffer firstBuf = null;
    NativeBuffer secondBuf = null;
    NativeBuffer infoBuf = null;
    result = default(NativeResult);
    result.Succeeded = false;
    result.Handle = IntPtr.Zero;
    try
    {
      firstBuf = new NativeBuffer(first);
      secondBuf = new NativeBuffer(second);
      infoBuf = new NativeBuffer(164);
      // The first 32-bit value is cleared so the native call starts from a zeroed header in the
      // 164-byte area.
      Marshal.WriteInt32(infoBuf.GetPointer(), 0);
      int err = EURawVerifyFile(firstBuf.GetPointer(), secondBuf.GetPointer(), infoBuf.GetPointer());
      if (err != 0) return err;
      // infoBuf is set to null only when result kept the buffer; otherwise the finally block still
      // frees it.
      result = new NativeResult(infoBuf);
      if (result.Buffer != null)
        infoBuf = null;
      return 0;
    }
    catch (NativeException e)
    {
      return e.GetErrorCode();
    }
    catch
    {
      return 65535;
    }
    finally
    {
      if (firstBuf != null) firstBuf.Dispose();
      if (secondBuf != null) secondBuf.Dispose();
      if (infoBuf != null) ReleaseBufferDefault(infoBuf);
    }
  }

  /// <summary>
  /// Asks whether text or byte data already carries a signature. flag is set to false before the
  /// try block, so it reads false after any error.
  /// </summary>
  private static int IsAlreadySigned(string text, byte[] data, out bool flag)
  {
    NativeBuffer textBuf = null;
    NativeBuffer dataBuf = null;
    NativeBuffer flagBuf = null;
    flag = false;
    try
    {
      textBuf = new NativeBuffer();
      dataBuf = new NativeBuffer();
      // A DWORD-sized buffer receives the native answer, which ReadBool converts once the status
      // is zero.
      flagBuf = new NativeBuffer(NativeBuffer.DwordSize);
      if (text != null)
        textBuf = new NativeBuffer(text);
      else if (data != null)
        dataBuf = new NativeBuffer(data);
      int err = EUIsAlreadySigned(textBuf.GetPointer(), dataBuf.GetPointer(), dataBuf.GetLength(), flagBuf.GetPointer());
      if (err != 0) return err;
      // The flag is read only after a zero status; on error the out value stays false.
      flag = flagBuf.ReadBool();
      return 0;
    }
    catch (NativeException e)
    {
      return e.GetErrorCode();
    }
    catch
    {
      return 65535;
    }
    finally
    {
      if (textBuf != null) textBuf.Dispose();
      if (dataBuf != null) dataBuf.Dispose();
      if (flagBuf != null) flagBuf.Dispose();
    }
  }

  /// <summary>
  /// This is the file form of IsAlreadySigned. The path is wrapped directly and the answer is read
  /// from a DWORD-sized buffer.
  /// </summary>
  private static int IsFileAlreadySigned(string fileName, out bool flag)
  {
    NativeBuffer nameBuf = null;
    NativeBuffer flagBuf = null;
    flag = false;
    try
    {
      nameBuf = new NativeBuffer(fileName);
      flagBuf = new NativeBuffer(NativeBuffer.DwordSize);
      int err = EUIsFileAlreadySigned(nameBuf.GetPointer(), flagBuf.GetPointer());
      if (err != 0) return err;
      // flag changes from its initial false only when the native call succeeds.
      flag = flagBuf.ReadBool();
      return 0;
    }
    catch (NativeException e)
    {
      return e.GetErrorCode();
    }
    catch
    {
      return 65535;
    }
    finally
    {
      if (nameBuf != null) nameBuf.Dispose();
      if (flagBuf != null) flagBuf.Dispose();
    }
  }

  /// <summary>
  /// Adds a signature, given as signText or signData, over data and returns the combined result in
  /// the requested form. Unlike RawSignHash, the native call has no separate text argument. Text
  /// input goes through the data pointer and length using the NativeBuffer(text, false) form.
  /// </summary>
  private static int AppendSign(string text, byte[] data, string signText, byte[] signData, ref string outText, ref byte[] outData)
  {
    NativeBuffer dataBuf = new NativeBuffer();
    NativeBuffer signTextBuf = new NativeBuffer();
    NativeBuffer signDataBuf = new NativeBuffer();
    NativeBuffer outTextBuf = null;
    NativeBuffer outDataBuf = null;
    try
    {
      dataBuf = new NativeBuffer();
      signTextBuf = new NativeBuffer();
      signDataBuf = new NativeBuffer();
      outTextBuf = new NativeBuffer();
      outDataBuf = new NativeBuffer();
      // With text input, the pointer and length sent as data are the ones that text buffer
      // reports.
      if (text != null)
        dataBuf = new NativeBuffer(text, false);
      else if (data != null)
        dataBuf = new NativeBuffer(data);
      if (signText != null)
        signTextBuf = new NativeBuffer(signText);
      else if (signData != null)
        signDataBuf = new NativeBuffer(signData);
      // The output form is requested the same way as in RawSignHash: a non-null outText wins over
      // outData.
      if (outText != null)
        outTextBuf = new NativeBuffer(false);
      else if (outData != null)
        outDataBuf = new NativeBuffer(true);
      int err = EUAppendSign(dataBuf.GetPointer(), dataBuf.GetLength(), signTextBuf.GetPointer(), signDataBuf.GetPointer(), signDataBuf.GetLength(), outTextBuf.GetPointer(), outDataBuf.GetPointer(), outDataBuf.GetSizePointer());
      if (err != 0) return err;
      if (outText != null)
        outText = outTextBuf.ReadString();
      else if (outData != null)
        outData = outDataBuf.ReadBytes();
      return 0;
    }
    catch (NativeException e)
    {
      return e.GetErrorCode();
    }
    catch
    {
      return 65535;
    }
    finally
    {
      if (dataBuf != null) dataBuf.Dispose();
      if (signTextBuf != null) signTextBuf.Dispose();
      if (signDataBuf != null) signDataBuf.Dispose();
      if (outTextBuf != null) outTextBuf.Dispose();
      if (outDataBuf != null) outDataBuf.Dispose();
    }
  }

  /// <summary>
  /// Follows the same input and output rules as RawSignHash, with a leading bool sent to the native
  /// call as 1 or 0.
  /// </summary>
  private static int AppendSignInternal(bool flag, string text, byte[] data, ref string outText, ref byte[] outData)
  {
    NativeBuffer textBuf = null;
    NativeBuffer dataBuf = null;
    NativeBuffer outTextBuf = null;
    NativeBuffer outDataBuf = null;
    try
    {
      textBuf = new NativeBuffer();
      dataBuf = new NativeBuffer();
      outTextBuf = new NativeBuffer();
      outDataBuf = new NativeBuffer();
      if (text != null)
        textBuf = new NativeBuffer(text);
      else if (data != null)
        dataBuf = new NativeBuffer(data);
      if (outText != null)
        outTextBuf = new NativeBuffer(false);
      else if (outData != null)
        outDataBuf = new NativeBuffer(true);
      // The bool is converted to 1 or 0 because the native argument is an int.
      int err = EUAppendSignInternal(flag ? 1 : 0, textBuf.GetPointer(), dataBuf.GetPointer(), dataBuf.GetLength(), outTextBuf.GetPointer(), outDataBuf.GetPointer(), outDataBuf.GetSizePointer());
      if (err != 0) return err;
      if (outText != null)
        outText = outTextBuf.ReadString();
      else if (outData != null)
        outData = outDataBuf.ReadBytes();
      return 0;
    }
    catch (NativeException e)
    {
      return e.GetErrorCode();
    }
    catch
    {
      return 65535;
    }
    finally
    {
      if (textBuf != null) textBuf.Dispose();
      if (dataBuf != null) dataBuf.Dispose();
      if (outTextBuf != null) outTextBuf.Dispose();
      if (outDataBuf != null) outDataBuf.Dispose();
    }
  }

  /// <summary>
  /// Follows the same input and output rules as RawSignHash, with code forwarded unchanged as the
  /// first native argument.
  /// </summary>
  private static int RemoveSign(int code, string text, byte[] data, ref string outText, ref byte[] outData)
  {
    NativeBuffer textBuf = null;
    NativeBuffer dataBuf = null;
    NativeBuffer outTextBuf = null;
    NativeBuffer outDataBuf = null;
    try
    {
      textBuf = new NativeBuffer();
      dataBuf = new NativeBuffer();
      outTextBuf = new NativeBuffer();
      outDataBuf = new NativeBuffer();
      if (text != null)
        textBuf = new NativeBuffer(text);
      else if (data != null)
        dataBuf = new NativeBuffer(data);
      if (outText != null)
        outTextBuf = new NativeBuffer(false);
      else if (outData != null)
        outDataBuf = new NativeBuffer(true);
      // code is not checked here; any rejection comes back as the native status.
      int err = EURemoveSign(code, textBuf.GetPointer(), dataBuf.GetPointer(), dataBuf.GetLength(), outTextBuf.GetPointer(), outDataBuf.GetPointer(), outDataBuf.GetSizePointer());
      if (err != 0) return err;
      if (outText != null)
        outText = outTextBuf.ReadString();
      else if (outData != null)
        outData = outDataBuf.ReadBytes();
      return 0;
    }
    catch (NativeException e)
    {
      return e.GetErrorCode();
    }
    catch
    {
      return 65535;
    }
    finally
    {
      if (textBuf != null) textBuf.Dispose();
      if (dataBuf != null) dataBuf.Dispose();
      if (outTextBuf != null) outTextBuf.Dispose();
      if (outDataBuf != null) outDataBuf.Dispose();
    }
  }

  /// <summary>
  /// Path-based counterpart of RemoveSign: code and both paths go straight to the native call, and
  /// only the status comes back.
  /// </summary>
  private static int RemoveSignFile(int code, string fileIn, string fileOut)
  {
    NativeBuffer inBuf = null;
    NativeBuffer outBuf = null;
    try
    {
      inBuf = new NativeBuffer(fileIn);
      outBuf = new NativeBuffer(fileOut);
      int err = EURemoveSignFile(code, inBuf.GetPointer(), outBuf.GetPointer());
      if (err != 0) return err;
      return 0;
    }
    catch (NativeException e)
    {
      return e.GetErrorCode();
    }
    catch
    {
      return 65535;
    }
    finally
    {
      if (inBuf != null) inBuf.Dispose();
      if (outBuf != null) outBuf.Dispose();
    }
  }

  /// <summary>
  /// Verifies the signer at position index over the given data and returns its details. As in
  /// AppendSign, text is passed through the data pointer and length.
  /// </summary>
  private static int VerifyDataSpecific(string text, byte[] data, int index, string signText, byte[] signData, out NativeResult result)
  {
    // Only one data buffer is kept because text and bytes share the data pointer in this call.
    NativeBuffer dataBuf = null;
    NativeBuffer signTextBuf = null;
    NativeBuffer signDataBuf = null;
    NativeBuffer infoBuf = null;
    result = default(NativeResult);
    result.Succeeded = false;
    result.Handle = IntPtr.Zero;
    try
    {
      dataBuf = new NativeBuffer();
      signTextBuf = new NativeBuffer();
      signDataBuf = new NativeBuffer();
      // Same 164-byte info area with a cleared header as in the other verify methods.
      infoBuf = new NativeBuffer(164);
      Marshal.WriteInt32(infoBuf.GetPointer(), 0);
      if (text != null)
        dataBuf = new NativeBuffer(text, false);
      else if (data != null)
        dataBuf = new NativeBuffer(data);
      if (signText != null)
        signTextBuf = new NativeBuffer(signText);
      else if (signData != null)
        signDataBuf = new NativeBuffer(signData);
      // index is not checked here and goes to the native call exactly as the caller passed it.
      int err = EUVerifyDataSpecific(dataBuf.GetPointer(), dataBuf.GetLength(), index, signTextBuf.GetPointer(), signDataBuf.GetPointer(), signDataBuf.GetLength(), infoBuf.GetPointer());
      if (err != 0) return err;
      result = new NativeResult(infoBuf);
      if (result.Buffer != null)
        infoBuf = null;
      return 0;
    }
    catch (NativeException e)
    {
      return e.GetErrorCode();
    }
    catch
    {
      return 65535;
    }
    finally
    {
      if (dataBuf != null) dataBuf.Dispose();
      if (signTextBuf != null) signTextBuf.Dispose();
      if (signDataBuf != null) signDataBuf.Dispose();
      if (infoBuf != null) ReleaseBufferDefault(infoBuf);
    }
  }

  /// <summary>
  /// Verifies the signer at index using only the signature input and returns the content as bytes
  /// in data. On error, data stays null and result stays in its failed state.
  /// </summary>
  private static int VerifyDataInternalSpecific(int index, string signText, byte[] signData, out byte[] data, out NativeResult result)
  {
    NativeBuffer signTextBuf = null;
    NativeBuffer signDataBuf = null;
    NativeBuffer infoBuf = null;
    NativeBuffer dataBuf = null;
    data = null;
    result = default(NativeResult);
    result.Succeeded = false;
    result.Handle = IntPtr.Zero;
    try
    {
      signTextBuf = new NativeBuffer();
      signDataBuf = new NativeBuffer();
      // The content output is always requested as bytes, so this buffer is created with true and
      // read through ReadBytes.
      dataBuf = new NativeBuffer(true);
      infoBuf = new NativeBuffer(164);
      Marshal.WriteInt32(infoBuf.GetPointer(), 0);
      if (signText != null)
        signTextBuf = new NativeBuffer(signText);
      else if (signData != null)
        signDataBuf = new NativeBuffer(signData);
      int err = EUVerifyDataInternalSpecific(index, signTextBuf.GetPointer(), signDataBuf.GetPointer(), signDataBuf.GetLength(), dataBuf.GetPointer(), dataBuf.GetSizePointer(), infoBuf.GetPointer());
      if (err != 0) return err;
      // result is assigned before the content bytes are read. If that read throws, the method
      // returns an error code while result already holds the signer details.
      result = new NativeResult(infoBuf);
      if (result.Buffer != null)
        infoBuf = null;
      data = dataBuf.ReadBytes();
      return 0;
    }
    catch (NativeException e)
    {
      return e.GetErrorCode();
    }
    catch
    {
      return 65535;
    }
    finally
    {
      // The info buffer is released through ReleaseBufferDefault only when result did not take it
      // over; the content buffer is always disposed.
      if (signTextBuf != null) signTextBuf.Dispose();
      if (signDataBuf != null) signDataBuf.Dispose();
      if (infoBuf != null) ReleaseBufferDefault(infoBuf);
      if (dataBuf != null) dataBuf.Dispose();
    }
  }

  /// <summary>
  /// Sends text or data to the native begin call and returns only its status; no output is read
  /// back here.
  /// </summary>
  private static int AppendSignBegin(string text, byte[] data)
  {
    NativeBuffer textBuf = null;
    NativeBuffer dataBuf = null;
    try
    {
      textBuf = new NativeBuffer();
      dataBuf = new NativeBuffer();
      if (text != null)
        textBuf = new NativeBuffer(text);
      else if (data != null)
        dataBuf = new NativeBuffer(data);
      // As in RawSignHash, text uses its own pointer while the length comes from dataBuf.
      int err = EUAppendSignBegin(textBuf.GetPointer(), dataBuf.GetPointer(), dataBuf.GetLength());
      if (err != 0) return err;
      return 0;
    }
    catch (NativeException e)
    {
      return e.GetErrorCode();
    }
    catch
    {
      return 65535;
    }
    finally
    {
      if (textBuf != null) textBuf.Dispose();
      if (dataBuf != null) dataBuf.Dispose();
    }
  }

  /// <summary>
  /// Sends index with text or data to the native begin call. It returns only the status and reads
  /// no output.
  /// </summary>
  private static int VerifyDataSpecificBegin(int index, string text, byte[] data)
  {
    NativeBuffer textBuf = null;
    NativeBuffer dataBuf = null;
    try
    {
      textBuf = new NativeBuffer();
      dataBuf = new NativeBuffer();
      if (text != null)
        textBuf = new NativeBuffer(text);
      else if (data != null)
        dataBuf = new NativeBuffer(data);
      int err = EUVerifyDataSpecificBegin(index, textBuf.GetPointer(), dataBuf.GetPointer(), dataBuf.GetLength());
      if (err != 0) return err;
      return 0;
    }
    catch (NativeException e)
    {
      return e.GetErrorCode();
    }
    catch
    {
      return 65535;
    }
    finally
    {
      if (textBuf != null) textBuf.Dispose();
      if (dataBuf != null) dataBuf.Dispose();
    }
  }

  /// <summary>
  /// Passes a source path, a sign path and a target path, plus a flag sent as 1 or 0. Only the
  /// status comes back.
  /// </summary>
  private static int AppendSignFile(string source, string sign, string target, bool flag)
  {
    NativeBuffer sourceBuf = null;
    NativeBuffer signBuf = null;
    NativeBuffer targetBuf = null;
    try
    {
      sourceBuf = new NativeBuffer(source);
      signBuf = new NativeBuffer(sign);
      targetBuf = new NativeBuffer(target);
      // The argument order is source, sign, target, then the flag.
      int err = EUAppendSignFile(sourceBuf.GetPointer(), signBuf.GetPointer(), targetBuf.GetPointer(), flag ? 1 : 0);
      if (err != 0) return err;
      return 0;
    }
    catch (NativeException e)
    {
      return e.GetErrorCode();
    }
    catch
    {
      return 65535;
    }
    finally
    {
      if (sourceBuf != null) sourceBuf.Dispose();
      if (signBuf != null) signBuf.Dispose();
      if (targetBuf != null) targetBuf.Dispose();
    }
  }

  /// <summary>
  /// Verifies the signer at index for a file given by two paths and fills result with its details
  /// through the shared info-buffer handover.
  /// </summary>
  private static int VerifyFileSpecific(int index, string first, string second, out NativeResult result)
  {
    NativeBuffer firstBuf = null;
    NativeBuffer secondBuf = null;
    NativeBuffer infoBuf = null;
    result = default(NativeResult);
    result.Succeeded = false;
    result.Handle = IntPtr.Zero;
    try
    {
      firstBuf = new NativeBuffer(first);
      secondBuf = new NativeBuffer(second);
      infoBuf = new NativeBuffer(164);
      Marshal.WriteInt32(infoBuf.GetPointer(), 0);
      // index comes first in the native argument list here, before both paths and the info
      // pointer.
      int err = EUVerifyFileSpecific(index, firstBuf.GetPointer(), secondBuf.GetPointer(), infoBuf.GetPointer());
      if (err != 0) return err;
      result = new NativeResult(infoBuf);
      if (result.Buffer != null)
        infoBuf = null;
      return 0;
    }
    catch (NativeException e)
    {
      return e.GetErrorCode();
    }
    catch
    {
      return 65535;
    }
    finally
    {
      if (firstBuf != null) firstBuf.Dispose();
      if (secondBuf != null) secondBuf.Dispose();
      if (infoBuf != null) ReleaseBufferDefault(infoBuf);
    }
  }

  /// <summary>
  /// Combines the RawSignHash input and output rules with a second signature input pair. text wins
  /// over data, signText wins over signData, and outText wins over outData.
  /// </summary>
  private static int AppendSignHash(string text, byte[] data, string signText, byte[] signData, ref string outText, ref byte[] outData)
  {
    NativeBuffer textBuf = null;
    NativeBuffer dataBuf = null;
    NativeBuffer signTextBuf = null;
    NativeBuffer signDataBuf = null;
    NativeBuffer outTextBuf = null;
    NativeBuffer outDataBuf = null;
    try
    {
      textBuf = new NativeBuffer();
      dataBuf = new NativeBuffer();
      signTextBuf = new NativeBuffer();
      signDataBuf = new NativeBuffer();
      outTextBuf = new NativeBuffer();
      outDataBuf = new NativeBuffer();
      if (text != null)
        textBuf = new NativeBuffer(text);
      else if (data != null)
        dataBuf = new NativeBuffer(data);
      if (signText != null)
        signTextBuf = new NativeBuffer(signText);
      else if (signData != null)
        signDataBuf = new NativeBuffer(signData);
      if (outText != null)
        outTextBuf = new NativeBuffer(false);
      else if (outData != null)
        outDataBuf = new NativeBuffer(true);
      // The two lengths come from dataBuf and signDataBuf, so a text input in either pair sends
      // its placeholder's length.
      int err = EUAppendSignHash(textBuf.GetPointer(), dataBuf.GetPointer(), dataBuf.GetLength(), signTextBuf.GetPointer(), signDataBuf.GetPointer(), signDataBuf.GetLength(), outTextBuf.GetPointer(), outDataBuf.GetPointer(), outDataBuf.GetSizePointer());
      if (err != 0) return err;
      if (outText != null)
        outText = outTextBuf.ReadString();
      else if (outData != null)
        outData = outDataBuf.ReadBytes();
      return 0;
    }
    catch (NativeException e)
    {
      return e.GetErrorCode();
    }
    catch
    {
      return 65535;
    }
    finally
    {
      if (textBuf != null) textBuf.Dispose();
      if (dataBuf != null) dataBuf.Dispose();
      if (signTextBuf != null) signTextBuf.Dispose();
      if (signDataBuf != null) signDataBuf.Dispose();
      if (outTextBuf != null) outTextBuf.Dispose();
      if (outDataBuf != null) outDataBuf.Dispose();
    }
  }

  /// <summary>
  /// Verifies the signer at index over hash input. Unlike VerifyDataSpecific, text has its own
  /// pointer here, so four input buffers are kept.
  /// </summary>
  private static int VerifyHashSpecific(string text, byte[] data, int index, string signText, byte[] signData, out NativeResult result)
  {
    NativeBuffer textBuf = null;
    NativeBuffer dataBuf = null;
    NativeBuffer signTextBuf = null;
    NativeBuffer signDataBuf = null;
    NativeBuffer infoBuf = null;
    result = default(NativeResult);
    result.Succeeded = false;
    result.Handle = IntPtr.Zero;
    try
    {
      textBuf = new NativeBuffer();
      dataBuf = new NativeBuffer();
      signTextBuf = new NativeBuffer();
      signDataBuf = new NativeBuffer();
      infoBuf = new NativeBuffer(164);
      Marshal.WriteInt32(infoBuf.GetPointer(), 0);
      if (text != null)
        textBuf = new NativeBuffer(text);
      else if (data != null)
        dataBuf = new NativeBuffer(data);
      if (signText != null)
        signTextBuf = new NativeBuffer(signText);
      else if (signData != null)
        signDataBuf = new NativeBuffer(signData);
      // The argument order is hash pointers and length, then index, then the signature pointers
      // and length, then the info pointer.
      int err = EUVerifyHashSpecific(textBuf.GetPointer(), dataBuf.GetPointer(), dataBuf.GetLength(), index, signTextBuf.GetPointer(), signDataBuf.GetPointer(), signDataBuf.GetLength(), infoBuf.GetPointer());
      if (err != 0) return err;
      result = new NativeResult(infoBuf);
      if (result.Buffer != null)
        infoBuf = null;
      return 0;
    }
    catch (NativeException e)
    {
      return e.GetErrorCode();
    }
    catch
    {
      return 65535;
    }
    finally
    {
      if (textBuf != null) textBuf.Dispose();
      if (dataBuf != null) dataBuf.Dispose();
      if (signTextBuf != null) signTextBuf.Dispose();
      if (signDataBuf != null) signDataBuf.Dispose();
      if (infoBuf != null) ReleaseBufferDefault(infoBuf);
    }
  }

  /// <summary>
  /// Creates a signature with no signers. Optional bytes are sent when given, or the empty buffer's
  /// pointer and length otherwise. Output follows the same outText/outData request rule.
  /// </summary>
  private static int CreateEmptySign(byte[] data, ref string outText, ref byte[] outData)
  {
    NativeBuffer dataBuf = null;
    NativeBuffer outTextBuf = null;
    NativeBuffer outDataBuf = null;
    try
    {
      // If data is null, the native call receives the placeholder's pointer and length.
      dataBuf = new NativeBuffer();
      if (data != null)
        dataBuf = new NativeBuffer(data);
      outTextBuf = new NativeBuffer();
      outDataBuf = new NativeBuffer();
      if (outText != null)
        outTextBuf = new NativeBuffer(false);
      else if (outData != null)
        outDataBuf = new NativeBuffer(true);
      // The size pointer is sent only for the byte output, as in the other methods with a choice
      // of output form.
      int err = EUCreateEmptySign(dataBuf.GetPointer(), dataBuf.GetLength(), outTextBuf.GetPointer(), outDataBuf.GetPointer(), outDataBuf.GetSizePointer());
      if (err != 0) return err;
      if (outText != null)
        outText = outTextBuf.ReadString();
      else if (outData != null)
        outData = outDataBuf.ReadBytes();
      return 0;
    }
    catch (NativeException e)
    {
      return e.GetErrorCode();
    }
    catch
    {
      return 65535;
    }
    finally
    {
      if (dataBuf != null) dataBuf.Dispose();
      if (outTextBuf != null) outTextBuf.Dispose();
      if (outDataBuf != null) outDataBuf.Dispose();
    }
  }

  /// <summary>
  /// Begins creating a signer from a certificate and a hash. The signer and the bytes its signature
  /// must cover are always returned as bytes, and both out arrays stay null on failure.
  /// </summary>
  private static int CreateSignerBegin(byte[] certificate, byte[] hash, out byte[] signer, out byte[] toSign)
  {
    NativeBuffer certificateBuf = null;
    NativeBuffer hashBuf = null;
    NativeBuffer signerBuf = null;
    NativeBuffer toSignBuf = null;
    signer = null;
    toSign = null;
    try
    {
      // Both inputs are wrapped directly without a null check, and each output buffer is created
      // in byte mode with its own size pointer.
      certificateBuf = new NativeBuffer(certificate);
      hashBuf = new NativeBuffer(hash);
      signerBuf = new NativeBuffer(true);
      toSignBuf = new NativeBuffer(true);
      int err = EUCreateSignerBegin(certificateBuf.GetPointer(), certificateBuf.GetLength(), hashBuf.GetPointer(), hashBuf.GetLength(), signerBuf.GetPointer(), signerBuf.GetSizePointer(), toSignBuf.GetPointer(), toSignBuf.GetSizePointer());
      if (err != 0) return err;
      // Both outputs are read only after a zero status. signer is read before toSign, and both
      // stay null if either step fails.
      signer = signerBuf.ReadBytes();
      toSign = toSignBuf.ReadBytes();
      return 0;
    }
    catch (NativeException e)
    {
      return e.GetErrorCode();
    }
    catch
    {
      return 65535;
    }
    finally
    {
      if (certificateBuf != null) certificateBuf.Dispose();
      if (hashBuf != null) hashBuf.Dispose();
      if (signerBuf != null) signerBuf.Dispose();
      if (toSignBuf != null) toSignBuf.Dispose();
    }
  }

  /// <summary>
  /// Like CreateSignerBegin, but with two extra switches, each passed as 1 or 0.
  /// </summary>
  private static int CreateSignerBeginEx(byte[] certificate, byte[] input, bool hashGiven, bool addCertificate, out byte[] signer, out byte[] toSign)
  {
    NativeBuffer certificateBuf = null;
    NativeBuffer inputBuf = null;
    NativeBuffer signerBuf = null;
    NativeBuffer toSignBuf = null;
    signer = null;
    toSign = null;
    try
    {
      certificateBuf = new NativeBuffer(certificate);
      inputBuf = new NativeBuffer(input);
      signerBuf = new NativeBuffer(true);
      toSignBuf = new NativeBuffer(true);
      // The two bools go to the native call as 1 or 0, after the input pointer and length and
      // before the output pointers.
      int err = EUCreateSignerBeginEx(certificateBuf.GetPointer(), certificateBuf.GetLength(), inputBuf.GetPointer(), inputBuf.GetLength(), hashGiven ? 1 : 0, addCertificate ? 1 : 0, signerBuf.GetPointer(), signerBuf.GetSizePointer(), toSignBuf.GetPointer(), toSignBuf.GetSizePointer());
      if (err != 0) return err;
      signer = signerBuf.ReadBytes();
      toSign = toSignBuf.ReadBytes();
      return 0;
    }
    catch (NativeException e)
    {
      return e.GetErrorCode();
    }
    catch
    {
      return 65535;
    }
    finally
    {
      if (certificateBuf != null) certificateBuf.Dispose();
      if (inputBuf != null) inputBuf.Dispose();
      if (signerBuf != null) signerBuf.Dispose();
      if (toSignBuf != null) toSignBuf.Dispose();
    }
  }

  /// <summary>
  /// Finishes a signer begun by CreateSignerBegin with its sign value and returns the finished
  /// signer as bytes. output stays null on error.
  /// </summary>
  private static int CreateSignerEnd(byte[] signer, byte[] signValue, out byte[] output)
  {
    NativeBuffer signerBuf = null;
    NativeBuffer signValueBuf = null;
    NativeBuffer outputBuf = null;
    output = null;
    try
    {
      signerBuf = new NativeBuffer(signer);
      signValueBuf = new NativeBuffer(signValue);
      outputBuf = new NativeBuffer(true);
      // The finished signer is always returned as bytes through a byte-mode buffer and its size
      // pointer.
      int err = EUCreateSignerEnd(signerBuf.GetPointer(), signerBuf.GetLength(), signValueBuf.GetPointer(), signValueBuf.GetLength(), outputBuf.GetPointer(), outputBuf.GetSizePointer());
      if (err != 0) return err;
      output = outputBuf.ReadBytes();
      return 0;
    }
    catch (NativeException e)
    {
      return e.GetErrorCode();
    }
    catch
    {
      return 65535;
    }
    finally
    {
      if (signerBuf != null) signerBuf.Dispose();
      if (signValueBuf != null) signValueBuf.Dispose();
      if (outputBuf != null) outputBuf.Dispose();
    }
  }

  /// <summary>
  /// Follows the same input and output rules as RawSignHash: text or data goes in, and the output
  /// comes back in the form the caller chose.
  /// </summary>
  private static int CreateSigner(string text, byte[] data, ref string outText, ref byte[] outData)
  {
    NativeBuffer textBuf = null;
    NativeBuffer dataBuf = null;
    NativeBuffer outTextBuf = null;
    NativeBuffer outDataBuf = null;
    try
    {
      textBuf = new NativeBuffer();
      dataBuf = new NativeBuffer();
      outTextBuf = new NativeBuffer();
      outDataBuf = new NativeBuffer();
      if (text != null)
        textBuf = new NativeBuffer(text);
      else if (data != null)
        dataBuf = new NativeBuffer(data);
      if (outText != null)
        outTextBuf = new NativeBuffer(false);
      else if (outData != null)
        outDataBuf = new NativeBuffer(true);
      int err = EUCreateSigner(textBuf.GetPointer(), dataBuf.GetPointer(), dataBuf.GetLength(), outTextBuf.GetPointer(), outDataBuf.GetPointer(), outDataBuf.GetSizePointer());
      if (err != 0) return err;
      if (outText != null)
        outText = outTextBuf.ReadString();
      else if (outData != null)
        outData = outDataBuf.ReadBytes();
      return 0;
    }
    catch (NativeException e)
    {
      return e.GetErrorCode();
    }
    catch
    {
      return 65535;
    }
    finally
    {
      if (textBuf != null) textBuf.Dispose();
      if (dataBuf != null) dataBuf.Dispose();
      if (outTextBuf != null) outTextBuf.Dispose();
      if (outDataBuf != null) outDataBuf.Dispose();
    }
  }

  /// <summary>
  /// Works like CreateSigner, with a bool sent as 1 or 0 and an int code forwarded unchanged after
  /// the input length.
  /// </summary>
  private static int CreateSignerEx(string text, byte[] data, bool flag, int code, ref string outText, ref byte[] outData)
  {
    NativeBuffer textBuf = null;
    NativeBuffer dataBuf = null;
    NativeBuffer outTextBuf = null;
    NativeBuffer outDataBuf = null;
    try
    {
      textBuf = new NativeBuffer();
      dataBuf = new NativeBuffer();
      outTextBuf = new NativeBuffer();
      outDataBuf = new NativeBuffer();
      if (text != null)
        textBuf = new NativeBuffer(text);
      else if (data != null)
        dataBuf = new NativeBuffer(data);
      if (outText != null)
        outTextBuf = new NativeBuffer(false);
      else if (outData != null)
        outDataBuf = new NativeBuffer(true);
      int err = EUCreateSignerEx(textBuf.GetPointer(), dataBuf.GetPointer(), dataBuf.GetLength(), flag ? 1 : 0, code, outTextBuf.GetPointer(), outDataBuf.GetPointer(), outDataBuf.GetSizePointer());
      if (err != 0) return err;
      if (outText != null)
        outText = outTextBuf.ReadString();
      else if (outData != null)
        outData = outDataBuf.ReadBytes();
      return 0;
    }
    catch (NativeException e)
    {
      return e.GetErrorCode();
    }
    catch
    {
      return 65535;
    }
    finally
    {
      if (textBuf != null) textBuf.Dispose();
      if (dataBuf != null) dataBuf.Dispose();
      if (outTextBuf != null) outTextBuf.Dispose();
      if (outDataBuf != null) outDataBuf.Dispose();
    }
  }

  /// <summary>
  /// Takes three inputs: main text or data, optional extra bytes, and a signature as signText or
  /// signData. The output is returned in the requested form.
  /// </summary>
  private static int AppendSigner(string text, byte[] data, byte[] extra, string signText, byte[] signData, ref string outText, ref byte[] outData)
  {
    NativeBuffer textBuf = null;
    NativeBuffer dataBuf = null;
    NativeBuffer extraBuf = null;
    NativeBuffer signTextBuf = null;
    NativeBuffer signDataBuf = null;
    NativeBuffer outTextBuf = null;
    NativeBuffer outDataBuf = null;
    try
    {
      textBuf = new NativeBuffer();
      dataBuf = new NativeBuffer();
      extraBuf = new NativeBuffer();
      signTextBuf = new NativeBuffer();
      signDataBuf = new NativeBuffer();
      outTextBuf = new NativeBuffer();
      outDataBuf = new NativeBuffer();
      if (text != null)
        textBuf = new NativeBuffer(text);
      else if (data != null)
        dataBuf = new NativeBuffer(data);
      // extra has no text alternative; when it is null, the placeholder's pointer and length are
      // sent.
      if (extra != null)
        extraBuf = new NativeBuffer(extra);
      if (signText != null)
        signTextBuf = new NativeBuffer(signText);
      else if (signData != null)
        signDataBuf = new NativeBuffer(signData);
      if (outText != null)
        outTextBuf = new NativeBuffer(false);
      else if (outData != null)
        outDataBuf = new NativeBuffer(true);
      // All three lengths come from the byte buffers, so a text input in either pair sends its
      // placeholder's length.
      int err = EUAppendSigner(textBuf.GetPointer(), dataBuf.GetPointer(), dataBuf.GetLength(), extraBuf.GetPointer(), extraBuf.GetLength(), signTextBuf.GetPointer(), signDataBuf.GetPointer(), signDataBuf.GetLength(), outTextBuf.GetPointer(), outDataBuf.GetPointer(), outDataBuf.GetSizePointer());
      if (err != 0) return err;
      if (outText != null)
        outText = outTextBuf.ReadString();
      else if (outData != null)
        outData = outDataBuf.ReadBytes();
      return 0;
    }
    catch (NativeException e)
    {
      return e.GetErrorCode();
    }
    catch
    {
      return 65535;
    }
    finally
    {
      // All seven buffers are disposed, including placeholders that were never replaced.
      if (textBuf != null) textBuf.Dispose();
      if (dataBuf != null) dataBuf.Dispose();
      if (extraBuf != null) extraBuf.Dispose();
      if (signTextBuf != null) signTextBuf.Dispose();
      if (signDataBuf != null) signDataBuf.Dispose();
      if (outTextBuf != null) outTextBuf.Dispose();
      if (outDataBuf != null) outDataBuf.Dispose();
    }
  }

  /// <summary>
  /// Works like AppendSigner without the signature pair: text or data plus optional extra bytes go
  /// in, and the output comes back in the requested form.
  /// </summary>
  private static int AppendValidationDataToSigner(string text, byte[] data, byte[] extra, ref string outText, ref byte[] outData)
  {
    NativeBuffer textBuf = null;
    NativeBuffer dataBuf = null;
    NativeBuffer extraBuf = null;
    NativeBuffer outTextBuf = null;
    NativeBuffer outDataBuf = null;
    try
    {
      textBuf = new NativeBuffer();
      dataBuf = new NativeBuffer();
      extraBuf = new NativeBuffer();
      outTextBuf = new NativeBuffer();
      outDataBuf = new NativeBuffer();
      if (text != null)
        textBuf = new NativeBuffer(text);
      else if (data != null)
        dataBuf = new NativeBuffer(data);
      if (extra != null)
        extraBuf = new NativeBuffer(extra);
      if (outText != null)
        outTextBuf = new NativeBuffer(false);
      else if (outData != null)
        outDataBuf = new NativeBuffer(true);
      // The extra pointer and length follow the main input, and the output pointers come last, as
      // in AppendSigner.
      int err = EUAppendValidationDataToSigner(textBuf.GetPointer(), dataBuf.GetPointer(), dataBuf.GetLength(), extraBuf.GetPointer(), extraBuf.GetLength(), outTextBuf.GetPointer(), outDataBuf.GetPointer(), outDataBuf.GetSizePointer());
      if (err != 0) return err;
      if (outText != null)
        outText = outTextBuf.ReadString();
      else if (outData != null)
        outData = outDataBuf.ReadBytes();
      return 0;
    }
    catch (NativeException e)
    {
      return e.GetErrorCode();
    }
    catch
    {
      return 65535;
    }
    finally
    {
      if (textBuf != null) textBuf.Dispose();
      if (dataBuf != null) dataBuf.Dispose();
      if (extraBuf != null) extraBuf.Dispose();
      if (outTextBuf != null) outTextBuf.Dispose();
      if (outDataBuf != null) outDataBuf.Dispose();
    }
  }
  #endregion
}
