/*
 * Wraps the native library's envelope calls: sealing data or files for one or several recipients,
 * opening them again, counting and reading recipients, editing recipient lists, reading sender
 * details and fetching receiver certificates. Most methods follow one pattern: wrap each managed
 * input in a NativeBuffer, pass pointers and sizes to the matching EU entry point, read outputs
 * back only after a zero result, and release every buffer in a finally block. No exception escapes
 * the status-returning methods: a NativeException yields its own code, any other exception yields
 * 65535, and a non-zero native status is passed up unchanged. Where an IntPtr context parameter
 * exists, IntPtr.Zero selects the global entry point and any other value the EUCtx one, which
 * takes the context first. Blocks the library fills with its own data are released through
 * ReleaseBuffer, FreeSenderInfoNoContext or FreeReceiversCertificates rather than plain Dispose.
 */
using System;
using System.Runtime.InteropServices;

public sealed partial class NativeInterop
{
    /// <summary>
    /// Asks the library who sent a file, using the context-bound entry point when a context is
    /// supplied and the global one otherwise. It returns the library's error code, or 0 on success.
    /// On any failure the out values keep their defaults (false and an empty record), and a
    /// non-null certificate is left unchanged.
    /// </summary>
    private static int GetFileSenderInfo( string fileName, byte[] senderCertificate, out bool certificateGiven,
                                             out DetailedRecord record, ref byte[] certificate, IntPtr context )
    {
        NativeBuffer certificateBuffer, senderCertificateBuffer, givenBuffer, recordBuffer;
        // Every buffer variable starts as null so that the finally block can tell which buffers
        // were actually created when a constructor throws partway through the try.
        NativeBuffer fileNameBuffer = null;
        senderCertificateBuffer = null;
        givenBuffer             = null;
        recordBuffer            = null;
        certificateBuffer       = null;
        // C# requires out parameters to be assigned before any return, and assigning them here
        // covers the early returns inside the try as well as both catch paths.
        record           = default( DetailedRecord );
        certificateGiven = false;

        try
        {
            fileNameBuffer          = new NativeBuffer( fileName );
            senderCertificateBuffer = new NativeBuffer( senderCertificate );
            // A DwordSize slot receives the library's flag about the certificate, which ReadBool
            // converts into certificateGiven only after a zero result.
            givenBuffer             = new NativeBuffer( NativeBuffer.DwordSize );
            // The record slot is one pointer wide: the library writes the address of its record
            // there, and ReadPointer later hands that address to the DetailedRecord constructor.
            recordBuffer            = new NativeBuffer( Marshal.SizeOf( typeof( IntPtr ) ) );
            // Zeroing the slot makes it hold a null pointer, not leftover memory, until the
            // library writes an address into it.
            Marshal.WriteIntPtr( recordBuffer.GetPointer( ), IntPtr.Zero );
            certificateBuffer       = new NativeBuffer( );

            // A non-null certificate only signals that the caller wants the byte result. Its
            // current contents are never sent to the library.
            if ( certificate != null )
            {
                // This byte-mode buffer is built with the same context as the call. When no
                // certificate is requested, the parameterless buffer's pointer and size pointer go
                // to the library instead, and nothing is read back from it.
                certificateBuffer = new NativeBuffer( true, context );
            }

            int result;

            // A non-zero context selects EUCtxGetFileSenderInfo with the context as its first
            // argument; IntPtr.Zero selects the global EUGetFileSenderInfo with the same remaining
            // arguments in the same order.
            if ( context != IntPtr.Zero )
            {
                result = EUCtxGetFileSenderInfo( context, fileNameBuffer.GetPointer( ), senderCertificateBuffer.GetPointer( ), senderCertificateBuffer.GetSize( ),
                            givenBuffer.GetPointer( ), recordBuffer.GetPointer( ), certificateBuffer.GetPointer( ), certificateBuffer.GetSizePointer( ) );
                // Returning here skips every read below, so certificateGiven, record and
                // certificate keep the values they had before the call; the finally block still
                // releases the buffers.
                if ( result != 0 )
                    return result;
            }
            else
            {
                result = EUGetFileSenderInfo( fileNameBuffer.GetPointer( ), senderCertificateBuffer.GetPointer( ), senderCertificateBuffer.GetSize( ),
                            givenBuffer.GetPointer( ), recordBuffer.GetPointer( ), certificateBuffer.GetPointer( ), certificateBuffer.GetSizePointer( ) );
                if ( result != 0 )
                    return result;
            }

            // The flag is read first because the certificate assignment below depends on it.
            certificateGiven = givenBuffer.ReadBool( );
            // ReadPointer reads the address the library stored in the slot that was zeroed before
            // the call.
            record           = new DetailedRecord( recordBuffer.ReadPointer( false ) );
            // When certificateGiven is set, certificate becomes null instead of holding bytes.
            // Callers must check certificateGiven before using the certificate.
            if ( certificate != null )
                certificate = certificateGiven ? null : certificateBuffer.ReadBytes( );
        }
        catch ( NativeException error )
        {
            // A NativeException already carries a library error code, and that code is returned as
            // is.
            return error.GetErrorCode( );
        }
        catch ( Exception )
        {
            // Any other exception collapses into the fixed code 65535, so the caller cannot tell
            // which step failed.
            return 65535;
        }
        finally
        {
            // Buffers are released in the order they were created. Each null check covers a
            // constructor that threw before its variable was assigned.
            if ( fileNameBuffer != null )
                fileNameBuffer.Dispose( );
            if ( senderCertificateBuffer != null )
                senderCertificateBuffer.Dispose( );
            if ( givenBuffer != null )
                givenBuffer.Dispose( );
            // recordBuffer is released through ReleaseBuffer together with the context, not
            // through Dispose like the other buffers.
            ReleaseBuffer( recordBuffer, context );
            if ( certificateBuffer != null )
                certificateBuffer.Dispose( );
        }
        // Reached only when the native call returned 0 and every read after it completed.
        return 0;
    }

    /// <summary>
    /// Counts the recipients of enveloped data given either as text or as bytes, and text wins when
    /// both are supplied. On failure count stays 0, and the method returns the library's code, the
    /// Base64Decode code, the NativeException code or 65535.
    /// </summary>
    private static int GetRecipientsCount( string text, byte[] data, out int count, IntPtr context )
    {
        NativeBuffer textBuffer  = null;
        NativeBuffer dataBuffer  = null;
        NativeBuffer countBuffer = null;
        count = 0;

        try
        {
            // The parameterless buffers stand in for whichever input is not chosen, so the native
            // call always receives a text pointer and a data pointer with its size.
            textBuffer  = new NativeBuffer( );
            dataBuffer  = new NativeBuffer( );
            // The library writes the count into this DwordSize slot, and ReadInt converts it only
            // after a zero result.
            countBuffer = new NativeBuffer( NativeBuffer.DwordSize );

            int result;

            if ( context != IntPtr.Zero )
            {
                // On the context path, text is never passed to the library directly. It is first
                // turned into bytes by Base64Decode, and that replaces any data the caller supplied.
                if ( text != null )
                {
                    // A Base64Decode error is returned as is, before the library is called.
                    result = Base64Decode( text, out data );
                    if ( result != 0 )
                        return result;
                }

                // If text and data are both null, the parameterless dataBuffer is kept and its
                // pointer and size go to the library unchanged.
                if ( data != null )
                    dataBuffer = new NativeBuffer( data );
                // The context entry point has no text parameter, which is why text had to be
                // decoded to bytes above before this call.
                result = EUCtxGetRecipientsCount( context, dataBuffer.GetPointer( ), dataBuffer.GetSize( ), countBuffer.GetPointer( ) );
                if ( result != 0 ) return result;
            }
            else
            {
                // The global entry point accepts text directly. When text is present, data is
                // ignored even if it is non-null: text plus a 10-byte array sends only the text,
                // and dataBuffer stays the parameterless one.
                if ( text != null )
                    textBuffer = new NativeBuffer( text );
                else if ( data != null )
                    dataBuffer = new NativeBuffer( data );
                result = EUGetRecipientsCount( textBuffer.GetPointer( ), dataBuffer.GetPointer( ), dataBuffer.GetSize( ), countBuffer.GetPointer( ) );
                if ( result != 0 ) return result;
            }

            // count is assigned only after a zero result, so a caller sees 0 after any kind of
            // failure.
            count = countBuffer.ReadInt( );
        }
        catch ( NativeException error )
        {
            return error.GetErrorCode( );
        }
        catch ( Exception )
        {
            return 65535;
        }
        finally
        {
            // All three buffers are disposed whether the call succeeded, returned a library code
            // or threw.
            if ( textBuffer  != null ) textBuffer.Dispose( );
            if ( dataBuffer  != null ) dataBuffer.Dispose( );
            if ( countBuffer != null ) countBuffer.Dispose( );
        }
        return 0;
    }

