/*
 * Declares the managed side of the PKCS#11 (Cryptoki) C interface: structs the native library
 * fills with library and slot information, and enums for attribute types, mechanisms, object
 * classes, return codes and user types. It also declares cdecl delegate types for the library's
 * entry points. Each delegate returns a Ckr code, with Ok at 0, and handles, slot ids, counts and
 * lengths all travel as uint. The usual order is initialize, list slots, open a session and log
 * in. Next come object searches or key generation, with each Init call before its operation, and
 * finally log out, close the session and finalize.
 */
using System;
using System.Runtime.InteropServices;

namespace ReSI.SSH.Pkcs11
{
  /// <summary>
  /// Pack = 1 lays out the fields with no padding, so sizes and offsets must match the native
  /// structure byte for byte. The fixed 32-byte arrays receive blank-padded text, not
  /// null-terminated strings.
  /// </summary>
  [StructLayout( LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode )]
  public struct CkInfo
  {
    public CkVersion CryptokiVersion;

    [MarshalAs( UnmanagedType.ByValArray, SizeConst = 32 )]
    public byte[] ManufacturerId;

    public uint Flags;

    [MarshalAs( UnmanagedType.ByValArray, SizeConst = 32 )]
    public byte[] LibraryDescription;

    public CkVersion LibraryVersion;
  }

  /// <summary>
  /// Description is a fixed 64-byte array and ManufacturerId a 32-byte one, both copied in by value
  /// when GetSlotInfoDelegate fills the struct through its ref parameter.
  /// </summary>
  [StructLayout( LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode )]
  public struct CkSlotInfo
  {
    [MarshalAs( UnmanagedType.ByValArray, SizeConst = 64 )]
    public byte[] Description;

    [MarshalAs( UnmanagedType.ByValArray, SizeConst = 32 )]
    public byte[] ManufacturerId;

    public uint Flags;

    public CkVersion HardwareVersion;

    public CkVersion FirmwareVersion;
  }

  /// <summary>
  /// Only the numeric values reach native code, so member order does not matter and Sensitive at
  /// 0x103 works although it is listed last.
  /// </summary>
  public enum Cka : uint
  {
    Class = 0x00000000,
    Token = 0x00000001,
    Private = 0x00000002,
    Label = 0x00000003,
    Value = 0x00000011,
    CertificateType = 0x00000080,
    Subject = 0x00000101,
    Id = 0x00000102,
    Encrypt = 0x00000104,
    Decrypt = 0x00000105,
    Wrap = 0x00000106,
    Unwrap = 0x00000107,
    Sign = 0x00000108,
    SignRecover = 0x00000109,
    Verify = 0x0000010A,
    VerifyRecover = 0x0000010B,
    Modulus = 0x00000120,
    ModulusBits = 0x00000121,
    PublicExponent = 0x00000122,
    Sensitive = 0x00000103
  }

  /// <summary>
  /// Mechanism codes: RsaPkcsKeyPairGen for GenerateKeyPairDelegate, RsaPkcs for the sign, verify
  /// and decrypt Init calls.
  /// </summary>
  public enum Ckm : uint
  {
    RsaPkcsKeyPairGen = 0x00000000,
    RsaPkcs = 0x00000001
  }

  /// <summary>
  /// Object classes, matched against the Class attribute in a search template to pick certificates,
  /// public keys or private keys.
  /// </summary>
  public enum Cko : uint
  {
    Certificate = 0x00000001,
    PublicKey = 0x00000002,
    PrivateKey = 0x00000003
  }

