/*
 * Wraps native calls for ASiC containers, PDF and XAdES signatures and sender information in
 * static methods that each turn managed arguments into NativeBuffer instances, call one native
 * entry point, and convert its outputs back into managed values. Most wrappers return an int code:
 * the native call's nonzero result unchanged, a NativeException's own code, 65535 for any other
 * exception, or 0 on success. Out parameters are set to null or default before any work, so
 * callers see them filled only after a zero return. Buffers are released in finally blocks on
 * every path, and the Ctx variants construct their output buffers with the same context handle
 * they pass to the native call. The sender-info helpers share NativeResult2 state: ShowSenderInfo
 * reads it, and ReleaseSenderInfo frees it through FreeSenderInfo and then clears its fields.
 */
using System;
using System.Runtime.InteropServices;

public sealed partial class NativeInterop
{
	/// <summary>
	/// Builds a container from a names array and a payloads array and returns its bytes in output.
	/// The result is 0 with output set, or an error code with output left null.
	/// </summary>
	private static int ASiCCreateEmptySign (AlgorithmId2 containerType, Channel signType, string[] names, byte[][] payloads, out byte[] output)
	{
		NativeBuffer outputBuffer = null;
		NativeBuffer namesBuffer = null;

		// Both array handles start at IntPtr.Zero, so the finally block passes defined values to
		// FreeArrays even when AllocateArrays throws before assigning them.
		nint arrayPointers = IntPtr.Zero;
		nint arraySizes = IntPtr.Zero;
		// Assigned before the try because C# requires every out parameter to be set on each return
		// path, including the early error returns inside the try.
		output = null;

		try
		{
			namesBuffer = new NativeBuffer (names);
			// AllocateArrays writes its two handles back through the ref arguments, and those
			// handles go to the native call unchanged.
			NativeBuffer.AllocateArrays (payloads, ref arrayPointers, ref arraySizes);

			// Constructed with true, like the other byte outputs in this file; its pointer and
			// size pointer are handed to the native call, and ToBytes reads the result only after
			// success.
			outputBuffer = new NativeBuffer (true);

			// Enum arguments are cast to int for the native signature. A nonzero return is passed
			// up unchanged, and output stays null.
			int error = EUASiCCreateEmptySign ((int) containerType, (int) signType, namesBuffer.GetPointer (), arrayPointers, arraySizes, outputBuffer.GetPointer (), outputBuffer.GetSizePointer ());
			if (error != 0)
				return error;

			output = outputBuffer.ToBytes ();
		}

		catch (NativeException exception)
		{
			// A NativeException carries its own code, which is returned in place of the generic
			// 65535 used for every other exception.
			return exception.GetErrorCode ();
		}

		catch (Exception)
		{
			return 65535;
		}

		finally
		{
			if (namesBuffer != null)
				namesBuffer.Dispose ();

			// FreeArrays takes payloads.Length as its count and runs on every path, success or
			// failure, after the names buffer is disposed.
			NativeBuffer.FreeArrays (payloads.Length, arrayPointers, arraySizes);

			if (outputBuffer != null)
				outputBuffer.Dispose ();
		}

		// Reached only when the native call returned 0 and output has been filled.
		return 0;
	}

	/// <summary>
	/// First half of a split ASiC signing: from the input data it produces a name as text and two
	/// byte blocks, all of which stay null unless the native call returns 0.
	/// </summary>
	private static int ASiCCreateSignerBegin (int level, AlgorithmId2 containerType, Channel signType, string[] names, byte[] data, out string name, out byte[] first, out byte[] second)
	{
		NativeBuffer dataBuffer = null;
		NativeBuffer namesBuffer = null;
		NativeBuffer nameBuffer = null;
		NativeBuffer firstBuffer = null;
		NativeBuffer secondBuffer = null;

		name = null;
		first = null;
		second = null;

		try
		{
			dataBuffer = new NativeBuffer (data);
			namesBuffer = new NativeBuffer (names);
			// Constructed with false and later read with ToText, unlike the two buffers built with
			// true that are read with ToBytes.
			nameBuffer = new NativeBuffer (false);
			firstBuffer = new NativeBuffer (true);
			secondBuffer = new NativeBuffer (true);

			// The input data goes as a pointer plus size, and each byte output passes a pointer
			// and a size pointer.
			int error = EUASiCCreateSignerBegin (level, (int) containerType, (int) signType, namesBuffer.GetPointer (), dataBuffer.GetPointer (), dataBuffer.GetSize (), nameBuffer.GetPointer (), firstBuffer.GetPointer (), firstBuffer.GetSizePointer (), secondBuffer.GetPointer (), secondBuffer.GetSizePointer ());
			if (error != 0)
				return error;

			// The outputs are read only after a zero error; if a conversion throws, the general
			// catch turns it into 65535.
			name = nameBuffer.ToText ();
			first = firstBuffer.ToBytes ();
			second = secondBuffer.ToBytes ();
		}

		catch (NativeException exception)
		{
			return exception.GetErrorCode ();
		}

		catch (Exception)
		{
			return 65535;
		}

		finally
		{
			// A buffer is disposed only if its constructor completed; a throw partway through the
			// try leaves the later locals null, and they are skipped.
			if (namesBuffer != null)
				namesBuffer.Dispose ();

			if (dataBuffer != null)
				dataBuffer.Dispose ();

			if (nameBuffer != null)
				nameBuffer.Dispose ();

			if (firstBuffer != null)
				firstBuffer.Dispose ();

			if (secondBuffer != null)
				secondBuffer.Dispose ();
		}

		return 0;
	}