    /// <summary>
    /// File-name form of GetRecipientsCount. The path goes to the library as a string, so there is
    /// no choice between text and bytes and no decoding step on the context path.
    /// </summary>
    private static int GetFileRecipientsCount( string fileName, out int count, IntPtr context )
    {
        NativeBuffer fileNameBuffer = null, countBuffer = null;
        count = 0;

        try
        {
            fileNameBuffer = new NativeBuffer( fileName );
            // This is the same DwordSize count slot as in GetRecipientsCount: the library fills it
            // and ReadInt converts it after success.
            countBuffer    = new NativeBuffer( NativeBuffer.DwordSize );

            int result;

            // IntPtr.Zero selects EUGetFileRecipientsCount; any other context selects
            // EUCtxGetFileRecipientsCount with the context as its first argument.
            if ( context != IntPtr.Zero )
            {
                result = EUCtxGetFileRecipientsCount( context, fileNameBuffer.GetPointer( ), countBuffer.GetPointer( ) );
                if ( result != 0 )
                    return result;
            }
            else
            {
                result = EUGetFileRecipientsCount( fileNameBuffer.GetPointer( ), countBuffer.GetPointer( ) );
                if ( result != 0 )
                    return result;
            }

            // A non-zero result has already returned by this point, so count is still 0 on every
            // failure path.
            count = countBuffer.ReadInt( );
        }
        catch ( NativeException error )
        {
            return error.GetErrorCode( );
        }
        catch ( Exception )
        {
            return 65535;
        }
        finally
        {
            // Both buffers are disposed on every exit path, including the early returns inside the
            // try.
            if ( fileNameBuffer != null )
                fileNameBuffer.Dispose( );
            if ( countBuffer != null )
                countBuffer.Dispose( );
        }
        return 0;
    }

    /// <summary>
    /// Reads the details of the recipient at index from enveloped data. The type and the three
    /// strings are set only on success; otherwise they stay 0 and null. Text precedence follows the
    /// same rules as GetRecipientsCount.
    /// </summary>
    private static int GetRecipientInfo( int index, string text, byte[] data, out int infoType,
                                                out string firstValue, out string secondValue, out string thirdValue, IntPtr context )
    {
        NativeBuffer dataBuffer;
        int result;
        NativeBuffer typeBuffer, firstBuffer, secondBuffer, thirdBuffer;
        NativeBuffer textBuffer = null;
        dataBuffer   = null;
        typeBuffer   = null;
        firstBuffer  = null;
        secondBuffer = null;
        thirdBuffer  = null;
        infoType     = 0;
        firstValue   = null;
        secondValue  = null;
        thirdValue   = null;
        try
        {
            // Placeholders are created first so the unchosen half of the text-or-bytes pair still
            // has a pointer and size to pass.
            textBuffer   = new NativeBuffer( );
            dataBuffer   = new NativeBuffer( );
            // The type slot is exactly one int wide, matching the single ReadInt below.
            typeBuffer   = new NativeBuffer( Marshal.SizeOf( typeof( int ) ) );
            // The three string outputs use the false flag that this class pairs with ReadString,
            // and they carry the context. The library writes one value into each buffer.
            firstBuffer  = new NativeBuffer( false, context );
            secondBuffer = new NativeBuffer( false, context );
            thirdBuffer  = new NativeBuffer( false, context );

            if ( context != IntPtr.Zero )
            {
                if ( text != null )
                {
                    // As in the count call, Base64Decode replaces data when text is given and a
                    // context is used.
                    result = Base64Decode( text, out data );
                    if ( result != 0 ) return result;
                }

                if ( data != null )
                    dataBuffer = new NativeBuffer( data );
                // index is passed through without a range check, so an index at or past the
                // recipient count is reported only through the library's result.
                result = EUCtxGetRecipientInfo( context, index, dataBuffer.GetPointer( ), dataBuffer.GetSize( ),
                    typeBuffer.GetPointer( ), firstBuffer.GetPointer( ), secondBuffer.GetPointer( ), thirdBuffer.GetPointer( ) );
                if ( result != 0 ) return result;
            }
            else
            {
                // On the global path text goes directly to the library, and data is sent only when
                // text is null.
                if ( text != null )
                    textBuffer = new NativeBuffer( text );
                else if ( data != null )
                    dataBuffer = new NativeBuffer( data );
                result = EUGetRecipientInfo( index, textBuffer.GetPointer( ), dataBuffer.GetPointer( ), dataBuffer.GetSize( ),
                    typeBuffer.GetPointer( ), firstBuffer.GetPointer( ), secondBuffer.GetPointer( ), thirdBuffer.GetPointer( ) );
                if ( result != 0 ) return result;
            }

            // All four outputs are read only after a zero result, in the order type, first,
            // second, third.
            infoType    = typeBuffer.ReadInt( );
            firstValue  = firstBuffer.ReadString( );
            secondValue = secondBuffer.ReadString( );
            thirdValue  = thirdBuffer.ReadString( );
        }
        catch ( NativeException error )
        {
            return error.GetErrorCode( );
        }
        catch ( Exception )
        {
            return 65535;
        }
        finally
        {
            // Each of the six buffers that was created is disposed, whatever path led here.
            if ( textBuffer   != null ) textBuffer.Dispose( );
            if ( dataBuffer   != null ) dataBuffer.Dispose( );
            if ( typeBuffer   != null ) typeBuffer.Dispose( );
            if ( firstBuffer  != null ) firstBuffer.Dispose( );
            if ( secondBuffer != null ) secondBuffer.Dispose( );
            if ( thirdBuffer  != null ) thirdBuffer.Dispose( );
        }
        return 0;
    }

