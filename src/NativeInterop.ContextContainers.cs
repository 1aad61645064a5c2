/*
 * Static wrappers over native signing-container functions: Ctx-prefixed calls take a context
 * handle, while the ASiC, PDF, XAdES and sender or recipient calls work only on the values given.
 * Nearly every wrapper makes one native call, hands a nonzero result code to ThrowIfError, then
 * returns that same code, so the caller still sees it if ThrowIfError returns. Overloads of one
 * native function differ in which input slot they fill and pass null for the other. Text variants
 * Base64-encode the returned buffer. No state is kept here; anything one call yields for a later
 * call is carried by the caller.
 */
using System;

public sealed partial class NativeInterop
{
    public static int SubmitBytes(IntPtr handle, int code, IntPtr source, bool flag, out byte[] output)
    {
        // The wrapper does not inspect output; only the returned code tells whether it holds a
        // usable result.
        int error = CtxSignHash(handle, code, source, flag, out output);
        if (error != 0)
            ThrowIfError(error);
        // Reached on a zero code, and also on a nonzero one if ThrowIfError returns, so a returned
        // 0 is the only sign here that CtxSignHash succeeded.
        return error;
    }

    /// <summary>
    /// Text-returning wrappers run in two steps: the native call fills a byte buffer, then Base64Encode
    /// turns it into Base64 text. A failure in either step goes through ThrowIfError, and text
    /// stays null unless both steps succeed.
    /// </summary>
    public static int InvokeText(IntPtr handle, int code, IntPtr source, bool flag, out string text)
    {
        // C# requires an out parameter to be assigned on every path, and assigning it first covers
        // both early returns below.
        text = null;
        // Local buffer for the native result; callers of this overload never see these raw bytes,
        // only their encoded form.
        byte[] data;
        int error = CtxSignHash(handle, code, source, flag, out data);
        if (error != 0)
        {
            ThrowIfError(error);
            // Stops here so that Base64Encode never runs on a buffer from a failed call.
            return error;
        }
        // The result code is reused for the encoding step, so an encoding failure is reported the
        // same way as a native failure.
        error = Base64Encode(data, out text);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int InvokeBytes(IntPtr handle, int code, byte[] input, bool flag, out byte[] output)
    {
        // The string slot of CtxSignHashValue gets null and the bytes go in the slot after it; the
        // string overload of InvokeText uses the same native function with the slots reversed.
        int error = CtxSignHashValue(handle, code, null, input, flag, out output);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int InvokeText(IntPtr handle, int code, string input, bool flag, out string text)
    {
        text = null;
        byte[] data;
        // Input fills the text slot and the byte slot gets null, followed by the same Base64 step
        // as the IntPtr overload.
        int error = CtxSignHashValue(handle, code, input, null, flag, out data);
        if (error != 0)
        {
            ThrowIfError(error);
            return error;
        }
        error = Base64Encode(data, out text);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int InvokeBytes(IntPtr handle, int code, string input, bool firstFlag, bool secondFlag, out byte[] output)
    {
        // firstFlag and secondFlag are forwarded in this order; since both are bool, swapping them
        // at a call site compiles and silently changes what the native call receives.
        int error = CtxSignData(handle, code, input, null, firstFlag, secondFlag, out output);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    /// <summary>
    /// Has the same shape as the byte-returning overload above, with the buffer encoded through
    /// Base64Encode afterwards.
    /// </summary>
    public static int InvokeText(IntPtr handle, int code, string input, bool firstFlag, bool secondFlag, out string text)
    {
        text = null;
        byte[] data;
        int error = CtxSignData(handle, code, input, null, firstFlag, secondFlag, out data);
        if (error != 0)
        {
            ThrowIfError(error);
            return error;
        }
        error = Base64Encode(data, out text);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int InvokeBytes(IntPtr handle, int code, byte[] input, bool firstFlag, bool secondFlag, out byte[] output)
    {
        // Byte variant of CtxSignData; the null third argument is the unused text slot.
        int error = CtxSignData(handle, code, null, input, firstFlag, secondFlag, out output);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int InvokeText(IntPtr handle, int code, byte[] input, bool firstFlag, bool secondFlag, out string text)
    {
        text = null;
        byte[] data;
        // Only a 0 code from CtxSignData lets the buffer reach Base64Encode.
        int error = CtxSignData(handle, code, null, input, firstFlag, secondFlag, out data);
        if (error != 0)
        {
            ThrowIfError(error);
            return error;
        }
        error = Base64Encode(data, out text);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int SubmitText(IntPtr handle, int code, string input, bool firstFlag, bool secondFlag, string value)
    {
        // There is no out value: CtxSignFile receives value as its last argument, and the wrapper
        // reports only the result code.
        int error = CtxSignFile(handle, code, input, firstFlag, secondFlag, value);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    /// <summary>
    /// Sends the bytes through the second slot of CtxRawSignHash and leaves the text slot null.
    /// </summary>
    public static int QueryBytes(IntPtr handle, byte[] input, out byte[] output)
    {
        int error = CtxRawSignHash(handle, null, input, out output);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int InvokeText(IntPtr handle, string input, out string text)
    {
        text = null;
        byte[] data;
        // The string goes into the text slot of CtxRawSignHash; QueryBytes is the byte-slot form
        // that returns raw bytes.
        int error = CtxRawSignHash(handle, input, null, out data);
        if (error != 0)
        {
            ThrowIfError(error);
            return error;
        }
        error = Base64Encode(data, out text);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    /// <summary>
    /// Sends only the string through CtxRawSignData, so the byte slot is null.
    /// </summary>
    public static int SubmitBytes(IntPtr handle, string input, out byte[] output)
    {
        int error = CtxRawSignData(handle, input, null, out output);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int SubmitText(IntPtr handle, string input, out string text)
    {
        text = null;
        byte[] data;
        // Same native call and slot layout as the string SubmitBytes, followed by Base64 encoding
        // of the buffer.
        int error = CtxRawSignData(handle, input, null, out data);
        if (error != 0)
        {
            ThrowIfError(error);
            return error;
        }
        error = Base64Encode(data, out text);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    /// <summary>
    /// Uses CtxRawSignData with the byte slot, unlike QueryBytes, which uses
    /// CtxRawSignHash. The two names call different native functions and cannot be swapped.
    /// </summary>
    public static int PollBytes(IntPtr handle, byte[] input, out byte[] output)
    {
        int error = CtxRawSignData(handle, null, input, out output);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int InvokeText(IntPtr handle, byte[] input, out string text)
    {
        text = null;
        byte[] data;
        // Byte counterpart of the string SubmitText, with the same encoding step.
        int error = CtxRawSignData(handle, null, input, out data);
        if (error != 0)
        {
            ThrowIfError(error);
            return error;
        }
        error = Base64Encode(data, out text);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int SubmitFlag(IntPtr handle, int code, string input, out bool result)
    {
        // The bool answer comes back through result and the call's status through the returned
        // code, so false with code 0 is an answer rather than a failure.
        int error = CtxIsAlreadySigned(handle, code, input, null, out result);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int InvokeFlag(IntPtr handle, int code, byte[] input, out bool result)
    {
        // Same native function with input in the byte slot and the text slot null.
        int error = CtxIsAlreadySigned(handle, code, null, input, out result);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    /// <summary>
    /// Uses CtxIsFileAlreadySigned, which has no byte slot, so only text input is possible here.
    /// </summary>
    public static int ReadFlag(IntPtr handle, int code, string input, out bool result)
    {
        int error = CtxIsFileAlreadySigned(handle, code, input, out result);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    /// <summary>
    /// The IntPtr source is passed on unchanged next to the handle. The string fills the text slot
    /// of CtxAppendSignHash and the byte slot stays null.
    /// </summary>
    public static int InvokeText(IntPtr handle, int code, IntPtr source, string input, bool flag, out string text)
    {
        text = null;
        byte[] data;
        int error = CtxAppendSignHash(handle, code, source, input, null, flag, out data);
        if (error != 0)
        {
            ThrowIfError(error);
            return error;
        }
        error = Base64Encode(data, out text);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int InvokeBytes(IntPtr handle, int code, IntPtr source, byte[] input, bool flag, out byte[] output)
    {
        // Byte counterpart: the same source pointer is forwarded, the string slot is null and
        // input fills the byte slot.
        int error = CtxAppendSignHash(handle, code, source, null, input, flag, out output);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int InvokeText(IntPtr handle, int code, string first, string second, bool flag, out string text)
    {
        text = null;
        byte[] data;
        // CtxAppendSignHashValue takes two text-and-byte slot pairs; both strings go into the text
        // slots, so the layout is (first, null, second, null).
        int error = CtxAppendSignHashValue(handle, code, first, null, second, null, flag, out data);
        if (error != 0)
        {
            ThrowIfError(error);
            return error;
        }
        error = Base64Encode(data, out text);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int InvokeBytes(IntPtr handle, int code, byte[] first, byte[] second, bool flag, out byte[] output)
    {
        // Mirror layout (null, first, null, second): both pairs use their byte slots. No wrapper
        // here mixes a string in one pair with bytes in the other.
        int error = CtxAppendSignHashValue(handle, code, null, first, null, second, flag, out output);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    /// <summary>
    /// Uses CtxAppendSign rather than CtxAppendSignHashValue. The argument layout is the
    /// same as InvokeText with two strings, but it reaches a different native function.
    /// </summary>
    public static int SubmitText(IntPtr handle, int code, string first, string second, bool flag, out string text)
    {
        text = null;
        byte[] data;
        int error = CtxAppendSign(handle, code, first, null, second, null, flag, out data);
        if (error != 0)
        {
            ThrowIfError(error);
            return error;
        }
        error = Base64Encode(data, out text);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int SubmitBytes(IntPtr handle, int code, byte[] first, byte[] second, bool flag, out byte[] output)
    {
        // Same two-array layout as InvokeBytes with two byte arrays, but it reaches CtxAppendSign.
        int error = CtxAppendSign(handle, code, null, first, null, second, flag, out output);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int SubmitText(IntPtr handle, int code, string first, string second, bool flag, string value)
    {
        // CtxAppendSignFile takes the two strings directly with no byte slots, plus value, and
        // like the other file forms only the code comes back.
        int error = CtxAppendSignFile(handle, code, first, second, flag, value);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int InvokeText(IntPtr handle, int code, string input, byte[] payload, out string text)
    {
        text = null;
        byte[] data;
        // Input fills the text slot and payload has its own argument, which the text and byte
        // overloads both forward unchanged.
        int error = CtxCreateEmptySign(handle, code, input, null, payload, out data);
        if (error != 0)
        {
            ThrowIfError(error);
            return error;
        }
        error = Base64Encode(data, out text);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    /// <summary>
    /// Takes the same arguments as the InvokeText overload above but returns the raw bytes, with no
    /// Base64 encoding.
    /// </summary>
    public static int SubmitBytes(IntPtr handle, int code, string input, byte[] payload, out byte[] output)
    {
        int error = CtxCreateEmptySign(handle, code, input, null, payload, out output);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int SubmitText(IntPtr handle, int code, byte[] input, byte[] payload, out string text)
    {
        text = null;
        byte[] data;
        // Returns Base64 text even though it is named SubmitText, so the output type, not the name
        // prefix, tells callers which form they get.
        int error = CtxCreateEmptySign(handle, code, null, input, payload, out data);
        if (error != 0)
        {
            ThrowIfError(error);
            return error;
        }
        error = Base64Encode(data, out text);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int SubmitBytes(IntPtr handle, int code, byte[] input, byte[] payload, out byte[] output)
    {
        // Raw-byte counterpart of the overload above, with no encoding step.
        int error = CtxCreateEmptySign(handle, code, null, input, payload, out output);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int InvokeText(IntPtr handle, int code, string input, out string text)
    {
        text = null;
        byte[] data;
        // Text-slot form of CtxCreateSigner; ReadBytes is the byte-slot form and returns raw
        // bytes.
        int error = CtxCreateSigner(handle, code, input, null, out data);
        if (error != 0)
        {
            ThrowIfError(error);
            return error;
        }
        error = Base64Encode(data, out text);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int ReadBytes(IntPtr handle, int code, byte[] input, out byte[] output)
    {
        // Byte input with the text slot null; output is passed back unencoded.
        int error = CtxCreateSigner(handle, code, null, input, out output);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int InvokeText(IntPtr handle, int code, string input, bool flag, int count, out string text)
    {
        text = null;
        byte[] data;
        // flag and count are forwarded unchanged to CtxCreateSignerEx; no range check is made
        // here, so zero or negative counts reach the native side as given.
        int error = CtxCreateSignerEx(handle, code, input, null, flag, count, out data);
        if (error != 0)
        {
            ThrowIfError(error);
            return error;
        }
        error = Base64Encode(data, out text);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int InvokeBytes(IntPtr handle, int code, byte[] input, bool flag, int count, out byte[] output)
    {
        // Byte-slot counterpart, with flag and count forwarded the same way.
        int error = CtxCreateSignerEx(handle, code, null, input, flag, count, out output);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int InvokeText(IntPtr handle, int code, string input, byte[] payload, string name, out string text)
    {
        text = null;
        byte[] data;
        // CtxAppendSigner has two text-and-byte pairs around payload: input or its bytes, then
        // name or extra. This overload uses both text slots, giving (input, null, payload, name,
        // null).
        int error = CtxAppendSigner(handle, code, input, null, payload, name, null, out data);
        if (error != 0)
        {
            ThrowIfError(error);
            return error;
        }
        error = Base64Encode(data, out text);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int InvokeBytes(IntPtr handle, int code, byte[] input, byte[] payload, byte[] extra, out byte[] output)
    {
        // The byte overload fills both byte slots, giving (null, input, payload, null, extra); no
        // overload pairs a string name with byte input.
        int error = CtxAppendSigner(handle, code, null, input, payload, null, extra, out output);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int SubmitText(IntPtr handle, int code, string input, byte[] payload, string name)
    {
        // CtxCreateEmptySignFile takes only text input, payload and name, and returns only a code.
        int error = CtxCreateEmptySignFile(handle, code, input, payload, name);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int InvokeText(IntPtr handle, int code, byte[] input, byte[] payload, string name, string value)
    {
        // Byte input goes in the second slot of CtxAppendSignerFile with the text slot null, and
        // name and value are forwarded as given. Though named InvokeText, it returns no text.
        int error = CtxAppendSignerFile(handle, code, null, input, payload, name, value);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int InvokeText(IntPtr handle, int code, string input, byte[] payload, string name, string value)
    {
        // Text-slot counterpart of the overload above. Since both overloads differ only in string
        // versus byte[] for input, passing a bare null literal there will not compile as the call
        // is ambiguous.
        int error = CtxAppendSignerFile(handle, code, input, null, payload, name, value);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static void Close3(IntPtr handle)
    {
        // No result code is read here, and since the handle is passed by value the caller's
        // variable still holds the same pointer afterwards.
        CtxFreeCoupleSign(handle);
    }

    public static int SubmitHandle(IntPtr handle, int code, out byte[] output, out IntPtr result)
    {
        // CtxClientCreateCoupleSignStep1 yields both bytes and an IntPtr through result; the
        // IntPtr is handed to the caller as is and not kept by the wrapper.
        int error = CtxClientCreateCoupleSignStep1(handle, code, out output, out result);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int SubmitBytes(IntPtr handle, int code, byte[] first, byte[] second, out byte[] output, out IntPtr result)
    {
        // The server-side first step takes two byte arrays and likewise yields bytes and an
        // IntPtr.
        int error = CtxServerCreateCoupleSignStep1(handle, code, first, second, out output, out result);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int PushBytes(IntPtr handle, byte[] input, out byte[] output)
    {
        // The second steps take one IntPtr and one byte array; these wrappers do not connect them
        // to the Step1 outputs, so the caller supplies both.
        int error = CtxClientCreateCoupleSignStep2(handle, input, out output);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int PullBytes(IntPtr handle, byte[] input, out byte[] output)
    {
        // Server counterpart of PushBytes, with the same argument shape but a different native
        // function.
        int error = CtxServerCreateCoupleSignStep2(handle, input, out output);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int SubmitCount(IntPtr handle, string input, out int count)
    {
        // CtxGetSignsCount takes text or bytes in separate slots; this overload fills the text
        // slot and InvokeCount the byte slot.
        int error = CtxGetSignsCount(handle, input, null, out count);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int InvokeCount(IntPtr handle, byte[] input, out int count)
    {
        int error = CtxGetSignsCount(handle, null, input, out count);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int ReadCount(IntPtr handle, string input, out int count)
    {
        // The file form has no byte slot, so only a string is accepted.
        int error = CtxGetFileSignsCount(handle, input, out count);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int SubmitToken(IntPtr handle, int code, string input, out DetailedRecord record, out byte[] output)
    {
        // One call fills both a DetailedRecord and a byte array; code is forwarded unchanged.
        int error = CtxGetSignerInfo(handle, code, input, null, out record, out output);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int QueryToken(IntPtr handle, int code, byte[] input, out DetailedRecord record, out byte[] output)
    {
        int error = CtxGetSignerInfo(handle, code, null, input, out record, out output);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int ReadToken(IntPtr handle, int code, string input, out DetailedRecord record, out byte[] output)
    {
        // File form of the signer-info lookup, text input only.
        int error = CtxGetFileSignerInfo(handle, code, input, out record, out output);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int SubmitFlag(IntPtr handle, string input, out bool result)
    {
        // Text-slot form; InvokeFlag passes its input through the byte slot of the same native
        // function.
        int error = CtxIsDataInSignedDataAvailable(handle, input, null, out result);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int InvokeFlag(IntPtr handle, byte[] input, out bool result)
    {
        int error = CtxIsDataInSignedDataAvailable(handle, null, input, out result);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int ReadFlag(IntPtr handle, string input, out bool result)
    {
        int error = CtxIsDataInSignedFileAvailable(handle, input, out result);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int ReadBytes(IntPtr handle, string input, out byte[] output)
    {
        // The extracted bytes come back through output; the text and byte overloads differ only in
        // which slot is null.
        int error = CtxGetDataFromSignedData(handle, input, null, out output);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int StoreBytes(IntPtr handle, byte[] input, out byte[] output)
    {
        int error = CtxGetDataFromSignedData(handle, null, input, out output);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int QueryText(IntPtr handle, string first, string second)
    {
        // The file form takes two strings and returns no buffer, so only the code shows the
        // outcome.
        int error = CtxGetDataFromSignedFile(handle, first, second);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int InvokeResult(IntPtr handle, int code, string input, out NativeResult result)
    {
        // The CtxVerifyHash and CtxVerifyHashValue wrappers return the native code directly and do
        // not call ThrowIfError, unlike the CtxVerifyData wrappers below, so callers must check a
        // nonzero code themselves.
        return CtxVerifyHash(handle, code, input, null, out result);
    }

    public static int InvokeResult(IntPtr handle, int code, byte[] input, out NativeResult result)
    {
        return CtxVerifyHash(handle, code, null, input, out result);
    }

    /// <summary>
    /// Input comes before code here, and four overloads cover each mix of string or bytes for input
    /// and for extra, mapped onto the layout (input text, input bytes, code, extra text, extra
    /// bytes).
    /// </summary>
    public static int InvokeResult(IntPtr handle, string input, int code, string extra, out NativeResult result)
    {
        return CtxVerifyHashValue(handle, input, null, code, extra, null, out result);
    }

    public static int InvokeResult(IntPtr handle, string input, int code, byte[] extra, out NativeResult result)
    {
        return CtxVerifyHashValue(handle, input, null, code, null, extra, out result);
    }

    public static int InvokeResult(IntPtr handle, byte[] input, int code, string extra, out NativeResult result)
    {
        return CtxVerifyHashValue(handle, null, input, code, extra, null, out result);
    }

    public static int InvokeResult(IntPtr handle, byte[] input, int code, byte[] extra, out NativeResult result)
    {
        return CtxVerifyHashValue(handle, null, input, code, null, extra, out result);
    }

    public static int SubmitResult(IntPtr handle, string input, int code, string extra, out NativeResult result)
    {
        // CtxVerifyData has the same two-pair layout as CtxVerifyHashValue, but here a nonzero
        // code goes to ThrowIfError.
        int error = CtxVerifyData(handle, input, null, code, extra, null, out result);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int SubmitResult(IntPtr handle, string input, int code, byte[] extra, out NativeResult result)
    {
        int error = CtxVerifyData(handle, input, null, code, null, extra, out result);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int SubmitResult(IntPtr handle, byte[] input, int code, string extra, out NativeResult result)
    {
        // Example: byte input with string extra passes (null, input, code, extra, null).
        int error = CtxVerifyData(handle, null, input, code, extra, null, out result);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int SubmitResult(IntPtr handle, byte[] input, int code, byte[] extra, out NativeResult result)
    {
        int error = CtxVerifyData(handle, null, input, code, null, extra, out result);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int InvokeResult(IntPtr handle, int code, string input, out byte[] output, out NativeResult result)
    {
        // One call returns both a byte buffer and a NativeResult.
        int error = CtxVerifyDataInternal(handle, code, input, null, out output, out result);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int InvokeResult(IntPtr handle, int code, byte[] input, out byte[] output, out NativeResult result)
    {
        int error = CtxVerifyDataInternal(handle, code, null, input, out output, out result);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int SubmitResult(IntPtr handle, int code, string first, string second, out NativeResult result)
    {
        // File verification takes two strings and fills only the NativeResult.
        int error = CtxVerifyFile(handle, code, first, second, out result);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    /// <summary>
    /// Reads the container type from a buffer with no handle involved, so it depends only on the
    /// bytes given.
    /// </summary>
    public static int SubmitSession(byte[] data, out AlgorithmId2 algorithm)
    {
        int error = ASiCGetASiCType(data, out algorithm);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int SubmitChannel(byte[] data, out Channel channel)
    {
        // Like the other ASiC wrappers there is no handle, so the answer depends on data alone.
        int error = ASiCGetSignType(data, out channel);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int PollCount(byte[] data, out int count)
    {
        int error = ASiCGetSignsCount(data, out count);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int PushToken(int code, byte[] data, out DetailedRecord record, out byte[] output)
    {
        // code comes first here, ahead of data, whereas the Ctx forms put the handle first.
        int error = ASiCGetSignerInfo(code, data, out record, out output);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int PollDescriptor(int code, byte[] data, out Descriptor descriptor)
    {
        int error = ASiCGetSignTimeInfo(code, data, out descriptor);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int ReadNames(int code, byte[] data, out string[] names)
    {
        // Each entry of the returned array has the same string shape as the name parameter of
        // PullBytes, which reads one reference from the container bytes by name.
        int error = ASiCGetSignReferences(code, data, out names);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int PullBytes(byte[] data, string name, out byte[] output)
    {
        int error = ASiCGetReference(data, name, out output);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int InvokeBytes(AlgorithmId2 algorithm, Channel channel, Mode mode, string[] names, byte[][] payloads, out byte[] output)
    {
        // Mode is cast to int for the kind argument; the int, Flags and KeyKind overloads reach
        // the same ASiCSignData, so the choice of enum changes only the number passed.
        int error = ASiCSignData(algorithm, channel, (int)mode, names, payloads, out output);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int SubmitBytes(AlgorithmId2 algorithm, Channel channel, int kind, string[] names, byte[][] payloads, out byte[] output)
    {
        // kind is a plain int, so any value reaches ASiCSignData without checking.
        int error = ASiCSignData(algorithm, channel, kind, names, payloads, out output);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int InvokeBytes(AlgorithmId2 algorithm, Channel channel, Flags flags, string[] names, byte[][] payloads, out byte[] output)
    {
        int error = ASiCSignData(algorithm, channel, (int)flags, names, payloads, out output);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int InvokeBytes(AlgorithmId2 algorithm, Channel channel, KeyKind keyKind, string[] names, byte[][] payloads, out byte[] output)
    {
        int error = ASiCSignData(algorithm, channel, (int)keyKind, names, payloads, out output);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int SubmitBytes(int kind, string[] names, byte[] data, out byte[] output)
    {
        // ASiCAppendSign takes one container buffer instead of the name and payload arrays used
        // when signing, plus the same int kind slot the enum overloads fill by cast.
        int error = ASiCAppendSign(kind, names, data, out output);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int InvokeBytes(Flags flags, string[] names, byte[] data, out byte[] output)
    {
        int error = ASiCAppendSign((int)flags, names, data, out output);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int InvokeBytes(KeyKind keyKind, string[] names, byte[] data, out byte[] output)
    {
        int error = ASiCAppendSign((int)keyKind, names, data, out output);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int ReadResult(int code, byte[] data, out NativeResult result)
    {
        int error = ASiCVerifyData(code, data, out result);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int InvokeBytes(IntPtr handle, int code, AlgorithmId2 algorithm, Channel channel, Mode mode, string[] names, byte[][] payloads, out byte[] output)
    {
        // Handle-based forms mirror the ASiCSignData overloads, with handle and code in front.
        int error = CtxASiCSignData(handle, code, algorithm, channel, (int)mode, names, payloads, out output);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int SubmitBytes(IntPtr handle, int code, AlgorithmId2 algorithm, Channel channel, int kind, string[] names, byte[][] payloads, out byte[] output)
    {
        int error = CtxASiCSignData(handle, code, algorithm, channel, kind, names, payloads, out output);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int InvokeBytes(IntPtr handle, int code, AlgorithmId2 algorithm, Channel channel, Flags flags, string[] names, byte[][] payloads, out byte[] output)
    {
        int error = CtxASiCSignData(handle, code, algorithm, channel, (int)flags, names, payloads, out output);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int InvokeBytes(IntPtr handle, int code, AlgorithmId2 algorithm, Channel channel, KeyKind keyKind, string[] names, byte[][] payloads, out byte[] output)
    {
        int error = CtxASiCSignData(handle, code, algorithm, channel, (int)keyKind, names, payloads, out output);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int InvokeBytes(IntPtr handle, int code, AlgorithmId2 algorithm, Channel channel, int kind, string[] names, byte[] data, out byte[] output)
    {
        int error = CtxASiCAppendSign(handle, code, kind, names, data, out output);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int InvokeBytes(IntPtr handle, int code, AlgorithmId2 algorithm, Channel channel, Flags flags, string[] names, byte[] data, out byte[] output)
    {
        // Flags is cast to int for the same kind slot the int overload fills directly.
        int error = CtxASiCAppendSign(handle, code, (int)flags, names, data, out output);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int InvokeBytes(IntPtr handle, int code, AlgorithmId2 algorithm, Channel channel, KeyKind keyKind, string[] names, byte[] data, out byte[] output)
    {
        int error = CtxASiCAppendSign(handle, code, (int)keyKind, names, data, out output);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int PollToken(IntPtr handle, int code, byte[] data, out DetailedRecord record, out byte[] output)
    {
        // Handle-based signer-info lookup on ASiC bytes, filling a record and a buffer like the
        // handle-less PushToken.
        int error = CtxASiCGetSignerInfo(handle, code, data, out record, out output);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int InvokeMode(int code, byte[] data, out Mode mode)
    {
        int value;
        // ASiCGetSignLevel yields an int; InvokeMode, ReadCount, InvokeFlags and SubmitKind differ
        // only in how they present it.
        int error = ASiCGetSignLevel(code, data, out value);
        if (error != 0)
            ThrowIfError(error);
        // The cast runs after the check and does not validate: an int with no named member in Mode
        // still becomes a Mode value, and if ThrowIfError returns it is cast anyway.
        mode = (Mode)value;
        return error;
    }

    public static int ReadCount(int code, byte[] data, out int count)
    {
        // Same native call as InvokeMode, returning the int unchanged.
        int error = ASiCGetSignLevel(code, data, out count);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int InvokeFlags(int code, byte[] data, out Flags flags)
    {
        int value;
        int error = ASiCGetSignLevel(code, data, out value);
        if (error != 0)
            ThrowIfError(error);
        // Same unchecked cast as InvokeMode, to Flags.
        flags = (Flags)value;
        return error;
    }

    public static int SubmitKind(int code, byte[] data, out KeyKind keyKind)
    {
        int value;
        int error = ASiCGetSignLevel(code, data, out value);
        if (error != 0)
            ThrowIfError(error);
        // Same unchecked cast, to KeyKind.
        keyKind = (KeyKind)value;
        return error;
    }

    public static int SubmitBytes(AlgorithmId2 algorithm, Channel channel, string[] names, byte[][] payloads, out byte[] output)
    {
        // ASiCCreateEmptySign takes names and payloads but, unlike ASiCSignData, no kind argument.
        int error = ASiCCreateEmptySign(algorithm, channel, names, payloads, out output);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int SubmitText(int code, AlgorithmId2 algorithm, Channel channel, string[] names, byte[] data, out string text, out byte[] first, out byte[] second)
    {
        // Begin yields a string and two byte arrays; the SubmitBytes overload taking a label and
        // two arrays calls ASiCCreateSignerEnd, and the caller carries the values between the two
        // calls.
        int error = ASiCCreateSignerBegin(code, algorithm, channel, names, data, out text, out first, out second);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int SubmitText(byte[] key, int code, AlgorithmId2 algorithm, Channel channel, string[] names, byte[] data, out string text, out byte[] first, out byte[] second)
    {
        // The Ex form adds key as the first argument; its outputs match ASiCCreateSignerBegin.
        int error = ASiCCreateSignerBeginEx(key, code, algorithm, channel, names, data, out text, out first, out second);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int SubmitBytes(AlgorithmId2 algorithm, Channel channel, int kind, string label, byte[] first, byte[] second, out byte[] output)
    {
        // kind is a plain int here, passed with the label and the two arrays unchanged.
        int error = ASiCCreateSignerEnd(algorithm, channel, kind, label, first, second, out output);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int PollBytes(int code, byte[] data, out byte[] output)
    {
        int error = ASiCRemoveSign(code, data, out output);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int SubmitOptions(int code, byte[] data, out AlgorithmId algorithm)
    {
        // PDF wrappers use AlgorithmId, not the AlgorithmId2 used by the ASiC ones.
        int error = PDFGetSignType(code, data, out algorithm);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int PushCount(byte[] data, out int count)
    {
        int error = PDFGetSignsCount(data, out count);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int PullToken(int code, byte[] data, out DetailedRecord record, out byte[] output)
    {
        int error = PDFGetSignerInfo(code, data, out record, out output);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int PushDescriptor(int code, byte[] data, out Descriptor descriptor)
    {
        int error = PDFGetSignTimeInfo(code, data, out descriptor);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int PushToken(IntPtr handle, int code, byte[] data, out DetailedRecord record, out byte[] output)
    {
        int error = CtxPDFGetSignerInfo(handle, code, data, out record, out output);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int SubmitBytes(byte[] data, AlgorithmId algorithm, out byte[] output)
    {
        // No handle here; the SubmitBytes overload that takes a handle and code reaches
        // CtxPDFSignData instead.
        int error = PDFSignData(data, algorithm, out output);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int QueryResult(int code, byte[] data, out NativeResult result)
    {
        int error = PDFVerifyData(code, data, out result);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int SubmitBytes(IntPtr handle, int code, byte[] data, AlgorithmId algorithm, out byte[] output)
    {
        int error = CtxPDFSignData(handle, code, data, algorithm, out output);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int SubmitText(int code, byte[] data, out string name, out byte[] first, out byte[] second)
    {
        // Begin yields a name and two arrays, while PDFCreateSignerEnd takes the document bytes,
        // algorithm, a name and one extra array.
        int error = PDFCreateSignerBegin(code, data, out name, out first, out second);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int SubmitBytes(byte[] data, AlgorithmId algorithm, string name, byte[] extra, out byte[] output)
    {
        int error = PDFCreateSignerEnd(data, algorithm, name, extra, out output);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int SubmitFlag(int code, byte[] data, out bool result)
    {
        int error = ASiCIsAllContentCovered(code, data, out result);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int SubmitRequest(byte[] data, out Request request)
    {
        // The Request value reported here has the same type that XAdESSignData and
        // XAdESCreateSignerBegin take.
        int error = XAdESGetType(data, out request);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int PullCount(byte[] data, out int count)
    {
        int error = XAdESGetSignsCount(data, out count);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int ReadKind(int code, byte[] data, out KeyKind keyKind)
    {
        // Unlike the ASiC level lookup, XAdESGetSignLevel yields KeyKind directly, so no cast is
        // done.
        int error = XAdESGetSignLevel(code, data, out keyKind);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int StoreToken(int code, byte[] data, out DetailedRecord record, out byte[] output)
    {
        int error = XAdESGetSignerInfo(code, data, out record, out output);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int PullDescriptor(int code, byte[] data, out Descriptor descriptor)
    {
        int error = XAdESGetSignTimeInfo(code, data, out descriptor);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int QueryNames(int code, byte[] data, out string[] names)
    {
        int error = XAdESGetSignReferences(code, data, out names);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int StoreBytes(byte[] data, string label, out byte[] output)
    {
        // Takes one label and returns the bytes the native call finds for it.
        int error = XAdESGetReference(data, label, out output);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int SubmitBytes(Request request, KeyKind keyKind, string[] names, byte[][] payloads, out byte[] output)
    {
        // Signing takes typed Request and KeyKind values, with no int cast.
        int error = XAdESSignData(request, keyKind, names, payloads, out output);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int SubmitResult(string[] names, byte[][] payloads, int code, byte[] data, out NativeResult result)
    {
        // names and payloads come before code and data in this call.
        int error = XAdESVerifyData(names, payloads, code, data, out result);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int SubmitBytes(IntPtr handle, int code, Request request, KeyKind keyKind, string[] names, byte[][] payloads, out byte[] output)
    {
        // Handle form of XAdES signing, with handle and code in front of the same arguments.
        int error = CtxXAdESSignData(handle, code, request, keyKind, names, payloads, out output);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int PullToken(IntPtr handle, int code, byte[] data, out DetailedRecord record, out byte[] output)
    {
        int error = CtxXAdESGetSignerInfo(handle, code, data, out record, out output);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int SubmitText(byte[] key, int code, Request request, string[] names, byte[][] payloads, out string text, out byte[] first, out byte[] second)
    {
        // Begin takes key first and yields text and two arrays; InvokeBytes with KeyKind, label
        // and two arrays feeds XAdESCreateSignerEnd.
        int error = XAdESCreateSignerBegin(key, code, request, names, payloads, out text, out first, out second);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int InvokeBytes(KeyKind keyKind, string label, byte[] first, byte[] second, out byte[] output)
    {
        // KeyKind is cast to int here, although XAdESSignData takes it typed.
        int error = XAdESCreateSignerEnd((int)keyKind, label, first, second, out output);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static void Release(NativeResult2 result)
    {
        // Returns nothing, so the code reaches only ThrowIfError; if that returns, a failure is
        // not visible to the caller.
        int error = ShowSenderInfo(result);
        if (error != 0)
            ThrowIfError(error);
    }

    public static void Reset(ref NativeResult2 result)
    {
        // Reset and Attach share ReleaseSenderInfo and differ only in the second argument,
        // IntPtr.Zero here and the given handle in Attach. result is passed by ref so changes the
        // native call makes reach the caller's variable.
        int error = ReleaseSenderInfo(ref result, IntPtr.Zero);
        if (error != 0)
            ThrowIfError(error);
    }

    public static void Attach(IntPtr handle, ref NativeResult2 result)
    {
        int error = ReleaseSenderInfo(ref result, handle);
        if (error != 0)
            ThrowIfError(error);
    }

    public static int InvokeToken(string name, byte[] data, out bool flag, out DetailedRecord record, ref byte[] buffer)
    {
        // GetSenderInfo has separate name and key slots and this overload fills name. buffer is by
        // ref, so the caller's array reference may be replaced by the call, and IntPtr.Zero fills
        // the last argument.
        int error = GetSenderInfo(name, null, data, out flag, out record, ref buffer, IntPtr.Zero);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int InvokeToken(byte[] key, byte[] data, out bool flag, out DetailedRecord record, ref byte[] buffer)
    {
        // Key bytes go in the second slot with name null.
        int error = GetSenderInfo(null, key, data, out flag, out record, ref buffer, IntPtr.Zero);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int SubmitToken(string name, byte[] data, out bool flag, out DetailedRecord record, ref byte[] buffer)
    {
        // The file form has no key slot.
        int error = GetFileSenderInfo(name, data, out flag, out record, ref buffer, IntPtr.Zero);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    /// <summary>
    /// The name and data overloads share GetRecipientsCount, and each passes null for the slot it
    /// does not use.
    /// </summary>
    public static int QueryCount(string name, out int count)
    {
        int error = GetRecipientsCount(name, null, out count, IntPtr.Zero);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int StoreCount(byte[] data, out int count)
    {
        int error = GetRecipientsCount(null, data, out count, IntPtr.Zero);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int PollCount(string name, out int count)
    {
        // PollCount and the handle overload of QueryCount both reach GetFileRecipientsCount and
        // differ only in passing IntPtr.Zero or the given handle last.
        int error = GetFileRecipientsCount(name, out count, IntPtr.Zero);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }

    public static int QueryCount(IntPtr handle, string name, out int count)
    {
        int error = GetFileRecipientsCount(name, out count, handle);
        if (error != 0)
            ThrowIfError(error);
        return error;
    }
}