	/// <summary>
	/// Like ASiCCreateSignerBegin, but also passes an optional certificate. A null certificate goes to the
	/// native call as an empty buffer.
	/// </summary>
	private static int ASiCCreateSignerBeginEx (byte[] certificate, int level, AlgorithmId2 containerType, Channel signType, string[] names, byte[] data, out string name, out byte[] first, out byte[] second)
	{
		NativeBuffer certificateBuffer = null;
		NativeBuffer firstBuffer = null;
		NativeBuffer secondBuffer = null;
		NativeBuffer dataBuffer = null;
		NativeBuffer nameBuffer = null;
		NativeBuffer namesBuffer = null;

		name = null;
		first = null;
		second = null;

		try
		{
			certificateBuffer = new NativeBuffer ();

			if (certificate != null)
				certificateBuffer = new NativeBuffer (certificate);

			dataBuffer = new NativeBuffer (data);
			namesBuffer = new NativeBuffer (names);
			nameBuffer = new NativeBuffer (false);
			firstBuffer = new NativeBuffer (true);
			secondBuffer = new NativeBuffer (true);

			// The certificate pointer and size come first, ahead of the same arguments that
			// ASiCCreateSignerBegin passes.
			int error = EUASiCCreateSignerBeginEx (certificateBuffer.GetPointer (), certificateBuffer.GetSize (), level, (int) containerType, (int) signType, namesBuffer.GetPointer (), dataBuffer.GetPointer (), dataBuffer.GetSize (), nameBuffer.GetPointer (), firstBuffer.GetPointer (), firstBuffer.GetSizePointer (), secondBuffer.GetPointer (), secondBuffer.GetSizePointer ());
			if (error != 0)
				return error;

			name = nameBuffer.ToText ();
			first = firstBuffer.ToBytes ();
			second = secondBuffer.ToBytes ();
		}

		catch (NativeException exception)
		{
			return exception.GetErrorCode ();
		}

		catch (Exception)
		{
			return 65535;
		}

		finally
		{
			// Disposes whichever certificate buffer the local holds when the finally block runs.
			if (certificateBuffer != null)
				certificateBuffer.Dispose ();

			if (namesBuffer != null)
				namesBuffer.Dispose ();

			if (dataBuffer != null)
				dataBuffer.Dispose ();

			if (nameBuffer != null)
				nameBuffer.Dispose ();

			if (firstBuffer != null)
				firstBuffer.Dispose ();

			if (secondBuffer != null)
				secondBuffer.Dispose ();
		}

		return 0;
	}

	/// <summary>
	/// Completes an ASiC signature from a name, a state block and a sign block, and returns the
	/// finished bytes in output.
	/// </summary>
	private static int ASiCCreateSignerEnd (AlgorithmId2 containerType, Channel signType, int level, string name, byte[] state, byte[] sign, out byte[] output)
	{
		NativeBuffer signBuffer = null;
		NativeBuffer nameBuffer = null;
		NativeBuffer stateBuffer = null;
		NativeBuffer outputBuffer = null;

		output = null;

		try
		{
			signBuffer = new NativeBuffer (sign);
			// The name is marshalled from a managed string, while the state and sign inputs each
			// travel as a pointer plus size.
			nameBuffer = new NativeBuffer (name);
			stateBuffer = new NativeBuffer (state);
			outputBuffer = new NativeBuffer (true);

			// The level is passed after the two enum casts here, while the begin calls take it
			// first.
			int error = EUASiCCreateSignerEnd ((int) containerType, (int) signType, level, nameBuffer.GetPointer (), stateBuffer.GetPointer (), stateBuffer.GetSize (), signBuffer.GetPointer (), signBuffer.GetSize (), outputBuffer.GetPointer (), outputBuffer.GetSizePointer ());
			if (error != 0)
				return error;

			output = outputBuffer.ToBytes ();
		}

		catch (NativeException exception)
		{
			return exception.GetErrorCode ();
		}

		catch (Exception)
		{
			return 65535;
		}

		finally
		{
			// All four buffers are disposed in the finally block, whether the call succeeded or
			// not.
			if (signBuffer != null)
				signBuffer.Dispose ();

			if (nameBuffer != null)
				nameBuffer.Dispose ();

			if (stateBuffer != null)
				stateBuffer.Dispose ();

			if (outputBuffer != null)
				outputBuffer.Dispose ();
		}

		return 0;
	}

	/// <summary>
	/// Removes the signature at index from the container bytes and returns the resulting bytes. The
	/// index is passed through without any checks in this method.
	/// </summary>
	private static int ASiCRemoveSign (int index, byte[] data, out byte[] output)
	{
		NativeBuffer dataBuffer = null;
		NativeBuffer outputBuffer = null;
		output = null;

		try
		{
			dataBuffer = new NativeBuffer (data);
			outputBuffer = new NativeBuffer (true);

			int error = EUASiCRemoveSign (index, dataBuffer.GetPointer (), dataBuffer.GetSize (), outputBuffer.GetPointer (), outputBuffer.GetSizePointer ());
			if (error != 0)
				return error;

			// output is set only when error is 0.
			output = outputBuffer.ToBytes ();
		}

		catch (NativeException exception)
		{
			return exception.GetErrorCode ();
		}

		catch (Exception)
		{
			return 65535;
		}

		finally
		{
			if (dataBuffer != null)
				dataBuffer.Dispose ();

			if (outputBuffer != null)
				outputBuffer.Dispose ();
		}

		return 0;
	}

	private static int PDFGetSignType (int index, byte[] data, out AlgorithmId algorithm)
	{
		NativeBuffer dataBuffer = null;
		NativeBuffer valueBuffer = null;
		algorithm = default (AlgorithmId);

		try
		{
			dataBuffer = new NativeBuffer (data);
			// A DwordSize buffer serves as the slot for the native call's result, and ReadInt32
			// reads it back after success.
			valueBuffer = new NativeBuffer (NativeBuffer.DwordSize);

			int error = EUPDFGetSignType (index, dataBuffer.GetPointer (), dataBuffer.GetSize (), valueBuffer.GetPointer ());
			if (error != 0)
				return error;

			// The cast to AlgorithmId applies no range check, so a native value outside the
			// declared names still becomes an enum value.
			algorithm = (AlgorithmId) valueBuffer.ReadInt32 ();
		}

		catch (NativeException exception)
		{
			return exception.GetErrorCode ();
		}

		catch (Exception)
		{
			return 65535;
		}

		finally
		{
			if (dataBuffer != null)
				dataBuffer.Dispose ();

			if (valueBuffer != null)
				valueBuffer.Dispose ();
		}

		return 0;
	}

	/// <summary>
	/// count stays 0 on any failure, which looks the same as zero signatures unless the return code
	/// is checked.
	/// </summary>
	private static int PDFGetSignsCount (byte[] data, out int count)
	{
		NativeBuffer dataBuffer = null;
		NativeBuffer countBuffer = null;
		count = 0;

		try
		{
			dataBuffer = new NativeBuffer (data);
			countBuffer = new NativeBuffer (NativeBuffer.DwordSize);

			int error = EUPDFGetSignsCount (dataBuffer.GetPointer (), dataBuffer.GetSize (), countBuffer.GetPointer ());
			if (error != 0)
				return error;

			// Read only after a zero return, so a failed call never reaches this read.
			count = countBuffer.ReadInt32 ();
		}

		catch (NativeException exception)
		{
			return exception.GetErrorCode ();
		}

		catch (Exception)
		{
			return 65535;
		}

		finally
		{
			if (dataBuffer != null)
				dataBuffer.Dispose ();

			if (countBuffer != null)
				countBuffer.Dispose ();
		}

		return 0;
	}

