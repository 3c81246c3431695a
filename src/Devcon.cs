using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace ReSI
{
    /// <summary>
    /// Installs a device driver the way the device console does: a new device of the INF's class
    /// with the hardware ID, registered and given the driver from the INF.
    /// </summary>
    internal static class Devcon
    {
        private const int DicdGenerateId = 0x1;
        private const int SpdrpHardwareId = 0x1;
        private const int DifRegisterDevice = 0x19;
        private const int InstallFlagForce = 0x1;

        public static bool IsAdministrator()
        {
            using (var identity = WindowsIdentity.GetCurrent())
            {
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }

        /// <summary>
        /// False on a failure; the last Win32 error tells why.
        /// </summary>
        public static bool InstallDriver(string inf, string hardwareId)
        {
            var className = new StringBuilder(32);
            if (!SetupDiGetINFClass(inf, out var classGuid, className, className.Capacity, IntPtr.Zero))
                return false;

            var deviceInfoSet = SetupDiCreateDeviceInfoList(ref classGuid, IntPtr.Zero);
            if (deviceInfoSet == new IntPtr(-1))
                return false;

            try
            {
                var deviceInfo = new SpDevinfoData { cbSize = Marshal.SizeOf(typeof(SpDevinfoData)) };
                if (!SetupDiCreateDeviceInfo(deviceInfoSet, className.ToString(), ref classGuid, null, IntPtr.Zero, DicdGenerateId, ref deviceInfo))
                    return false;

                // The hardware ID is a list of strings ending in an empty one.
                var ids = Encoding.Unicode.GetBytes(hardwareId + "\0\0");
                if (!SetupDiSetDeviceRegistryProperty(deviceInfoSet, ref deviceInfo, SpdrpHardwareId, ids, ids.Length))
                    return false;

                if (!SetupDiCallClassInstaller(DifRegisterDevice, deviceInfoSet, ref deviceInfo))
                    return false;
            }
            finally
            {
                SetupDiDestroyDeviceInfoList(deviceInfoSet);
            }

            return UpdateDriverForPlugAndPlayDevices(IntPtr.Zero, hardwareId, inf, InstallFlagForce, out _);
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SpDevinfoData
        {
            public int cbSize;
            public Guid ClassGuid;
            public int DevInst;
            public IntPtr Reserved;
        }

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetupDiGetINFClass(string infName, out Guid classGuid, StringBuilder className, int classNameSize, IntPtr requiredSize);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern IntPtr SetupDiCreateDeviceInfoList(ref Guid classGuid, IntPtr hwndParent);

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetupDiCreateDeviceInfo(IntPtr deviceInfoSet, string deviceName, ref Guid classGuid, string deviceDescription, IntPtr hwndParent, int creationFlags, ref SpDevinfoData deviceInfoData);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiSetDeviceRegistryProperty(IntPtr deviceInfoSet, ref SpDevinfoData deviceInfoData, int property, byte[] propertyBuffer, int propertyBufferSize);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiCallClassInstaller(int installFunction, IntPtr deviceInfoSet, ref SpDevinfoData deviceInfoData);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);

        [DllImport("newdev.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool UpdateDriverForPlugAndPlayDevices(IntPtr hwndParent, string hardwareId, string fullInfPath, int installFlags, out bool rebootRequired);
    }
}
