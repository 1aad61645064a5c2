using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

public sealed partial class NativeInterop
{
  /// <summary>
  /// One block of unmanaged memory that crosses to the native library. Inputs are copied in when
  /// the buffer is made; an output buffer (made with a bool) holds a pointer slot and a length slot
  /// that the library fills with a block it allocated, which the buffer hands back to the library's
  /// free call when it is disposed. Strings cross as zero-terminated UTF-8, string lists as strings
  /// one after another with an empty one at the end, flags and ints as 4 bytes.
  /// </summary>
  public sealed partial class NativeBuffer
  {
    public const int DwordSize = 4;
    public const int LongSize = 4;
    public static readonly int PointerSize = IntPtr.Size;

    private static readonly Encoding Utf8 = new UTF8Encoding(false);

    private IntPtr block;
    private int length;
    private readonly bool output;
    private readonly bool secret;
    private readonly IntPtr context;
    private readonly List<IntPtr> owned = new List<IntPtr>();

    public NativeBuffer()
    {
    }

    public NativeBuffer(int size)
    {
      Allocate(size);
    }

    public NativeBuffer(byte[] data)
    {
      if (data == null)
        return;
      Allocate(data.Length);
      Marshal.Copy(data, 0, block, data.Length);
      length = data.Length;
    }

    public NativeBuffer(string text) : this(text, false)
    {
    }

    /// <summary>
    /// A secret string (a password) is wiped before its block is released.
    /// </summary>
    public NativeBuffer(string text, bool secret) : this(text == null ? null : Utf8.GetBytes(text + "\0"))
    {
      this.secret = secret;
      if (text != null)
        length--;
    }

    public NativeBuffer(string[] items) : this(items == null ? null : Utf8.GetBytes(string.Concat(Array.ConvertAll(items, item => item + "\0")) + "\0"))
    {
    }

    public NativeBuffer(bool[] flags)
    {
      if (flags == null)
        return;
      Allocate(flags.Length * DwordSize);
      for (int i = 0; i < flags.Length; i++)
        Marshal.WriteInt32(block, i * DwordSize, flags[i] ? 1 : 0);
    }

    public NativeBuffer(SYSTEMTIME time)
    {
      Allocate(Marshal.SizeOf(typeof(SYSTEMTIME)));
      Marshal.StructureToPtr(time, block, false);
    }

    /// <summary>
    /// Major and Minor, then the text inline, with room for the library to write a password back.
    /// </summary>
    public NativeBuffer(ContextData data)
    {
      byte[] text = Utf8.GetBytes((data.Text ?? string.Empty) + "\0");
      Allocate(2 * DwordSize + Math.Max(text.Length, 65));
      Marshal.WriteInt32(block, data.Major);
      Marshal.WriteInt32(block, DwordSize, data.Minor);
      Marshal.Copy(text, 0, block + 2 * DwordSize, text.Length);
    }

    /// <summary>
    /// Count, then one pointer per string in declaration order; the strings belong to the buffer.
    /// </summary>
    public NativeBuffer(DataBlock data)
    {
      string[] texts = { data.Name, data.Title, data.Description, data.Vendor, data.Version, data.Path, data.Location, data.Owner, data.Comment, data.Label, data.Source, data.Target, data.Category, data.Identifier, data.Key, data.Value, data.Tag, data.Alias, data.Note, data.Extra, data.Locale, data.Region };
      Allocate(DwordSize + texts.Length * PointerSize);
      Marshal.WriteInt32(block, data.Count);
      for (int i = 0; i < texts.Length; i++)
      {
        IntPtr text = IntPtr.Zero;
        if (texts[i] != null)
        {
          byte[] bytes = Utf8.GetBytes(texts[i] + "\0");
          text = Marshal.AllocHGlobal(bytes.Length);
          Marshal.Copy(bytes, 0, text, bytes.Length);
          owned.Add(text);
        }
        Marshal.WriteIntPtr(block, DwordSize + i * PointerSize, text);
      }
    }