	/// <summary>
	/// Reads the signer record at index from PDF data and also returns a byte output, both valid
	/// only after a zero return.
	/// </summary>
	private static int PDFGetSignerInfo (int index, byte[] data, out DetailedRecord record, out byte[] output)
	{
		NativeBuffer outputBuffer = null;
		NativeBuffer dataBuffer = null;
		NativeBuffer pointerBuffer = null;
		record = default (DetailedRecord);
		output = null;

		try
		{
			dataBuffer = new NativeBuffer (data);
			// A slot the size of one pointer receives a native pointer to the signer record.
			pointerBuffer = new NativeBuffer (Marshal.SizeOf (typeof (nint)));

			// Zeroed before the call so the slot holds a null pointer unless the native call
			// writes one.
			Marshal.WriteIntPtr (pointerBuffer.GetPointer (), IntPtr.Zero);
			outputBuffer = new NativeBuffer (true);

			int error = EUPDFGetSignerInfo (index, dataBuffer.GetPointer (), dataBuffer.GetSize (), pointerBuffer.GetPointer (), outputBuffer.GetPointer (), outputBuffer.GetSizePointer ());
			if (error != 0)
				return error;

			// The DetailedRecord is built from the pointer read out of the slot, and the byte
			// output is read after it.
			record = new DetailedRecord (pointerBuffer.ReadPointer (false));
			output = outputBuffer.ToBytes ();
		}

		catch (NativeException exception)
		{
			return exception.GetErrorCode ();
		}

		catch (Exception)
		{
			return 65535;
		}

		finally
		{
			if (dataBuffer != null)
				dataBuffer.Dispose ();

			// Runs on every path with IntPtr.Zero as the context, whereas the Ctx variant passes
			// its context handle here.
			ReleaseBuffer (pointerBuffer, IntPtr.Zero);

			if (outputBuffer != null)
				outputBuffer.Dispose ();
		}

		return 0;
	}

	/// <summary>
	/// Reads time information for the signature at index; the descriptor stays default on failure.
	/// </summary>
	private static int PDFGetSignTimeInfo (int index, byte[] data, out Descriptor descriptor)
	{
		NativeBuffer dataBuffer = null;
		NativeBuffer pointerBuffer = null;
		descriptor = default (Descriptor);

		try
		{
			dataBuffer = new NativeBuffer (data);
			pointerBuffer = new NativeBuffer (Marshal.SizeOf (typeof (nint)));

			// The slot starts as a null pointer, so it holds a known value if the native call does
			// not write it.
			Marshal.WriteIntPtr (pointerBuffer.GetPointer (), IntPtr.Zero);

			int error = EUPDFGetSignTimeInfo (index, dataBuffer.GetPointer (), dataBuffer.GetSize (), pointerBuffer.GetPointer ());
			if (error != 0)
				return error;

			// The Descriptor wraps the pointer read from the slot.
			descriptor = new Descriptor (pointerBuffer.ReadPointer (false));
		}

		catch (NativeException exception)
		{
			return exception.GetErrorCode ();
		}

		catch (Exception)
		{
			return 65535;
		}

		finally
		{
			if (dataBuffer != null)
				dataBuffer.Dispose ();

			// FreeTimeInfo receives the slot buffer itself and runs on every path, errors
			// included.
			FreeTimeInfo (pointerBuffer);
		}

		return 0;
	}

	/// <summary>
	/// Context variant of PDFGetSignerInfo. The output buffer and the final release are both
	/// tied to the same context, so memory is returned to the context that allocated it.
	/// </summary>
	private static int CtxPDFGetSignerInfo (nint context, int index, byte[] data, out DetailedRecord record, out byte[] output)
	{
		NativeBuffer outputBuffer = null;
		NativeBuffer dataBuffer = null;
		NativeBuffer pointerBuffer = null;
		record = default (DetailedRecord);
		output = null;

		try
		{
			dataBuffer = new NativeBuffer (data);
			pointerBuffer = new NativeBuffer (Marshal.SizeOf (typeof (nint)));

			// The pointer slot is zeroed before the context-bound output buffer is created.
			Marshal.WriteIntPtr (pointerBuffer.GetPointer (), IntPtr.Zero);

			// Constructed with the context, unlike the single-argument output buffers in the
			// non-context wrappers.
			outputBuffer = new NativeBuffer (true, context);

			// The context is the first native argument, and the rest match PDFGetSignerInfo.
			int error = EUCtxPDFGetSignerInfo (context, index, dataBuffer.GetPointer (), dataBuffer.GetSize (), pointerBuffer.GetPointer (), outputBuffer.GetPointer (), outputBuffer.GetSizePointer ());
			if (error != 0)
				return error;

			record = new DetailedRecord (pointerBuffer.ReadPointer (false));
			output = outputBuffer.ToBytes ();
		}

		catch (NativeException exception)
		{
			return exception.GetErrorCode ();
		}

		catch (Exception)
		{
			return 65535;
		}

		finally
		{
			if (dataBuffer != null)
				dataBuffer.Dispose ();

			ReleaseBuffer (pointerBuffer, context);

			if (outputBuffer != null)
				outputBuffer.Dispose ();
		}

		return 0;
	}

	/// <summary>
	/// Signs data with the given algorithm and returns the signed bytes; the algorithm is cast to
	/// int and passed after the data size.
	/// </summary>
	private static int PDFSignData (byte[] data, AlgorithmId algorithm, out byte[] output)
	{
		NativeBuffer dataBuffer = null;
		NativeBuffer outputBuffer = null;
		output = null;

		try
		{
			dataBuffer = new NativeBuffer (data);
			outputBuffer = new NativeBuffer (true);

			int error = EUPDFSignData (dataBuffer.GetPointer (), dataBuffer.GetSize (), (int) algorithm, outputBuffer.GetPointer (), outputBuffer.GetSizePointer ());
			if (error != 0)
				return error;

			output = outputBuffer.ToBytes ();
		}

		catch (NativeException exception)
		{
			return exception.GetErrorCode ();
		}

		catch (Exception)
		{
			return 65535;
		}

		finally
		{
			if (dataBuffer != null)
				dataBuffer.Dispose ();

			if (outputBuffer != null)
				outputBuffer.Dispose ();
		}

		return 0;
	}

	private static int PDFVerifyData (int index, byte[] data, out NativeResult result)
	{
		NativeBuffer dataBuffer = null;
		NativeBuffer resultBuffer = null;

		// The result starts unsuccessful with a zero handle, so a caller that ignores the return
		// code still sees a failed result.
		result = default (NativeResult);
		result.Succeeded = false;
		result.Handle = IntPtr.Zero;

		try
		{
			// A fixed 164-byte block is allocated for the result, and only its first Int32 is
			// zeroed before the call.
			resultBuffer = new NativeBuffer (164);

			Marshal.WriteInt32 (resultBuffer.GetPointer (), 0);

			dataBuffer = new NativeBuffer (data);

			int error = EUPDFVerifyData (index, dataBuffer.GetPointer (), dataBuffer.GetSize (), resultBuffer.GetPointer ());
			if (error != 0)
				return error;

			// The NativeResult is built from the buffer object itself, not from values copied out
			// of it.
			result = new NativeResult (resultBuffer);

			// When the result keeps the buffer, the local is cleared so the finally block does not
			// release memory the result now holds.
			if (result.Buffer != null)
				resultBuffer = null;
		}

		catch (NativeException exception)
		{
			return exception.GetErrorCode ();
		}

		catch (Exception)
		{
			return 65535;
		}

		finally
		{
			if (dataBuffer != null)
				dataBuffer.Dispose ();

			// Runs for failed calls and for results that did not take the buffer.
			if (resultBuffer != null)
				ReleaseBufferDefault (resultBuffer);
		}

		return 0;
	}

