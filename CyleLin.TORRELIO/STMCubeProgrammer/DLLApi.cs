/*
 * P/Invoke bindings to the native CubeProgrammer_API library, loaded from the relative path in
 * DLL_NAME_86 with the cdecl calling convention throughout. The structs copy native layouts field
 * by field, with fixed-size arrays inlined through ByValArray so Marshal.SizeOf gives a fixed
 * stride for walking arrays of them. The three delegates and the displayCallBacks struct let the
 * native side call back into managed code for progress and log output. WrapperDLL is the managed
 * caller of these entry points.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;

namespace STMCubeProgrammer
{
    static class DLLApi
    {
        /// <summary>
        /// Every import below loads from this relative path, so the dllx86 folder must be findable
        /// through the process's DLL search locations.
        /// </summary>
        public const string DLL_NAME_86 = @"dllx86\CubeProgrammer_API.dll";

        /// <summary>
        /// Header returned by fileOpen: segmentsPtr points to segmentsNbr consecutive segmentData_C
        /// records.
        /// </summary>
        public struct fileData_C
        {
            public int Type;
            public int segmentsNbr;
            public System.IntPtr segmentsPtr;
        }

        /// <summary>
        /// One memory segment: a target address, an element count in size, and a pointer to the
        /// contents.
        /// </summary>
        public struct segmentData_C
        {
            public int address;
            public int size;
            public System.IntPtr data;
        }

        /// <summary>
        /// Field order and array sizes must match the native record, because WrapperDLL steps
        /// through a buffer of these using Marshal.SizeOf as the stride; the inline char arrays
        /// keep their trailing null padding when turned into strings.
        /// </summary>
        public struct dfuDeviceInfo
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
            public char[] usbIndex;
            public int busNumber;
            public int addressNumber;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 100)]
            public char[] productId;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 100)]
            public char[] serialNumber;

            public uint dfuVersion;
        }

        /// <summary>
        /// Callback signatures the native code invokes; Cdecl must match how the library calls
        /// them.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void InitPBar();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void f_LogMessage(int msgType, IntPtr str);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void lBar(int currProgress, int total);

        public struct generalInf
        {
	        public ushort deviceId;
	        public int flashSize;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public char[] type;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
            public char[] cpu;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 100)]
            public char[] name;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 100)]
            public char[] series;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 100)]
            public char[] description;
        }


        /// <summary>
        /// Passed by value to setDisplayCallbacks, each delegate marshalled as a native function
        /// pointer.
        /// </summary>
        public struct displayCallBacks
        {
            [MarshalAs(UnmanagedType.FunctionPtr)]
            public InitPBar initProgressBar;

            [MarshalAs(UnmanagedType.FunctionPtr)]
            public f_LogMessage logMessage;

            [MarshalAs(UnmanagedType.FunctionPtr)]
            public lBar updateProgressBar;

        }

        /// <summary>
        /// Returns the number of DFU devices found; the caller supplies a preallocated buffer for
        /// the device records.
        /// </summary>
        [DllImport(DLL_NAME_86, CallingConvention = CallingConvention.Cdecl)]
        public static extern int getDfuDeviceList(in IntPtr deviceInfo);

        [DllImport(DLL_NAME_86, CallingConvention = CallingConvention.Cdecl)]
        public static extern int checkDeviceConnection();

        [DllImport(DLL_NAME_86, CallingConvention = CallingConvention.Cdecl)]
        public static extern int connectDfuBootloader(IntPtr usbIndex);

        [DllImport(DLL_NAME_86, CallingConvention = CallingConvention.Cdecl)]
        public static extern void disconnect();

        [DllImport(DLL_NAME_86, CallingConvention = CallingConvention.Cdecl)]
        public static extern void deleteInterfaceList();

        [DllImport(DLL_NAME_86, CallingConvention = CallingConvention.Cdecl)]
        public static extern void setDisplayCallbacks(displayCallBacks vsLogMsg);

        [DllImport(DLL_NAME_86, CallingConvention = CallingConvention.Cdecl)]
        public static extern void setVerbosityLevel(int level);

        /// <summary>
        /// Paths are marshalled as UTF-16 strings; skipErase and verify are 0/1 flags.
        /// </summary>
        [DllImport(DLL_NAME_86, CallingConvention = CallingConvention.Cdecl)]
        public static extern int downloadFile([In, MarshalAs(UnmanagedType.LPWStr)] string filePath, uint address, uint skipErase, uint verify, [In, MarshalAs(UnmanagedType.LPWStr)] string binPath);

        [DllImport(DLL_NAME_86, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr getDeviceGeneralInf();


        /// <summary>
        /// Returns a pointer to a native fileData_C describing the parsed file.
        /// </summary>
        [DllImport(DLL_NAME_86, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr fileOpen([MarshalAs(UnmanagedType.LPWStr)] string filePath);
    }
}