    /// <summary>
    /// This is the file-name form of GetRecipientInfo. It has the same index rule, outputs
    /// and error handling, but no text or data choice.
    /// </summary>
    private static int GetFileRecipientInfo( int index, string fileName, out int infoType, out string firstValue,
                                                        out string secondValue, out string thirdValue, IntPtr context )
    {
        NativeBuffer fileNameBuffer = null;
        NativeBuffer typeBuffer     = null;
        NativeBuffer firstBuffer    = null;
        NativeBuffer secondBuffer   = null;
        NativeBuffer thirdBuffer    = null;
        infoType    = 0;
        firstValue  = null;
        secondValue = null;
        thirdValue  = null;

        try
        {
            fileNameBuffer = new NativeBuffer( );
            // One int-sized slot holds the type, as in GetRecipientInfo.
            typeBuffer     = new NativeBuffer( Marshal.SizeOf( typeof( int ) ) );
            firstBuffer    = new NativeBuffer( false, context );
            secondBuffer   = new NativeBuffer( false, context );
            thirdBuffer    = new NativeBuffer( false, context );
            fileNameBuffer = new NativeBuffer( fileName );

            int result;

            // Choosing the entry point by context works as in GetFileRecipientsCount, and the file
            // path replaces the text and data inputs of GetRecipientInfo.
            if ( context != IntPtr.Zero )
            {
                result = EUCtxGetFileRecipientInfo(
                    context, index, fileNameBuffer.GetPointer( ), typeBuffer.GetPointer( ),
                    firstBuffer.GetPointer( ), secondBuffer.GetPointer( ), thirdBuffer.GetPointer( )
                );
                if ( result != 0 ) return result;
            }
            else
            {
                result = EUGetFileRecipientInfo(
                    index, fileNameBuffer.GetPointer( ), typeBuffer.GetPointer( ),
                    firstBuffer.GetPointer( ), secondBuffer.GetPointer( ), thirdBuffer.GetPointer( )
                );
                if ( result != 0 ) return result;
            }

            // These reads run only after a zero result, so on failure the outs stay 0 and null.
            infoType    = typeBuffer.ReadInt( );
            firstValue  = firstBuffer.ReadString( );
            secondValue = secondBuffer.ReadString( );
            thirdValue  = thirdBuffer.ReadString( );
        }
        catch ( NativeException error )
        {
            return error.GetErrorCode( );
        }
        catch ( Exception )
        {
            return 65535;
        }
        finally
        {
            // All five buffers are disposed on every exit path.
            if ( fileNameBuffer != null ) fileNameBuffer.Dispose( );
            if ( typeBuffer     != null ) typeBuffer.Dispose( );
            if ( firstBuffer    != null ) firstBuffer.Dispose( );
            if ( secondBuffer   != null ) secondBuffer.Dispose( );
            if ( thirdBuffer    != null ) thirdBuffer.Dispose( );
        }
        return 0;
    }

    /// <summary>
    /// Combines two enveloped inputs through EUAppendRecipient. Each input is given as text or as
    /// bytes, and the result comes back in the form the caller selects. There is no context variant
    /// here, so the global entry point is always used.
    /// </summary>
    private static int AppendRecipient( string text, byte[] data, string secondText, byte[] secondData,
                                          ref string outputText, ref byte[] outputData )
    {
        NativeBuffer outputDataBuffer, dataBuffer, secondDataBuffer, outputTextBuffer;
        NativeBuffer textBuffer = null;
        dataBuffer = null;
        NativeBuffer secondTextBuffer = null;
        secondDataBuffer = null;
        outputTextBuffer = null;
        outputDataBuffer = null;

        try
        {
            // Six parameterless buffers are created first so that every pointer and size passed
            // below exists, even for the unused half of each text-or-bytes pair.
            textBuffer       = new NativeBuffer( );
            dataBuffer       = new NativeBuffer( );
            secondTextBuffer = new NativeBuffer( );
            secondDataBuffer = new NativeBuffer( );
            outputTextBuffer = new NativeBuffer( );
            outputDataBuffer = new NativeBuffer( );

            // For the first input, text wins over data. When both are null, both placeholders go
            // to the library.
            if ( text != null )
                textBuffer = new NativeBuffer( text );
            else if ( data != null )
                dataBuffer = new NativeBuffer( data );
            // The second input follows the same precedence independently of the first, so text for
            // one input and bytes for the other is allowed.
            if ( secondText != null )
                secondTextBuffer = new NativeBuffer( secondText );
            else if ( secondData != null )
                secondDataBuffer = new NativeBuffer( secondData );

            // The ref outputs only pick the form of the result, and their incoming contents are
            // never sent. A non-null outputText asks for a string, and otherwise a non-null
            // outputData asks for bytes. If both are non-null, only outputText is filled and
            // outputData keeps its old value.
            if ( outputText != null )
                outputTextBuffer = new NativeBuffer( false );
            else if ( outputData != null )
                outputDataBuffer = new NativeBuffer( true );

            // The size pointer always comes from outputDataBuffer. When a string is requested,
            // that is the parameterless buffer's size pointer.
            int result = EUAppendRecipient(
                textBuffer.GetPointer( ), dataBuffer.GetPointer( ), dataBuffer.GetSize( ),
                secondTextBuffer.GetPointer( ), secondDataBuffer.GetPointer( ), secondDataBuffer.GetSize( ),
                outputTextBuffer.GetPointer( ), outputDataBuffer.GetPointer( ), outputDataBuffer.GetSizePointer( )
            );
            // On failure both ref outputs are left exactly as the caller passed them.
            if ( result != 0 ) return result;

            // The same precedence decides what is read back, so the buffer read is always the one
            // the library got as its real output. With both refs null the call still runs, and
            // nothing is returned to the caller.
            if ( outputText != null )
                outputText = outputTextBuffer.ReadString( );
            else if ( outputData != null )
                outputData = outputDataBuffer.ReadBytes( );
        }
        catch ( NativeException error )
        {
            return error.GetErrorCode( );
        }
        catch ( Exception )
        {
            return 65535;
        }
        finally
        {
            // All six buffers are disposed on every exit path.
            if ( textBuffer       != null ) textBuffer.Dispose( );
            if ( dataBuffer       != null ) dataBuffer.Dispose( );
            if ( secondTextBuffer != null ) secondTextBuffer.Dispose( );
            if ( secondDataBuffer != null ) secondDataBuffer.Dispose( );
            if ( outputTextBuffer != null ) outputTextBuffer.Dispose( );
            if ( outputDataBuffer != null ) outputDataBuffer.Dispose( );
        }
        return 0;
    }

    /// <summary>
    /// Calls EUGetRecipient with the input chosen as text or bytes plus the extra bytes. The output
    /// form and precedence rules are the same as in AppendRecipient.
    /// </summary>
    private static int GetRecipient( string text, byte[] data, byte[] extra, ref string outputText,
                                    ref byte[] outputData )
    {
        NativeBuffer outputDataBuffer, dataBuffer, outputTextBuffer;
        NativeBuffer textBuffer = null;
        dataBuffer = null;
        NativeBuffer extraBuffer = null;
        outputTextBuffer = null;
        outputDataBuffer = null;

        try
        {
            textBuffer       = new NativeBuffer( );
            dataBuffer       = new NativeBuffer( );
            // extra is always wrapped, with no null branch, and its pointer and size follow the
            // input pair in the native call.
            extraBuffer      = new NativeBuffer( extra );
            outputTextBuffer = new NativeBuffer( );
            outputDataBuffer = new NativeBuffer( );

            // Text wins over data, and with both null the placeholders are sent.
            if ( text != null )
                textBuffer = new NativeBuffer( text );
            else if ( data != null )
                dataBuffer = new NativeBuffer( data );

            if ( outputText != null )
                outputTextBuffer = new NativeBuffer( false );
            else if ( outputData != null )
                outputDataBuffer = new NativeBuffer( true );

            int result = EUGetRecipient(
                textBuffer.GetPointer( ), dataBuffer.GetPointer( ), dataBuffer.GetSize( ),
                extraBuffer.GetPointer( ), extraBuffer.GetSize( ),
                outputTextBuffer.GetPointer( ), outputDataBuffer.GetPointer( ), outputDataBuffer.GetSizePointer( )
            );
            // A non-zero result leaves outputText and outputData untouched.
            if ( result != 0 ) return result;

            // Only the output form that was requested is read back, with outputText taking
            // precedence.
            if ( outputText != null )
                outputText = outputTextBuffer.ReadString( );
            else if ( outputData != null )
                outputData = outputDataBuffer.ReadBytes( );
        }
        catch ( NativeException error )
        {
            return error.GetErrorCode( );
        }
        catch ( Exception )
        {
            return 65535;
        }
        finally
        {
            // Every buffer created above is disposed, including the extra buffer.
            if ( textBuffer       != null ) textBuffer.Dispose( );
            if ( dataBuffer       != null ) dataBuffer.Dispose( );
            if ( extraBuffer      != null ) extraBuffer.Dispose( );
            if ( outputTextBuffer != null ) outputTextBuffer.Dispose( );
            if ( outputDataBuffer != null ) outputDataBuffer.Dispose( );
        }
        return 0;
    }