	/// <summary>
	/// Signs with a context and key algorithm. The output is allocated and freed against the same
	/// context.
	/// </summary>
	private static int CtxPDFSignData (nint context, int keyAlgorithm, byte[] data, AlgorithmId algorithm, out byte[] output)
	{
		NativeBuffer dataBuffer = null;
		NativeBuffer outputBuffer = null;
		output = null;

		try
		{
			dataBuffer = new NativeBuffer (data);
			outputBuffer = new NativeBuffer (true, context);

			// keyAlgorithm is passed as a raw int, while algorithm is the enum cast; they are
			// separate native arguments.
			int error = EUCtxPDFSignData (context, keyAlgorithm, dataBuffer.GetPointer (), dataBuffer.GetSize (), (int) algorithm, outputBuffer.GetPointer (), outputBuffer.GetSizePointer ());
			if (error != 0)
				return error;

			output = outputBuffer.ToBytes ();
		}

		catch (NativeException exception)
		{
			return exception.GetErrorCode ();
		}

		catch (Exception)
		{
			return 65535;
		}

		finally
		{
			if (dataBuffer != null)
				dataBuffer.Dispose ();

			if (outputBuffer != null)
				outputBuffer.Dispose ();
		}

		return 0;
	}

	/// <summary>
	/// PDF counterpart of ASiCCreateSignerBegin: signType is a plain int, and no names array is
	/// passed.
	/// </summary>
	private static int PDFCreateSignerBegin (int signType, byte[] data, out string name, out byte[] first, out byte[] second)
	{
		NativeBuffer dataBuffer = null;
		NativeBuffer nameBuffer = null;
		NativeBuffer firstBuffer = null;
		NativeBuffer secondBuffer = null;
		name = null;
		first = null;
		second = null;

		try
		{
			dataBuffer = new NativeBuffer (data);
			nameBuffer = new NativeBuffer (false);
			firstBuffer = new NativeBuffer (true);
			secondBuffer = new NativeBuffer (true);

			int error = EUPDFCreateSignerBegin (signType, dataBuffer.GetPointer (), dataBuffer.GetSize (), nameBuffer.GetPointer (), firstBuffer.GetPointer (), firstBuffer.GetSizePointer (), secondBuffer.GetPointer (), secondBuffer.GetSizePointer ());
			if (error != 0)
				return error;

			name = nameBuffer.ToText ();
			first = firstBuffer.ToBytes ();
			second = secondBuffer.ToBytes ();
		}

		catch (NativeException exception)
		{
			return exception.GetErrorCode ();
		}

		catch (Exception)
		{
			return 65535;
		}

		finally
		{
			if (dataBuffer != null)
				dataBuffer.Dispose ();

			if (nameBuffer != null)
				nameBuffer.Dispose ();

			if (firstBuffer != null)
				firstBuffer.Dispose ();

			if (secondBuffer != null)
				secondBuffer.Dispose ();
		}

		return 0;
	}

	/// <summary>
	/// Takes the original data again, together with the algorithm, name and sign block, whereas the
	/// ASiC end call takes a state block instead of the data.
	/// </summary>
	private static int PDFCreateSignerEnd (byte[] data, AlgorithmId algorithm, string name, byte[] sign, out byte[] output)
	{
		NativeBuffer dataBuffer = null;
		NativeBuffer nameBuffer = null;
		NativeBuffer signBuffer = null;
		NativeBuffer outputBuffer = null;
		output = null;

		try
		{
			dataBuffer = new NativeBuffer (data);
			nameBuffer = new NativeBuffer (name);
			signBuffer = new NativeBuffer (sign);
			outputBuffer = new NativeBuffer (true);

			int error = EUPDFCreateSignerEnd (dataBuffer.GetPointer (), dataBuffer.GetSize (), (int) algorithm, nameBuffer.GetPointer (), signBuffer.GetPointer (), signBuffer.GetSize (), outputBuffer.GetPointer (), outputBuffer.GetSizePointer ());
			if (error != 0)
				return error;

			output = outputBuffer.ToBytes ();
		}

		catch (NativeException exception)
		{
			return exception.GetErrorCode ();
		}

		catch (Exception)
		{
			return 65535;
		}

		finally
		{
			if (dataBuffer != null)
				dataBuffer.Dispose ();

			if (nameBuffer != null)
				nameBuffer.Dispose ();

			if (signBuffer != null)
				signBuffer.Dispose ();

			if (outputBuffer != null)
				outputBuffer.Dispose ();
		}

		return 0;
	}

	/// <summary>
	/// Asks whether the signature at index covers all content; flag stays false on any failure.
	/// </summary>
	private static int ASiCIsAllContentCovered (int index, byte[] data, out bool flag)
	{
		NativeBuffer dataBuffer = null;
		NativeBuffer flagBuffer = null;
		flag = false;

		try
		{
			dataBuffer = new NativeBuffer (data);
			flagBuffer = new NativeBuffer (NativeBuffer.DwordSize);

			int error = EUASiCIsAllContentCovered (index, dataBuffer.GetPointer (), dataBuffer.GetSize (), flagBuffer.GetPointer ());
			if (error != 0)
				return error;

			// ReadBoolean turns the DwordSize slot into the flag, and only after a zero return.
			flag = flagBuffer.ReadBoolean ();
		}

		catch (NativeException exception)
		{
			return exception.GetErrorCode ();
		}

		catch (Exception)
		{
			return 65535;
		}

		finally
		{
			if (dataBuffer != null)
				dataBuffer.Dispose ();

			if (flagBuffer != null)
				flagBuffer.Dispose ();
		}

		return 0;
	}

