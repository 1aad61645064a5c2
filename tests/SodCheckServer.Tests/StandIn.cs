using System;
using System.IO;
using Xunit;

// The stand-in of the native library keeps one default context and one key folder per process,
// so its tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Named keys of the stand-in for the tests, made and read through the public NativeInterop
/// methods, in a key folder of this test run.
/// </summary>
internal static class StandIn {
    public static readonly string KeyFolder = Path.Combine(Path.GetTempPath(), "eu-keys-" + Guid.NewGuid().ToString("N"));

    static StandIn() {
        Environment.SetEnvironmentVariable("EU_STANDIN_KEYS", KeyFolder);
    }

    /// <summary>
    /// Generates a key under a fresh name; with an owner block its fields are the subject's.
    /// </summary>
    public static string NewKey(string password = "secret", NativeInterop.DataBlock? owner = null) {
        var name = "key-" + Guid.NewGuid().ToString("N").Substring(0, 12);
        byte[] request1 = new byte[0], request2 = null, request3 = null;
        string name1 = string.Empty, name2 = null, name3 = null;
        var result = owner == null
            ? NativeInterop.ExecuteRefSet(IntPtr.Zero, default(NativeInterop.ContextData), name, password, 0, 0, 0, null, 0, 0, null, ref request1, ref name1, ref request2, ref name2, ref request3, ref name3)
            : NativeInterop.ExecuteWithOptions(IntPtr.Zero, default(NativeInterop.ContextData), name, password, 0, 0, 0, null, 0, 0, null, owner.Value, null, ref request1, ref name1, ref request2, ref name2, ref request3, ref name3);
        Assert.Equal(0, result);
        return name;
    }

    /// <summary>
    /// Reads the key into the default context, so that it signs from now on; gives its handle.
    /// </summary>
    public static IntPtr Read(string name, string password, out NativeInterop.ContextHandle owner) {
        IntPtr handle;
        Assert.Equal(0, NativeInterop.FetchHandleAndSession(IntPtr.Zero, default(NativeInterop.ContextData), name, password, out handle, out owner));
        return handle;
    }
}
