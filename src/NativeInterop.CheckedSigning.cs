/*
 * Wraps status-returning calls of NativeInterop in overloads that choose the input and output
 * forms and route a nonzero status through ThrowIfError. Each method makes exactly one call,
 * stores its int result in rc, passes rc to ThrowIfError only when it is not zero, and then
 * returns rc. A zero return therefore means the call reported success. Overloads taking a string
 * or a byte[] put that value into the matching slot of the call and null into the other. When the
 * call has paired ref outputs, a local fills the slot the caller did not ask for. Handle-taking
 * methods pass an IntPtr through, and the caller keeps it between calls.
 */
using System;

public sealed partial class NativeInterop
{
    /// <summary>
    /// Passes both strings and the out NativeResult straight to VerifyFile. result holds whatever
    /// VerifyFile wrote to it, and if ThrowIfError throws, the caller never gets to read it.
    /// </summary>
    public static int CallWithStringsOutChecked(string first, string second, out NativeResult result)
    {
        int rc = VerifyFile(first, second, out result);
        // The zero test keeps ThrowIfError off the success path. A caller can see a nonzero return
        // only if ThrowIfError returns for that code instead of throwing.
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// Forwards all six inputs to VerifyFileOnTimeEx in the same order. The two bools keep their
    /// positions, so swapping firstFlag and secondFlag at a call site changes what is passed
    /// without any compile error.
    /// </summary>
    public static int CallWithTimestampChecked(int code, string first, string second, string third, bool firstFlag, bool secondFlag, out NativeResult result)
    {
        int rc = VerifyFileOnTimeEx(code, first, second, third, firstFlag, secondFlag, out result);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// First of four SignDataInternal overloads, chosen by input type (string or byte[]) and output
    /// type (string or byte[]). For example, CallWithFlagChecked(true, "abc", out string s) becomes
    /// SignDataInternal(true, "abc", null, ref s, ref unused).
    /// </summary>
    public static int CallWithFlagChecked(bool flag, string text, out string output)
    {
        // This byte[] local exists because SignDataInternal takes both output forms by ref. Its
        // value after the call is dropped.
        byte[] unused = null;
        // An out parameter must be definitely assigned before it can be passed by ref, so output
        // starts as string.Empty. Whatever SignDataInternal assigns to the slot replaces it.
        output = string.Empty;
        int rc = SignDataInternal(flag, text, null, ref output, ref unused);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// Same call with the output roles swapped: the text still goes into the string input slot, but
    /// the byte[] ref slot is the one handed back to the caller.
    /// </summary>
    public static int CallWithFlagChecked(bool flag, string text, out byte[] output)
    {
        string unused = null;
        // new byte[0] plays the role string.Empty plays above: it gives the ref pass a definite
        // value. The caller gets it back unchanged if SignDataInternal leaves the slot alone.
        output = new byte[0];
        int rc = SignDataInternal(flag, text, null, ref unused, ref output);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// Byte input with byte output. The text input slot gets null and the string ref slot is the
    /// throwaway.
    /// </summary>
    public static int CallWithFlagChecked(bool flag, byte[] data, out byte[] output)
    {
        string unused = null;
        output = new byte[0];
        int rc = SignDataInternal(flag, null, data, ref unused, ref output);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// Byte input with text output. The data goes into the byte[] input slot, and output is bound
    /// to the string ref slot.
    /// </summary>
    public static int CallWithFlagChecked(bool flag, byte[] data, out string output)
    {
        byte[] unused = new byte[0];
        output = string.Empty;
        int rc = SignDataInternal(flag, null, data, ref output, ref unused);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// VerifyDataInternal takes text and bytes in two slots and fills two outs, output and result.
    /// This overload supplies text and the next supplies bytes. No pre-assignment is needed because
    /// both are passed as out rather than ref.
    /// </summary>
    public static int CallWithBytesOutChecked(string text, out byte[] output, out NativeResult result)
    {
        int rc = VerifyDataInternal(text, null, out output, out result);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// Mirror of the text overload: null takes the text slot and data goes in second.
    /// </summary>
    public static int CallWithBytesOutChecked(byte[] data, out byte[] output, out NativeResult result)
    {
        int rc = VerifyDataInternal(null, data, out output, out result);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// VerifyDataInternalOnTimeEx takes code, text, bytes, name and the two flags, in that order.
    /// Only the text/bytes pair differs between this overload and the next, and name is passed as
    /// given.
    /// </summary>
    public static int CallWithFullOutputChecked(int code, string text, string name, bool firstFlag, bool secondFlag, out byte[] output, out NativeResult result)
    {
        int rc = VerifyDataInternalOnTimeEx(code, text, null, name, firstFlag, secondFlag, out output, out result);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// Same call with the data in the byte[] slot and null in the text slot.
    /// </summary>
    public static int CallWithFullOutputChecked(int code, byte[] data, string name, bool firstFlag, bool secondFlag, out byte[] output, out NativeResult result)
    {
        int rc = VerifyDataInternalOnTimeEx(code, null, data, name, firstFlag, secondFlag, out output, out result);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// VerifyDataInternalWithParams adds extra and extraFlag after the two flags. extra is
    /// forwarded exactly as the caller gives it, null included.
    /// </summary>
    public static int CallWithExtendedOutputChecked(int code, string text, string name, bool firstFlag, bool secondFlag, byte[] extra, bool extraFlag, out byte[] output, out NativeResult result)
    {
        int rc = VerifyDataInternalWithParams(code, text, null, name, firstFlag, secondFlag, extra, extraFlag, out output, out result);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// Byte-input counterpart of the overload above. Every other argument keeps its position.
    /// </summary>
    public static int CallWithExtendedOutputChecked(int code, byte[] data, string name, bool firstFlag, bool secondFlag, byte[] extra, bool extraFlag, out byte[] output, out NativeResult result)
    {
        int rc = VerifyDataInternalWithParams(code, null, data, name, firstFlag, secondFlag, extra, extraFlag, out output, out result);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// The Execute, ExecuteAndReturn, RunTextOrBytes, RunOnTextOrBytes and SignHashRSA families share
    /// one shape. Each has an input and an output, both either text or bytes. The input goes into
    /// its matching slot with null in the other, and the output form not requested is a throwaway
    /// local.
    /// </summary>
    public static int ExecuteWithOutputsChecked(string text, out string output)
    {
        byte[] unused = null;
        output = string.Empty;
        // SignHash gets text in its first slot and null in its second. The string ref is the
        // caller's output and the byte[] ref is the local above.
        int rc = SignHash(text, null, ref output, ref unused);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// Text in, bytes out. output ends as whatever SignHash leaves in its byte[] ref slot, or the
    /// empty array if the slot is untouched.
    /// </summary>
    public static int ExecuteWithOutputsChecked(string text, out byte[] output)
    {
        string unused = null;
        output = new byte[0];
        int rc = SignHash(text, null, ref unused, ref output);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// Byte input and byte output. The text input slot and the string ref slot both hold values
    /// that do not reach the caller.
    /// </summary>
    public static int ExecuteWithOutputsChecked(byte[] data, out byte[] output)
    {
        string unused = null;
        output = new byte[0];
        int rc = SignHash(null, data, ref unused, ref output);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// Byte input with text output. data goes to the second slot and output binds to the string
    /// ref.
    /// </summary>
    public static int ExecuteWithOutputsChecked(byte[] data, out string output)
    {
        byte[] unused = null;
        output = string.Empty;
        int rc = SignHash(null, data, ref output, ref unused);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// VerifyHash takes a key as text or bytes and data as text or bytes, in that slot order. The
    /// four overloads cover every pairing. For example, (byte[] key, string dataText) becomes
    /// VerifyHash(null, key, dataText, null, out result).
    /// </summary>
    public static int DispatchWithKeyAndDataChecked(string keyText, string dataText, out NativeResult result)
    {
        int rc = VerifyHash(keyText, null, dataText, null, out result);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// Text key with byte data. The key byte slot and the data text slot get null.
    /// </summary>
    public static int DispatchWithKeyAndDataChecked(string keyText, byte[] data, out NativeResult result)
    {
        int rc = VerifyHash(keyText, null, null, data, out result);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// Both inputs as bytes, so both text slots are null.
    /// </summary>
    public static int DispatchWithKeyAndDataChecked(byte[] key, byte[] data, out NativeResult result)
    {
        int rc = VerifyHash(null, key, null, data, out result);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    public static int DispatchWithKeyAndDataChecked(byte[] key, string dataText, out NativeResult result)
    {
        int rc = VerifyHash(null, key, dataText, null, out result);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// VerifyHashOnTimeEx puts the key pair first, then code, then the data pair, then name and the
    /// two flags. Here code sits between the pairs, whereas several calls above take code first.
    /// </summary>
    public static int DispatchWithOptionsChecked(string keyText, int code, string dataText, string name, bool firstFlag, bool secondFlag, out NativeResult result)
    {
        int rc = VerifyHashOnTimeEx(keyText, null, code, dataText, null, name, firstFlag, secondFlag, out result);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// Text key with byte data. name and both flags are forwarded unchanged in every overload of
    /// this group.
    /// </summary>
    public static int DispatchWithOptionsChecked(string keyText, int code, byte[] data, string name, bool firstFlag, bool secondFlag, out NativeResult result)
    {
        int rc = VerifyHashOnTimeEx(keyText, null, code, null, data, name, firstFlag, secondFlag, out result);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// Byte key and byte data: the text key and text data slots are null.
    /// </summary>
    public static int DispatchWithOptionsChecked(byte[] key, int code, byte[] data, string name, bool firstFlag, bool secondFlag, out NativeResult result)
    {
        int rc = VerifyHashOnTimeEx(null, key, code, null, data, name, firstFlag, secondFlag, out result);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// Byte key with text data, the last of the four pairings.
    /// </summary>
    public static int DispatchWithOptionsChecked(byte[] key, int code, string dataText, string name, bool firstFlag, bool secondFlag, out NativeResult result)
    {
        int rc = VerifyHashOnTimeEx(null, key, code, dataText, null, name, firstFlag, secondFlag, out result);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// RawSignData uses the same layout as SignHash: two input slots, then string and byte[] ref
    /// outputs. These four overloads cover each input and output form.
    /// </summary>
    public static int ExecuteAndReturnOutputsChecked(string text, out string output)
    {
        byte[] unused = null;
        output = string.Empty;
        int rc = RawSignData(text, null, ref output, ref unused);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// Text in, byte[] out. The string ref local absorbs whatever RawSignData writes there.
    /// </summary>
    public static int ExecuteAndReturnOutputsChecked(string text, out byte[] output)
    {
        string unused = null;
        output = new byte[0];
        int rc = RawSignData(text, null, ref unused, ref output);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// Bytes in, bytes out; only the byte[] ref output reaches the caller.
    /// </summary>
    public static int ExecuteAndReturnOutputsChecked(byte[] data, out byte[] output)
    {
        string unused = null;
        output = new byte[0];
        int rc = RawSignData(null, data, ref unused, ref output);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// Bytes in, text out, with the byte[] ref local as the throwaway.
    /// </summary>
    public static int ExecuteAndReturnOutputsChecked(byte[] data, out string output)
    {
        byte[] unused = null;
        output = string.Empty;
        int rc = RawSignData(null, data, ref output, ref unused);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// RawVerifyData follows VerifyHash's key-pair then data-pair layout. For example, (string
    /// keyText, byte[] data) becomes RawVerifyData(keyText, null, null, data, out result).
    /// </summary>
    public static int ExecuteWithKeyAndDataChecked(string keyText, string dataText, out NativeResult result)
    {
        int rc = RawVerifyData(keyText, null, dataText, null, out result);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    public static int ExecuteWithKeyAndDataChecked(string keyText, byte[] data, out NativeResult result)
    {
        int rc = RawVerifyData(keyText, null, null, data, out result);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// Both byte forms: null goes into both text slots.
    /// </summary>
    public static int ExecuteWithKeyAndDataChecked(byte[] key, byte[] data, out NativeResult result)
    {
        int rc = RawVerifyData(null, key, null, data, out result);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    public static int ExecuteWithKeyAndDataChecked(byte[] key, string dataText, out NativeResult result)
    {
        int rc = RawVerifyData(null, key, dataText, null, out result);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// RawVerifyDataEx adds source ahead of the same key and data pairs. source is forwarded as
    /// given in all four overloads and never replaced with null.
    /// </summary>
    public static int CallWithByteArraysChecked(byte[] source, string keyText, string dataText, out NativeResult result)
    {
        int rc = RawVerifyDataEx(source, keyText, null, dataText, null, out result);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// Text key with byte data after source.
    /// </summary>
    public static int CallWithByteArraysChecked(byte[] source, string keyText, byte[] data, out NativeResult result)
    {
        int rc = RawVerifyDataEx(source, keyText, null, null, data, out result);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// Byte key and byte data after source. Both text slots are null.
    /// </summary>
    public static int CallWithByteArraysChecked(byte[] source, byte[] key, byte[] data, out NativeResult result)
    {
        int rc = RawVerifyDataEx(source, null, key, null, data, out result);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// Byte key with text data after source.
    /// </summary>
    public static int CallWithByteArraysChecked(byte[] source, byte[] key, string dataText, out NativeResult result)
    {
        int rc = RawVerifyDataEx(source, null, key, dataText, null, out result);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// RawSignHash overloads use the same two-in, two-ref-out layout as RawSignData, and the local
    /// supplies the output form not requested.
    /// </summary>
    public static int RunTextOrBytesWithOutputsChecked(string text, out string output)
    {
        byte[] unused = null;
        output = string.Empty;
        int rc = RawSignHash(text, null, ref output, ref unused);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// Text in, byte[] out from RawSignHash.
    /// </summary>
    public static int RunTextOrBytesWithOutputsChecked(string text, out byte[] output)
    {
        string unused = null;
        output = new byte[0];
        int rc = RawSignHash(text, null, ref unused, ref output);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// Bytes in and bytes out; the string ref local is dropped.
    /// </summary>
    public static int RunTextOrBytesWithOutputsChecked(byte[] data, out byte[] output)
    {
        string unused = null;
        output = new byte[0];
        int rc = RawSignHash(null, data, ref unused, ref output);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// Bytes in, text out from RawSignHash.
    /// </summary>
    public static int RunTextOrBytesWithOutputsChecked(byte[] data, out string output)
    {
        byte[] unused = null;
        output = string.Empty;
        int rc = RawSignHash(null, data, ref output, ref unused);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// ProcessWithResult takes the same key-pair then data-pair layout. For example, (byte[] key,
    /// string dataText) becomes ProcessWithResult(null, key, dataText, null, out result).
    /// </summary>
    public static int ProcessWithResultChecked(string keyText, string dataText, out NativeResult result)
    {
        int rc = ProcessWithResult(keyText, null, dataText, null, out result);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    public static int ProcessWithResultChecked(string keyText, byte[] data, out NativeResult result)
    {
        int rc = ProcessWithResult(keyText, null, null, data, out result);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    public static int ProcessWithResultChecked(byte[] key, byte[] data, out NativeResult result)
    {
        int rc = ProcessWithResult(null, key, null, data, out result);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    public static int ProcessWithResultChecked(byte[] key, string dataText, out NativeResult result)
    {
        int rc = ProcessWithResult(null, key, dataText, null, out result);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// RawSignFile takes two strings and has no output parameter, so rc is the only thing this
    /// wrapper reports.
    /// </summary>
    public static int ValidateTextPairChecked(string first, string second)
    {
        int rc = RawSignFile(first, second);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// RawVerifyFile takes the two strings and fills a NativeResult through out.
    /// </summary>
    public static int CreateResultFromTextsChecked(string first, string second, out NativeResult result)
    {
        int rc = RawVerifyFile(first, second, out result);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// IsAlreadySigned answers through a bool out, separately from the status. rc 0 with flag false
    /// is a successful call that answered no, not a failure.
    /// </summary>
    public static int ReadFlagFromTextOrBytesChecked(string text, out bool flag)
    {
        int rc = IsAlreadySigned(text, null, out flag);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// Byte form of the same query: the text slot is null.
    /// </summary>
    public static int ReadFlagFromTextOrBytesChecked(byte[] data, out bool flag)
    {
        int rc = IsAlreadySigned(null, data, out flag);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// IsFileAlreadySigned has a single string slot and no byte[] alternative, so there is one
    /// overload.
    /// </summary>
    public static int ReadFlagFromTextChecked(string text, out bool flag)
    {
        int rc = IsFileAlreadySigned(text, out flag);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// Unlike the single-output overloads below, this one passes the caller's outputText and output
    /// through by ref untouched. Their incoming values reach AppendSign, and both outputs come
    /// back.
    /// </summary>
    public static int RunWithOptionalOutputsChecked(string keyText, byte[] key, string dataText, byte[] data, ref string outputText, ref byte[] output)
    {
        int rc = AppendSign(keyText, key, dataText, data, ref outputText, ref output);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// In the four overloads below, the output form follows the data form: text data gives a string
    /// output and byte data a byte[] output. The key form can be either.
    /// </summary>
    public static int RunWithOptionalOutputChecked(string keyText, string dataText, ref string output)
    {
        byte[] unused = null;
        // The caller's incoming output is replaced with string.Empty here, so AppendSign sees an
        // empty string in this slot whatever the caller passed in.
        output = string.Empty;
        int rc = AppendSign(keyText, null, dataText, null, ref output, ref unused);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    public static int RunWithOptionalOutputChecked(string keyText, byte[] data, ref byte[] output)
    {
        string unused = null;
        // Likewise, the caller's byte[] is replaced by an empty array before AppendSign runs.
        output = new byte[0];
        int rc = AppendSign(keyText, null, null, data, ref unused, ref output);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    public static int RunWithOptionalOutputChecked(byte[] key, byte[] data, ref byte[] output)
    {
        string unused = null;
        output = new byte[0];
        int rc = AppendSign(null, key, null, data, ref unused, ref output);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    public static int RunWithOptionalOutputChecked(byte[] key, string dataText, ref string output)
    {
        byte[] unused = null;
        output = string.Empty;
        int rc = AppendSign(null, key, dataText, null, ref output, ref unused);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// AppendSignInternal receives text and data together, plus both outputs by ref. The caller may
    /// set both inputs, which the single-input overloads below never do.
    /// </summary>
    public static int RunWithFlagAndOutputsChecked(bool flag, string text, byte[] data, ref string outputText, ref byte[] output)
    {
        int rc = AppendSignInternal(flag, text, data, ref outputText, ref output);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    public static int RunWithFlagAndOutputChecked(bool flag, string text, ref string output)
    {
        byte[] unused = null;
        // As with the AppendSign wrappers, the ref output is reset before the call, so the
        // caller's value does not reach AppendSignInternal.
        output = string.Empty;
        int rc = AppendSignInternal(flag, text, null, ref output, ref unused);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    public static int RunWithFlagAndOutputChecked(bool flag, string text, ref byte[] output)
    {
        string unused = null;
        output = new byte[0];
        int rc = AppendSignInternal(flag, text, null, ref unused, ref output);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    public static int RunWithFlagAndOutputChecked(bool flag, byte[] data, ref byte[] output)
    {
        string unused = null;
        output = new byte[0];
        int rc = AppendSignInternal(flag, null, data, ref unused, ref output);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    public static int RunWithFlagAndOutputChecked(bool flag, byte[] data, ref string output)
    {
        byte[] unused = null;
        output = string.Empty;
        int rc = AppendSignInternal(flag, null, data, ref output, ref unused);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// RemoveSign takes code first, then the text and data inputs, then two ref outputs. This
    /// overload forwards all of them as given.
    /// </summary>
    public static int RunWithCodeAndOutputsChecked(int code, string text, byte[] data, ref string outputText, ref byte[] output)
    {
        int rc = RemoveSign(code, text, data, ref outputText, ref output);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// These overloads declare output as out, so assigning string.Empty here is required before it
    /// can be passed by ref.
    /// </summary>
    public static int RunWithCodeAndOutputChecked(int code, string text, out string output)
    {
        byte[] unused = null;
        output = string.Empty;
        int rc = RemoveSign(code, text, null, ref output, ref unused);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    public static int RunWithCodeAndOutputChecked(int code, string text, out byte[] output)
    {
        string unused = null;
        output = new byte[0];
        int rc = RemoveSign(code, text, null, ref unused, ref output);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// Byte data in, byte[] out, with code forwarded first as in every RemoveSign wrapper.
    /// </summary>
    public static int RunWithCodeAndOutputChecked(int code, byte[] data, out byte[] output)
    {
        string unused = null;
        output = new byte[0];
        int rc = RemoveSign(code, null, data, ref unused, ref output);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    public static int RunWithCodeAndOutputChecked(int code, byte[] data, out string output)
    {
        byte[] unused = null;
        output = string.Empty;
        int rc = RemoveSign(code, null, data, ref output, ref unused);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// RemoveSignFile takes code and two strings and has no output, so the status is the whole
    /// result.
    /// </summary>
    public static int ValidateWithCodeChecked(int code, string first, string second)
    {
        int rc = RemoveSignFile(code, first, second);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// VerifyDataSpecific puts code between the key pair and the data pair. This full overload
    /// forwards all five inputs, so if the caller sets both keyText and key, both reach the callee.
    /// </summary>
    public static int CreateResultWithCodeChecked(string keyText, byte[] key, int code, string dataText, byte[] data, out NativeResult result)
    {
        int rc = VerifyDataSpecific(keyText, key, code, dataText, data, out result);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// The shorthand overloads fill the unused slots with null. For example, (string keyText, int
    /// code, byte[] data) becomes VerifyDataSpecific(keyText, null, code, null, data, out result).
    /// </summary>
    public static int CreateResultWithCodeChecked(string keyText, int code, string dataText, out NativeResult result)
    {
        int rc = VerifyDataSpecific(keyText, null, code, dataText, null, out result);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    public static int CreateResultWithCodeChecked(string keyText, int code, byte[] data, out NativeResult result)
    {
        int rc = VerifyDataSpecific(keyText, null, code, null, data, out result);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// Byte key and byte data: null in both text slots, with code still between the pairs.
    /// </summary>
    public static int CreateResultWithCodeChecked(byte[] key, int code, byte[] data, out NativeResult result)
    {
        int rc = VerifyDataSpecific(null, key, code, null, data, out result);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    public static int CreateResultWithCodeChecked(byte[] key, int code, string dataText, out NativeResult result)
    {
        int rc = VerifyDataSpecific(null, key, code, dataText, null, out result);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// VerifyDataInternalSpecific takes code, then text and data, then two outs. This overload
    /// passes both inputs; the next two null one of them.
    /// </summary>
    public static int ExtractBytesAndResultChecked(int code, string text, byte[] data, out byte[] output, out NativeResult result)
    {
        int rc = VerifyDataInternalSpecific(code, text, data, out output, out result);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    public static int ExtractBytesAndResultChecked(int code, string text, out byte[] output, out NativeResult result)
    {
        int rc = VerifyDataInternalSpecific(code, text, null, out output, out result);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    public static int ExtractBytesAndResultChecked(int code, byte[] data, out byte[] output, out NativeResult result)
    {
        int rc = VerifyDataInternalSpecific(code, null, data, out output, out result);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// AppendSignBegin takes input only and has no outputs. The text or data goes in, and rc is the
    /// only result.
    /// </summary>
    public static int ValidateTextOrBytesChecked(string text)
    {
        int rc = AppendSignBegin(text, null);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    public static int ValidateTextOrBytesChecked(byte[] data)
    {
        int rc = AppendSignBegin(null, data);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// VerifyDataSpecificBegin takes code ahead of the input pair. The output-free shape matches
    /// AppendSignBegin.
    /// </summary>
    public static int ValidateWithCodeAndBytesChecked(int code, string text)
    {
        int rc = VerifyDataSpecificBegin(code, text, null);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    public static int ValidateWithCodeAndBytesChecked(int code, byte[] data)
    {
        int rc = VerifyDataSpecificBegin(code, null, data);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// AppendSignFile takes three strings and a flag, passed in order, and returns status only.
    /// </summary>
    public static int ValidateTextTripleChecked(string first, string second, string third, bool flag)
    {
        int rc = AppendSignFile(first, second, third, flag);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// VerifyFileSpecific puts code before the two strings and fills a NativeResult.
    /// </summary>
    public static int CreateResultFromStringsChecked(int code, string first, string second, out NativeResult result)
    {
        int rc = VerifyFileSpecific(code, first, second, out result);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// The full form passes the caller's key pair, data pair and both ref outputs unchanged to
    /// AppendSignHash.
    /// </summary>
    public static int RunWithTextAndBytesOutputsChecked(string keyText, byte[] key, string dataText, byte[] data, ref string outputText, ref byte[] output)
    {
        int rc = AppendSignHash(keyText, key, dataText, data, ref outputText, ref output);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// Only the same-form pairings have shorthand here. Text key with text data gives a string
    /// output; byte key with byte data gives a byte[] output.
    /// </summary>
    public static int RunWithTextAndBytesOutputChecked(string keyText, string dataText, ref string output)
    {
        byte[] unused = null;
        output = string.Empty;
        int rc = AppendSignHash(keyText, null, dataText, null, ref output, ref unused);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    public static int RunWithTextAndBytesOutputChecked(byte[] key, byte[] data, ref byte[] output)
    {
        string unused = null;
        output = new byte[0];
        int rc = AppendSignHash(null, key, null, data, ref unused, ref output);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// VerifyHashSpecific uses the key pair, code, data pair layout. Besides the full form, only
    /// the text/text and bytes/bytes pairings have shorthand.
    /// </summary>
    public static int CreateResultFromMixedInputsChecked(string keyText, byte[] key, int code, string dataText, byte[] data, out NativeResult result)
    {
        int rc = VerifyHashSpecific(keyText, key, code, dataText, data, out result);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    public static int CreateResultFromMixedInputsChecked(string keyText, int code, string dataText, out NativeResult result)
    {
        int rc = VerifyHashSpecific(keyText, null, code, dataText, null, out result);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    public static int CreateResultFromMixedInputsChecked(byte[] key, int code, byte[] data, out NativeResult result)
    {
        int rc = VerifyHashSpecific(null, key, code, null, data, out result);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// CreateEmptySign takes only a byte[] input, and the overload chosen decides which ref output
    /// slot is handed back.
    /// </summary>
    public static int ReadTextAndBytesChecked(byte[] data, out string output)
    {
        byte[] unused = null;
        output = string.Empty;
        int rc = CreateEmptySign(data, ref output, ref unused);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    public static int ReadTextAndBytesChecked(byte[] data, out byte[] output)
    {
        string unused = null;
        output = new byte[0];
        int rc = CreateEmptySign(data, ref unused, ref output);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// CreateSignerBegin takes two byte arrays and fills two byte[] outs, which are bound directly
    /// to the caller's variables.
    /// </summary>
    public static int ProcessBytePairOutChecked(byte[] first, byte[] second, out byte[] firstOutput, out byte[] secondOutput)
    {
        int rc = CreateSignerBegin(first, second, out firstOutput, out secondOutput);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    public static int ProcessBytePairFlagsChecked(byte[] first, byte[] second, bool firstFlag, bool secondFlag, out byte[] firstOutput, out byte[] secondOutput)
    {
        // The Ex form adds two flags between the inputs and the outputs, in the same order as this
        // wrapper's parameters.
        int rc = CreateSignerBeginEx(first, second, firstFlag, secondFlag, out firstOutput, out secondOutput);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// CreateSignerEnd takes two byte arrays and fills one byte[] out.
    /// </summary>
    public static int ProcessBytesOutChecked(byte[] first, byte[] second, out byte[] output)
    {
        int rc = CreateSignerEnd(first, second, out output);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// CreateSigner has only two overloads here, and the output form matches the input form: string
    /// in gives string out, bytes in give bytes out.
    /// </summary>
    public static int RunOnTextOrBytesOutChecked(string text, out string output)
    {
        byte[] unused = null;
        output = string.Empty;
        int rc = CreateSigner(text, null, ref output, ref unused);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    public static int RunOnTextOrBytesOutChecked(byte[] data, out byte[] output)
    {
        string unused = null;
        output = new byte[0];
        int rc = CreateSigner(null, data, ref unused, ref output);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// CreateSignerEx takes the input pair, then flag and code, then the ref outputs. The wrapper
    /// keeps that order.
    /// </summary>
    public static int RunWithFlagCodeOutputsChecked(string text, bool flag, int code, out string output)
    {
        byte[] unused = null;
        output = string.Empty;
        int rc = CreateSignerEx(text, null, flag, code, ref output, ref unused);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    public static int RunWithFlagCodeOutputsChecked(byte[] data, bool flag, int code, out byte[] output)
    {
        string unused = null;
        output = new byte[0];
        int rc = CreateSignerEx(null, data, flag, code, ref unused, ref output);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// AppendSigner places extra between the key pair and the data pair, matching this wrapper's
    /// parameter order. Every argument, including both ref outputs, is forwarded as given.
    /// </summary>
    public static int RunWithFullOutputsChecked(string keyText, byte[] key, byte[] extra, string dataText, byte[] data, ref string outputText, ref byte[] output)
    {
        int rc = AppendSigner(keyText, key, extra, dataText, data, ref outputText, ref output);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// Text key and text data give a string output, and the byte key and byte data slots are null.
    /// </summary>
    public static int RunWithFullOutputChecked(string keyText, byte[] extra, string dataText, out string output)
    {
        byte[] unused = null;
        output = string.Empty;
        int rc = AppendSigner(keyText, null, extra, dataText, null, ref output, ref unused);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    public static int RunWithFullOutputChecked(byte[] key, byte[] extra, byte[] data, out byte[] output)
    {
        string unused = null;
        output = new byte[0];
        int rc = AppendSigner(null, key, extra, null, data, ref unused, ref output);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// AppendValidationDataToSigner takes an input pair, then extra, then ref outputs. Here the
    /// output form matches the input form.
    /// </summary>
    public static int RunWithBytesAndOutputsChecked(string text, byte[] extra, out string output)
    {
        byte[] unused = null;
        output = string.Empty;
        int rc = AppendValidationDataToSigner(text, null, extra, ref output, ref unused);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    public static int RunWithBytesAndOutputsChecked(byte[] data, byte[] extra, out byte[] output)
    {
        string unused = null;
        output = new byte[0];
        int rc = AppendValidationDataToSigner(null, data, extra, ref unused, ref output);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// The Ex form adds code after extra and otherwise keeps the layout of
    /// AppendValidationDataToSigner.
    /// </summary>
    public static int RunCipherTextChecked(string text, byte[] extra, int code, out string output)
    {
        byte[] unused = null;
        output = string.Empty;
        int rc = AppendValidationDataToSignerEx(text, null, extra, code, ref output, ref unused);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    public static int RunCipherTextChecked(byte[] data, byte[] extra, int code, out byte[] output)
    {
        string unused = null;
        output = new byte[0];
        int rc = AppendValidationDataToSignerEx(null, data, extra, code, ref unused, ref output);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// For AppendSignerUnsignedAttribute, the output form follows the key form rather than the data
    /// form. A byte key with text data gives a byte[] output, and a text key with text data gives a
    /// string.
    /// </summary>
    public static int RunCipherTextPairChecked(byte[] key, string dataText, byte[] extra, out byte[] output)
    {
        string unused = null;
        output = new byte[0];
        int rc = AppendSignerUnsignedAttribute(null, key, dataText, extra, ref unused, ref output);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    public static int RunCipherTextPairChecked(string keyText, string dataText, byte[] extra, out string output)
    {
        byte[] unused = null;
        output = string.Empty;
        int rc = AppendSignerUnsignedAttribute(keyText, null, dataText, extra, ref output, ref unused);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// CreateRevocationInfoAttributes receives code and the jagged chunks array as given. The two
    /// byte[] outs are bound directly to the caller's variables.
    /// </summary>
    public static int ExportChunksChecked(int code, byte[][] chunks, out byte[] firstOutput, out byte[] secondOutput)
    {
        int rc = CreateRevocationInfoAttributes(code, chunks, out firstOutput, out secondOutput);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// CreateCACertificateInfoAttributes takes the chunks only and fills two byte[] outs.
    /// </summary>
    public static int ImportChunksChecked(byte[][] chunks, out byte[] firstOutput, out byte[] secondOutput)
    {
        int rc = CreateCACertificateInfoAttributes(chunks, out firstOutput, out secondOutput);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// Because handle is ref, SignDataContinueCtx reads the caller's current value and any value it
    /// writes lands in the caller's variable at once. That holds even if ThrowIfError then throws.
    /// </summary>
    public static int OpenHandleFromBytesChecked(ref IntPtr handle, string text)
    {
        int rc = SignDataContinueCtx(ref handle, text, null);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    public static int OpenHandleFromBytesChecked(ref IntPtr handle, byte[] data)
    {
        int rc = SignDataContinueCtx(ref handle, null, data);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// SignDataEndCtx gets the handle by value, so it cannot change the caller's variable. flag
    /// comes before the paired ref outputs.
    /// </summary>
    public static int QueryFlaggedValueChecked(IntPtr handle, bool flag, out byte[] output)
    {
        string unused = null;
        output = new byte[0];
        int rc = SignDataEndCtx(handle, flag, ref unused, ref output);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    public static int QueryFlaggedValueChecked(IntPtr handle, bool flag, out string output)
    {
        byte[] unused = null;
        output = string.Empty;
        int rc = SignDataEndCtx(handle, flag, ref output, ref unused);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// VerifyDataBeginCtx writes the handle through out, straight into the caller's variable. That
    /// value is already there when rc is checked.
    /// </summary>
    public static int GetHandleFromTextChecked(string text, out IntPtr handle)
    {
        int rc = VerifyDataBeginCtx(text, null, out handle);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    public static int GetHandleFromTextChecked(byte[] data, out IntPtr handle)
    {
        int rc = VerifyDataBeginCtx(null, data, out handle);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// VerifyDataContinueCtx takes the handle by value plus an input pair. A handle filled in by
    /// GetHandleFromTextChecked has the type this parameter expects.
    /// </summary>
    public static int CloseHandleTextChecked(IntPtr handle, string text)
    {
        int rc = VerifyDataContinueCtx(handle, text, null);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    public static int CloseHandleTextChecked(IntPtr handle, byte[] data)
    {
        int rc = VerifyDataContinueCtx(handle, null, data);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// VerifyDataEndCtx takes the handle by value and fills a NativeResult through out.
    /// </summary>
    public static int ReadResultInfoChecked(IntPtr handle, out NativeResult result)
    {
        int rc = VerifyDataEndCtx(handle, out result);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// SignHashRSA overloads follow the same slot layout as SignHash. Here text input gives text
    /// output.
    /// </summary>
    public static int FetchTextChecked(string text, out string output)
    {
        byte[] unused = null;
        output = string.Empty;
        int rc = SignHashRSA(text, null, ref output, ref unused);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    public static int FetchTextChecked(string text, out byte[] output)
    {
        string unused = null;
        output = new byte[0];
        int rc = SignHashRSA(text, null, ref unused, ref output);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    public static int FetchTextChecked(byte[] data, out byte[] output)
    {
        string unused = null;
        output = new byte[0];
        int rc = SignHashRSA(null, data, ref unused, ref output);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    public static int FetchTextChecked(byte[] data, out string output)
    {
        byte[] unused = null;
        output = string.Empty;
        int rc = SignHashRSA(null, data, ref output, ref unused);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// SignDataRSA takes the input pair, then two flags, then the ref outputs. The wrapper keeps
    /// the flags in the caller's order.
    /// </summary>
    public static int ProcessWithFlagsChecked(string text, bool firstFlag, bool secondFlag, out string output)
    {
        byte[] unused = null;
        output = string.Empty;
        int rc = SignDataRSA(text, null, firstFlag, secondFlag, ref output, ref unused);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    public static int ProcessWithFlagsChecked(string text, bool firstFlag, bool secondFlag, out byte[] output)
    {
        string unused = null;
        output = new byte[0];
        int rc = SignDataRSA(text, null, firstFlag, secondFlag, ref unused, ref output);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    public static int ProcessWithFlagsChecked(byte[] data, bool firstFlag, bool secondFlag, out byte[] output)
    {
        string unused = null;
        output = new byte[0];
        int rc = SignDataRSA(null, data, firstFlag, secondFlag, ref unused, ref output);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    public static int ProcessWithFlagsChecked(byte[] data, bool firstFlag, bool secondFlag, out string output)
    {
        byte[] unused = null;
        output = string.Empty;
        int rc = SignDataRSA(null, data, firstFlag, secondFlag, ref output, ref unused);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// SignDataRSAContinue takes an input pair with no handle and no output, so status is all it
    /// returns.
    /// </summary>
    public static int ValidateTextInputChecked(string text)
    {
        int rc = SignDataRSAContinue(text, null);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    public static int ValidateTextInputChecked(byte[] data)
    {
        int rc = SignDataRSAContinue(null, data);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// SignDataRSAEnd takes only a flag and the paired ref outputs. No input or handle is passed.
    /// </summary>
    public static int ReadFlaggedPayloadChecked(bool flag, out string output)
    {
        byte[] unused = null;
        output = string.Empty;
        int rc = SignDataRSAEnd(flag, ref output, ref unused);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    public static int ReadFlaggedPayloadChecked(bool flag, out byte[] output)
    {
        string unused = null;
        output = new byte[0];
        int rc = SignDataRSAEnd(flag, ref unused, ref output);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// As with SignDataContinueCtx, the caller's incoming handle value is visible to the native
    /// layer.
    /// </summary>
    public static int AcquireHandleChecked(ref IntPtr handle, string text)
    {
        // Any new handle value SignDataRSAContinueCtx writes goes straight into the caller's
        // variable before rc is checked.
        int rc = SignDataRSAContinueCtx(ref handle, text, null);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    public static int AcquireHandleChecked(ref IntPtr handle, byte[] data)
    {
        int rc = SignDataRSAContinueCtx(ref handle, null, data);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// SignDataRSAEndCtx gets the handle by value, followed by flag and the paired ref outputs.
    /// </summary>
    public static int QueryFlaggedPayloadChecked(IntPtr handle, bool flag, out string output)
    {
        byte[] unused = null;
        output = string.Empty;
        int rc = SignDataRSAEndCtx(handle, flag, ref output, ref unused);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    public static int QueryFlaggedPayloadChecked(IntPtr handle, bool flag, out byte[] output)
    {
        string unused = null;
        output = new byte[0];
        int rc = SignDataRSAEndCtx(handle, flag, ref unused, ref output);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// SignFileRSA takes two strings and a flag and returns status only.
    /// </summary>
    public static int CompareNamesChecked(string first, string second, bool flag)
    {
        int rc = SignFileRSA(first, second, flag);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// IsOldFormatSign reports through enabled separately from rc. A zero rc with enabled false is
    /// a successful call that answered no.
    /// </summary>
    public static int TestBytesEnabledChecked(string text, out bool enabled)
    {
        int rc = IsOldFormatSign(text, null, out enabled);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    public static int TestBytesEnabledChecked(byte[] data, out bool enabled)
    {
        int rc = IsOldFormatSign(null, data, out enabled);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// IsOldFormatSignFile takes one string and reports through enabled.
    /// </summary>
    public static int TestNameEnabledChecked(string name, out bool enabled)
    {
        int rc = IsOldFormatSignFile(name, out enabled);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }

    /// <summary>
    /// CtxGetSignValue gets the handle by value, code and input as given, and its out is bound
    /// directly to the caller's output.
    /// </summary>
    public static int TransformBlockChecked(IntPtr handle, int code, byte[] input, out byte[] output)
    {
        int rc = CtxGetSignValue(handle, code, input, out output);
        if (rc != 0)
            ThrowIfError(rc);
        return rc;
    }
}
