using System;
using System.Runtime.InteropServices;

namespace EmbeddedBrowserShared
{
    /// <summary>
    /// The Windows calls that pass WM_COPYDATA messages between this program and its parent.
    /// </summary>
    public class Win32
    {
        public const int WM_COPYDATA = 0x004A;

        [StructLayout(LayoutKind.Sequential)]
        public struct CopyDataStruct
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }

        [DllImport("kernel32.dll")]
        public static extern IntPtr LocalAlloc(int flag, int size);

        [DllImport("kernel32.dll")]
        public static extern IntPtr LocalFree(IntPtr hMem);

        [DllImport("user32.dll")]
        public static extern int SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, ref CopyDataStruct lParam);
    }

    /// <summary>
    /// The remote desktop virtual channel calls, used to hand data to the local side of the session.
    /// </summary>
    public class WtsApi32
    {
        [DllImport("wtsapi32.dll", SetLastError = true)]
        public static extern IntPtr WTSVirtualChannelOpen(IntPtr hServer, int SessionId, [MarshalAs(UnmanagedType.LPStr)] string pVirtualName);

        [DllImport("wtsapi32.dll", SetLastError = true)]
        public static extern bool WTSVirtualChannelWrite(IntPtr hChannelHandle, byte[] Buffer, int Length, ref int pBytesWritten);

        [DllImport("wtsapi32.dll", SetLastError = true)]
        public static extern bool WTSVirtualChannelClose(IntPtr hChannelHandle);
    }
}
