/*
 * Wraps native EU* routines for managing named private keys, hashing, and inspecting signed data.
 * Managed strings, byte arrays and ContextData become NativeBuffer objects whose pointers and size
 * pointers are passed to the native call; text, bytes, counts, handles or info records are then
 * read back out. Nearly every wrapper has the same shape: buffer variables start null and are
 * built inside try, outputs are read only after a zero return, and finally disposes whatever was
 * built. The int-returning wrappers report success as 0 and failure as the library's own code, a
 * NativeException's code, or 65535 for any other exception. Signer and time info come back as a
 * pointer the library stores in a pointer-sized slot; that pointer is wrapped in DetailedRecord or
 * Descriptor and released through ReleaseBuffer or FreeTimeInfo instead of Dispose.
 */
using System;
using System.Runtime.InteropServices;

public sealed partial class NativeInterop {

  /// <summary>
  /// Changes the password of a named key held on the given media within a context. It returns 0 on
  /// success and passes a nonzero library code back unchanged. A NativeException thrown while
  /// building buffers or calling becomes its own error code, and any other exception becomes 65535.
  /// Later wrappers in this class map failures the same way.
  /// </summary>
  private static int CtxChangeNamedPrivateKeyPassword(IntPtr context, ContextData key_media, string key_name, string old_password, string new_password) {
    NativeBuffer media_buffer = null;
    NativeBuffer name_buffer = null;
    NativeBuffer old_password_buffer = null;
    NativeBuffer new_password_buffer = null;

    // All four buffers are built inside try. If a constructor throws partway, the later variables
    // are still null, and the null checks in finally skip them instead of failing a second time.
    try {
      media_buffer = new NativeBuffer(key_media);
      name_buffer = new NativeBuffer(key_name, true);
      old_password_buffer = new NativeBuffer(old_password, true);
      new_password_buffer = new NativeBuffer(new_password, true);

      // Key name and both passwords go through NativeBuffer's string constructor with secret set,
      // while the media goes through its ContextData constructor.
      int error_code = EUCtxChangeNamedPrivateKeyPassword(context, media_buffer.GetPointer(), name_buffer.GetPointer(),
        old_password_buffer.GetPointer(), new_password_buffer.GetPointer());
      if (error_code != 0) {
        return error_code;
      }
      return 0;
    } catch (NativeException exception_raised) {
      return exception_raised.GetErrorCode();
    } catch (Exception) {
      return 65535;
    } finally {
      // Each buffer is disposed independently, so one that was never created does not stop the
      // others from being released.
      if (media_buffer != null) media_buffer.Dispose();
      if (name_buffer != null) name_buffer.Dispose();
      if (old_password_buffer != null) old_password_buffer.Dispose();
      if (new_password_buffer != null) new_password_buffer.Dispose();
    }
  }

  /// <summary>
  /// Reads the info block for a named key. key_info is set to an empty array before anything can
  /// fail, so the caller gets a non-null array even when the method returns an error code.
  /// </summary>
  private static int CtxGetNamedPrivateKeyInfo(IntPtr context, ContextData key_media, string key_name, string password, out byte[] key_info) {
    NativeBuffer media_buffer = null;
    NativeBuffer name_buffer = null;
    NativeBuffer password_buffer = null;
    NativeBuffer info_buffer = null;
    key_info = new byte[0];

    try {
      media_buffer = new NativeBuffer(key_media);
      name_buffer = new NativeBuffer(key_name, true);
      password_buffer = new NativeBuffer(password, true);
      // The output buffer is built with the secret flag and the context handle, and both its
      // pointer and its size pointer go to the library. CtxHashData and CtxHashFile use the same
      // pattern for their library-filled results.
      info_buffer = new NativeBuffer(true, context);

      int error_code = EUCtxGetNamedPrivateKeyInfo(context, media_buffer.GetPointer(), name_buffer.GetPointer(),
        password_buffer.GetPointer(), info_buffer.GetPointer(), info_buffer.GetSizePointer());
      if (error_code != 0) {
        return error_code;
      }
      // Bytes are copied out only after a zero return. On any failure key_info stays the empty
      // array assigned at the start.
      key_info = info_buffer.ReadBytes();
      return 0;
    } catch (NativeException exception_raised) {
      return exception_raised.GetErrorCode();
    } catch (Exception) {
      return 65535;
    } finally {
      if (media_buffer != null) media_buffer.Dispose();
      if (name_buffer != null) name_buffer.Dispose();
      if (password_buffer != null) password_buffer.Dispose();
      if (info_buffer != null) info_buffer.Dispose();
    }
  }

  /// <summary>
  /// Fetches one key name from the media by position. The index is passed through unchecked, and
  /// key_name stays the empty string unless the call returns 0.
  /// </summary>
  private static int CtxEnumNamedPrivateKeys(IntPtr context, ContextData key_media, int index, out string key_name) {
    NativeBuffer media_buffer = null;
    NativeBuffer name_buffer = null;
    key_name = string.Empty;

    try {
      media_buffer = new NativeBuffer(key_media);
      // The name buffer is created with the fixed size argument 64, whatever the key name turns
      // out to be.
      name_buffer = new NativeBuffer(64);

      int error_code = EUCtxEnumNamedPrivateKeys(context, media_buffer.GetPointer(), index, name_buffer.GetPointer());
      if (error_code != 0) {
        return error_code;
      }
      key_name = name_buffer.ReadString();
      return 0;
    } catch (NativeException exception_raised) {
      return exception_raised.GetErrorCode();
    } catch (Exception) {
      return 65535;
    } finally {
      if (media_buffer != null) media_buffer.Dispose();
      if (name_buffer != null) name_buffer.Dispose();
    }
  }