  /// <summary>
  /// Return codes of every delegate below, and only Ok means success. Codes at or above
  /// VendorDefined belong to the library vendor.
  /// </summary>
  public enum Ckr : uint
  {
    Ok = 0x00000000,
    Cancel = 0x00000001,
    HostMemory = 0x00000002,
    SlotIDInvalid = 0x00000003,
    GeneralError = 0x00000005,
    FunctionFailed = 0x00000006,
    ArgumentsBad = 0x00000007,
    NoEvent = 0x00000008,
    NeedToCreateThreads = 0x00000009,
    CantLock = 0x0000000A,
    AttributeReadOnly = 0x00000010,
    AttributeSensitive = 0x00000011,
    AttributeTypeInvalid = 0x00000012,
    AttributeValueInvalid = 0x00000013,
    DataInvalid = 0x00000020,
    DataLenRange = 0x00000021,
    DeviceError = 0x00000030,
    DeviceMemory = 0x00000031,
    DeviceRemoved = 0x00000032,
    EncryptedDataInvalid = 0x00000040,
    EncryptedDataLenRange = 0x00000041,
    FunctionCanceled = 0x00000050,
    FunctionNotParallel = 0x00000051,
    FunctionNotSupported = 0x00000054,
    KeyHandleInvalid = 0x00000060,
    KeySizeRange = 0x00000062,
    KeyTypeInconsistent = 0x00000063,
    KeyNotNeeded = 0x00000064,
    KeyChanged = 0x00000065,
    KeyNeeded = 0x00000066,
    KeyIndigestible = 0x00000067,
    KeyFunctionNotPermitted = 0x00000068,
    KeyNotWrappable = 0x00000069,
    KeyUnextractable = 0x0000006A,
    MechanismInvalid = 0x00000070,
    MechanismParamInvalid = 0x00000071,
    ObjectHandleInvalid = 0x00000082,
    OperationActive = 0x00000090,
    OperationNotInitialized = 0x00000091,
    PinIncorrect = 0x000000A0,
    PinInvalid = 0x000000A1,
    PinLenRange = 0x000000A2,
    PinExpired = 0x000000A3,
    PinLocked = 0x000000A4,
    SessionClosed = 0x000000B0,
    SessionCount = 0x000000B1,
    SessionHandleInvalid = 0x000000B3,
    SessionParallelNotSupported = 0x000000B4,
    SessionReadOnly = 0x000000B5,
    SessionExists = 0x000000B6,
    SessionReadOnlyExists = 0x000000B7,
    SessionReadWriteSoExists = 0x000000B8,
    SignatureInvalid = 0x000000C0,
    SignatureLenRange = 0x000000C1,
    TemplateIncomplete = 0x000000D0,
    TemplateInconsistent = 0x000000D1,
    TokenNotPresent = 0x000000E0,
    TokenNotRecognized = 0x000000E1,
    TokenWriteProtected = 0x000000E2,
    UnwrappingKeyHandleInvalid = 0x000000F0,
    UnwrappingKeySizeRange = 0x000000F1,
    UnwrappingKeyTypeInconsistent = 0x000000F2,
    UserAlreadyLoggedIn = 0x00000100,
    UserNotLoggedIn = 0x00000101,
    UserPinNotInitialized = 0x00000102,
    UserTypeInvalid = 0x00000103,
    UserAnotherAlreadyLoggedIn = 0x00000104,
    UserTooManyTypes = 0x00000105,
    WrappedKeyInvalid = 0x00000110,
    WrappedKeyLenRange = 0x00000112,
    WrappingKeyHandleInvalid = 0x00000113,
    WrappingKeySizeRange = 0x00000114,
    WrappingKeyTypeInconsistent = 0x00000115,
    RandomSeedNotSupported = 0x00000120,
    RandomNoRng = 0x00000121,
    DomainParamsInvalid = 0x00000130,
    BufferTooSmall = 0x00000150,
    SavedStateInvalid = 0x00000160,
    InformationSensitive = 0x00000170,
    StateUnsaveable = 0x00000180,
    CryptokiNotInitialized = 0x00000190,
    CryptokiAlreadyInitialized = 0x00000191,
    MutexBad = 0x000001A0,
    MutexNotLocked = 0x000001A1,
    NewPinMode = 0x000001B0,
    NextOtp = 0x000001B1,
    FunctionRejected = 0x00000200,
    VendorDefined = 0x80000000,
    Timeout = 0x99999999
  }