    /// <summary>
    /// This mirrors GetRecipient but calls EURemoveRecipient. The inputs, output selection and error
    /// codes follow the same rules.
    /// </summary>
    private static int RemoveRecipient( string text, byte[] data, byte[] extra, ref string outputText,
                                       ref byte[] outputData )
    {
        NativeBuffer outputDataBuffer, dataBuffer, outputTextBuffer;
        NativeBuffer textBuffer = null;
        dataBuffer = null;
        NativeBuffer extraBuffer = null;
        outputTextBuffer = null;
        outputDataBuffer = null;

        try
        {
            textBuffer       = new NativeBuffer( );
            dataBuffer       = new NativeBuffer( );
            // As in GetRecipient, extra is wrapped unconditionally and sent right after the input
            // pair.
            extraBuffer      = new NativeBuffer( extra );
            outputTextBuffer = new NativeBuffer( );
            outputDataBuffer = new NativeBuffer( );

            // The input goes to the library as text or as bytes, never both, and text wins.
            if ( text != null )
                textBuffer = new NativeBuffer( text );
            else if ( data != null )
                dataBuffer = new NativeBuffer( data );

            if ( outputText != null )
                outputTextBuffer = new NativeBuffer( false );
            else if ( outputData != null )
                outputDataBuffer = new NativeBuffer( true );

            // The argument order is the same as in EUGetRecipient: input, extra, then the three
            // output pointers.
            int result = EURemoveRecipient(
                textBuffer.GetPointer( ), dataBuffer.GetPointer( ), dataBuffer.GetSize( ),
                extraBuffer.GetPointer( ), extraBuffer.GetSize( ),
                outputTextBuffer.GetPointer( ), outputDataBuffer.GetPointer( ), outputDataBuffer.GetSizePointer( )
            );
            // On failure the ref outputs keep the values the caller passed in.
            if ( result != 0 ) return result;

            if ( outputText != null )
                outputText = outputTextBuffer.ReadString( );
            else if ( outputData != null )
                outputData = outputDataBuffer.ReadBytes( );
        }
        catch ( NativeException error )
        {
            return error.GetErrorCode( );
        }
        catch ( Exception )
        {
            return 65535;
        }
        finally
        {
            // All five buffers are released on every exit path.
            if ( textBuffer       != null ) textBuffer.Dispose( );
            if ( dataBuffer       != null ) dataBuffer.Dispose( );
            if ( extraBuffer      != null ) extraBuffer.Dispose( );
            if ( outputTextBuffer != null ) outputTextBuffer.Dispose( );
            if ( outputDataBuffer != null ) outputDataBuffer.Dispose( );
        }
        return 0;
    }

    /// <summary>
    /// Seals text or bytes through EUEnvelopData for the recipient named by firstName and
    /// secondName, with flag sent as 1 or 0. The output form is chosen by which ref argument is
    /// non-null, outputText taking precedence, and both refs are left untouched on failure.
    /// </summary>
    private static int EnvelopData( string firstName, string secondName, bool flag, string text,
                                          byte[] data, ref string outputText, ref byte[] outputData )
    {
        NativeBuffer inputBuffer, outputDataBuffer, outputTextBuffer;
        NativeBuffer firstNameBuffer  = null;
        NativeBuffer secondNameBuffer = null;
        inputBuffer      = null;
        outputTextBuffer = null;
        outputDataBuffer = null;

        try
        {
            // Both name strings are always wrapped. Unlike the text-or-bytes input, they have no
            // placeholder alternative.
            firstNameBuffer  = new NativeBuffer( firstName );
            secondNameBuffer = new NativeBuffer( secondName );
            // Text and bytes share the one inputBuffer, because the entry point takes a single
            // pointer and size. The two-argument text constructor wraps the string so it fills
            // that same pair.
            inputBuffer      = new NativeBuffer( );
            outputTextBuffer = new NativeBuffer( );
            outputDataBuffer = new NativeBuffer( );

            // Text wins and data is then ignored. With both null, the parameterless inputBuffer is
            // sent.
            if ( text != null )
                inputBuffer = new NativeBuffer( text, false );
            else if ( data != null )
                inputBuffer = new NativeBuffer( data );

            // outputText being non-null requests a string result; otherwise a non-null outputData
            // requests bytes.
            if ( outputText != null )
                outputTextBuffer = new NativeBuffer( false );
            else if ( outputData != null )
                outputDataBuffer = new NativeBuffer( true );

            // flag becomes 1 or 0 for the native int argument.
            int result = EUEnvelopData(
                firstNameBuffer.GetPointer( ), secondNameBuffer.GetPointer( ), flag ? 1 : 0,
                inputBuffer.GetPointer( ), inputBuffer.GetSize( ),
                outputTextBuffer.GetPointer( ), outputDataBuffer.GetPointer( ), outputDataBuffer.GetSizePointer( )
            );
            // A non-zero result returns before anything is read, so the refs are not changed.
            if ( result != 0 ) return result;

            // The read follows the same precedence as the buffer choice above.
            if ( outputText != null )
                outputText = outputTextBuffer.ReadString( );
            else if ( outputData != null )
                outputData = outputDataBuffer.ReadBytes( );
        }
        catch ( NativeException error )
        {
            return error.GetErrorCode( );
        }
        catch ( Exception )
        {
            return 65535;
        }
        finally
        {
            // All five buffers are disposed on every exit path.
            if ( firstNameBuffer  != null ) firstNameBuffer.Dispose( );
            if ( secondNameBuffer != null ) secondNameBuffer.Dispose( );
            if ( inputBuffer      != null ) inputBuffer.Dispose( );
            if ( outputTextBuffer != null ) outputTextBuffer.Dispose( );
            if ( outputDataBuffer != null ) outputDataBuffer.Dispose( );
        }
        return 0;
    }

    /// <summary>
    /// This is the same as EnvelopData, but it also passes four boolean options to
    /// EUEnvelopDataWithSettings.
    /// </summary>
    private static int EnvelopDataWithSettings( string firstName, string secondName, bool flag, string text,
                                         byte[] data, bool firstOption, bool secondOption, bool thirdOption, bool fourthOption,
                                         ref string outputText, ref byte[] outputData )
    {
        NativeBuffer inputBuffer, outputDataBuffer, outputTextBuffer;
        NativeBuffer firstNameBuffer  = null;
        NativeBuffer secondNameBuffer = null;
        inputBuffer      = null;
        outputTextBuffer = null;
        outputDataBuffer = null;

        try
        {
            firstNameBuffer  = new NativeBuffer( firstName );
            secondNameBuffer = new NativeBuffer( secondName );
            inputBuffer      = new NativeBuffer( );
            outputTextBuffer = new NativeBuffer( );
            outputDataBuffer = new NativeBuffer( );

            // As in EnvelopData, text wins over data and both share one input pointer and size.
            if ( text != null )
                inputBuffer = new NativeBuffer( text, false );
            else if ( data != null )
                inputBuffer = new NativeBuffer( data );

            if ( outputText != null )
                outputTextBuffer = new NativeBuffer( false );
            else if ( outputData != null )
                outputDataBuffer = new NativeBuffer( true );

            // The four options become 1 or 0 each and are sent after the input pair and before the
            // outputs, so their order must match the native parameter order.
            int result = EUEnvelopDataWithSettings(
                firstNameBuffer.GetPointer( ), secondNameBuffer.GetPointer( ), flag ? 1 : 0,
                inputBuffer.GetPointer( ), inputBuffer.GetSize( ),
                firstOption ? 1 : 0, secondOption ? 1 : 0, thirdOption ? 1 : 0,
                fourthOption ? 1 : 0, outputTextBuffer.GetPointer( ), outputDataBuffer.GetPointer( ),
                outputDataBuffer.GetSizePointer( ) );
            // A non-zero result leaves both refs untouched.
            if ( result != 0 ) return result;

            // Only the requested form is read back.
            if ( outputText != null )
                outputText = outputTextBuffer.ReadString( );
            else if ( outputData != null )
                outputData = outputDataBuffer.ReadBytes( );
        }
        catch ( NativeException error )
        {
            return error.GetErrorCode( );
        }
        catch ( Exception )
        {
            return 65535;
        }
        finally
        {
            // All five buffers are disposed on every exit path.
            if ( firstNameBuffer  != null ) firstNameBuffer.Dispose( );
            if ( secondNameBuffer != null ) secondNameBuffer.Dispose( );
            if ( inputBuffer      != null ) inputBuffer.Dispose( );
            if ( outputTextBuffer != null ) outputTextBuffer.Dispose( );
            if ( outputDataBuffer != null ) outputDataBuffer.Dispose( );
        }
        return 0;
    }