  /// <summary>
  /// One-shot hash of either text or bytes; when both are given, text wins and data is ignored. The
  /// output form is chosen by which ref argument the caller makes non-null. For example, hash_text
  /// = "" with hash = null returns hex-style text in hash_text, while hash_text = null with hash =
  /// new byte[0] replaces hash with the library's bytes. When both refs are non-null, only
  /// hash_text is filled and hash keeps its old value.
  /// </summary>
  private static int HashData(string text, byte[] data, ref string hash_text, ref byte[] hash) {
    NativeBuffer input_buffer = null;
    NativeBuffer text_out_buffer = null;
    NativeBuffer bytes_out_buffer = null;

    try {
      // The parameterless buffers stand in for inputs and outputs that are not used. This keeps
      // GetPointer, GetSize and GetSizePointer callable on all three, even when neither input nor
      // output was requested.
      input_buffer = new NativeBuffer();
      text_out_buffer = new NativeBuffer();
      bytes_out_buffer = new NativeBuffer();

      // Text goes in with secret unset, unlike the key-name and password strings.
      if (text != null) {
        input_buffer = new NativeBuffer(text, false);
      } else if (data != null) {
        input_buffer = new NativeBuffer(data);
      }

      // Only one output buffer is replaced. The other stays a parameterless buffer, so the library
      // receives the pointer of whichever form was not asked for.
      if (hash_text != null) {
        text_out_buffer = new NativeBuffer(false);
      } else if (hash != null) {
        bytes_out_buffer = new NativeBuffer(true);
      }

      int error_code = EUHashData(input_buffer.GetPointer(), input_buffer.GetSize(), text_out_buffer.GetPointer(),
        bytes_out_buffer.GetPointer(), bytes_out_buffer.GetSizePointer());
      if (error_code != 0) {
        return error_code;
      }

      // This repeats the same test as the allocation step, so the value read back always comes
      // from the buffer that was actually set up for output.
      if (hash_text != null) {
        hash_text = text_out_buffer.ReadString();
      } else if (hash != null) {
        hash = bytes_out_buffer.ReadBytes();
      }
      return 0;
    } catch (NativeException exception_raised) {
      return exception_raised.GetErrorCode();
    } catch (Exception) {
      return 65535;
    } finally {
      if (input_buffer != null) input_buffer.Dispose();
      if (text_out_buffer != null) text_out_buffer.Dispose();
      if (bytes_out_buffer != null) bytes_out_buffer.Dispose();
    }
  }

  /// <summary>
  /// Adds a block of text or bytes to the library's own pending hash, with no handle. The first
  /// block starts the hash unless a begin call already did; HashDataEnd ends it.
  /// </summary>
  private static int HashDataContinue(string text, byte[] data) {
    NativeBuffer input_buffer = null;

    try {
      // Text is tested before data, matching HashData. If both are null, the parameterless
      // buffer's pointer and size go to the library.
      input_buffer = new NativeBuffer();
      if (text != null) {
        input_buffer = new NativeBuffer(text, false);
      } else if (data != null) {
        input_buffer = new NativeBuffer(data);
      }

      // No output is produced here; this call only feeds the pending hash, which HashDataEnd later
      // reads.
      int error_code = EUHashDataContinue(input_buffer.GetPointer(), input_buffer.GetSize());
      if (error_code != 0) {
        return error_code;
      }
      return 0;
    } catch (NativeException exception_raised) {
      return exception_raised.GetErrorCode();
    } catch (Exception) {
      return 65535;
    } finally {
      if (input_buffer != null) input_buffer.Dispose();
    }
  }

  /// <summary>
  /// Reads the result of the pending non-context hash that earlier HashDataContinue calls fed. The
  /// output form is chosen the same way as in HashData: hash_text wins when both refs are non-null.
  /// </summary>
  private static int HashDataEnd(ref string hash_text, ref byte[] hash) {
    NativeBuffer text_out_buffer = null;
    NativeBuffer bytes_out_buffer = null;

    try {
      text_out_buffer = new NativeBuffer();
      bytes_out_buffer = new NativeBuffer();

      if (hash_text != null) {
        text_out_buffer = new NativeBuffer(false);
      } else if (hash != null) {
        bytes_out_buffer = new NativeBuffer(true);
      }

      // Only output pointers are passed. Which hash is finished is decided inside the library, not
      // by anything this wrapper holds.
      int error_code = EUHashDataEnd(text_out_buffer.GetPointer(), bytes_out_buffer.GetPointer(), bytes_out_buffer.GetSizePointer());
      if (error_code != 0) {
        return error_code;
      }

      if (hash_text != null) {
        hash_text = text_out_buffer.ReadString();
      } else if (hash != null) {
        hash = bytes_out_buffer.ReadBytes();
      }
      return 0;
    } catch (NativeException exception_raised) {
      return exception_raised.GetErrorCode();
    } catch (Exception) {
      return 65535;
    } finally {
      if (text_out_buffer != null) text_out_buffer.Dispose();
      if (bytes_out_buffer != null) bytes_out_buffer.Dispose();
    }
  }

  /// <summary>
  /// Hashes a file by name. The name goes through NativeBuffer's single-argument string
  /// constructor, and the file itself is opened by the library, not read here. Output selection
  /// follows HashData.
  /// </summary>
  private static int HashFile(string file_name, ref string hash_text, ref byte[] hash) {
    NativeBuffer file_buffer = null;
    NativeBuffer text_out_buffer = null;
    NativeBuffer bytes_out_buffer = null;

    try {
      // Unlike the other buffers, the file-name buffer is built before the output defaults. If it
      // throws, all three variables are still null and finally disposes nothing.
      file_buffer = new NativeBuffer(file_name);
      text_out_buffer = new NativeBuffer();
      bytes_out_buffer = new NativeBuffer();

      if (hash_text != null) {
        text_out_buffer = new NativeBuffer(false);
      } else if (hash != null) {
        bytes_out_buffer = new NativeBuffer(true);
      }

      int error_code = EUHashFile(file_buffer.GetPointer(), text_out_buffer.GetPointer(),
        bytes_out_buffer.GetPointer(), bytes_out_buffer.GetSizePointer());
      if (error_code != 0) {
        return error_code;
      }

      if (hash_text != null) {
        hash_text = text_out_buffer.ReadString();
      } else if (hash != null) {
        hash = bytes_out_buffer.ReadBytes();
      }
      return 0;
    } catch (NativeException exception_raised) {
      return exception_raised.GetErrorCode();
    } catch (Exception) {
      return 65535;
    } finally {
      if (file_buffer != null) file_buffer.Dispose();
      if (text_out_buffer != null) text_out_buffer.Dispose();
      if (bytes_out_buffer != null) bytes_out_buffer.Dispose();
    }
  }

  /// <summary>
  /// One-shot hash like HashData, but certificate bytes and their size are passed first. The
  /// certificate is wrapped unconditionally, whereas CtxHashData only wraps it when it is non-null.
  /// </summary>
  private static int HashDataWithParams(byte[] certificate, string text, byte[] data, ref string hash_text, ref byte[] hash) {
    NativeBuffer input_buffer = null;
    NativeBuffer certificate_buffer = null;
    NativeBuffer text_out_buffer = null;
    NativeBuffer bytes_out_buffer = null;

    try {
      input_buffer = new NativeBuffer();
      certificate_buffer = new NativeBuffer(certificate);
      text_out_buffer = new NativeBuffer();
      bytes_out_buffer = new NativeBuffer();

      if (text != null) {
        input_buffer = new NativeBuffer(text, false);
      } else if (data != null) {
        input_buffer = new NativeBuffer(data);
      }

      if (hash_text != null) {
        text_out_buffer = new NativeBuffer(false);
      } else if (hash != null) {
        bytes_out_buffer = new NativeBuffer(true);
      }

      // Argument order is certificate pointer and size, input pointer and size, text output, byte
      // output, then byte output size pointer.
      int error_code = EUHashDataWithParams(certificate_buffer.GetPointer(), certificate_buffer.GetSize(),
        input_buffer.GetPointer(), input_buffer.GetSize(), text_out_buffer.GetPointer(),
        bytes_out_buffer.GetPointer(), bytes_out_buffer.GetSizePointer());
      if (error_code != 0) {
        return error_code;
      }

      if (hash_text != null) {
        hash_text = text_out_buffer.ReadString();
      } else if (hash != null) {
        hash = bytes_out_buffer.ReadBytes();
      }
      return 0;
    } catch (NativeException exception_raised) {
      return exception_raised.GetErrorCode();
    } catch (Exception) {
      return 65535;
    } finally {
      if (input_buffer != null) input_buffer.Dispose();
      if (certificate_buffer != null) certificate_buffer.Dispose();
      if (text_out_buffer != null) text_out_buffer.Dispose();
      if (bytes_out_buffer != null) bytes_out_buffer.Dispose();
    }
  }

