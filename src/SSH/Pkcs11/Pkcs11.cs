using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using ReSI.Extensions;

namespace ReSI.SSH.Pkcs11
{
    /// <summary>
    /// A PKCS#11 module (the smart card reader's library) loaded and initialized; disposing it
    /// unloads it, and the last open instance of the module finalizes it.
    /// </summary>
    public class Pkcs11 : IDisposable
    {
        /// <summary>
        /// How long a call into the module may take before it counts as hung.
        /// </summary>
        public static TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(15);

        /// <summary>
        /// The open instances per loaded module. C_Finalize ends the module for the whole process,
        /// so only the last instance to close calls it.
        /// </summary>
        private static readonly Dictionary<IntPtr, int> OpenCounts = new Dictionary<IntPtr, int>();

        private IntPtr _module;

        internal Pkcs11NativeMethods NativeMethods { get; }

        /// <summary>
        /// Loads the module and initializes it; useOsLocking lets it lock with the system's own
        /// mutexes, as calls come from several threads.
        /// </summary>
        public Pkcs11(string modulePath, bool useOsLocking)
        {
            _module = LoadLibrary(modulePath);
            if (_module == IntPtr.Zero)
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Unable to load PKCS#11 module " + modulePath);

            NativeMethods = new Pkcs11NativeMethods(_module);
            var args = new CkCInitializeArgs { Flags = useOsLocking ? CKF.CKF_OS_LOCKING_OK : 0 };
            lock (OpenCounts)
            {
                if (!TimeoutHelper.TryExecute(() => NativeMethods.Initialize(args), Timeout, out var result))
                    throw new Pkcs11Exception("C_Initialize", Ckr.Timeout);
                if (result != Ckr.Ok && result != Ckr.CryptokiAlreadyInitialized)
                    throw new Pkcs11Exception("C_Initialize", result);
                OpenCounts.TryGetValue(_module, out var count);
                OpenCounts[_module] = count + 1;
            }
        }

        public Pkcs11Slot[] GetSlots(bool tokenPresent)
        {
            uint count = 0;
            if (!TimeoutHelper.TryExecute(() => NativeMethods.GetSlotList(tokenPresent, null, ref count), Timeout, out var result))
                throw new Pkcs11Exception("C_GetSlotList", Ckr.Timeout);
            if (result != Ckr.Ok)
                throw new Pkcs11Exception("C_GetSlotList", result);

            var ids = new uint[count];
            if (!TimeoutHelper.TryExecute(() => NativeMethods.GetSlotList(tokenPresent, ids, ref count), Timeout, out result))
                throw new Pkcs11Exception("C_GetSlotList", Ckr.Timeout);
            if (result != Ckr.Ok)
                throw new Pkcs11Exception("C_GetSlotList", result);

            return ids.Take((int)count).Select(id => new Pkcs11Slot(this, id)).ToArray();
        }

        public void Dispose()
        {
            if (_module == IntPtr.Zero)
                return;

            lock (OpenCounts)
            {
                var count = OpenCounts[_module] - 1;
                if (count > 0)
                {
                    OpenCounts[_module] = count;
                }
                else
                {
                    OpenCounts.Remove(_module);
                    TimeoutHelper.TryExecute(() => NativeMethods.FinalizeModule(IntPtr.Zero), Timeout, out _);
                }
            }

            FreeLibrary(_module);
            _module = IntPtr.Zero;
        }

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibrary(string fileName);

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool FreeLibrary(IntPtr module);
    }

    /// <summary>
    /// The module's entry points, bound to the delegates in Enums.cs.
    /// </summary>
    internal class Pkcs11NativeMethods
    {
        public Pkcs11NativeMethods(IntPtr module)
        {
            T Bind<T>(string name) where T : class
            {
                var address = GetProcAddress(module, name);
                if (address == IntPtr.Zero)
                    throw new EntryPointNotFoundException(name);
                return Marshal.GetDelegateForFunctionPointer(address, typeof(T)) as T;
            }

            Initialize = Bind<InitializeDelegate>("C_Initialize");
            FinalizeModule = Bind<FinalizeDelegate>("C_Finalize");
            GetSlotList = Bind<GetSlotListDelegate>("C_GetSlotList");
            GetSlotInfo = Bind<GetSlotInfoDelegate>("C_GetSlotInfo");
            GetTokenInfo = Bind<GetTokenInfoDelegate>("C_GetTokenInfo");
            OpenSession = Bind<OpenSessionDelegate>("C_OpenSession");
            CloseSession = Bind<CloseSessionDelegate>("C_CloseSession");
            Login = Bind<LoginDelegate>("C_Login");
            FindObjectsInit = Bind<FindObjectsInitDelegate>("C_FindObjectsInit");
            FindObjects = Bind<FindObjectsDelegate>("C_FindObjects");
            FindObjectsFinal = Bind<FindObjectsFinalDelegate>("C_FindObjectsFinal");
            GetAttributeValue = Bind<GetAttributeValueDelegate>("C_GetAttributeValue");
            SignInit = Bind<SignInitDelegate>("C_SignInit");
            Sign = Bind<SignDelegate>("C_Sign");
        }

        public InitializeDelegate Initialize { get; }
        public FinalizeDelegate FinalizeModule { get; }
        public GetSlotListDelegate GetSlotList { get; }
        public GetSlotInfoDelegate GetSlotInfo { get; }
        public GetTokenInfoDelegate GetTokenInfo { get; }
        public OpenSessionDelegate OpenSession { get; }
        public CloseSessionDelegate CloseSession { get; }
        public LoginDelegate Login { get; }
        public FindObjectsInitDelegate FindObjectsInit { get; }
        public FindObjectsDelegate FindObjects { get; }
        public FindObjectsFinalDelegate FindObjectsFinal { get; }
        public GetAttributeValueDelegate GetAttributeValue { get; }
        public SignInitDelegate SignInit { get; }
        public SignDelegate Sign { get; }

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Ansi)]
        private static extern IntPtr GetProcAddress(IntPtr module, string name);
    }

    public class Pkcs11Exception : Exception
    {
        public Pkcs11Exception(string method, Ckr result) : base($"{method} failed: {result}")
        {
        }
    }

    public class Pkcs11TokenInfo
    {
        public readonly string Label;
        public readonly Pkcs11TokenFlags TokenFlags;

        internal Pkcs11TokenInfo(uint slotId, CkTokenInfo info)
        {
            Label = Encoding.UTF8.GetString(info.Label).TrimEnd();
            TokenFlags = new Pkcs11TokenFlags(info.Flags);
        }
    }
}