    /// <summary>
    /// This is the same as EnvelopData, but it calls EUEnvelopDataRSA and passes the options
    /// first.
    /// </summary>
    private static int EnvelopDataRSA( CallOptions options, string firstName, string secondName,
                                        bool flag, string text, byte[] data, ref string outputText,
                                        ref byte[] outputData )
    {
        NativeBuffer inputBuffer, outputDataBuffer, outputTextBuffer;
        NativeBuffer firstNameBuffer  = null;
        NativeBuffer secondNameBuffer = null;
        inputBuffer      = null;
        outputTextBuffer = null;
        outputDataBuffer = null;

        try
        {
            firstNameBuffer  = new NativeBuffer( firstName );
            secondNameBuffer = new NativeBuffer( secondName );
            inputBuffer      = new NativeBuffer( );
            outputTextBuffer = new NativeBuffer( );
            outputDataBuffer = new NativeBuffer( );

            // Text wins over data, and both use the single input pointer and size.
            if ( text != null )
                inputBuffer = new NativeBuffer( text, false );
            else if ( data != null )
                inputBuffer = new NativeBuffer( data );

            if ( outputText != null )
                outputTextBuffer = new NativeBuffer( false );
            else if ( outputData != null )
                outputDataBuffer = new NativeBuffer( true );

            // options is cast to its underlying int value and sent as the first argument. The
            // remaining arguments match EnvelopData in the same order.
            int result = EUEnvelopDataRSA(
                (int)options,
                firstNameBuffer.GetPointer( ), secondNameBuffer.GetPointer( ), flag ? 1 : 0,
                inputBuffer.GetPointer( ), inputBuffer.GetSize( ),
                outputTextBuffer.GetPointer( ), outputDataBuffer.GetPointer( ), outputDataBuffer.GetSizePointer( ) );
            // A non-zero result leaves both refs untouched.
            if ( result != 0 ) return result;

            if ( outputText != null )
                outputText = outputTextBuffer.ReadString( );
            else if ( outputData != null )
                outputData = outputDataBuffer.ReadBytes( );
        }
        catch ( NativeException error )
        {
            return error.GetErrorCode( );
        }
        catch ( Exception )
        {
            return 65535;
        }
        finally
        {
            // All five buffers are disposed on every exit path.
            if ( firstNameBuffer  != null ) firstNameBuffer.Dispose( );
            if ( secondNameBuffer != null ) secondNameBuffer.Dispose( );
            if ( inputBuffer      != null ) inputBuffer.Dispose( );
            if ( outputTextBuffer != null ) outputTextBuffer.Dispose( );
            if ( outputDataBuffer != null ) outputDataBuffer.Dispose( );
        }
        return 0;
    }

    /// <summary>
    /// Opens enveloped data given as text or bytes through EUDevelopData. It returns the plain
    /// bytes and a NativeResult2 built from the library's info block, and on failure output is null
    /// and info is the cleared default.
    /// </summary>
    private static int DevelopData( string text, byte[] data, out byte[] output,
                                         out NativeResult2 info )
    {
        NativeBuffer textBuffer   = null;
        NativeBuffer dataBuffer   = null;
        NativeBuffer outputBuffer = null;
        NativeBuffer infoBuffer   = null;
        // info's fields are cleared explicitly before the try, so every exit, the catches
        // included, leaves Succeeded false, a zero Handle and a null Buffer.
        info           = default( NativeResult2 );
        info.Succeeded = false;
        info.Handle    = IntPtr.Zero;
        info.Buffer    = null;
        output         = null;

        try
        {
            textBuffer   = new NativeBuffer( );
            dataBuffer   = new NativeBuffer( );
            // The result always comes back as bytes in a byte-mode buffer; this call has no text
            // output.
            outputBuffer = new NativeBuffer( true );
            // infoBuffer is a fixed 164-byte block that the library fills. Only its first four
            // bytes are zeroed before the call.
            infoBuffer   = new NativeBuffer( 164 );
            Marshal.WriteInt32(
                 infoBuffer.GetPointer( ), 0 );

            // Text wins over data, and with both null the placeholders are sent.
            if ( text != null )
                textBuffer = new NativeBuffer( text );
            else if ( data != null )
                dataBuffer = new NativeBuffer( data );

            // The output size pointer lets the library report how many bytes ReadBytes should
            // return.
            int result = EUDevelopData(
                textBuffer.GetPointer( ), dataBuffer.GetPointer( ), dataBuffer.GetSize( ),
                outputBuffer.GetPointer( ), outputBuffer.GetSizePointer( ), infoBuffer.GetPointer( )
            );
            if ( result != 0 ) return result;

            // NativeResult2 is built from the raw block. If info kept a reference to it
            // (info.Buffer non-null), the local is set to null so the finally does not free memory
            // that info now holds; otherwise the finally frees the block.
            info = new NativeResult2( infoBuffer );
            if ( info.Buffer != null )
                infoBuffer = null;
            // The plain bytes are read only after the info block has either been taken over by
            // info or left for freeing.
            output = outputBuffer.ReadBytes( );
        }
        catch ( NativeException error )
        {
            return error.GetErrorCode( );
        }
        catch ( Exception )
        {
            return 65535;
        }
        finally
        {
            if ( textBuffer   != null ) textBuffer.Dispose( );
            if ( dataBuffer   != null ) dataBuffer.Dispose( );
            // The info block is released through FreeSenderInfoNoContext rather than Dispose,
            // because the library may have placed its own data inside it.
            if ( infoBuffer   != null ) FreeSenderInfoNoContext( infoBuffer );
            // outputBuffer is disposed last, after the info block has been handled.
            if ( outputBuffer != null ) outputBuffer.Dispose( );
        }
        return 0;
    }

    /// <summary>
    /// File form of EnvelopData. Names, flag and both paths go to EUEnvelopFile, and the library
    /// writes the sealed result to outputFile, so nothing is read back.
    /// </summary>
    private static int EnvelopFile( string firstName, string secondName, bool flag,
                                       string inputFile, string outputFile )
    {
        NativeBuffer firstNameBuffer  = null;
        NativeBuffer secondNameBuffer = null;
        NativeBuffer inputFileBuffer  = null;
        NativeBuffer outputFileBuffer = null;

        try
        {
            // All four strings are wrapped before the call. If one constructor throws, the buffers
            // already made are disposed in the finally, and the matching catch decides the
            // returned code.
            firstNameBuffer  = new NativeBuffer( firstName );
            secondNameBuffer = new NativeBuffer( secondName );
            inputFileBuffer  = new NativeBuffer( inputFile );
            outputFileBuffer = new NativeBuffer( outputFile );

            int result = EUEnvelopFile(
                firstNameBuffer.GetPointer( ), secondNameBuffer.GetPointer( ),
                flag ? 1 : 0, inputFileBuffer.GetPointer( ),
                outputFileBuffer.GetPointer( )
            );
            // A non-zero result is returned directly, and 0 falls through to the final return.
            if ( result != 0 ) return result;
        }
        catch ( NativeException error )
        {
            return error.GetErrorCode( );
        }
        catch ( Exception )
        {
            return 65535;
        }
        finally
        {
            // All four buffers are disposed on every exit path.
            if ( firstNameBuffer  != null ) firstNameBuffer.Dispose( );
            if ( secondNameBuffer != null ) secondNameBuffer.Dispose( );
            if ( inputFileBuffer  != null ) inputFileBuffer.Dispose( );
            if ( outputFileBuffer != null ) outputFileBuffer.Dispose( );
        }
        return 0;
    }