  /// <summary>
  /// Starts a pending non-context hash with certificate parameters. Data is added with
  /// HashDataContinue and the result is collected with HashDataEnd.
  /// </summary>
  private static int HashDataBeginWithParams(byte[] certificate) {
    NativeBuffer certificate_buffer = null;

    try {
      certificate_buffer = new NativeBuffer(certificate);

      // The certificate's pointer and size are passed together. Data then flows through
      // HashDataContinue, which carries no handle.
      int error_code = EUHashDataBeginWithParams(certificate_buffer.GetPointer(), certificate_buffer.GetSize());
      if (error_code != 0) {
        return error_code;
      }
      return 0;
    } catch (NativeException exception_raised) {
      return exception_raised.GetErrorCode();
    } catch (Exception) {
      return 65535;
    } finally {
      if (certificate_buffer != null) certificate_buffer.Dispose();
    }
  }

  /// <summary>
  /// File version of HashDataWithParams. The certificate bytes and the file name are wrapped before
  /// the output defaults, and output selection follows HashData.
  /// </summary>
  private static int HashFileWithParams(byte[] certificate, string file_name, ref string hash_text, ref byte[] hash) {
    NativeBuffer certificate_buffer = null;
    NativeBuffer file_buffer = null;
    NativeBuffer text_out_buffer = null;
    NativeBuffer bytes_out_buffer = null;

    try {
      certificate_buffer = new NativeBuffer(certificate);
      file_buffer = new NativeBuffer(file_name);
      text_out_buffer = new NativeBuffer();
      bytes_out_buffer = new NativeBuffer();

      if (hash_text != null) {
        text_out_buffer = new NativeBuffer(false);
      } else if (hash != null) {
        bytes_out_buffer = new NativeBuffer(true);
      }

      int error_code = EUHashFileWithParams(certificate_buffer.GetPointer(), certificate_buffer.GetSize(), file_buffer.GetPointer(),
        text_out_buffer.GetPointer(), bytes_out_buffer.GetPointer(), bytes_out_buffer.GetSizePointer());
      if (error_code != 0) {
        return error_code;
      }

      if (hash_text != null) {
        hash_text = text_out_buffer.ReadString();
      } else if (hash != null) {
        hash = bytes_out_buffer.ReadBytes();
      }
      return 0;
    } catch (NativeException exception_raised) {
      return exception_raised.GetErrorCode();
    } catch (Exception) {
      return 65535;
    } finally {
      if (certificate_buffer != null) certificate_buffer.Dispose();
      if (file_buffer != null) file_buffer.Dispose();
      if (text_out_buffer != null) text_out_buffer.Dispose();
      if (bytes_out_buffer != null) bytes_out_buffer.Dispose();
    }
  }

  /// <summary>
  /// Begins a handle-based hash seeded with certificate parameters. The library writes the new
  /// handle into a pointer-sized slot, and hash_context stays IntPtr.Zero unless the call returns
  /// 0.
  /// </summary>
  private static int HashDataBeginWithParamsCtx(byte[] certificate, out IntPtr hash_context) {
    NativeBuffer certificate_buffer = null;
    NativeBuffer context_buffer = null;
    hash_context = IntPtr.Zero;

    try {
      certificate_buffer = new NativeBuffer(certificate);
      // The slot is sized with Marshal.SizeOf for IntPtr, so it holds a full pointer on both
      // 32-bit and 64-bit processes.
      context_buffer = new NativeBuffer(Marshal.SizeOf(typeof(IntPtr)));

      int error_code = EUHashDataBeginWithParamsCtx(certificate_buffer.GetPointer(), certificate_buffer.GetSize(), context_buffer.GetPointer());
      if (error_code != 0) {
        return error_code;
      }
      // The handle is copied out of the slot before finally disposes the slot buffer. Reading it
      // after disposal would not be possible.
      hash_context = context_buffer.ReadIntPtr();
      return 0;
    } catch (NativeException exception_raised) {
      return exception_raised.GetErrorCode();
    } catch (Exception) {
      return 65535;
    } finally {
      if (certificate_buffer != null) certificate_buffer.Dispose();
      if (context_buffer != null) context_buffer.Dispose();
    }
  }

  /// <summary>
  /// Feeds text or bytes (text wins) into the hash identified by hash_context. The handle is passed
  /// through a pointer-sized slot instead of by value, so the library can write a handle back into
  /// it.
  /// </summary>
  private static int HashDataContinueCtx(ref IntPtr hash_context, byte[] data, string text) {
    NativeBuffer input_buffer = null;
    NativeBuffer context_buffer = null;

    try {
      input_buffer = new NativeBuffer();
      context_buffer = new NativeBuffer(Marshal.SizeOf(typeof(IntPtr)));

      if (text != null) {
        input_buffer = new NativeBuffer(text, false);
      } else if (data != null) {
        input_buffer = new NativeBuffer(data);
      }

      // The caller's current handle is written into the slot before the call. A zero handle
      // reaches the library as a zero in the slot.
      Marshal.WriteIntPtr(context_buffer.GetPointer(), hash_context);

      int error_code = EUHashDataContinueCtx(context_buffer.GetPointer(), input_buffer.GetPointer(), input_buffer.GetSize());
      if (error_code != 0) {
        return error_code;
      }

      // The slot is read back only when the caller passed IntPtr.Zero. In that case hash_context
      // receives whatever handle the library left there, while a nonzero handle the caller already
      // held is never replaced.
      if (hash_context == IntPtr.Zero) {
        hash_context = context_buffer.ReadIntPtr();
      }
      return 0;
    } catch (NativeException exception_raised) {
      return exception_raised.GetErrorCode();
    } catch (Exception) {
      return 65535;
    } finally {
      if (input_buffer != null) input_buffer.Dispose();
      if (context_buffer != null) context_buffer.Dispose();
    }
  }

