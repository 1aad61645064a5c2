/*
 * These are the managed records that NativeInterop builds from native memory, along with the
 * disposal plumbing of NativeBuffer and CallbackRegistration and a NativeException that carries an
 * integer code. Most record structs take a pointer and walk it with NativeBuffer.Read or ReadInt.
 * Each call fills one field and returns the advanced cursor, so fields are consumed in the order
 * they are declared. Records that start with a Succeeded flag abandon parsing when it is false.
 * Any exception inside a pointer constructor lands in a catch block that overwrites every field
 * with a fallback, so a half-read record never escapes. Some records read trailing fields only
 * when an earlier Count is large enough, and a few structs are plain holders filled from
 * constructor arguments.
 */
using System;
using System.Runtime.InteropServices;

public sealed partial class NativeInterop
{
  public sealed partial class NativeBuffer : IDisposable
  {
    /// <summary>
    /// Exceptions from Dispose(false) are swallowed here, so a failure during finalization cannot
    /// escape onto the finalizer thread.
    /// </summary>
    ~NativeBuffer()
    {
      try
      {
        Dispose(false);
      }
      catch (Exception)
      {
      }
    }

    /// <summary>
    /// After explicit disposal has run, SuppressFinalize keeps the finalizer from calling
    /// Dispose(false) a second time on the same buffer.
    /// </summary>
    public void Dispose()
    {
    Dispose(true);
    GC.SuppressFinalize(this);
    }
  }

  /// <summary>
  /// Sequential layout keeps the eight 16-bit fields in declared order, matching the Win32
  /// SYSTEMTIME shape, so reordering or retyping any field would shift every value read after it.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  public struct SYSTEMTIME
  {
    public short wYear;

    public short wMonth;

    public short wDayOfWeek;

    public short wDay;

    public short wHour;

    public short wMinute;

    public short wSecond;

    public short wMilliseconds;
  }

  /// <summary>
  /// Every field is assigned on both the success path and the catch path, so the struct is fully
  /// set whichever way the constructor exits.
  /// </summary>
  public struct DescriptorInfo
  {
    public bool Succeeded;

    public int ErrorCode;

    public string Name;

    public string Title;

    public string Description;

    public string Vendor;

    public string Version;

    public string Path;

    public string Location;

    public string Owner;

    public string Comment;

    public string Label;

    public string Source;

    public string Target;

    public string Category;

    public string Identifier;

    public string Key;

    public string Value;

    public string Tag;

    public string Alias;

    public string Note;

    public string Extra;

    public string Locale;

    public string Region;

    public SYSTEMTIME StartTime;

    public SYSTEMTIME EndTime;

    public bool IsActive;

    public SYSTEMTIME OpenTime;

    public SYSTEMTIME CloseTime;

    public int Priority;

    public string Mode;

    public string Format;

    public bool IsHidden;

    public int Level;

    public string Group;

    public string Section;

    public string Role;

    public string Scope;

    public string Kind;

    public string Device;

    public string Host;

    public string Port;

    public bool IsEnabled;

    public bool IsLocked;

    public bool IsDefault;