    /// <summary>
    /// This is the options-carrying form of EnvelopFile and calls EUEnvelopFileRSA. The cast
    /// rule for options is the same as in EnvelopDataRSA.
    /// </summary>
    private static int EnvelopFileRSA( CallOptions options, string firstName, string secondName,
                                               bool flag, string inputFile, string outputFile )
    {
        NativeBuffer firstNameBuffer  = null;
        NativeBuffer secondNameBuffer = null;
        NativeBuffer inputFileBuffer  = null;
        NativeBuffer outputFileBuffer = null;

        try
        {
            firstNameBuffer  = new NativeBuffer( firstName );
            secondNameBuffer = new NativeBuffer( secondName );
            inputFileBuffer  = new NativeBuffer( inputFile );
            outputFileBuffer = new NativeBuffer( outputFile );

            // options goes first as an int, and the rest follows EnvelopFile's order.
            int result = EUEnvelopFileRSA(
                (int)options,
                firstNameBuffer.GetPointer( ), secondNameBuffer.GetPointer( ), flag ? 1 : 0,
                inputFileBuffer.GetPointer( ), outputFileBuffer.GetPointer( )
            );
            // The library's code is returned as is; there are no outputs to leave untouched.
            if ( result != 0 )
                return result;
        }
        catch ( NativeException error )
        {
            return error.GetErrorCode( );
        }
        catch ( Exception )
        {
            return 65535;
        }
        finally
        {
            // All four buffers are disposed on every exit path.
            if ( firstNameBuffer  != null ) firstNameBuffer.Dispose( );
            if ( secondNameBuffer != null ) secondNameBuffer.Dispose( );
            if ( inputFileBuffer  != null ) inputFileBuffer.Dispose( );
            if ( outputFileBuffer != null ) outputFileBuffer.Dispose( );
        }
        return 0;
    }

    /// <summary>
    /// This is the file form of DevelopData. The plain content goes to outputFile and only
    /// info is returned. The buffer ownership rule is the same.
    /// </summary>
    private static int DevelopFile( string inputFile, string outputFile, out NativeResult2 info )
    {
        NativeBuffer infoBuffer;
        NativeBuffer outputFileBuffer = null;
        NativeBuffer inputFileBuffer  = null;
        infoBuffer     = null;
        info           = default( NativeResult2 );
        info.Succeeded = false;
        info.Handle    = IntPtr.Zero;
        info.Buffer    = null;

        try
        {
            // The output path is wrapped before the input path, but the native call still takes
            // the input first.
            outputFileBuffer = new NativeBuffer( outputFile );
            inputFileBuffer  = new NativeBuffer( inputFile );
            // This is the same 164-byte info block as in DevelopData, with its first four bytes
            // zeroed.
            infoBuffer       = new NativeBuffer( 164 );
            Marshal.WriteInt32( infoBuffer.GetPointer( ), 0 );

            int result = EUDevelopFile(
                inputFileBuffer.GetPointer( ), outputFileBuffer.GetPointer( ),
                infoBuffer.GetPointer( )
            );
            // A failed call returns with info still the cleared default, and the finally frees the
            // block.
            if ( result != 0 )
                return result;

            // When info.Buffer is set, info takes over the block and the finally skips
            // FreeSenderInfoNoContext.
            info = new NativeResult2( infoBuffer );
            if ( info.Buffer != null )
                infoBuffer = null;
        }
        catch ( NativeException error )
        {
            return error.GetErrorCode( );
        }
        catch ( Exception )
        {
            return 65535;
        }
        finally
        {
            // infoBuffer is freed through FreeSenderInfoNoContext only while this method still
            // owns it.
            if ( outputFileBuffer != null )
                outputFileBuffer.Dispose( );
            if ( inputFileBuffer != null )
                inputFileBuffer.Dispose( );
            if ( infoBuffer != null )
                FreeSenderInfoNoContext( infoBuffer );
        }
        return 0;
    }

    /// <summary>
    /// Seals data through EURawEnvelopData for a certificate given as text or bytes, and returns
    /// the result in the selected form. Here data has no text alternative and is always wrapped;
    /// the text-or-bytes choice applies to the certificate.
    /// </summary>
    private static int RawEnvelopData( byte[] data, string certificateText, byte[] certificateData,
                                         ref string outputText, ref byte[] outputData )
    {
        NativeBuffer dataBuffer        = null;
        NativeBuffer certificateBuffer = null;
        NativeBuffer outputTextBuffer  = null;
        NativeBuffer outputDataBuffer  = null;

        try
        {
            dataBuffer        = new NativeBuffer( data );
            certificateBuffer = new NativeBuffer( );
            outputTextBuffer  = new NativeBuffer( );
            outputDataBuffer  = new NativeBuffer( );

            // Certificate text wins over certificate bytes. With both null, the parameterless
            // buffer's pointer and size are sent.
            if ( certificateText != null )
                certificateBuffer = new NativeBuffer( certificateText, false );
            else if ( certificateData != null )
                certificateBuffer = new NativeBuffer( certificateData );

            // A non-null outputText requests a string; otherwise a non-null outputData requests
            // bytes.
            if ( outputText != null )
                outputTextBuffer = new NativeBuffer( false );
            else if ( outputData != null )
                outputDataBuffer = new NativeBuffer( true );

            int result = EURawEnvelopData(
                dataBuffer.GetPointer( ), dataBuffer.GetSize( ),
                certificateBuffer.GetPointer( ), certificateBuffer.GetSize( ),
                outputTextBuffer.GetPointer( ), outputDataBuffer.GetPointer( ), outputDataBuffer.GetSizePointer( )
            );
            // A non-zero result leaves both refs untouched.
            if ( result != 0 ) return result;

            if ( outputText != null )
                outputText = outputTextBuffer.ReadString( );
            else if ( outputData != null )
                outputData = outputDataBuffer.ReadBytes( );
        }
        catch ( NativeException error )
        {
            return error.GetErrorCode( );
        }
        catch ( Exception )
        {
            return 65535;
        }
        finally
        {
            // All four buffers are disposed on every exit path.
            if ( dataBuffer        != null ) dataBuffer.Dispose( );
            if ( certificateBuffer != null ) certificateBuffer.Dispose( );
            if ( outputTextBuffer  != null ) outputTextBuffer.Dispose( );
            if ( outputDataBuffer  != null ) outputDataBuffer.Dispose( );
        }
        return 0;
    }