    /// <summary>
    /// An output: the library writes the block it allocated into the pointer slot and its size
    /// into the length slot. Text and lists use the pointer slot alone.
    /// </summary>
    public NativeBuffer(bool binary) : this(binary, IntPtr.Zero)
    {
    }

    /// <summary>
    /// An output whose block came from the given context and goes back to that context's free.
    /// </summary>
    public NativeBuffer(bool binary, IntPtr context)
    {
      Allocate(PointerSize + DwordSize);
      output = true;
      this.context = context;
    }

    private void Allocate(int size)
    {
      block = Marshal.AllocHGlobal(Math.Max(size, 1));
      for (int i = 0; i < Math.Max(size, 1); i++)
        Marshal.WriteByte(block, i, 0);
    }

    public IntPtr GetPointer()
    {
      return block;
    }

    public IntPtr Address() { return GetPointer(); }
    public IntPtr GetHandle() { return GetPointer(); }

    /// <summary>
    /// The input's byte count (a string's without its terminator), or what the library wrote into
    /// the length slot.
    /// </summary>
    public int GetSize()
    {
      return output ? Marshal.ReadInt32(block, PointerSize) : length;
    }

    public int GetLength() { return GetSize(); }
    public int Length() { return GetSize(); }

    public IntPtr GetSizePointer()
    {
      return output ? block + PointerSize : IntPtr.Zero;
    }

    public IntPtr GetLengthPointer() { return GetSizePointer(); }
    public IntPtr LengthAddress() { return GetSizePointer(); }

    public int ReadInt32()
    {
      return Marshal.ReadInt32(block);
    }

    public int ReadInt() { return ReadInt32(); }
    public int GetInt32() { return ReadInt32(); }
    public int ToInt32() { return ReadInt32(); }
    public int ReadDword() { return ReadInt32(); }
    public int ReadValue() { return ReadInt32(); }
    public int ReadLongValue() { return ReadInt32(); }

    public bool ReadBool()
    {
      return ReadInt32() != 0;
    }

    public bool GetBool() { return ReadBool(); }
    public bool ReadBoolean() { return ReadBool(); }
    public bool ToBoolean() { return ReadBool(); }

    public IntPtr ReadIntPtr()
    {
      return Marshal.ReadIntPtr(block);
    }

    /// <summary>
    /// The pointer that the library stored in the slot; with clear, the slot is emptied after.
    /// </summary>
    public IntPtr ReadPointer(bool clear)
    {
      IntPtr pointer = ReadIntPtr();
      if (clear)
        Marshal.WriteIntPtr(block, IntPtr.Zero);
      return pointer;
    }

    public IntPtr ReadPointer() { return ReadIntPtr(); }
    public IntPtr ToIntPtr() { return ReadIntPtr(); }
    public IntPtr ReadStoredPointer(bool clear) { return ReadPointer(clear); }

    public bool IsNull()
    {
      return block == IntPtr.Zero || ReadIntPtr() == IntPtr.Zero;
    }

    /// <summary>
    /// A copy of the bytes the library wrote, or null when it wrote none.
    /// </summary>
    public byte[] ToBytes()
    {
      IntPtr data = output ? ReadIntPtr() : block;
      if (data == IntPtr.Zero)
        return null;
      byte[] bytes = new byte[GetSize()];
      Marshal.Copy(data, bytes, 0, bytes.Length);
      return bytes;
    }

    public byte[] ReadBytes() { return ToBytes(); }
    public byte[] ToByteArray() { return ToBytes(); }
    public byte[] GetBytes() { return ToBytes(); }

    /// <summary>
    /// The text the library wrote: through the pointer slot of an output, or inline in a block of
    /// fixed size.
    /// </summary>
    public string ToText()
    {
      return ReadText(output ? ReadIntPtr() : block);
    }

    public string ReadString() { return ToText(); }
    public string GetStr() { return ToText(); }

