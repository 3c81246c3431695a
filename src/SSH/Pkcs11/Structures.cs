using System;
using System.Runtime.InteropServices;

namespace ReSI.SSH.Pkcs11
{
  /// <summary>
  /// Flag bits of the PKCS#11 info structures and calls.
  /// </summary>
  public static class CKF
  {
    public const uint CKF_OS_LOCKING_OK = 0x00000002;
    public const uint CKF_LOGIN_REQUIRED = 0x00000004;
    public const uint CKF_PROTECTED_AUTHENTICATION_PATH = 0x00000100;
    public const uint CKF_TOKEN_INITIALIZED = 0x00000400;
    public const uint CKF_USER_PIN_LOCKED = 0x00040000;
  }

  [StructLayout( LayoutKind.Sequential, Pack = 1 )]
  public struct CkVersion
  {
    public byte Major;
    public byte Minor;

    public override string ToString() => $"{Major}.{Minor}";
  }

  [StructLayout( LayoutKind.Sequential, Pack = 1 )]
  public struct CkMechanism
  {
    public uint Mechanism;
    public IntPtr Parameter;
    public uint ParameterLen;
  }

  /// <summary>
  /// Value points to unmanaged memory of ValueLen bytes, or is zero to ask for the length.
  /// </summary>
  [StructLayout( LayoutKind.Sequential, Pack = 1 )]
  public struct CkAttribute
  {
    public uint Type;
    public IntPtr Value;
    public uint ValueLen;
  }

  [StructLayout( LayoutKind.Sequential, Pack = 1 )]
  public struct CkSessionInfo
  {
    public uint SlotId;
    public uint State;
    public uint Flags;
    public uint DeviceError;
  }

  /// <summary>
  /// Same packing rule as CkInfo; the text fields are blank-padded.
  /// </summary>
  [StructLayout( LayoutKind.Sequential, Pack = 1 )]
  public struct CkTokenInfo
  {
    [MarshalAs( UnmanagedType.ByValArray, SizeConst = 32 )]
    public byte[] Label;

    [MarshalAs( UnmanagedType.ByValArray, SizeConst = 32 )]
    public byte[] ManufacturerId;

    [MarshalAs( UnmanagedType.ByValArray, SizeConst = 16 )]
    public byte[] Model;

    [MarshalAs( UnmanagedType.ByValArray, SizeConst = 16 )]
    public byte[] SerialNumber;

    public uint Flags;
    public uint MaxSessionCount;
    public uint SessionCount;
    public uint MaxRwSessionCount;
    public uint RwSessionCount;
    public uint MaxPinLen;
    public uint MinPinLen;
    public uint TotalPublicMemory;
    public uint FreePublicMemory;
    public uint TotalPrivateMemory;
    public uint FreePrivateMemory;
    public CkVersion HardwareVersion;
    public CkVersion FirmwareVersion;

    [MarshalAs( UnmanagedType.ByValArray, SizeConst = 16 )]
    public byte[] UtcTime;
  }

  /// <summary>
  /// A class, so the InitializeDelegate passes it by reference as C_Initialize expects.
  /// </summary>
  [StructLayout( LayoutKind.Sequential, Pack = 1 )]
  public class CkCInitializeArgs
  {
    public IntPtr CreateMutex;
    public IntPtr DestroyMutex;
    public IntPtr LockMutex;
    public IntPtr UnlockMutex;
    public uint Flags;
    public IntPtr Reserved;
  }
}