    /// <summary>
    /// This mirrors DevelopData but calls EURawDevelopData. The output, info ownership and
    /// failure defaults are the same.
    /// </summary>
    private static int RawDevelopData( string text, byte[] data, out byte[] output,
                                        out NativeResult2 info )
    {
        NativeBuffer textBuffer   = null;
        NativeBuffer dataBuffer   = null;
        NativeBuffer outputBuffer = null;
        NativeBuffer infoBuffer   = null;
        info           = default( NativeResult2 );
        info.Succeeded = false;
        info.Handle    = IntPtr.Zero;
        info.Buffer    = null;
        output         = null;

        try
        {
            textBuffer   = new NativeBuffer( );
            dataBuffer   = new NativeBuffer( );
            // The output is always bytes, as in DevelopData.
            outputBuffer = new NativeBuffer( true );
            // The 164-byte info block is prepared the same way as in DevelopData, with only its
            // first four bytes zeroed.
            infoBuffer   = new NativeBuffer( 164 );
            Marshal.WriteInt32(
                 infoBuffer.GetPointer( ), 0 );

            if ( text != null )
                textBuffer = new NativeBuffer( text );
            else if ( data != null )
                dataBuffer = new NativeBuffer( data );

            int result = EURawDevelopData(
                textBuffer.GetPointer( ), dataBuffer.GetPointer( ), dataBuffer.GetSize( ),
                outputBuffer.GetPointer( ), outputBuffer.GetSizePointer( ), infoBuffer.GetPointer( )
            );
            if ( result != 0 ) return result;

            // As in DevelopData, a non-null info.Buffer moves ownership of the block to info, and
            // the local is cleared so the finally skips freeing it.
            info = new NativeResult2( infoBuffer );
            if ( info.Buffer != null )
                infoBuffer = null;
            output = outputBuffer.ReadBytes( );
        }
        catch ( NativeException error )
        {
            return error.GetErrorCode( );
        }
        catch ( Exception )
        {
            return 65535;
        }
        finally
        {
            if ( textBuffer   != null ) textBuffer.Dispose( );
            if ( dataBuffer   != null ) dataBuffer.Dispose( );
            // The block is freed here only when info did not take it over or the call failed.
            if ( infoBuffer   != null ) FreeSenderInfoNoContext( infoBuffer );
            if ( outputBuffer != null ) outputBuffer.Dispose( );
        }
        return 0;
    }

    /// <summary>
    /// Asks the library whether data is enveloped. The native return value is the answer itself,
    /// not an error code: any non-zero value means true, and the method returns 0 whenever no
    /// exception occurs.
    /// </summary>
    private static int IsEnvelopedData( byte[] data, out bool isEnveloped )
    {
        NativeBuffer dataBuffer = null;
        isEnveloped = false;

        try
        {
            dataBuffer = new NativeBuffer( data );
            // For example, a native return of 1 or 2 gives true and 0 gives false. No native value
            // is passed up as an error.
            isEnveloped = EUIsEnvelopedData(
                dataBuffer.GetPointer( ), dataBuffer.GetSize( )
            ) != 0;
        }
        catch ( NativeException error )
        {
            // Only exceptions produce a non-zero return from this method; isEnveloped then stays
            // false.
            return error.GetErrorCode( );
        }
        catch ( Exception )
        {
            return 65535;
        }
        finally
        {
            if ( dataBuffer != null )
                dataBuffer.Dispose( );
        }
        return 0;
    }

    /// <summary>
    /// This is the file-name form of IsEnvelopedData, with the same reading of the native return
    /// value.
    /// </summary>
    private static int IsEnvelopedFile( string fileName, out bool isEnveloped )
    {
        NativeBuffer fileNameBuffer = null;
        isEnveloped = false;

        try
        {
            fileNameBuffer = new NativeBuffer( fileName );
            // The native return is read the same way: non-zero means enveloped, and the method
            // itself reports only exceptions.
            isEnveloped = EUIsEnvelopedFile(
                fileNameBuffer.GetPointer( )
            ) != 0;
        }
        catch ( NativeException error )
        {
            return error.GetErrorCode( );
        }
        catch ( Exception )
        {
            return 65535;
        }
        finally
        {
            if ( fileNameBuffer != null )
                fileNameBuffer.Dispose( );
        }
        return 0;
    }

    /// <summary>
    /// Releases a certificate list that the library stored in a pointer-sized slot. The list
    /// address is read out of the buffer, freed with EUFreeReceiversCertificates, and then the slot
    /// buffer is disposed. Any exception is swallowed, so a call from a finally block cannot
    /// replace the caller's return value.
    /// </summary>
    private static void FreeReceiversCertificates( NativeBuffer buffer )
    {
        try
        {
            IntPtr pointer = buffer.ReadIntPtr( );
            // A zero slot means the library stored no list, so the native free is skipped and the
            // method returns without reaching Dispose.
            if ( pointer == IntPtr.Zero ) return;
            EUFreeReceiversCertificates( pointer );
            buffer.Dispose( );
        }
        catch ( Exception )
        {
        }
    }

    /// <summary>
    /// Fetches the library's receiver certificate list through EUGetReceiversCertificates and
    /// converts it into DetailedRecord values. records starts as an empty array, so a failure
    /// yields zero records rather than null.
    /// </summary>
    private static int GetReceiversCertificates( out DetailedRecord[] records )
    {
        NativeBuffer listBuffer = null;
        records = new DetailedRecord[0];

        try
        {
            // One pointer-wide slot receives the address of the list.
            listBuffer = new NativeBuffer( Marshal.SizeOf( typeof( IntPtr ) ) );
            // The slot is cleared so that FreeReceiversCertificates can tell whether the library stored a
            // list.
            Marshal.WriteIntPtr( listBuffer.GetPointer( ), IntPtr.Zero );

            int result = EUGetReceiversCertificates(
                listBuffer.GetPointer( )
            );
            if ( result != 0 ) return result;

            // ReadRecords must run here, before the finally frees the native list that it
            // converts.
            records = listBuffer.ReadRecords( );
        }
        catch ( NativeException error )
        {
            return error.GetErrorCode( );
        }
        catch ( Exception )
        {
            return 65535;
        }
        finally
        {
            // The slot goes through FreeReceiversCertificates even after a failed call, because the library
            // may have stored a list before failing.
            if ( listBuffer != null ) FreeReceiversCertificates( listBuffer );
        }
        return 0;
    }

    /// <summary>
    /// This is the same as GetReceiversCertificates but uses EUGetReceiversCertificatesRSA. The native list is
    /// freed the same way.
    /// </summary>
    private static int GetReceiversCertificatesRSA( out DetailedRecord[] records )
    {
        NativeBuffer listBuffer = null;
        records = new DetailedRecord[0];

        try
        {
            listBuffer = new NativeBuffer( Marshal.SizeOf( typeof( IntPtr ) ) );
            // The slot is zeroed for the same reason as in GetReceiversCertificates.
            Marshal.WriteIntPtr( listBuffer.GetPointer( ), IntPtr.Zero );

            int result = EUGetReceiversCertificatesRSA(
                listBuffer.GetPointer( )
            );
            if ( result != 0 ) return result;

            // The records are converted before the finally frees the list.
            records = listBuffer.ReadRecords( );
        }
        catch ( NativeException error )
        {
            return error.GetErrorCode( );
        }
        catch ( Exception )
        {
            return 65535;
        }
        finally
        {
            // The list slot is freed whether or not the call succeeded.
            if ( listBuffer != null ) FreeReceiversCertificates( listBuffer );
        }
        return 0;
    }

