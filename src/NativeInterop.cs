/*
 * Declares the managed entry points into the native EUSignCP library as private static extern
 * methods of NativeInterop, so only code inside this class can call them. Every declaration names
 * the library through one shared constant and keeps the DllImport defaults: Winapi calling
 * convention, Ansi character set, and no SetLastError. Nearly every buffer, string, handle and out
 * value crosses as a raw IntPtr, so callers allocate unmanaged memory, copy data in, read results
 * back with the Marshal class and free what they allocated. Most externs return an int status and
 * the rest return void. Two static fields hold an initialization flag and a Context reference
 * shared by the whole class.
 */
using System;
using System.Runtime.InteropServices;
using System.Xml.Serialization;

public sealed partial class NativeInterop
{
    /// <summary>
    /// The single library name that every DllImport below refers to. Because it is a const, its
    /// value is compiled into each attribute, so changing it retargets all imports at once. The
    /// runtime resolves the name with the platform's normal library search on the first call to any
    /// extern, not when the class loads. A missing library therefore appears as
    /// DllNotFoundException at that first call, and a missing export appears as
    /// EntryPointNotFoundException.
    /// </summary>
    private const string EUSignCP_DLL = "EUSignCP.dll";

    /// <summary>
    /// Static, so one flag serves every caller in the process (per AppDomain on .NET Framework); as
    /// a plain bool it starts false. Reads and writes of the field take no lock of their own, so
    /// code that tests it before calling EUInitialize must order concurrent first callers itself.
    /// </summary>
    private static bool isInitialized;
    /// <summary>
    /// Static reference shared by all code in the class, null until something assigns it. Any
    /// member that reads it must run after that assignment.
    /// </summary>
    private static Context context;