    public DescriptorInfo(IntPtr pointer)
    {
      try
      {
    // The leading flag is read first, and the returned cursor points just past it, where the error
    // code begins.
    IntPtr cursor = NativeBuffer.Read(pointer, out Succeeded);
    if (Succeeded == false) 
    {
      // This throw exists only to jump into the catch block, so a false flag produces the same
      // fully reset record as a read failure.
      throw new Exception(string.Empty);
    }

    // The calls nest, so the innermost ReadInt for ErrorCode runs first and each outer call
    // continues from the cursor its inner call returns, ending with IsDefault. Adding or moving a
    // field means inserting its call at the matching depth. The outermost return value is
    // discarded.
    NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.ReadInt(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.ReadInt(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.ReadInt(cursor, out this.ErrorCode), out this.Name), out this.Title), out this.Description), out this.Vendor), out this.Version), out this.Path), out this.Location), out this.Owner), out this.Comment), out this.Label), out this.Source), out this.Target), out this.Category), out this.Identifier), out this.Key), out this.Value), out this.Tag), out this.Alias), out this.Note), out this.Extra), out this.Locale), out this.Region), out this.StartTime), out this.EndTime), out this.IsActive), out this.OpenTime), out this.CloseTime), out this.Priority), out this.Mode), out this.Format), out this.IsHidden), out this.Level), out this.Group), out this.Section), out this.Role), out this.Scope), out this.Kind), out this.Device), out this.Host), out this.Port), out this.IsEnabled), out this.IsLocked), out this.IsDefault);
      }
      catch (Exception ex)
      {
    // Any field read before the failure is overwritten here as well, so callers see Succeeded
    // false together with blank strings, zero numbers and default times, never a mix.
    Succeeded = false;
    ErrorCode = 0;
    Name = string.Empty;
    Title = string.Empty;
    Description = string.Empty;
    Vendor = string.Empty;
    Version = string.Empty;
    Path = string.Empty;
    Location = string.Empty;
    Owner = string.Empty;
    Comment = string.Empty;
    Label = string.Empty;
    Source = string.Empty;
    Target = string.Empty;
    Category = string.Empty;
    Identifier = string.Empty;
    Key = string.Empty;
    Value = string.Empty;
    Tag = string.Empty;
    Alias = string.Empty;
    Note = string.Empty;
    Extra = string.Empty;
    Locale = string.Empty;
    Region = string.Empty;
    StartTime = default(SYSTEMTIME);
    EndTime = default(SYSTEMTIME);
    IsActive = false;
    OpenTime = default(SYSTEMTIME);
    CloseTime = default(SYSTEMTIME);
    Priority = 0;
    Mode = string.Empty;
    Format = string.Empty;
    IsHidden = false;
    Level = 0;
    Group = string.Empty;
    Section = string.Empty;
    Role = string.Empty;
    Scope = string.Empty;
    Kind = string.Empty;
    Device = string.Empty;
    Host = string.Empty;
    Port = string.Empty;
    IsEnabled = false;
    IsLocked = false;
    IsDefault = false;
      }
    }
  }

  public struct ContextData
  {
    public int Major;

    public int Minor;

    public string Text;

    /// <summary>
    /// This constructor is a plain value holder and reads no memory.
    /// </summary>
    public ContextData(int major, int minor, string text)
    {
    Major = major;
    Minor = minor;
    Text = text;
    }

    /// <summary>
    /// The layout is two ints followed by text that PointerToEncodedString decodes starting at the
    /// cursor left after Minor.
    /// </summary>
    public ContextData(IntPtr pointer)
    {
      try
      {
    IntPtr cursor = pointer;
    cursor = NativeBuffer.ReadInt(cursor, out Major);
    cursor = NativeBuffer.ReadInt(cursor, out Minor);
    Text = PointerToEncodedString(cursor);
      }
      catch (Exception ex)
      {
    // On failure Major and Minor become -1 rather than 0, which lets callers tell a failed read
    // from a zero value.
    Major = -1;
    Minor = -1;
    Text = string.Empty;
      }
    }
  }

  public struct Descriptor
  {
    public int Count;

    public bool IsFirst;

    public bool IsSecond;

    public SYSTEMTIME Stamp;

    public bool HasExtra;

    public SYSTEMTIME ExtraStamp;

    /// <summary>
    /// Descriptor has no success flag, so reading starts directly with Count.
    /// </summary>
    public Descriptor(IntPtr pointer)
    {
      try
      {
    IntPtr cursor = pointer;
    cursor = NativeBuffer.ReadInt(cursor, out Count);
    cursor = NativeBuffer.Read(cursor, out IsFirst);
    cursor = NativeBuffer.Read(cursor, out IsSecond);
    cursor = NativeBuffer.Read(cursor, out Stamp);
    // Only records with Count above 1 carry the second flag and timestamp. With Count 1, reading
    // stops after Stamp and both extras take defaults. With Count 2, they are read from the bytes
    // that follow.
    if (Count > 1) 
    {
      cursor = NativeBuffer.Read(cursor, out HasExtra);
      cursor = NativeBuffer.Read(cursor, out ExtraStamp);
    }
    else
    {
      HasExtra = false;
      ExtraStamp = default(SYSTEMTIME);
    }
      }
      catch (Exception ex)
      {
    Count = 0;
    IsFirst = false;
    IsSecond = false;
    Stamp = default(SYSTEMTIME);
    HasExtra = false;
    ExtraStamp = default(SYSTEMTIME);
      }
    }
  }

  public struct DeviceRecord
  {
    public bool Succeeded;

    public int Code;

    public string Name;

    public string Title;

    public string Summary;

    public int Size;

    public SYSTEMTIME CreatedAt;

    public SYSTEMTIME UpdatedAt;

    public int Revision;

    /// <summary>
    /// The layout is the success flag followed by Code, three strings, Size, two timestamps and
    /// Revision, with the int fields going through ReadInt.
    /// </summary>
    public DeviceRecord(IntPtr pointer)
    {
      try
      {
    IntPtr cursor = NativeBuffer.Read(pointer, out Succeeded);
    if (Succeeded == false) 
    {
      throw new Exception(string.Empty);
    }

    // The innermost call reads Code from the cursor past the flag, and the outermost reads
    // Revision.
    NativeBuffer.ReadInt(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.ReadInt(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.ReadInt(cursor, out Code), out Name), out Title), out Summary), out Size), out CreatedAt), out UpdatedAt), out Revision);
      }
      catch (Exception ex)
      {
    Succeeded = false;
    Code = 0;
    Name = string.Empty;
    Title = string.Empty;
    Summary = string.Empty;
    Size = 0;
    CreatedAt = default(SYSTEMTIME);
    UpdatedAt = default(SYSTEMTIME);
    Revision = 0;
      }
    }
  }

  public struct MemoryStatus
  {
    public int Kind;

    public ulong Total;

    public ulong Free;

    public ulong Used;

    public ulong Reserved;

    /// <summary>
    /// MemoryStatus has no success flag, so an int Kind is followed straight away by four unsigned
    /// 64-bit totals, read in declared order.
    /// </summary>
    public MemoryStatus(IntPtr pointer)
    {
      try
      {
    NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.ReadInt(pointer, out Kind), out Total), out Free), out Used), out Reserved);
      }
      catch (Exception ex)
      {
    Kind = 0;
    Total = 0UL;
    Free = 0UL;
    Used = 0UL;
    Reserved = 0UL;
      }
    }
  }

  /// <summary>
  /// Serializable is paired with the protected deserialization constructor and the GetObjectData
  /// override below, so errorCode survives a round trip.
  /// </summary>
  [Serializable]
  public sealed class NativeException : Exception
  {
    private int errorCode;

    public NativeException()
    {
    }

    public NativeException(string message)
      : base(message)
    {
    }

    public NativeException(string message, Exception innerException)
      : base(message, innerException)
    {
    }

    /// <summary>
    /// Of the public constructors, only the two that take an error code set errorCode; the others
    /// leave it at 0.
    /// </summary>
    public NativeException(int errorCode)
    {
    this.errorCode = errorCode;
    }

    public NativeException(int errorCode, string message)
      : base(message)
    {
    this.errorCode = errorCode;
    }

    /// <summary>
    /// The serialization constructor restores the base state and errorCode, which GetObjectData
    /// stores.
    /// </summary>
    protected NativeException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
      : base(info, context)
    {
    // The key must match the one GetObjectData writes, or deserialization fails to find the value.
    this.errorCode = info.GetInt32("errorCode");
    }

    public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
    {
    base.GetObjectData(info, context);
    info.AddValue("errorCode", this.errorCode);
    }

    /// <summary>
    /// GetErrorCode and ErrorCode return the same stored value.
    /// </summary>
    public int GetErrorCode()
    {
    return errorCode;
    }

    public int ErrorCode()
    {
    return errorCode;
    }
  }

  public struct ContextHandle
  {
    public bool Succeeded;

    public string Product;

    public string Company;

    public string Copyright;

    public string Trademark;

    public string Comments;

    public string FileDescription;

    public string FileVersion;

    public string InternalName;

    public string OriginalName;

    public string ProductVersion;

    public string PrivateBuild;

    public string SpecialBuild;

    public string Language;

    public string Charset;

    public string Model;

    public string Platform;

    public string Build;

    /// <summary>
    /// ContextHandle holds the success flag followed by seventeen strings, read in declared order
    /// from Product through Build.
    /// </summary>
    public ContextHandle(IntPtr pointer)
    {
      try
      {
    IntPtr cursor = NativeBuffer.Read(pointer, out Succeeded);
    if (Succeeded == false) 
    {
      throw new Exception(string.Empty);
    }

    // Each nested Read continues from its inner call's cursor, so Product is read first and Build
    // last.
    NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(cursor, out Product), out Company), out Copyright), out Trademark), out Comments), out FileDescription), out FileVersion), out InternalName), out OriginalName), out ProductVersion), out PrivateBuild), out SpecialBuild), out Language), out Charset), out Model), out Platform), out Build);
      }
      catch (Exception ex)
      {
    Succeeded = false;
    Product = string.Empty;
    Company = string.Empty;
    Copyright = string.Empty;
    Trademark = string.Empty;
    Comments = string.Empty;
    FileDescription = string.Empty;
    FileVersion = string.Empty;
    InternalName = string.Empty;
    OriginalName = string.Empty;
    ProductVersion = string.Empty;
    PrivateBuild = string.Empty;
    SpecialBuild = string.Empty;
    Language = string.Empty;
    Charset = string.Empty;
    Model = string.Empty;
    Platform = string.Empty;
    Build = string.Empty;
      }
    }
  }

  public struct ArgumentList
  {
    public int Index;

    public int Length;

    public string[] Items;

    public bool IsSingle;

    /// <summary>
    /// IsSingle is derived once from items at construction. Length is stored as given and is not
    /// compared with items.Length. A null items array throws here.
    /// </summary>
    public ArgumentList(int index, int length, string[] items)
    {
    Index = index;
    Length = length;
    Items = items;
    IsSingle = items.Length == 1;
    }
  }

  public struct CodeInfo
  {
    public bool Succeeded;

    public int Count;

    public bool IsFlagged;

    public string Name;

    public string Caption;

    public string Prefix;

    public string Suffix;

    public string Owner;

    public string Group;

    public string Domain;

    public string Realm;

    public string Path;

    public string Folder;

    public string File;

    public string Extension;

    public string MimeType;

    public string Encoding;

    public string Hash;

    public string Signature;

    public string Token;

    public string Nonce;

    public string Salt;

    public bool IsEncrypted;

    public SYSTEMTIME Created;

    public SYSTEMTIME Modified;

    public bool IsHidden;

    public SYSTEMTIME Accessed;

    public SYSTEMTIME Expires;

    public int Width;

    public int Height;

    public string Color;

    public string Theme;

    public string Font;

    public string Icon;

    public string Cursor;

    public string Skin;

    public string Style;

    public bool IsReadOnly;

    public int Depth;

    public int Layers;

    public bool IsVisible;

    public string Text;

    public string Note;

    public string Comment;

    public string Remark;

    public bool IsLocal;

    public byte[] Data;

    /// <summary>
    /// The data array is not read from memory. It is attached to the record only after the whole
    /// parse succeeds.
    /// </summary>
    public CodeInfo(IntPtr pointer, byte[] data)
    {
      try
      {
    IntPtr cursor = pointer;
    cursor = NativeBuffer.Read(cursor, out Succeeded);
    if (Succeeded == false) 
    {
      throw new Exception(string.Empty);
    }

    cursor = NativeBuffer.ReadInt(cursor, out Count);
    cursor = NativeBuffer.Read(cursor, out IsFlagged);
    cursor = NativeBuffer.Read(cursor, out Name);
    cursor = NativeBuffer.Read(cursor, out Caption);
    cursor = NativeBuffer.Read(cursor, out Prefix);
    cursor = NativeBuffer.Read(cursor, out Suffix);
    cursor = NativeBuffer.Read(cursor, out Owner);
    cursor = NativeBuffer.Read(cursor, out Group);
    cursor = NativeBuffer.Read(cursor, out Domain);
    cursor = NativeBuffer.Read(cursor, out Realm);
    cursor = NativeBuffer.Read(cursor, out Path);
    cursor = NativeBuffer.Read(cursor, out Folder);
    cursor = NativeBuffer.Read(cursor, out File);
    cursor = NativeBuffer.Read(cursor, out Extension);
    cursor = NativeBuffer.Read(cursor, out MimeType);
    cursor = NativeBuffer.Read(cursor, out Encoding);
    cursor = NativeBuffer.Read(cursor, out Hash);
    cursor = NativeBuffer.Read(cursor, out Signature);
    cursor = NativeBuffer.Read(cursor, out Token);
    cursor = NativeBuffer.Read(cursor, out Nonce);
    cursor = NativeBuffer.Read(cursor, out Salt);
    cursor = NativeBuffer.Read(cursor, out IsEncrypted);
    cursor = NativeBuffer.Read(cursor, out Created);
    cursor = NativeBuffer.Read(cursor, out Modified);
    cursor = NativeBuffer.Read(cursor, out IsHidden);
    cursor = NativeBuffer.Read(cursor, out Accessed);
    cursor = NativeBuffer.Read(cursor, out Expires);
    cursor = NativeBuffer.ReadInt(cursor, out Width);
    cursor = NativeBuffer.ReadInt(cursor, out Height);
    cursor = NativeBuffer.Read(cursor, out Color);
    cursor = NativeBuffer.Read(cursor, out Theme);
    cursor = NativeBuffer.Read(cursor, out Font);
    cursor = NativeBuffer.Read(cursor, out Icon);
    cursor = NativeBuffer.Read(cursor, out Cursor);
    cursor = NativeBuffer.Read(cursor, out Skin);
    cursor = NativeBuffer.Read(cursor, out Style);
    cursor = NativeBuffer.Read(cursor, out IsReadOnly);
    cursor = NativeBuffer.ReadInt(cursor, out Depth);
    cursor = NativeBuffer.ReadInt(cursor, out Layers);
    cursor = NativeBuffer.Read(cursor, out IsVisible);
    cursor = NativeBuffer.Read(cursor, out Text);
    cursor = NativeBuffer.Read(cursor, out Note);
    // Count decides how many optional trailing fields exist. With Count 3, Comment and Remark are
    // read and IsLocal defaults to false. With Count 1, all three take defaults and reading stops
    // after Note.
    if (Count > 1) 
    {
      cursor = NativeBuffer.Read(cursor, out Comment);
    }
    else
    {
      Comment = string.Empty;
    }

    if (Count > 2) 
    {
      cursor = NativeBuffer.Read(cursor, out Remark);
    }
    else
    {
      Remark = string.Empty;
    }

    if (Count > 3) 
    {
      cursor = NativeBuffer.Read(cursor, out IsLocal);
    }
    else
    {
      IsLocal = false;
    }

    // This assignment is the last step, so the passed array is kept only when every read above
    // completed.
    this.Data = data;
      }
      catch (Exception ex)
      {
    Succeeded = false;
    Count = 0;
    IsFlagged = false;
    Name = string.Empty;
    Caption = string.Empty;
    Prefix = string.Empty;
    Suffix = string.Empty;
    Owner = string.Empty;
    Group = string.Empty;
    Domain = string.Empty;
    Realm = string.Empty;
    Path = string.Empty;
    Folder = string.Empty;
    File = string.Empty;
    Extension = string.Empty;
    MimeType = string.Empty;
    Encoding = string.Empty;
    Hash = string.Empty;
    Signature = string.Empty;
    Token = string.Empty;
    Nonce = string.Empty;
    Salt = string.Empty;
    IsEncrypted = false;
    Created = default(SYSTEMTIME);
    Modified = default(SYSTEMTIME);
    IsHidden = false;
    Accessed = default(SYSTEMTIME);
    Expires = default(SYSTEMTIME);
    Width = 0;
    Height = 0;
    Color = string.Empty;
    Theme = string.Empty;
    Font = string.Empty;
    Icon = string.Empty;
    Cursor = string.Empty;
    Skin = string.Empty;
    Style = string.Empty;
    IsReadOnly = false;
    Depth = 0;
    Layers = 0;
    IsVisible = false;
    Text = string.Empty;
    Note = string.Empty;
    Comment = string.Empty;
    Remark = string.Empty;
    IsLocal = false;
    // A failed parse drops the caller's array and substitutes a new zero-length one, so Data is
    // not null after either path.
    Data = new byte[0];
      }
    }
  }

  public struct EntryInfo
  {
    public int Family;

    public int Port;

    public string Address;

    public string HostName;

    public int Protocol;

    public string ServiceName;

    /// <summary>
    /// EntryInfo has no success flag. It reads two ints, two strings, an int and a string in
    /// declared order.
    /// </summary>
    public EntryInfo(IntPtr pointer)
    {
      try
      {
    NativeBuffer.Read(NativeBuffer.ReadInt(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.ReadInt(NativeBuffer.ReadInt(pointer, out Family), out Port), out Address), out HostName), out Protocol), out ServiceName);
      }
      catch (Exception ex)
      {
    Family = 0;
    // The fallback port is 65535 rather than 0, unlike the other numeric fields.
    Port = 65535;
    Address = string.Empty;
    HostName = string.Empty;
    Protocol = 0;
    ServiceName = string.Empty;
      }
    }
  }

  private sealed partial class CallbackRegistration : IDisposable
  {
    private bool disposed;

    private NativeBuffer countBuffer;

    private NativeBuffer itemsBuffer;

    private NativeBuffer sizesBuffer;

    /// <summary>
    /// Holding the delegate in a field keeps it reachable for as long as the registration object
    /// is.
    /// </summary>
    private AllocateDelegate callback;

    /// <summary>
    /// The items and sizes slots are written with a null pointer right after allocation, so they
    /// start out holding IntPtr.Zero rather than whatever the new memory contained.
    /// </summary>
    public CallbackRegistration(AllocateDelegate callback)
    {
    // One int-sized buffer plus two pointer-sized buffers, each released when the
    // registration is disposed.
    countBuffer = new NativeBuffer(Marshal.SizeOf(typeof(int)));
    itemsBuffer = new NativeBuffer(Marshal.SizeOf(typeof(IntPtr)));
    Marshal.WriteIntPtr(itemsBuffer.GetPointer(), IntPtr.Zero);
    sizesBuffer = new NativeBuffer(Marshal.SizeOf(typeof(IntPtr)));
    Marshal.WriteIntPtr(sizesBuffer.GetPointer(), IntPtr.Zero);
    this.callback = callback;
    }

    /// <summary>
    /// The managed buffers are released through Dispose(true), and SuppressFinalize then stops the
    /// finalizer from repeating the work.
    /// </summary>
    public void Dispose()
    {
    Dispose(true);
    GC.SuppressFinalize(this);
    }

    /// <summary>
    /// This finalizer does not catch exceptions from Dispose(false), unlike NativeBuffer's.
    /// </summary>
    ~CallbackRegistration()
    {
    Dispose(false);
    }

    /// <summary>
    /// The signature is a count plus two raw pointers.
    /// </summary>
    public delegate void AllocateDelegate(int count, IntPtr items, IntPtr sizes);
  }

  public struct DetailedRecord
  {
    public bool Succeeded;

    public int Count;

    public string Name;

    public string Title;

    public string Description;

    public string Vendor;

    public string Version;

    public string Path;

    public string Location;

    public string Owner;

    public string Comment;

    public string Label;

    public string Source;

    public string Target;

    public string Category;

    public string Identifier;

    public string Key;

    public string Value;

    public string Tag;

    public string Alias;

    public string Note;

    public string Extra;

    public string Locale;

    public string Region;

    public SYSTEMTIME StartTime;

    public SYSTEMTIME EndTime;

    public bool IsActive;

    public SYSTEMTIME OpenTime;

    public SYSTEMTIME CloseTime;

    public int Priority;

    public string Mode;

    public string Format;

    public string Flag;

    public string Group;

    public string Section;

    public string Role;

    public string Scope;

    public string Kind;

    public bool IsHidden;

    public bool IsEnabled;

    public bool IsLocked;

    public int Level;

    public string Device;

    public int Host;

    public int Port;

    public string Protocol;

    public string Address;

    public string Service;

    public string Action;

    public string Status;

    public bool IsDefault;

    public int Code;

    public string Reason;

    public HandleKind Severity;

    public HandleFlags Category2;

    public string Subject;

    public string Issuer;

    public string Message;

    public bool IsMarked;

    public string Token;

    public MethodType Method;

    /// <summary>
    /// Reading is unconditional through Reason. After that, Count controls which optional fields
    /// follow, each threshold one higher than the last.
    /// </summary>
    public DetailedRecord(IntPtr pointer)
    {
      try
      {
    IntPtr cursor = pointer;
    cursor = NativeBuffer.Read(cursor, out this.Succeeded);
    if (this.Succeeded == false) 
    {
      throw new Exception(string.Empty);
    }

    cursor = NativeBuffer.ReadInt(cursor, out this.Count);
    cursor = NativeBuffer.Read(cursor, out this.Name);
    cursor = NativeBuffer.Read(cursor, out this.Title);
    cursor = NativeBuffer.Read(cursor, out this.Description);
    cursor = NativeBuffer.Read(cursor, out this.Vendor);
    cursor = NativeBuffer.Read(cursor, out this.Version);
    cursor = NativeBuffer.Read(cursor, out this.Path);
    cursor = NativeBuffer.Read(cursor, out this.Location);
    cursor = NativeBuffer.Read(cursor, out this.Owner);
    cursor = NativeBuffer.Read(cursor, out this.Comment);
    cursor = NativeBuffer.Read(cursor, out this.Label);
    cursor = NativeBuffer.Read(cursor, out this.Source);
    cursor = NativeBuffer.Read(cursor, out this.Target);
    cursor = NativeBuffer.Read(cursor, out this.Category);
    cursor = NativeBuffer.Read(cursor, out this.Identifier);
    cursor = NativeBuffer.Read(cursor, out this.Key);
    cursor = NativeBuffer.Read(cursor, out this.Value);
    cursor = NativeBuffer.Read(cursor, out this.Tag);
    cursor = NativeBuffer.Read(cursor, out this.Alias);
    cursor = NativeBuffer.Read(cursor, out this.Note);
    cursor = NativeBuffer.Read(cursor, out this.Extra);
    cursor = NativeBuffer.Read(cursor, out this.Locale);
    cursor = NativeBuffer.Read(cursor, out this.Region);
    cursor = NativeBuffer.Read(cursor, out this.StartTime);
    cursor = NativeBuffer.Read(cursor, out this.EndTime);
    cursor = NativeBuffer.Read(cursor, out this.IsActive);
    cursor = NativeBuffer.Read(cursor, out this.OpenTime);
    cursor = NativeBuffer.Read(cursor, out this.CloseTime);
    cursor = NativeBuffer.ReadInt(cursor, out this.Priority);
    cursor = NativeBuffer.Read(cursor, out this.Mode);
    cursor = NativeBuffer.Read(cursor, out this.Format);
    cursor = NativeBuffer.Read(cursor, out this.Flag);
    cursor = NativeBuffer.Read(cursor, out this.Group);
    cursor = NativeBuffer.Read(cursor, out this.Section);
    cursor = NativeBuffer.Read(cursor, out this.Role);
    cursor = NativeBuffer.Read(cursor, out this.Scope);
    cursor = NativeBuffer.Read(cursor, out this.Kind);
    cursor = NativeBuffer.Read(cursor, out this.IsHidden);
    cursor = NativeBuffer.Read(cursor, out this.IsEnabled);
    cursor = NativeBuffer.Read(cursor, out this.IsLocked);
    cursor = NativeBuffer.Read(cursor, out this.Level);
    cursor = NativeBuffer.Read(cursor, out this.Device);
    cursor = NativeBuffer.ReadInt(cursor, out this.Host);
    cursor = NativeBuffer.ReadInt(cursor, out this.Port);
    cursor = NativeBuffer.Read(cursor, out this.Protocol);
    cursor = NativeBuffer.Read(cursor, out this.Address);
    cursor = NativeBuffer.Read(cursor, out this.Service);
    cursor = NativeBuffer.Read(cursor, out this.Action);
    cursor = NativeBuffer.Read(cursor, out this.Status);
    cursor = NativeBuffer.Read(cursor, out this.IsDefault);
    cursor = NativeBuffer.ReadInt(cursor, out this.Code);
    cursor = NativeBuffer.Read(cursor, out this.Reason);
    // With Count 5, Severity, Category2, Subject and Issuer are read, while Message, IsMarked,
    // Token and Method keep their defaults. Both enum fields share the single Count > 2 gate.
    if (Count > 2) 
    {
      // The enums are read as raw ints and cast. A cast accepts any int, including values that are
      // not declared members.
      int value = 0;
      cursor = NativeBuffer.ReadInt(cursor, out value);
      this.Severity = (HandleKind) value;
      cursor = NativeBuffer.ReadInt(cursor, out value);
      this.Category2 = (HandleFlags) value;
    }
    else
    {
      this.Severity = default(HandleKind);
      this.Category2 = default(HandleFlags);
    }

    if (Count > 3) 
    {
      cursor = NativeBuffer.Read(cursor, out this.Subject);
    }
    else
    {
      Subject = string.Empty;
    }

    if (Count > 4) 
    {
      cursor = NativeBuffer.Read(cursor, out this.Issuer);
    }
    else
    {
      Issuer = string.Empty;
    }

    if (Count > 5) 
    {
      cursor = NativeBuffer.Read(cursor, out this.Message);
    }
    else
    {
      Message = string.Empty;
    }

    if (Count > 6) 
    {
      cursor = NativeBuffer.Read(cursor, out this.IsMarked);
    }
    else
    {
      IsMarked = false;
    }

    if (Count > 7) 
    {
      cursor = NativeBuffer.Read(cursor, out this.Token);
    }
    else
    {
      Token = string.Empty;
    }

    if (Count > 8) 
    {
      int method = 0;
      cursor = NativeBuffer.ReadInt(cursor, out method);
      this.Method = (MethodType) method;
    }
    else
    {
      this.Method = default(MethodType);
    }
      }
      catch (Exception ex)
      {
    Succeeded = false;
    Count = 0;
    Name = string.Empty;
    Title = string.Empty;
    Description = string.Empty;
    Vendor = string.Empty;
    Version = string.Empty;
    Path = string.Empty;
    Location = string.Empty;
    Owner = string.Empty;
    Comment = string.Empty;
    Label = string.Empty;
    Source = string.Empty;
    Target = string.Empty;
    Category = string.Empty;
    Identifier = string.Empty;
    Key = string.Empty;
    Value = string.Empty;
    Tag = string.Empty;
    Alias = string.Empty;
    Note = string.Empty;
    Extra = string.Empty;
    Locale = string.Empty;
    Region = string.Empty;
    StartTime = default(SYSTEMTIME);
    EndTime = default(SYSTEMTIME);
    IsActive = false;
    OpenTime = default(SYSTEMTIME);
    CloseTime = default(SYSTEMTIME);
    Priority = 0;
    Mode = string.Empty;
    Format = string.Empty;
    Flag = string.Empty;
    Group = string.Empty;
    Section = string.Empty;
    Role = string.Empty;
    Scope = string.Empty;
    Kind = string.Empty;
    IsHidden = false;
    IsEnabled = false;
    IsLocked = false;
    Level = 0;
    Device = string.Empty;
    Host = 0;
    Port = 0;
    Protocol = string.Empty;
    Address = string.Empty;
    Service = string.Empty;
    Action = string.Empty;
    Status = string.Empty;
    IsDefault = false;
    Code = 0;
    Reason = string.Empty;
    Severity = default(HandleKind);
    Category2 = default(HandleFlags);
    Subject = string.Empty;
    Issuer = string.Empty;
    Message = string.Empty;
    IsMarked = false;
    Token = string.Empty;
    Method = default(MethodType);
      }
    }
  }

  public struct InfoBlock
  {
    public int Index;

    public string Name;

    /// <summary>
    /// InfoBlock has no success flag. It is one int followed by one string.
    /// </summary>
    public InfoBlock(IntPtr pointer)
    {
      try
      {
    NativeBuffer.Read(NativeBuffer.ReadInt(pointer, out Index), out Name);
      }
      catch (Exception ex)
      {
    Index = 0;
    Name = string.Empty;
      }
    }
  }

  public struct BinaryBlob
  {
    public int Length;

    public byte[] Payload;

    /// <summary>
    /// Length is stored as given and is not checked against payload.
    /// </summary>
    public BinaryBlob(int length, byte[] payload)
    {
    Length = length;
    Payload = payload;
    }
  }

  public struct DetailsResult
  {
    public string Name;

    public ConnectionMode Kind;

    public int Size;

    public byte[] Payload;

    /// <summary>
    /// The fields are copied from the arguments as they are, with no validation.
    /// </summary>
    public DetailsResult(string name, ConnectionMode kind, int size, byte[] payload)
    {
    Name = name;
    Kind = kind;
    Size = size;
    Payload = payload;
    }
  }

  public struct NativeResult
  {
    public bool Succeeded;

    public string Name;

    public string Title;

    public string Description;

    public string Vendor;

    public string Version;

    public string Path;

    public string Location;

    public string Owner;

    public string Comment;

    public string Label;

    public string Source;

    public string Target;

    public string Category;

    public string Identifier;

    public string Key;

    public string Value;

    public string Tag;

    public bool IsActive;

    public bool IsHidden;

    public SYSTEMTIME Stamp;

    public IntPtr Handle;

    public NativeBuffer Buffer;

    /// <summary>
    /// This constructor takes the owning buffer rather than a raw pointer, so the record can keep a
    /// reference to the memory it was parsed from.
    /// </summary>
    public NativeResult(NativeBuffer buffer)
    {
      try
      {
    // A null buffer throws here, and the catch block turns that into a failed record.
    IntPtr pointer = buffer.GetPointer();
    IntPtr cursor = NativeBuffer.Read(pointer, out Succeeded);
    if (Succeeded == false) 
    {
      throw new Exception(string.Empty);
    }

    // The nested calls run from the innermost outward, starting at Name and ending with Stamp.
    NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(cursor, out this.Name), out this.Title), out this.Description), out this.Vendor), out this.Version), out this.Path), out this.Location), out this.Owner), out this.Comment), out this.Label), out this.Source), out this.Target), out this.Category), out this.Identifier), out this.Key), out this.Value), out this.Tag), out this.IsActive), out this.IsHidden), out this.Stamp);
    // Handle and Buffer are set only after every field has parsed, and they point at the start of
    // the record, before the success flag.
    Handle = pointer;
    Buffer = buffer;
      }
      catch (Exception ex)
      {
    Succeeded = false;
    Name = string.Empty;
    Title = string.Empty;
    Description = string.Empty;
    Vendor = string.Empty;
    Version = string.Empty;
    Path = string.Empty;
    Location = string.Empty;
    Owner = string.Empty;
    Comment = string.Empty;
    Label = string.Empty;
    Source = string.Empty;
    Target = string.Empty;
    Category = string.Empty;
    Identifier = string.Empty;
    Key = string.Empty;
    Value = string.Empty;
    Tag = string.Empty;
    IsActive = false;
    IsHidden = false;
    Stamp = default(SYSTEMTIME);
    // On failure the record holds neither the pointer nor the buffer.
    Handle = IntPtr.Zero;
    Buffer = null;
      }
    }
  }

  public struct LinkInfo
  {
    public bool Succeeded;

    public string Name;

    public string Title;

    public int Count;

    public SYSTEMTIME StartTime;

    public SYSTEMTIME EndTime;

    /// <summary>
    /// The layout is the flag, two strings, an int Count and two timestamps. Count here does not
    /// gate any later fields.
    /// </summary>
    public LinkInfo(IntPtr pointer)
    {
      try
      {
    IntPtr cursor = NativeBuffer.Read(pointer, out Succeeded);
    if (Succeeded == false) 
    {
      throw new Exception(string.Empty);
    }

    NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.ReadInt(NativeBuffer.Read(NativeBuffer.Read(cursor, out Name), out Title), out Count), out StartTime), out EndTime);
      }
      catch (Exception ex)
      {
    Succeeded = false;
    Name = string.Empty;
    Title = string.Empty;
    Count = 0;
    StartTime = default(SYSTEMTIME);
    EndTime = default(SYSTEMTIME);
      }
    }
  }

  /// <summary>
  /// The layout and parsing are the same as NativeResult's. This struct adds a Pointer property
  /// over Handle.
  /// </summary>
  public struct NativeResult2
  {
    public bool Succeeded;

    public string Name;

    public string Title;

    public string Description;

    public string Vendor;

    public string Version;

    public string Path;

    public string Location;

    public string Owner;

    public string Comment;

    public string Label;

    public string Source;

    public string Target;

    public string Category;

    public string Identifier;

    public string Key;

    public string Value;

    public string Tag;

    public bool IsActive;

    public bool IsHidden;

    public SYSTEMTIME Stamp;

    public IntPtr Handle;

    public NativeBuffer Buffer;

    /// <summary>
    /// The record's own pointer, the same as Handle.
    /// </summary>
    public IntPtr Pointer
    {
      get { return Handle; }
      // Because this is a struct, setting Pointer changes only the copy it is called on.
      set { Handle = value; }
    }

    public NativeResult2(NativeBuffer buffer)
    {
      try
      {
    IntPtr pointer = buffer.GetPointer();
    IntPtr cursor = NativeBuffer.Read(pointer, out Succeeded);
    if (Succeeded == false) 
    {
      throw new Exception(string.Empty);
    }

    NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(NativeBuffer.Read(cursor, out Name), out Title), out Description), out Vendor), out Version), out Path), out Location), out Owner), out Comment), out Label), out Source), out Target), out Category), out Identifier), out Key), out Value), out Tag), out IsActive), out IsHidden), out Stamp);
    Handle = pointer;
    Buffer = buffer;
      }
      catch (Exception ex)
      {
    Succeeded = false;
    Name = string.Empty;
    Title = string.Empty;
    Description = string.Empty;
    Vendor = string.Empty;
    Version = string.Empty;
    Path = string.Empty;
    Location = string.Empty;
    Owner = string.Empty;
    Comment = string.Empty;
    Label = string.Empty;
    Source = string.Empty;
    Target = string.Empty;
    Category = string.Empty;
    Identifier = string.Empty;
    Key = string.Empty;
    Value = string.Empty;
    Tag = string.Empty;
    IsActive = false;
    IsHidden = false;
    Stamp = default(SYSTEMTIME);
    Handle = IntPtr.Zero;
    Buffer = null;
      }
    }
  }

  /// <summary>
  /// Unlike the other records, DataBlock has no constructor that reads memory, so its fields stay
  /// at their defaults until assigned.
  /// </summary>
  public struct DataBlock
  {
    public int Count;

    public string Name;

    public string Title;

    public string Description;

    public string Vendor;

    public string Version;

    public string Path;

    public string Location;

    public string Owner;

    public string Comment;

    public string Label;

    public string Source;

    public string Target;

    public string Category;

    public string Identifier;

    public string Key;

    public string Value;

    public string Tag;

    public string Alias;

    public string Note;

    public string Extra;

    public string Locale;

    public string Region;
  }
}