    /// <summary>
    /// Envelopes data for several recipients. The two name arrays are passed side by side, so entry
    /// i of each describes the same recipient. The input and output choices are the same as in
    /// EnvelopData.
    /// </summary>
    private static int EnvelopDataEx( string[] firstNames, string[] secondNames, bool flag,
                                            string text, byte[] data, ref string outputText,
                                            ref byte[] outputData )
    {
        NativeBuffer inputBuffer, outputDataBuffer, outputTextBuffer;
        NativeBuffer firstNamesBuffer  = null;
        NativeBuffer secondNamesBuffer = null;
        inputBuffer      = null;
        outputTextBuffer = null;
        outputDataBuffer = null;

        try
        {
            // Each name array is wrapped as a whole into one buffer, so the library receives one
            // pointer per array.
            firstNamesBuffer  = new NativeBuffer( firstNames );
            secondNamesBuffer = new NativeBuffer( secondNames );
            inputBuffer       = new NativeBuffer( );

            // Text wins over data, and both use the single input pointer and size.
            if ( text != null )
                inputBuffer = new NativeBuffer( text, false );
            else if ( data != null )
                inputBuffer = new NativeBuffer( data );

            // These placeholders supply the pointers for whichever output form is not requested.
            outputTextBuffer = new NativeBuffer( );
            outputDataBuffer = new NativeBuffer( );

            if ( outputText != null )
                outputTextBuffer = new NativeBuffer( false );
            else if ( outputData != null )
                outputDataBuffer = new NativeBuffer( true );

            // flag becomes 1 or 0, as in the single-recipient form.
            int result = EUEnvelopDataEx(
                firstNamesBuffer.GetPointer( ), secondNamesBuffer.GetPointer( ), flag ? 1 : 0,
                inputBuffer.GetPointer( ), inputBuffer.GetSize( ),
                outputTextBuffer.GetPointer( ), outputDataBuffer.GetPointer( ), outputDataBuffer.GetSizePointer( )
            );
            // A non-zero result leaves both refs untouched.
            if ( result != 0 ) return result;

            if ( outputText != null )
                outputText = outputTextBuffer.ReadString( );
            else if ( outputData != null )
                outputData = outputDataBuffer.ReadBytes( );
        }
        catch ( NativeException error )
        {
            return error.GetErrorCode( );
        }
        catch ( Exception )
        {
            return 65535;
        }
        finally
        {
            // All five buffers are disposed on every exit path.
            if ( firstNamesBuffer  != null ) firstNamesBuffer.Dispose( );
            if ( secondNamesBuffer != null ) secondNamesBuffer.Dispose( );
            if ( inputBuffer       != null ) inputBuffer.Dispose( );
            if ( outputTextBuffer  != null ) outputTextBuffer.Dispose( );
            if ( outputDataBuffer  != null ) outputDataBuffer.Dispose( );
        }
        return 0;
    }

    /// <summary>
    /// This is the options-carrying form of EnvelopDataEx and calls EUEnvelopDataRSAEx.
    /// options is cast to int as in the single-recipient forms.
    /// </summary>
    private static int EnvelopDataRSAEx( CallOptions options, string[] firstNames, string[] secondNames,
                                                    bool flag, string text, byte[] data,
                                                    ref string outputText, ref byte[] outputData )
    {
        NativeBuffer inputBuffer, outputDataBuffer, outputTextBuffer;
        NativeBuffer firstNamesBuffer  = null;
        NativeBuffer secondNamesBuffer = null;
        inputBuffer      = null;
        outputTextBuffer = null;
        outputDataBuffer = null;

        try
        {
            // Both arrays are wrapped whole, as in EnvelopDataEx.
            firstNamesBuffer  = new NativeBuffer( firstNames );
            secondNamesBuffer = new NativeBuffer( secondNames );
            inputBuffer       = new NativeBuffer( );

            if ( text != null )
                inputBuffer = new NativeBuffer( text, false );
            else if ( data != null )
                inputBuffer = new NativeBuffer( data );

            outputTextBuffer = new NativeBuffer( );
            outputDataBuffer = new NativeBuffer( );

            if ( outputText != null )
                outputTextBuffer = new NativeBuffer( false );
            else if ( outputData != null )
                outputDataBuffer = new NativeBuffer( true );

            // options leads as an int, and the rest follows EnvelopDataEx's argument order.
            int result = EUEnvelopDataRSAEx(
                (int)options,
                firstNamesBuffer.GetPointer( ), secondNamesBuffer.GetPointer( ),
                flag ? 1 : 0,
                inputBuffer.GetPointer( ), inputBuffer.GetSize( ),
                outputTextBuffer.GetPointer( ), outputDataBuffer.GetPointer( ), outputDataBuffer.GetSizePointer( )
            );
            if ( result != 0 ) return result;

            // Only the requested output form is read back, with outputText taking precedence.
            if ( outputText != null )
                outputText = outputTextBuffer.ReadString( );
            else if ( outputData != null )
                outputData = outputDataBuffer.ReadBytes( );
        }
        catch ( NativeException error )
        {
            return error.GetErrorCode( );
        }
        catch ( Exception )
        {
            return 65535;
        }
        finally
        {
            // All five buffers are disposed on every exit path.
            if ( firstNamesBuffer  != null ) firstNamesBuffer.Dispose( );
            if ( secondNamesBuffer != null ) secondNamesBuffer.Dispose( );
            if ( inputBuffer       != null ) inputBuffer.Dispose( );
            if ( outputTextBuffer  != null ) outputTextBuffer.Dispose( );
            if ( outputDataBuffer  != null ) outputDataBuffer.Dispose( );
        }
        return 0;
    }

    /// <summary>
    /// File form of EnvelopDataEx. It handles several recipients through the two side-by-side name
    /// arrays, the library writes the result to outputFile, and nothing is read back.
    /// </summary>
    private static int EnvelopFileEx( string[] firstNames, string[] secondNames, bool flag,
                                                  string inputFile, string outputFile )
    {
        NativeBuffer firstNamesBuffer  = null;
        NativeBuffer secondNamesBuffer = null;
        NativeBuffer inputFileBuffer   = null;
        NativeBuffer outputFileBuffer  = null;

        try
        {
            // Each array becomes one buffer, and each path becomes a string buffer.
            firstNamesBuffer  = new NativeBuffer( firstNames );
            secondNamesBuffer = new NativeBuffer( secondNames );
            inputFileBuffer   = new NativeBuffer( inputFile );
            outputFileBuffer  = new NativeBuffer( outputFile );

            int result = EUEnvelopFileEx(
                firstNamesBuffer.GetPointer( ), secondNamesBuffer.GetPointer( ),
                flag ? 1 : 0, inputFileBuffer.GetPointer( ),
                outputFileBuffer.GetPointer( )
            );
            // The library's code is returned as is.
            if ( result != 0 ) return result;
        }
        catch ( NativeException error )
        {
            return error.GetErrorCode( );
        }
        catch ( Exception )
        {
            return 65535;
        }
        finally
        {
            // All four buffers are disposed on every exit path.
            if ( firstNamesBuffer  != null ) firstNamesBuffer.Dispose( );
            if ( secondNamesBuffer != null ) secondNamesBuffer.Dispose( );
            if ( inputFileBuffer   != null ) inputFileBuffer.Dispose( );
            if ( outputFileBuffer  != null ) outputFileBuffer.Dispose( );
        }
        return 0;
    }

    /// <summary>
    /// This is the options-carrying form of EnvelopFileEx and calls EUEnvelopFileRSAEx.
    /// Nothing is read back, and a non-zero result is the library's code.
    /// </summary>
    private static int EnvelopFileRSAEx( CallOptions options, string[] firstNames, string[] secondNames,
                                                          bool flag, string inputFile, string outputFile )
    {
        NativeBuffer firstNamesBuffer  = null;
        NativeBuffer secondNamesBuffer = null;
        NativeBuffer inputFileBuffer   = null;
        NativeBuffer outputFileBuffer  = null;

        try
        {
            firstNamesBuffer  = new NativeBuffer( firstNames );
            secondNamesBuffer = new NativeBuffer( secondNames );
            inputFileBuffer   = new NativeBuffer( inputFile );
            outputFileBuffer  = new NativeBuffer( outputFile );

            // options is cast to int and sent first, followed by the arrays, the flag as 1 or 0,
            // and both paths.
            int result = EUEnvelopFileRSAEx(
                (int)options,
                firstNamesBuffer.GetPointer( ), secondNamesBuffer.GetPointer( ), flag ? 1 : 0,
                inputFileBuffer.GetPointer( ), outputFileBuffer.GetPointer( )
            );
            if ( result != 0 )
                return result;
        }
        catch ( NativeException error )
        {
            return error.GetErrorCode( );
        }
        catch ( Exception )
        {
            return 65535;
        }
        finally
        {
            // All four buffers are disposed whether the call succeeded, failed or threw.
            if ( firstNamesBuffer  != null ) firstNamesBuffer.Dispose( );
            if ( secondNamesBuffer != null ) secondNamesBuffer.Dispose( );
            if ( inputFileBuffer   != null ) inputFileBuffer.Dispose( );
            if ( outputFileBuffer  != null ) outputFileBuffer.Dispose( );
        }
        return 0;
    }
}