    /// <summary>
    /// The list of strings the library wrote through the pointer slot.
    /// </summary>
    public string[] ToStrings()
    {
      List<string> items = new List<string>();
      IntPtr cursor = ReadIntPtr();
      if (cursor == IntPtr.Zero)
        return items.ToArray();
      while (Marshal.ReadByte(cursor) != 0)
      {
        string item = ReadText(cursor);
        items.Add(item);
        cursor += Utf8.GetByteCount(item) + 1;
      }
      return items.ToArray();
    }

    public string[] ToStringArray() { return ToStrings(); }
    public string[] ReadStringArray() { return ToStrings(); }

    /// <summary>
    /// The slot points to an array of count record pointers.
    /// </summary>
    public EntryInfo[] ReadEntries(int count)
    {
      IntPtr array = ReadIntPtr();
      EntryInfo[] entries = new EntryInfo[count];
      for (int i = 0; i < count; i++)
        entries[i] = new EntryInfo(Marshal.ReadIntPtr(array, i * PointerSize));
      return entries;
    }

    /// <summary>
    /// The slot points to an array of record pointers that ends with a null one.
    /// </summary>
    public DetailedRecord[] ReadRecords()
    {
      List<DetailedRecord> records = new List<DetailedRecord>();
      IntPtr array = ReadIntPtr();
      for (int i = 0; array != IntPtr.Zero && Marshal.ReadIntPtr(array, i * PointerSize) != IntPtr.Zero; i++)
        records.Add(new DetailedRecord(Marshal.ReadIntPtr(array, i * PointerSize)));
      return records.ToArray();
    }

    private static string ReadText(IntPtr text)
    {
      if (text == IntPtr.Zero)
        return null;
      int size = 0;
      while (Marshal.ReadByte(text, size) != 0)
        size++;
      byte[] bytes = new byte[size];
      Marshal.Copy(text, bytes, 0, size);
      return Utf8.GetString(bytes);
    }

    // The cursor readers of the record structs: each reads one field of the packed layout and
    // returns the cursor moved past it.

    public static IntPtr Read(IntPtr cursor, out string value)
    {
      value = ReadText(Marshal.ReadIntPtr(cursor));
      return cursor + PointerSize;
    }

    public static IntPtr Read(IntPtr cursor, out bool value)
    {
      value = Marshal.ReadInt32(cursor) != 0;
      return cursor + DwordSize;
    }

    public static IntPtr Read(IntPtr cursor, out int value)
    {
      value = Marshal.ReadInt32(cursor);
      return cursor + DwordSize;
    }

    public static IntPtr ReadInt(IntPtr cursor, out int value)
    {
      return Read(cursor, out value);
    }

    public static IntPtr Read(IntPtr cursor, out ulong value)
    {
      value = (ulong)Marshal.ReadInt64(cursor);
      return cursor + sizeof(ulong);
    }

    public static IntPtr Read(IntPtr cursor, out SYSTEMTIME value)
    {
      value = (SYSTEMTIME)Marshal.PtrToStructure(cursor, typeof(SYSTEMTIME));
      return cursor + Marshal.SizeOf(typeof(SYSTEMTIME));
    }

