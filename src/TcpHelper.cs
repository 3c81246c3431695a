using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace ReSI
{
    public static class TcpHelper
    {
        private const int AfInet = 2;
        private const int TcpTableOwnerPidAll = 5;

        /// <summary>
        /// The process that owns the client end of a local TCP connection, read from the system's
        /// TCP table (IPv4); null when it is not found.
        /// </summary>
        public static uint? GetConnectionOwningPid(IPEndPoint remoteEndpoint, IPEndPoint localEndpoint)
        {
            var size = 0;
            GetExtendedTcpTable(IntPtr.Zero, ref size, false, AfInet, TcpTableOwnerPidAll, 0);
            var table = Marshal.AllocHGlobal(size);
            try
            {
                if (GetExtendedTcpTable(table, ref size, false, AfInet, TcpTableOwnerPidAll, 0) != 0)
                    return null;

                var count = Marshal.ReadInt32(table);
                var rowSize = Marshal.SizeOf(typeof(MibTcpRowOwnerPid));
                for (var i = 0; i < count; i++)
                {
                    var row = (MibTcpRowOwnerPid)Marshal.PtrToStructure(table + 4 + i * rowSize, typeof(MibTcpRowOwnerPid));
                    // The client's socket has the accepted connection's ends the other way round.
                    if (Matches(row.LocalAddr, row.LocalPort, remoteEndpoint) && Matches(row.RemoteAddr, row.RemotePort, localEndpoint))
                        return row.OwningPid;
                }

                return null;
            }
            finally
            {
                Marshal.FreeHGlobal(table);
            }
        }

        private static bool Matches(uint address, uint port, IPEndPoint endpoint)
        {
            var ipv4 = endpoint.Address.IsIPv4MappedToIPv6 ? endpoint.Address.MapToIPv4() : endpoint.Address;
            return ipv4.AddressFamily == AddressFamily.InterNetwork
                   && new IPAddress(address).Equals(ipv4)
                   && IPAddress.NetworkToHostOrder((short)port) == (short)endpoint.Port;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct MibTcpRowOwnerPid
        {
            public uint State;
            public uint LocalAddr;
            public uint LocalPort;
            public uint RemoteAddr;
            public uint RemotePort;
            public uint OwningPid;
        }

        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern uint GetExtendedTcpTable(IntPtr table, ref int size, bool order, int addressFamily, int tableClass, uint reserved);
    }
}