    /// <summary>
    /// Returns a raw int status. SetLastError is left at its default of false, so these calls do
    /// not feed Marshal.GetLastWin32Error, and the returned code is the only failure channel.
    /// ExactSpelling is also left false with the Ansi default, so on Windows the runtime may also
    /// probe for an A-suffixed export if the exact name is missing.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUInitialize();
    /// <summary>
    /// Declared as int rather than bool, so no marshalling turns the result into true or false. The
    /// caller compares the raw 32-bit value itself.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUIsInitialized();
    /// <summary>
    /// Declared void, so the signature returns no status and a caller cannot tell success from
    /// failure through this call.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern void EUFinalize();
    /// <summary>
    /// Takes no arguments and returns nothing, so any effect stays inside the library and nothing
    /// comes back for the caller to check.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern void EUSetSettings();
    /// <summary>
    /// The path is a raw IntPtr, so no CharSet applies. The caller copies the string into unmanaged
    /// memory, for example with Marshal.StringToHGlobalAnsi, keeps it alive until the call returns,
    /// and then frees it with Marshal.FreeHGlobal.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUSetSettingsFilePath(IntPtr pSettingsFilePath);
    /// <summary>
    /// Adds an explicit int length and a second pointer named for a password. Both pointers
    /// reference caller-owned buffers. A password copied with StringToHGlobalAnsi can be wiped and
    /// released with Marshal.ZeroFreeGlobalAllocAnsi, which plain FreeHGlobal does not do.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUSetSettingsFilePathEx(IntPtr pSettingsFilePath, int nSettingsFilePathLength, IntPtr pSettingsFilePassword);
    /// <summary>
    /// Void and parameterless, like EUShowCRLs below, so neither call reports a status.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern void EUShowCertificates();
    [DllImport(EUSignCP_DLL)]
    private static extern void EUShowCRLs();
    /// <summary>
    /// The single pointer is a caller-supplied buffer. If the library fills a native structure
    /// there, the buffer must be at least that structure's native size. Marshal.PtrToStructure only
    /// reads it back correctly through a C# type with an exactly matching layout.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUGetPrivateKeyMedia(IntPtr pKeyMediaInfo);
    /// <summary>
    /// Same shape as EUGetPrivateKeyMedia plus a second caller-owned buffer. Both must stay
    /// allocated and unmoved until the call returns, because the marshaller neither pins nor copies
    /// memory behind an IntPtr.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUGetPrivateKeyMediaEx(IntPtr pKeyMediaInfo, IntPtr pDeviceInfo);
    /// <summary>
    /// Both arguments are passed as bare addresses, and the int result is the only value the
    /// signature guarantees to come back.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUReadPrivateKey(IntPtr pKeyMediaInfo, IntPtr pDeviceInfo);
    /// <summary>
    /// No parameters; the int result carries the whole answer and is left for the caller to
    /// interpret.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUIsPrivateKeyReaded();
    /// <summary>
    /// Void, so a caller gets no confirmation back through the signature.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern void EUResetPrivateKey();
    /// <summary>
    /// Void release routine taking an address the caller holds. The managed IntPtr still contains
    /// the old address afterwards, and passing it again makes a second call on the same address.
    /// Callers usually set their copy to IntPtr.Zero once it has been handed here.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern void EUFreeCertOwnerInfo(IntPtr pOwnInfo);
    /// <summary>
    /// Parameterless and void, so the only observable outcome is whatever the library does
    /// internally.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern void EUShowOwnCertificate();
    /// <summary>
    /// Takes one pointer by value and returns nothing, so the caller keeps ownership of the memory
    /// it points at.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern void EUShowSignInfo(IntPtr pSignInfo);
    /// <summary>
    /// Void, like the other EUFree* externs. The IntPtr passed is copied by value, so the caller's
    /// variable is not cleared by the call.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern void EUFreeSignInfo(IntPtr pSignInfo);
    /// <summary>
    /// Generic release call taking one address and returning nothing. The marshaller does not track
    /// which allocator produced the pointer, so matching each pointer to the right EUFree* routine
    /// is entirely the caller's job.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern void EUFreeMemory(IntPtr pMemBuff);
    /// <summary>
    /// Returns IntPtr rather than string, so the marshaller neither copies nor frees the memory
    /// behind it. The caller converts it with the Marshal.PtrToString variant that matches the
    /// library's encoding.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern IntPtr EUGetErrorDesc(int nErrorCode);
    /// <summary>
    /// Same as EUGetErrorDesc with one more int. The inline comment names the set that this int's
    /// values belong to.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern IntPtr EUGetErrorLangDesc(int nErrorCode, /* EU_LANGUAGES */ int nLangID);
    /// <summary>
    /// Input data is a pointer plus an int length, so the largest expressible buffer is
    /// int.MaxValue, 2,147,483,647 bytes. The three trailing parameters are addresses. To receive a
    /// pointer through one, the caller passes IntPtr.Size bytes of its own memory and reads the
    /// result with Marshal.ReadIntPtr.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUSignData(IntPtr pData, int nDataLength, IntPtr ppszSign, IntPtr ppSign, IntPtr pnSignLength);
    /// <summary>
    /// nInternal goes by value while pDataLength and pnError are addresses. Reading a 32-bit result
    /// through pnError means allocating 4 bytes, passing them, and calling Marshal.ReadInt32 on
    /// them afterwards.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUVerifyData(IntPtr pSignedData, int nSignedDataLength, IntPtr pData, 
        IntPtr pDataLength, int nInternal, IntPtr pnError);
    /// <summary>
    /// Only a data chunk and its length cross the boundary, and no handle is passed. Nothing in the
    /// signature distinguishes two interleaved sequences; the Ctx variants further down carry an
    /// explicit hCtx for that.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUSignDataContinue(IntPtr pData, int nDataLength);
    /// <summary>
    /// No data parameter, unlike EUSignDataContinue. All three arguments are addresses through
    /// which values can come back to the caller.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUSignDataEnd(IntPtr pSignedData, IntPtr pSignedDataLength, IntPtr pnError);
    /// <summary>
    /// Takes a pointer named as a string and a pointer named as bytes, plus an int length. The
    /// length travels only with the byte pointer.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUVerifyDataBegin(IntPtr pszSign, IntPtr pSign, int nSignLength);
    /// <summary>
    /// Same chunk-plus-length shape as EUSignDataContinue. Each chunk's length must be at most
    /// int.MaxValue.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUVerifyDataContinue(IntPtr pData, int nDataLength);
    /// <summary>
    /// A single address argument, named for an error value, beside the int return. A caller can
    /// therefore receive two distinct codes from one call.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUVerifyDataEnd(IntPtr pnError);
    /// <summary>
    /// Void and parameterless, so the call reports nothing back.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern void EUResetOperation();
    /// <summary>
    /// Two name pointers and an int flag passed by value. A string sent as IntPtr carries no
    /// length, so the caller must terminate each string in the encoding the library reads.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUSignFile(IntPtr pFileName, IntPtr pSignedDataFileName, int nInternal);
    /// <summary>
    /// Unlike EUSignFile it has no int flag and adds a third address named for an error value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUVerifyFile(IntPtr pSignedDataFileName, IntPtr pFileName, IntPtr pnError);
    /// <summary>
    /// The int nCreateDataType comes first and the int length sits between pointers. Every other
    /// parameter is IntPtr, so the compiler cannot catch two swapped pointer arguments.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUSignDataInternal(int nCreateDataType, IntPtr pData, int nDataLength, 
        IntPtr pSignInfo, IntPtr pSignedData, IntPtr pSignedDataLength);
    /// <summary>
    /// The parameter order puts the pointer pnDataType between pSignedData and the int
    /// nSignedDataLength. Callers must follow this exact order, since positional mistakes between
    /// IntPtr arguments still compile.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUVerifyDataInternal(IntPtr pSignedData, 
        IntPtr pnDataType, int nSignedDataLength, IntPtr pData, IntPtr pDataLength, IntPtr pSignInfo);
    /// <summary>
    /// One address argument and an int status; any filled structure is read back by the caller from
    /// memory it owns.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUSelectCertificateInfo(IntPtr pCertInfo);
    /// <summary>
    /// The flag is passed as a C# int, not bool, so the caller supplies the raw 32-bit value,
    /// typically 0 or 1, with no conversion.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern void EUSetUIMode(int bUIMode);
    /// <summary>
    /// Data goes in as pointer plus int length. Three addresses follow, for an identifier, a value
    /// and a length, and the caller reads each back from memory it supplied.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUHashData(IntPtr pData, int nDataLength, IntPtr pHashID, IntPtr pHashValue, IntPtr pHashValueLen);
    /// <summary>
    /// Chunk-plus-length input with no handle, matching EUSignDataContinue's shape. Compare
    /// EUHashDataContinueCtx, which adds one.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUHashDataContinue(IntPtr pData, int nDataLength);
    /// <summary>
    /// Carries the same three output addresses as EUHashData but no input data.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUHashDataEnd(IntPtr pHashID, IntPtr pHashValue, IntPtr pHashValueLen);
    /// <summary>
    /// Takes a name pointer in place of a data buffer, then the same three output addresses as
    /// EUHashData.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUHashFile(IntPtr pFileName, IntPtr pHashID, IntPtr pHashValue, IntPtr pHashValueLen);
    /// <summary>
    /// nHashValueLen goes by value, while pnSignedHashLength and pnError are addresses. The int
    /// length caps the hash buffer at int.MaxValue bytes.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUSignHash(IntPtr pHashID, IntPtr pHashValue, int nHashValueLen, IntPtr pHashSignInfo, 
        IntPtr pnSignedHashLength, IntPtr pnError);
    /// <summary>
    /// nInternal is by value, but the signed-hash length travels as an address, pnSignedHashLength,
    /// unlike the hash length, which is a plain int.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUVerifyHash(IntPtr pHashID, IntPtr pHashValue, int nHashValueLen, 
        IntPtr pSignedHash, IntPtr pnSignedHashLength, int nInternal, IntPtr pHashSignInfo);
    /// <summary>
    /// nSorted is an int used as a flag. The second argument is an address into which a pointer may
    /// be written, so the caller provides IntPtr.Size bytes for it.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUEnumKeyMediaTypes(int nSorted, IntPtr ppKeyMediaTypes);
    /// <summary>
    /// Two ints by value, then one address. The first int selects a media type and the second is a
    /// flag, following EUEnumKeyMediaTypes.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUEnumKeyMediaDevices(int nKeyMediaType, int nSorted, IntPtr ppDevices);
    /// <summary>
    /// Every argument is an address, one per setting. The caller allocates a separate slot for
    /// each, sized to what the library writes, and reads each back after the call.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUGetFileStoreSettings(IntPtr pnPath, IntPtr pbCheckCRLs, 
        IntPtr pbAutoRefresh, IntPtr pbOwnCRLsOnly, IntPtr pbFullAndDeltaCRLs, 
        IntPtr pbAutoDownloadCRLs, IntPtr pbSaveLoadedCerts, IntPtr pnExpireTime);
    /// <summary>
    /// The setter takes its flags as ints by value and only the path as a pointer, the reverse of
    /// EUGetFileStoreSettings, where all eight are addresses.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUSetFileStoreSettings(IntPtr pszPath, int bCheckCRLs, int bAutoRefresh, 
        int bOwnCRLsOnly, int bFullAndDeltaCRLs, int bAutoDownloadCRLs, int bSaveLoadedCerts, int nExpireTime);
    /// <summary>
    /// Seven addresses, one per setting. Slots named for strings need buffers large enough for
    /// whatever the library copies in, which this signature does not state.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUGetProxySettings(IntPtr pbUseProxy, IntPtr pszAddress, IntPtr pnPort, 
        IntPtr pbAnonymous, IntPtr pszUser, IntPtr pszPassword, IntPtr pbSavePassword);
    /// <summary>
    /// The argument order differs from the getter: bAnonymous comes second here but fourth in
    /// EUGetProxySettings, and the port is a pointer named as a string. Callers must map each field
    /// by position, not by the getter's order.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUSetProxySettings(int bUseProxy, int bAnonymous, IntPtr pszAddress, 
        IntPtr pszPort, IntPtr pszUser, IntPtr pszPassword, int bSavePassword);
    /// <summary>
    /// Four addresses, covering two flags and two values named as strings.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUGetOCSPSettings(IntPtr pbUseOCSP, IntPtr pbBeforeStore, IntPtr pszAddress, IntPtr pszPort);
    /// <summary>
    /// The setter passes its two flags by value as ints and the address and port as pointers.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUSetOCSPSettings(int bUseOCSP, int bBeforeStore, IntPtr pszAddress, IntPtr pszPort);
    /// <summary>
    /// Three addresses; the getter side of EUSetTSPSettings.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUGetTSPSettings(IntPtr pbGetStamps, IntPtr pszAddress, IntPtr pszPort);
    /// <summary>
    /// One int flag by value, then two string pointers for address and port.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUSetTSPSettings(int bGetStamps, IntPtr pszAddress, IntPtr pszPort);
    /// <summary>
    /// Six addresses, including separate slots for a numeric port and a timeout.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUGetLDAPSettings(IntPtr pbUseLDAP, IntPtr pszAddress, IntPtr pnPort,
        IntPtr pnLdapResultTimeOut, IntPtr pbSearchOnLDAP, IntPtr pbUseQualifiedCertInfo);
    /// <summary>
    /// nLdapResultTimeOut is an int by value, but pbSearchOnLDAP and bUseQualifiedCertInfo are
    /// typed IntPtr. They are therefore pointer-sized, 4 bytes in a 32-bit process and 8 in a
    /// 64-bit one, and the caller passes them as IntPtr values.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUSetLDAPSettings(int bUseLDAP, IntPtr pszAddress, IntPtr pszPort,
        int nLdapResultTimeOut, IntPtr pbSearchOnLDAP, IntPtr bUseQualifiedCertInfo);
    /// <summary>
    /// Four addresses: two flags and two strings.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUGetCMPSettings(IntPtr pbUseCMP, IntPtr pbHttp, IntPtr pszAddress, IntPtr pszPort);
    /// <summary>
    /// bUseCMP is an int by value, while pbHttp is IntPtr. The two flags therefore cross the
    /// boundary in different forms.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUSetCMPSettings(int bUseCMP, IntPtr pbHttp, IntPtr pszAddress, IntPtr pszPort);
    /// <summary>
    /// Five addresses: level, mode, file name, size and backup flag each get their own
    /// caller-supplied slot.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUGetLogSettings(IntPtr pnLogLevel, IntPtr pnLogMode, IntPtr pszLogFile, 
        IntPtr pnLogFileSize, IntPtr pbLogFileBackup);
    /// <summary>
    /// Level, mode and backup flag go by value, while the file name and pnLogFileSize stay IntPtr.
    /// The size is thus pointer-sized rather than a 32-bit int.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUSetLogSettings(int nLogLevel, int nLogMode, IntPtr pszLogFile, 
        IntPtr pnLogFileSize, int bLogFileBackup);
    /// <summary>
    /// Three addresses; the getter side of EUSetTSLSettings.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUGetTSLSettings(IntPtr pbUseTSL, IntPtr pbUseHTTP, IntPtr pszAddress);
    /// <summary>
    /// Two int flags by value and one address pointer named as a string.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUSetTSLSettings(int bUseTSL, int bUseHTTP, IntPtr pszAddress);
    /// <summary>
    /// No parameters; the int result alone carries the answer.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUDoesNeedSetSettings();
    /// <summary>
    /// Two ints by value, a type and a flag, and one address where a count may be written; reading
    /// it needs 4 caller-owned bytes and Marshal.ReadInt32.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUGetCertificatesCount(int nCertificateType, int bSearchLDAP, IntPtr pnCertificatesCount);
    /// <summary>
    /// nIndex is a signed int, so passing a negative index is not stopped by the marshaller. The
    /// last argument is an address large enough for one pointer.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUEnumCertificates(int nIndex, int bSearchLDAP, int nCertSource, IntPtr ppCertificate);
    /// <summary>
    /// A single address named for a count; the caller reads it back as a 32-bit int.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUGetCRLsCount(IntPtr pnCRLsCount);
    /// <summary>
    /// Index by value plus one address for a pointer, the same shape as EUEnumCertificates without
    /// its flag and source.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUEnumCRLs(int nIndex, IntPtr ppCRL);
    /// <summary>
    /// Void release for the pointer kind named in its parameter. The caller's IntPtr is not reset
    /// by the call.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern void EUFreeCRLInfo(IntPtr pCRLInfo);
    /// <summary>
    /// Issuer and serial travel as string pointers, and the result comes back through a
    /// pointer-to-pointer slot of IntPtr.Size bytes.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUGetCertificateInfo(IntPtr pszIssuer, IntPtr pszSerial, IntPtr ppCertificate);
    /// <summary>
    /// Void release routine; the managed copy of the address stays as it was.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern void EUFreeCertificateInfo(IntPtr pCertificate);
    /// <summary>
    /// The file name is a pointer and the flag an int by value. The detailed information comes back
    /// through an address slot.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUGetCRLDetailedInfo(IntPtr pszCRLFileName, int bCheckCRLSign, IntPtr ppDetailedInfo);
    /// <summary>
    /// Void, so the caller must not use the released address again.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern void EUFreeCRLDetailedInfo(IntPtr pDetailedInfo);
    /// <summary>
    /// Parses from memory instead of a file: pointer plus int length in, pointer-sized slot out.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUParseCRL(IntPtr pCRL, int nCRLLen, IntPtr ppDetailedInfo);
    /// <summary>
    /// Five addresses, one per setting, read back by the caller after the call returns.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUGetPrivateKeyMediaSettings(IntPtr pbUseHardware, IntPtr pbAutoDetect, 
        IntPtr pbCacheDevice, IntPtr pbCacheDeviceKey, IntPtr pnPrivateKeyOwnerInfo);
    /// <summary>
    /// The four flags go by value as ints, while owner information stays as a pointer,
    /// pPrivateKeyOwnerInfo.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUSetPrivateKeyMediaSettings(int bUseHardware, int bAutoDetect,
        int bCacheDevice, int bCacheDeviceKey, IntPtr pPrivateKeyOwnerInfo);
    /// <summary>
    /// Two string pointers in and an int status out; both strings stay caller-owned.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUSelectCMPServer(IntPtr pszAddress, IntPtr pszPort);
    /// <summary>
    /// Data is pointer plus int length. Signature, length and error are separate addresses, so the
    /// signature buffer must be big enough before the call.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EURawSignData(IntPtr pbData, int nDataLength, IntPtr pbSignature, 
                            IntPtr pnSignatureLength, IntPtr pnError);
    /// <summary>
    /// nPublicKeyType is an int by value. Note that the signature length still goes in as the
    /// address pnSignatureLength, not an int.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EURawVerifyData(IntPtr pbData, int nDataLength, IntPtr pbSignature,
                            IntPtr pnSignatureLength, int nPublicKeyType, IntPtr pnError);
    /// <summary>
    /// Adds a key-information buffer given as pointer plus int length, and otherwise keeps
    /// EURawVerifyData's order.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EURawVerifyDataEx(IntPtr pbData, int nDataLength, IntPtr pbKeyInfo, int nKeyInfoLength,
        IntPtr pbSignature, IntPtr pnSignatureLength, int nPublicKeyType, IntPtr pnError);
    /// <summary>
    /// The first argument is a pointer named pbData even though a hash and its int length follow.
    /// The signature and two result slots are addresses.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EURawSignHash(IntPtr pbData, IntPtr pbHash, int nHashLen,
                            IntPtr pbSignature, IntPtr pnSignatureLength, IntPtr pnError);
    /// <summary>
    /// Same argument order as EURawSignHash with nPublicKeyType inserted by value before pnError.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EURawVerifyHash(IntPtr pbData, IntPtr pbHash, int nHashLen,
                            IntPtr pbSignature, IntPtr pnSignatureLength,
                            int nPublicKeyType, IntPtr pnError);
    /// <summary>
    /// Two arguments only: a file name pointer and an address named for a length.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EURawSignFile(IntPtr pszFileName, IntPtr pnSignatureLength);
    /// <summary>
    /// Three pointers, with no length for pbSignature anywhere in the signature.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EURawVerifyFile(IntPtr pszFileName, IntPtr pbSignature, IntPtr pnError);
    /// <summary>
    /// Takes a pointer and int length plus an address slot that may receive a pointer to text; that
    /// text is read with a Marshal.PtrToString call.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUBASE64Encode(IntPtr pbData, int nDataLength, IntPtr ppszBASE64Data);
    /// <summary>
    /// The reverse of EUBASE64Encode: a text pointer in, then a pointer slot and a length slot out.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUBASE64Decode(IntPtr pszBASE64Data, IntPtr ppbData, IntPtr pnDataLength);
    /// <summary>
    /// nTransportType and bPutNotEncryptedData go by value and the rest are pointers. Two pointers
    /// are named for the same enveloped data under different prefixes, so their positions matter.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUEnvelopData(IntPtr pData, IntPtr pEnvelopedData, int nTransportType, IntPtr pszSymmetricKey, 
        int bPutNotEncryptedData, IntPtr pDataEnvelopedData, IntPtr pDataEnvelopedDataLen, IntPtr pError);
    /// <summary>
    /// nTransportType sits third here but fourth in EUEnvelopData's shape. The parameter names and
    /// their positions differ between the two signatures.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUDevelopData(IntPtr pDataEnvelopedData, IntPtr pszSymmetricKey, int nTransportType, 
        IntPtr pData, IntPtr pDataLen, IntPtr pError);
    /// <summary>
    /// Void, taking one pointer by value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern void EUShowSenderInfo(IntPtr pSenderInfo);
    /// <summary>
    /// Void release routine; the caller keeps a now-stale address in its IntPtr.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern void EUFreeSenderInfo(IntPtr pSenderInfo);
    /// <summary>
    /// Certificate bytes go in as pointer plus int length, and the parsed result comes back through
    /// a pointer slot.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUParseCertificate(IntPtr pCertificate, int nCertificateLength, IntPtr ppCertificateInfo);
    /// <summary>
    /// Key bytes as pointer plus int length, then a password pointer. A password copied into
    /// unmanaged memory stays there until the caller wipes and frees it.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUReadPrivateKeyBinary(IntPtr pPrivateKeyData, 
        int nPrivateKeyDataLength, IntPtr pszPassword, IntPtr pCertificates);
    /// <summary>
    /// The file-based counterpart of EUReadPrivateKeyBinary: the name replaces the bytes and their
    /// length.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUReadPrivateKeyFile(IntPtr pszFileName, IntPtr pszPassword,
        IntPtr pCertificates);
    /// <summary>
    /// Void release for a session pointer held by the caller.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern void EUSessionDestroy(IntPtr pSession);
    /// <summary>
    /// nFlags by value, one string pointer and two pointer-to-pointer slots. The session and client
    /// info arrive through caller-provided IntPtr.Size slots.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUClientSessionCreateStep1(int nFlags, IntPtr pszPeerName, 
        IntPtr ppSession, IntPtr ppClientInfo );
    /// <summary>
    /// Client info is pointer plus int length. The session and server info come back through two
    /// pointer slots.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUServerSessionCreateStep1(int nFlags, IntPtr pClientInfo,
        int nClientInfoLength, IntPtr pszPeerName, IntPtr ppSession, IntPtr ppServerInfo);
    /// <summary>
    /// The session pointer is passed by value, so the caller passes the IntPtr it read from step 1,
    /// not the slot that held it.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUClientSessionCreateStep2(IntPtr pSession, IntPtr pServerInfo,
        int nServerInfoLength, IntPtr ppServerName, IntPtr ppClientInfo);
    /// <summary>
    /// Takes the session pointer and the client info with its length; only the status returns.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUServerSessionCreateStep2(IntPtr pSession, IntPtr pClientInfo, int nClientInfoLength);
    /// <summary>
    /// The int result is the answer, and the session pointer passes by value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUSessionIsInitialized(IntPtr pSession);
    /// <summary>
    /// Two addresses after the session: a buffer and a length slot named with a dw prefix, read
    /// back as 4 bytes.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUSessionSave(IntPtr pSession, IntPtr pSessionData, IntPtr pdwSessionDataLength);
    /// <summary>
    /// The peer name is a pointer, nFlags an int, and the session arrives through a pointer slot.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUSessionLoad(IntPtr pszPeerName, int nFlags, IntPtr ppSession);
    /// <summary>
    /// One session pointer in and an int status out.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUSessionCheckCertificates(IntPtr pSession);
    /// <summary>
    /// Data is pointer plus int length. The encrypted result arrives through a pointer slot, and
    /// its length through an address named with a dw prefix.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUSessionEncrypt(IntPtr pSession, IntPtr pData,  
        int nDataLength, IntPtr ppEncryptedData, IntPtr pdwEncryptedDataLength);
    /// <summary>
    /// Session, chunk and length only; no output parameter.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUSessionEncryptContinue(IntPtr pSession, IntPtr pData, int nDataLength);
    /// <summary>
    /// Mirrors EUSessionEncrypt with decrypted output slots.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUSessionDecrypt(IntPtr pSession, IntPtr pData, int nDataLength,
        IntPtr ppDecryptedData, IntPtr pdwDecryptedDataLength);
    /// <summary>
    /// Mirrors EUSessionEncryptContinue.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUSessionDecryptContinue(IntPtr pSession, IntPtr pData, int nDataLength);
    /// <summary>
    /// Checks a memory buffer given as pointer plus int length; the int result is the answer.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUIsSignedData(IntPtr pData, int nDataLength);
    /// <summary>
    /// Same shape as EUIsSignedData.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUIsEnvelopedData(IntPtr pData, int nDataLength);
    /// <summary>
    /// Session pointer in and a pointer slot for certificate information out.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUSessionGetPeerCertificateInfo(IntPtr pSession, IntPtr ppCertificateInfo);
    /// <summary>
    /// bForAllUsers is an int flag by value; the certificate information stays a pointer.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUSaveCertificate(IntPtr pCertInfo, int bForAllUsers);
    /// <summary>
    /// One int flag by value; only a status returns.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EURefreshFileStore(int bRefreshImmediately);
    /// <summary>
    /// One address for a mode value, read back as a 32-bit int.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUGetModeSettings(IntPtr pnMode);
    /// <summary>
    /// The setter passes the mode by value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUSetModeSettings(int nMode);
    /// <summary>
    /// The certificate goes in as a bare pointer with no length beside it; the flag is an int by
    /// value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCheckCertificate(IntPtr pCertificate, int bHourlyCheck);
    /// <summary>
    /// Two file-name pointers, a transport type by value, a key-name pointer and an error address.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUEnvelopFile(IntPtr pszFileName, IntPtr pszEnvelopedDataFileName, int nTransportType, 
        IntPtr pszSymmetricKey, IntPtr pError);
    /// <summary>
    /// Two file-name pointers and an error address, with no transport type unlike EUEnvelopFile.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUDevelopFile(IntPtr pszEnvelopedDataFileName, 
        IntPtr pszFileName, IntPtr pError);
    /// <summary>
    /// File-name pointer in; the int result is the answer.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUIsSignedFile(IntPtr pszFileName);
    /// <summary>
    /// Same shape as EUIsSignedFile.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUIsEnvelopedFile(IntPtr pszFileName);
    /// <summary>
    /// The last argument, pSearchLDAP, is IntPtr although EUGetCertificatesCount takes its search
    /// flag as an int. The two calls pass that flag in different forms.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUGetCertificate(IntPtr pszIssuer, IntPtr pszSerial, 
        IntPtr pCertificate, IntPtr pCertificateLength, IntPtr pSearchLDAP);
    /// <summary>
    /// Three pointers: owner information, certificate buffer and length slot.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUGetOwnCertificate(IntPtr pOwnInfo, 
        IntPtr pCertificate, IntPtr pCertificateLength);
    /// <summary>
    /// Type by value and a pointer slot out.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUEnumOwnCertificates(int nCertificateType, IntPtr ppCertificate);
    /// <summary>
    /// Same arguments as EUGetCertificateInfo; only the entry point differs.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUGetCertificateInfoEx(IntPtr pszIssuer, IntPtr pszSerial,
        IntPtr ppCertificate);
    /// <summary>
    /// Void release matching the Ex naming.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern void EUFreeCertificateInfoEx(IntPtr pCertificate);
    /// <summary>
    /// A single pointer slot out.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUGetReceiversCertificates(IntPtr ppReceivers);
    /// <summary>
    /// Void release taking one pointer by value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern void EUFreeReceiversCertificates(IntPtr pCertificates);
    /// <summary>
    /// After the owner and media pointers, sixteen string pointers follow in fixed positions, from
    /// pszSubjCN to pszNATCode. All share type IntPtr, so the compiler cannot catch two swapped
    /// fields. Each non-zero pointer is its own unmanaged allocation to free after the call, and
    /// IntPtr.Zero is the natural way to pass nothing.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUGeneratePrivateKeyEx(
        IntPtr pOwnInfo,
        int bGenerateNewKey, int nNewKeyLength, int bUseExisting, int bCreateProtectedFile,
        IntPtr pKeyMedia,
        int nCAServerID, int nSubjectType,
        IntPtr pszSubjCN,
        IntPtr pszSubjOrg,
        IntPtr pszSubjOrgUnit,
        IntPtr pszSubjTitle,
        IntPtr pszSubjState,
        IntPtr pszSubjLocality,
        IntPtr pszSubjFullName,
        IntPtr pszSubjAddress,
        IntPtr pszSubjPhone,
        IntPtr pszSubjEMail,
        IntPtr pszSubjDNS,
        IntPtr pszSubjEDRPOUCode, 
        IntPtr pszSubjDRFOCode,
        IntPtr pszSubjNBUCode,
        IntPtr pszPublicKeyHash,
        IntPtr pszNATCode
    );
    /// <summary>
    /// Old and new passwords both travel as unmanaged strings that the caller allocates and then
    /// wipes or frees.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUChangePrivateKeyPassword(IntPtr pszOldPassword, 
        IntPtr pszNewPassword);
    /// <summary>
    /// bIsCreateProtectedFile goes by value, while the media info, both passwords and both copy
    /// targets are pointers.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUChangeSoftwarePrivateKeyPassword(IntPtr pKeyMediaInfo, int bIsCreateProtectedFile, 
        IntPtr pszOldPassword, IntPtr pszNewPassword, IntPtr pszCopyFileName, IntPtr pszCopyDeviceInfo);
    /// <summary>
    /// Two string pointers, device and backup name, and a status.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUBackupPrivateKey(IntPtr pszDeviceInfo, IntPtr pszBackupFileName);
    /// <summary>
    /// One device string pointer.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUDestroyPrivateKey(IntPtr pszDeviceInfo);
    /// <summary>
    /// The first argument is a string pointer with an unexplained name. The result flag comes back
    /// through pbIsHardwareKeyMedia, an address.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUIsHardwareKeyMedia(IntPtr pszHRPBEX, IntPtr pbIsHardwareKeyMedia);
    /// <summary>
    /// bFileStore is typed IntPtr, so the flag travels as a pointer-sized value. The answer comes
    /// back through the second address.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUIsPrivateKeyExists(IntPtr bFileStore, IntPtr pbPrivateKeyExists);
    /// <summary>
    /// One password pointer; the unmanaged copy stays in memory until the caller releases it.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUSetKeyMediaPassword(IntPtr pszPassword);
    /// <summary>
    /// bGetLastCR is an int by value between owner info and a pointer slot.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUGetCRInfo(IntPtr pOwnInfo, int bGetLastCR, IntPtr ppCRInfo);
    /// <summary>
    /// Void release routine.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern void EUFreeCRInfo(IntPtr pCRInfo);
    /// <summary>
    /// Certificates as a bare pointer with no length, and an int flag by value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUSaveCertificates(IntPtr pCertificates, int bForAllUsers);
    /// <summary>
    /// Same arguments as EUSaveCertificates.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUIsCertificates(IntPtr pCertificates, int bForAllUsers);
    /// <summary>
    /// One path pointer; the int result answers.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUIsCertificatesFile(IntPtr pszFilePath);
    /// <summary>
    /// Certificate type and flag by value around a pointer.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUSaveCRL(int nCertificateType, IntPtr pCRLInfo, int bForAllUsers);
    /// <summary>
    /// Email as a string pointer, then a type and flag by value, then three output addresses.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUGetCertificateByEMail(IntPtr pszEMail, int nCertificateType, int bSearchLDAP, 
        IntPtr pOwnInfo, IntPtr pCertificate, IntPtr pnCertificateLength);
    /// <summary>
    /// Identical to EUGetCertificateByEMail with the first string being a code instead.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUGetCertificateByNBUCode(IntPtr pszNBUCode, int nCertificateType, int bSearchLDAP, 
        IntPtr pOwnInfo, IntPtr pCertificate, IntPtr pnCertificateLength);
    /// <summary>
    /// Two ints by value, bDetached and nInternal. The original-data length is an address,
    /// pnOriginalDataLength, not an int, so the caller passes memory holding it.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUAppendSign(IntPtr pSignInfo, int bDetached, 
        IntPtr pOriginalData, IntPtr pnOriginalDataLength, int nInternal,
        IntPtr pConstSignedData, IntPtr pSignedData, IntPtr pnSignedDataLength);
    /// <summary>
    /// nCreateDataType and nCreateData go by value and the rest are pointers. This form carries no
    /// signed-data length slot.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUAppendSignInternal(int nCreateDataType, 
        IntPtr pSignInfo, IntPtr pConstSignedData, int nCreateData,
        IntPtr pOriginalData, IntPtr pnOriginalDataLength, IntPtr pSignedData);
    /// <summary>
    /// nIndex selects among several signatures and is a signed int, so -1 reaches the library
    /// unchanged. The data length comes back through pnDataLength.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUVerifyDataSpecific(IntPtr pSignedData, int nSignedDataLength,
        int nIndex, IntPtr pSignInfo, IntPtr pData, int nInternal, IntPtr pnDataLength);
    /// <summary>
    /// Both the signed-data length and the data length are addresses here, unlike
    /// EUVerifyDataSpecific, which takes nSignedDataLength by value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUVerifyDataInternalSpecific(int nCreateDataType, 
        IntPtr pSignedData, IntPtr pnSignedDataLength, int nIndex, IntPtr pSignInfo, IntPtr ppData,
        IntPtr ppDataLength);
    /// <summary>
    /// Takes three arguments with nCreateData by value; no length accompanies either pointer.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUAppendSignBegin(
        IntPtr pSignInfo, IntPtr pConstSignedData, int nCreateData
    );
    /// <summary>
    /// The trailing flag is named bInternel and is passed by value as an int.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUVerifyDataSpecificBegin(
         int nCreateDataType, 
         IntPtr pSignedData, IntPtr pSignInfo, int bInternel
    );
    /// <summary>
    /// Two file-name pointers, a pointer named for constant signed data, and a flag by value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUAppendSignFile(
        IntPtr pszOriginalDataFileName, IntPtr pszSignedDataFileName, IntPtr pConstSignedData, int nCreateData
    );
    /// <summary>
    /// Type by value, then two file names and a sign-info pointer.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUVerifyFileSpecific(
        int nCreateDataType, IntPtr pszSignedDataFileName, IntPtr pszFileName, IntPtr pSignInfo
    );
    /// <summary>
    /// nCreateHash and nHashValueLen go by value. The hash ID follows the hash value here, the
    /// reverse of EUSignHash.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUAppendSignHash(
        IntPtr pHashInfo, IntPtr pConstSignedHash, int nCreateHash, 
        IntPtr pHashValue, IntPtr pHashID, int nHashValueLen, IntPtr pSignedHash, IntPtr pnSignedHashLength,
        IntPtr pnError);
    /// <summary>
    /// nIndex, nInternal and nFlags are ints by value. The signed-hash and hash-value lengths are
    /// both addresses.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUVerifyHashSpecific(
        IntPtr pSignedHash, IntPtr pnSignedHashLength, int nIndex, int nInternal, 
        IntPtr pHashValue, IntPtr pnHashValueLen, int nFlags,
        IntPtr pHashSignInfo);
    /// <summary>
    /// nInternal by value and the count through an address, read with Marshal.ReadInt32.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUGetSignsCount(IntPtr pData, IntPtr pSignedData, int nInternal, IntPtr pnSignsCount);
    /// <summary>
    /// nIndex comes first. Hash algorithm, time and signer each come back through separate
    /// caller-provided addresses.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUGetSignerInfo(int nIndex, IntPtr pSignedData, IntPtr pData, int nInternal, 
        IntPtr pnHashAlgo, IntPtr pSignTime, IntPtr pSignerInfo);
    /// <summary>
    /// File counterpart of EUGetSignsCount.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUGetFileSignsCount(IntPtr pszSignedDataFileName, 
        IntPtr pnSignsCount);
    /// <summary>
    /// File counterpart of EUGetSignerInfo without the data and flag arguments.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUGetFileSignerInfo(int nIndex, IntPtr pszSignedDataFileName,
        IntPtr pnHashAlgo, IntPtr pSignTime, IntPtr pSignerInfo);
    /// <summary>
    /// The int length comes after pOwnInfo rather than after the data pointer, and pnIndex is an
    /// address for the result.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUIsAlreadySigned(IntPtr pSignedData, IntPtr pOwnInfo,
        int nSignedDataLength, IntPtr pnIndex);
    /// <summary>
    /// Two pointers, with no length for the signed data.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUIsFileAlreadySigned(IntPtr pszSignedData, 
        IntPtr pOwnInfo);
    /// <summary>
    /// Adds nFlags and an inner-parameters pointer to EUHashData's shape.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUHashDataWithParams(IntPtr pData, int nDataLength, IntPtr pHashID,
        int nFlags, IntPtr pInnerHashParameters, IntPtr pHashValue, IntPtr pHashValueLen);
    /// <summary>
    /// Hash ID pointer and flags only.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUHashDataBeginWithParams(IntPtr pHashID, int nFlags);
    /// <summary>
    /// nFlags sits second here, before the hash ID, unlike EUHashDataWithParams, where it follows.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUHashFileWithParams(IntPtr pszFileName, int nFlags,
        IntPtr pHashID, IntPtr pInnerHashParameters, IntPtr pHashValue, IntPtr pHashValueLen);
    /// <summary>
    /// The first argument is hCtx, an opaque IntPtr passed by value, so the caller keeps it valid
    /// across the sequence.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUHashDataBeginWithParamsCtx(IntPtr hCtx, int nFlags, IntPtr pHashID);
    /// <summary>
    /// The context-scoped counterpart of EUHashDataContinue.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUHashDataContinueCtx(IntPtr hCtx, IntPtr pData, int nDataLength);
    /// <summary>
    /// Despite the Ctx suffix, no hCtx parameter appears; the first argument is pHashID.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUHashDataEndCtx(IntPtr pHashID, IntPtr pHashValue, 
        IntPtr pHashValueLen, IntPtr pInnerHashParameters);
    /// <summary>
    /// Same argument list as EUEnvelopData; only the entry point differs.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUEnvelopDataEx(IntPtr pData, IntPtr pEnvelopedData, int nTransportType, IntPtr pszSymmetricKey, 
        int bPutNotEncryptedData, IntPtr pDataEnvelopedData, IntPtr pDataEnvelopedDataLen, IntPtr pError);
    /// <summary>
    /// EUEnvelopFile's argument list under another entry point.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUEnvelopFileEx(IntPtr pszFileName, IntPtr pszEnvelopedDataFileName, 
        int nTransportType, IntPtr pszSymmetricKey, IntPtr pError);
    /// <summary>
    /// Three ints by value: transport type, bPutNotEncryptedData and bZeroRecipientKey. Recipients
    /// are a bare pointer with no count beside them.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUEnvelopDataToRecipients(int nTransportType, IntPtr pData, 
        IntPtr pRecipients, int bPutNotEncryptedData, IntPtr pSignInfo, int bZeroRecipientKey,
        IntPtr pDataEnvelopedData, IntPtr pDataEnvelopedDataLen, IntPtr pError);
    /// <summary>
    /// File counterpart of EUEnvelopDataToRecipients without the key flag or output slots.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUEnvelopFileToRecipients(int nTransportType, IntPtr pszFileName, 
        IntPtr pRecipients, int bPutNotEncryptedData, IntPtr pSignInfo, IntPtr pError);
    /// <summary>
    /// Inserts bCalcDPK after the transport type; everything else follows EUEnvelopDataEx.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUEnvelopDataExWithDynamicKey(
        IntPtr pData, IntPtr pEnvelopedData, int nTransportType, int bCalcDPK, 
        IntPtr pszSymmetricKey, int bPutNotEncryptedData, 
        IntPtr pDataEnvelopedData, IntPtr pDataEnvelopedDataLen, IntPtr pError);
    /// <summary>
    /// File counterpart with bCalcDPK by value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUEnvelopFileExWithDynamicKey(
        IntPtr pszFileName, IntPtr pszEnvelopedDataFileName, int nTransportType, int bCalcDPK, 
        IntPtr pszSymmetricKey, IntPtr pError);
    /// <summary>
    /// The last argument here is pRecipientsStatuses instead of an error slot.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUEnvelopDataToRecipientsWithDynamicKey(int nTransportType, 
        IntPtr pData, IntPtr pRecipients, int bPutNotEncryptedData, int bCalcDPK, 
        IntPtr pSignInfo, int bZeroRecipientKey, IntPtr pDataEnvelopedData, IntPtr pDataEnvelopedDataLen, IntPtr pRecipientsStatuses);
    /// <summary>
    /// File counterpart, also ending with pRecipientsStatuses.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUEnvelopFileToRecipientsWithDynamicKey(int nTransportType, 
        IntPtr pszFileName, IntPtr pRecipients, int bPutNotEncryptedData, int bCalcDPK, 
        IntPtr pSignInfo, IntPtr pRecipientsStatuses);
    /// <summary>
    /// bDetached by value; the original-data length is an address.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCreateEmptySign(IntPtr pSignInfo, int bDetached, 
        IntPtr pOriginalData, IntPtr pnOriginalDataLength, IntPtr pSignedData);
    /// <summary>
    /// The int certificate length sits third, after pSignTime, not next to pCertificate. Positional
    /// order must be kept exactly.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCreateSigner(IntPtr pCertificate, IntPtr pSignTime,
        int nCertificateLength, IntPtr pSignInfo, IntPtr pSigner, IntPtr pnSignerLength);
    /// <summary>
    /// nOriginalDataLength comes after pConstSignedData, and nCertificateLength follows
    /// pCertificate. bSigningTimeOnly is an int flag between the sign info and signer pointers.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUAppendSigner(IntPtr pOriginalData, IntPtr pConstSignedData, 
        int nOriginalDataLength, IntPtr pCertificate, int nCertificateLength,
        IntPtr pSignTime, IntPtr pSignInfo, int bSigningTimeOnly, IntPtr pSigner, IntPtr pSignedData, IntPtr pnSignedDataLength);
    /// <summary>
    /// The name is a pointer and the value is pointer plus int length, so a 4-byte int value is
    /// passed as a 4-byte buffer with nValueLength set to 4.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUSetRuntimeParameter(IntPtr pszName, IntPtr pValue, int nValueLength);
    /// <summary>
    /// Adds bStoreRecipientCertificates by value after bPutNotEncryptedData, compared with
    /// EUEnvelopDataToRecipients.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUEnvelopDataToRecipientsEx(int nTransportType, 
        IntPtr pData, IntPtr pRecipients, int bPutNotEncryptedData, int bStoreRecipientCertificates, IntPtr pSignInfo,
        int bZeroRecipientKey, IntPtr pDataEnvelopedData, IntPtr pDataEnvelopedDataLen, IntPtr pError);
    /// <summary>
    /// File counterpart with bStoreRecipientCertificates.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUEnvelopFileToRecipientsEx(int nTransportType, IntPtr pszFileName, 
        IntPtr pRecipients, int bPutNotEncryptedData, int bStoreRecipientCertificates, IntPtr pSignInfo, IntPtr pError);
    /// <summary>
    /// bCalcDPK, bZeroRecipientKey and nFlags go by value. The recipients are identified through a
    /// string pointer, not a recipients pointer.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUEnvelopDataToRecipientsWithOCode(
        IntPtr pData, int bCalcDPK, int bZeroRecipientKey,
        IntPtr pszOCode, int nFlags,
        IntPtr pDataEnvelopedData, IntPtr pDataEnvelopedDataLen, IntPtr pRecipientsStatuses
    );
    /// <summary>
    /// hCtx by value plus chunk and length; the signature keeps separate contexts apart.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUSignDataContinueCtx(
        IntPtr hCtx, IntPtr pData, int nDataLength
    );
    /// <summary>
    /// nCreateDataType by value, with data, data length and signed-data slots as pointers.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUSignDataEndCtx(
        IntPtr hCtx, int nCreateDataType,
        IntPtr pData, IntPtr pDataLength, IntPtr pSignedData
    );
    /// <summary>
    /// nCreateDataType sits between two pointers, and the error comes back through an address.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUVerifyDataBeginCtx(
        IntPtr hCtx,
        IntPtr pSignedData, int nCreateDataType, IntPtr pError
    );
    /// <summary>
    /// Chunk and length under hCtx.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUVerifyDataContinueCtx(
        IntPtr hCtx,
        IntPtr pData, int nDataLength
    );
    /// <summary>
    /// hCtx and one pointer named for message information.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUVerifyDataEndCtx(
        IntPtr hCtx,
        IntPtr pMessageInfo
    );
    /// <summary>
    /// Void; takes only the context handle.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern void EUResetOperationCtx(
        IntPtr hCtx
    );
    /// <summary>
    /// Three int flags by value: bSignAsTextData, bHashOnly and the int length. Options, signature
    /// and length slot are pointers.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUSignDataRSA(
            IntPtr pBinaryData, int nBinaryDataLength, int bSignAsTextData, int bHashOnly,
            IntPtr pOptions, IntPtr pSignature, IntPtr pnSignatureLength
        );
    /// <summary>
    /// Chunk-plus-length with no handle.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUSignDataRSAContinue(
            IntPtr pBinaryData, int nBinaryDataLength
        );
    /// <summary>
    /// bHashOnly repeats here by value, so the caller passes it again at the end of the sequence.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUSignDataRSAEnd(
            int bHashOnly,
            IntPtr pOptions, IntPtr pSignature, IntPtr pnSignatureLength
        );
    /// <summary>
    /// File name, options and bHashOnly; no output slots.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUSignFileRSA(
            IntPtr pszFileName, IntPtr pOptions, int bHashOnly
        );
    /// <summary>
    /// hCtx variant of EUSignDataRSAContinue.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUSignDataRSAContinueCtx(
            IntPtr hCtx, IntPtr pData, int nDataLength
        );
    /// <summary>
    /// hCtx variant of EUSignDataRSAEnd with the same argument order after the handle.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUSignDataRSAEndCtx(
            IntPtr hCtx, int bHashOnly, 
            IntPtr pOptions, IntPtr pSignature, IntPtr pnSignatureLength
        );
    /// <summary>
    /// Three pointers; the key ID and owner info are named as strings.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUGetKeyInfo(
            IntPtr pPublicKeyInfo, IntPtr pszKeyID, IntPtr pszOwnerInfo
        );
    /// <summary>
    /// The public-key slot comes last here, but first in EUGetKeyInfo.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUGetKeyInfoBinary(
            IntPtr pBinaryData, int nBinaryDataLength, IntPtr pszKeyID, 
            IntPtr pszOwnerInfo, IntPtr pPublicKeyInfo
        );
    /// <summary>
    /// File counterpart; order matches EUGetKeyInfoBinary after the name.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUGetKeyInfoFile(IntPtr pszFileName, 
        IntPtr pszKeyID, IntPtr pszOwnerInfo, IntPtr pPublicKeyInfo
        );
    /// <summary>
    /// bSearchADSPOnly by value. Issuers and serials come back through two pointer slots whose
    /// element count arrives through pnCertificatesCount.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUGetCertificatesByKeyInfo(
            IntPtr pPublicKeyInfo, int bSearchADSPOnly, 
            IntPtr ppCertIssuers, IntPtr ppCertSerials, IntPtr pnCertificatesCount, IntPtr pnError
        );
    /// <summary>
    /// bPartial and nTransportType are ints by value; the other six arguments are pointers.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUEnvelopAppendData(
        IntPtr pData, int bPartial, IntPtr pEnvelopedData, IntPtr pConstSignedData, 
        int nTransportType, IntPtr pszSymmetricKey, IntPtr pSignInfo, IntPtr pError);
    /// <summary>
    /// Two names and an error address.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUEnvelopAppendFile(
        IntPtr pszFileName, IntPtr pszEnvelopedDataFileName, IntPtr pError);
    /// <summary>
    /// nRecipientsInfoCount is an int by value. nTransportType moves ahead of pConstSignedData
    /// compared with EUEnvelopAppendData.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUEnvelopAppendDataEx(
        IntPtr pData, int bPartial, IntPtr pEnvelopedData, int nTransportType, 
        IntPtr pConstSignedData, IntPtr pszSymmetricKey, int nRecipientsInfoCount,
        IntPtr pSignInfo, IntPtr pEnvelopedDataLen, IntPtr pError);
    /// <summary>
    /// File counterpart with transport type and key-name pointer.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUEnvelopAppendFileEx(
        IntPtr pszFileName, IntPtr pszEnvelopedDataFileName, 
        int nTransportType, IntPtr pszSymmetricKey, 
        IntPtr pError);
    /// <summary>
    /// nDataEnvelopedDataLen is the third argument and nTransportType the fifth, both by value.
    /// Counts and errors come back through addresses.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUDevelopDataEx(IntPtr pDataEnvelopedData, IntPtr pszSymmetricKey, 
        int nDataEnvelopedDataLen, IntPtr pData, int nTransportType, IntPtr pDataLen, 
        IntPtr pnRecipientsCount, IntPtr pError);
    /// <summary>
    /// Transport type by value, a recipient count through an address, and an error through an
    /// address.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUDevelopFileEx(IntPtr pszEnvelopedDataFileName, 
        IntPtr pszFileName, int nTransportType, IntPtr pnRecipientCount, IntPtr pError); 
    /// <summary>
    /// One address read back as an int.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUGetOCSPAccessInfoModeSettings(IntPtr pnOCSPAccessInfoModeSettings);
    /// <summary>
    /// Setter takes the value by value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUSetOCSPAccessInfoModeSettings(int nOCSPAccessInfoModeSettings);
    /// <summary>
    /// nIndex by value, then three string slots.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUEnumOCSPAccessInfoSettings(int nIndex, IntPtr pszIssuerCN, 
        IntPtr pszIssuerEDRPOUCode, IntPtr pszIssuerDRFOCode);
    /// <summary>
    /// Three string pointers, no index.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUGetOCSPAccessInfoSettings(IntPtr pszIssuerCN, 
        IntPtr pszIssuerEDRPOUCode, IntPtr pszIssuerDRFOCode);
    /// <summary>
    /// Same three pointers as the getter, supplied by the caller as inputs.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUSetOCSPAccessInfoSettings(IntPtr pszIssuerCN, 
        IntPtr pszIssuerEDRPOUCode, IntPtr pszIssuerDRFOCode);
    /// <summary>
    /// One string pointer.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUDeleteOCSPAccessInfoSettings(IntPtr pszIssuerCN);
    /// <summary>
    /// dwSigningTime and dwOCSPResponseSize are typed IntPtr, so each is pointer-sized: 4 bytes in
    /// a 32-bit process and 8 in a 64-bit one.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCheckCertificateByIssuerAndSerialEx(
        IntPtr pszIssuer, IntPtr pszSerial, IntPtr dwSigningTime, 
        IntPtr pOCSPResponse, IntPtr dwOCSPResponseSize, IntPtr pNoCheckedReason);
    /// <summary>
    /// Same argument list as EUParseCertificate.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUParseCertificateEx(
        IntPtr pCertificate, int nCertificateLength, IntPtr ppCertificateInfo);
    /// <summary>
    /// bCalcDPK by value among six pointers. The two pp-named arguments are slots for pointers the
    /// caller reads with Marshal.ReadIntPtr.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUClientDynamicKeySessionCreate(int nFlags, 
        IntPtr pSession, IntPtr pszPeerName, IntPtr pPublicKeyInfo, 
        int bCalcDPK, IntPtr pszSymmetricKey, IntPtr ppSDPK, IntPtr ppClientInfo);
    /// <summary>
    /// The SDPK buffer is pointer plus int length, and the key name is a string pointer.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUServerDynamicKeySessionCreate(int nFlags, 
        IntPtr pSDPK, int nSDPKLength, IntPtr pszSymmetricKey);
    /// <summary>
    /// pEventHandler is a bare IntPtr, so a managed callback would have to be turned into a
    /// function pointer with Marshal.GetFunctionPointerForDelegate and the delegate kept alive
    /// while it may be called.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUDownloadFileViaHTTP(
        IntPtr pszFileURL, IntPtr pszFileName, IntPtr pEventHandler, IntPtr pData
    );
    /// <summary>
    /// Note the order: the length slot comes before the value buffer here.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUGetStorageParameter(
	    int nParameterID,
	    IntPtr pParameterValueLen,
	    IntPtr pParameterValue
    );
    /// <summary>
    /// The value pointer comes before the length, and nParameterValueLen is typed IntPtr, so the
    /// length travels pointer-sized.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUSetStorageParameter(
	    int nParameterID,
	    IntPtr pParameterValue,
	    IntPtr nParameterValueLen
    );
    /// <summary>
    /// bDetached by value between pointers; the error comes back through an address.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUIsOldFormatSign(
        IntPtr pSignedData, IntPtr pConstSignedData, int bDetached, IntPtr pError
    );
    /// <summary>
    /// File name and error address only.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUIsOldFormatSignFile(
        IntPtr pszSignedDataFileName, IntPtr pError
    );
    /// <summary>
    /// nEnvelopedDataLen sits third, after pData, and nTransportType fifth. Three pointer slots and
    /// an error follow.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUGetSenderInfo(
        IntPtr pEnvelopedData, IntPtr pData, int nEnvelopedDataLen, IntPtr pszSymmetricKey, int nTransportType,
        IntPtr ppSenderInfo, IntPtr ppCertificates, IntPtr ppRecipientInfo, IntPtr pError
    );
    /// <summary>
    /// File counterpart with the same output slots.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUGetFileSenderInfo(
        IntPtr pszEnvelopedDataFileName, IntPtr pszSymmetricKey, int nTransportType,
        IntPtr ppSenderInfo, IntPtr ppCertificates, IntPtr ppRecipientInfo, IntPtr pError
    );
    /// <summary>
    /// The running flag comes back through an address of 4 bytes.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUSCClientIsRunning(IntPtr pbIsRunning);
    /// <summary>
    /// No arguments; status only.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUSCClientStart();
    /// <summary>
    /// Void, so stopping reports nothing back.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern void EUSCClientStop();
    /// <summary>
    /// uLocalPort and uPeerPort are C# short, a signed 16-bit type. Ports up to 32767 pass as they
    /// are, but a port such as 50000 must be cast with unchecked((short)50000), giving -15536 with
    /// the same 16 bits.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUSCClientAddGate(
        IntPtr pszPeerAddress, 
        short uLocalPort,
        IntPtr pszPeerName, 
        short uPeerPort, 
        IntPtr pszSocketName, 
        IntPtr ppRedirector
    );     
    /// <summary>
    /// uPort is also a signed short, so the unchecked cast described for EUSCClientAddGate applies
    /// here for ports above 32767.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUSCClientRemoveGate(
        short uPort
    );
    /// <summary>
    /// One pointer slot for statistics.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUSCClientGetStatistic(IntPtr ppStatistic);
    /// <summary>
    /// Returns int, unlike the void EUFree* routines elsewhere, so this release reports a status.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUSCClientFreeStatistic(IntPtr pStatisticInfo);
    /// <summary>
    /// Takes phCtx, an address, rather than a handle. To get the handle, the caller supplies
    /// IntPtr.Size bytes and reads them with Marshal.ReadIntPtr, and that value is the hCtx passed
    /// by value to the context calls.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxCreate(IntPtr phCtx);
    /// <summary>
    /// Void; the caller's copy of hCtx still holds the released value afterwards.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern void EUCtxFree(IntPtr hCtx);
    /// <summary>
    /// Like EUSetRuntimeParameter, but scoped by hCtx.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxSetParameter(
        IntPtr hCtx, IntPtr pszName, IntPtr pValue, int nValueLength
    );
    /// <summary>
    /// Void, taking only the handle.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern void EUCtxFreePrivateKey(IntPtr hCtx);
    /// <summary>
    /// hCtx followed by three pointers.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxReadPrivateKey(
        IntPtr hCtx, IntPtr pKeyMediaInfo, IntPtr pDeviceInfo, IntPtr pCertificates
    );
    /// <summary>
    /// Key bytes as pointer plus int length, then password, certificates and owner-info pointers.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxReadPrivateKeyBinary(
        IntPtr hCtx, IntPtr pPrivateKeyData, int nPrivateKeyDataLength, 
        IntPtr pszPassword, IntPtr pCertificates, IntPtr pOwnInfo
    );
    /// <summary>
    /// File counterpart of EUCtxReadPrivateKeyBinary.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxReadPrivateKeyFile(
        IntPtr hCtx, IntPtr pszFileName, IntPtr pszPassword, IntPtr pCertificates, IntPtr pOwnInfo
    );
    /// <summary>
    /// nEnvelopedDataLen sits third, after pData; the count comes back through an address.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUGetRecipientsCount(IntPtr pEnvelopedData, IntPtr pData, int nEnvelopedDataLen, IntPtr pnRecipientsCount);
    /// <summary>
    /// File counterpart with a count address.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUGetFileRecipientsCount(IntPtr pszEnvelopedDataFileName, IntPtr pnRecipientsCount);
    /// <summary>
    /// nIndex and nEnvelopedDataLen are the two ints by value. Certificates, sender, recipient and
    /// error are addresses.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUGetRecipientInfo(
        int   nIndex,
        IntPtr pEnvelopedData,
        IntPtr pData,
        int   nEnvelopedDataLen,
        IntPtr pCertificates,
        IntPtr ppSenderInfo,
        IntPtr ppRecipientInfo,
        IntPtr pError
    );
    /// <summary>
    /// File counterpart of EUGetRecipientInfo.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUGetFileRecipientInfo(
        int   nIndex,
        IntPtr pszEnvelopedDataFileName,
        IntPtr pCertificates,
        IntPtr ppSenderInfo,
        IntPtr ppRecipientInfo,
        IntPtr pError
    );
    /// <summary>
    /// Void release scoped by hCtx, unlike EUFreeMemory.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern void EUCtxFreeMemory(
        IntPtr hCtx, IntPtr pMemBuff
    );
    /// <summary>
    /// Void; context-scoped release.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern void EUCtxFreeCertOwnerInfo(
        IntPtr hCtx, IntPtr pOwnInfo
    );
    /// <summary>
    /// Void; context-scoped release.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern void EUCtxFreeCertificateInfoEx(
        IntPtr hCtx, IntPtr pCertificateInfo
    );
    /// <summary>
    /// Void; context-scoped release.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern void EUCtxFreeSignInfo(
        IntPtr hCtx, IntPtr pSignInfo
    );
    /// <summary>
    /// Void; context-scoped release.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern void EUCtxFreeSenderInfo(
        IntPtr hCtx, IntPtr pSenderInfo
    );
    /// <summary>
    /// nCertType and nCertIndex go by value ahead of three pointers.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxGetOwnCertificate(
        IntPtr hCtx,
        int nCertType, int nCertIndex, IntPtr pOwnInfo, IntPtr pCertificate, 
        IntPtr pCertificateLength
    );
    /// <summary>
    /// nCertType by value, then owner info, certificates and length slot.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxEnumOwnCertificates(
        IntPtr hCtx, int nCertType, IntPtr pOwnInfo, IntPtr pCertificates, 
        IntPtr pCertificatesLength
    );
    /// <summary>
    /// The inner-parameters buffer is pointer plus int length, and the hash comes back through two
    /// addresses.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxHashData(
        IntPtr hCtx, int nFlags, IntPtr pData, int nDataLength,
        IntPtr pInnerHashParameters, int nInnerHashParametersLen,
        IntPtr pHashValue, IntPtr pHashValueLen
    );
    /// <summary>
    /// nInnerHashParametersLen comes before pInnerHashParameters here, the reverse of
    /// EUCtxHashData.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxHashFile(
        IntPtr hCtx, int nFlags, IntPtr pszFileName,
        int nInnerHashParametersLen, IntPtr pInnerHashParameters,
        IntPtr pHashValue, IntPtr pHashValueLen
    );
    /// <summary>
    /// Length before pointer again for the inner parameters.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxHashDataBegin(
        IntPtr hCtx, int nFlags, IntPtr pHashID, int nInnerHashParametersLen,
        IntPtr pInnerHashParameters
    );
    /// <summary>
    /// Chunk-plus-length under hCtx.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxHashDataContinue(
        IntPtr hCtx, IntPtr pData, int nDataLength
    );
    /// <summary>
    /// Two output addresses under hCtx.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxHashDataEnd(
        IntPtr hCtx, IntPtr pHashValue, IntPtr pHashValueLen
    );
    /// <summary>
    /// Returns int although it frees, so a status is available.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxFreeHash(
        IntPtr hCtx
    );
    /// <summary>
    /// nHashValueLen by value; the result and its length come back through addresses.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxSignHash(
        IntPtr hCtx, int nFlags, IntPtr pszOwnCertKeyID, 
        int nHashValueLen, IntPtr pHashSignInfo, IntPtr pnHashSignInfoLength
    );
    /// <summary>
    /// Adds bHashIDPresent by value after the hash length.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxSignHashValue(
        IntPtr hCtx, int nFlags, IntPtr pszOwnCertKeyID, 
        int nHashValueLen, int bHashIDPresent, IntPtr pHashSignInfo, IntPtr pnHashSignInfoLength
    );
    /// <summary>
    /// nDataToSignLength, bHashOnly and bAddCert go by value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxSignData(
        IntPtr hCtx, int nFlags, IntPtr pszOwnCertKeyID, 
        int nDataToSignLength, int bHashOnly, 
        int bAddCert, IntPtr pSignInfo, IntPtr pnSignInfoLength
    );
    /// <summary>
    /// bHashOnly and bAddCert by value; no length or output-length slot.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxSignFile(
        IntPtr hCtx, int nFlags, IntPtr pszOwnCertKeyID, 
        int bHashOnly, int bAddCert, IntPtr pSignInfo
    );
    /// <summary>
    /// nSignedDataLength by value and the index through pnIndex.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxIsAlreadySigned(
        IntPtr hCtx, int nFlags, IntPtr pSignedData, int nSignedDataLength,
        IntPtr pnIndex
    );
    /// <summary>
    /// nFlags by value and three pointers.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxIsFileAlreadySigned(
        IntPtr hCtx, int nFlags, IntPtr pszSignFileName, IntPtr pOwnCertInfo
    );
    /// <summary>
    /// nHashValueLen and bAddCert by value, interleaved with pointers.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxAppendSignHash(
        IntPtr hCtx, int nFlags, IntPtr pszOwnCertKeyID, IntPtr pOriginalHash,
        int nHashValueLen, int bAddCert, IntPtr pSignInfo, IntPtr pSignInfoLength
    );
    /// <summary>
    /// bHashPresent and bAddCert are flags by value. nHashValueLen comes before pOriginalHash here,
    /// unlike EUCtxAppendSignHash.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxAppendSignHashValue(
        IntPtr hCtx, int nFlags, IntPtr pszOwnCertKeyID, int nHashValueLen,
        IntPtr pOriginalHash, int bHashPresent, int bAddCert, IntPtr pSignInfo, IntPtr pSignInfoLength
    );
    /// <summary>
    /// nDataToSignLength by value, then the signed-data pointer and two flags.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxAppendSign(
        IntPtr hCtx, int nFlags, IntPtr pszOwnCertKeyID,
        int nDataToSignLength, 
        IntPtr pConstSignedData, int bHashOnly, int bAddCert, IntPtr pSignInfo, 
        IntPtr pSignInfoLength
    );
    /// <summary>
    /// bHashOnly by value between two pointers.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxAppendSignFile(
        IntPtr hCtx, int nFlags, IntPtr pszOwnCertKeyID, IntPtr pSignFileName, 
        int bHashOnly, IntPtr pSignInfo
    );
    /// <summary>
    /// bDetached and nOriginalDataLen by value; the signed data and its length come back through
    /// addresses.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxCreateEmptySign(
        IntPtr hCtx, int nFlags, IntPtr pszOwnCertKeyID, int bDetached, IntPtr pOriginalData, 
        int nOriginalDataLen, IntPtr pSignedData, IntPtr pnSignedDataLen
    );
    /// <summary>
    /// bDetached by value; the signer comes back through the last address.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxCreateSigner(
        IntPtr hCtx, int nFlags, IntPtr pszOwnCertKeyID, int bDetached, 
        IntPtr pSignedTime, IntPtr pSigner
    );
    /// <summary>
    /// Four ints by value: flags, original length, bDetached and bAddCert.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxAppendSigner(
        IntPtr hCtx, int nFlags, IntPtr pszOwnCertKeyID, int nOriginalDataLength, 
        IntPtr pConstSignedData, int bDetached, IntPtr pSigner, 
        int bAddCert, IntPtr pSignedData, IntPtr pnSignedDataLength
    );
    /// <summary>
    /// nInternal by value and the count through an address.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxGetSignsCount(
        IntPtr hCtx, IntPtr pData, int nInternal, IntPtr pnSignsCount
    );
    /// <summary>
    /// File counterpart.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxGetFileSignsCount(
        IntPtr hCtx, IntPtr pszSignedDataFileName, IntPtr pnSignsCount
    );
    /// <summary>
    /// nIndex and nInternal by value, with three output addresses.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxGetSignerInfo(
        IntPtr hCtx, int nIndex, IntPtr pData, int nInternal, IntPtr pnHashAlgo,
        IntPtr pSignTime, IntPtr pSignerInfo
    );
    /// <summary>
    /// File counterpart.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxGetFileSignerInfo(
        IntPtr hCtx, int nIndex, IntPtr pszSignedDataFileName, IntPtr pnHashAlgo, IntPtr pSignTime,
        IntPtr pSignerInfo
    );
    /// <summary>
    /// nHashValueLen by value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxVerifyHash(
        IntPtr hCtx, int nFlags, IntPtr pszOwnCertKeyID, int nHashValueLen, 
        IntPtr pSignInfo
    );
    /// <summary>
    /// The second argument is pSignInfo before nFlags, unlike most context calls.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxVerifyHashValue(
        IntPtr hCtx, IntPtr pSignInfo, int nFlags, int nIndex, 
        IntPtr pHash, int nHashLen, IntPtr pHashSignInfo
    );
    /// <summary>
    /// nSignedDataLength, nFlags and nInternal are ints by value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxVerifyData(
        IntPtr hCtx, IntPtr pSignedData, int nSignedDataLength, int nFlags, IntPtr pData, 
        int nInternal, IntPtr pSignInfo
    );
    /// <summary>
    /// nIndex by value and three pointers for outputs.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxVerifyDataInternal(
        IntPtr hCtx, int nFlags, IntPtr pSignedData, int nIndex, 
        IntPtr pnDataType, IntPtr pData, IntPtr pSignInfo
    );
    /// <summary>
    /// Two file-name pointers and a sign-info pointer.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxVerifyFile(
        IntPtr hCtx, int nFlags, IntPtr pszSignedDataFileName, IntPtr pszFileName,
        IntPtr pSignInfo
    );
    /// <summary>
    /// Five ints by value: flags, transport type, bCalcDPK, bZeroRecipientKey and
    /// bPutNotEncryptedData.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxEnvelopData(
        IntPtr hCtx, int nFlags, IntPtr pData, IntPtr pEnvelopedData, int nTransportType, 
        int bCalcDPK, int bZeroRecipientKey, IntPtr pszSymmetricKey, int bPutNotEncryptedData, 
        IntPtr pDataEnvelopedData, 
        IntPtr pDataEnvelopedDataLen
    );
    /// <summary>
    /// Same arguments as EUCtxEnvelopData under another entry point.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxEnvelopDataWithDynamicKey(
        IntPtr hCtx, int nFlags, IntPtr pData, IntPtr pEnvelopedData, int nTransportType, 
        int bCalcDPK, int bZeroRecipientKey, IntPtr pszSymmetricKey, int bPutNotEncryptedData, 
        IntPtr pDataEnvelopedData, 
        IntPtr pDataEnvelopedDataLen
    );
    /// <summary>
    /// Ends with pRecipients and has no output-length slot.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxEnvelopFile(
        IntPtr hCtx, int nFlags, IntPtr pszFileName, IntPtr pszEnvelopedDataFileName, 
        int nTransportType, int bCalcDPK, int bZeroRecipientKey, IntPtr pszSymmetricKey,
        IntPtr pRecipients
    );
    /// <summary>
    /// nEnvelopedDataLen and nTransportType by value among pointers.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxGetSenderInfo(
        IntPtr hCtx, IntPtr pEnvelopedData, int nEnvelopedDataLen, IntPtr pszSymmetricKey,
        int nTransportType, IntPtr ppSenderInfo, IntPtr ppCertificates,
        IntPtr ppRecipientInfo, IntPtr pError
    );
    /// <summary>
    /// File counterpart.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxGetFileSenderInfo(
        IntPtr hCtx, IntPtr pszEnvelopedDataFileName, IntPtr pszSymmetricKey, int nTransportType,
        IntPtr ppSenderInfo, IntPtr ppCertificates, IntPtr ppRecipientInfo, IntPtr pError
    );
    /// <summary>
    /// Length by value and the count through an address.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxGetRecipientsCount(
        IntPtr hCtx, IntPtr pEnvelopedData, int nEnvelopedDataLen, IntPtr pnRecipientsCount
    );
    /// <summary>
    /// File counterpart.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxGetFileRecipientsCount(
        IntPtr hCtx, IntPtr pszEnvelopedDataFileName, IntPtr pnRecipientsCount
    );
    /// <summary>
    /// nIndex and nEnvelopedDataLen by value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxGetRecipientInfo(
        IntPtr hCtx, int nIndex, IntPtr pEnvelopedData, int nEnvelopedDataLen,
        IntPtr pCertificates, IntPtr ppSenderInfo, IntPtr ppRecipientInfo, IntPtr pError);
    /// <summary>
    /// File counterpart.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxGetFileRecipientInfo(
        IntPtr hCtx, int nIndex, IntPtr pszEnvelopedDataFileName, IntPtr pCertificates,
        IntPtr ppSenderInfo, IntPtr ppRecipientInfo, IntPtr pError);
    /// <summary>
    /// nDataEnvelopedDataLen and nTransportType by value. Count, index and error come back through
    /// addresses.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxDevelopData(
        IntPtr hCtx, IntPtr pDataEnvelopedData, IntPtr pData, int nDataEnvelopedDataLen, 
        IntPtr pszSymmetricKey, int nTransportType, IntPtr pnRecipientsCount, 
        IntPtr pnRecipientIndex, IntPtr pError
    );
    /// <summary>
    /// nTransportType comes before pszSymmetricKey here, the reverse of EUCtxDevelopData.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxDevelopFile(
        IntPtr hCtx, IntPtr pszEnvelopedDataFileName, IntPtr pszFileName, 
        int nTransportType, IntPtr pszSymmetricKey, IntPtr pError
    );
    /// <summary>
    /// bPartial, nTransportType and nRecipientsInfoCount by value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxEnvelopAppendData(
        IntPtr hCtx, IntPtr pData, int bPartial, IntPtr pEnvelopedData, 
        int nTransportType, IntPtr pszSymmetricKey, int nRecipientsInfoCount,
        IntPtr pSignInfo, IntPtr pError
    );
    /// <summary>
    /// File counterpart with transport type by value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxEnvelopAppendFile(
        IntPtr hCtx, IntPtr pszFileName, IntPtr pszEnvelopedDataFileName, int nTransportType,
        IntPtr pszSymmetricKey, IntPtr pError
    );
    /// <summary>
    /// bInternal by value and two output slots.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxGetDataFromSignedData(
        IntPtr hCtx, IntPtr pSignedData, int bInternal, IntPtr ppData, IntPtr ppDataLength
    );
    /// <summary>
    /// Two file-name pointers.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxGetDataFromSignedFile(
        IntPtr hCtx, IntPtr pszSignedDataFileName, IntPtr pszDataFileName
    );
    /// <summary>
    /// bIsUser is an int by value before the path pointer.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUSetSettingsRegPath(int bIsUser, IntPtr pszEUSignCPRegPath);
    /// <summary>
    /// bInternal by value; availability comes back through an address.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxIsDataInSignedDataAvailable(
        IntPtr hCtx, IntPtr pSignedData, int bInternal, IntPtr pbDataAvailable
    );
    /// <summary>
    /// File counterpart.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxIsDataInSignedFileAvailable(
        IntPtr hCtx, IntPtr pszSignedDataFileName, IntPtr pbDataAvailable
    );
    /// <summary>
    /// nCertificateType and nCertSource by value; four string pointers and one slot.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUGetCertificatesFromLDAPByEDRPOUCode(
        IntPtr pszEDRPOUCode, int nCertificateType, int nCertSource, IntPtr pszserverName,  
        IntPtr pszUser, IntPtr pszSecretWord, IntPtr ppCertificates);
    /// <summary>
    /// pPutNotProtectedData is typed IntPtr, so this flag travels as a pointer-sized value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUProtectDataByPassword(
        IntPtr pData, int nDataLen, IntPtr pszPassword, 
        IntPtr pPutNotProtectedData, IntPtr pProtectedData, IntPtr pProtectedDataLen);
    /// <summary>
    /// nProtectedDataLen by value sits third, after the password pointer.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUUnprotectDataByPassword(
        IntPtr pProtectedData, IntPtr pszPassword, int nProtectedDataLen, 
        IntPtr pData, IntPtr pDataLen, IntPtr pbIsProtected);
    /// <summary>
    /// Returns int although it releases.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUFreeTimeInfo(
        IntPtr pTimeAssertAttrib
    );
    /// <summary>
    /// nIndex and nInternal by value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUGetSignTimeInfo(
        int nIndex, IntPtr pSignedData, IntPtr pData, int nInternal, IntPtr ppTimeInfo
    ); 
    /// <summary>
    /// File counterpart.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUGetFileSignTimeInfo(
        int nIndex, IntPtr pszSignedDataFileName, IntPtr ppTimeInfo
    );
    /// <summary>
    /// bCheckTimeStamp, bExternalStampFlag, nDataLen and nDataFormat are ints by value mixed among
    /// pointers.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUVerifyHashOnTimeEx(IntPtr pHashID, IntPtr pHashValue,
        int nHashValueLen, int bCheckTimeStamp, IntPtr pSignedHash,
        IntPtr pnSignedHashLength, int bExternalStampFlag, IntPtr pData,
        int nDataLen, int nDataFormat, IntPtr ppHashSignInfo);
    /// <summary>
    /// The data length is an address, pDataLength, while nExternalDataLen is by value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUVerifyDataOnTimeEx(IntPtr pSignedData, 
        int nSignedDataLength, int bCheckTimeStamp, IntPtr pData, IntPtr pDataLength, 
        int bExternalStampFlag, IntPtr pExternalData, int nExternalDataLen, int nDataFormat, IntPtr ppSignInfo);
    /// <summary>
    /// nExternalDataLen comes before pExternalData here, the reverse of EUVerifyDataOnTimeEx.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUVerifyDataInternalOnTimeEx(int nCreateDataType, 
        IntPtr pSignedData, IntPtr pnSignedDataLength,
        int bCheckTimeStamp, IntPtr pnDataType, int bExternalStampFlag, int nExternalDataLen,
        IntPtr pExternalData, IntPtr pData, IntPtr pSignInfo);
    /// <summary>
    /// pCheckTime is a pointer; nExternalDataLen is by value with no data pointer.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUVerifyDataOnTimeBeginEx(
        int nCreateDataType, IntPtr pSignedData, IntPtr pError,
        int bCheckTimeStamp, IntPtr pCheckTime,
        int bExternalStampFlag, int nExternalDataLen);
    /// <summary>
    /// nExternalData is typed IntPtr and follows nExternalDataLen.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUVerifyFileOnTimeEx(
        int nCreateDataType, IntPtr pszSignedDataFileName, IntPtr pszFileName, IntPtr pSignInfo,
        int bExternalStampFlag, int nExternalDataLen, IntPtr nExternalData);  
    /// <summary>
    /// nType by value; the presence flag and three data pointers are addresses.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxEnumPrivateKeyInfo(
        IntPtr hCtx, int nType, IntPtr pbIsPrivateKeyInfoPresent, IntPtr pOwnInfo, 
        IntPtr pKeyMediaInfo, IntPtr pDeviceInfo
    );   
    /// <summary>
    /// The container comes back through a pointer slot and a length address.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxExportPrivateKeyContainer(
        IntPtr hCtx, IntPtr pKeyMediaInfo, IntPtr pDeviceInfo, IntPtr ppContainer, IntPtr pnContainerLen
    );
    /// <summary>
    /// bLegacyEncMode and nIterations are ints by value, and two outputs have separate length
    /// addresses.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxExportPrivateKeyPFXContainer(
        IntPtr hCtx, IntPtr pszContPassword, 
        int bLegacyEncMode, int nIterations, IntPtr pPFXContainer, IntPtr pnPFXContainerLen, IntPtr pPFXContainerPass, IntPtr pnPFXContainerPassLen
    );
    /// <summary>
    /// File variant without output slots.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxExportPrivateKeyContainerFile(
        IntPtr hCtx, IntPtr pszContFileName, IntPtr pKeyMediaInfo, 
        IntPtr pDeviceInfo
    );
    /// <summary>
    /// bLegacyEncMode and nIterations by value; the password output has its own length address.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxExportPrivateKeyPFXContainerFile(
        IntPtr hCtx, IntPtr pszFileName, 
        int bLegacyEncMode, int nIterations, IntPtr pszContPassword, IntPtr pPFXContainerPass, IntPtr pnPFXContainerPassLen
    );
    /// <summary>
    /// Four pointers after hCtx.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxGetCertificateFromPrivateKey(
        IntPtr hCtx, IntPtr pCertInfoFromPrivateKey, IntPtr pCertificates, 
        IntPtr pCertInfo, IntPtr pCertInfoLength
    );
    /// <summary>
    /// nDataLen and nTransportType by value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EURawEnvelopData(
        IntPtr pData, int nDataLen, IntPtr pPublicKey,
        int nTransportType, IntPtr pszSymmetricKey, 
        IntPtr pEnvelopedData, IntPtr pnEnvelopedDataLen
    );
    /// <summary>
    /// nTransportType by value; the data length and recipient index come back through addresses.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EURawDevelopData(
        IntPtr pEnvelopedData, IntPtr pszSymmetricKey, int nTransportType, 
        IntPtr pData, IntPtr pnDataLen, IntPtr pRecipientIndex
    );
    /// <summary>
    /// bDeflate comes first, by value; otherwise the order matches EUEnvelopData.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUEnvelopDataRSAEx(
        int bDeflate, IntPtr pData, IntPtr pEnvelopedData, int nTransportType, IntPtr pszSymmetricKey, 
        int bPutNotEncryptedData, IntPtr pDataEnvelopedData, IntPtr pnDataEnvelopedDataLen, IntPtr pError
    );
    /// <summary>
    /// Same arguments as EUEnvelopDataRSAEx.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUEnvelopDataRSA(
        int bDeflate, IntPtr pData, IntPtr pEnvelopedData, int nTransportType, IntPtr pszSymmetricKey, 
        int bPutNotEncryptedData, IntPtr pDataEnvelopedData, IntPtr pnDataEnvelopedDataLen, IntPtr pError
    );
    /// <summary>
    /// File counterpart with bDeflate first.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUEnvelopFileRSAEx(
        int bDeflate, IntPtr pszFileName, IntPtr pszEnvelopedDataFileName, int nTransportType, IntPtr pszSymmetricKey, 
        IntPtr pError
    );
    /// <summary>
    /// Same arguments as EUEnvelopFileRSAEx.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUEnvelopFileRSA(
        int bDeflate, IntPtr pszFileName, IntPtr pszEnvelopedDataFileName, int nTransportType, IntPtr pszSymmetricKey, 
        IntPtr pError
    );
    /// <summary>
    /// One pointer slot.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUGetReceiversCertificatesRSA(
        IntPtr ppReceivers
    );
    /// <summary>
    /// bDeflate, nTransportType, bPutNotEncryptedData and bZeroRecipientKey by value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUEnvelopDataToRecipientsRSA(
        int bDeflate, int nTransportType, IntPtr pData, IntPtr pRecipients, 
        int bPutNotEncryptedData, IntPtr pSignInfo, int bZeroRecipientKey, IntPtr pDataEnvelopedData, 
        IntPtr pnDataEnvelopedDataLen, IntPtr pError        
    );
    /// <summary>
    /// File counterpart.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUEnvelopFileToRecipientsRSA(
        int bDeflate, int nTransportType, IntPtr pszFileName, IntPtr pRecipients, 
        int bPutNotEncryptedData, IntPtr pSignInfo, IntPtr pError
    );
    /// <summary>
    /// nIndex and bDetached by value; the lengths are addresses.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EURemoveSign(
        int nIndex, IntPtr pConstSignedData, IntPtr pOriginalData, int bDetached, 
        IntPtr pnOriginalDataLength, IntPtr pNewSignedData, IntPtr pnNewSignedDataLength
    );
    /// <summary>
    /// The unchanged flag comes back through an address.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EURemoveSignFile(
        int nIndex, IntPtr pszConstSignedDataFileName, IntPtr pbFileNotChanged);
    /// <summary>
    /// The buffer is pointer plus int length, so up to int.MaxValue bytes per call.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUGeneratePRNGSequence(IntPtr pBuffer, int nBufferLen);
    /// <summary>
    /// Two ints by value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUChangeOwnCertificatesStatus(int nFlags, int nCertificatesStatus);
    /// <summary>
    /// hCtx variant.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxChangeOwnCertificatesStatus(IntPtr hCtx, int nFlags, int nCertificatesStatus);
    /// <summary>
    /// bZeroRecipientKey and nRecipientsCount by value, so the recipients pointer here has a count.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUAppendTransportHeader(IntPtr pEnvelopedData, IntPtr pDataEnvelopedData, 
                                                       IntPtr pszSymmetricKey, IntPtr pszOwnPublicCertKeyID, int bZeroRecipientKey,
                                                       IntPtr pRecipients, int nRecipientsCount, IntPtr pDataEnvelopedDataLen, IntPtr pnError);
	/// <summary>
	/// nEnvelopedDataLen by value; three addresses out.
	/// </summary>
	[DllImport(EUSignCP_DLL)]
    private static extern int EUParseTransportHeader(IntPtr pEnvelopedData, int nEnvelopedDataLen, IntPtr ppDataEnvelopedData, 
                                                      IntPtr pDataEnvelopedDataLen, IntPtr pnError );
    /// <summary>
    /// Two buffers, each with an int length by value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUAppendCryptoHeader(IntPtr pEncryptedData, int nEncryptedDataLen, IntPtr pConstSignedDataEnvelopedData,
                                                    int nConstSignedDataEnvelopedDataLen, IntPtr pRecipients, IntPtr pnError);
    /// <summary>
    /// One input buffer with length; four output addresses.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUParseCryptoHeader(IntPtr pEncryptedData, int nEncryptedDataLen, IntPtr ppEncryptedDataTmp,
                                                    IntPtr pdwEncryptedDataTmpLen, IntPtr ppEncryptedDataEnvelope, IntPtr pRecipientStatuses, IntPtr pnError);
    /// <summary>
    /// hCtx and one string pointer.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUDevCtxEnumVirtual( IntPtr hCtx, IntPtr pszDevice );
    /// <summary>
    /// Same arguments as EUDevCtxEnumVirtual.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUDevCtxEnum( IntPtr hCtx, IntPtr pszDevice );
    /// <summary>
    /// Void; takes only a handle.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern void EUDevCtxClose( IntPtr hCtx );         
    /// <summary>
    /// phDev is an address for a device handle, read with Marshal.ReadIntPtr and later passed by
    /// value as hDev.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUDevCtxOpenIDCard( IntPtr phDev, IntPtr hCtx, 
        IntPtr pszDevice, int nDevType, IntPtr pszReserved );
    /// <summary>
    /// The device handle goes by value, followed by two password pointers.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUDevCtxChangeIDCardPasswords( IntPtr hDev, IntPtr pszUserPassword, 
        IntPtr pszESignPassword  );
    /// <summary>
    /// Handle, password pointer and certificates pointer.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUDevCtxAuthenticateIDCard( IntPtr hDev, IntPtr pszUserPassword, IntPtr pCertificates );
    /// <summary>
    /// bReadFromDevice is a C# byte, marshalled as one unsigned 8-bit value, so the caller passes 0
    /// or 1 as a byte, not an int.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUDevCtxVerifyIDCardData( IntPtr hDev, byte bReadFromDevice);
    /// <summary>
    /// bSecureMode is a byte and nCertificatesCount an int, both by value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUDevCtxUpdateIDCardData( IntPtr hDev, IntPtr pszUserPassword, 
                                            byte bSecureMode, IntPtr pCertificates, int nCertificatesCount );
    /// <summary>
    /// bReadFromDevice is a byte and nIndex an int; two handle slots come back.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUDevCtxEnumIDCardData( IntPtr hDev, byte bReadFromDevice, int nIndex, 
                                            IntPtr phKeyMedia, IntPtr phCertificate );
    /// <summary>
    /// The parameter named zCalcDPK and five other ints go by value. nFlags takes the values named
    /// in its inline comment.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUEnvelopDataWithSettings(  
        IntPtr pData, IntPtr pEnvelopedData, int nDataType, IntPtr pSignInfo, 
        int zCalcDPK, int bZeroRecipientKey, /* EU_ENVELOP_SETTINGS */ int nFlags, 
        int nCAServerID, int nSubjectType, 
        IntPtr pDataEnvelopedData, IntPtr pDataEnvelopedDataLen, IntPtr pError
    ); 
    /// <summary>
    /// nDataType is annotated as a transport type; nPutNotEncryptedData, nZeroRecipientKey and
    /// nCalcDPK are ints by value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUEnvelopDataToRecipientsWithSettings( 
        /* EU_TRANSPROT_TYPES */ int nDataType, IntPtr pData, IntPtr pRecipients, 
        int nPutNotEncryptedData, IntPtr pSignInfo, int nZeroRecipientKey,
        int nCalcDPK, /* EU_ENVELOP_SETTINGS */ int nFlags, 
        int nCAServerID, int nSubjectType,
        IntPtr pDataEnvelopedData, IntPtr pDataEnvelopedDataLen, IntPtr pError
    ); 
    /// <summary>
    /// The text pointer's name marks it as UTF-8, so StringToHGlobalAnsi would not produce that
    /// encoding. The caller encodes with Encoding.UTF8 and appends a zero byte itself.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUShowSecureConfirmDialog( 
        IntPtr pszTitle, IntPtr pszTextUTF8, IntPtr pDialog );      
    /// <summary>
    /// Three string pointers and an address for the existence flag.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxIsNamedPrivateKeyExists(
        IntPtr hCtx, IntPtr pszDevice, IntPtr pszUserID, IntPtr pszKeyName, IntPtr pbIsPrivateKeyExists
    );
    /// <summary>
    /// Ten subject string pointers, pszSubjCN through pszSubjEMail, follow the flags and seed. The
    /// seed is pointer plus int length.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxGenerateNamedPrivateKey(
        IntPtr hCtx, 
        IntPtr pszDevice,
        IntPtr pszUserID,
        IntPtr pszKeyName,
        int   bGenerateNewKey,
        int   nNewKeyLength,
        int   bUseExisting,
        IntPtr pExternalSeed,
        int   nExternalSeedLen,
        int   bCreateProtectedFile,
        IntPtr pszSubjCN,
        IntPtr pszSubjOrg,
        IntPtr pszSubjOrgUnit,
        IntPtr pszSubjTitle,
        IntPtr pszSubjState,
        IntPtr pszSubjLocality,
        IntPtr pszSubjFullName,
        IntPtr pszSubjAddress,
        IntPtr pszSubjPhone,
        IntPtr pszSubjEMail
    );
    /// <summary>
    /// Four string pointers and a certificates pointer after hCtx.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxReadNamedPrivateKey(
        IntPtr  hCtx,
        IntPtr  pszDevice,
        IntPtr  pszUserID,
        IntPtr  pszKeyName,
        IntPtr  pszPassword,
        IntPtr  pCertificates
    );
    /// <summary>
    /// Three string pointers after hCtx.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxDestroyNamedPrivateKey(
        IntPtr hCtx, 
        IntPtr pszDevice, 
        IntPtr pszUserID, 
        IntPtr pszKeyName
    );
    /// <summary>
    /// Unlike EUCtxReadNamedPrivateKey, no user ID appears here.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxChangeNamedPrivateKeyPassword(
        IntPtr   hCtx,
        IntPtr   pszDevice,
        IntPtr   pszKeyName,
        IntPtr   pszOldPassword,
        IntPtr   pszNewPassword
    );
    /// <summary>
    /// Two pointers; the second is named as a flag address.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUDeleteCertificate(
        IntPtr pszCertKeyID, IntPtr pbDeleteFromDevice
    );
    /// <summary>
    /// bReadFromDevice is a byte; the change date comes back through an address.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUDevCtxEnumIDCardDataChangeDate(
        IntPtr hDev, byte bReadFromDevice, int nIndex, 
        IntPtr pChangeDate 
    );
    /// <summary>
    /// bInternal and nHashValue by value; OID, data and length come back through addresses.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUGetDataHashFromSignedData(
        int bInternal, IntPtr pSignedData, IntPtr pHashValue,
        int nHashValue, IntPtr pnHashOID, IntPtr pData, IntPtr pDataLength
    );
    /// <summary>
    /// File counterpart; no data length slot.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUGetDataHashFromSignedFile(
        int bInternal, IntPtr pszSignedDataFileName,
        IntPtr pHashValue, IntPtr pnHashOID, IntPtr pData
    );
    /// <summary>
    /// Device handle and one pointer.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUDevCtxVerifyIDCardSecurityObjectDocument(
            IntPtr hDev, IntPtr  pSignedData
	);
    /// <summary>
    /// The buffer is pointer plus int length; nPrivateKeysCount is by value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUEnumJKSPrivateKeys(
            IntPtr  pBuffer, int   nBufferLen, 
            int   nPrivateKeysCount, IntPtr  pPrivateKeys
    );
    /// <summary>
    /// File counterpart.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUEnumJKSPrivateKeysFile(
            IntPtr pszFileName, int nPrivateKeysCount, IntPtr pPrivateKeys
    );
    /// <summary>
    /// Void release taking a count and a pointer, plus an error address.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern void EUFreeCertificatesArray(
            int nCertificatesCount, IntPtr ppCertificates, IntPtr pnError
    );
    /// <summary>
    /// Buffer with int length, then string pointers and four output addresses.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUGetJKSPrivateKey(
            IntPtr pBuffer, int nBufferLen, IntPtr pszPassword,
            IntPtr pszAlias, IntPtr pnPrivateKeyIndex, IntPtr pPrivateKey,
            IntPtr pCertificate, IntPtr pCertificatesCount
    );
    /// <summary>
    /// File counterpart.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUGetJKSPrivateKeyFile(
            IntPtr pszFileName, IntPtr pszPassword, IntPtr pszAlias,
            IntPtr pnPrivateKeyIndex, IntPtr pPrivateKey,
            IntPtr pCertificate, IntPtr pCertificatesCount       
    );
    /// <summary>
    /// nFlags, nIndex, nSignInfoSize, bDetached, nHashValueSize and bUseMessageDigest are ints by
    /// value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUVerifyDataWithParams(
            IntPtr pSignedData, int nSignedDataLength, int nFlags,
            IntPtr pOriginalData, IntPtr pOriginalDataLength, int nIndex, 
            IntPtr pSignInfo, int nSignInfoSize, int bDetached, 
            IntPtr pHashValue, int nHashValueSize, int bUseMessageDigest, 
            IntPtr pHashAlgoOID
    );
    /// <summary>
    /// Takes two original-data pointers, pOriginalData and pOriginalData_2, at different positions.
    /// Callers must keep them apart by position alone.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUVerifyDataInternalWithParams(
            int nCreateDataType, IntPtr pSignedData, IntPtr pnSignedDataLength,
            int nFlags, IntPtr pOriginalData,  int nOriginalDataSize, int nIndex,
            IntPtr pSignInfo, int nSignInfoSize, int bDetached, IntPtr pOriginalData_2,
            IntPtr pHashValue, IntPtr pSignerInfo
    );
    /// <summary>
    /// hCtx, a key name and four pointers.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxGetNamedPrivateKeyInfo(
            IntPtr  hCtx,
            IntPtr  pszKeyName,
            IntPtr  pPublicKeyInfo,
            IntPtr  pOwnCertificateInfoEx,
            IntPtr  pEncodedCertificate,
            IntPtr  pEncodedCertificateLen
    );
    /// <summary>
    /// Start time is a pointer, pCertStartTime, while the end time is an int by value. The two
    /// times therefore cross in different forms.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUMakeNewCertificate(
        IntPtr pszPKCS10, IntPtr pPKCS10Len, int bPresentInPrivKey, IntPtr pCertStartTime, int nCertEndTime,
        int nSubjectType,  int nUsageType, int nCAType, IntPtr pszCAAddress, int nCAPort, int byCACertificateFormat,
        IntPtr pszDNSAddress, IntPtr pszTSAAddress, IntPtr pszOCSPAddress, IntPtr pCertificate, IntPtr pnCertificateLen
    );
    /// <summary>
    /// Void release.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern void EUFreeKeyMediaDeviceInfo(IntPtr pKeyMediaDeviceInfo);
    /// <summary>
    /// Two pointers.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUGetKeyMediaDeviceInfo(
            IntPtr  pDevicesList,
            IntPtr  pKeyMediaDeviceInfo
    );
    /// <summary>
    /// nStartIndex by value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxEnumNamedPrivateKeys(
            IntPtr  hCtx,
            IntPtr  pszDevice,
            int  nStartIndex,
            IntPtr  pPrivateKeys
    );
    /// <summary>
    /// nMode and nRemoteServerSessionInitLength by value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUDevCtxInternalAuthenticateIDCard(IntPtr      hDev,
            int      nMode,
            IntPtr  pszMasterKey,
            IntPtr  pRemoteServerSessionInit,
            IntPtr  pRemoteServerSessionSync,
            int      nRemoteServerSessionInitLength,
            IntPtr  pRemoteClientSessionSync
    );
    /// <summary>
    /// nIndex and bInternal by value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUGetCertificateFromSignedData(
            int nIndex, IntPtr pSignedData, IntPtr pOriginalData, int bInternal,
            IntPtr pData, IntPtr pDataLength, IntPtr pCertificate
    );
    /// <summary>
    /// nHashValueLen by value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUSignHashRSA(
            IntPtr pHashValue, IntPtr pHashAlgoOID, int nHashValueLen, 
            IntPtr pOptions, IntPtr pSignature, IntPtr pnSignatureLength
    );
    /// <summary>
    /// nIndex and nInternal by value; three output addresses.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUGetSigner(
            int nIndex,
            IntPtr pSignedData,
            IntPtr pData,
            /* int */ int nInternal,
            IntPtr pnHashAlgo,
            IntPtr pSignTime,
            IntPtr pSigner
    );
    /// <summary>
    /// File counterpart.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUGetFileSigner(
            int    nIndex,
            IntPtr pszSignedDataFileName,
            IntPtr  pnHashAlgo,
            IntPtr  pSignTime,
            IntPtr  pSigner
    );
    /// <summary>
    /// nOriginalDataLength and nCertificateLength by value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUAppendValidationDataToSigner(
            IntPtr pOriginalData, IntPtr pConstSignedData,
            int nOriginalDataLength,
            IntPtr pCertificate, int nCertificateLength,
            IntPtr pTime, IntPtr pValidationData, IntPtr pSigner
    );
  /// <summary>
  /// pCertificateLength is an address although the certificate is an input.
  /// </summary>
  [DllImport(EUSignCP_DLL)]
  private static extern int EUShowCertificate(
            IntPtr pCertificate,IntPtr pCertificateLength,
            /* int */ int bOnlyParse
    );
  /// <summary>
  /// One int by value.
  /// </summary>
  [DllImport(EUSignCP_DLL)]
  private static extern int EUSetOCSPResponseExpireTime(
            /* int */ int nExpireTime
    );
  /// <summary>
  /// Pointer plus int length.
  /// </summary>
  [DllImport(EUSignCP_DLL)]
  private static extern int EUCheckCertificateByOCSP(
            IntPtr pCertificate,int nCertificateLength
    );
  /// <summary>
  /// nMode is the second argument, by value.
  /// </summary>
  [DllImport(EUSignCP_DLL)]
  private static extern int EUGetOCSPResponseByAccessInfo(
            IntPtr pszIssuerCN,
            int nMode,
            IntPtr pszIssuerEDRPOUCode,
            IntPtr pszIssuerDRFOCode,
            IntPtr pResponse,
            IntPtr pResponseLength
    );
  /// <summary>
  /// Response with int length; status through an address.
  /// </summary>
  [DllImport(EUSignCP_DLL)]
  private static extern int EUCheckOCSPResponse(
            IntPtr pResponse,int nResponseLength,
            IntPtr pnReqCertStatus
    );
  /// <summary>
  /// Two buffers with int lengths; an error address.
  /// </summary>
  [DllImport(EUSignCP_DLL)]
  private static extern int EUCheckCertificateByOCSPResponse(
            IntPtr pCertificate,int nCertificateLength,
            IntPtr pResponse,int nResponseLength,
            IntPtr pnError
    );
  /// <summary>
  /// Key usage comes back through its own address.
  /// </summary>
  [DllImport(EUSignCP_DLL)]
  private static extern int EUGetCertificateChain(
            IntPtr pNewCertificate,int nNewCertificateLength,
            IntPtr pCertificate,IntPtr pCertificateLength,IntPtr pCertificateKeyUsage
    );
  /// <summary>
  /// nMode and bAllowExpired by value.
  /// </summary>
  [DllImport(EUSignCP_DLL)]
  private static extern int EUGetTSPByAccessInfo(
            int nMode, IntPtr pszIssuerCN, IntPtr pszIssuerEDRPOUCode, int bAllowExpired,
            IntPtr pwIssuerSerial, IntPtr pTSP, IntPtr pTSPLength,IntPtr pdwTSPInfo
    );
  /// <summary>
  /// nTSPLength, nFlags and nMode by value.
  /// </summary>
  [DllImport(EUSignCP_DLL)]
  private static extern int EUCheckTSP(
            IntPtr pTSP,int nTSPLength,int nFlags,
            IntPtr pszIssuerCN,IntPtr pszIssuerEDRPOUCode,int nMode
    );
  /// <summary>
  /// bDetached and nCreateData by value.
  /// </summary>
  [DllImport(EUSignCP_DLL)]
  private static extern int EUCtxCreateEmptySignFile(IntPtr hCtx,int bDetached,
            IntPtr pOriginalDataFileName,IntPtr pSignedDataFileName,
            int nCreateData,IntPtr pConstSignedData
    );
  /// <summary>
  /// bDetached and nCertificateLength by value.
  /// </summary>
  [DllImport(EUSignCP_DLL)]
  private static extern int EUCtxAppendSignerFile(
            IntPtr hCtx,int nFlags,IntPtr pszOwnCertKeyID,
            int bDetached,IntPtr pCertificate,int nCertificateLength,
            IntPtr pOriginalDataFileName,IntPtr pSignedDataFileName
    );
  /// <summary>
  /// Start and end times are ints by value here, unlike EUMakeNewCertificate.
  /// </summary>
  [DllImport(EUSignCP_DLL)]
  private static extern int EUCtxMakeNewOwnCertificate(IntPtr hCtx,
            int nPKIStandard,int bPresentInPrivKey,int nCertStartTime,int nCertEndTime,
            IntPtr pszCertKeyID,int nSubjectType,int nFlags,IntPtr pOwnKeyInfo
    );
  /// <summary>
  /// nPKCS10Len and nCAPort are ints, while pbPresentInPrivKey is an address.
  /// </summary>
  [DllImport(EUSignCP_DLL)]
  private static extern int EUCtxMakeNewNamedCertificate(
            IntPtr  hCtx,
            IntPtr  pszDevice,
            IntPtr  pszUserID,
            IntPtr  pszKeyName,
            IntPtr  pszPKCS10,
            int  nPKCS10Len,
            IntPtr  pbPresentInPrivKey,
            int  nCertStartTime,
            int  nCertEndTime,
            int  nSubjectType,
            int  nUsageType,
            IntPtr  pszCAAddress,
            int  nCAPort,
            int  byCACertificateFormat,
            IntPtr  pszDNSAddress,
            IntPtr  pszTSPAddress,
            IntPtr  pszOCSPAddress,
            IntPtr  pOwnKeyInfo,
            IntPtr  pEncodedCertificate,
            IntPtr  pEncodedCertificateLen,
            IntPtr  pnError
    );
  /// <summary>
  /// nCertificatesCount by value, so the certificates pointer has an explicit count.
  /// </summary>
  [DllImport(EUSignCP_DLL)]
  private static extern int EUSaveCertificatesEx(
            IntPtr pCertificates,int nCertificatesCount, IntPtr pszSpecialFolderName,
            int bForAllUsers
    );
  /// <summary>
  /// The sign type comes back through a dw-named address.
  /// </summary>
  [DllImport(EUSignCP_DLL)]
  private static extern int EUGetSignType(
            int nIndex,IntPtr pSignedData,IntPtr pData,int nInternal,
            IntPtr pdwResultSignType
    );
  /// <summary>
  /// File counterpart.
  /// </summary>
  [DllImport(EUSignCP_DLL)]
  private static extern int EUGetFileSignType(
            int nIndex,IntPtr pszSignedDataFileName,
            IntPtr pdwResultSignType
    );
  /// <summary>
  /// nCertificateLength and nFlags by value.
  /// </summary>
  [DllImport(EUSignCP_DLL)]
  private static extern int EUCreateSignerBegin(
            IntPtr pCertificate,int nCertificateLength,
            IntPtr pSignTime,int nFlags,IntPtr pSignInfo,IntPtr pSigner,
            IntPtr pnSignerLength,IntPtr pnError
    );
  /// <summary>
  /// nSignType and nDataLength by value.
  /// </summary>
  [DllImport(EUSignCP_DLL)]
  private static extern int EUCtxGetSignValue(
            IntPtr hCtx,
            int nSignType,
            IntPtr pData,int nDataLength,
            IntPtr pSignValue,IntPtr pnSignValueLength
    );
  /// <summary>
  /// Same leading arguments as EUCreateSignerBegin, without the length or error slots.
  /// </summary>
  [DllImport(EUSignCP_DLL)]
  private static extern int EUCreateSignerEnd(
            IntPtr pCertificate,int nCertificateLength,
            IntPtr pSignTime,int nFlags,IntPtr pSignInfo,IntPtr pSigner
    );
  /// <summary>
  /// Key ID and password string pointers.
  /// </summary>
  [DllImport(EUSignCP_DLL)]
  private static extern int EUCtxOpenPrivateKey(
            IntPtr hCtx,
            IntPtr pszOwnCertKeyID,
            IntPtr pszPassword
    );
  /// <summary>
  /// nFlags by value after three strings.
  /// </summary>
  [DllImport(EUSignCP_DLL)]
  private static extern int EUCtxPrepareNamedPrivateKey(IntPtr hCtx, 
            IntPtr pszDevice,
            IntPtr pszUserID,
            IntPtr pszKeyName,
            /* int */ int   nFlags
    );
  /// <summary>
  /// bUserAcceptsGeneratedKeys replaces bUseExisting. Twelve subject string pointers run from
  /// pszSubjCN to pszSubjEDRPOUCode.
  /// </summary>
  [DllImport(EUSignCP_DLL)]
  private static extern int EUCtxGenerateNamedPrivateKeyEx(IntPtr hCtx, 
            IntPtr pszDevice,
            IntPtr pszUserID,
            IntPtr pszKeyName,
            int bGenerateNewKey,
            int nNewKeyLength,
            int bUserAcceptsGeneratedKeys,
            IntPtr pExternalSeed,
            int nExternalSeedLen,
            int bCreateProtectedFile,
            IntPtr pszSubjCN,
            IntPtr pszSubjOrg,
            IntPtr pszSubjOrgUnit,
            IntPtr pszSubjTitle,
            IntPtr pszSubjState,
            IntPtr pszSubjLocality,
            IntPtr pszSubjFullName,
            IntPtr pszSubjAddress,
            IntPtr pszSubjPhone,
            IntPtr pszSubjEMail,
            IntPtr pszSubjDNS,
            IntPtr pszSubjEDRPOUCode
    );    
  /// <summary>
  /// hCtx-scoped counterpart of EUClientSessionCreateStep1.
  /// </summary>
  [DllImport(EUSignCP_DLL)]
  private static extern int EUCtxClientSessionCreateStep1(IntPtr hCtx,int nFlags,
            IntPtr pszPeerName,IntPtr ppSession,IntPtr ppClientInfo
    );
  /// <summary>
  /// hCtx-scoped counterpart of EUServerSessionCreateStep1.
  /// </summary>
  [DllImport(EUSignCP_DLL)]
  private static extern int EUCtxServerSessionCreateStep1(IntPtr hCtx,int nFlags,
            IntPtr pClientInfo,int nClientInfoLength,
            IntPtr pszPeerName,IntPtr ppSession,IntPtr ppServerInfo 
    );
  /// <summary>
  /// hCtx-scoped counterpart of EUSessionLoad.
  /// </summary>
  [DllImport(EUSignCP_DLL)]
  private static extern int EUCtxSessionLoad(IntPtr hCtx,
            IntPtr pszPeerName,int nFlags,IntPtr ppSession
    );
  /// <summary>
  /// hCtx-scoped counterpart of EUServerDynamicKeySessionCreate.
  /// </summary>
  [DllImport(EUSignCP_DLL)]
  private static extern int EUCtxServerDynamicKeySessionCreate(IntPtr hCtx,int nFlags,
            IntPtr pSDPK,int nSDPKLength,IntPtr pszSymmetricKey 
    );
  /// <summary>
  /// bNeedUseExistingSigner and bOCSP by value.
  /// </summary>
  [DllImport(EUSignCP_DLL)]
  private static extern int EUAppendSignerUnsignedAttribute(
            IntPtr pSignInfo, IntPtr pSignInfoLength, int bNeedUseExistingSigner, IntPtr pCertificates,
            IntPtr pSigner, int bOCSP, IntPtr pValidationData, 
            IntPtr pSignerLength, IntPtr pModifySigner
    );
  /// <summary>
  /// Two flags by value, then six pointers.
  /// </summary>
  [DllImport(EUSignCP_DLL)]
  private static extern int EUCreateRevocationInfoAttributes(
            /* int */ int bCreateOCSPRevocationInfo,
            /* int */ int bIncludeCertificateValidData, IntPtr pOCSPContents, IntPtr pCRLsContents, 
            IntPtr pOCSPRevInfoContents, IntPtr pCRLsRevInfoContents,
            IntPtr pdwRevInfos, IntPtr pRevInfoLength	
    );
  /// <summary>
  /// One flag by value; prefersCertType is a pointer.
  /// </summary>
  [DllImport(EUSignCP_DLL)]
  private static extern int EUCreateCACertificateInfoAttributes(
            /* int */ int bIncludeCACertificatesValues, IntPtr pCACertificatesContents, 
            IntPtr pCACertificatesInfo, IntPtr prefersCertType, IntPtr pdwCACertificates,
            IntPtr pdwCACertificatesLength, IntPtr pnError
    );
  /// <summary>
  /// nOriginalDataLength, nCertificateLength and nFlags by value.
  /// </summary>
  [DllImport(EUSignCP_DLL)]
  private static extern int EUAppendValidationDataToSignerEx(IntPtr pOriginalData,
             IntPtr pConstSignedData, int nOriginalDataLength,
             IntPtr  pCertificate, int nCertificateLength, int nFlags,
             IntPtr pOCSPValidationData, IntPtr pValidationData, IntPtr pSigner
    );
  /// <summary>
  /// nDataToCheckLength comes before pDataToCheck, and bIsOCSPTime is by value.
  /// </summary>
  [DllImport(EUSignCP_DLL)]
  private static extern int EUCtxCheckAuthData(IntPtr hCtx,
             IntPtr pSignInfo, int nDataToCheckLength, IntPtr pDataToCheck, int bIsOCSPTime, 
             IntPtr pOCSPResponse, IntPtr pTSP, IntPtr pOptionalHashValue
    );
  /// <summary>
  /// nCertificateLength and bZeroRecipientKey by value.
  /// </summary>
  [DllImport(EUSignCP_DLL)]
  private static extern int EUAppendRecipient( 
             IntPtr pEnvelopedData, IntPtr pCertificate, int nCertificateLength,
             IntPtr pszSymmetricKey, IntPtr pSignInfo, int bZeroRecipientKey, 
             IntPtr pszPassword, IntPtr pszPasswordRecipient, IntPtr pNewEnvelopedData
    );
  /// <summary>
  /// nIndex and bZeroRecipientKey by value; the certificate length is an address.
  /// </summary>
  [DllImport(EUSignCP_DLL)]
  private static extern int EUGetRecipient( 
             IntPtr pEnvelopedData, IntPtr pCertificate,
             int nIndex, IntPtr pszSymmetricKey, int bZeroRecipientKey,
             IntPtr pCertificateLength, IntPtr pszPassword,
             IntPtr pszPasswordRecipient
    );
  /// <summary>
  /// nIndex and bZeroRecipientKey by value.
  /// </summary>
  [DllImport(EUSignCP_DLL)]
  private static extern int EURemoveRecipient( 
             IntPtr pEnvelopedData, IntPtr pEnvelopedDataLength,
             int nIndex, IntPtr pszSymmetricKey, int bZeroRecipientKey,
             IntPtr pszPassword, IntPtr pszPasswordRecipient, IntPtr pNewEnvelopedData
    );
  /// <summary>
  /// bDetached and nTransportType by value.
  /// </summary>
  [DllImport(EUSignCP_DLL)]
  private static extern int EUPasswordRecipientDevelopData(
            IntPtr pConstEnvelopedData, IntPtr pEnvelopedDataLength, int bDetached, 
            IntPtr pszPassword, IntPtr pszPasswordRecipient, int nTransportType, 
            IntPtr pnRecipientsCount, IntPtr pnRecipientIndex, IntPtr pData, IntPtr pnDataLen
    );
  /// <summary>
  /// bDetached and bPutNotEncryptedData by value.
  /// </summary>
  [DllImport(EUSignCP_DLL)]
  private static extern int EUCtxMakePasswordRecipient(
            IntPtr hCtx, IntPtr pConstEnvelopedData, int bDetached, IntPtr pszSymmetricKey, 
            int bPutNotEncryptedData, IntPtr pszPassword, 
            IntPtr pNewEnvelopedData, IntPtr pNewEnvelopedDataLen
    );
  /// <summary>
  /// bDetached and bPutNotEncryptedData by value; no output length slot.
  /// </summary>
  [DllImport(EUSignCP_DLL)]
  private static extern int EUCtxMakeOtherRecipient( IntPtr hCtx, IntPtr pConstEnvelopedData, int bDetached, 
            IntPtr pszSymmetricKey, int bPutNotEncryptedData, IntPtr pOtherInfo, 
            IntPtr pNewEnvelopedData
    );
  /// <summary>
  /// hCtx-scoped counterpart of EUParseCertificateEx.
  /// </summary>
  [DllImport(EUSignCP_DLL)]
  private static extern int EUCtxParseCertificateEx(IntPtr hCtx,
            IntPtr pCertificate, int nCertificateLength,
            IntPtr ppCertificateInfo
    );
  /// <summary>
  /// hCtx-scoped counterpart of EUGetCRInfo.
  /// </summary>
  [DllImport(EUSignCP_DLL)]
  private static extern int EUCtxGetCRInfo(IntPtr hCtx,
            IntPtr pOwnInfo, int bGetLastCR, IntPtr ppCRInfo
    );
  /// <summary>
  /// Void release scoped by hCtx.
  /// </summary>
  [DllImport(EUSignCP_DLL)]
  private static extern void EUCtxFreeCRInfo(IntPtr hCtx, IntPtr pCRInfo);
  /// <summary>
  /// nCAServerID, nSubjectType, bPresentInPrivKey and nUsageType by value.
  /// </summary>
  [DllImport(EUSignCP_DLL)]
  private static extern int EUCtxMakeDeviceCertificate(IntPtr hCtx,
            IntPtr pszDevice, IntPtr pszUserID, int nCAServerID, 
            IntPtr pszCMPAddress, int nSubjectType, IntPtr pszPassword,
            int bPresentInPrivKey, IntPtr pCertTimes, int nUsageType,
            IntPtr pszCAAddress, IntPtr pszCAPort, IntPtr pszDNSAddress, IntPtr pszTSPAddress,  
            IntPtr pszOCSPAddress, IntPtr pOwnKeyInfo, IntPtr pEncodedCertificate, IntPtr pEncodedCertificateLen,
            IntPtr pCACertificate, IntPtr pnError
    );
  /// <summary>
  /// Void release that takes no hCtx despite the Ctx prefix.
  /// </summary>
  [DllImport(EUSignCP_DLL)]
  private static extern void EUCtxFreeCoupleSign(IntPtr pCoupleSign);
  /// <summary>
  /// nFlags by value and two pointer slots.
  /// </summary>
  [DllImport(EUSignCP_DLL)]
  private static extern int EUCtxClientCreateCoupleSignStep1(IntPtr hCtx,int nFlags,
            IntPtr pszSubjCN,IntPtr ppCoupleSign,IntPtr ppClientInfo 
    );
  /// <summary>
  /// pCAServerID is a pointer here, while nSubjectType is by value.
  /// </summary>
  [DllImport(EUSignCP_DLL)]
  private static extern int EUCtxServerCreateCoupleSignStep1(IntPtr hCtx,int nFlags,
            IntPtr pClientInfo,int nClientInfoLength,IntPtr pCAServerID,
            int nSubjectType,IntPtr pszSubjCN,IntPtr ppCoupleSign,IntPtr ppServerInfo 
    );
  /// <summary>
  /// nServerInfoLength comes before pServerInfo.
  /// </summary>
  [DllImport(EUSignCP_DLL)]
  private static extern int EUCtxClientCreateCoupleSignStep2(IntPtr hCtx,
            IntPtr pCoupleSign,int nServerInfoLength,IntPtr pServerInfo,IntPtr ppClientInfo 
    );
  /// <summary>
  /// nClientInfoLength comes before pClientInfo.
  /// </summary>
  [DllImport(EUSignCP_DLL)]
  private static extern int EUCtxServerCreateCoupleSignStep2(IntPtr hCtx,
            IntPtr pCoupleSign,int nClientInfoLength,IntPtr pClientInfo,IntPtr ppServerInfo 
    );
  /// <summary>
  /// bDelta and nCoupleSignLength by value.
  /// </summary>
  [DllImport(EUSignCP_DLL)]
  private static extern int EUCreateCoupleCRBegin(IntPtr pInCR, /* int */ int bDelta, IntPtr pszReason,
            int nCoupleSignLength, IntPtr pCoupleSign, IntPtr pInCRInfo, IntPtr ppCRInfo, 
            IntPtr pnCRInfo 
	);
  /// <summary>
  /// Same leading arguments as EUCreateCoupleCRBegin.
  /// </summary>
  [DllImport(EUSignCP_DLL)]
  private static extern int EUCreateCREnd(IntPtr pInCR, /* int */ int bDelta, IntPtr pszReason, 
            int nCoupleSignLength, IntPtr pCoupleSign, IntPtr ppCRInfo 
	);
  /// <summary>
  /// nCertificateLength is third, after pSignTime, and two flags follow.
  /// </summary>
  [DllImport(EUSignCP_DLL)]
  private static extern int EUCreateSignerEx(IntPtr pCertificate, IntPtr pSignTime, 
            int nCertificateLength, int bSignerIDAndIssuerSerialPresent, int bAddCertChainUponDemand,
            IntPtr pSignInfo, IntPtr pSigner, IntPtr pCoupleSignLength 
    );
  /// <summary>
  /// bDetached, bHashOnly, bSignerIDAndIssuerSerialPresent and bAddCert by value.
  /// </summary>
  [DllImport(EUSignCP_DLL)]
  private static extern int EUCtxCreateSignerEx(IntPtr hCtx, int bDetached, 
            IntPtr pszOwnCertKeyID, int bHashOnly, 
            int bSignerIDAndIssuerSerialPresent, int bAddCert, 
            IntPtr pSignInfo, IntPtr pSigner
	);
  /// <summary>
  /// The handle parameter is named hEUCtx; two flags come back through addresses.
  /// </summary>
  [DllImport(EUSignCP_DLL)]
  private static extern int EUSServerClientResetOperation(IntPtr hEUCtx, 
            IntPtr pszClientRequestID, IntPtr pbFreeResources, IntPtr pbResourceNotFound
    );
  /// <summary>
  /// bHashValueIsClientProccesedResult is the only value passed by value after the handle.
  /// </summary>
  [DllImport(EUSignCP_DLL)]
  private static extern int EUSServerClientSignHashAsync(IntPtr hEUCtx, IntPtr pszClientRequestID,
                                              IntPtr pszOwnCertKeyID, IntPtr pHashValue,
                                              IntPtr pnHashValueLen, IntPtr pHashSignInfo,
                                              IntPtr pnHashSignInfoLength,
                                              int bHashValueIsClientProccesedResult,
                                              IntPtr pnHashValueRequestStatus,
                                              IntPtr pnHashValueSignRequestErrorCode );
    /// <summary>
    /// All arguments after the handle are pointers.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUSServerClientCheckSignHashStatus(IntPtr hEUCtx, IntPtr pszClientRequestID,
                                              IntPtr pHashValue, IntPtr pHashSignInfo,
                                              IntPtr pnHashSignInfoLength, IntPtr pOwnCertificateKeyID,
                                              IntPtr pnHashValueRequestStatus
                                              );
    /// <summary>
    /// nHashesLen by value; the remaining arguments are pointers.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUSServerClientSignHashesAsync(IntPtr hEUCtx, IntPtr pszClientRequestID,
                                              IntPtr pszOwnCertKeyID, IntPtr pHashSettings,
                                              IntPtr pHashSettingsCount,
                                              IntPtr pHashValues, IntPtr pHashValueLens,
                                              int nHashesLen,
                                              IntPtr pHashesValuesRequestsResults,
                                              IntPtr pnHashValuesSignRequestErrorCodes,
                                              IntPtr pHashValuesSignResults, IntPtr pHashValuesSignResultLens );
    /// <summary>
    /// All pointers after the handle.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUSServerClientCheckSignHashesStatus(IntPtr hEUCtx, IntPtr pszClientRequestID,
                                              IntPtr pHashValues, IntPtr pHashValueLens,
                                              IntPtr pHashSettings,
                                              IntPtr pHashesValuesRequestsResults );
    /// <summary>
    /// Void, with the result count passed by value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern void EUSServerClientFreeSignHashesResults(IntPtr pHashesValuesRequestsResults,
                                              /* int */ int nHashesValuesRequestsResultslen);
    /// <summary>
    /// nCAServerID, nSubjectType, bClientGeneratedCertificate and the request length are ints by
    /// value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUSServerClientGeneratePrivateKeyAsync( IntPtr hEUCtx, IntPtr pszClientRequestID,
                                              IntPtr pszCMPAddress, IntPtr pszOwnerPassword, IntPtr pOwnKeyInfoClientGenerated,
                                              IntPtr pszSubjEMail,
                                              /* int */ int nCAServerID, /* int */ int nSubjectType,
                                              /* int */ int bClientGeneratedCertificate,
                                              IntPtr pszNewPKCS10CertificateRequest, /* int */ int nNewPKCS10CertificateRequestLen,
                                              IntPtr pnGeneratePrivateKeyRequestResult);
    /// <summary>
    /// All arguments after the handle are pointers, including the request length.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUSServerClientCheckGeneratePrivateKeyStatus(IntPtr hEUCtx, IntPtr pszClientRequestID,
                                              IntPtr pszCMPAddress, IntPtr pszOwnerPassword, IntPtr pOwnKeyInfoClientGenerated,
                                              IntPtr pszSubj_EMail,
                                              IntPtr pszNewPKCS10CertificateRequest, IntPtr pnNewPKCS10CertificateRequestLen,
                                              IntPtr pnGeneratePrivateKeyRequestError, IntPtr pOwnKeyInfo,
                                              IntPtr ppEncodedOwnPublicCertificates, IntPtr pnEncodedOwnPublicCertificatesLen,
                                              IntPtr pnError);
    /// <summary>
    /// Adds bLeavePoweredOn and bVirtual by value to EUDevCtxOpenIDCard's arguments.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUDevCtxOpenIDCardEx( IntPtr phDev, IntPtr hCtx, 
        IntPtr pszDevice, int nDevType, int bLeavePoweredOn, int bVirtual, IntPtr pszReserved);
    /// <summary>
    /// Device handle only.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUDevCtxActivateIDCardESign( IntPtr hDev);
    /// <summary>
    /// versionType is a pointer.
    /// </summary>
    [DllImport (EUSignCP_DLL)]
    private static extern int EUDevCtxGetIDCardVersion( IntPtr hDev, IntPtr versionType);
    /// <summary>
    /// Two output addresses.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUDevCtxGetIDCardVersionFromDevice(IntPtr hDev, IntPtr pFoundType,
                                                IntPtr pVersionType);
    /// <summary>
    /// nDataLength by value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxRawSignData( IntPtr hCtx, IntPtr pbData, int nDataLength,
                                IntPtr pbSignature, IntPtr pnSignatureLength);
    /// <summary>
    /// Same shape as EUCtxRawSignData.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxRawSignHash(IntPtr hCtx, IntPtr pbData, int nDataLength,
        IntPtr pbSignature, IntPtr pnSignatureLength);
    /// <summary>
    /// bDeflate, nTransportType, bCalcDPK, bZeroRecipientKey and bPutNotEncryptedData by value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxEnvelopDataRSA(
           IntPtr hCtx, int bDeflate, IntPtr pData, IntPtr pEnvelopedData,
           int nTransportType, int bCalcDPK, int bZeroRecipientKey,
           IntPtr pszSymmetricKey, int bPutNotEncryptedData,
           IntPtr pDataEnvelopedData, IntPtr pnDataEnvelopedDataLen);
    /// <summary>
    /// nDataType by value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUASiCGetASiCType( IntPtr pSignedDataFilePath, 
                            int nDataType,    IntPtr pdwASiCType);
    /// <summary>
    /// nDataType by value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUASiCGetSignType(IntPtr pszSignedDataFilePath, int nDataType,
                                IntPtr pdwResultSignType);
    /// <summary>
    /// nDataType by value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUASiCGetSignsCount(IntPtr pszSignedDataFileName, int nDataType,
                                IntPtr pnSignsCount);
    /// <summary>
    /// nDataType is first here and nSignIndex by value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUASiCGetSignerInfo(int nDataType, IntPtr pszEnvelopedDataFileName,
                                    int nSignIndex, IntPtr pnHashAlgo,
                                    IntPtr pSignTime, IntPtr pSigner);
    /// <summary>
    /// nDataType and nSignIndex by value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUASiCGetSignTimeInfo( int nDataType, IntPtr  pSignedDataFilePath,
                                    int nSignIndex, IntPtr ppTimeInfo);
    /// <summary>
    /// Same ints as EUASiCGetSignTimeInfo.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUASiCGetSignReferences( int nDataType, IntPtr  pszSignedDataFilePath,
                                    int nSignIndex, IntPtr pnReferencesCount);
    /// <summary>
    /// nReferenceIndex by value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUASiCGetReference( IntPtr pszSignedDataFilePath,
                                int nReferenceIndex, IntPtr phReferenceData, IntPtr pReferenceInfo, IntPtr pnReferenceInfoLength);
    /// <summary>
    /// Three ints by value precede the data pointer.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUASiCSignData( int nCreateDataType, int nDataType,
                                int nASiCType, IntPtr pDataFilePath, IntPtr pszOwnCertKeyID,
                                IntPtr pSignInfo, IntPtr pSignInfoSize, IntPtr pSignedDataFilePath);
    /// <summary>
    /// nCreateDataType and nDataType by value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUASiCAppendSign(int nCreateDataType, IntPtr pConstSignedDataFilePath,
                                 IntPtr pszOwnCertKeyID, int nDataType, IntPtr pSignInfo,
                                 IntPtr pSignedDataFilePath);
    /// <summary>
    /// nDataType and nFlags by value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUASiCVerifyData(int nDataType, IntPtr pSignedDataFilePath,
                                 int nFlags, IntPtr pSignInfo);
    /// <summary>
    /// Four ints by value after hCtx.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxASiCSignData(IntPtr hCtx, int nCreateDataType,
                                 int nDataType, int nASiCType, int nFlags,
                                 IntPtr pDataFilePath, IntPtr pszOwnCertKeyID,
                                 IntPtr pSignInfo, IntPtr pSignInfoSize, IntPtr pSignedDataFilePath);
    /// <summary>
    /// nDataType comes before the signed-data path here.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxASiCAppendSign( IntPtr hCtx, int nCreateDataType, int nDataType,
                                IntPtr pConstSignedDataFilePath, IntPtr pszOwnCertKeyID,
                                int nFlags, IntPtr pSignInfo, IntPtr pSignInfoSize);
    /// <summary>
    /// nDataType and nSignIndex by value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxASiCGetSignerInfo(IntPtr hCtx, int nDataType, IntPtr pszEnvelopedDataFileName, int nSignIndex, 
                                IntPtr pnHashAlgo, IntPtr pSignTime, IntPtr pSigner);
    /// <summary>
    /// nDataType and nSignIndex by value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUASiCGetSignLevel(int nDataType, IntPtr  pszSignedDataFilePath,
                                int nSignIndex, IntPtr pnSignLevel);
    /// <summary>
    /// nSignIndex by value; pFilesSigns is a pointer.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUASiCRemoveSign(int nDataType, IntPtr pConstSignedDataFilePath,
                                 int nSignIndex, IntPtr pSignedDataFilePath, IntPtr pFilesSigns);
    /// <summary>
    /// nDataType and nIndex by value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUPDFGetSignType(int nDataType, IntPtr pSignedDataFilePath,
                                 int nIndex, IntPtr pdwResultSignType);
    /// <summary>
    /// nDataType comes after the path pointer here.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUPDFGetSignsCount(IntPtr pSignedDataFilePath, int nDataType, 
                                  IntPtr pnSignsCount);
    /// <summary>
    /// nDataType and nSignIndex by value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUPDFGetSignerInfo(int nDataType, IntPtr pszEnvelopedDataFileName,
                                   int nSignIndex, IntPtr pnHashAlgo,
                                   IntPtr pSignTime, IntPtr pSigner);
    /// <summary>
    /// nDataType and nSignIndex by value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUPDFGetSignTimeInfo(int nDataType, IntPtr pSignedDataFilePath,
                                    int nSignIndex, IntPtr ppTimeInfo);
    /// <summary>
    /// hCtx-scoped counterpart of EUPDFGetSignerInfo.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxPDFGetSignerInfo(IntPtr hCtx, int nDataType, IntPtr pszEnvelopedDataFileName,
                                    int nSignIndex, IntPtr pnHashAlgo,
                                    IntPtr pSignTime, IntPtr pSigner);
    /// <summary>
    /// nDataType and nFlags by value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUPDFSignData(IntPtr pDataFilePath, int  nDataType, int nFlags,
                            IntPtr pszOwnCertKeyID, IntPtr pSignedDataFilePath);
    /// <summary>
    /// nDataType and nFlags by value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUPDFVerifyData(int nDataType, IntPtr pSignedDataFilePath,
                            int nFlags, IntPtr pSignInfo);
    /// <summary>
    /// nPDFSignLevel is added by value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxPDFSignData(IntPtr hCtx, int nDataType, IntPtr pDataFilePath,
                                int nFlags, int nPDFSignLevel, IntPtr pszOwnCertKeyID,
                                    IntPtr pSignedDataFilePath);
    /// <summary>
    /// nSignIndex by value; the flag comes back through an address.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUASiCIsAllContentCovered( int nDataType, IntPtr pconstSignedDataFilePath,
                                            int nSignIndex,  IntPtr pbAllCovered);
    /// <summary>
    /// Buffer with int length.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUXAdESGetType(IntPtr pSignedData, int nSignedDataLen, IntPtr pnASiCType);
    /// <summary>
    /// Buffer with int length.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUXAdESGetSignsCount(IntPtr pSignedData, int nSignedDataLen, IntPtr pnSignsCount);
    /// <summary>
    /// nDataType and length by value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUXAdESGetSignLevel(int nDataType, IntPtr pSignedData, int nSignedDataLen,
                                    IntPtr pnSignLevel);
    /// <summary>
    /// nDataType and length by value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUXAdESGetSignerInfo(int  nDataType,  IntPtr pSignedData, int nSignedDataLen,
                                       IntPtr pnHashAlgo, IntPtr pSignTime, IntPtr pSigner);
    /// <summary>
    /// nDataType and length by value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUXAdESGetSignTimeInfo(int   nDataType, IntPtr pSignedData, int nSignedDataLen,   
                                    IntPtr ppTimeInfo);
    /// <summary>
    /// nSignIndex by value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUXAdESGetSignReferences(int nDataType, IntPtr pSignedDataFilePath,
                                    int  nSignIndex, IntPtr pnReferencesCount);
    /// <summary>
    /// nReferenceIndex by value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUXAdESGetReference(IntPtr pszSignedDataFilePath,
                                int nReferenceIndex, IntPtr phReferenceData, IntPtr pReferenceInfo, IntPtr pnReferenceInfoLength);
    /// <summary>
    /// nDataType and nASiCType by value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUXAdESSignData(int nDataType, int nASiCType, IntPtr pData,
                                IntPtr pszOwnCertKeyID, IntPtr pSignInfo,
                                IntPtr pSignInfoSize, IntPtr pSignedData);
    /// <summary>
    /// pSignedDataLen is an address here, while nDataType and nFlags are by value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUXAdESVerifyData(IntPtr pSignedData, IntPtr pSignedDataLen,
                                IntPtr pData, int nDataType, IntPtr pSignInfo, int nFlags,
                                IntPtr pInternData);
    /// <summary>
    /// Three ints by value after hCtx.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxXAdESSignData(IntPtr hCtx, int nCreateDataType, int nDataType,
                                int nASiCType, IntPtr pData, IntPtr pszOwnCertKeyID,
                                IntPtr pSignInfo, IntPtr pSignInfoSize, IntPtr pSignedData);
    /// <summary>
    /// nDataType and the length by value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxXAdESGetSignerInfo(IntPtr hCtx, int nDataType, IntPtr pSignedData,
                        int nSignedDataLen, IntPtr pnHashAlgo,
                        IntPtr pSignTime, IntPtr pSigner);
    /// <summary>
    /// nCRLength, nSubjectType, nFlags and nEncodedOwnCertificateID by value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxMakeNewOwnCertificateWithCR(IntPtr hCtx, IntPtr pCR,
                        int nCRLength, IntPtr pszCertKeyID, int nSubjectType,
                        IntPtr pOwnKeyInfo, int nFlags, 
                        IntPtr pEncodedOwnCertificate, int nEncodedOwnCertificateID);
    /// <summary>
    /// Both bUseExisting and bUserAcceptsGeneratedKeys are present. Fifteen subject string pointers
    /// run from pszSubjCN to pszPublicKeyHash, followed by pledgedDevice.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
     private static extern int EUCtxGenerateNamedPrivateKey2Ex(IntPtr hCtx, IntPtr pszDevice, IntPtr pszUserID,
                        IntPtr pszKeyName, int bGenerateNewKey, int nNewKeyLength,
                        int bUseExisting, int bUserAcceptsGeneratedKeys,
                        IntPtr pExternalSeed, int nExternalSeedLen,
                        int bCreateProtectedFile, IntPtr pszCMPAddress, int nSubjectType,
                        IntPtr pszSubjCN, IntPtr pszSubjOrg, IntPtr pszSubjOrgUnit,
                        IntPtr pszSubjTitle, IntPtr pszSubjState, IntPtr pszSubjLocality,
                        IntPtr pszSubjFullName, IntPtr pszSubjAddress, IntPtr pszSubjPhone,
                        IntPtr pszSubjEMail, IntPtr pszSubjDNS, IntPtr pszSubjEDRPOUCode,
                        IntPtr pszSubjDRFOCode, IntPtr pszSubjNBUCode, IntPtr pszPublicKeyHash,
                        IntPtr pledgedDevice);
    /// <summary>
    /// Two pointers after hCtx.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUCtxGetPrivateKeyInfo(
            IntPtr hCtx,
            IntPtr pKeyMediaInfo,
            IntPtr pOwnCertificateInfoEx);
    /// <summary>
    /// phClientCtx is a handle slot, read with Marshal.ReadIntPtr.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUClientsCtxOpen(
            IntPtr phClientCtx,
            IntPtr pszParentDeviceName,
            IntPtr pszFileName,
            IntPtr pszPassword
    );
    /// <summary>
    /// Void; takes only the handle.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern void EUClientsCtxClose(IntPtr hClientsCtx);
    /// <summary>
    /// nIndex by value; five string slots.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUClientsCtxEnumClients(
        IntPtr hClientsCtx,
            int nIndex,
            IntPtr pszDeviceName,
            IntPtr pszUserID,
            IntPtr pszTypeOfAuth,
            IntPtr pszCertificateSerial,
            IntPtr pszEDRPOUCode
    );
    /// <summary>
    /// nTypeOfAuth by value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUClientsCtxAddClient(
        IntPtr hClientsCtx,
            IntPtr pszDeviceName,
            IntPtr pszUserID,
            int nTypeOfAuth,
            IntPtr pCertificate,
            IntPtr pszPublicKeyHash
    );
    /// <summary>
    /// nNewTypeOfAuth by value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUClientsCtxChangeClient(
            IntPtr hClientsCtx,
            IntPtr pszDeviceName,
            IntPtr pszUserID,
            IntPtr pszNewUserID,
            int nNewTypeOfAuth,
            IntPtr pNewCertificate,
            IntPtr pszNewPublicKeyHash
    );
    /// <summary>
    /// Handle and one string pointer.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUClientsCtxRemoveClient(IntPtr hClientsCtx, IntPtr pszUserID);
    /// <summary>
    /// nSupportedAuthTypes and nFlags by value, with the set for the first named inline.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUServerSessionCreateStep1Ex(
            /*  EU_AUTH_TYPES*/int nSupportedAuthTypes,
            /*int */ int nFlags,
            IntPtr pClientInfo,
            /* int */ int nClientInfoLength,
            IntPtr pszPeerName,
            IntPtr ppSession,
            IntPtr ppServerInfo
    );
    /// <summary>
    /// nDataType and nASiCType by value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUASiCCreateEmptySign(int nDataType, int nASiCType, IntPtr pDataFilePath,
            IntPtr pszOwnCertKeyID, IntPtr pSignInfo, IntPtr pSignInfoSize, IntPtr pSignedDataFilePath);
    /// <summary>
    /// nReferencesCount by value, so the reference array has a count.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUASiCCreateSignerBegin(int nCreateDataType, int nDataType, int nASiCType,
            IntPtr pszFilePath, IntPtr pszOwnCertKeyID, /* int */ int nReferencesCount,
            IntPtr pReferenceInfos, IntPtr pSignInfo, IntPtr pSignInfoSize, IntPtr pSignedDataFilePath, IntPtr pnError);
    /// <summary>
    /// Adds hCtx, nFlags and a password pointer to EUASiCCreateSignerBegin's arguments.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUASiCCreateSignerBeginEx(IntPtr hCtx, int nCreateDataType, int nDataType, int nASiCType,
        int nFlags, IntPtr pszCertKeyID, IntPtr pszPassword, /* int */ int nReferencesCount,
        IntPtr pReferenceInfos, IntPtr pSignInfo, IntPtr pSignInfoSize, IntPtr pSignedDataFilePath, IntPtr pnError);
    /// <summary>
    /// nReferencesCount and nFlags by value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUASiCCreateSignerEnd(int nCreateDataType, int nDataType, int nASiCType,
            IntPtr pszFilePath, IntPtr pszOwnCertKeyID, int nReferencesCount,
            IntPtr pReferenceInfos, int nFlags, IntPtr pSignInfo, IntPtr pSignInfoSize);
    /// <summary>
    /// nMode, nIgnoreKeyLength and nRemoteServerSessionInitLength by value.
    /// </summary>
    [DllImport(EUSignCP_DLL )]
    private static extern int EUDevCtxInternalAuthenticateIDCardWithIgnoringKey(IntPtr hDev, 
            /* int */ int  nMode, IntPtr pszMasterKey, IntPtr pbIgnoreKey, IntPtr pbExternalIgnoreKey,
            /*int */ int  nIgnoreKeyLength, IntPtr pRemoteServerSessionInit,IntPtr pRemoteServerSessionSync,
            /*int */ int  nRemoteServerSessionInitLength,IntPtr pRemoteClientSessionSync);
    /// <summary>
    /// Several ints by value, including nIDBlockingType.
    /// </summary>
    [DllImport(EUSignCP_DLL )]
    private static extern int EUCtxEnvelopDataWithSettings(
            IntPtr hCtx, int nFlags, IntPtr pData, IntPtr pEnvelopedData, int nDataType,
            int bCalcDPK, int bZeroRecipientKey, int bPutNotEncryptedData,
            /* EU_ENVELOP_SETTINGS */ int nEnvelopFlags, int nCAServerID, int nSubjectType,
            IntPtr pRecipients, int nIDBlockingType,
            IntPtr pDataEnvelopedData, IntPtr pDataEnvelopedDataLen);
    /// <summary>
    /// nEnvelopFlags comes third, before pData.
    /// </summary>
    [DllImport(EUSignCP_DLL )]
    private static extern int EUCtxEnvelopDataWithSettingsEx(IntPtr hCtx, int nFlags, /* EU_ENVELOP_SETTINGS */ int nEnvelopFlags,
            IntPtr pData, IntPtr pEnvelopedData, /* EU_TRANSPORT_TYPES */ int nDataType, int bCalcDPK,
            int bZeroRecipientKey, int bStoreRecipientCertificates, int bPutNotEncryptedData,
            int nCAServerID, int nSubjectType, IntPtr pRecipients,
            int nIDBlockingType, IntPtr pDataEnvelopedData, IntPtr pDataEnvelopedDataLen);
    /// <summary>
    /// nCreateDataType and nFlags by value.
    /// </summary>
    [DllImport(EUSignCP_DLL )]
    private static extern int EUPDFCreateSignerBegin(int nCreateDataType, IntPtr pszDataFilePath, int nFlags,
            IntPtr pszOwnCertKeyID, IntPtr pszPassword, IntPtr pReferenceInfo, IntPtr pSignInfo, IntPtr pSignInfoLen);
    /// <summary>
    /// nCreateDataType, nDataSize and nFlags by value.
    /// </summary>
    [DllImport(EUSignCP_DLL )]
    private static extern int EUPDFCreateSignerEnd(IntPtr hCtx, int nCreateDataType, int nDataSize,
            IntPtr pDigestValue, IntPtr pReferenceInfo, int nFlags, IntPtr pSignInfo, IntPtr pSignInfoLen);
    /// <summary>
    /// bDetached, bHashOnly, bSignerIDAndIssuerSerialPresent and bAddCert by value.
    /// </summary>
    [DllImport(EUSignCP_DLL )]
    private static extern int EUCreateSignerBeginEx(IntPtr hCtx, int bDetached, IntPtr pszOwnCertKeyID,
            int bHashOnly, int bSignerIDAndIssuerSerialPresent, int bAddCert, IntPtr pSignInfo, IntPtr pSigner,
            IntPtr pnSignerLength, IntPtr pnError);
    /// <summary>
    /// One string slot.
    /// </summary>
    [DllImport(EUSignCP_DLL )]
    private static extern int EUGetHostInfo(IntPtr pszHost);
    /// <summary>
    /// The flag comes back through an address.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUIsRemotelyControlled(IntPtr pbIsRemotelyControlled);
    /// <summary>
    /// The length comes back through an address.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUClientsCtxGetLabeledData(IntPtr hClientsCtx, IntPtr pLabel,
        IntPtr pData, IntPtr pDataLength);
    /// <summary>
    /// The length is an int by value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUClientsCtxSetLabeledData(IntPtr hClientsCtx, IntPtr pLabel,
        IntPtr pData, int nDataLength);
    /// <summary>
    /// Handle and label pointer.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUClientsCtxRemoveLabeledData(IntPtr hClientsCtx, IntPtr pLabel);
    /// <summary>
    /// phDev slot and hCtx.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUDevCtxOpenIDCardVirtual(IntPtr phDev, IntPtr hCtx);
    /// <summary>
    /// The first argument is named phDev, yet the other device calls take the handle by value;
    /// nSubjectType and nCmpAddressType are by value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUDevCtxGenerateIDCardISPrivateKey(IntPtr phDev, int nSubjectType,
            IntPtr pszSubjOrg, IntPtr pszSubjOrgUnit, IntPtr pszSubjCN, int nCmpAddressType,
            IntPtr pszCmpAddress, IntPtr pszNewPKCS10CertificateRequest, IntPtr pszNewPKCS10CertificateRequestLen,
            IntPtr pGeneratedPasswords); 
    /// <summary>
    /// nXAdESType, nASiCType and nReferencesCount by value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUXAdESCreateSignerBegin(IntPtr hCtx, int nXAdESType, int nASiCType,
            int nReferencesCount, IntPtr pszFilePath, IntPtr pszOwnCertKeyID, IntPtr pReferenceInfos,
            IntPtr pSignInfo, IntPtr pSignInfoSize, IntPtr pSignedData, IntPtr pSignedDataLength, IntPtr pnError);
    /// <summary>
    /// nXAdESType, nReferencesCount and nFlags by value.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUXAdESCreateSignerEnd(int nXAdESType, IntPtr pszFilePath, IntPtr pszOwnCertKeyID,
            int nReferencesCount, IntPtr pReferenceInfos, int nFlags, IntPtr pSignInfo, IntPtr pSignInfoSize);
    /// <summary>
    /// Two ints by value; only a status returns.
    /// </summary>
    [DllImport(EUSignCP_DLL)]
    private static extern int EUInitializeCertificateStatusCache(int supportedCacheTypes, int storeInFileSettings);
}