    public static bool TryParseTime(string text, out SYSTEMTIME time)
    {
      DateTime parsed;
      time = default(SYSTEMTIME);
      if (!DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
        return false;
      time.wYear = (short)parsed.Year;
      time.wMonth = (short)parsed.Month;
      time.wDayOfWeek = (short)parsed.DayOfWeek;
      time.wDay = (short)parsed.Day;
      time.wHour = (short)parsed.Hour;
      time.wMinute = (short)parsed.Minute;
      time.wSecond = (short)parsed.Second;
      time.wMilliseconds = (short)parsed.Millisecond;
      return true;
    }

    /// <summary>
    /// Copies each payload into a block of its own and builds two parallel arrays: the blocks'
    /// pointers and their sizes.
    /// </summary>
    public static void AllocateArrays(byte[][] payloads, ref IntPtr pointers, ref IntPtr sizes)
    {
      pointers = Marshal.AllocHGlobal(Math.Max(payloads.Length, 1) * PointerSize);
      sizes = Marshal.AllocHGlobal(Math.Max(payloads.Length, 1) * DwordSize);
      for (int i = 0; i < payloads.Length; i++)
      {
        IntPtr payload = Marshal.AllocHGlobal(Math.Max(payloads[i].Length, 1));
        Marshal.Copy(payloads[i], 0, payload, payloads[i].Length);
        Marshal.WriteIntPtr(pointers, i * PointerSize, payload);
        Marshal.WriteInt32(sizes, i * DwordSize, payloads[i].Length);
      }
    }

    public static void FreeArrays(int count, IntPtr pointers, IntPtr sizes)
    {
      if (pointers != IntPtr.Zero)
      {
        for (int i = 0; i < count; i++)
          Marshal.FreeHGlobal(Marshal.ReadIntPtr(pointers, i * PointerSize));
        Marshal.FreeHGlobal(pointers);
      }
      if (sizes != IntPtr.Zero)
        Marshal.FreeHGlobal(sizes);
    }

    private void Dispose(bool disposing)
    {
      if (block == IntPtr.Zero)
        return;
      if (output && ReadIntPtr() != IntPtr.Zero)
      {
        if (context != IntPtr.Zero)
          EUCtxFreeMemory(context, ReadIntPtr());
        else
          EUFreeMemory(ReadIntPtr());
      }
      if (secret)
        for (int i = 0; i < length; i++)
          Marshal.WriteByte(block, i, 0);
      foreach (IntPtr text in owned)
        Marshal.FreeHGlobal(text);
      owned.Clear();
      Marshal.FreeHGlobal(block);
      block = IntPtr.Zero;
    }
  }

  private sealed partial class CallbackRegistration
  {
    // The three buffers receive the count, the items array and the sizes array that the library
    // writes; the callback hands all three back to the library's free.

    public IntPtr GetItemsPointer() { return itemsBuffer.GetPointer(); }
    public IntPtr GetSizesPointer() { return sizesBuffer.GetPointer(); }
    public IntPtr GetCountPointer() { return countBuffer.GetPointer(); }
    public IntPtr ItemsAddress() { return GetItemsPointer(); }
    public IntPtr LengthsAddress() { return GetSizesPointer(); }
    public IntPtr CountAddress() { return GetCountPointer(); }

    /// <summary>
    /// Copies every item out; with release, the library's array is freed at once.
    /// </summary>
    public byte[][] ToByteArrays(bool release)
    {
      int count = countBuffer.ReadInt32();
      IntPtr items = itemsBuffer.ReadIntPtr();
      IntPtr sizes = sizesBuffer.ReadIntPtr();
      byte[][] result = new byte[items == IntPtr.Zero ? 0 : count][];
      for (int i = 0; i < result.Length; i++)
      {
        result[i] = new byte[Marshal.ReadInt32(sizes, i * NativeBuffer.DwordSize)];
        Marshal.Copy(Marshal.ReadIntPtr(items, i * NativeBuffer.PointerSize), result[i], 0, result[i].Length);
      }
      if (release)
        Release();
      return result;
    }

    public byte[][] ReadItems(bool release) { return ToByteArrays(release); }

    private void Release()
    {
      IntPtr items = itemsBuffer.ReadPointer(true);
      if (items != IntPtr.Zero)
        callback(countBuffer.ReadInt32(), items, sizesBuffer.ReadPointer(true));
    }

    private void Dispose(bool disposing)
    {
      if (disposed)
        return;
      disposed = true;
      Release();
      if (disposing)
      {
        countBuffer.Dispose();
        itemsBuffer.Dispose();
        sizesBuffer.Dispose();
      }
    }
  }
}
