/*
 * Wraps the native library's signing and verification calls for whole data, chunked sessions,
 * files, precomputed hashes and raw signatures, and turns every outcome into an int status instead
 * of an exception. Each method gives every native argument an empty NativeBuffer, replaces it with
 * a filled one only when the matching input is non-null (text before bytes), calls the matching EU
 * function, and reads outputs back only after a zero result. Methods that collect signer details
 * pass a 164-byte info block, wrap it in a NativeResult for the caller, and free it with
 * ReleaseBufferDefault only when that result did not keep it. The status is 0 for success, the
 * library's code on failure, a NativeException's own code, 65535 for any other exception, or 2
 * when a time string does not parse. The chunked methods pass no session handle between them, so
 * only the order of the begin, continue and end calls ties them together.
 */
using System;
using System.Runtime.InteropServices;

public sealed partial class NativeInterop
{
	/// <summary>
	/// Signs one block of data. Which output is filled depends only on which ref argument is
	/// non-null, not on its content: any non-null signText asks for text, otherwise a non-null
	/// signBytes asks for bytes. If both are null, the call still runs but nothing is read back.
	/// </summary>
	private static int SignData(string dataText, byte[] dataBytes, ref string signText, ref byte[] signBytes)
	{
		NativeBuffer dataBuffer = null;
		NativeBuffer signBytesBuffer;
		NativeBuffer signTextBuffer = null;
		signBytesBuffer = null;
		try
		{
			// These placeholders give every native argument a buffer object, so GetPointer,
			// GetLength and GetLengthPointer can be called below even when inputs are null. An
			// input that is present replaces its placeholder.
			dataBuffer = new NativeBuffer();
			signTextBuffer = new NativeBuffer();
			signBytesBuffer = new NativeBuffer();
			// Text wins over bytes: when both dataText and dataBytes are given, dataBytes is
			// ignored.
			if (dataText != null)
			{
				dataBuffer = new NativeBuffer(dataText, false);
			}
			else if (dataBytes != null)
			{
				dataBuffer = new NativeBuffer(dataBytes);
			}
			// The output buffers start empty and the library fills one of them. signText takes
			// precedence when both ref arguments are non-null.
			if (signText != null)
			{
				signTextBuffer = new NativeBuffer(false);
			}
			else if (signBytes != null)
			{
				signBytesBuffer = new NativeBuffer(true);
			}
			// Byte output goes with a length pointer so the library can report how many bytes it
			// wrote; text output has no length argument. The unused output form is passed as its
			// placeholder.
			int errorCode = EUSignData(dataBuffer.GetPointer(), dataBuffer.GetLength(), signTextBuffer.GetPointer(), signBytesBuffer.GetPointer(), signBytesBuffer.GetLengthPointer());
			if (errorCode != 0)
			{
				// On a non-zero code the ref arguments keep the caller's values, and the finally
				// block still runs.
				return errorCode;
			}
			if (signText != null)
			{
				// Read back only after success, and only into the form the caller selected.
				signText = signTextBuffer.ReadString();
			}
			else if (signBytes != null)
			{
				signBytes = signBytesBuffer.ReadBytes();
			}
		}
		catch (NativeException exception)
		{
			// A NativeException thrown anywhere in the try block becomes its own code rather than
			// 65535.
			return exception.GetErrorCode();
		}
		catch (Exception)
		{
			// Every other exception collapses to the fixed code 65535, so callers only ever see
			// int results from this method.
			return 65535;
		}
		finally
		{
			// Each buffer is checked for null because a constructor can throw before later
			// variables are assigned.
			if (dataBuffer != null)
			{
				dataBuffer.Dispose();
			}
			if (signTextBuffer != null)
			{
				signTextBuffer.Dispose();
			}
			if (signBytesBuffer != null)
			{
				signBytesBuffer.Dispose();
			}
		}
		// Zero is reached only after a zero native result and a completed read-back.
		return 0;
	}

