/*
 * Wraps native signing, verification and signature-container calls in private static methods that
 * each return an integer code, with 0 for success. Each method wraps its managed inputs in
 * NativeBuffer objects and passes their pointers and sizes to the matching EU-prefixed native
 * function. Output buffers are turned back into strings or byte arrays only when that call returns
 * 0, and the buffers are disposed in a finally block. A NativeException becomes its own error
 * code, and any other exception caught in the try block becomes 65535. The context-based streaming
 * calls carry native state in an IntPtr handle that a Begin or first Continue call produces and
 * later Continue or End calls consume.
 */
using System;
using System.Runtime.InteropServices;

public sealed partial class NativeInterop
{
	/// <summary>
	/// Which arguments are non-null picks the input (text or data) and the output form (text or
	/// bytes). index and the optional extra bytes go straight to the native call. Example: text "x"
	/// with data also set sends only the text, and outText = "" with outData also set asks for text
	/// output only.
	/// </summary>
	private static int AppendValidationDataToSignerEx(string text, byte[] data, byte[] extra, int index, ref string outText, ref byte[] outData)
	{
		NativeBuffer textBuffer = null;
		NativeBuffer dataBuffer = null;
		NativeBuffer extraBuffer = null;
		NativeBuffer outTextBuffer = null;
		NativeBuffer outDataBuffer = null;
		try
		{
			// Each buffer starts as an empty NativeBuffer so the native call below can always read
			// a pointer and a size from every argument, whether or not that input or output is
			// wanted.
			textBuffer = new NativeBuffer();
			dataBuffer = new NativeBuffer();
			extraBuffer = new NativeBuffer();
			outTextBuffer = new NativeBuffer();
			outDataBuffer = new NativeBuffer();
			// text wins over data. When both are given, data is never passed to the native call.
			if (text != null)
			{
				textBuffer = new NativeBuffer(text);
			}
			else if (data != null)
			{
				dataBuffer = new NativeBuffer(data);
			}
			if (extra != null)
			{
				extraBuffer = new NativeBuffer(extra);
			}
			// A non-null ref argument only requests that output form, and its current value is
			// never read. Text output takes priority, so passing both fills only outText. The
			// byte-output buffer is the one whose size pointer goes to the native call.
			if (outText != null)
			{
				outTextBuffer = new NativeBuffer(false);
			}
			else if (outData != null)
			{
				outDataBuffer = new NativeBuffer(true);
			}
			// All buffers are passed whether or not they were filled. Unused text or byte slots
			// carry the empty placeholders' pointers and sizes.
			int err = EUAppendValidationDataToSignerEx(textBuffer.GetPointer(), dataBuffer.GetPointer(), dataBuffer.GetSize(), extraBuffer.GetPointer(), extraBuffer.GetSize(), index, outTextBuffer.GetPointer(), outDataBuffer.GetPointer(), outDataBuffer.GetSizePointer());
			if (err != 0)
			{
				return err;
			}
			// Conversion happens only after a zero result, so a failed call leaves outText and
			// outData exactly as the caller passed them.
			if (outText != null)
			{
				outText = outTextBuffer.ToText();
			}
			else if (outData != null)
			{
				outData = outDataBuffer.ToBytes();
			}
		}
		catch (NativeException ex)
		{
			// Errors raised while building or reading buffers arrive as NativeException, and its
			// code is returned in place of a native result.
			return ex.GetErrorCode();
		}
		catch (Exception)
		{
			// Any other exception from the try block is reported as the fixed code 65535, so
			// callers receive an integer rather than that exception.
			return 65535;
		}
		finally
		{
			// Disposal runs on every path, including the early error returns. Each buffer is
			// checked for null because an exception can occur before later buffers are assigned.
			if (textBuffer != null)
			{
				textBuffer.Dispose();
			}
			if (dataBuffer != null)
			{
				dataBuffer.Dispose();
			}
			if (extraBuffer != null)
			{
				extraBuffer.Dispose();
			}
			if (outTextBuffer != null)
			{
				outTextBuffer.Dispose();
			}
			if (outDataBuffer != null)
			{
				outDataBuffer.Dispose();
			}
		}
		return 0;
	}