  /// <summary>
  /// Reads the result of a hash started by HashDataBeginWithParamsCtx or HashDataContinueCtx. The
  /// handle is passed by value and is not reset here, so the caller's copy keeps its old value
  /// after the call. Output selection follows HashData.
  /// </summary>
  private static int HashDataEndCtx(IntPtr hash_context, ref string hash_text, ref byte[] hash) {
    NativeBuffer text_out_buffer = null;
    NativeBuffer bytes_out_buffer = null;

    try {
      text_out_buffer = new NativeBuffer();
      bytes_out_buffer = new NativeBuffer();

      if (hash_text != null) {
        text_out_buffer = new NativeBuffer(false);
      } else if (hash != null) {
        bytes_out_buffer = new NativeBuffer(true);
      }

      int error_code = EUHashDataEndCtx(hash_context, text_out_buffer.GetPointer(),
        bytes_out_buffer.GetPointer(), bytes_out_buffer.GetSizePointer());
      if (error_code != 0) {
        return error_code;
      }

      if (hash_text != null) {
        hash_text = text_out_buffer.ReadString();
      } else if (hash != null) {
        hash = bytes_out_buffer.ReadBytes();
      }
      return 0;
    } catch (NativeException exception_raised) {
      return exception_raised.GetErrorCode();
    } catch (Exception) {
      return 65535;
    } finally {
      // The two output buffers are disposed in the reverse of the order used elsewhere. Neither
      // depends on the other, so the order has no effect.
      if (bytes_out_buffer != null) bytes_out_buffer.Dispose();
      if (text_out_buffer != null) text_out_buffer.Dispose();
    }
  }

  /// <summary>
  /// Hashes text or bytes within a context using the given algorithm number, optionally with
  /// certificate parameters. hash is null rather than empty on every failure path, unlike key_info
  /// in CtxGetNamedPrivateKeyInfo. The algorithm value is passed through as is.
  /// </summary>
  private static int CtxHashData(IntPtr context, int algorithm, byte[] certificate, string text, byte[] data, out byte[] hash) {
    NativeBuffer certificate_buffer = null;
    NativeBuffer input_buffer = null;
    NativeBuffer output_buffer = null;
    hash = null;

    try {
      certificate_buffer = new NativeBuffer();
      input_buffer = new NativeBuffer();
      // Output is always bytes here; there is no text form. The buffer is built with the secret
      // flag and the context, like the key-info output.
      output_buffer = new NativeBuffer(true, context);

      // A null certificate leaves the parameterless buffer in place, so the library receives its
      // pointer and size instead of certificate bytes.
      if (certificate != null) {
        certificate_buffer = new NativeBuffer(certificate);
      }

      if (text != null) {
        input_buffer = new NativeBuffer(text, false);
      } else if (data != null) {
        input_buffer = new NativeBuffer(data);
      }

      int error_code = EUCtxHashData(context, algorithm, certificate_buffer.GetPointer(), certificate_buffer.GetSize(),
        input_buffer.GetPointer(), input_buffer.GetSize(), output_buffer.GetPointer(), output_buffer.GetSizePointer());
      if (error_code != 0) {
        return error_code;
      }
      hash = output_buffer.ReadBytes();
      return 0;
    } catch (NativeException exception_raised) {
      return exception_raised.GetErrorCode();
    } catch (Exception) {
      return 65535;
    } finally {
      if (certificate_buffer != null) certificate_buffer.Dispose();
      if (input_buffer != null) input_buffer.Dispose();
      if (output_buffer != null) output_buffer.Dispose();
    }
  }

  /// <summary>
  /// Same as CtxHashData, but the input is a file name.
  /// </summary>
  private static int CtxHashFile(IntPtr context, int algorithm, byte[] certificate, string file_name, out byte[] hash) {
    NativeBuffer certificate_buffer = null;
    NativeBuffer output_buffer = null;
    NativeBuffer file_buffer = null;
    hash = null;

    try {
      certificate_buffer = new NativeBuffer();
      file_buffer = new NativeBuffer(file_name);

      if (certificate != null) {
        certificate_buffer = new NativeBuffer(certificate);
      }

      // The output buffer is created last. If wrapping the file name or certificate throws,
      // output_buffer is still null and finally skips it.
      output_buffer = new NativeBuffer(true, context);

      int error_code = EUCtxHashFile(context, algorithm, certificate_buffer.GetPointer(), certificate_buffer.GetSize(),
        file_buffer.GetPointer(), output_buffer.GetPointer(), output_buffer.GetSizePointer());
      if (error_code != 0) {
        return error_code;
      }
      hash = output_buffer.ReadBytes();
      return 0;
    } catch (NativeException exception_raised) {
      return exception_raised.GetErrorCode();
    } catch (Exception) {
      return 65535;
    } finally {
      if (certificate_buffer != null) certificate_buffer.Dispose();
      if (file_buffer != null) file_buffer.Dispose();
      if (output_buffer != null) output_buffer.Dispose();
    }
  }

  /// <summary>
  /// Starts a context hash and returns its handle through a pointer-sized slot. The sequence is
  /// begin, then continue any number of times, then end, then CtxFreeHash.
  /// </summary>
  private static int CtxHashDataBegin(IntPtr context, int algorithm, byte[] certificate, out IntPtr hash_context) {
    NativeBuffer certificate_buffer = null;
    NativeBuffer context_buffer = null;
    hash_context = IntPtr.Zero;

    try {
      certificate_buffer = new NativeBuffer();
      context_buffer = new NativeBuffer(Marshal.SizeOf(typeof(IntPtr)));

      // As in CtxHashData, a null certificate keeps the parameterless buffer. The handle comes
      // back through a pointer-sized slot, as in HashDataBeginWithParamsCtx.
      if (certificate != null) {
        certificate_buffer = new NativeBuffer(certificate);
      }

      int error_code = EUCtxHashDataBegin(context, algorithm, certificate_buffer.GetPointer(), certificate_buffer.GetSize(), context_buffer.GetPointer());
      if (error_code != 0) {
        return error_code;
      }
      hash_context = context_buffer.ReadIntPtr();
      return 0;
    } catch (NativeException exception_raised) {
      return exception_raised.GetErrorCode();
    } catch (Exception) {
      return 65535;
    } finally {
      if (certificate_buffer != null) certificate_buffer.Dispose();
      if (context_buffer != null) context_buffer.Dispose();
    }
  }

  /// <summary>
  /// Adds text or bytes (text wins) to a handle made by CtxHashDataBegin. The handle is passed by
  /// value and never rewritten, unlike HashDataContinueCtx, so a zero handle is not replaced.
  /// </summary>
  private static int CtxHashDataContinue(IntPtr hash_context, string text, byte[] data) {
    NativeBuffer input_buffer = null;

    try {
      input_buffer = new NativeBuffer();
      if (text != null) {
        input_buffer = new NativeBuffer(text, false);
      } else if (data != null) {
        input_buffer = new NativeBuffer(data);
      }

      int error_code = EUCtxHashDataContinue(hash_context, input_buffer.GetPointer(), input_buffer.GetSize());
      if (error_code != 0) {
        return error_code;
      }
      return 0;
    } catch (NativeException exception_raised) {
      return exception_raised.GetErrorCode();
    } catch (Exception) {
      return 65535;
    } finally {
      if (input_buffer != null) input_buffer.Dispose();
    }
  }

