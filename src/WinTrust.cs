using System;
using System.Runtime.InteropServices;

namespace ReSI
{
    /// <summary>
    /// The WINTRUST_DATA of WinVerifyTrust for one file: checked without UI and without revocation
    /// checks. The file info is copied to unmanaged memory.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public UiChoice dwUIChoice;
        public RevocationCheckFlags fdwRevocationChecks;
        public UnionChoice dwUnionChoice;
        public IntPtr pFile;
        public StateAction dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public UIContext dwUIContext;

        public WINTRUST_DATA(WINTRUST_FILE_INFO fileInfo)
        {
            cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA));
            pPolicyCallbackData = IntPtr.Zero;
            pSIPClientData = IntPtr.Zero;
            dwUIChoice = UiChoice.NoUI;
            fdwRevocationChecks = RevocationCheckFlags.None;
            dwUnionChoice = UnionChoice.File;
            pFile = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
            Marshal.StructureToPtr(fileInfo, pFile, false);
            dwStateAction = StateAction.Ignore;
            hWVTStateData = IntPtr.Zero;
            pwszURLReference = IntPtr.Zero;
            dwProvFlags = 0;
            dwUIContext = UIContext.Execute;
        }
    }

    /// <summary>
    /// Unmanaged memory that is freed, by the method it was allocated with, when disposed.
    /// </summary>
    internal sealed class UnmanagedPointer : IDisposable
    {
        private IntPtr _pointer;
        private readonly AllocMethod _method;

        public UnmanagedPointer(IntPtr pointer, AllocMethod method)
        {
            _pointer = pointer;
            _method = method;
        }

        public static implicit operator IntPtr(UnmanagedPointer pointer) => pointer._pointer;

        public void Dispose()
        {
            if (_pointer == IntPtr.Zero)
                return;

            if (_method == AllocMethod.HGlobal)
                Marshal.FreeHGlobal(_pointer);
            else
                Marshal.FreeCoTaskMem(_pointer);
            _pointer = IntPtr.Zero;
        }
    }
}