	/// <summary>
	/// Uses the same text-or-data and text-or-bytes selection as AppendValidationDataToSignerEx.
	/// The attribute name and value are wrapped unconditionally, unlike text and data, which are
	/// optional.
	/// </summary>
	private static int AppendSignerUnsignedAttribute(string text, byte[] data, string name, byte[] value, ref string outText, ref byte[] outData)
	{
		NativeBuffer textBuffer = null;
		NativeBuffer dataBuffer = null;
		NativeBuffer nameBuffer = null;
		NativeBuffer valueBuffer = null;
		NativeBuffer outTextBuffer = null;
		NativeBuffer outDataBuffer = null;
		try
		{
			textBuffer = new NativeBuffer();
			dataBuffer = new NativeBuffer();
			// The name is built with the two-argument string constructor and true, a different
			// form from the one-argument constructor used for the text input.
			nameBuffer = new NativeBuffer(name, true);
			valueBuffer = new NativeBuffer(value);
			outTextBuffer = new NativeBuffer();
			outDataBuffer = new NativeBuffer();
			if (text != null)
			{
				textBuffer = new NativeBuffer(text);
			}
			else if (data != null)
			{
				dataBuffer = new NativeBuffer(data);
			}
			if (outText != null)
			{
				outTextBuffer = new NativeBuffer(false);
			}
			else if (outData != null)
			{
				outDataBuffer = new NativeBuffer(true);
			}
			// The attribute name goes in as a pointer only, while the value and the signer input
			// each travel with their own size.
			int err = EUAppendSignerUnsignedAttribute(textBuffer.GetPointer(), dataBuffer.GetPointer(), dataBuffer.GetSize(), nameBuffer.GetPointer(), valueBuffer.GetPointer(), valueBuffer.GetSize(), outTextBuffer.GetPointer(), outDataBuffer.GetPointer(), outDataBuffer.GetSizePointer());
			if (err != 0)
			{
				return err;
			}
			if (outText != null)
			{
				outText = outTextBuffer.ToText();
			}
			else if (outData != null)
			{
				outData = outDataBuffer.ToBytes();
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
			if (nameBuffer != null)
			{
				nameBuffer.Dispose();
			}
			if (valueBuffer != null)
			{
				valueBuffer.Dispose();
			}
			if (outTextBuffer != null)
			{
				outTextBuffer.Dispose();
			}
			if (outDataBuffer != null)
			{
				outDataBuffer.Dispose();
			}
		}
		return 0;
	}

	/// <summary>
	/// Converts a jagged array of byte chunks into native pointer and size arrays and passes them
	/// with mode. It returns two byte results. first and second are set to null up front, so they
	/// stay null on every error path and become arrays only when the native call returns 0.
	/// </summary>
	private static int CreateRevocationInfoAttributes(int mode, byte[][] chunks, out byte[] first, out byte[] second)
	{
		NativeBuffer firstBuffer = null;
		NativeBuffer secondBuffer = null;
		IntPtr pointers = IntPtr.Zero;
		IntPtr sizes = IntPtr.Zero;
		first = null;
		second = null;
		try
		{
			// AllocateArrays fills pointers and sizes through ref. chunks must not be null,
			// because its Length is read both for the native count and for the cleanup in finally.
			NativeBuffer.AllocateArrays(chunks, ref pointers, ref sizes);
			firstBuffer = new NativeBuffer(true);
			secondBuffer = new NativeBuffer(true);
			// chunks.Length is passed as the count that goes with the pointers and sizes arrays.
			// Both outputs use byte-output buffers, so each result comes with its own size
			// pointer.
			int err = EUCreateRevocationInfoAttributes(mode, chunks.Length, pointers, sizes, firstBuffer.GetPointer(), firstBuffer.GetSizePointer(), secondBuffer.GetPointer(), secondBuffer.GetSizePointer());
			if (err != 0)
			{
				return err;
			}
			first = firstBuffer.ToBytes();
			second = secondBuffer.ToBytes();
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
			// Runs before the result buffers are disposed, and also when AllocateArrays itself
			// threw, in which case pointers and sizes may still hold IntPtr.Zero.
			NativeBuffer.FreeArrays(chunks.Length, pointers, sizes);
			if (firstBuffer != null)
			{
				firstBuffer.Dispose();
			}
			if (secondBuffer != null)
			{
				secondBuffer.Dispose();
			}
		}
		return 0;
	}

	/// <summary>
	/// Same marshaling as CreateRevocationInfoAttributes, for CA certificate info attributes, with no mode argument.
	/// </summary>
	private static int CreateCACertificateInfoAttributes(byte[][] chunks, out byte[] first, out byte[] second)
	{
		NativeBuffer firstBuffer = null;
		NativeBuffer secondBuffer = null;
		IntPtr pointers = IntPtr.Zero;
		IntPtr sizes = IntPtr.Zero;
		first = null;
		second = null;
		try
		{
			NativeBuffer.AllocateArrays(chunks, ref pointers, ref sizes);
			firstBuffer = new NativeBuffer(true);
			secondBuffer = new NativeBuffer(true);
			// The chunk count, pointers and sizes come first here because there is no mode
			// argument to lead the list.
			int err = EUCreateCACertificateInfoAttributes(chunks.Length, pointers, sizes, firstBuffer.GetPointer(), firstBuffer.GetSizePointer(), secondBuffer.GetPointer(), secondBuffer.GetSizePointer());
			if (err != 0)
			{
				return err;
			}
			first = firstBuffer.ToBytes();
			second = secondBuffer.ToBytes();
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
			NativeBuffer.FreeArrays(chunks.Length, pointers, sizes);
			if (firstBuffer != null)
			{
				firstBuffer.Dispose();
			}
			if (secondBuffer != null)
			{
				secondBuffer.Dispose();
			}
		}
		return 0;
	}

	/// <summary>
	/// Adds one more piece of text or data to a signing context. handle is passed by reference, and
	/// IntPtr.Zero means there is no context yet. The native call receives the address of a
	/// pointer-sized slot holding the current handle, so it can store a new handle there.
	/// </summary>
	private static int SignDataContinueCtx(ref IntPtr handle, string text, byte[] data)
	{
		NativeBuffer inputBuffer = null;
		NativeBuffer handleBuffer = null;
		try
		{
			inputBuffer = new NativeBuffer();
			// Marshal.SizeOf(IntPtr) sizes the slot to hold a native pointer for the running
			// process, 4 or 8 bytes.
			handleBuffer = new NativeBuffer(Marshal.SizeOf(typeof(IntPtr)));
			if (text != null)
			{
				// Streamed text uses the two-argument constructor with false, unlike the
				// one-argument text constructor used for whole inputs such as the verification
				// start.
				inputBuffer = new NativeBuffer(text, false);
			}
			else if (data != null)
			{
				inputBuffer = new NativeBuffer(data);
			}
			// Seeds the slot with the caller's handle so the native side receives the existing
			// context rather than whatever the slot held.
			Marshal.WriteIntPtr(handleBuffer.GetPointer(), handle);
			int err = EUSignDataContinueCtx(handleBuffer.GetPointer(), inputBuffer.GetPointer(), inputBuffer.GetSize());
			if (err != 0)
			{
				return err;
			}
			// The handle is read back only when it was zero, so later calls keep the caller's
			// handle unchanged. Example: the first call with IntPtr.Zero returns the new handle,
			// and each following call passes it in and gets the same value back. On error a zero
			// handle stays zero.
			if (handle == IntPtr.Zero)
			{
				handle = handleBuffer.ReadPointer();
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
		finally
		{
			if (inputBuffer != null)
			{
				inputBuffer.Dispose();
			}
			if (handleBuffer != null)
			{
				handleBuffer.Dispose();
			}
		}
		return 0;
	}

	/// <summary>
	/// Closes a signing context and collects the result as text if text is non-null, otherwise as
	/// bytes if data is non-null. If both refs are null, no output is converted and only the code
	/// comes back. flag is sent as 1 or 0.
	/// </summary>
	private static int SignDataEndCtx(IntPtr handle, bool flag, ref string text, ref byte[] data)
	{
		NativeBuffer textBuffer = null;
		NativeBuffer dataBuffer = null;
		try
		{
			textBuffer = new NativeBuffer();
			dataBuffer = new NativeBuffer();
			if (text != null)
			{
				textBuffer = new NativeBuffer(false);
			}
			else if (data != null)
			{
				dataBuffer = new NativeBuffer(true);
			}
			// The handle goes in directly rather than through a slot, since this call does not
			// hand a handle back.
			int err = EUSignDataEndCtx(handle, flag ? 1 : 0, textBuffer.GetPointer(), dataBuffer.GetPointer(), dataBuffer.GetSizePointer());
			if (err != 0)
			{
				return err;
			}
			if (text != null)
			{
				text = textBuffer.ToText();
			}
			else if (data != null)
			{
				data = dataBuffer.ToBytes();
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
		}
		return 0;
	}

	/// <summary>
	/// Opens a verification context from signed text or data and returns its handle. handle is
	/// IntPtr.Zero on every failure path, because it is set before the try block and assigned only
	/// after a zero result.
	/// </summary>
	private static int VerifyDataBeginCtx(string text, byte[] data, out IntPtr handle)
	{
		NativeBuffer textBuffer = null;
		NativeBuffer dataBuffer = null;
		NativeBuffer handleBuffer = null;
		handle = IntPtr.Zero;
		try
		{
			textBuffer = new NativeBuffer();
			dataBuffer = new NativeBuffer();
			// Unlike the signing Continue calls, the slot is not seeded. The native call writes
			// the new handle into it, and ReadPointer picks that handle up after success.
			handleBuffer = new NativeBuffer(Marshal.SizeOf(typeof(IntPtr)));
			if (text != null)
			{
				textBuffer = new NativeBuffer(text);
			}
			else if (data != null)
			{
				dataBuffer = new NativeBuffer(data);
			}
			int err = EUVerifyDataBeginCtx(textBuffer.GetPointer(), dataBuffer.GetPointer(), dataBuffer.GetSize(), handleBuffer.GetPointer());
			if (err != 0)
			{
				return err;
			}
			handle = handleBuffer.ReadPointer();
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
			if (handleBuffer != null)
			{
				handleBuffer.Dispose();
			}
		}
		return 0;
	}

	/// <summary>
	/// Feeds more data into an open verification context; text is wrapped without the secret flag,
	/// so its block is not wiped on release.
	/// </summary>
	private static int VerifyDataContinueCtx(IntPtr handle, string text, byte[] data)
	{
		NativeBuffer inputBuffer = null;
		try
		{
			inputBuffer = new NativeBuffer();
			if (text != null)
			{
				inputBuffer = new NativeBuffer(text, false);
			}
			else if (data != null)
			{
				inputBuffer = new NativeBuffer(data);
			}
			// The handle from VerifyDataBeginCtx is used directly. If neither text nor data is
			// given, the empty placeholder's pointer and size are sent.
			int err = EUVerifyDataContinueCtx(handle, inputBuffer.GetPointer(), inputBuffer.GetSize());
			if (err != 0)
			{
				return err;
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
		finally
		{
			if (inputBuffer != null)
			{
				inputBuffer.Dispose();
			}
		}
		return 0;
	}

	/// <summary>
	/// Finishes verification and returns its information as a NativeResult. result is preset to a
	/// failed, handle-less default, so callers see Succeeded false and Handle IntPtr.Zero whenever
	/// a nonzero code is returned.
	/// </summary>
	private static int VerifyDataEndCtx(IntPtr handle, out NativeResult result)
	{
		NativeBuffer infoBuffer = null;
		result = default(NativeResult);
		result.Succeeded = false;
		result.Handle = IntPtr.Zero;
		try
		{
			// A fixed 164-byte block for the native call to fill. Its first 32-bit value is
			// cleared before the call, and the block's contents are read by the NativeResult
			// constructor, not here.
			infoBuffer = new NativeBuffer(164);
			Marshal.WriteInt32(infoBuffer.GetPointer(), 0);
			int err = EUVerifyDataEndCtx(handle, infoBuffer.GetPointer());
			if (err != 0)
			{
				return err;
			}
			// When the new result keeps a reference to the buffer, ownership moves to it. The
			// local is cleared so the finally block does not release memory the result still uses.
			// If the result holds no buffer, or any step fails, ReleaseBufferDefault frees the
			// block instead of Dispose.
			result = new NativeResult(infoBuffer);
			if (result.Buffer != null)
			{
				infoBuffer = null;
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
		finally
		{
			if (infoBuffer != null)
			{
				ReleaseBufferDefault(infoBuffer);
			}
		}
		return 0;
	}

	/// <summary>
	/// Signs a hash with RSA; the input and output selection rules match AppendValidationDataToSignerEx.
	/// </summary>
	private static int SignHashRSA(string text, byte[] data, ref string outText, ref byte[] outData)
	{
		NativeBuffer textBuffer = null;
		NativeBuffer dataBuffer = null;
		NativeBuffer outTextBuffer = null;
		NativeBuffer outDataBuffer = null;
		try
		{
			textBuffer = new NativeBuffer();
			dataBuffer = new NativeBuffer();
			outTextBuffer = new NativeBuffer();
			outDataBuffer = new NativeBuffer();
			if (text != null)
			{
				textBuffer = new NativeBuffer(text);
			}
			else if (data != null)
			{
				dataBuffer = new NativeBuffer(data);
			}
			if (outText != null)
			{
				outTextBuffer = new NativeBuffer(false);
			}
			else if (outData != null)
			{
				outDataBuffer = new NativeBuffer(true);
			}
			// The hash goes in as text or bytes, and the signature comes back only in the form
			// whose ref argument is non-null.
			int err = EUSignHashRSA(textBuffer.GetPointer(), dataBuffer.GetPointer(), dataBuffer.GetSize(), outTextBuffer.GetPointer(), outDataBuffer.GetPointer(), outDataBuffer.GetSizePointer());
			if (err != 0)
			{
				return err;
			}
			if (outText != null)
			{
				outText = outTextBuffer.ToText();
			}
			else if (outData != null)
			{
				outData = outDataBuffer.ToBytes();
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
			if (outTextBuffer != null)
			{
				outTextBuffer.Dispose();
			}
			if (outDataBuffer != null)
			{
				outDataBuffer.Dispose();
			}
		}
		return 0;
	}

	/// <summary>
	/// One-shot RSA signing of text or data. Unlike the hash variant, text and data share one input
	/// buffer, so the native call takes a single pointer and size. first and second become 1 or 0.
	/// </summary>
	private static int SignDataRSA(string text, byte[] data, bool first, bool second, ref string outText, ref byte[] outData)
	{
		NativeBuffer inputBuffer = null;
		NativeBuffer outTextBuffer = null;
		NativeBuffer outDataBuffer = null;
		try
		{
			inputBuffer = new NativeBuffer();
			outTextBuffer = new NativeBuffer();
			outDataBuffer = new NativeBuffer();
			if (text != null)
			{
				inputBuffer = new NativeBuffer(text, false);
			}
			else if (data != null)
			{
				inputBuffer = new NativeBuffer(data);
			}
			if (outText != null)
			{
				outTextBuffer = new NativeBuffer(false);
			}
			else if (outData != null)
			{
				outDataBuffer = new NativeBuffer(true);
			}
			int err = EUSignDataRSA(inputBuffer.GetPointer(), inputBuffer.GetSize(), first ? 1 : 0, second ? 1 : 0, outTextBuffer.GetPointer(), outDataBuffer.GetPointer(), outDataBuffer.GetSizePointer());
			if (err != 0)
			{
				return err;
			}
			if (outText != null)
			{
				outText = outTextBuffer.ToText();
			}
			else if (outData != null)
			{
				outData = outDataBuffer.ToBytes();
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
		finally
		{
			if (inputBuffer != null)
			{
				inputBuffer.Dispose();
			}
			if (outTextBuffer != null)
			{
				outTextBuffer.Dispose();
			}
			if (outDataBuffer != null)
			{
				outDataBuffer.Dispose();
			}
		}
		return 0;
	}

	/// <summary>
	/// No handle is passed, so this call and SignDataRSAEnd are linked only through the native
	/// side. Each call sends one piece of text or data and returns just the code.
	/// </summary>
	private static int SignDataRSAContinue(string text, byte[] data)
	{
		NativeBuffer inputBuffer = null;
		try
		{
			inputBuffer = new NativeBuffer();
			if (text != null)
			{
				inputBuffer = new NativeBuffer(text, false);
			}
			else if (data != null)
			{
				inputBuffer = new NativeBuffer(data);
			}
			int err = EUSignDataRSAContinue(inputBuffer.GetPointer(), inputBuffer.GetSize());
			if (err != 0)
			{
				return err;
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
		finally
		{
			if (inputBuffer != null)
			{
				inputBuffer.Dispose();
			}
		}
		return 0;
	}

	/// <summary>
	/// Ends the non-context RSA signing stream started through SignDataRSAContinue. The flag is
	/// passed to the native call as 1 or 0.
	/// </summary>
	private static int SignDataRSAEnd(bool flag, ref string text, ref byte[] data)
	{
		NativeBuffer textBuffer = null;
		NativeBuffer dataBuffer = null;
		try
		{
			textBuffer = new NativeBuffer();
			dataBuffer = new NativeBuffer();
			if (text != null)
			{
				textBuffer = new NativeBuffer(false);
			}
			else if (data != null)
			{
				dataBuffer = new NativeBuffer(true);
			}
			// If both text and data are null, the call still runs with the empty placeholders, and
			// only the code comes back.
			int err = EUSignDataRSAEnd(flag ? 1 : 0, textBuffer.GetPointer(), dataBuffer.GetPointer(), dataBuffer.GetSizePointer());
			if (err != 0)
			{
				return err;
			}
			if (text != null)
			{
				text = textBuffer.ToText();
			}
			else if (data != null)
			{
				data = dataBuffer.ToBytes();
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
		}
		return 0;
	}

	/// <summary>
	/// Works the same way as SignDataContinueCtx but for the RSA signing context: a zero handle is
	/// created and returned, and a nonzero one is reused.
	/// </summary>
	private static int SignDataRSAContinueCtx(ref IntPtr handle, string text, byte[] data)
	{
		NativeBuffer inputBuffer = null;
		NativeBuffer handleBuffer = null;
		try
		{
			inputBuffer = new NativeBuffer();
			handleBuffer = new NativeBuffer(Marshal.SizeOf(typeof(IntPtr)));
			if (text != null)
			{
				inputBuffer = new NativeBuffer(text, false);
			}
			else if (data != null)
			{
				inputBuffer = new NativeBuffer(data);
			}
			// Example: the first call with IntPtr.Zero writes Zero into the slot, and the native
			// side replaces it with a new handle, which is then read back. Later calls copy that
			// handle in, and the read-back is skipped.
			Marshal.WriteIntPtr(handleBuffer.GetPointer(), handle);
			int err = EUSignDataRSAContinueCtx(handleBuffer.GetPointer(), inputBuffer.GetPointer(), inputBuffer.GetSize());
			if (err != 0)
			{
				return err;
			}
			if (handle == IntPtr.Zero)
			{
				handle = handleBuffer.ReadPointer();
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
		finally
		{
			if (inputBuffer != null)
			{
				inputBuffer.Dispose();
			}
			if (handleBuffer != null)
			{
				handleBuffer.Dispose();
			}
		}
		return 0;
	}

	/// <summary>
	/// RSA counterpart of SignDataEndCtx. The handle from SignDataRSAContinueCtx is passed
	/// directly, and the same text-before-bytes output rule applies.
	/// </summary>
	private static int SignDataRSAEndCtx(IntPtr handle, bool flag, ref string text, ref byte[] data)
	{
		NativeBuffer textBuffer = null;
		NativeBuffer dataBuffer = null;
		try
		{
			textBuffer = new NativeBuffer();
			dataBuffer = new NativeBuffer();
			if (text != null)
			{
				textBuffer = new NativeBuffer(false);
			}
			else if (data != null)
			{
				dataBuffer = new NativeBuffer(true);
			}
			int err = EUSignDataRSAEndCtx(handle, flag ? 1 : 0, textBuffer.GetPointer(), dataBuffer.GetPointer(), dataBuffer.GetSizePointer());
			if (err != 0)
			{
				return err;
			}
			if (text != null)
			{
				text = textBuffer.ToText();
			}
			else if (data != null)
			{
				data = dataBuffer.ToBytes();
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
		}
		return 0;
	}

	/// <summary>
	/// Both file names are always wrapped, and no output buffer is involved, so only the native
	/// code is returned.
	/// </summary>
	private static int SignFileRSA(string fileName, string outFileName, bool flag)
	{
		NativeBuffer fileNameBuffer = null;
		NativeBuffer outFileNameBuffer = null;
		try
		{
			fileNameBuffer = new NativeBuffer(fileName);
			outFileNameBuffer = new NativeBuffer(outFileName);
			int err = EUSignFileRSA(fileNameBuffer.GetPointer(), outFileNameBuffer.GetPointer(), flag ? 1 : 0);
			if (err != 0)
			{
				return err;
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
		finally
		{
			if (fileNameBuffer != null)
			{
				fileNameBuffer.Dispose();
			}
			if (outFileNameBuffer != null)
			{
				outFileNameBuffer.Dispose();
			}
		}
		return 0;
	}

	/// <summary>
	/// Asks the native side whether a signature uses the old format. value is false unless the
	/// native call returns 0. The flag slot is cleared first, so a slot the native call leaves
	/// untouched still reads false.
	/// </summary>
	private static int IsOldFormatSign(string text, byte[] data, out bool value)
	{
		NativeBuffer textBuffer = null;
		NativeBuffer dataBuffer = null;
		NativeBuffer flagBuffer = null;
		value = false;
		try
		{
			textBuffer = new NativeBuffer();
			dataBuffer = new NativeBuffer();
			// DwordSize sizes the slot for one 32-bit value, matching the WriteInt32 and ReadBool
			// calls on it.
			flagBuffer = new NativeBuffer(NativeBuffer.DwordSize);
			if (text != null)
			{
				textBuffer = new NativeBuffer(text);
			}
			else if (data != null)
			{
				dataBuffer = new NativeBuffer(data);
			}
			Marshal.WriteInt32(flagBuffer.GetPointer(), 0);
			int err = EUIsOldFormatSign(textBuffer.GetPointer(), dataBuffer.GetPointer(), dataBuffer.GetSize(), flagBuffer.GetPointer());
			if (err != 0)
			{
				return err;
			}
			value = flagBuffer.ReadBool();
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
			if (flagBuffer != null)
			{
				flagBuffer.Dispose();
			}
		}
		return 0;
	}

	/// <summary>
	/// File version of IsOldFormatSign; value is false unless the call succeeds.
	/// </summary>
	private static int IsOldFormatSignFile(string fileName, out bool value)
	{
		NativeBuffer fileNameBuffer = null;
		NativeBuffer flagBuffer = null;
		value = false;
		try
		{
			fileNameBuffer = new NativeBuffer(fileName);
			flagBuffer = new NativeBuffer(NativeBuffer.DwordSize);
			// Cleared before the call, as in IsOldFormatSign, so the read after success starts
			// from false.
			Marshal.WriteInt32(flagBuffer.GetPointer(), 0);
			int err = EUIsOldFormatSignFile(fileNameBuffer.GetPointer(), flagBuffer.GetPointer());
			if (err != 0)
			{
				return err;
			}
			value = flagBuffer.ReadBool();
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
			if (fileNameBuffer != null)
			{
				fileNameBuffer.Dispose();
			}
			if (flagBuffer != null)
			{
				flagBuffer.Dispose();
			}
		}
		return 0;
	}

	/// <summary>
	/// Context-bound call. data is always wrapped because there is no text alternative, and output
	/// stays null unless the native call returns 0.
	/// </summary>
	private static int CtxGetSignValue(IntPtr context, int mode, byte[] data, out byte[] output)
	{
		NativeBuffer inputBuffer = null;
		NativeBuffer outputBuffer = null;
		output = null;
		try
		{
			inputBuffer = new NativeBuffer(data);
			// The output buffer is built with the context, unlike the methods without a context,
			// which use the one-argument byte-output form.
			outputBuffer = new NativeBuffer(true, context);
			int err = EUCtxGetSignValue(context, mode, inputBuffer.GetPointer(), inputBuffer.GetSize(), outputBuffer.GetPointer(), outputBuffer.GetSizePointer());
			if (err != 0)
			{
				return err;
			}
			output = outputBuffer.ToBytes();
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
			if (inputBuffer != null)
			{
				inputBuffer.Dispose();
			}
			if (outputBuffer != null)
			{
				outputBuffer.Dispose();
			}
		}
		return 0;
	}

	/// <summary>
	/// The hash arrives as a native pointer and is passed through untouched, so no input buffer is
	/// created or disposed. Only the output is marshaled.
	/// </summary>
	private static int CtxSignHash(IntPtr context, int mode, IntPtr hash, bool flag, out byte[] output)
	{
		NativeBuffer outputBuffer = null;
		output = null;
		try
		{
			outputBuffer = new NativeBuffer(true, context);
			int err = EUCtxSignHash(context, mode, hash, flag ? 1 : 0, outputBuffer.GetPointer(), outputBuffer.GetSizePointer());
			if (err != 0)
			{
				return err;
			}
			output = outputBuffer.ToBytes();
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
			if (outputBuffer != null)
			{
				outputBuffer.Dispose();
			}
		}
		return 0;
	}

	/// <summary>
	/// Signs a precomputed hash value. When text is given it is decoded by Base64Decode and replaces
	/// any data argument, so text takes priority over data.
	/// </summary>
	private static int CtxSignHashValue(IntPtr context, int mode, string text, byte[] data, bool flag, out byte[] output)
	{
		NativeBuffer inputBuffer = null;
		NativeBuffer outputBuffer = null;
		output = null;
		try
		{
			int err;
			if (text != null)
			{
				// A decoding failure returns Base64Decode's own code before any native buffer is
				// created, so the finally block only has nulls to skip.
				err = Base64Decode(text, out data);
				if (err != 0)
				{
					return err;
				}
			}
			// data here is whatever Base64Decode produced, or the caller's data when text was
			// null.
			inputBuffer = new NativeBuffer(data);
			outputBuffer = new NativeBuffer(true, context);
			// flag is sent as 1 or 0, between the input size and the output pointer.
			err = EUCtxSignHashValue(context, mode, inputBuffer.GetPointer(), inputBuffer.GetSize(), flag ? 1 : 0, outputBuffer.GetPointer(), outputBuffer.GetSizePointer());
			if (err != 0)
			{
				return err;
			}
			output = outputBuffer.ToBytes();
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
			if (inputBuffer != null)
			{
				inputBuffer.Dispose();
			}
			if (outputBuffer != null)
			{
				outputBuffer.Dispose();
			}
		}
		return 0;
	}

	/// <summary>
	/// Signs text or data under the context. Text is wrapped as-is rather than Base64-decoded as in
	/// the hash methods, and first and second go across as 1 or 0.
	/// </summary>
	private static int CtxSignData(IntPtr context, int mode, string text, byte[] data, bool first, bool second, out byte[] output)
	{
		NativeBuffer inputBuffer = null;
		NativeBuffer outputBuffer = null;
		output = null;
		try
		{
			inputBuffer = new NativeBuffer();
			if (text != null)
			{
				inputBuffer = new NativeBuffer(text, false);
			}
			else if (data != null)
			{
				inputBuffer = new NativeBuffer(data);
			}
			outputBuffer = new NativeBuffer(true, context);
			int err = EUCtxSignData(context, mode, inputBuffer.GetPointer(), inputBuffer.GetSize(), first ? 1 : 0, second ? 1 : 0, outputBuffer.GetPointer(), outputBuffer.GetSizePointer());
			if (err != 0)
			{
				return err;
			}
			output = outputBuffer.ToBytes();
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
			if (inputBuffer != null)
			{
				inputBuffer.Dispose();
			}
			if (outputBuffer != null)
			{
				outputBuffer.Dispose();
			}
		}
		return 0;
	}

	/// <summary>
	/// File form of CtxSignData, with the same context, mode and two flags. Input and output are
	/// named by path, and no bytes are returned.
	/// </summary>
	private static int CtxSignFile(IntPtr context, int mode, string fileName, bool first, bool second, string outFileName)
	{
		NativeBuffer fileNameBuffer = null;
		NativeBuffer outFileNameBuffer = null;
		try
		{
			fileNameBuffer = new NativeBuffer(fileName);
			outFileNameBuffer = new NativeBuffer(outFileName);
			int err = EUCtxSignFile(context, mode, fileNameBuffer.GetPointer(), first ? 1 : 0, second ? 1 : 0, outFileNameBuffer.GetPointer());
			if (err != 0)
			{
				return err;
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
		finally
		{
			if (fileNameBuffer != null)
			{
				fileNameBuffer.Dispose();
			}
			if (outFileNameBuffer != null)
			{
				outFileNameBuffer.Dispose();
			}
		}
		return 0;
	}

	/// <summary>
	/// Raw-signs a hash; text is decoded into bytes first, and a decoding error returns Base64Decode's
	/// code.
	/// </summary>
	private static int CtxRawSignHash(IntPtr context, string text, byte[] data, out byte[] output)
	{
		NativeBuffer inputBuffer = null;
		NativeBuffer outputBuffer = null;
		output = null;
		try
		{
			// err is declared before the branch because it holds first the decode result and then
			// the native result.
			int err;
			if (text != null)
			{
				err = Base64Decode(text, out data);
				if (err != 0)
				{
					return err;
				}
			}
			inputBuffer = new NativeBuffer(data);
			outputBuffer = new NativeBuffer(true, context);
			// Unlike the other context calls in this group, no mode argument is passed.
			err = EUCtxRawSignHash(context, inputBuffer.GetPointer(), inputBuffer.GetSize(), outputBuffer.GetPointer(), outputBuffer.GetSizePointer());
			if (err != 0)
			{
				return err;
			}
			output = outputBuffer.ToBytes();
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
			if (inputBuffer != null)
			{
				inputBuffer.Dispose();
			}
			if (outputBuffer != null)
			{
				outputBuffer.Dispose();
			}
		}
		return 0;
	}

	/// <summary>
	/// Unlike CtxRawSignHash, text here is wrapped directly rather than decoded, so it is signed as
	/// text. With neither input given, the empty placeholder is sent.
	/// </summary>
	private static int CtxRawSignData(IntPtr context, string text, byte[] data, out byte[] output)
	{
		NativeBuffer inputBuffer = null;
		NativeBuffer outputBuffer = null;
		output = null;
		try
		{
			inputBuffer = new NativeBuffer();
			if (text != null)
			{
				inputBuffer = new NativeBuffer(text, false);
			}
			else if (data != null)
			{
				inputBuffer = new NativeBuffer(data);
			}
			outputBuffer = new NativeBuffer(true, context);
			int err = EUCtxRawSignData(context, inputBuffer.GetPointer(), inputBuffer.GetSize(), outputBuffer.GetPointer(), outputBuffer.GetSizePointer());
			if (err != 0)
			{
				return err;
			}
			output = outputBuffer.ToBytes();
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
			if (inputBuffer != null)
			{
				inputBuffer.Dispose();
			}
			if (outputBuffer != null)
			{
				outputBuffer.Dispose();
			}
		}
		return 0;
	}

	/// <summary>
	/// Asks whether the data is already signed under the context. Text is decoded with Base64Decode
	/// first and takes priority over data.
	/// </summary>
	private static int CtxIsAlreadySigned(IntPtr context, int mode, string text, byte[] data, out bool value)
	{
		NativeBuffer inputBuffer = null;
		NativeBuffer flagBuffer = null;
		value = false;
		try
		{
			int err;
			if (text != null)
			{
				err = Base64Decode(text, out data);
				if (err != 0)
				{
					return err;
				}
			}
			inputBuffer = new NativeBuffer(data);
			flagBuffer = new NativeBuffer(NativeBuffer.DwordSize);
			err = EUCtxIsAlreadySigned(context, mode, inputBuffer.GetPointer(), inputBuffer.GetSize(), flagBuffer.GetPointer());
			if (err != 0)
			{
				return err;
			}
			// ReadBool runs only after a zero result, so value stays false on any failure,
			// including a decoding error.
			value = flagBuffer.ReadBool();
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
			if (inputBuffer != null)
			{
				inputBuffer.Dispose();
			}
			if (flagBuffer != null)
			{
				flagBuffer.Dispose();
			}
		}
		return 0;
	}

	/// <summary>
	/// File form of CtxIsAlreadySigned. The path is always wrapped, and value stays false unless
	/// the call returns 0.
	/// </summary>
	private static int CtxIsFileAlreadySigned(IntPtr context, int mode, string fileName, out bool value)
	{
		NativeBuffer fileNameBuffer = null;
		NativeBuffer flagBuffer = null;
		value = false;
		try
		{
			fileNameBuffer = new NativeBuffer(fileName);
			flagBuffer = new NativeBuffer(NativeBuffer.DwordSize);
			int err = EUCtxIsFileAlreadySigned(context, mode, fileNameBuffer.GetPointer(), flagBuffer.GetPointer());
			if (err != 0)
			{
				return err;
			}
			value = flagBuffer.ReadBool();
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
			if (fileNameBuffer != null)
			{
				fileNameBuffer.Dispose();
			}
			if (flagBuffer != null)
			{
				flagBuffer.Dispose();
			}
		}
		return 0;
	}

	/// <summary>
	/// hash is a native pointer passed through without a buffer. The other input, given as text, is
	/// Base64-decoded into data and takes priority over data. output stays null unless the native
	/// call returns 0.
	/// </summary>
	private static int CtxAppendSignHash(IntPtr context, int mode, IntPtr hash, string text, byte[] data, bool flag, out byte[] output)
	{
		NativeBuffer inputBuffer = null;
		NativeBuffer outputBuffer = null;
		output = null;
		try
		{
			int err;
			if (text != null)
			{
				err = Base64Decode(text, out data);
				if (err != 0)
				{
					return err;
				}
			}
			inputBuffer = new NativeBuffer(data);
			outputBuffer = new NativeBuffer(true, context);
			err = EUCtxAppendSignHash(context, mode, hash, inputBuffer.GetPointer(), inputBuffer.GetSize(), flag ? 1 : 0, outputBuffer.GetPointer(), outputBuffer.GetSizePointer());
			if (err != 0)
			{
				return err;
			}
			output = outputBuffer.ToBytes();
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
			if (inputBuffer != null)
			{
				inputBuffer.Dispose();
			}
			if (outputBuffer != null)
			{
				outputBuffer.Dispose();
			}
		}
		return 0;
	}

	/// <summary>
	/// Each text argument, when non-null, is Base64-decoded and replaces its byte counterpart. The
	/// hash text is decoded first, so an invalid hash text returns before signText is looked at.
	/// </summary>
	private static int CtxAppendSignHashValue(IntPtr context, int mode, string hashText, byte[] hash, string signText, byte[] sign, bool flag, out byte[] output)
	{
		NativeBuffer hashBuffer = null;
		NativeBuffer signBuffer = null;
		NativeBuffer outputBuffer = null;
		output = null;
		try
		{
			int err;
			if (hashText != null)
			{
				err = Base64Decode(hashText, out hash);
				if (err != 0)
				{
					return err;
				}
			}
			if (signText != null)
			{
				err = Base64Decode(signText, out sign);
				if (err != 0)
				{
					return err;
				}
			}
			hashBuffer = new NativeBuffer(hash);
			signBuffer = new NativeBuffer(sign);
			outputBuffer = new NativeBuffer(true, context);
			err = EUCtxAppendSignHashValue(context, mode, hashBuffer.GetPointer(), hashBuffer.GetSize(), signBuffer.GetPointer(), signBuffer.GetSize(), flag ? 1 : 0, outputBuffer.GetPointer(), outputBuffer.GetSizePointer());
			if (err != 0)
			{
				return err;
			}
			output = outputBuffer.ToBytes();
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
			if (hashBuffer != null)
			{
				hashBuffer.Dispose();
			}
			if (signBuffer != null)
			{
				signBuffer.Dispose();
			}
			if (outputBuffer != null)
			{
				outputBuffer.Dispose();
			}
		}
		return 0;
	}

	/// <summary>
	/// Only signText is Base64-decoded. The data to be covered is taken as plain text or bytes,
	/// with text wrapped directly. Example: signText set with sign null uses the decoded bytes,
	/// while signText null uses sign as passed.
	/// </summary>
	private static int CtxAppendSign(IntPtr context, int mode, string text, byte[] data, string signText, byte[] sign, bool flag, out byte[] output)
	{
		NativeBuffer inputBuffer = null;
		NativeBuffer signBuffer = null;
		NativeBuffer outputBuffer = null;
		output = null;
		try
		{
			int err;
			if (signText != null)
			{
				err = Base64Decode(signText, out sign);
				if (err != 0)
				{
					return err;
				}
			}
			inputBuffer = new NativeBuffer();
			signBuffer = new NativeBuffer(sign);
			outputBuffer = new NativeBuffer(true, context);
			if (text != null)
			{
				inputBuffer = new NativeBuffer(text, false);
			}
			else if (data != null)
			{
				inputBuffer = new NativeBuffer(data);
			}
			err = EUCtxAppendSign(context, mode, inputBuffer.GetPointer(), inputBuffer.GetSize(), signBuffer.GetPointer(), signBuffer.GetSize(), flag ? 1 : 0, outputBuffer.GetPointer(), outputBuffer.GetSizePointer());
			if (err != 0)
			{
				return err;
			}
			output = outputBuffer.ToBytes();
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
			if (inputBuffer != null)
			{
				inputBuffer.Dispose();
			}
			if (signBuffer != null)
			{
				signBuffer.Dispose();
			}
			if (outputBuffer != null)
			{
				outputBuffer.Dispose();
			}
		}
		return 0;
	}

	/// <summary>
	/// File form of CtxAppendSign. fileName is optional and falls back to the empty placeholder
	/// when null, while signFileName and outFileName are always wrapped.
	/// </summary>
	private static int CtxAppendSignFile(IntPtr context, int mode, string fileName, string signFileName, bool flag, string outFileName)
	{
		NativeBuffer fileNameBuffer = null;
		NativeBuffer signFileNameBuffer = null;
		NativeBuffer outFileNameBuffer = null;
		try
		{
			fileNameBuffer = new NativeBuffer();
			signFileNameBuffer = new NativeBuffer(signFileName);
			outFileNameBuffer = new NativeBuffer(outFileName);
			if (fileName != null)
			{
				fileNameBuffer = new NativeBuffer(fileName);
			}
			int err = EUCtxAppendSignFile(context, mode, fileNameBuffer.GetPointer(), signFileNameBuffer.GetPointer(), flag ? 1 : 0, outFileNameBuffer.GetPointer());
			if (err != 0)
			{
				return err;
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
		finally
		{
			if (fileNameBuffer != null)
			{
				fileNameBuffer.Dispose();
			}
			if (signFileNameBuffer != null)
			{
				signFileNameBuffer.Dispose();
			}
			if (outFileNameBuffer != null)
			{
				outFileNameBuffer.Dispose();
			}
		}
		return 0;
	}

	/// <summary>
	/// The certificate is wrapped unconditionally. The input text is not Base64-decoded, and text
	/// is still chosen over data.
	/// </summary>
	private static int CtxCreateEmptySign(IntPtr context, int mode, string text, byte[] data, byte[] certificate, out byte[] output)
	{
		NativeBuffer inputBuffer = null;
		NativeBuffer certificateBuffer = null;
		NativeBuffer outputBuffer = null;
		output = null;
		try
		{
			inputBuffer = new NativeBuffer();
			certificateBuffer = new NativeBuffer(certificate);
			outputBuffer = new NativeBuffer(true, context);
			if (text != null)
			{
				inputBuffer = new NativeBuffer(text, false);
			}
			else if (data != null)
			{
				inputBuffer = new NativeBuffer(data);
			}
			int err = EUCtxCreateEmptySign(context, mode, inputBuffer.GetPointer(), inputBuffer.GetSize(), certificateBuffer.GetPointer(), certificateBuffer.GetSize(), outputBuffer.GetPointer(), outputBuffer.GetSizePointer());
			if (err != 0)
			{
				return err;
			}
			output = outputBuffer.ToBytes();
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
			if (inputBuffer != null)
			{
				inputBuffer.Dispose();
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
		return 0;
	}

	/// <summary>
	/// Creates a signer from a hash value, with text decoded first as in CtxSignHashValue.
	/// </summary>
	private static int CtxCreateSigner(IntPtr context, int mode, string text, byte[] data, out byte[] output)
	{
		NativeBuffer inputBuffer = null;
		NativeBuffer outputBuffer = null;
		output = null;
		try
		{
			int err;
			if (text != null)
			{
				err = Base64Decode(text, out data);
				if (err != 0)
				{
					return err;
				}
			}
			// With text null, data is used as passed. The result is the bytes collected in the
			// context-bound output buffer.
			inputBuffer = new NativeBuffer(data);
			outputBuffer = new NativeBuffer(true, context);
			err = EUCtxCreateSigner(context, mode, inputBuffer.GetPointer(), inputBuffer.GetSize(), outputBuffer.GetPointer(), outputBuffer.GetSizePointer());
			if (err != 0)
			{
				return err;
			}
			output = outputBuffer.ToBytes();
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
			if (inputBuffer != null)
			{
				inputBuffer.Dispose();
			}
			if (outputBuffer != null)
			{
				outputBuffer.Dispose();
			}
		}
		return 0;
	}

	/// <summary>
	/// Like CtxCreateSigner, plus a flag and an integer option passed through unchanged.
	/// </summary>
	private static int CtxCreateSignerEx(IntPtr context, int mode, string text, byte[] data, bool flag, int option, out byte[] output)
	{
		NativeBuffer inputBuffer = null;
		NativeBuffer outputBuffer = null;
		output = null;
		try
		{
			int err;
			if (text != null)
			{
				err = Base64Decode(text, out data);
				if (err != 0)
				{
					return err;
				}
			}
			inputBuffer = new NativeBuffer(data);
			outputBuffer = new NativeBuffer(true, context);
			// option is passed through as-is and flag as 1 or 0, placed between the input size and
			// the output pointer.
			err = EUCtxCreateSignerEx(context, mode, inputBuffer.GetPointer(), inputBuffer.GetSize(), flag ? 1 : 0, option, outputBuffer.GetPointer(), outputBuffer.GetSizePointer());
			if (err != 0)
			{
				return err;
			}
			output = outputBuffer.ToBytes();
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
			if (inputBuffer != null)
			{
				inputBuffer.Dispose();
			}
			if (outputBuffer != null)
			{
				outputBuffer.Dispose();
			}
		}
		return 0;
	}
}