  private static int CtxHashDataEnd(IntPtr hash_context, out byte[] hash) {
    NativeBuffer output_buffer = null;
    hash = null;

    try {
      // The output buffer is built with the hash handle, not a library context, because this
      // method receives only the handle. The hash comes back as bytes, and hash stays null on
      // failure.
      output_buffer = new NativeBuffer(true, hash_context);

      int error_code = EUCtxHashDataEnd(hash_context, output_buffer.GetPointer(), output_buffer.GetSizePointer());
      if (error_code != 0) {
        return error_code;
      }
      hash = output_buffer.ReadBytes();
      return 0;
    } catch (NativeException exception_raised) {
      return exception_raised.GetErrorCode();
    } catch (Exception) {
      return 65535;
    } finally {
      if (output_buffer != null) output_buffer.Dispose();
    }
  }

  /// <summary>
  /// Releases a handle from CtxHashDataBegin. There is no separate NativeException branch, so every
  /// exception, including a NativeException, returns 65535.
  /// </summary>
  private static int CtxFreeHash(IntPtr hash_context) {
    try {
      int error_code = EUCtxFreeHash(hash_context);
      if (error_code != 0) {
        return error_code;
      }
    } catch (Exception) {
      return 65535;
    }
    return 0;
  }

  /// <summary>
  /// Asks the library to display details for a result, but only when result.Succeeded is true. It
  /// returns 0 both when it shows the details and when it skips them, and 65535 only when the call
  /// throws.
  /// </summary>
  private static int ShowSignInfo(NativeResult result) {
    try {
      if (!result.Succeeded) {
        return 0;
      }
      EUShowSignInfo(result.Handle);
    } catch (Exception) {
      return 65535;
    }
    return 0;
  }

  /// <summary>
  /// Releases the library's sign info held by buffer. A nonzero context selects EUCtxFreeSignInfo,
  /// and IntPtr.Zero selects EUFreeSignInfo. A zero pointer returns at once without Dispose. Every
  /// exception is swallowed, so callers get no signal that the release failed.
  /// </summary>
  private static void FreeSignInfo(NativeBuffer buffer, IntPtr context) {
    try {
      if (buffer.GetPointer() == IntPtr.Zero) {
        return;
      }

      if (context != IntPtr.Zero) {
        EUCtxFreeSignInfo(context, buffer.GetPointer());
      } else {
        EUFreeSignInfo(buffer.GetPointer());
      }
      // Dispose runs only after the library's free routine has returned. If that routine throws,
      // the catch skips Dispose.
      buffer.Dispose();
    } catch (Exception) {
    }
  }

  /// <summary>
  /// Frees a sign-info buffer through the global free routine, with no context.
  /// </summary>
  private static void ReleaseBufferDefault(NativeBuffer buffer) {
    FreeSignInfo(buffer, IntPtr.Zero);
  }

  /// <summary>
  /// Releases the sign info attached to a result and clears it. The result is taken by ref so the
  /// cleared fields reach the caller. A result that did not succeed, or whose handle is zero, is
  /// left alone and 0 is returned.
  /// </summary>
  private static int ReleaseSignInfo(ref NativeResult result, IntPtr context) {
    try {
      if (!result.Succeeded || result.Handle == IntPtr.Zero) {
        return 0;
      }

      FreeSignInfo(result.Buffer, context);
      // After the release, Succeeded is false and Handle is zero. A second call on the same result
      // takes the early return and does not free the buffer twice.
      result.Succeeded = false;
      result.Handle = IntPtr.Zero;
      result.Buffer = null;
    } catch (Exception) {
      return 65535;
    }
    return 0;
  }

  /// <summary>
  /// Reports whether the bytes are signed data. is_signed is true when the library call returns any
  /// nonzero value. That return is read as a flag rather than an error code, so the method's own
  /// result is 0 unless an exception occurs.
  /// </summary>
  private static int IsSignedData(byte[] data, out bool is_signed) {
    NativeBuffer data_buffer = null;
    is_signed = false;

    try {
      data_buffer = new NativeBuffer(data);
      is_signed = EUIsSignedData(data_buffer.GetPointer(), data_buffer.GetSize()) != 0;
      return 0;
    } catch (NativeException exception_raised) {
      return exception_raised.GetErrorCode();
    } catch (Exception) {
      return 65535;
    } finally {
      if (data_buffer != null) data_buffer.Dispose();
    }
  }

  /// <summary>
  /// File version of IsSignedData. It follows the same rule: the flag comes from the call's return
  /// value, and the method returns 0 unless an exception occurs.
  /// </summary>
  private static int IsSignedFile(string file_name, out bool is_signed) {
    NativeBuffer file_buffer = null;
    is_signed = false;

    try {
      file_buffer = new NativeBuffer(file_name);
      is_signed = EUIsSignedFile(file_buffer.GetPointer()) != 0;
      return 0;
    } catch (NativeException exception_raised) {
      return exception_raised.GetErrorCode();
    } catch (Exception) {
      return 65535;
    } finally {
      if (file_buffer != null) file_buffer.Dispose();
    }
  }

  /// <summary>
  /// Reads the type of the signature at sign_index from text or bytes (text wins). Unlike the
  /// hashing wrappers, text is wrapped with the single-argument string constructor and has its own
  /// pointer, separate from the data pointer and size.
  /// </summary>
  private static int GetSignType(int sign_index, string text, byte[] data, out int sign_type) {
    NativeBuffer text_buffer = null;
    NativeBuffer data_buffer = null;
    NativeBuffer type_buffer = null;
    sign_type = 0;

    try {
      text_buffer = new NativeBuffer();
      data_buffer = new NativeBuffer();
      // The type comes back in a LongSize buffer and is read with ReadLongValue. sign_type stays 0
      // unless the call returns 0.
      type_buffer = new NativeBuffer(NativeBuffer.LongSize);

      if (text != null) {
        text_buffer = new NativeBuffer(text);
      } else if (data != null) {
        data_buffer = new NativeBuffer(data);
      }

      int error_code = EUGetSignType(sign_index, text_buffer.GetPointer(), data_buffer.GetPointer(), data_buffer.GetSize(), type_buffer.GetPointer());
      if (error_code != 0) {
        return error_code;
      }
      sign_type = type_buffer.ReadLongValue();
      return 0;
    } catch (NativeException exception_raised) {
      return exception_raised.GetErrorCode();
    } catch (Exception) {
      return 65535;
    } finally {
      if (text_buffer != null) text_buffer.Dispose();
      if (data_buffer != null) data_buffer.Dispose();
      if (type_buffer != null) type_buffer.Dispose();
    }
  }