	/// <summary>
	/// Reports the kind of the XAdES data as a Request; kind stays default on failure.
	/// </summary>
	private static int XAdESGetType (byte[] data, out Request kind)
	{
		NativeBuffer dataBuffer = null;
		NativeBuffer kindBuffer = null;
		kind = default (Request);

		try
		{
			dataBuffer = new NativeBuffer (data);
			// The slot has the same DwordSize as in the other scalar readers.
			kindBuffer = new NativeBuffer (NativeBuffer.DwordSize);

			int error = EUXAdESGetType (dataBuffer.GetPointer (), dataBuffer.GetSize (), kindBuffer.GetPointer ());
			if (error != 0)
				return error;

			// The kind is read as a raw value and cast without checks, as in PDFGetSignType.
			kind = (Request) kindBuffer.ReadValue ();
		}

		catch (NativeException exception)
		{
			return exception.GetErrorCode ();
		}

		catch (Exception)
		{
			return 65535;
		}

		finally
		{
			if (dataBuffer != null)
				dataBuffer.Dispose ();

			if (kindBuffer != null)
				kindBuffer.Dispose ();
		}

		return 0;
	}

	/// <summary>
	/// Same shape as PDFGetSignsCount: a failed call leaves count at 0.
	/// </summary>
	private static int XAdESGetSignsCount (byte[] data, out int count)
	{
		NativeBuffer dataBuffer = null;
		NativeBuffer countBuffer = null;
		count = 0;

		try
		{
			dataBuffer = new NativeBuffer (data);
			countBuffer = new NativeBuffer (NativeBuffer.DwordSize);

			int error = EUXAdESGetSignsCount (dataBuffer.GetPointer (), dataBuffer.GetSize (), countBuffer.GetPointer ());
			if (error != 0)
				return error;

			count = countBuffer.ReadInt32 ();
		}

		catch (NativeException exception)
		{
			return exception.GetErrorCode ();
		}

		catch (Exception)
		{
			return 65535;
		}

		finally
		{
			if (dataBuffer != null)
				dataBuffer.Dispose ();

			if (countBuffer != null)
				countBuffer.Dispose ();
		}

		return 0;
	}

	/// <summary>
	/// Reads the level of the signature at index; level stays default unless the call returns 0.
	/// </summary>
	private static int XAdESGetSignLevel (int index, byte[] data, out KeyKind level)
	{
		NativeBuffer dataBuffer = null;
		NativeBuffer levelBuffer = null;
		level = default (KeyKind);

		try
		{
			dataBuffer = new NativeBuffer (data);
			levelBuffer = new NativeBuffer (NativeBuffer.DwordSize);

			int error = EUXAdESGetSignLevel (index, dataBuffer.GetPointer (), dataBuffer.GetSize (), levelBuffer.GetPointer ());
			if (error != 0)
				return error;

			// ReadValue is cast to KeyKind with no range check.
			level = (KeyKind) levelBuffer.ReadValue ();
		}

		catch (NativeException exception)
		{
			return exception.GetErrorCode ();
		}

		catch (Exception)
		{
			return 65535;
		}

		finally
		{
			if (dataBuffer != null)
				dataBuffer.Dispose ();

			if (levelBuffer != null)
				levelBuffer.Dispose ();
		}

		return 0;
	}

	/// <summary>
	/// XAdES counterpart of PDFGetSignerInfo with the same slot and output handling.
	/// </summary>
	private static int XAdESGetSignerInfo (int index, byte[] data, out DetailedRecord record, out byte[] output)
	{
		NativeBuffer outputBuffer = null;
		NativeBuffer dataBuffer = null;
		NativeBuffer pointerBuffer = null;
		record = default (DetailedRecord);
		output = null;

		try
		{
			dataBuffer = new NativeBuffer (data);
			pointerBuffer = new NativeBuffer (Marshal.SizeOf (typeof (nint)));

			// Zeroed so the slot holds a null pointer unless the native call writes one.
			Marshal.WriteIntPtr (pointerBuffer.GetPointer (), IntPtr.Zero);
			outputBuffer = new NativeBuffer (true);

			int error = EUXAdESGetSignerInfo (index, dataBuffer.GetPointer (), dataBuffer.GetSize (), pointerBuffer.GetPointer (), outputBuffer.GetPointer (), outputBuffer.GetSizePointer ());
			if (error != 0)
				return error;

			record = new DetailedRecord (pointerBuffer.ReadPointer (false));
			output = outputBuffer.ToBytes ();
		}

		catch (NativeException exception)
		{
			return exception.GetErrorCode ();
		}

		catch (Exception)
		{
			return 65535;
		}

		finally
		{
			if (dataBuffer != null)
				dataBuffer.Dispose ();

			// Releases the slot on every path, with IntPtr.Zero as the context.
			ReleaseBuffer (pointerBuffer, IntPtr.Zero);

			if (outputBuffer != null)
				outputBuffer.Dispose ();
		}

		return 0;
	}

	/// <summary>
	/// XAdES counterpart of PDFGetSignTimeInfo.
	/// </summary>
	private static int XAdESGetSignTimeInfo (int index, byte[] data, out Descriptor descriptor)
	{
		NativeBuffer dataBuffer = null;
		NativeBuffer pointerBuffer = null;
		descriptor = default (Descriptor);

		try
		{
			dataBuffer = new NativeBuffer (data);
			pointerBuffer = new NativeBuffer (Marshal.SizeOf (typeof (nint)));

			Marshal.WriteIntPtr (pointerBuffer.GetPointer (), IntPtr.Zero);

			int error = EUXAdESGetSignTimeInfo (index, dataBuffer.GetPointer (), dataBuffer.GetSize (), pointerBuffer.GetPointer ());
			if (error != 0)
				return error;

			descriptor = new Descriptor (pointerBuffer.ReadPointer (false));
		}

		catch (NativeException exception)
		{
			return exception.GetErrorCode ();
		}

		catch (Exception)
		{
			return 65535;
		}

		finally
		{
			if (dataBuffer != null)
				dataBuffer.Dispose ();

			// Frees the time information through the slot buffer, whether the call succeeded or
			// failed.
			FreeTimeInfo (pointerBuffer);
		}

		return 0;
	}

	/// <summary>
	/// Lists the reference names of the signature at index; names stays null on failure.
	/// </summary>
	private static int XAdESGetSignReferences (int index, byte[] data, out string[] names)
	{
		NativeBuffer dataBuffer = null;
		NativeBuffer namesBuffer = null;
		names = null;

		try
		{
			dataBuffer = new NativeBuffer (data);
			// Built with false, like the text outputs, and read with ToStrings into a string
			// array.
			namesBuffer = new NativeBuffer (false);

			int error = EUXAdESGetSignReferences (index, dataBuffer.GetPointer (), dataBuffer.GetSize (), namesBuffer.GetPointer ());
			if (error != 0)
				return error;

			names = namesBuffer.ToStrings ();
		}

		catch (NativeException exception)
		{
			return exception.GetErrorCode ();
		}

		catch (Exception)
		{
			return 65535;
		}

		finally
		{
			if (dataBuffer != null)
				dataBuffer.Dispose ();

			if (namesBuffer != null)
				namesBuffer.Dispose ();
		}

		return 0;
	}

