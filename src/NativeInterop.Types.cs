using System;
using System.Runtime.InteropServices;

public sealed partial class NativeInterop
{
    /// <summary>
    /// ConfigureBuffers' native call: a key name, four inputs with their lengths, two passwords,
    /// and four outputs with their length slots.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int NativeConfigureBuffers(IntPtr hCtx, IntPtr pszKeyName,
        IntPtr pFirst, int nFirstLength, IntPtr pSecond, int nSecondLength,
        IntPtr pThird, int nThirdLength, IntPtr pFourth, int nFourthLength,
        IntPtr pszFirstPassword, IntPtr pszSecondPassword,
        IntPtr ppFirstOutput, IntPtr pnFirstOutputLength, IntPtr ppSecondOutput, IntPtr pnSecondOutputLength,
        IntPtr ppThirdOutput, IntPtr pnThirdOutputLength, IntPtr ppFourthOutput, IntPtr pnFourthOutputLength);

    // The wrapper only casts these to and from the int that crosses to the native side, so they
    // name no members of their own.
    public enum Channel { }
    public enum AlgorithmId { }
    public enum AlgorithmId2 { }
    public enum KeyKind { }
    public enum Request { }
    public enum Flags { }
    public enum CallOptions { }
    public enum Mode { }
    public enum HandleKind { }
    public enum HandleFlags { }
    public enum ConnectionMode { }
    public enum ResultKind { }
    public enum MethodType { }
    public enum CallKind { }

    /// <summary>
    /// The language context of the library's error texts, as ThrowIfError and
    /// GetErrorLangMessage pass it on.
    /// </summary>
    public enum Context { }
}