  /// <summary>
  /// User types passed as the uint userType of LoginDelegate; So is the security officer.
  /// </summary>
  public enum Cku : uint
  {
    So = 0,
    User = 1,
    ContextSpecific = 2
  }

  [UnmanagedFunctionPointer( CallingConvention.Cdecl )]
  internal delegate Ckr CloseSessionDelegate( uint session );

  /// <summary>
  /// Needs a prior DecryptInitDelegate call on the same session. dataLen goes in as the buffer size
  /// and comes back as the plaintext length, and a null data buffer only reports the length needed.
  /// </summary>
  [UnmanagedFunctionPointer( CallingConvention.Cdecl )]
  internal delegate Ckr DecryptDelegate(
    uint session,
    byte[] encryptedData,
    uint encryptedDataLen,
    byte[] data,
    ref uint dataLen
  );

  [UnmanagedFunctionPointer( CallingConvention.Cdecl )]
  internal delegate Ckr DecryptInitDelegate(
    uint session,
    ref CkMechanism mechanism,
    uint key
  );

  /// <summary>
  /// Shuts the library down for this process; reserved is passed as IntPtr.Zero.
  /// </summary>
  [UnmanagedFunctionPointer( CallingConvention.Cdecl )]
  internal delegate Ckr FinalizeDelegate( IntPtr reserved );

  /// <summary>
  /// Writes up to maxObjectCount handles into objectId and sets objectCount to how many it wrote;
  /// zero means the search is exhausted. Example: three matches read with a maximum of 2 give
  /// counts of 2, then 1, then 0.
  /// </summary>
  [UnmanagedFunctionPointer( CallingConvention.Cdecl )]
  internal delegate Ckr FindObjectsDelegate(
    uint session,
    uint[] objectId,
    uint maxObjectCount,
    ref uint objectCount
  );

  /// <summary>
  /// Ends the search begun by FindObjectsInitDelegate. A session allows one active search at a
  /// time, so this must run before the next init.
  /// </summary>
  [UnmanagedFunctionPointer( CallingConvention.Cdecl )]
  internal delegate Ckr FindObjectsFinalDelegate( uint session );

  /// <summary>
  /// Starts a search for objects matching all count entries of template; count 0 matches every
  /// object visible to the session.
  /// </summary>
  [UnmanagedFunctionPointer( CallingConvention.Cdecl )]
  internal delegate Ckr FindObjectsInitDelegate(
    uint session,
    CkAttribute[] template,
    uint count
  );

  /// <summary>
  /// Takes two separate attribute templates, each with its own count, and writes both new object
  /// handles through the ref parameters.
  /// </summary>
  [UnmanagedFunctionPointer( CallingConvention.Cdecl )]
  internal delegate Ckr GenerateKeyPairDelegate(
    uint session,
    ref CkMechanism mechanism,
    CkAttribute[] publicKeyTemplate,
    uint publicKeyAttributeCount,
    CkAttribute[] privateKeyTemplate,
    uint privateKeyAttributeCount,
    ref uint publicKey,
    ref uint privateKey
  );

  /// <summary>
  /// [In][Out] copies the template back after the call, so the values or lengths the library writes
  /// into each CkAttribute reach the caller.
  /// </summary>
  [UnmanagedFunctionPointer( CallingConvention.Cdecl )]
  internal delegate Ckr GetAttributeValueDelegate(
    uint session,
    uint objectId,
    [In] [Out] CkAttribute[] template,
    uint count
  );

  [UnmanagedFunctionPointer( CallingConvention.Cdecl )]
  internal delegate Ckr GetInfoDelegate( ref CkInfo info );