	/// <summary>
	/// Returns the bytes of the reference given by name from the signed data.
	/// </summary>
	private static int XAdESGetReference (byte[] data, string name, out byte[] output)
	{
		NativeBuffer outputBuffer = null;
		NativeBuffer dataBuffer = null;
		NativeBuffer nameBuffer = null;
		output = null;

		try
		{
			dataBuffer = new NativeBuffer (data);
			// The name is marshalled from a managed string, while the data travels as a pointer
			// plus size.
			nameBuffer = new NativeBuffer (name);
			outputBuffer = new NativeBuffer (true);

			int error = EUXAdESGetReference (dataBuffer.GetPointer (), dataBuffer.GetSize (), nameBuffer.GetPointer (), outputBuffer.GetPointer (), outputBuffer.GetSizePointer ());
			if (error != 0)
				return error;

			output = outputBuffer.ToBytes ();
		}

		catch (NativeException exception)
		{
			return exception.GetErrorCode ();
		}

		catch (Exception)
		{
			return 65535;
		}

		finally
		{
			if (dataBuffer != null)
				dataBuffer.Dispose ();

			if (nameBuffer != null)
				nameBuffer.Dispose ();

			if (outputBuffer != null)
				outputBuffer.Dispose ();
		}

		return 0;
	}

	/// <summary>
	/// XAdES counterpart of ASiCCreateEmptySign: kind and level are cast to int, and the payloads
	/// go through the same array handles.
	/// </summary>
	private static int XAdESSignData (Request kind, KeyKind level, string[] names, byte[][] payloads, out byte[] output)
	{
		NativeBuffer outputBuffer = null;
		NativeBuffer namesBuffer = null;

		nint arrayPointers = IntPtr.Zero;
		nint arraySizes = IntPtr.Zero;
		output = null;

		try
		{
			namesBuffer = new NativeBuffer (names);
			// Allocated after the names buffer; if this throws, the finally block still disposes
			// the names buffer and then calls FreeArrays.
			NativeBuffer.AllocateArrays (payloads, ref arrayPointers, ref arraySizes);

			outputBuffer = new NativeBuffer (true);

			int error = EUXAdESSignData ((int) kind, (int) level, namesBuffer.GetPointer (), arrayPointers, arraySizes, outputBuffer.GetPointer (), outputBuffer.GetSizePointer ());
			if (error != 0)
				return error;

			output = outputBuffer.ToBytes ();
		}

		catch (NativeException exception)
		{
			return exception.GetErrorCode ();
		}

		catch (Exception)
		{
			return 65535;
		}

		finally
		{
			if (namesBuffer != null)
				namesBuffer.Dispose ();

			// Frees the payload arrays on every path, using payloads.Length as the count.
			NativeBuffer.FreeArrays (payloads.Length, arrayPointers, arraySizes);

			if (outputBuffer != null)
				outputBuffer.Dispose ();
		}

		return 0;
	}

	/// <summary>
	/// Same as PDFVerifyData, but for XAdES data. Names and payloads are optional, and a null array
	/// is passed to the native call as a null pointer.
	/// </summary>
	private static int XAdESVerifyData (string[] names, byte[][] payloads, int index, byte[] data, out NativeResult result)
	{
		NativeBuffer resultBuffer = null;
		NativeBuffer namesBuffer = null;
		NativeBuffer dataBuffer = null;

		nint arrayPointers = IntPtr.Zero;
		nint arraySizes = IntPtr.Zero;
		result = default (NativeResult);
		result.Succeeded = false;
		result.Handle = IntPtr.Zero;

		try
		{
			// Starts as an empty NativeBuffer and is replaced when names is given.
			namesBuffer = new NativeBuffer ();

			if (names != null)
				namesBuffer = new NativeBuffer (names);

			// When payloads is null, both handles stay IntPtr.Zero and are passed as zero.
			if (payloads != null)
				NativeBuffer.AllocateArrays (payloads, ref arrayPointers, ref arraySizes);

			resultBuffer = new NativeBuffer (164);

			// Only the first Int32 of the block is zeroed, as in PDFVerifyData.
			Marshal.WriteInt32 (resultBuffer.GetPointer (), 0);

			dataBuffer = new NativeBuffer (data);

			// The names and arrays come first and the index after them, the reverse of the PDF
			// verify call's argument order.
			int error = EUXAdESVerifyData (namesBuffer.GetPointer (), arrayPointers, arraySizes, index, dataBuffer.GetPointer (), dataBuffer.GetSize (), resultBuffer.GetPointer ());
			if (error != 0)
				return error;

			result = new NativeResult (resultBuffer);
			// Ownership of the result block moves to the result here, as in PDFVerifyData.
			if (result.Buffer != null)
				resultBuffer = null;
		}

		catch (NativeException exception)
		{
			return exception.GetErrorCode ();
		}

		catch (Exception)
		{
			return 65535;
		}

		finally
		{
			if (namesBuffer != null)
				namesBuffer.Dispose ();

			// Guarded by the same null check as AllocateArrays, so the arrays are freed only when
			// they were allocated.
			if (payloads != null)
				NativeBuffer.FreeArrays (payloads.Length, arrayPointers, arraySizes);

			if (dataBuffer != null)
				dataBuffer.Dispose ();

			// Releases the result block only if it is still owned locally.
			if (resultBuffer != null)
				ReleaseBufferDefault (resultBuffer);
		}

		return 0;
	}

	/// <summary>
	/// Context variant of XAdESSignData. The output is allocated and freed against the
	/// context.
	/// </summary>
	private static int CtxXAdESSignData (nint context, int keyAlgorithm, Request kind, KeyKind level, string[] names, byte[][] payloads, out byte[] output)
	{
		NativeBuffer outputBuffer = null;
		NativeBuffer namesBuffer = null;

		nint arrayPointers = IntPtr.Zero;
		nint arraySizes = IntPtr.Zero;
		output = null;

		try
		{
			namesBuffer = new NativeBuffer (names);
			NativeBuffer.AllocateArrays (payloads, ref arrayPointers, ref arraySizes);

			// The output buffer is bound to the same context that is passed to the native call.
			outputBuffer = new NativeBuffer (true, context);

			// keyAlgorithm is passed as a raw int after the context; kind and level are cast from
			// their enums.
			int error = EUCtxXAdESSignData (context, keyAlgorithm, (int) kind, (int) level, namesBuffer.GetPointer (), arrayPointers, arraySizes, outputBuffer.GetPointer (), outputBuffer.GetSizePointer ());
			if (error != 0)
				return error;

			output = outputBuffer.ToBytes ();
		}

		catch (NativeException exception)
		{
			return exception.GetErrorCode ();
		}

		catch (Exception)
		{
			return 65535;
		}

		finally
		{
			if (namesBuffer != null)
				namesBuffer.Dispose ();

			// Frees the payload arrays on every path, using payloads.Length as the count.
			NativeBuffer.FreeArrays (payloads.Length, arrayPointers, arraySizes);

			if (outputBuffer != null)
				outputBuffer.Dispose ();
		}

		return 0;
	}

