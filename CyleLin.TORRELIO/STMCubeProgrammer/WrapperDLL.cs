/*
 * Managed layer over DLLApi that turns native pointers, fixed-size char arrays and integer return
 * codes into .NET lists, strings and the DLLError enum. Init registers three static callbacks with
 * the library; they forward progress and filtered log messages to the public delegate fields
 * mLogMessage, mInitProgress and mUpdateProgress when those are set. The static displayCallBack
 * field keeps the registered delegates reachable, and verbosityLevel, set by SetVerbosityLevel,
 * decides which verbose log messages get through. A typical use lists DFU devices, connects to one
 * by its usbIndex, downloads a firmware file, then disconnects.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace STMCubeProgrammer
{
    class WrapperDLL
    {
        /// <summary>
        /// Values match the integer msgType sent by the native log callback: Normal is 0 up to
        /// Error at 5, and Verbosity_1 to Verbosity_3 are 6, 7 and 8.
        /// </summary>
        public enum MsgType
        {
            Normal = 0,      
            Info,
            GreenInfo,
            Title,
            Warning,
            Error,
            Verbosity_1,
            Verbosity_2,
            Verbosity_3,
            GreenInfoNoPopup,
            WarningNoPopup,
            ErrorNoPopup
        }

        /// <summary>
        /// Passed to the library unchanged and also stored for log filtering; NO_PROGRESS_BAR is 4,
        /// above every level VerbosityLevel names.
        /// </summary>
        public enum DLLVerbosityLevel
        {
            CUBEPROGRAMMER_VER_LEVEL_NONE = 0,
            CUBEPROGRAMMER_VER_LEVEL_ONE,
            CUBEPROGRAMMER_VER_LEVEL_TWO,
            CUBEPROGRAMMER_VER_LEVEL_DEBUG,

            CUBEPROGRAMMER_NO_PROGRESS_BAR = 4
        }

        /// <summary>
        /// Thresholds against which verbosityLevel is compared in LogMessageCallback.
        /// </summary>
        enum VerbosityLevel
        {
            VERBOSITY_LEVEL_0,
            VERBOSITY_LEVEL_1,
            VERBOSITY_LEVEL_2,
            VERBOSITY_LEVEL_3
        }

        /// <summary>
        /// Native return codes are cast straight to this enum, so the numbers must match the
        /// library's; a code not listed becomes an unnamed enum value rather than an error.
        /// </summary>
        public enum DLLError
        {
            CUBEPROGRAMMER_NO_ERROR = 0,
            CUBEPROGRAMMER_ERROR_NOT_CONNECTED = -1,
            CUBEPROGRAMMER_ERROR_NO_DEVICE = -2,
	        CUBEPROGRAMMER_ERROR_CONNECTION = -3,
	        CUBEPROGRAMMER_ERROR_NO_FILE = -4,
	        CUBEPROGRAMMER_ERROR_NOT_SUPPORTED = -5,
	        CUBEPROGRAMMER_ERROR_INTERFACE_NOT_SUPPORTED = -6,
	        CUBEPROGRAMMER_ERROR_NO_MEM = -7,
	        CUBEPROGRAMMER_ERROR_WRONG_PARAM = -8,
	        CUBEPROGRAMMER_ERROR_READ_MEM = -9,
	        CUBEPROGRAMMER_ERROR_WRITE_MEM = -10,
	        CUBEPROGRAMMER_ERROR_ERASE_MEM = -11,
	        CUBEPROGRAMMER_ERROR_UNSUPPORTED_FILE_FORMAT = -12,
	        CUBEPROGRAMMER_ERROR_REFRESH_REQUIRED = -13,
	        CUBEPROGRAMMER_ERROR_NO_SECURITY = -14,
	        CUBEPROGRAMMER_ERROR_CHANGE_FREQ = -15,
	        CUBEPROGRAMMER_ERROR_OTHER = -99,
        }

        /// <summary>
        /// Managed-side callback shapes; FLogMessage receives a string already converted from the
        /// native pointer.
        /// </summary>
        public delegate void FLogMessage(int msgType, string str);
        public delegate void FInitProgress();
        public delegate void FUpdateProgress(int currProgress, int total);

        //save the object in the memory to avoid its deallocation before CLI usage and to get back it


        private static void InitProgressBarCallback()
        {
            // Invoked by native code; does nothing until a caller assigns mInitProgress.
            if (mInitProgress != null) mInitProgress();
        }

        private static void UpdateProgressBarCallback(int currProgress, int total)
        {
            if (mUpdateProgress != null) mUpdateProgress(currProgress, total);
        }

        /// <summary>
        /// Non-verbose types (0-5 and 9-11) always pass; Verbosity_1 passes at level 1 or more,
        /// Verbosity_2 at level 2 or more, Verbosity_3 only at exactly 3. With level 4
        /// (NO_PROGRESS_BAR), types 6 and 7 pass but 8 is dropped; before SetVerbosityLevel runs,
        /// the level is 0 and all three are dropped.
        /// </summary>
        private static void LogMessageCallback(int msgType, IntPtr str)
        {
            if ((msgType != ((int)MsgType.Verbosity_1)) && (msgType != ((int)MsgType.Verbosity_2)) && (msgType != ((int)MsgType.Verbosity_3))
                || ((msgType == ((int)MsgType.Verbosity_1)) && (verbosityLevel >= (int)VerbosityLevel.VERBOSITY_LEVEL_1)) ||
                ((msgType == ((int)MsgType.Verbosity_2)) && (verbosityLevel >= (int)VerbosityLevel.VERBOSITY_LEVEL_2)) ||
                ((msgType == (int)MsgType.Verbosity_3) && (verbosityLevel == (int)VerbosityLevel.VERBOSITY_LEVEL_3)))
            {
                // Copies the native text into a managed string before forwarding, so the handler
                // never holds the native pointer.
                string s = Marshal.PtrToStringAuto(str);

                if (mLogMessage != null) mLogMessage(msgType, s);
            }
        }


        /// <summary>
        /// Must run before library calls that log or report progress, otherwise no managed handler
        /// receives them.
        /// </summary>
        public static void Init()
        {
            displayCallBack = new DLLApi.displayCallBacks
            {
                initProgressBar = new DLLApi.InitPBar(InitProgressBarCallback),
                logMessage = new DLLApi.f_LogMessage(LogMessageCallback),
                updateProgressBar = new DLLApi.lBar(UpdateProgressBarCallback)
            };

            DLLApi.setDisplayCallbacks(displayCallBack);
        }

        /// <summary>
        /// Keeps the library's level and the local filter threshold in step.
        /// </summary>
        public static void SetVerbosityLevel(DLLVerbosityLevel level)
        {
            DLLApi.setVerbosityLevel((int)level);

            verbosityLevel = (int)level;
        }

        /// <summary>
        /// Allocates room for ten device records, lets the library fill them and reads back as many
        /// as it reports, record i starting at ptr + i * size. A count of 0 or below gives an empty
        /// list. The buffer is freed through the copy in buffer after reading.
        /// </summary>
        public static List<DeviceInfoConnected> ListDevicesConnected()
        {    
            List<DeviceInfoConnected> listDevInfos = new List<DeviceInfoConnected>();

            int size = Marshal.SizeOf(typeof (DLLApi.dfuDeviceInfo));
            IntPtr ptr = Marshal.AllocHGlobal(size * 10);
            IntPtr buffer = ptr;   // getDfuDeviceList takes ptr by reference
            int nbrDevConnected = DLLApi.getDfuDeviceList(ptr);

            if (nbrDevConnected > 0)
            {
                for (int i = 0; i < nbrDevConnected; i++)
                {
                    DLLApi.dfuDeviceInfo devInfo =
                        Marshal.PtrToStructure<DLLApi.dfuDeviceInfo>((IntPtr) (ptr.ToInt64() + i * size));
                    // new string(char[]) keeps the array's trailing '\0' padding, which
                    // ConnectToDevice strips before use.
                    listDevInfos.Add(new DeviceInfoConnected(new string(devInfo.usbIndex), new string(devInfo.productId),
                        new string(devInfo.serialNumber), devInfo.busNumber, devInfo.dfuVersion));
                }
            }

            Marshal.FreeHGlobal(buffer);
            return listDevInfos;
        }

        /// <summary>
        /// Cuts usbIndex at its first '\0', so a padded value from ListDevicesConnected becomes
        /// just its text, then passes it as a null-terminated ANSI string.
        /// </summary>
        public static DLLError ConnectToDevice(string usbIndex)
        {
            char[] usbIndexChars = usbIndex.ToCharArray();
            StringBuilder str = new StringBuilder();
            for (int i = 0; i < usbIndexChars.Length; i++)
            {
                if (usbIndexChars[i] == '\0')
                {
                    break;
                }
                str.Append(usbIndexChars[i]);
            }

            IntPtr usbIndexPtr = Marshal.StringToHGlobalAnsi(str.ToString());
            DLLError result = (DLLError)DLLApi.connectDfuBootloader(usbIndexPtr);
            // The unmanaged copy is released right after the call; the library receives only this
            // temporary pointer.
            Marshal.FreeHGlobal(usbIndexPtr);
            return result;
        }

    
        /// <summary>
        /// Maps the two flags to 0 or 1 and returns the library's code as a DLLError; address is
        /// passed through unchanged.
        /// </summary>
        public static DLLError DownloadFileFirmware(string path, string binPath, bool skipErase, bool verify, uint address )
        {
            uint skipE = 0;
            uint ver = 0;

            if (skipErase == true)
            {
                skipE  = 1;
            }

            if (verify == true)
            {
                ver = 1;
            }
   
            return (DLLError)DLLApi.downloadFile(path, address, skipE, ver, binPath);
        }


        /// <summary>
        /// Reads the fileData_C at the returned pointer, then each of segmentsNbr segment records
        /// at stride Marshal.SizeOf(segmentData_C), copying cSeg.size elements from cSeg.data
        /// stepped by sizeData. A segment count of 0 or below yields a DataFileFirmware with its
        /// type but no segments.
        /// </summary>
        public static DataFileFirmware OpenFile(string path)
        {
            IntPtr ptr = DLLApi.fileOpen(path);
            DataFileFirmware fileData;

            DLLApi.fileData_C cFileData = new DLLApi.fileData_C();

            cFileData = Marshal.PtrToStructure<DLLApi.fileData_C>(ptr);

            fileData = new DataFileFirmware(cFileData.Type);

            if (cFileData.segmentsNbr > 0)
            {
                int size = Marshal.SizeOf(typeof(DLLApi.segmentData_C));
                IntPtr ptrSeg = new IntPtr(cFileData.segmentsPtr.ToInt64());
                IntPtr ptrData = new IntPtr();
                int sizeData = Marshal.SizeOf(typeof(char));

                for (int i = 0; i < cFileData.segmentsNbr; i++)
                {
                    Segment seg = new Segment();

                    DLLApi.segmentData_C cSeg = Marshal.PtrToStructure<DLLApi.segmentData_C>(new IntPtr(ptrSeg.ToInt64() + i * size));

                    List<char> vChar = new List<char>();

                    for (int j = 0; j < cSeg.size; j++)
                    {
                        ptrData = new IntPtr(cSeg.data.ToInt64() + j * sizeData);
                        vChar.Add(Marshal.PtrToStructure<char>(ptrData));
                    }

                    seg.SetData(vChar);

                    fileData.AddSegment(seg);
                }


            }

            return fileData;
        }


        public static DeviceGeneralInfo GetGeneralInfoDevice()
        {
            IntPtr ptr = DLLApi.getDeviceGeneralInf();

            if (ptr != IntPtr.Zero)
            {
                DLLApi.generalInf cGeneralInfo = new DLLApi.generalInf();

                cGeneralInfo = Marshal.PtrToStructure<DLLApi.generalInf>(ptr);

                return null;
            }
            else
            {
                return null;
            }

        }

        /// <summary>
        /// Thin pass-throughs to the library's disconnect and interface-list cleanup.
        /// </summary>
        public static void Disconnect()
        {
            DLLApi.disconnect();
        }

        public static void DeleteInterfaceList()
        {
            DLLApi.deleteInterfaceList();
        }



        /// <summary>
        /// Public hooks fed by the callbacks above; a null hook means that notification is dropped.
        /// </summary>
        public static FLogMessage mLogMessage;
        public static FInitProgress mInitProgress;
        public static FUpdateProgress mUpdateProgress;

        private static DLLApi.displayCallBacks displayCallBack;

        /// <summary>
        /// The last level given to SetVerbosityLevel, stored as an int; 0 until that method runs.
        /// </summary>
        private static int verbosityLevel;
    }
}