  /// <summary>
  /// File version of GetSignType. The library reads the file by name, and the type is returned
  /// through the same LongSize buffer.
  /// </summary>
  private static int GetFileSignType(int sign_index, string file_name, out int sign_type) {
    NativeBuffer file_buffer = null;
    NativeBuffer type_buffer = null;
    sign_type = 0;

    try {
      file_buffer = new NativeBuffer(file_name);
      type_buffer = new NativeBuffer(NativeBuffer.LongSize);

      int error_code = EUGetFileSignType(sign_index, file_buffer.GetPointer(), type_buffer.GetPointer());
      if (error_code != 0) {
        return error_code;
      }
      sign_type = type_buffer.ReadLongValue();
      return 0;
    } catch (NativeException exception_raised) {
      return exception_raised.GetErrorCode();
    } catch (Exception) {
      return 65535;
    } finally {
      if (file_buffer != null) file_buffer.Dispose();
      if (type_buffer != null) type_buffer.Dispose();
    }
  }

  /// <summary>
  /// Counts the signatures in text or bytes (text wins). The count comes back in a DwordSize buffer
  /// read by ReadDword, and stays 0 on any failure.
  /// </summary>
  private static int GetSignsCount(string text, byte[] data, out int count) {
    NativeBuffer text_buffer = null;
    NativeBuffer data_buffer = null;
    NativeBuffer count_buffer = null;
    count = 0;

    try {
      text_buffer = new NativeBuffer();
      data_buffer = new NativeBuffer();
      count_buffer = new NativeBuffer(NativeBuffer.DwordSize);

      if (text != null) {
        text_buffer = new NativeBuffer(text);
      } else if (data != null) {
        data_buffer = new NativeBuffer(data);
      }

      int error_code = EUGetSignsCount(text_buffer.GetPointer(), data_buffer.GetPointer(), data_buffer.GetSize(), count_buffer.GetPointer());
      if (error_code != 0) {
        return error_code;
      }
      count = count_buffer.ReadDword();
      return 0;
    } catch (NativeException exception_raised) {
      return exception_raised.GetErrorCode();
    } catch (Exception) {
      return 65535;
    } finally {
      if (text_buffer != null) text_buffer.Dispose();
      if (data_buffer != null) data_buffer.Dispose();
      if (count_buffer != null) count_buffer.Dispose();
    }
  }

  /// <summary>
  /// Returns the signer certificate of the signature at sign_index, as text or bytes depending on
  /// which ref the caller makes non-null. certificate_text wins when both are non-null, the same
  /// rule HashData uses for its outputs.
  /// </summary>
  private static int GetSigner(int sign_index, string text, byte[] data, ref string certificate_text, ref byte[] certificate) {
    NativeBuffer text_buffer = null;
    NativeBuffer data_buffer = null;
    NativeBuffer text_out_buffer = null;
    NativeBuffer bytes_out_buffer = null;

    try {
      text_buffer = new NativeBuffer();
      data_buffer = new NativeBuffer();
      text_out_buffer = new NativeBuffer();
      bytes_out_buffer = new NativeBuffer();

      if (text != null) {
        text_buffer = new NativeBuffer(text);
      } else if (data != null) {
        data_buffer = new NativeBuffer(data);
      }

      // The output choice is independent of the input choice. For example, bytes can go in while
      // the certificate comes back as text.
      if (certificate_text != null) {
        text_out_buffer = new NativeBuffer(false);
      } else if (certificate != null) {
        bytes_out_buffer = new NativeBuffer(true);
      }

      int error_code = EUGetSigner(sign_index, text_buffer.GetPointer(), data_buffer.GetPointer(), data_buffer.GetSize(),
        text_out_buffer.GetPointer(), bytes_out_buffer.GetPointer(), bytes_out_buffer.GetSizePointer());
      if (error_code != 0) {
        return error_code;
      }

      if (certificate_text != null) {
        certificate_text = text_out_buffer.ReadString();
      } else if (certificate != null) {
        certificate = bytes_out_buffer.ReadBytes();
      }
      return 0;
    } catch (NativeException exception_raised) {
      return exception_raised.GetErrorCode();
    } catch (Exception) {
      return 65535;
    } finally {
      if (text_buffer != null) text_buffer.Dispose();
      if (data_buffer != null) data_buffer.Dispose();
      if (text_out_buffer != null) text_out_buffer.Dispose();
      if (bytes_out_buffer != null) bytes_out_buffer.Dispose();
    }
  }

  /// <summary>
  /// Builds a DetailedRecord for the signature at sign_index and, when certificate is non-null,
  /// also replaces it with the signer certificate bytes. signer_info stays default on failure.
  /// </summary>
  private static int GetSignerInfo(int sign_index, string text, byte[] data, out DetailedRecord signer_info, ref byte[] certificate) {
    NativeBuffer text_buffer = null;
    NativeBuffer data_buffer = null;
    NativeBuffer info_buffer = null;
    NativeBuffer certificate_buffer = null;
    signer_info = default(DetailedRecord);

    try {
      text_buffer = new NativeBuffer();
      data_buffer = new NativeBuffer();
      info_buffer = new NativeBuffer(Marshal.SizeOf(typeof(IntPtr)));
      // The slot is zeroed before the call. After a failure, the pointer that finally hands to
      // ReleaseBuffer is then zero rather than leftover memory.
      Marshal.WriteIntPtr(info_buffer.GetPointer(), IntPtr.Zero);
      certificate_buffer = new NativeBuffer();

      if (text != null) {
        text_buffer = new NativeBuffer(text);
      } else if (data != null) {
        data_buffer = new NativeBuffer(data);
      }

      // A null certificate leaves the parameterless buffer in place, so the certificate bytes are
      // requested only when the caller passes an array.
      if (certificate != null) {
        certificate_buffer = new NativeBuffer(true);
      }

      int error_code = EUGetSignerInfo(sign_index, text_buffer.GetPointer(), data_buffer.GetPointer(), data_buffer.GetSize(),
        info_buffer.GetPointer(), certificate_buffer.GetPointer(), certificate_buffer.GetSizePointer());
      if (error_code != 0) {
        return error_code;
      }

      // The record is built from the pointer the library stored in the slot, before the finally
      // block frees the native certificate info.
      signer_info = new DetailedRecord(info_buffer.ReadStoredPointer(false));
      if (certificate != null) {
        certificate = certificate_buffer.ReadBytes();
      }
      return 0;
    } catch (NativeException exception_raised) {
      return exception_raised.GetErrorCode();
    } catch (Exception) {
      return 65535;
    } finally {
      if (text_buffer != null) text_buffer.Dispose();
      if (data_buffer != null) data_buffer.Dispose();
      // Freed through ReleaseBuffer, not Dispose, so the library releases the certificate info
      // it allocated.
      ReleaseBuffer(info_buffer, IntPtr.Zero);
      if (certificate_buffer != null) certificate_buffer.Dispose();
    }
  }