	/// <summary>
	/// Context variant of XAdESGetSignerInfo. The pointer slot is released through the same
	/// context.
	/// </summary>
	private static int CtxXAdESGetSignerInfo (nint context, int index, byte[] data, out DetailedRecord record, out byte[] output)
	{
		NativeBuffer outputBuffer = null;
		NativeBuffer dataBuffer = null;
		NativeBuffer pointerBuffer = null;
		record = default (DetailedRecord);
		output = null;

		try
		{
			dataBuffer = new NativeBuffer (data);
			pointerBuffer = new NativeBuffer (Marshal.SizeOf (typeof (nint)));

			// Zeroed so the slot holds a null pointer unless the native call writes one.
			Marshal.WriteIntPtr (pointerBuffer.GetPointer (), IntPtr.Zero);

			// Created with the context, as in CtxPDFGetSignerInfo.
			outputBuffer = new NativeBuffer (true, context);

			int error = EUCtxXAdESGetSignerInfo (context, index, dataBuffer.GetPointer (), dataBuffer.GetSize (), pointerBuffer.GetPointer (), outputBuffer.GetPointer (), outputBuffer.GetSizePointer ());
			if (error != 0)
				return error;

			// The record is built from the slot pointer and the output bytes are read, both only
			// after a zero return.
			record = new DetailedRecord (pointerBuffer.ReadPointer (false));
			output = outputBuffer.ToBytes ();
		}

		catch (NativeException exception)
		{
			return exception.GetErrorCode ();
		}

		catch (Exception)
		{
			return 65535;
		}

		finally
		{
			if (dataBuffer != null)
				dataBuffer.Dispose ();

			ReleaseBuffer (pointerBuffer, context);

			if (outputBuffer != null)
				outputBuffer.Dispose ();
		}

		return 0;
	}

	/// <summary>
	/// Begins an XAdES signer from a certificate, names and payloads. It returns a name and two byte
	/// blocks, all left null on error.
	/// </summary>
	private static int XAdESCreateSignerBegin (byte[] certificate, int level, Request kind, string[] names, byte[][] payloads, out string name, out byte[] first, out byte[] second)
	{
		NativeBuffer firstBuffer = null;
		NativeBuffer secondBuffer = null;
		NativeBuffer certificateBuffer = null;
		NativeBuffer nameBuffer = null;
		NativeBuffer namesBuffer = null;

		nint arrayPointers = IntPtr.Zero;
		nint arraySizes = IntPtr.Zero;
		name = null;
		first = null;
		second = null;

		try
		{
			// Built directly from certificate, without the empty-buffer branch that
			// ASiCCreateSignerBeginEx uses.
			certificateBuffer = new NativeBuffer (certificate);
			namesBuffer = new NativeBuffer (names);
			// The payload array handles are allocated after the names buffer and before the three
			// output buffers.
			NativeBuffer.AllocateArrays (payloads, ref arrayPointers, ref arraySizes);

			nameBuffer = new NativeBuffer (false);
			firstBuffer = new NativeBuffer (true);
			secondBuffer = new NativeBuffer (true);

			// The certificate and level are passed before kind, names and the payload arrays; the
			// name and the two byte outputs come last.
			int error = EUXAdESCreateSignerBegin (certificateBuffer.GetPointer (), certificateBuffer.GetSize (), level, (int) kind, namesBuffer.GetPointer (), arrayPointers, arraySizes, nameBuffer.GetPointer (), firstBuffer.GetPointer (), firstBuffer.GetSizePointer (), secondBuffer.GetPointer (), secondBuffer.GetSizePointer ());
			if (error != 0)
				return error;

			name = nameBuffer.ToText ();
			first = firstBuffer.ToBytes ();
			second = secondBuffer.ToBytes ();
		}

		catch (NativeException exception)
		{
			return exception.GetErrorCode ();
		}

		catch (Exception)
		{
			return 65535;
		}

		finally
		{
			if (certificateBuffer != null)
				certificateBuffer.Dispose ();

			if (namesBuffer != null)
				namesBuffer.Dispose ();

			// Runs on every path with payloads.Length as the count, between the names and output
			// disposals.
			NativeBuffer.FreeArrays (payloads.Length, arrayPointers, arraySizes);

			if (nameBuffer != null)
				nameBuffer.Dispose ();

			if (firstBuffer != null)
				firstBuffer.Dispose ();

			if (secondBuffer != null)
				secondBuffer.Dispose ();
		}

		return 0;
	}

	/// <summary>
	/// Finishes a signer started earlier. The name is passed as a string, the state and sign bytes
	/// as separate buffers with explicit sizes.
	/// </summary>
	private static int XAdESCreateSignerEnd (int level, string name, byte[] state, byte[] sign, out byte[] output)
	{
		NativeBuffer signBuffer = null;
		NativeBuffer nameBuffer = null;
		NativeBuffer stateBuffer = null;
		NativeBuffer outputBuffer = null;
		output = null;

		try
		{
			signBuffer = new NativeBuffer (sign);
			nameBuffer = new NativeBuffer (name);
			stateBuffer = new NativeBuffer (state);
			outputBuffer = new NativeBuffer (true);

			// Only the level goes with the name and blocks; no container type or sign type is
			// passed, unlike ASiCCreateSignerEnd.
			int error = EUXAdESCreateSignerEnd (level, nameBuffer.GetPointer (), stateBuffer.GetPointer (), stateBuffer.GetSize (), signBuffer.GetPointer (), signBuffer.GetSize (), outputBuffer.GetPointer (), outputBuffer.GetSizePointer ());
			if (error != 0)
				return error;

			output = outputBuffer.ToBytes ();
		}

		catch (NativeException exception)
		{
			return exception.GetErrorCode ();
		}

		catch (Exception)
		{
			return 65535;
		}

		finally
		{
			// All four buffers are disposed whatever the native result.
			if (signBuffer != null)
				signBuffer.Dispose ();

			if (nameBuffer != null)
				nameBuffer.Dispose ();

			if (stateBuffer != null)
				stateBuffer.Dispose ();

			if (outputBuffer != null)
				outputBuffer.Dispose ();
		}

		return 0;
	}

	/// <summary>
	/// Passes a successful result's pointer to the native display call and returns 0 without a call
	/// when the result is unsuccessful.
	/// </summary>
	private static int ShowSenderInfo (NativeResult2 result)
	{
		try
		{
			if (!result.Succeeded)
				return 0;

			// The only catch here is for Exception, so a NativeException is reported as 65535
			// rather than by its own code.
			EUShowSenderInfo (result.Pointer);
		}

		catch (Exception)
		{
			return 65535;
		}

		return 0;
	}