  [UnmanagedFunctionPointer( CallingConvention.Cdecl )]
  internal delegate Ckr GetSessionInfoDelegate(
    uint session,
    ref CkSessionInfo info
  );

  [UnmanagedFunctionPointer( CallingConvention.Cdecl )]
  internal delegate Ckr GetSlotInfoDelegate( uint slotId, ref CkSlotInfo info );

  /// <summary>
  /// U1 marshals tokenPresent as one byte, the size of the Cryptoki boolean. Pass a null slotList
  /// first to learn count, then pass an array of that size. Example: with two slots, the first call
  /// sets count to 2.
  /// </summary>
  [UnmanagedFunctionPointer( CallingConvention.Cdecl )]
  internal delegate Ckr GetSlotListDelegate(
    [MarshalAs( UnmanagedType.U1 )] bool tokenPresent,
    uint[] slotList,
    ref uint count
  );

  [UnmanagedFunctionPointer( CallingConvention.Cdecl )]
  internal delegate Ckr GetTokenInfoDelegate(
    uint slotId,
    ref CkTokenInfo info
  );

  /// <summary>
  /// Must precede every other call; a second call returns CryptokiAlreadyInitialized.
  /// </summary>
  [UnmanagedFunctionPointer( CallingConvention.Cdecl )]
  internal delegate Ckr InitializeDelegate( CkCInitializeArgs initArgs );

  /// <summary>
  /// The PIN is sent as raw bytes with an explicit pinLen, so no terminator is needed; userType
  /// takes a Cku value.
  /// </summary>
  [UnmanagedFunctionPointer( CallingConvention.Cdecl )]
  internal delegate Ckr LoginDelegate(
    uint session,
    uint userType,
    byte[] pin,
    uint pinLen
  );

  [UnmanagedFunctionPointer( CallingConvention.Cdecl )]
  internal delegate Ckr LogoutDelegate( uint session );

  /// <summary>
  /// Writes the new session handle into session. flags must include the serial-session bit, or the
  /// library answers SessionParallelNotSupported.
  /// </summary>
  [UnmanagedFunctionPointer( CallingConvention.Cdecl )]
  internal delegate Ckr OpenSessionDelegate(
    uint slotId,
    uint flags,
    IntPtr application,
    IntPtr notify,
    ref uint session
  );

  /// <summary>
  /// Needs a prior SignInitDelegate call. signatureLen works like Decrypt's dataLen: buffer size
  /// in, signature length out.
  /// </summary>
  [UnmanagedFunctionPointer( CallingConvention.Cdecl )]
  internal delegate Ckr SignDelegate(
    uint session,
    byte[] data,
    uint dataLen,
    byte[] signature,
    ref uint signatureLen
  );

  [UnmanagedFunctionPointer( CallingConvention.Cdecl )]
  internal delegate Ckr SignInitDelegate(
    uint session,
    ref CkMechanism mechanism,
    uint key
  );

  /// <summary>
  /// Unlike Sign, signatureLen is passed by value because the signature is only read; a mismatch
  /// returns SignatureInvalid or SignatureLenRange.
  /// </summary>
  [UnmanagedFunctionPointer( CallingConvention.Cdecl )]
  internal delegate Ckr VerifyDelegate(
    uint session,
    byte[] data,
    uint dataLen,
    byte[] signature,
    uint signatureLen
  );

  [UnmanagedFunctionPointer( CallingConvention.Cdecl )]
  internal delegate Ckr VerifyInitDelegate(
    uint session,
    ref CkMechanism mechanism,
    uint key
  );

  /// <summary>
  /// Reports in slot the slot whose state changed; with the non-blocking flag it returns NoEvent
  /// when nothing is pending.
  /// </summary>
  [UnmanagedFunctionPointer( CallingConvention.Cdecl )]
  internal delegate Ckr WaitForSlotEventDelegate(
    uint flags,
    ref uint slot,
    IntPtr reserved
  );
}
