using System;

/// <summary>
/// The stand-in's example, through the public NativeInterop methods only: a named key is made and
/// read, signs a text, the signature is verified (and a changed text is not), the text is hashed.
/// Run it with "make example"; the key lives in the folder that EU_STANDIN_KEYS names.
/// </summary>
public static class Example {
    const string Key = "example", Password = "example-password", Text = "Hello from the stand-in";

    public static int Main() {
        var media = default(NativeInterop.ContextData);

        // A fresh key on every run: an earlier run's key of the same name is destroyed first.
        bool exists;
        Check("look for the key", NativeInterop.TryFetchFlag(IntPtr.Zero, media, Key, Password, out exists));
        if(exists)
            Check("destroy the old key", NativeInterop.ApplyContextPair(IntPtr.Zero, media, Key, Password));
        var owner = new NativeInterop.DataBlock { Name = "Olena Koval", Title = "Acme Ltd" };
        byte[] request = new byte[0], request2 = null, request3 = null;
        string requestName = string.Empty, requestName2 = null, requestName3 = null;
        Check("generate the key", NativeInterop.ExecuteWithOptions(IntPtr.Zero, media, Key, Password, 0, 0, 0, null, 0, 0, null,
            owner, null, ref request, ref requestName, ref request2, ref requestName2, ref request3, ref requestName3));
        Console.WriteLine("generated key \"" + Key + "\", request " + requestName + " (" + request.Length + " bytes)");

        // Reading the key with its password makes it the one that signs.
        IntPtr handle;
        NativeInterop.ContextHandle info;
        Check("read the key", NativeInterop.FetchHandleAndSession(IntPtr.Zero, media, Key, Password, out handle, out info));
        Console.WriteLine("read it: owner " + info.Comments + ", " + info.FileDescription);

        string signature;
        Check("sign", NativeInterop.ReadTextBlock(Text, out signature));
        Console.WriteLine("signed \"" + Text + "\": " + signature.Length + " characters of base64");

        NativeInterop.NativeResult signer;
        Check("verify", NativeInterop.OpenStreamNamed(Text, signature, out signer));
        var at = signer.Stamp;
        Console.WriteLine("verified: signed by " + signer.Version + " (serial " + signer.Description + ") at "
            + string.Format("{0:0000}-{1:00}-{2:00} {3:00}:{4:00}:{5:00} UTC", at.wYear, at.wMonth, at.wDay, at.wHour, at.wMinute, at.wSecond));
        NativeInterop.CloseStream(signer);
        Console.WriteLine("a changed text verifies: " + (NativeInterop.OpenStreamNamed(Text + "!", signature, out signer) == 0));

        string hash;
        Check("hash", NativeInterop.ReadStringValue(Text, out hash));
        Console.WriteLine("SHA-256 of the text: " + hash);

        NativeInterop.CloseHandle(handle);
        return 0;
    }

    static void Check(string step, int code) {
        if(code == 0)
            return;
        Console.Error.WriteLine("could not " + step + ": code " + code);
        Environment.Exit(1);
    }
}