  /// <summary>
  /// Like GetSignerInfo, but the certificate bytes are always requested and returned through an out
  /// parameter. On failure, certificate_info is default and certificate is null.
  /// </summary>
  private static int GetCertificateFromSignedData(int sign_index, string text, byte[] data, out DetailedRecord certificate_info, out byte[] certificate) {
    NativeBuffer text_buffer = null;
    NativeBuffer data_buffer = null;
    NativeBuffer info_buffer = null;
    NativeBuffer certificate_buffer = null;
    certificate_info = default(DetailedRecord);
    certificate = null;

    try {
      text_buffer = new NativeBuffer();
      data_buffer = new NativeBuffer();
      info_buffer = new NativeBuffer(Marshal.SizeOf(typeof(IntPtr)));
      Marshal.WriteIntPtr(info_buffer.GetPointer(), IntPtr.Zero);
      // Unlike GetSignerInfo, the byte output buffer is created unconditionally, because
      // certificate is an out parameter that cannot signal whether the caller wants it.
      certificate_buffer = new NativeBuffer(true);

      if (text != null) {
        text_buffer = new NativeBuffer(text);
      } else if (data != null) {
        data_buffer = new NativeBuffer(data);
      }

      int error_code = EUGetCertificateFromSignedData(sign_index, text_buffer.GetPointer(), data_buffer.GetPointer(), data_buffer.GetSize(),
        info_buffer.GetPointer(), certificate_buffer.GetPointer(), certificate_buffer.GetSizePointer());
      if (error_code != 0) {
        return error_code;
      }

      certificate_info = new DetailedRecord(info_buffer.ReadStoredPointer(false));
      certificate = certificate_buffer.ReadBytes();
      return 0;
    } catch (NativeException exception_raised) {
      return exception_raised.GetErrorCode();
    } catch (Exception) {
      return 65535;
    } finally {
      if (text_buffer != null) text_buffer.Dispose();
      if (data_buffer != null) data_buffer.Dispose();
      ReleaseBuffer(info_buffer, IntPtr.Zero);
      if (certificate_buffer != null) certificate_buffer.Dispose();
    }
  }

  /// <summary>
  /// Releases a time-info block whose pointer is stored in buffer. A null buffer or a zero buffer
  /// pointer returns 0 with nothing freed. Otherwise the stored pointer goes to EUFreeTimeInfo,
  /// then the buffer is disposed, and an exception from either returns 65535.
  /// </summary>
  private static int FreeTimeInfo(NativeBuffer buffer) {
    if (buffer == null) {
      return 0;
    }

    try {
      if (buffer.GetPointer() == IntPtr.Zero) {
        return 0;
      }
      // The pointer held inside the slot is freed, not the slot itself. The slot buffer is
      // released separately by Dispose on the next line.
      EUFreeTimeInfo(buffer.ReadStoredPointer(false));
      buffer.Dispose();
    } catch (Exception) {
      return 65535;
    }
    return 0;
  }

  /// <summary>
  /// Builds a Descriptor for the time info of the signature at sign_index, from text or bytes (text
  /// wins). time_info stays default unless the call returns 0.
  /// </summary>
  private static int GetSignTimeInfo(int sign_index, string text, byte[] data, out Descriptor time_info) {
    NativeBuffer text_buffer = null;
    NativeBuffer data_buffer = null;
    NativeBuffer info_buffer = null;
    time_info = default(Descriptor);

    try {
      text_buffer = new NativeBuffer();
      data_buffer = new NativeBuffer();
      info_buffer = new NativeBuffer(Marshal.SizeOf(typeof(IntPtr)));
      Marshal.WriteIntPtr(info_buffer.GetPointer(), IntPtr.Zero);

      if (text != null) {
        text_buffer = new NativeBuffer(text);
      } else if (data != null) {
        data_buffer = new NativeBuffer(data);
      }

      int error_code = EUGetSignTimeInfo(sign_index, text_buffer.GetPointer(), data_buffer.GetPointer(), data_buffer.GetSize(), info_buffer.GetPointer());
      if (error_code != 0) {
        return error_code;
      }
      // The Descriptor is built while the stored pointer is still valid. FreeTimeInfo in finally
      // releases it right after.
      time_info = new Descriptor(info_buffer.ReadStoredPointer(false));
      return 0;
    } catch (NativeException exception_raised) {
      return exception_raised.GetErrorCode();
    } catch (Exception) {
      return 65535;
    } finally {
      if (text_buffer != null) text_buffer.Dispose();
      if (data_buffer != null) data_buffer.Dispose();
      // FreeTimeInfo returns a code, but a value from finally cannot become this method's result,
      // so a failed release is not reported.
      FreeTimeInfo(info_buffer);
    }
  }

  /// <summary>
  /// File version of GetSignsCount. The count comes back through a DwordSize buffer and is 0 unless
  /// the call returns 0.
  /// </summary>
  private static int GetFileSignsCount(string file_name, out int count) {
    NativeBuffer file_buffer = null;
    NativeBuffer count_buffer = null;
    count = 0;

    try {
      file_buffer = new NativeBuffer(file_name);
      count_buffer = new NativeBuffer(NativeBuffer.DwordSize);

      int error_code = EUGetFileSignsCount(file_buffer.GetPointer(), count_buffer.GetPointer());
      if (error_code != 0) {
        return error_code;
      }
      count = count_buffer.ReadDword();
      return 0;
    } catch (NativeException exception_raised) {
      return exception_raised.GetErrorCode();
    } catch (Exception) {
      return 65535;
    } finally {
      if (file_buffer != null) file_buffer.Dispose();
      if (count_buffer != null) count_buffer.Dispose();
    }
  }

  /// <summary>
  /// File version of GetSigner. certificate_text wins over certificate when both are non-null, and
  /// whichever ref was not chosen keeps its value.
  /// </summary>
  private static int GetFileSigner(int sign_index, string file_name, ref string certificate_text, ref byte[] certificate) {
    NativeBuffer file_buffer = null;
    NativeBuffer text_out_buffer = null;
    NativeBuffer bytes_out_buffer = null;

    try {
      file_buffer = new NativeBuffer(file_name);
      text_out_buffer = new NativeBuffer();
      bytes_out_buffer = new NativeBuffer();

      if (certificate_text != null) {
        text_out_buffer = new NativeBuffer(false);
      } else if (certificate != null) {
        bytes_out_buffer = new NativeBuffer(true);
      }

      int error_code = EUGetFileSigner(sign_index, file_buffer.GetPointer(), text_out_buffer.GetPointer(),
        bytes_out_buffer.GetPointer(), bytes_out_buffer.GetSizePointer());
      if (error_code != 0) {
        return error_code;
      }

      if (certificate_text != null) {
        certificate_text = text_out_buffer.ReadString();
      } else if (certificate != null) {
        certificate = bytes_out_buffer.ReadBytes();
      }
      return 0;
    } catch (NativeException exception_raised) {
      return exception_raised.GetErrorCode();
    } catch (Exception) {
      return 65535;
    } finally {
      if (file_buffer != null) file_buffer.Dispose();
      if (text_out_buffer != null) text_out_buffer.Dispose();
      if (bytes_out_buffer != null) bytes_out_buffer.Dispose();
    }
  }

