/*
 * Collects Win32 declarations and small helpers used around the window loop: memory status, timer
 * resolution and high-resolution counters, monitor queries, key and mouse capture, message peeking
 * and clipboard-chain registration. The structs and enums mirror native records and constants, so
 * their field order and numeric values are what the native side reads and writes. The static
 * helpers split and pack the 16-bit halves of message parameters, test a key through
 * GetAsyncKeyState, and fill a MEMORYSTATUSEX to report installed physical memory. Everything is
 * static, and nothing is held between calls.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace XnaUtils
{
    public class NativeMethods
    {
        /// <summary>
        /// The private constructor keeps the class from being instantiated, since every member is
        /// static.
        /// </summary>
        private NativeMethods()
        {
        }

        // Define _MEMORYSTATUSEX  structures
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct MEMORYSTATUSEX
        {
            /// <summary>
            /// dwLength must hold the struct's byte size before the native call reads the struct;
            /// GetTotalMemory sets it.
            /// </summary>
            public int dwLength;
            public int dwMemoryLoad;
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }

        // Use this API to get memory status info
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);

        /// <summary>
        /// Each value is a distinct bit, so several buttons can be combined in one mask and tested
        /// with a bitwise AND.
        /// </summary>
        public enum MouseButtons : int
        {
            Left = 0x01,
            Right = 0x02,
            Middle = 0x10,
            Side1 = 0x20,
            Side2 = 0x40
        }


        /// <summary>
        /// The period is in milliseconds and sets the minimum resolution of system timers for the
        /// process.
        /// </summary>
        [DllImport("winmm.dll")]
        [SuppressUnmanagedCodeSecurity]
        public static extern IntPtr timeBeginPeriod(System.UInt32 period);

        [DllImport("NativeCppUtils.dll")]
        [SuppressUnmanagedCodeSecurity]
        public static extern float ProcSpeedCalc();

        /// <summary>
        /// Elapsed time is the difference of two QueryPerformanceCounter readings divided by this
        /// frequency: with a frequency of 10,000,000 and a difference of 250,000 counts, 0.025
        /// seconds have passed.
        /// </summary>
        [DllImport("kernel32")]
        [SuppressUnmanagedCodeSecurity]
        public static extern bool QueryPerformanceFrequency(ref long PerformanceFrequency);

        [DllImport("kernel32")]
        [SuppressUnmanagedCodeSecurity]
        public static extern bool QueryPerformanceCounter(ref long PerformanceCount);

        /// <summary>
        /// info.Size has to be set to the struct's byte size before the call, because the native
        /// function checks it: 4 + 16 + 16 + 4 = 40.
        /// </summary>
        [DllImport("User32.dll", CharSet = CharSet.Auto)]
        [SuppressUnmanagedCodeSecurity]
        public static extern bool GetMonitorInfo(IntPtr hWnd, ref MonitorInformation info);

        [DllImport("User32.dll", CharSet = CharSet.Auto)]
        [SuppressUnmanagedCodeSecurity]
        public static extern IntPtr MonitorFromWindow(IntPtr hWnd, uint flags);

        [DllImport("User32.dll", CharSet = CharSet.Auto)]
        [SuppressUnmanagedCodeSecurity]
        public static extern short GetAsyncKeyState(uint key);

        /// <summary>
        /// SetCapture sends all mouse input to the window until ReleaseCapture is called, so the
        /// two calls must be paired.
        /// </summary>
        [DllImport("User32.dll", CharSet = CharSet.Auto)]
        [SuppressUnmanagedCodeSecurity]
        public static extern IntPtr SetCapture(IntPtr handle);

        [DllImport("User32.dll", CharSet = CharSet.Auto)]
        [SuppressUnmanagedCodeSecurity]
        public static extern bool ReleaseCapture();

        [DllImport("User32.dll", CharSet = CharSet.Auto)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int GetCaretBlinkTime();

        /// <summary>
        /// Reads from the calling thread's message queue. The flags decide whether the message is
        /// removed, and the result is false when nothing matches the filter.
        /// </summary>
        [DllImport("User32.dll", CharSet = CharSet.Auto)]
        [SuppressUnmanagedCodeSecurity]
        public static extern bool PeekMessage(out NativeMethods.Message msg, IntPtr hWnd, uint messageFilterMin, uint messageFilterMax, uint flags);



        /// <summary>
        /// All the message id's for debugging Window Messages.
        /// </summary>
        public enum WindowMessage : uint
        {
            Destroy = 0x0002,
            Activate = 0x0006,
            Close = 0x0010,
            Quit = 0x0012,
            Paint = 0x000F,
            SetCursor = 0x0020,
            ActivateApplication = 0x001C,
            EnterMenuLoop = 0x211,
            ExitMenuLoop = 0x212,
            NonClientHitTest = 0x84,
            PowerBroadcast = 0x0218,
            SystemCommand = 0x112,
            GetMinMax = 0x24,

            KeyDown = 0x0100,
            KeyUp = 0x0101,
            Character = 0x0102,
            SystemKeyDown = 0x0104,
            SystemKeyUp = 0x0105,
            SystemCharacter = 0x0106,

            MouseMove = 0x0200,
            LeftButtonDown = 0x0201,
            LeftButtonUp = 0x0202,
            LeftButtonDoubleClick = 0x0203,
            RightButtonDown = 0x0204,
            RightButtonUp = 0x0205,
            RightButtonDoubleClick = 0x0206,
            MiddleButtonDown = 0x0207,
            MiddleButtonUp = 0x0208,
            MiddleButtonDoubleClick = 0x0209,
            MouseWheel = 0x020A,
            XButtonDown = 0x020B,
            XButtonUp = 0x020C,
            XButtonDoubleClick = 0x020D,

            MouseFirst = 0x0200,
            MouseLast = 0x020D,

            EnterSizeMove = 0x0231,
            ExitSizeMove = 0x0232,

            Size = 0x0005,
            // minimize & restore
            SC_MINIMIZE = 0xF020,
            /// <summary>
            /// SC_MINIMIZE, SC_RESTORE and SC_MAXIMIZE are system command codes read from the
            /// wParam of a SystemCommand message, not message ids.
            /// </summary>
            SC_RESTORE = 0xF120,
            SC_MAXIMIZE = 0xF030,

            /// <summary>
            /// These two arrive only at a window that has registered itself with
            /// SetClipboardViewer.
            /// </summary>
            WM_DRAWCLIPBOARD = 0x0308,
            WM_CHANGECBCHAIN = 0x030D
        }

        /// <summary>
        /// Field order and sizes mirror the native MSG record that PeekMessage fills, so the fields
        /// must not be reordered. p holds the cursor position at the time the message was posted.
        /// </summary>
        public struct Message
        {
            public IntPtr hWnd;
            public WindowMessage msg;
            public IntPtr wParam;
            public IntPtr lParam;
            public uint time;
            public System.Drawing.Point p;
        }

        public struct MonitorInformation
        {
            public uint Size;
            public System.Drawing.Rectangle MonitorRectangle;
            public System.Drawing.Rectangle WorkRectangle;
            public uint Flags;
        }

        /// <summary>
        /// Mirrors the record whose address arrives in lParam with a GetMinMax message. Changing
        /// MinTrackSize or MaxTrackSize there limits how far the window can be resized.
        /// </summary>
        public struct MinMaxInformation
        {
            public System.Drawing.Point reserved;
            public System.Drawing.Point MaxSize;
            public System.Drawing.Point MaxPosition;
            public System.Drawing.Point MinTrackSize;
            public System.Drawing.Point MaxTrackSize;
        }

        /// <summary>
        /// Returns the next window in the clipboard viewer chain. ChangeClipboardChain needs that
        /// handle as hWndNewNext when this window leaves the chain.
        /// </summary>
        [DllImport("User32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr
        SetClipboardViewer(IntPtr hWnd);

        [DllImport("User32.dll", CharSet = CharSet.Auto)]
        public static extern bool
        ChangeClipboardChain(IntPtr hWndRemove, IntPtr hWndNewNext);


        // Get a handle to the foreground window.
        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        //
        // Helpers
        //
        public static short LoWord(uint l)
        {
            // The cast keeps the sign, so a low word of 0xFFFF reads as -1. This lets negative
            // screen coordinates packed into lParam come back correctly.
            return (short)(l & 0xffff);
        }
        public static short HiWord(uint l)
        {
            // The shift drops the low word, and the cast to short sign-extends the rest:
            // 0xFFFF0000 gives -1.
            return (short)(l >> 16);
        }
        public static uint MakeUInt32(short l, short r)
        {
            // l goes into the low word and r into the high word. Masking both first stops a
            // negative l from filling the high half, so MakeUInt32(-1, 2) is 0x0002FFFF.
            return (uint)(l & 0xffff | (r & 0xffff) << 16);
        }
        public static bool IsKeyDown(System.Windows.Forms.Keys key)
        {
            // The Keys value is passed straight through as the virtual-key code, so it must be a
            // plain key with no modifier flags combined in.
            int keyState = GetAsyncKeyState((uint)key);

            // The high bit of the returned short is set while the key is held down at the moment
            // of the call.
            return (keyState & 0x8000) != 0;
        }
        public static ulong GetTotalMemory()
        {
            // Use new structure
            MEMORYSTATUSEX memStatusEX = new MEMORYSTATUSEX();
            // 64 is the struct's size: two 4-byte ints plus seven 8-byte ulongs.
            memStatusEX.dwLength = 64;
            bool bReturn = GlobalMemoryStatusEx(ref memStatusEX);
            // Return TotalPhysicalMemory value
            return memStatusEX.ullTotalPhys;
        }

    }


}