	/// <summary>
	/// Frees native sender information held by buffer and then disposes the buffer; any exception
	/// is swallowed, so this method never reports failure.
	/// </summary>
	private static void FreeSenderInfo (NativeBuffer buffer, nint context)
	{
		try
		{
			// A zero pointer means there is nothing to free, and the buffer is returned
			// undisposed.
			if (buffer.GetPointer () == IntPtr.Zero)
				return;

			// A nonzero context selects the context free; IntPtr.Zero selects the plain free.
			if (context != IntPtr.Zero)
				EUCtxFreeSenderInfo (context, buffer.GetPointer ());

			else
				EUFreeSenderInfo (buffer.GetPointer ());

			// Disposed only after the native free, so a throw from the free skips disposal and is
			// swallowed by the empty catch.
			buffer.Dispose ();
		}

		catch (Exception)
		{
		}
	}

	private static void FreeSenderInfoNoContext (NativeBuffer buffer)
	{
		// Fixes the context at IntPtr.Zero, which takes the plain free branch.
		FreeSenderInfo (buffer, IntPtr.Zero);
	}

	/// <summary>
	/// Frees a NativeResult2 and resets it; returns 0 even when there was nothing to free.
	/// </summary>
	private static int ReleaseSenderInfo (ref NativeResult2 result, nint context)
	{
		try
		{
			// An unsuccessful result or a zero pointer is left as it is.
			if (!result.Succeeded || result.Pointer == IntPtr.Zero)
				return 0;

			// The result's buffer, not its Pointer field, is what goes to FreeSenderInfo.
			FreeSenderInfo (result.Buffer, context);

			// Clearing all three fields makes a second call a no-op: it sees Succeeded false and
			// returns 0.
			result.Succeeded = false;
			result.Pointer = IntPtr.Zero;
			result.Buffer = null;
		}

		catch (Exception)
		{
			return 65535;
		}

		return 0;
	}

	/// <summary>
	/// Reads sender details for enveloped data given as text or bytes. With a context, the text is
	/// decoded here and passed as bytes. Without one, the text goes to the native call, and data is
	/// used only when no text is given. The output bytes are produced only when the caller passes a
	/// non-null output array in.
	/// </summary>
	private static int GetSenderInfo (string text, byte[] data, byte[] senderCertificate, out bool flag, out DetailedRecord record, ref byte[] output, nint context)
	{
		NativeBuffer dataBuffer = null;
		NativeBuffer outputBuffer = null;
		int error;
		NativeBuffer senderCertificateBuffer = null;
		NativeBuffer flagBuffer = null;
		NativeBuffer pointerBuffer = null;
		NativeBuffer textBuffer = null;

		// output is a ref and is not reset here, so on an error return the caller's array is left
		// unchanged.
		record = default (DetailedRecord);
		flag = false;

		try
		{
			// Text and data start as empty buffers so both pointer arguments are defined whichever
			// input is given.
			textBuffer = new NativeBuffer ();
			dataBuffer = new NativeBuffer ();

			// The sender certificate is wrapped directly, without a null branch.
			senderCertificateBuffer = new NativeBuffer (senderCertificate);
			flagBuffer = new NativeBuffer (NativeBuffer.DwordSize);
			pointerBuffer = new NativeBuffer (Marshal.SizeOf (typeof (nint)));

			// The slot starts as a null pointer; ReleaseBuffer in the finally block sees it on
			// every path.
			Marshal.WriteIntPtr (pointerBuffer.GetPointer (), IntPtr.Zero);
			// An empty output buffer is used when the caller does not want output bytes.
			outputBuffer = new NativeBuffer ();

			// A non-null output on entry asks for bytes; the buffer is bound to the context, which
			// may be IntPtr.Zero.
			if (output != null)
				outputBuffer = new NativeBuffer (true, context);

			if (context != IntPtr.Zero)
			{
				// The context variant takes only bytes, so the text is decoded into data first,
				// replacing any data passed in. A decoding failure returns its code before any native
				// call is made.
				if (text != null)
				{
					error = Base64Decode (text, out data);
					if (error != 0)
						return error;
				}

				// After decoding, data holds the decoded bytes; if neither input is given, the
				// empty buffer is passed.
				if (data != null)
					dataBuffer = new NativeBuffer (data);

				// The context variant receives only data, so no text pointer appears in its
				// argument list.
				error = EUCtxGetSenderInfo (context, dataBuffer.GetPointer (), dataBuffer.GetSize (), senderCertificateBuffer.GetPointer (), senderCertificateBuffer.GetSize (), flagBuffer.GetPointer (), pointerBuffer.GetPointer (), outputBuffer.GetPointer (), outputBuffer.GetSizePointer ());
				if (error != 0)
					return error;
			}

			else
			{
				// The text takes precedence. When both text and data are given, the data is ignored
				// on this path.
				if (text != null)
					textBuffer = new NativeBuffer (text);

				else if (data != null)
					dataBuffer = new NativeBuffer (data);

				// The text pointer comes first; whichever of text or data was not used stays an
				// empty buffer.
				error = EUGetSenderInfo (textBuffer.GetPointer (), dataBuffer.GetPointer (), dataBuffer.GetSize (), senderCertificateBuffer.GetPointer (), senderCertificateBuffer.GetSize (), flagBuffer.GetPointer (), pointerBuffer.GetPointer (), outputBuffer.GetPointer (), outputBuffer.GetSizePointer ());
				if (error != 0)
					return error;
			}

			// The flag and the record are read on both paths, only after a zero return.
			flag = flagBuffer.ReadBoolean ();
			record = new DetailedRecord (pointerBuffer.ReadPointer (false));

			// With a non-null output on entry, a true flag sets output to null and a false flag
			// sets it to the returned bytes; a null output on entry stays null.
			if (output != null)
				output = flag ? null : outputBuffer.ToBytes ();
		}

		catch (NativeException exception)
		{
			return exception.GetErrorCode ();
		}

		catch (Exception)
		{
			return 65535;
		}

		finally
		{
			if (textBuffer != null)
				textBuffer.Dispose ();

			if (dataBuffer != null)
				dataBuffer.Dispose ();

			if (senderCertificateBuffer != null)
				senderCertificateBuffer.Dispose ();

			if (flagBuffer != null)
				flagBuffer.Dispose ();

			// Releases the slot with the same context that chose the native call, even on error
			// returns.
			ReleaseBuffer (pointerBuffer, context);

			if (outputBuffer != null)
				outputBuffer.Dispose ();
		}

		return 0;
	}
}