  /// <summary>
  /// File version of GetSignerInfo. The slot is zeroed before the call and released through
  /// ReleaseBuffer in finally. Certificate bytes are requested only when certificate is non-null.
  /// </summary>
  private static int GetFileSignerInfo(int sign_index, string file_name, out DetailedRecord signer_info, ref byte[] certificate) {
    NativeBuffer file_buffer = null;
    NativeBuffer info_buffer = null;
    NativeBuffer certificate_buffer = null;
    signer_info = default(DetailedRecord);

    try {
      file_buffer = new NativeBuffer(file_name);
      info_buffer = new NativeBuffer(Marshal.SizeOf(typeof(IntPtr)));
      Marshal.WriteIntPtr(info_buffer.GetPointer(), IntPtr.Zero);
      certificate_buffer = new NativeBuffer();

      if (certificate != null) {
        certificate_buffer = new NativeBuffer(true);
      }

      int error_code = EUGetFileSignerInfo(sign_index, file_buffer.GetPointer(), info_buffer.GetPointer(),
        certificate_buffer.GetPointer(), certificate_buffer.GetSizePointer());
      if (error_code != 0) {
        return error_code;
      }

      // The record is taken from the stored pointer before ReleaseBuffer in finally releases the
      // info behind it.
      signer_info = new DetailedRecord(info_buffer.ReadStoredPointer(false));
      if (certificate != null) {
        certificate = certificate_buffer.ReadBytes();
      }
      return 0;
    } catch (NativeException exception_raised) {
      return exception_raised.GetErrorCode();
    } catch (Exception) {
      return 65535;
    } finally {
      if (file_buffer != null) file_buffer.Dispose();
      ReleaseBuffer(info_buffer, IntPtr.Zero);
      if (certificate_buffer != null) certificate_buffer.Dispose();
    }
  }

  /// <summary>
  /// File version of GetSignTimeInfo, using the same zeroed pointer slot and the same FreeTimeInfo
  /// release in finally.
  /// </summary>
  private static int GetFileSignTimeInfo(int sign_index, string file_name, out Descriptor time_info) {
    NativeBuffer file_buffer = null;
    NativeBuffer info_buffer = null;
    time_info = default(Descriptor);

    try {
      file_buffer = new NativeBuffer(file_name);
      info_buffer = new NativeBuffer(Marshal.SizeOf(typeof(IntPtr)));
      Marshal.WriteIntPtr(info_buffer.GetPointer(), IntPtr.Zero);

      int error_code = EUGetFileSignTimeInfo(sign_index, file_buffer.GetPointer(), info_buffer.GetPointer());
      if (error_code != 0) {
        return error_code;
      }
      time_info = new Descriptor(info_buffer.ReadStoredPointer(false));
      return 0;
    } catch (NativeException exception_raised) {
      return exception_raised.GetErrorCode();
    } catch (Exception) {
      return 65535;
    } finally {
      if (file_buffer != null) file_buffer.Dispose();
      FreeTimeInfo(info_buffer);
    }
  }

  /// <summary>
  /// Returns the data hash carried by the signature at sign_index, from text or bytes (text wins).
  /// The hash comes back as text or bytes depending on which ref is non-null, with hash_text
  /// winning when both are.
  /// </summary>
  private static int GetDataHashFromSignedData(int sign_index, string text, byte[] data, ref string hash_text, ref byte[] hash) {
    NativeBuffer text_buffer = null;
    NativeBuffer data_buffer = null;
    NativeBuffer text_out_buffer = null;
    NativeBuffer bytes_out_buffer = null;

    try {
      text_buffer = new NativeBuffer();
      data_buffer = new NativeBuffer();
      text_out_buffer = new NativeBuffer();
      bytes_out_buffer = new NativeBuffer();

      if (text != null) {
        text_buffer = new NativeBuffer(text);
      } else if (data != null) {
        data_buffer = new NativeBuffer(data);
      }

      if (hash_text != null) {
        text_out_buffer = new NativeBuffer(false);
      } else if (hash != null) {
        bytes_out_buffer = new NativeBuffer(true);
      }

      int error_code = EUGetDataHashFromSignedData(sign_index, text_buffer.GetPointer(), data_buffer.GetPointer(), data_buffer.GetSize(),
        text_out_buffer.GetPointer(), bytes_out_buffer.GetPointer(), bytes_out_buffer.GetSizePointer());
      if (error_code != 0) {
        return error_code;
      }

      if (hash_text != null) {
        hash_text = text_out_buffer.ReadString();
      } else if (hash != null) {
        hash = bytes_out_buffer.ReadBytes();
      }
      return 0;
    } catch (NativeException exception_raised) {
      return exception_raised.GetErrorCode();
    } catch (Exception) {
      return 65535;
    } finally {
      if (text_buffer != null) text_buffer.Dispose();
      if (data_buffer != null) data_buffer.Dispose();
      if (text_out_buffer != null) text_out_buffer.Dispose();
      if (bytes_out_buffer != null) bytes_out_buffer.Dispose();
    }
  }

  /// <summary>
  /// File version of GetDataHashFromSignedData. The file is read by the library by name, and output
  /// selection follows the same non-null ref rule.
  /// </summary>
  private static int GetDataHashFromSignedFile(int sign_index, string file_name, ref string hash_text, ref byte[] hash) {
    NativeBuffer file_buffer = null;
    NativeBuffer text_out_buffer = null;
    NativeBuffer bytes_out_buffer = null;

    try {
      file_buffer = new NativeBuffer(file_name);
      text_out_buffer = new NativeBuffer();
      bytes_out_buffer = new NativeBuffer();

      if (hash_text != null) {
        text_out_buffer = new NativeBuffer(false);
      } else if (hash != null) {
        bytes_out_buffer = new NativeBuffer(true);
      }

      int error_code = EUGetDataHashFromSignedFile(sign_index, file_buffer.GetPointer(), text_out_buffer.GetPointer(),
        bytes_out_buffer.GetPointer(), bytes_out_buffer.GetSizePointer());
      if (error_code != 0) {
        return error_code;
      }

      if (hash_text != null) {
        hash_text = text_out_buffer.ReadString();
      } else if (hash != null) {
        hash = bytes_out_buffer.ReadBytes();
      }
      return 0;
    } catch (NativeException exception_raised) {
      return exception_raised.GetErrorCode();
    } catch (Exception) {
      return 65535;
    } finally {
      if (file_buffer != null) file_buffer.Dispose();
      if (text_out_buffer != null) text_out_buffer.Dispose();
      if (bytes_out_buffer != null) bytes_out_buffer.Dispose();
    }
  }
}
