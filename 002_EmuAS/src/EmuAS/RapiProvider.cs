/*
 * Reports whether a RAPI device connection comes up within a timeout: ActiveSyncConnected starts
 * RAPI initialization with CeRapiInitEx, waits on the returned event handle, then calls
 * CeRapiUninit and maps the wait result to a bool.
 */
using System.Runtime.InteropServices;

namespace EmuAS
{
    public class RapiProvider
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct RAPIINIT
        {
            public uint cbSize;
            public uint heRapiInit;
            public uint hrRapiInit;
        };

        public const uint E_FAIL = 0x80004005;
        public const uint NO_ERROR = 0x00000000;
        public const uint WAIT_OBJECT_0 = 0x00000000;

        [DllImport("rapi.Dll")]
        public static extern uint CeRapiInitEx(ref RAPIINIT rapiInit);

        [DllImport("rapi.Dll")]
        public static extern uint CeRapiUninit();

        [DllImport("kernel32.Dll")]
        public static extern uint WaitForSingleObject(uint hObject, uint dwTimeout);

        public static bool ActiveSyncConnected(int nTimeout) {
            bool             IsConnected = false;
            uint             hr;
            RapiProvider.RAPIINIT  RapiInit;

            RapiInit = new RapiProvider.RAPIINIT();
            // RAPIINIT has three uints, so cbSize becomes 12.
            RapiInit.cbSize = (uint)Marshal.SizeOf(RapiInit);

            hr = RapiProvider.CeRapiInitEx(ref RapiInit);
            // If initialization fails, the method returns false without calling CeRapiUninit.
            if (hr != RapiProvider.NO_ERROR) {
                return IsConnected;
            }

            // nTimeout is in milliseconds; -1 casts to 0xFFFFFFFF, which waits indefinitely.
            hr = RapiProvider.WaitForSingleObject(RapiInit.heRapiInit, (uint)nTimeout);

            RapiProvider.CeRapiUninit();

            // A timeout or any other wait result gives false.
            IsConnected = hr == RapiProvider.WAIT_OBJECT_0 ? true : false;

            return IsConnected;
        }
    }
}