	/// <summary>
	/// Verifies a signature over in-memory data and returns the signer details through signerInfo.
	/// signerInfo is set to a failed, handle-less value first, so it is defined on every early
	/// return.
	/// </summary>
	private static int VerifyData(string dataText, byte[] dataBytes, string signText, byte[] signBytes, out NativeResult signerInfo)
	{
		NativeBuffer signTextBuffer = null;
		NativeBuffer signBytesBuffer = null;
		NativeBuffer dataBuffer = null;
		NativeBuffer infoBuffer = null;
		signerInfo = default(NativeResult);
		signerInfo.Succeeded = false;
		signerInfo.Handle = IntPtr.Zero;
		try
		{
			signTextBuffer = new NativeBuffer();
			signBytesBuffer = new NativeBuffer();
			dataBuffer = new NativeBuffer();
			// Every method in this class that collects signer details allocates its info block
			// with this same 164-byte size.
			infoBuffer = new NativeBuffer(164);

			// The first 32-bit field of the 164-byte info block says whether the library filled
			// it, and NativeResult and the free routine both check it, so it starts at zero.
			Marshal.WriteInt32(infoBuffer.GetPointer(), 0);
			if (dataText != null)
			{
				dataBuffer = new NativeBuffer(dataText, false);
			}
			else if (dataBytes != null)
			{
				dataBuffer = new NativeBuffer(dataBytes);
			}
			if (signText != null)
			{
				// Signature text uses the one-argument constructor, while data text above uses the
				// two-argument one with false; the same pairing holds in every method here.
				signTextBuffer = new NativeBuffer(signText);
			}
			else if (signBytes != null)
			{
				signBytesBuffer = new NativeBuffer(signBytes);
			}
			// The signature goes either as text or as bytes with a length; the unused form is its
			// empty placeholder.
			int errorCode = EUVerifyData(dataBuffer.GetPointer(), dataBuffer.GetLength(), signTextBuffer.GetPointer(), signBytesBuffer.GetPointer(), signBytesBuffer.GetLength(), infoBuffer.GetPointer());
			if (errorCode != 0)
			{
				return errorCode;
			}
			// NativeResult is built only after a zero result, from the block the library filled.
			signerInfo = new NativeResult(infoBuffer);
			// If NativeResult kept the block, the block now belongs to signerInfo. Clearing the
			// local stops the finally block from releasing memory the caller still holds.
			if (signerInfo.Buffer != null)
			{
				infoBuffer = null;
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
			if (signTextBuffer != null)
			{
				signTextBuffer.Dispose();
			}
			if (signBytesBuffer != null)
			{
				signBytesBuffer.Dispose();
			}
			if (dataBuffer != null)
			{
				dataBuffer.Dispose();
			}
			if (infoBuffer != null)
			{
				// Reached on error returns, on exceptions, and when NativeResult did not keep the
				// block. Info blocks are freed with ReleaseBufferDefault rather than Dispose.
				ReleaseBufferDefault(infoBuffer);
			}
		}
		return 0;
	}

	/// <summary>
	/// Like VerifyData, but also passes signIndex, an optional time string and the offline and
	/// noRevocationCheck switches to the library.
	/// </summary>
	private static int VerifyDataOnTimeEx(string dataText, byte[] dataBytes, int signIndex, string signText, byte[] signBytes, string time, bool offline, bool noRevocationCheck, out NativeResult signerInfo)
	{
		NativeBuffer dataBuffer = null;
		NativeBuffer infoBuffer, signBytesBuffer;
		NativeBuffer signTextBuffer = null;
		signBytesBuffer = null;
		NativeBuffer timeBuffer = null;
		SYSTEMTIME systemTime;
		systemTime = default(SYSTEMTIME);
		infoBuffer = null;
		signerInfo = default(NativeResult);
		signerInfo.Succeeded = false;
		signerInfo.Handle = IntPtr.Zero;

		// The time is parsed before any buffer is allocated, so a bad time string returns 2 with
		// nothing to free. A null time skips parsing and sends the empty time placeholder.
		if (time != null && !NativeBuffer.TryParseTime(time, out systemTime))
		{
			return 2;
		}
		try
		{
			dataBuffer = new NativeBuffer();
			signTextBuffer = new NativeBuffer();
			signBytesBuffer = new NativeBuffer();
			timeBuffer = new NativeBuffer();
			infoBuffer = new NativeBuffer(164);

			Marshal.WriteInt32(infoBuffer.GetPointer(), 0);
			if (dataText != null)
			{
				dataBuffer = new NativeBuffer(dataText, false);
			}
			else if (dataBytes != null)
			{
				dataBuffer = new NativeBuffer(dataBytes);
			}
			if (signText != null)
			{
				signTextBuffer = new NativeBuffer(signText);
			}
			else if (signBytes != null)
			{
				signBytesBuffer = new NativeBuffer(signBytes);
			}
			if (time != null)
			{
				// systemTime is the value parsed above. The default value is never sent, because
				// this branch needs a non-null time, and a non-null time has already passed
				// TryParseTime.
				timeBuffer = new NativeBuffer(systemTime);
			}
			// The bool switches cross as ints: true becomes 1 and false becomes 0.
			int errorCode = EUVerifyDataOnTimeEx(dataBuffer.GetPointer(), dataBuffer.GetLength(), signIndex, signTextBuffer.GetPointer(), signBytesBuffer.GetPointer(), signBytesBuffer.GetLength(), timeBuffer.GetPointer(), offline ? 1 : 0, noRevocationCheck ? 1 : 0, infoBuffer.GetPointer());
			if (errorCode != 0)
			{
				return errorCode;
			}

			// Same hand-over as in VerifyData: a kept block leaves the local cleared, and any
			// other block is released in finally.
			signerInfo = new NativeResult(infoBuffer);
			if (signerInfo.Buffer != null)
			{
				infoBuffer = null;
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
			if (dataBuffer != null)
			{
				dataBuffer.Dispose();
			}
			if (signTextBuffer != null)
			{
				signTextBuffer.Dispose();
			}
			if (signBytesBuffer != null)
			{
				signBytesBuffer.Dispose();
			}
			if (timeBuffer != null)
			{
				timeBuffer.Dispose();
			}
			if (infoBuffer != null)
			{
				// Released here on any path where signerInfo did not take the block, including a
				// return of the library's error code.
				ReleaseBufferDefault(infoBuffer);
			}
		}
		return 0;
	}

	/// <summary>
	/// Same as VerifyDataOnTimeEx, with an optional additional byte block and flag also passed to
	/// the library; a null additionalData sends an empty buffer of length zero.
	/// </summary>
	private static int VerifyDataWithParams(string dataText, byte[] dataBytes, int signIndex, string signText, byte[] signBytes, string time, bool offline, bool noRevocationCheck, byte[] additionalData, bool additionalFlag, out NativeResult signerInfo)
	{
		NativeBuffer dataBuffer = null;
		NativeBuffer infoBuffer, signBytesBuffer, additionalBuffer;
		NativeBuffer signTextBuffer = null;
		signBytesBuffer = null;
		NativeBuffer timeBuffer = null;
		additionalBuffer = null;
		SYSTEMTIME systemTime;
		systemTime = default(SYSTEMTIME);
		infoBuffer = null;

		signerInfo = default(NativeResult);
		signerInfo.Succeeded = false;
		signerInfo.Handle = IntPtr.Zero;

		// Checked before the try block, as in VerifyDataOnTimeEx, so an unparsable time returns 2
		// and no buffer is created.
		if (time != null && !NativeBuffer.TryParseTime(time, out systemTime))
		{
			return 2;
		}
		try
		{
			dataBuffer = new NativeBuffer();
			signTextBuffer = new NativeBuffer();
			signBytesBuffer = new NativeBuffer();
			timeBuffer = new NativeBuffer();
			additionalBuffer = new NativeBuffer();
			infoBuffer = new NativeBuffer(164);

			Marshal.WriteInt32(infoBuffer.GetPointer(), 0);
			if (dataText != null)
			{
				dataBuffer = new NativeBuffer(dataText, false);
			}
			else if (dataBytes != null)
			{
				dataBuffer = new NativeBuffer(dataBytes);
			}
			if (signText != null)
			{
				signTextBuffer = new NativeBuffer(signText);
			}
			else if (signBytes != null)
			{
				signBytesBuffer = new NativeBuffer(signBytes);
			}
			if (time != null)
			{
				timeBuffer = new NativeBuffer(systemTime);
			}
			if (additionalData != null)
			{
				additionalBuffer = new NativeBuffer(additionalData);
			}
			// Differs from the EUVerifyDataOnTimeEx call only by the additional pointer, length
			// and flag placed just before the info block.
			int errorCode = EUVerifyDataWithParams(dataBuffer.GetPointer(), dataBuffer.GetLength(), signIndex, signTextBuffer.GetPointer(), signBytesBuffer.GetPointer(), signBytesBuffer.GetLength(), timeBuffer.GetPointer(), offline ? 1 : 0, noRevocationCheck ? 1 : 0, additionalBuffer.GetPointer(), additionalBuffer.GetLength(), additionalFlag ? 1 : 0, infoBuffer.GetPointer());
			if (errorCode != 0)
			{
				return errorCode;
			}

			signerInfo = new NativeResult(infoBuffer);
			if (signerInfo.Buffer != null)
			{
				infoBuffer = null;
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
			if (dataBuffer != null)
			{
				dataBuffer.Dispose();
			}
			if (signTextBuffer != null)
			{
				signTextBuffer.Dispose();
			}
			if (signBytesBuffer != null)
			{
				signBytesBuffer.Dispose();
			}
			if (timeBuffer != null)
			{
				timeBuffer.Dispose();
			}
			if (additionalBuffer != null)
			{
				// The additional buffer is disposed like the other inputs; only the info block
				// needs ReleaseBufferDefault.
				additionalBuffer.Dispose();
			}
			if (infoBuffer != null)
			{
				// Freed only when signerInfo did not take ownership of the block above.
				ReleaseBufferDefault(infoBuffer);
			}
		}
		return 0;
	}

	/// <summary>
	/// Feeds one chunk of data into the library's chunked signing session; the first chunk opens the
	/// session and SignDataEnd finishes it.
	/// </summary>
	private static int SignDataContinue(string dataText, byte[] dataBytes)
	{
		NativeBuffer dataBuffer = null;
		try
		{
			// With both inputs null, the empty placeholder is sent as the chunk.
			dataBuffer = new NativeBuffer();
			if (dataText != null)
			{
				dataBuffer = new NativeBuffer(dataText, false);
			}
			else if (dataBytes != null)
			{
				dataBuffer = new NativeBuffer(dataBytes);
			}
			// Only this chunk is passed. Nothing in this class counts the chunks, so feeding them
			// in the right order is up to the caller.
			int errorCode = EUSignDataContinue(dataBuffer.GetPointer(), dataBuffer.GetLength());
			if (errorCode != 0)
			{
				return errorCode;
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
			if (dataBuffer != null)
			{
				dataBuffer.Dispose();
			}
		}
		return 0;
	}

	/// <summary>
	/// Finishes the chunked signing fed by SignDataContinue. The signature is returned in the form
	/// chosen by the non-null ref argument, as in SignData, and is read back only after a zero
	/// result.
	/// </summary>
	private static int SignDataEnd(ref string signText, ref byte[] signBytes)
	{
		NativeBuffer signTextBuffer = null;
		NativeBuffer signBytesBuffer = null;
		try
		{
			signTextBuffer = new NativeBuffer();
			signBytesBuffer = new NativeBuffer();
			if (signText != null)
			{
				signTextBuffer = new NativeBuffer(false);
			}
			else if (signBytes != null)
			{
				signBytesBuffer = new NativeBuffer(true);
			}
			// No data goes in here; the library returns the signature for the session, through the
			// text pointer or through the byte pointer with its length.
			int errorCode = EUSignDataEnd(signTextBuffer.GetPointer(), signBytesBuffer.GetPointer(), signBytesBuffer.GetLengthPointer());
			if (errorCode != 0)
			{
				return errorCode;
			}
			if (signText != null)
			{
				signText = signTextBuffer.ReadString();
			}
			else if (signBytes != null)
			{
				signBytes = signBytesBuffer.ReadBytes();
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
			if (signTextBuffer != null)
			{
				signTextBuffer.Dispose();
			}
			if (signBytesBuffer != null)
			{
				signBytesBuffer.Dispose();
			}
		}
		return 0;
	}

	/// <summary>
	/// Opens a chunked verification session for the given signature. The data then goes through
	/// VerifyDataContinue, and VerifyDataEnd reads the outcome.
	/// </summary>
	private static int VerifyDataBegin(string signText, byte[] signBytes)
	{
		NativeBuffer signTextBuffer = null;
		NativeBuffer signBytesBuffer = null;
		try
		{
			signTextBuffer = new NativeBuffer();
			signBytesBuffer = new NativeBuffer();
			// Text wins over bytes. With both null, the placeholders are sent and the library's
			// return code reports the outcome.
			if (signText != null)
			{
				signTextBuffer = new NativeBuffer(signText);
			}
			else if (signBytes != null)
			{
				signBytesBuffer = new NativeBuffer(signBytes);
			}
			// Only the signature goes in at this step; nothing about the session is kept in this
			// class.
			int errorCode = EUVerifyDataBegin(signTextBuffer.GetPointer(), signBytesBuffer.GetPointer(), signBytesBuffer.GetLength());
			if (errorCode != 0)
			{
				return errorCode;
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
			if (signTextBuffer != null)
			{
				signTextBuffer.Dispose();
			}
			if (signBytesBuffer != null)
			{
				signBytesBuffer.Dispose();
			}
		}
		return 0;
	}

	/// <summary>
	/// Opens a chunked verification like VerifyDataBegin, adding signIndex, an optional time and
	/// the offline and revocation switches. VerifyDataContinue and VerifyDataEnd then complete it.
	/// </summary>
	private static int VerifyDataOnTimeBeginEx(int signIndex, string signText, byte[] signBytes, string time, bool offline, bool noRevocationCheck)
	{
		NativeBuffer signBytesBuffer;
		NativeBuffer signTextBuffer = null;
		signBytesBuffer = null;
		NativeBuffer timeBuffer = null;

		SYSTEMTIME systemTime;
		systemTime = default(SYSTEMTIME);

		// An unparsable time returns 2 before the session is opened, so the library sees no begin
		// call in that case.
		if (time != null && !NativeBuffer.TryParseTime(time, out systemTime))
		{
			return 2;
		}
		try
		{
			signTextBuffer = new NativeBuffer();
			signBytesBuffer = new NativeBuffer();
			timeBuffer = new NativeBuffer();

			if (signText != null)
			{
				signTextBuffer = new NativeBuffer(signText);
			}
			else if (signBytes != null)
			{
				signBytesBuffer = new NativeBuffer(signBytes);
			}
			if (time != null)
			{
				timeBuffer = new NativeBuffer(systemTime);
			}
			// The signature, time and switches all go in at the start; the later chunks carry only
			// data.
			int errorCode = EUVerifyDataOnTimeBeginEx(signIndex, signTextBuffer.GetPointer(), signBytesBuffer.GetPointer(), signBytesBuffer.GetLength(), timeBuffer.GetPointer(), offline ? 1 : 0, noRevocationCheck ? 1 : 0);
			if (errorCode != 0)
			{
				return errorCode;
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
			if (signTextBuffer != null)
			{
				signTextBuffer.Dispose();
			}
			if (signBytesBuffer != null)
			{
				signBytesBuffer.Dispose();
			}
			if (timeBuffer != null)
			{
				timeBuffer.Dispose();
			}
		}
		return 0;
	}

	/// <summary>
	/// Feeds one chunk of data into the verification session opened by VerifyDataBegin or
	/// VerifyDataOnTimeBeginEx.
	/// </summary>
	private static int VerifyDataContinue(string dataText, byte[] dataBytes)
	{
		NativeBuffer dataBuffer = null;
		try
		{
			// With both inputs null, the empty placeholder is sent as the chunk.
			dataBuffer = new NativeBuffer();
			if (dataText != null)
			{
				dataBuffer = new NativeBuffer(dataText, false);
			}
			else if (dataBytes != null)
			{
				dataBuffer = new NativeBuffer(dataBytes);
			}
			// Each call passes one chunk with its length; the chunks are expected in the order the
			// data was signed.
			int errorCode = EUVerifyDataContinue(dataBuffer.GetPointer(), dataBuffer.GetLength());
			if (errorCode != 0)
			{
				return errorCode;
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
			if (dataBuffer != null)
			{
				dataBuffer.Dispose();
			}
		}
		return 0;
	}

	/// <summary>
	/// Closes the chunked verification and fills signerInfo; it must be the last step of a session
	/// opened by VerifyDataBegin or VerifyDataOnTimeBeginEx.
	/// </summary>
	private static int VerifyDataEnd(out NativeResult signerInfo)
	{
		NativeBuffer infoBuffer = null;
		signerInfo = default(NativeResult);
		signerInfo.Succeeded = false;
		signerInfo.Handle = IntPtr.Zero;
		try
		{
			// Only the info block is needed here; the signature and data were supplied by the
			// earlier session calls.
			infoBuffer = new NativeBuffer(164);

			Marshal.WriteInt32(infoBuffer.GetPointer(), 0);

			int errorCode = EUVerifyDataEnd(infoBuffer.GetPointer());
			if (errorCode != 0)
			{
				return errorCode;
			}

			// Takes the same ownership path as the one-shot verify methods: a kept block is not
			// released in finally.
			signerInfo = new NativeResult(infoBuffer);
			if (signerInfo.Buffer != null)
			{
				infoBuffer = null;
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
			if (infoBuffer != null)
			{
				ReleaseBufferDefault(infoBuffer);
			}
		}
		return 0;
	}

	/// <summary>
	/// Signs the file named fileName into signedFileName; external is passed to the library as 1 or
	/// 0. Both names are marshalled without a null check, so a null name reaches the library as a
	/// null pointer and comes back as the library's return code.
	/// </summary>
	private static int SignFile(string fileName, string signedFileName, bool external)
	{
		NativeBuffer fileNameBuffer = null;
		NativeBuffer signedFileNameBuffer = null;
		try
		{
			// Both names are always wrapped, so no placeholders are created first.
			fileNameBuffer = new NativeBuffer(fileName);
			signedFileNameBuffer = new NativeBuffer(signedFileName);
			// Only a status comes back; external crosses as 1 or 0.
			int errorCode = EUSignFile(fileNameBuffer.GetPointer(), signedFileNameBuffer.GetPointer(), external ? 1 : 0);
			if (errorCode != 0)
			{
				return errorCode;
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
			if (signedFileNameBuffer != null)
			{
				signedFileNameBuffer.Dispose();
			}
		}
		return 0;
	}

	/// <summary>
	/// Passes both file names to the library and returns the signer details through signerInfo.
	/// Neither name is null-checked before it is wrapped.
	/// </summary>
	private static int VerifyFile(string fileName, string signedFileName, out NativeResult signerInfo)
	{
		NativeBuffer infoBuffer;
		NativeBuffer fileNameBuffer = null;
		NativeBuffer signedFileNameBuffer = null;
		infoBuffer = null;
		signerInfo = default(NativeResult);
		signerInfo.Succeeded = false;
		signerInfo.Handle = IntPtr.Zero;
		try
		{
			fileNameBuffer = new NativeBuffer(fileName);
			signedFileNameBuffer = new NativeBuffer(signedFileName);
			// The info block is created after the names, so a throw from either name constructor
			// leaves infoBuffer null and nothing to release.
			infoBuffer = new NativeBuffer(164);

			Marshal.WriteInt32(infoBuffer.GetPointer(), 0);
			int errorCode = EUVerifyFile(fileNameBuffer.GetPointer(), signedFileNameBuffer.GetPointer(), infoBuffer.GetPointer());
			if (errorCode != 0)
			{
				return errorCode;
			}
			// A kept info block moves to signerInfo; any other block is released in finally.
			signerInfo = new NativeResult(infoBuffer);
			if (signerInfo.Buffer != null)
			{
				infoBuffer = null;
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
			if (signedFileNameBuffer != null)
			{
				signedFileNameBuffer.Dispose();
			}
			if (infoBuffer != null)
			{
				ReleaseBufferDefault(infoBuffer);
			}
		}
		return 0;
	}

	/// <summary>
	/// File version of VerifyDataOnTimeEx: passes signIndex, both file names, an optional time and
	/// the two switches, and fills signerInfo.
	/// </summary>
	private static int VerifyFileOnTimeEx(int signIndex, string fileName, string signedFileName, string time, bool offline, bool noRevocationCheck, out NativeResult signerInfo)
	{
		NativeBuffer infoBuffer, timeBuffer;
		NativeBuffer fileNameBuffer = null;
		NativeBuffer signedFileNameBuffer = null;
		timeBuffer = null;
		SYSTEMTIME systemTime;
		systemTime = default(SYSTEMTIME);
		infoBuffer = null;

		signerInfo = default(NativeResult);
		signerInfo.Succeeded = false;
		signerInfo.Handle = IntPtr.Zero;

		// As in the other time-based methods, an unparsable time returns 2 before any buffer
		// exists.
		if (time != null && !NativeBuffer.TryParseTime(time, out systemTime))
		{
			return 2;
		}
		try
		{
			fileNameBuffer = new NativeBuffer(fileName);
			signedFileNameBuffer = new NativeBuffer(signedFileName);
			timeBuffer = new NativeBuffer();

			infoBuffer = new NativeBuffer(164);

			Marshal.WriteInt32(infoBuffer.GetPointer(), 0);
			// The time buffer is replaced only for a non-null time, which has already parsed
			// above.
			if (time != null)
			{
				timeBuffer = new NativeBuffer(systemTime);
			}
			// signIndex comes first here, whereas EUVerifyDataOnTimeEx takes it after the data
			// arguments.
			int errorCode = EUVerifyFileOnTimeEx(signIndex, fileNameBuffer.GetPointer(), signedFileNameBuffer.GetPointer(), timeBuffer.GetPointer(), offline ? 1 : 0, noRevocationCheck ? 1 : 0, infoBuffer.GetPointer());
			if (errorCode != 0)
			{
				return errorCode;
			}

			signerInfo = new NativeResult(infoBuffer);
			if (signerInfo.Buffer != null)
			{
				infoBuffer = null;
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
			if (signedFileNameBuffer != null)
			{
				signedFileNameBuffer.Dispose();
			}
			if (timeBuffer != null)
			{
				timeBuffer.Dispose();
			}
			if (infoBuffer != null)
			{
				ReleaseBufferDefault(infoBuffer);
			}
		}
		return 0;
	}

	/// <summary>
	/// Signing with an external switch: external is passed to the library as 1 or 0, and the output
	/// form follows the non-null ref argument as in SignData.
	/// </summary>
	private static int SignDataInternal(bool external, string dataText, byte[] dataBytes, ref string signText, ref byte[] signBytes)
	{
		NativeBuffer dataBuffer = null;
		NativeBuffer signBytesBuffer;
		NativeBuffer signTextBuffer = null;
		signBytesBuffer = null;

		try
		{
			dataBuffer = new NativeBuffer();
			signTextBuffer = new NativeBuffer();
			signBytesBuffer = new NativeBuffer();

			if (dataText != null)
			{
				dataBuffer = new NativeBuffer(dataText, false);
			}
			else if (dataBytes != null)
			{
				dataBuffer = new NativeBuffer(dataBytes);
			}
			// The output form is selected as in SignData: signText first, then signBytes, with
			// neither read back when both are null.
			if (signText != null)
			{
				signTextBuffer = new NativeBuffer(false);
			}
			else if (signBytes != null)
			{
				signBytesBuffer = new NativeBuffer(true);
			}
			// external is the first native argument, ahead of the data pointer and length.
			int errorCode = EUSignDataInternal(external ? 1 : 0, dataBuffer.GetPointer(), dataBuffer.GetLength(), signTextBuffer.GetPointer(), signBytesBuffer.GetPointer(), signBytesBuffer.GetLengthPointer());
			if (errorCode != 0)
			{
				return errorCode;
			}

			if (signText != null)
			{
				signText = signTextBuffer.ReadString();
			}
			else if (signBytes != null)
			{
				signBytes = signBytesBuffer.ReadBytes();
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
			if (dataBuffer != null)
			{
				dataBuffer.Dispose();
			}
			if (signTextBuffer != null)
			{
				signTextBuffer.Dispose();
			}
			if (signBytesBuffer != null)
			{
				signBytesBuffer.Dispose();
			}
		}
		return 0;
	}

	/// <summary>
	/// Takes only a signature, as text or bytes, and returns both the signer details and a byte
	/// array that the library writes to its data output.
	/// </summary>
	private static int VerifyDataInternal(string signText, byte[] signBytes, out byte[] data, out NativeResult signerInfo)
	{
		NativeBuffer signTextBuffer = null;
		NativeBuffer signBytesBuffer = null;
		NativeBuffer dataBuffer = null;
		NativeBuffer infoBuffer = null;
		data = null;
		signerInfo = default(NativeResult);
		signerInfo.Succeeded = false;
		signerInfo.Handle = IntPtr.Zero;
		try
		{
			signTextBuffer = new NativeBuffer();
			signBytesBuffer = new NativeBuffer();
			// dataBuffer is an output buffer built with true, the same form used for byte
			// signatures, so its length comes back through GetLengthPointer.
			dataBuffer = new NativeBuffer(true);
			infoBuffer = new NativeBuffer(164);

			Marshal.WriteInt32(infoBuffer.GetPointer(), 0);
			if (signText != null)
			{
				signTextBuffer = new NativeBuffer(signText);
			}
			else if (signBytes != null)
			{
				signBytesBuffer = new NativeBuffer(signBytes);
			}
			// The data output pointer and its length pointer come just before the info block.
			int errorCode = EUVerifyDataInternal(signTextBuffer.GetPointer(), signBytesBuffer.GetPointer(), signBytesBuffer.GetLength(), dataBuffer.GetPointer(), dataBuffer.GetLengthPointer(), infoBuffer.GetPointer());
			if (errorCode != 0)
			{
				return errorCode;
			}
			// The info block is wrapped first, then the data is read; data stays null unless the
			// native call succeeds and ReadBytes completes.
			signerInfo = new NativeResult(infoBuffer);
			if (signerInfo.Buffer != null)
			{
				infoBuffer = null;
			}
			data = dataBuffer.ReadBytes();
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
			if (signTextBuffer != null)
			{
				signTextBuffer.Dispose();
			}
			if (signBytesBuffer != null)
			{
				signBytesBuffer.Dispose();
			}
			if (infoBuffer != null)
			{
				// The info block is released before dataBuffer is disposed, and only when
				// NativeResult did not keep it.
				ReleaseBufferDefault(infoBuffer);
			}
			if (dataBuffer != null)
			{
				dataBuffer.Dispose();
			}
		}
		return 0;
	}

	/// <summary>
	/// Combines VerifyDataInternal with the time-based options: signIndex, an optional time and the
	/// offline and revocation switches go to the library, and the data and signer details come
	/// back.
	/// </summary>
	private static int VerifyDataInternalOnTimeEx(int signIndex, string signText, byte[] signBytes, string time, bool offline, bool noRevocationCheck, out byte[] data, out NativeResult signerInfo)
	{
		NativeBuffer infoBuffer, signBytesBuffer, dataBuffer;
		NativeBuffer signTextBuffer = null;
		signBytesBuffer = null;
		NativeBuffer timeBuffer = null;
		SYSTEMTIME systemTime;
		systemTime = default(SYSTEMTIME);
		dataBuffer = null;
		infoBuffer = null;
		data = null;

		signerInfo = default(NativeResult);
		signerInfo.Succeeded = false;
		signerInfo.Handle = IntPtr.Zero;

		// A bad time string returns 2 while data is still null and signerInfo is still the failed
		// default.
		if (time != null && !NativeBuffer.TryParseTime(time, out systemTime))
		{
			return 2;
		}
		try
		{
			signTextBuffer = new NativeBuffer();
			signBytesBuffer = new NativeBuffer();
			timeBuffer = new NativeBuffer();
			dataBuffer = new NativeBuffer(true);
			infoBuffer = new NativeBuffer(164);

			Marshal.WriteInt32(infoBuffer.GetPointer(), 0);
			if (signText != null)
			{
				signTextBuffer = new NativeBuffer(signText);
			}
			else if (signBytes != null)
			{
				signBytesBuffer = new NativeBuffer(signBytes);
			}
			if (time != null)
			{
				timeBuffer = new NativeBuffer(systemTime);
			}
			// Argument order: signIndex, signature, time, the two switches, then the data output
			// pair and the info block.
			int errorCode = EUVerifyDataInternalOnTimeEx(signIndex, signTextBuffer.GetPointer(), signBytesBuffer.GetPointer(), signBytesBuffer.GetLength(), timeBuffer.GetPointer(), offline ? 1 : 0, noRevocationCheck ? 1 : 0, dataBuffer.GetPointer(), dataBuffer.GetLengthPointer(), infoBuffer.GetPointer());
			if (errorCode != 0)
			{
				return errorCode;
			}

			signerInfo = new NativeResult(infoBuffer);
			if (signerInfo.Buffer != null)
			{
				infoBuffer = null;
			}
			// Read only after a zero result, from the length the library reported.
			data = dataBuffer.ReadBytes();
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
			if (signTextBuffer != null)
			{
				signTextBuffer.Dispose();
			}
			if (signBytesBuffer != null)
			{
				signBytesBuffer.Dispose();
			}
			if (timeBuffer != null)
			{
				timeBuffer.Dispose();
			}
			if (infoBuffer != null)
			{
				ReleaseBufferDefault(infoBuffer);
			}
			if (dataBuffer != null)
			{
				dataBuffer.Dispose();
			}
		}
		return 0;
	}

	/// <summary>
	/// Same as VerifyDataInternalOnTimeEx, with an optional additional byte block and flag also passed to
	/// the library.
	/// </summary>
	private static int VerifyDataInternalWithParams(int signIndex, string signText, byte[] signBytes, string time, bool offline, bool noRevocationCheck, byte[] additionalData, bool additionalFlag, out byte[] data, out NativeResult signerInfo)
	{
		NativeBuffer infoBuffer, signBytesBuffer, additionalBuffer, dataBuffer;
		NativeBuffer signTextBuffer = null;
		signBytesBuffer = null;
		NativeBuffer timeBuffer = null;
		additionalBuffer = null;
		SYSTEMTIME systemTime;
		systemTime = default(SYSTEMTIME);
		dataBuffer = null;
		infoBuffer = null;
		data = null;

		signerInfo = default(NativeResult);
		signerInfo.Succeeded = false;
		signerInfo.Handle = IntPtr.Zero;

		// Parsed up front like the other time-based methods; on failure nothing has been
		// allocated.
		if (time != null && !NativeBuffer.TryParseTime(time, out systemTime))
		{
			return 2;
		}
		try
		{
			signTextBuffer = new NativeBuffer();
			signBytesBuffer = new NativeBuffer();
			timeBuffer = new NativeBuffer();
			additionalBuffer = new NativeBuffer();
			dataBuffer = new NativeBuffer(true);
			infoBuffer = new NativeBuffer(164);

			Marshal.WriteInt32(infoBuffer.GetPointer(), 0);
			if (signText != null)
			{
				signTextBuffer = new NativeBuffer(signText);
			}
			else if (signBytes != null)
			{
				signBytesBuffer = new NativeBuffer(signBytes);
			}
			if (time != null)
			{
				timeBuffer = new NativeBuffer(systemTime);
			}
			// A null additionalData leaves the placeholder in place, so its pointer and length are
			// sent.
			if (additionalData != null)
			{
				additionalBuffer = new NativeBuffer(additionalData);
			}
			// Same as the EUVerifyDataInternalOnTimeEx call, plus the additional pointer, length
			// and flag placed between the switches and the data output.
			int errorCode = EUVerifyDataInternalWithParams(signIndex, signTextBuffer.GetPointer(), signBytesBuffer.GetPointer(), signBytesBuffer.GetLength(), timeBuffer.GetPointer(), offline ? 1 : 0, noRevocationCheck ? 1 : 0, additionalBuffer.GetPointer(), additionalBuffer.GetLength(), additionalFlag ? 1 : 0, dataBuffer.GetPointer(), dataBuffer.GetLengthPointer(), infoBuffer.GetPointer());
			if (errorCode != 0)
			{
				return errorCode;
			}

			signerInfo = new NativeResult(infoBuffer);
			if (signerInfo.Buffer != null)
			{
				infoBuffer = null;
			}
			// data is filled only after both the native call and the NativeResult step succeed.
			data = dataBuffer.ReadBytes();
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
			if (signTextBuffer != null)
			{
				signTextBuffer.Dispose();
			}
			if (signBytesBuffer != null)
			{
				signBytesBuffer.Dispose();
			}
			if (timeBuffer != null)
			{
				timeBuffer.Dispose();
			}
			if (additionalBuffer != null)
			{
				additionalBuffer.Dispose();
			}
			if (infoBuffer != null)
			{
				// Released only when signerInfo did not take ownership; dataBuffer is disposed
				// after it.
				ReleaseBufferDefault(infoBuffer);
			}

			if (dataBuffer != null)
			{
				dataBuffer.Dispose();
			}
		}
		return 0;
	}

	/// <summary>
	/// Signs a hash supplied by the caller instead of the data. The hash goes in as text, or as
	/// bytes with a length, and the signature comes back in the form chosen by the non-null ref
	/// argument.
	/// </summary>
	private static int SignHash(string hashText, byte[] hashBytes, ref string signText, ref byte[] signBytes)
	{
		NativeBuffer hashTextBuffer = null;
		NativeBuffer hashBytesBuffer = null;
		NativeBuffer signTextBuffer = null;
		NativeBuffer signBytesBuffer = null;
		try
		{
			hashTextBuffer = new NativeBuffer();
			hashBytesBuffer = new NativeBuffer();
			signTextBuffer = new NativeBuffer();
			signBytesBuffer = new NativeBuffer();

			// Hash text wins over hash bytes. The hash text uses the one-argument constructor,
			// unlike data text elsewhere in this class.
			if (hashText != null)
			{
				hashTextBuffer = new NativeBuffer(hashText);
			}
			else if (hashBytes != null)
			{
				hashBytesBuffer = new NativeBuffer(hashBytes);
			}
			if (signText != null)
			{
				signTextBuffer = new NativeBuffer(false);
			}
			else if (signBytes != null)
			{
				signBytesBuffer = new NativeBuffer(true);
			}
			// Each input and output pair is sent together; the unused half of each pair is its
			// empty placeholder.
			int errorCode = EUSignHash(hashTextBuffer.GetPointer(), hashBytesBuffer.GetPointer(), hashBytesBuffer.GetLength(), signTextBuffer.GetPointer(), signBytesBuffer.GetPointer(), signBytesBuffer.GetLengthPointer());
			if (errorCode != 0)
			{
				return errorCode;
			}
			if (signText != null)
			{
				signText = signTextBuffer.ReadString();
			}
			else if (signBytes != null)
			{
				signBytes = signBytesBuffer.ReadBytes();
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
			if (hashTextBuffer != null)
			{
				hashTextBuffer.Dispose();
			}
			if (hashBytesBuffer != null)
			{
				hashBytesBuffer.Dispose();
			}
			if (signTextBuffer != null)
			{
				signTextBuffer.Dispose();
			}
			if (signBytesBuffer != null)
			{
				signBytesBuffer.Dispose();
			}
		}
		return 0;
	}

	/// <summary>
	/// Verifies a signature against a caller-supplied hash and returns the signer details through
	/// signerInfo.
	/// </summary>
	private static int VerifyHash(string hashText, byte[] hashBytes, string signText, byte[] signBytes, out NativeResult signerInfo)
	{
		NativeBuffer hashTextBuffer = null;
		NativeBuffer hashBytesBuffer = null;
		NativeBuffer signTextBuffer = null;
		NativeBuffer signBytesBuffer = null;
		NativeBuffer infoBuffer = null;
		signerInfo = default(NativeResult);
		signerInfo.Succeeded = false;
		signerInfo.Handle = IntPtr.Zero;
		try
		{
			hashTextBuffer = new NativeBuffer();
			hashBytesBuffer = new NativeBuffer();
			signTextBuffer = new NativeBuffer();
			signBytesBuffer = new NativeBuffer();
			infoBuffer = new NativeBuffer(164);

			Marshal.WriteInt32(infoBuffer.GetPointer(), 0);
			if (hashText != null)
			{
				hashTextBuffer = new NativeBuffer(hashText);
			}
			else if (hashBytes != null)
			{
				hashBytesBuffer = new NativeBuffer(hashBytes);
			}
			if (signText != null)
			{
				signTextBuffer = new NativeBuffer(signText);
			}
			else if (signBytes != null)
			{
				signBytesBuffer = new NativeBuffer(signBytes);
			}
			// The hash pair comes first, then the signature pair, then the info block.
			int errorCode = EUVerifyHash(hashTextBuffer.GetPointer(), hashBytesBuffer.GetPointer(), hashBytesBuffer.GetLength(), signTextBuffer.GetPointer(), signBytesBuffer.GetPointer(), signBytesBuffer.GetLength(), infoBuffer.GetPointer());
			if (errorCode != 0)
			{
				return errorCode;
			}
			// A kept block passes to signerInfo; any other block is released in finally.
			signerInfo = new NativeResult(infoBuffer);
			if (signerInfo.Buffer != null)
			{
				infoBuffer = null;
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
			if (hashTextBuffer != null)
			{
				hashTextBuffer.Dispose();
			}
			if (hashBytesBuffer != null)
			{
				hashBytesBuffer.Dispose();
			}
			if (signTextBuffer != null)
			{
				signTextBuffer.Dispose();
			}
			if (signBytesBuffer != null)
			{
				signBytesBuffer.Dispose();
			}
			if (infoBuffer != null)
			{
				ReleaseBufferDefault(infoBuffer);
			}
		}
		return 0;
	}

	/// <summary>
	/// Hash version of VerifyDataOnTimeEx: adds signIndex, an optional time and the two switches to
	/// VerifyHash's arguments.
	/// </summary>
	private static int VerifyHashOnTimeEx(string hashText, byte[] hashBytes, int signIndex, string signText, byte[] signBytes, string time, bool offline, bool noRevocationCheck, out NativeResult signerInfo)
	{
		NativeBuffer hashTextBuffer = null;
		NativeBuffer hashBytesBuffer = null;
		NativeBuffer signTextBuffer = null;
		NativeBuffer signBytesBuffer = null;
		NativeBuffer timeBuffer = null;
		NativeBuffer infoBuffer = null;
		SYSTEMTIME systemTime;
		systemTime = default(SYSTEMTIME);
		signerInfo = default(NativeResult);
		signerInfo.Succeeded = false;
		signerInfo.Handle = IntPtr.Zero;

		// An unparsable time returns 2 before any of the six buffers is created.
		if (time != null && !NativeBuffer.TryParseTime(time, out systemTime))
		{
			return 2;
		}
		try
		{
			hashTextBuffer = new NativeBuffer();
			hashBytesBuffer = new NativeBuffer();
			signTextBuffer = new NativeBuffer();
			signBytesBuffer = new NativeBuffer();
			timeBuffer = new NativeBuffer();
			infoBuffer = new NativeBuffer(164);

			Marshal.WriteInt32(infoBuffer.GetPointer(), 0);
			if (hashText != null)
			{
				hashTextBuffer = new NativeBuffer(hashText);
			}
			else if (hashBytes != null)
			{
				hashBytesBuffer = new NativeBuffer(hashBytes);
			}
			if (signText != null)
			{
				signTextBuffer = new NativeBuffer(signText);
			}
			else if (signBytes != null)
			{
				signBytesBuffer = new NativeBuffer(signBytes);
			}
			if (time != null)
			{
				timeBuffer = new NativeBuffer(systemTime);
			}
			// Here signIndex sits between the hash and the signature arguments.
			int errorCode = EUVerifyHashOnTimeEx(hashTextBuffer.GetPointer(), hashBytesBuffer.GetPointer(), hashBytesBuffer.GetLength(), signIndex, signTextBuffer.GetPointer(), signBytesBuffer.GetPointer(), signBytesBuffer.GetLength(), timeBuffer.GetPointer(), offline ? 1 : 0, noRevocationCheck ? 1 : 0, infoBuffer.GetPointer());
			if (errorCode != 0)
			{
				return errorCode;
			}

			signerInfo = new NativeResult(infoBuffer);
			if (signerInfo.Buffer != null)
			{
				infoBuffer = null;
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
			if (hashTextBuffer != null)
			{
				hashTextBuffer.Dispose();
			}
			if (hashBytesBuffer != null)
			{
				hashBytesBuffer.Dispose();
			}
			if (signTextBuffer != null)
			{
				signTextBuffer.Dispose();
			}
			if (signBytesBuffer != null)
			{
				signBytesBuffer.Dispose();
			}
			if (timeBuffer != null)
			{
				timeBuffer.Dispose();
			}
			if (infoBuffer != null)
			{
				ReleaseBufferDefault(infoBuffer);
			}
		}
		return 0;
	}

	/// <summary>
	/// Same flow as SignData but through EURawSignData: text before bytes for input, output chosen
	/// by the non-null ref argument, and the same status codes.
	/// </summary>
	private static int RawSignData(string dataText, byte[] dataBytes, ref string signText, ref byte[] signBytes)
	{
		NativeBuffer dataBuffer = null;
		NativeBuffer signTextBuffer = null;
		NativeBuffer signBytesBuffer = null;
		try
		{
			dataBuffer = new NativeBuffer();
			signTextBuffer = new NativeBuffer();
			signBytesBuffer = new NativeBuffer();
			if (dataText != null)
			{
				dataBuffer = new NativeBuffer(dataText, false);
			}
			else if (dataBytes != null)
			{
				dataBuffer = new NativeBuffer(dataBytes);
			}
			if (signText != null)
			{
				signTextBuffer = new NativeBuffer(false);
			}
			else if (signBytes != null)
			{
				signBytesBuffer = new NativeBuffer(true);
			}
			// The data pair goes first, then the text output pointer and the byte output with its
			// length pointer.
			int errorCode = EURawSignData(dataBuffer.GetPointer(), dataBuffer.GetLength(), signTextBuffer.GetPointer(), signBytesBuffer.GetPointer(), signBytesBuffer.GetLengthPointer());
			if (errorCode != 0)
			{
				return errorCode;
			}
			if (signText != null)
			{
				signText = signTextBuffer.ReadString();
			}
			else if (signBytes != null)
			{
				signBytes = signBytesBuffer.ReadBytes();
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
			if (dataBuffer != null)
			{
				dataBuffer.Dispose();
			}
			if (signTextBuffer != null)
			{
				signTextBuffer.Dispose();
			}
			if (signBytesBuffer != null)
			{
				signBytesBuffer.Dispose();
			}
		}
		return 0;
	}

	/// <summary>
	/// Raw counterpart of VerifyData: the same inputs, the same info-block hand-over and the same
	/// status codes, through EURawVerifyData.
	/// </summary>
	private static int RawVerifyData(string dataText, byte[] dataBytes, string signText, byte[] signBytes, out NativeResult signerInfo)
	{
		NativeBuffer signTextBuffer = null;
		NativeBuffer signBytesBuffer = null;
		NativeBuffer infoBuffer = null;
		NativeBuffer dataBuffer = null;
		signerInfo = default(NativeResult);
		signerInfo.Succeeded = false;
		signerInfo.Handle = IntPtr.Zero;
		try
		{
			dataBuffer = new NativeBuffer();
			signTextBuffer = new NativeBuffer();
			signBytesBuffer = new NativeBuffer();
			infoBuffer = new NativeBuffer(164);

			Marshal.WriteInt32(infoBuffer.GetPointer(), 0);
			if (dataText != null)
			{
				dataBuffer = new NativeBuffer(dataText, false);
			}
			else if (dataBytes != null)
			{
				dataBuffer = new NativeBuffer(dataBytes);
			}
			if (signText != null)
			{
				signTextBuffer = new NativeBuffer(signText);
			}
			else if (signBytes != null)
			{
				signBytesBuffer = new NativeBuffer(signBytes);
			}
			// The call shape matches EUVerifyData: data, signature text, signature bytes with
			// length, then the info block.
			int errorCode = EURawVerifyData(dataBuffer.GetPointer(), dataBuffer.GetLength(), signTextBuffer.GetPointer(), signBytesBuffer.GetPointer(), signBytesBuffer.GetLength(), infoBuffer.GetPointer());
			if (errorCode != 0)
			{
				return errorCode;
			}
			signerInfo = new NativeResult(infoBuffer);
			if (signerInfo.Buffer != null)
			{
				infoBuffer = null;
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
			if (signTextBuffer != null)
			{
				signTextBuffer.Dispose();
			}
			if (signBytesBuffer != null)
			{
				signBytesBuffer.Dispose();
			}
			if (dataBuffer != null)
			{
				dataBuffer.Dispose();
			}
			if (infoBuffer != null)
			{
				ReleaseBufferDefault(infoBuffer);
			}
		}
		return 0;
	}

	/// <summary>
	/// Like RawVerifyData, with a certificate passed to the library ahead of the data.
	/// </summary>
	private static int RawVerifyDataEx(byte[] certificate, string dataText, byte[] dataBytes, string signText, byte[] signBytes, out NativeResult signerInfo)
	{
		NativeBuffer dataBuffer, infoBuffer;
		NativeBuffer certificateBuffer = null;
		NativeBuffer signBytesBuffer;
		NativeBuffer signTextBuffer = null;
		signBytesBuffer = null;
		dataBuffer = null;
		infoBuffer = null;
		signerInfo = default(NativeResult);
		signerInfo.Succeeded = false;
		signerInfo.Handle = IntPtr.Zero;
		try
		{
			certificateBuffer = new NativeBuffer();
			dataBuffer = new NativeBuffer();
			signTextBuffer = new NativeBuffer();
			signBytesBuffer = new NativeBuffer();
			infoBuffer = new NativeBuffer(164);
			Marshal.WriteInt32(infoBuffer.GetPointer(), 0);
			// Unlike the other inputs, certificate is wrapped without a null check and has no text
			// form.
			certificateBuffer = new NativeBuffer(certificate);
			if (dataText != null)
			{
				dataBuffer = new NativeBuffer(dataText, false);
			}
			else if (dataBytes != null)
			{
				dataBuffer = new NativeBuffer(dataBytes);
			}
			if (signText != null)
			{
				signTextBuffer = new NativeBuffer(signText);
			}
			else if (signBytes != null)
			{
				signBytesBuffer = new NativeBuffer(signBytes);
			}
			// The certificate pointer and length lead the argument list, followed by the same
			// arguments as EURawVerifyData.
			int errorCode = EURawVerifyDataEx(certificateBuffer.GetPointer(), certificateBuffer.GetLength(), dataBuffer.GetPointer(), dataBuffer.GetLength(), signTextBuffer.GetPointer(), signBytesBuffer.GetPointer(), signBytesBuffer.GetLength(), infoBuffer.GetPointer());
			if (errorCode != 0)
			{
				return errorCode;
			}
			// The usual hand-over: a kept block leaves the local null so finally skips it.
			signerInfo = new NativeResult(infoBuffer);
			if (signerInfo.Buffer != null)
			{
				infoBuffer = null;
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
			if (certificateBuffer != null)
			{
				certificateBuffer.Dispose();
			}
			if (signTextBuffer != null)
			{
				signTextBuffer.Dispose();
			}
			if (signBytesBuffer != null)
			{
				signBytesBuffer.Dispose();
			}
			if (dataBuffer != null)
			{
				dataBuffer.Dispose();
			}

			if (infoBuffer != null)
			{
				// Reached whenever signerInfo did not take the block, including on a non-zero
				// return and on exceptions.
				ReleaseBufferDefault(infoBuffer);
			}
		}
		return 0;
	}
}
