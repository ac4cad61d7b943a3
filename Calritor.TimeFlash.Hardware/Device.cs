/*
 * Drives a TimeFlash device reached through the SerCom.dll serial library, presenting it as
 * register-style reads and writes keyed by the byte codes in Device.Command. Public calls such as
 * TurnOnVdd, LEDControl or GetStatus go through ReadCommand and WriteCommand. These hold rwLock
 * and pass the code to NativeMethods.DeppGetRegRepeat or DeppPutRegRepeat, which turn it into a
 * short text command, send it with SendCommand and parse the one reply line that follows. Nothing
 * is connected until Poll runs: it checks status and firmware version, fills dvc and hif, may
 * start a script-driven firmware upgrade, and raises HardwareEvent for connect, disconnect and
 * daughter-card changes. NativeMethods keeps its power, LED, frequency and serial-number caches in
 * static fields shared by every Device in the process, and a registry value records whether a GUI
 * instance is active.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Runtime.InteropServices;
using System.IO;
using Microsoft.Win32;
using LibUsbDotNet;
using LibUsbDotNet.Main;

namespace Calritor.TimeFlash.Hardware
{
    public class Device
    {
        /// <summary>
        /// Filled by GetPortList with the PortName value of each registry instance under the fixed
        /// USB enumeration key; it is static, so every Device shares the one list, and each refresh
        /// clears it rather than replacing it.
        /// </summary>
        private static List<string> comPorts;
        /// <summary>
        /// Socket code meaning no daughter card. GetSocketCode and Poll preload their buffers with
        /// 15, so a read that fails before writing leaves this value, and Poll treats it as the
        /// card-removed state.
        /// </summary>
        internal const byte defaultSocketCode = 15;
        /// <summary>
        /// With TimeFlashVariant and TimeFlashFirmwareId this builds the PDID that Poll pins before
        /// enumerating: (0x0F02 &lt;&lt; 20) | (0x0001 &lt;&lt; 8) | 42 = 0xF020012A, whose first
        /// two fields IsTimeFlash reads back from bits 20–31 and 8–19.
        /// </summary>
        private const ushort TimeFlashProductId = 0x0F02;
        private const ushort TimeFlashVariant = 0x0001;
        private const ushort TimeFlashFirmwareId = 42;
        private const string FPGAJTAGName = "XC3S50A";
        /// <summary>
        /// Lowest firmware version byte Poll accepts. A device reporting less is, in a GUI
        /// instance, sent through the firmware upgrade on the fifth poll that sees it instead of
        /// being connected; a non-GUI instance connects anyway.
        /// </summary>
        private const byte FirmwareVersion = 23;
        /// <summary>
        /// Guards dvc and hif. Read and write commands take the upgradeable lock, so only one
        /// command runs at a time while IsPresent readers still proceed; Disconnect and Poll's
        /// connect step take the write lock to change both fields together.
        /// </summary>
        ReaderWriterLockSlim rwLock = new ReaderWriterLockSlim();
        /// <summary>
        /// Has a value only while a device is held; IsPresent reports exactly this, and ReadCommand
        /// and WriteCommand test it before using hif.Value. Poll's connect step and Disconnect set
        /// and clear it together with hif.
        /// </summary>
        private NativeTypes.DVC? dvc;
        private uint? hif;
        private string MicrochipKey = "Software\\Microchip";
        private string TimeFlash2Key = "TimeFlash2";
        private string GuiIsActiveName = "GuiIsActive";
        /// <summary>
        /// Greater than zero marks the GUI instance: it then writes its own GuiIsActive registry
        /// value, listens for power-mode changes and lets Poll start firmware upgrades. Any other
        /// value makes GuiActive read across all user hives instead.
        /// </summary>
        private int isGui;
        /// <summary>
        /// Copy of NativeMethods' last error code, taken only when ReadCommand or WriteCommand
        /// fails; successful calls leave the previous value, which Poll logs when it drops a
        /// device.
        /// </summary>
        public int lastDeviceError = 0;
        /// <summary>
        /// Status from the previous GetStatus call, used to excuse one Unknown that directly
        /// follows an OK.
        /// </summary>
        private byte lastStatus = Device.Status.Unknown;
        /// <summary>
        /// Socket code from the last successful poll, reduced to its low three bits or left at 15;
        /// Poll raises a daughter-card event only when a new reading differs from it.
        /// </summary>
        private byte connectedSocketCode = Device.defaultSocketCode;
        private bool haveInterposer = false;
        private object pollLock = new object();
        /// <summary>
        /// Set by a suspend notification and cleared on resume; while true, Poll returns at once
        /// without touching the device.
        /// </summary>
        private bool inSuspend = false;
        /// <summary>
        /// Counts polls in a GUI instance that found outdated firmware; the upgrade starts once it
        /// has passed four and the count then goes back to zero.
        /// </summary>
        private int bootCnt = 0;

        [DllImport("kernel32", SetLastError = true)]
        static extern IntPtr LoadLibrary(string lpFileName);
        /// <summary>
        /// True when Windows can load the named DLL, judged by LoadLibrary returning a non-zero
        /// module handle.
        /// </summary>
        private static bool CheckLibrary(string fileName)
        {
            return LoadLibrary(fileName) != IntPtr.Zero;
        }

        /// <summary>
        /// Rebuilds comPorts from the registry: each subkey of the USB enumeration key is one
        /// device instance, and its "Device Parameters" subkey holds the port name. A missing root
        /// key leaves the list empty, and instances without the subkey or the value are skipped.
        /// </summary>
        private static void GetPortList(bool IncludeOldKey)
        {
            if (comPorts == null)
            {
                comPorts = new List<string>();
            }
            else
            {
                comPorts.Clear();
            }
            RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB\VID_04D8&PID_F083&MI_00");
            if (rk == null) return;
            foreach (string s in rk.GetSubKeyNames())
            {
                RegistryKey sk = rk.OpenSubKey(s);
                if (sk != null)
                {
                    RegistryKey pk = sk.OpenSubKey("Device Parameters");
                    if (pk != null)
                    {
                        object o = pk.GetValue("PortName");
                        if (o != null)
                        {
                            comPorts.Add(o.ToString());
                        }
                        pk.Close();
                    }
                    sk.Close();
                }
            }
            rk.Close();
        }

        class NativeTypes
        {
            [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi, Pack=16)]
            public struct DVC {
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
                public string szName;
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 261)]
                public string szConn;
                public uint dtp;
            }
    
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 8)]
            public struct JTDVC {
                public int cchFilter;
                [MarshalAs(UnmanagedType.LPTStr)]
                public string pgrchFilter;
                public uint dwFlags;
                public int idiNormal;
                public int idiSelect;
                public int idiGray;
                public int idiMask;
                public int cName;
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
                public string szName;
                public IntPtr hInstJTSC;
            }

            // A callback delegate.
            public delegate bool PFNCB(int param0, uint param1);
        }

        class NativeConstants
        {
            public const uint dinfoPDID = 0x0004; /* PDID register */
            public const uint dtpUSB = 0x00000001; /* USB device */
            public const uint dtpNone = 0x00000000; /* invalid type */
            public const uint fsadmEnumAll = 0x00000001; /* enumerate all trusted and untrusted devices */
            public const uint fsadmEnumPubPorts = 0x00000002; /* enumerate devices making public privileged ports available for DMGR provider */
            public const uint fsadmEnumPrivPorts = 0x00000004; /* enumerate devices making private privileged ports available */
            public const int ercNoErc = 0;
            public const int ercNotSupported = 1;
            public const int ercTransferCancelled = 2;
            public const int ercCapabilityConflict = 3;
            public const int ercCapabilityNotEnabled = 4;
            public const int ercEppAddressTimeout = 5;
            public const int ercEppDataTimeout = 6;
            public const int ercDataSndLess = 7;
            public const int ercDataRcvLess = 8;
            public const int ercDataRcvMore = 9;
            public const int ercDataSndLessRcvLess = 10;
            public const int ercDataSndLessRcvMore = 11;
            public const int ercInvalidPort = 12;
            public const int ercBadParameter = 13;
            public const int ercTwiBadBatchCmd = 32;
            public const int ercTwiBusBusy = 33;
            public const int ercTwiAdrNak = 34;
            public const int ercTwiDataNak = 35;
            public const int ercTwiSmbPecError = 36;
            public const int ercAlreadyOpened = 1024;
            public const int ercInvalidHif = 1025;
            public const int ercInvalidParameter = 1026;
            public const int ercTransferPending = 1031;
            public const int ercApiLockTimeout = 1032;
            public const int ercPortConflict = 1033;
            public const int ercConnectionFailed = 3072;
            public const int ercControlTransferFailed = 3075;
            public const int ercCmdSendFailed = 3076;
            public const int ercStsReceiveFailed = 3077;
            public const int ercInsufficientResources = 3078;
            public const int ercInvalidTFP = 3079;
            public const int ercInternalError = 3080;
            public const int ercTooManyOpenedDevices = 3081;
            public const int ercConfigFileError = 3082;
            public const int ercDeviceNotConnected = 3083;
            public const int ercEnumNotFree = 3084;
            public const int ercEnumFreeFail = 3085;
            public const int ercInvalidDevice = 3086;
            public const uint fsModeSecUnsec = 0x00000000; /* device ISC protection setting */
            public const uint fsModeSecRP = 0x10;
            public const uint fsModeSecRPNoBST = 0x20;
            public const uint fsModeSecRWP = 0x30;
            public const int scerrNoError = 0;
            public const int scerrInitFailed = 1001;
            public const int scerrDeviceNotFound = 1002;
            public const int scerrNotInit = 1003; //JTSC functions called before JTSC initialization
            public const int scerrProgFailed = 1004; // Device programming failed 
            public const int scerrEraseFailed = 1005; // Device erase failed 
            public const int scerrInvalidFile = 1006; // Chain configuration file not found or of invalid format
            public const int scerrAbortFailed = 1007; // Opreation abort failed
            public const int scerrDvcIdcodeMismatch = 1008; // The IDCODE of the configuration device does not match that of the device connected to the JTAG programming header.
            public const int scerrInvalidIdcode = 1009; // Neither configuration device configured nor IDCODE read returns valid JTAG protocol compliant value
            public const int scerrDvcNameMismatch = 1010; // The file names of the configuration device and that of device connected to the JTAG programming header do not match.
            public const int scerrDeleteFailed = 1011; // The device does not have delete capability
            public const int scerrFilterTooSmall = 1012; // A null pointer or small filter string buffer returned.
            public const int scerrStartupFailed = 1013; // JTAG chain startup and init. failed.
            public const int scerrStartupCclk = 1014; // programming startup command by cclk failed.
            public const int scerrStartupJtagClk = 1015; // programming startup command by JTAG clock failed.
            public const int scerrVerifyFailed = 1016; // The verify process failed.
            public const int scerrBadPointer = 1017; // A invalid pointer is returned by the configuration file.
        }
        
        /// <summary>
        /// Keeps the Dmgr, Depp and Jtsc call shapes the rest of Device uses, but carries the
        /// device calls out with SerCom.dll text commands: a register write or read becomes a
        /// one-letter command followed by one reply line. All state here is static, so it is shared
        /// by every Device instance and every thread, and lastErrorCode holds whatever the most
        /// recent call left.
        /// </summary>
        class NativeMethods
        {
            /// <summary>
            /// Type number last accepted by the device through register 0x31; reset to 0 when that
            /// reply fails, and tested for 1 by register 0x43.
            /// </summary>
            private static byte deviceType = 0;
            private static byte[] freqBytes = new byte[4];
            /// <summary>
            /// Written by register 0 as the voltage code plus 10, for example Voltage2Code(3300) =
            /// 23 stored as 33.
            /// </summary>
            private static uint dutVoltage;
            private static byte regSDIAddr;
            private static uint frequency;
            /// <summary>
            /// Cached power-control bits, never holding bit 7 since every assignment masks with
            /// 0x7F. DeppPutRegRepeat compares each write against it to pick the single command to
            /// send, and register 0x20 reads return it. Because it starts at 0x01, a first write of
            /// 0x01 changes nothing and sends "E 0".
            /// </summary>
            private static byte powerControl = 0x01;
            /// <summary>
            /// LED bitfield last acknowledged by the device; register 0x10 reads return it without
            /// asking the device.
            /// </summary>
            private static byte ledState = 0x00;
            /// <summary>
            /// Set to an erc code by SendCommand, ReadLine and the reply parsers. Several early
            /// false returns (wrong field count, out-of-range value, unknown register) leave it as
            /// it was, so after such a failure it can still read ercNoErc from an earlier call.
            /// </summary>
            private static int lastErrorCode = 0;
            /// <summary>
            /// Second field of the last "I" reply DeppGetInfo accepted; null until one succeeds.
            /// </summary>
            private static string serialNumber;
            private static UsbDevice AtmelUsbDevice;

            public static class LEDValues
            {
                public const byte LED_Connected = 0x30;
                public const byte LED_Error = 0x03;
            }

            /// <summary>
            /// Finds the USB device with vendor id 0x03EB and product id 0x2FC9, which
            /// UpdateFirmware waits for before running its script.
            /// </summary>
            private static UsbDeviceFinder AtmelUsbFinder = new UsbDeviceFinder(0x03EB, 0x2FC9);

            /// <summary>
            /// These imports take no handle, so each acts on the library's single connection. The
            /// code treats a true TF2Connect as one device found and a true TF2Connected as the
            /// precondition for every exchange; the BSTR out parameters receive the port name and
            /// reply lines.
            /// </summary>
            [DllImport("SerCom.dll", EntryPoint = "Close", CallingConvention = CallingConvention.StdCall)]
            private static extern bool TF2Close();
            [DllImport("SerCom.dll", EntryPoint = "Connect", CallingConvention = CallingConvention.StdCall)]
            private static extern bool TF2Connect();
            [DllImport("SerCom.dll", EntryPoint = "Disconnect", CallingConvention = CallingConvention.StdCall)]
            private static extern void TF2Disconnect();
            [DllImport("SerCom.dll", EntryPoint = "Flush", CallingConvention = CallingConvention.StdCall)]
            private static extern bool TF2Flush();
            [DllImport("SerCom.dll", CallingConvention = CallingConvention.StdCall, CharSet=CharSet.Unicode)]
            private static extern void GetPortName([MarshalAs(UnmanagedType.BStr)] out String result);
            [DllImport("SerCom.dll", CallingConvention = CallingConvention.StdCall)]
            private static extern bool TF2Connected();
            [DllImport("SerCom.dll", CallingConvention = CallingConvention.StdCall, CharSet=CharSet.Unicode)]
            private static extern void TF2Result([MarshalAs(UnmanagedType.BStr)] out String result);
            [DllImport("SerCom.dll", EntryPoint = "SendCmd", CallingConvention = CallingConvention.StdCall, CharSet=CharSet.Unicode)]
            private static extern void TF2SendCmd([MarshalAs(UnmanagedType.BStr)] out String result, [MarshalAs(UnmanagedType.BStr)] String aCmd, UInt32 aTimeout);

            public static int DmgrGetLastError()
            {
                return lastErrorCode;
            }
            public static void DmgrSetFsadm(uint fsadmSet)
            {
            }
            public static void DmgrClrFsadm(uint fsadmClr)
            {
            }
            public static bool DmgrTstFsadm(uint fsadmTst)
            {
                return false;
            }

            public static bool DmgrSetSysInfo(ref NativeTypes.DVC pdvc, uint dinfo, IntPtr pInfoSet)
            {
                return false;
            }

            public static bool DmgrGetSysInfo(ref NativeTypes.DVC pdvc, uint dinfo, IntPtr pInfoGet)
            {
                return false;
            }

            public static bool DmgrEnumDevices(ref int pcdvc)
            {
                return false;
            }

            /// <summary>
            /// Turns the result of TF2Connect into a device count of 0 or 1.
            /// </summary>
            private static int DmgrGetConnected()
            {
                if (TF2Connect())
                {
                    return 1;
                }
                return 0;

            }

            /// <summary>
            /// Refreshes comPorts, then sets pcdvc from TF2Connect alone, so the count is 0 or 1;
            /// the method returns true in every case.
            /// </summary>
            public static bool DmgrEnumDevicesEx(ref int pcdvc, uint dtpTable, uint dtpDisc, uint dinfoSel, IntPtr pInfoSel)
            {
                Device.GetPortList(false);
                pcdvc = DmgrGetConnected();
                return true;
            }

            public static bool DmgrGetEnumCount(ref int pcdvc)
            {
                IntPtr p = IntPtr.Zero;
                Device.NativeMethods.DmgrEnumDevicesEx(ref pcdvc, 0, NativeConstants.dtpUSB, NativeConstants.dinfoPDID, p);
                return true;
            }

            /// <summary>
            /// Describes the single connection: szName and szConn both become the port name from
            /// GetPortName, and dtp is dtpNone, whatever idvc is.
            /// </summary>
            public static bool DmgrGetDvc(int idvc, ref NativeTypes.DVC pdvc)
            {
                string conn;
                NativeMethods.GetPortName(out conn);
                pdvc.szConn = conn;
                pdvc.szName = conn;
                pdvc.dtp = NativeConstants.dtpNone;
                return true;
            }

            public static bool DmgrIsConnected()
            {
                return TF2Connected();
            }

            /// <summary>
            /// Succeeds only while SerCom reports a connection, and then sets the handle to 0.
            /// </summary>
            public static bool DmgrOpen(ref uint phif, string szSel)
            {
                if (!TF2Connected())
                {
                    return false;
                }
                phif = 0;
                return true;
            }
            public static void DmgrFree()
            {
                TF2Close();
            }

            /// <summary>
            /// An exception from the disconnect call, for example when SerCom.dll cannot be loaded,
            /// becomes false instead of propagating.
            /// </summary>
            public static bool DmgrClose(uint hif)
            {
                try
                {
                    TF2Disconnect();
                }
                catch
                {
                    return false;
                }
                return true;
            }

            public static bool DmgrFreeDvcEnum()
            {
                return false;
            }

            public static bool DeppEnable(uint hif)
            {
                // There is no way to 'enable' a comm port
                return true;
            }
            public static bool DeppDisable(uint hif)
            {
                // There is no way to 'disable' a comm port
                return true;
            }
            public static bool DeppSetTimeout(uint hif, uint tnsTimeoutTry, ref uint ptnsTimeout)
            {
                return false;
            }
            public static bool DeppPutReg(uint hif, byte bAddr, byte bData, bool fOverlap)
            {
                return false;
            }
            public static bool DeppGetReg(uint hif, byte bAddr, ref byte pbData, bool fOverlap)
            {
                return false;
            }
            public static bool DeppPutRegSet(uint hif, ref byte pbAddrData, uint nAddrDataPairs, bool fOverlap)
            {
                return false;
            }
            public static bool DeppGetRegSet(uint hif, ref byte pbAddr, ref byte pbData, uint cbData, bool fOverlap)
            {
                return false;
            }

            /// <summary>
            /// Reads one reply line with TF2Result. Without a connection no read happens and
            /// ercStsReceiveFailed is set; a null reply becomes "" with the same error. On success
            /// lastErrorCode is left untouched, so the parsers set ercNoErc themselves after
            /// parsing.
            /// </summary>
            private static bool ReadLine(out string result)
            {
                result = "";
                if (!TF2Connected())
                {
                    lastErrorCode = NativeConstants.ercStsReceiveFailed;
                    return false;
                }

                TF2Result(out result); // read a line from the device

                if (result == null)
                {
                    result = "";
                    lastErrorCode = NativeConstants.ercStsReceiveFailed;
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Parses a "C" reply of exactly three fields split on single spaces. The first,
            /// 0–2047, goes little-endian into pbData[0..1]; the second, 0–64, into pbData[2]; the
            /// third is only counted. Example "1500 12 0": 1500 = 0x05DC gives {0xDC, 0x05, 12}. A
            /// non-numeric field parses as 0, which is in range. pbData needs three bytes, or the
            /// write throws and is reported as ercStsReceiveFailed.
            /// </summary>
            private static bool DeppGetCurrent(byte[] pbData)
            {
                try
                {
                    string current;
                    if (!ReadLine(out current))
                    {
                        return false;
                    }
                    if (current.Length == 0) return false;
                    char[] delimiterChars = { ' ' };
                    string[] results = current.Split(delimiterChars);
                    if (results.Length != 3) return false;
                    int vi = 0;
                    Int32.TryParse(results[0], out vi);
                    if ((vi <= 2047) && (vi >= 0))
                    {
                        pbData[0] = (byte)(vi & 0xFF);
                        pbData[1] = (byte)(vi >> 8);
                    }
                    else return false;
                    Int32.TryParse(results[1], out vi);
                    if ((vi <= 64) && (vi >= 0))
                    {
                        pbData[2] = (byte)(vi);
                    }
                    else return false;
                }
                catch
                {
                    lastErrorCode = NativeConstants.ercStsReceiveFailed;
                    return false;
                }
                lastErrorCode = NativeConstants.ercNoErc;
                return true;
            }

            /// <summary>
            /// Parses an "I" reply of exactly two fields. The first must be at least 20 and is
            /// stored as a byte (300 would wrap to 44); the second becomes serialNumber. Both 0x77
            /// and 0x78 reads come here, so reading the version also refreshes the serial number. A
            /// first field below 20, or non-numeric and so 0, returns false without updating
            /// lastErrorCode.
            /// </summary>
            private static bool DeppGetInfo(byte[] pbData)
            {
                try
                {
                    string current;
                    if (!ReadLine(out current))
                    {
                        return false;
                    }
                    if (current.Length == 0) return false;
                    char[] delimiterChars = { ' ' };
                    string[] results = current.Split(delimiterChars);
                    if (results.Length != 2) return false;
                    int vi = 0;
                    Int32.TryParse(results[0], out vi);
                    if (vi >= 20)
                    {
                        pbData[0] = (byte)(vi);
                    }
                    else return false;
                    serialNumber = results[1];
                }
                catch
                {
                    lastErrorCode = NativeConstants.ercStsReceiveFailed;
                    return false;
                }

                lastErrorCode = NativeConstants.ercNoErc;
                return true;
            }


            /// <summary>
            /// Parses a one-number reply. pbData is zeroed before the empty-line test, so even a
            /// failed parse after a line was read leaves zeros instead of what the caller
            /// preloaded. A value of 0–255 goes to pbData[0]; a negative one sets ercNotSupported
            /// and returns false. A larger one fills four bytes little-endian when pbData has room:
            /// "300000" = 0x000493E0 gives {0xE0, 0x93, 0x04, 0x00}. With a shorter buffer it still
            /// returns true, holding zeros. Non-numeric text parses as 0.
            /// </summary>
            private static bool DeppGetResult(byte[] pbData)
            {
                try
                {
                    string result;
                    int vi = 0;
                    if (!ReadLine(out result))
                    {
                        return false;
                    }
                    for (vi = 0; vi < pbData.Length; vi++)
                    {
                        pbData[vi] = 0;
                    }
                    Int32.TryParse(result, out vi);
                    if (result.Length == 0) return false;     // guards against no result on empty command
                    if ((vi <= 255) && (vi >= 0))
                    {
                        pbData[0] = (byte)vi;
                    }
                    else
                    {
                        if (vi < 0)
                        {
                            lastErrorCode = NativeConstants.ercNotSupported;
                            return false;
                        }

                        if ((vi > 255) && (pbData.Count() >= 4))
                        {
                            for (int jj = 0; jj < 4; jj++)
                            {
                                pbData[jj] = (byte)(vi & 0xFF);
                                vi >>= 8;
                            }
                        }
                    }
                }
                catch
                {
                    lastErrorCode = NativeConstants.ercStsReceiveFailed;
                    return false;
                }
                lastErrorCode = NativeConstants.ercNoErc;
                return true;
            }

            /// <summary>
            /// Reads the reply line DeppPutRegRepeat expects after a command and reports only
            /// whether DeppGetResult accepted it; the parsed value is dropped.
            /// </summary>
            private static bool DeppGetPutStatus()
            {
                byte[] tempResult = new byte[1];
                return DeppGetResult(tempResult);
            }

            /// <summary>
            /// Reads the raw count into freqBytes, joins the four bytes little-endian, divides by
            /// scale, rounds, and writes the result back into both freqBytes and frequency, which
            /// register 0x44's range choice and register 0x81 then use. Example: raw 1,000,000 with
            /// scale 0.02083328 gives 48,000,122.88, stored as 48,000,123. After a reply line that
            /// fails to parse, freqBytes is already zeroed while frequency keeps its old value.
            /// </summary>
            private static bool DeppGetFreqValue(double scale, uint timeout)
            {
                if (DeppGetResult(freqBytes))
                {
                    frequency = (uint)freqBytes[3] << 24 | (uint)freqBytes[2] << 16 | (uint)freqBytes[1] << 8 | (uint)freqBytes[0];
                    frequency = (uint)Math.Round(frequency / scale);
                    freqBytes[3] = (byte)((frequency >> 24) & 0xFF);
                    freqBytes[2] = (byte)((frequency >> 16) & 0xFF);
                    freqBytes[1] = (byte)((frequency >> 8) & 0xFF);
                    freqBytes[0] = (byte)(frequency & 0xFF);
                    return true;
                }
                return false;
            }
            /// <summary>
            /// Sends one text command; the caller reads the device's answer afterwards through
            /// ReadLine. No connection gives ercStsReceiveFailed and an exception from the library
            /// gives ercCmdSendFailed, both returning false. Only the frequency measurements pass a
            /// timeout other than the default 0.
            /// </summary>
            private static bool SendCommand(string cmd, uint timeout = 0)
            {
                try
                {
                    if (!Device.NativeMethods.DmgrIsConnected())
                    {
                        lastErrorCode = NativeConstants.ercStsReceiveFailed;
                        return false;
                    }
                    TF2Flush();
                    string sresult;
                    TF2SendCmd(out sresult, cmd, timeout);
                    lastErrorCode = NativeConstants.ercNoErc;
                }
                catch
                {
                    lastErrorCode = NativeConstants.ercCmdSendFailed;
                    return false;
                }

                return true;
            }


            /// <summary>
            /// Probes for the USB device matched by AtmelUsbFinder. It returns true only for a
            /// device exposing IUsbDevice, after selecting configuration 1 and claiming interface
            /// 0. The finally block still releases the interface, closes the device, clears the
            /// field and calls UsbDevice.Exit on that path, so true means the device was present,
            /// not that it stays open. Interface-only devices and any exception give false.
            /// </summary>
            private static bool AtmelDeviceExists()
            {
                try
                {
                    AtmelUsbDevice = UsbDevice.OpenUsbDevice(AtmelUsbFinder);
                    if (AtmelUsbDevice == null) return false;

                    IUsbDevice wholeUsbDevice = AtmelUsbDevice as IUsbDevice;
                    if (!ReferenceEquals(wholeUsbDevice, null))
                    {
                        // This is a "whole" USB device. Before it can be used, 
                        // the desired configuration and interface must be selected.

                        // Select config #1
                        wholeUsbDevice.SetConfiguration(1);

                        // Claim interface #0.
                        wholeUsbDevice.ClaimInterface(0);

                        return true;
                    }
                }
                catch (Exception)
                {

                }
                finally
                {
                    if (AtmelUsbDevice != null)
                    {
                        if (AtmelUsbDevice.IsOpen)
                        {
                            // If this is a "whole" usb device (libusb-win32, linux libusb-1.0)
                            // it exposes an IUsbDevice interface. If not (WinUSB) the 
                            // 'wholeUsbDevice' variable will be null indicating this is 
                            // an interface of a device; it does not require or support 
                            // configuration and interface selection.
                            IUsbDevice wholeUsbDevice = AtmelUsbDevice as IUsbDevice;
                            if (!ReferenceEquals(wholeUsbDevice, null))
                            {
                                // Release interface #0.
                                wholeUsbDevice.ReleaseInterface(0);
                            }

                            AtmelUsbDevice.Close();
                        }
                        AtmelUsbDevice = null;

                        // Free usb resources
                        UsbDevice.Exit();
                    }
                }
                return false;
            }

            /// <summary>
            /// Runs Firmware\UpdateFW.cmd from the program folder. A missing script returns false
            /// before anything is closed. Otherwise the process-wide current directory becomes that
            /// folder, the SerCom port is released, and up to 30 one-second checks wait for the USB
            /// device found by the probe above; the script starts even if it never appears. Success
            /// needs the script to exit within 5 seconds with code 0.
            /// </summary>
            public static bool UpdateFirmware(uint hif)
            {
                String cmdString = "UpdateFW.cmd";
                String args = "";
                String basedir = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Firmware\\");

                cmdString = basedir + cmdString;
                if (!File.Exists(cmdString)) return false;
                Directory.SetCurrentDirectory(basedir);
                Thread.Sleep(1000);
                DeppDisable(hif);
                DmgrClose(hif);
                for (int ii = 0; ii < 30; ii++)
                {
                    if (AtmelDeviceExists()) break;
                    Thread.Sleep(1000);
                }
                Thread.Sleep(1000);
                Process p = new Process();
                try
                {
                    p.StartInfo.FileName = cmdString;
                    p.StartInfo.Arguments = args;
                    p.Start();
                    if (p.WaitForExit(5000))
                    {
                        return p.ExitCode == 0;
                    }
                }
                catch (Exception) 
                {  
                }
                finally
                {
                    p.Dispose();
                }
                return false;
            }

            public static string SerialNumber()
            {
                return serialNumber;
            }


            /// <summary>
            /// Turns a register write, keyed by the Device.Command codes in bAddr, into one SerCom
            /// command, then for most codes reads the reply with DeppGetPutStatus. The connection
            /// is checked first, even for codes 0, 1 and 0x50, which only update local state and
            /// send nothing. pbData[0] is the value every case reads. Unknown codes return false
            /// without touching lastErrorCode.
            /// </summary>
            public static bool DeppPutRegRepeat(uint hif, byte bAddr, byte[] pbData, uint cbData, bool fOverlap)
            {
                double divScale;
                // Scales for register 0x44: the coarse "M 2" reading divides by fixedScale / 12 ×
                // 2 = 0.02083328, and the final reading by freqScale / divScale × 2, which is
                // 0.08333312 when divScale stays 12 and 0.99999744 when it becomes 1.
                double fixedScale = 0.12499968;
                double freqScale = 4 * fixedScale;
                string sendString;
                if (!Device.NativeMethods.DmgrIsConnected())
                {
                    return false;
                }
                switch (bAddr)
                {
                    case 0: // osc supply voltage
                        // Voltage2Code gives 0–25, so this holds 10–35; 3300 gives code 23, stored
                        // as 33.
                        dutVoltage = (uint)(pbData[0] + 10);
                        return true;
                    case 1:  // bank supply voltage
                        return true;
                    case 0x10:
                        // The LED command carries one of three levels: any red bits (0x03) give "L
                        // 2"; otherwise yellow exactly on (bits 4–5 equal to 01) gives "L 1";
                        // anything else, including blue and a flashing or chasing yellow, gives "L
                        // 0". Example: 0x19 has red bit 0 set and sends "L 2"; 0x20 sends "L 0".
                        // ledState changes only when the reply parses.
                        if ((pbData[0] & 0x03) > 0)
                        {
                            sendString = "L 2";
                        }
                        else if ((pbData[0] & 0x30) == 0x10)
                        {
                            sendString = "L 1";
                        }
                        else
                        {
                            sendString = "L 0";
                        }
                        if (!SendCommand(sendString))
                        {
                            return false;
                        }
                        bool olstat = DeppGetPutStatus();
                        if (olstat) ledState = pbData[0];
                        return olstat;
                    case 0x20:
                        // Bit 0 asks for Vdd, bit 4 for Vprog, and bit 7 raises a Vdd request to
                        // level 2, so pwr is 0, 1 or 2: 0x85 gives 2, 0x01 gives 1, 0x80 gives 0.
                        byte vo = (byte)((pbData[0] & 0x10) >> 4);
                        byte pwr = (byte)(pbData[0] & 0x01);
                        if (((pbData[0] & 0x80) == 0x80) && (pwr > 0)) pwr = 2;

                        // Each write sends one command, chosen against the cached powerControl: a
                        // change in bit 0 or 7 sends "P", else a change in bit 4 sends "V", else
                        // "E 0". The cache never holds bit 7, so any write with bit 7 set sends
                        // "P". Example from a cache of 0x00: writing 0x01 sends "P 1"; writing
                        // 0x05 next changes neither bit 0 nor bit 4 and sends "E 0".
                        if ((pbData[0] & (0x80 | 0x01)) != (powerControl & (0x80 | 0x01)))
                        {
                            /*
                                Turn on Vdd
                            */
                            sendString = "P " + pwr.ToString();
                            if (!SendCommand(sendString))
                            {
                                return false;
                            }
                        }
                        else if ((pbData[0] & 0x10) != (powerControl & 0x10))
                        {
                            /*
                                Turn Vprog on and off
                            */
                            sendString = "V " + vo.ToString();
                            if (!SendCommand(sendString))
                            {
                                return false;
                            }
                        }
                        else
                        {
                            if (!SendCommand("E 0")) 
                            {
                                return false;
                            }
                        }
                        bool rvalu = DeppGetPutStatus();
                        // The cache takes the written bits, less bit 7, when the reply parses, and
                        // also after any write with pwr 0 even if the reply failed, so a request
                        // with Vdd off is always recorded.
                        if (rvalu || (pwr == 0)) powerControl = (byte)(pbData[0] & 0x7F);
                        return rvalu;
                    case 0x30:  // select clock
                        // The clock number goes out one higher than the register value, 0 becoming
                        // "O 1"; pwr is a byte, so 255 wraps to "O 0".
                        pwr = (byte)(pbData[0] + 1);
                        sendString = "O " + pwr.ToString();
                        if (!SendCommand(sendString))
                        {
                            return false;
                        }
                        return DeppGetPutStatus();
                    case 0x31:  // device type
                        // Maps the family index to a type number: indices 0–1 give 1, 2–3 give 2,
                        // 4 gives 4, 5 gives 3. An index above 5 throws IndexOutOfRangeException
                        // out of this method. The 500 ms pause follows whether or not the reply
                        // succeeded.
                        deviceType = new byte[] { 1,1,2,2,4,3 } [pbData[0]];
                        sendString = "D " + deviceType.ToString();
                        if (!SendCommand(sendString)) 
                        {
                            return false;
                        }
                        bool sval = DeppGetPutStatus();
                        if (!sval) deviceType = 0;
                        System.Threading.Thread.Sleep(500);
                        return sval;
                    case 0x32:  // select die
                        pwr = pbData[0];
                        sendString = "S " + pwr.ToString();
                        if (!SendCommand(sendString)) 
                        {
                            return false;
                        }
                        return DeppGetPutStatus();
                    case 0x43: // Turn on 213 OE for Mosflex
                        // For other type numbers no command is sent, but a reply is still read and
                        // its result returned.
                        if (deviceType == 1)
                        {
                            if (!SendCommand("W 213 0"))
                            {
                                return false;
                            }
                        }
                        return DeppGetPutStatus();
                    case 0x44: // measure frequency
                        // Measures in two steps. "M 2" gives a coarse value scaled by 0.02083328,
                        // and when pbData[0] is 1 that is the result. Otherwise a coarse value
                        // above 12,000,000 selects "M 3" with divScale 12 and anything else "M 1"
                        // with divScale 1; the second reading is scaled to match and stays in
                        // freqBytes for register 0x81. Example: a coarse 48,000,123 selects "M 3"
                        // and a final scale of 0.08333312.
                        divScale = 12.0;
                        if (!SendCommand("M 2", 400))
                        {
                            return false;
                        }
                        if (!DeppGetFreqValue(fixedScale / divScale * 2.0, 400))
                        {
                            return false;
                        }
                        if (pbData[0] == 1)
                        {
                            return true;
                        }
                        else
                        {
                            if (frequency > 12000000)
                            {
                                if (!SendCommand("M 3", 800))
                                {
                                    return false;
                                }
                            }
                            else
                            {
                                divScale = 1.0;
                                if (!SendCommand("M 1", 800))
                                {
                                    return false;
                                }
                            }
                        }
                        return DeppGetFreqValue(freqScale / divScale * 2.0, 800);

                    case 0x50:  // FPGA register address for write
                        // Only stores the address; the following 0x51 write or read formats it
                        // into its command, so address 5 and data 7 send "W 5 7".
                        regSDIAddr = pbData[0];
                        return true;
                    case 0x51:  // FPGA register write
                        sendString = "W " + regSDIAddr.ToString() + " " + pbData[0].ToString();
                        if (!SendCommand(sendString)) 
                        {
                            return false;
                        }
                        return DeppGetPutStatus();
                     case 0x79: // firmware upgrade
                        // The device gets "U" first; UpdateFirmware then closes the port and runs
                        // the script, and its result is the result of this write.
                        if (!SendCommand("U")) 
                        {
                            return false;
                        }
                        return UpdateFirmware(hif);
                    default:
                        return false;
                }
            }

            /// <summary>
            /// Reads a register the same way: a command is sent and its reply parsed into pbData.
            /// Register 0x10 and 0x81 return cached values instead, and unknown codes return false.
            /// pbData must be large enough for the parser the code uses.
            /// </summary>
            public static bool DeppGetRegRepeat(uint hif, byte bAddr, byte[] pbData, uint cbData, bool fOverlap)
            {
                if (!Device.NativeMethods.DmgrIsConnected())
                {
                    return false;
                }
                switch (bAddr)
                {
                    case 0xAA: // device status
                        // A failed send is reported as status 0xFF, Status.Unknown, with a true
                        // return, so GetStatus sees Unknown rather than a failed read; after a
                        // successful send the result of DeppGetResult is returned.
                        if (!SendCommand("E 0"))
                        {
                            pbData[0] = 0xFF;
                        }
                        else
                        {
                            return DeppGetResult(pbData);
                        }
                        return true;
                    case 0x10:  // LED control bit field
                        pbData[0] = ledState;
                        break;
                    case 0x20: // OSC_ON, OSC_VCON, OSC_ON_INPUT; power control for OSC socket
                        // The status reply is parsed only so that a failed exchange fails the
                        // read; the byte handed back is the cached powerControl.
                        if (!SendCommand("E 0"))
                        {
                            return false;
                        }
                        if (!DeppGetResult(pbData))
                        {
                            return false;
                        }
                        pbData[0] = powerControl;
                        break;
                    case 0x22: // DEVICE_INFO SOCKET_TYPE
                        if (!SendCommand("B"))
                        {
                            return false;
                        }
                        return DeppGetResult(pbData);
                    case 0x51: // FPGA register read
                        if (!SendCommand("R " + regSDIAddr.ToString()))
                        {
                            return false;
                        }
                        return DeppGetResult(pbData);
                    case 0x77: // DEVICE_INFO FW_VER
                    case 0x78: // DEVICE_INFO SERIAL_NO
                        if (!SendCommand("I"))
                        {
                            return false;
                        }
                        return DeppGetInfo(pbData);

                    case 0x80: // DMGR_PARAM DMGRPARAMCURRENTMEASURE
                        if (!SendCommand("C"))
                        {
                            return false;
                        }
                        return DeppGetCurrent(pbData); // get 3 byte value
                    case 0x81:
                        // Copies the last scaled frequency; pbData needs at least four bytes, or
                        // the copy throws out of this method.
                        for (int ii = 0; ii < 4; ii++)
                        {
                            pbData[ii] = freqBytes[ii];
                        }
                        return true;
                    default:
                        return false;
                }
                return true;
            }

            public static bool JtscInit(ref int pscerr)
            {
                return true;
            }
            public static bool JtscTerm(ref int pscerr)
            {
                return false;
            }
            public static bool JtscGetJtscVersion(IntPtr szVersion, ref int pscerr)
            {
                return false;
            }
            public static bool JtscInitScanChain([MarshalAs(UnmanagedType.LPStr)] string szdvc, NativeTypes.PFNCB pfncb, ref int pscerr)
            {
                return true;
            }
            public static bool JtscGetScdvcCount(out int pcscdvc, ref int pscerr)
            {
                pcscdvc = 0;
                return true;
            }
            public static bool JtscGetJtdvc(int iscdvc, out NativeTypes.JTDVC pjtdvc, ref int pscerr)
            {
                pjtdvc = new NativeTypes.JTDVC();
                return false;
            }
            public static bool JtscSetConfigFile([MarshalAs(UnmanagedType.LPStr)] string szFile, int iscdvc, uint dwFileCheck, ref int pscerr)
            {
                return false;
            }
            public static bool JtscProgramSC([MarshalAs(UnmanagedType.LPStr)] string szdvc, NativeTypes.PFNCB pfncb, ref int pscerr)
            {
                return false;
            }
            public static bool JtscProgramDvc([MarshalAs(UnmanagedType.LPStr)] string szdvc, int iscdvc, NativeTypes.PFNCB pfncb, ref int pscerr)
            {
                return false;
            }

            public static bool JtscGetIDCODE([MarshalAs(UnmanagedType.LPStr)] string param0, int param1, int param2, NativeTypes.PFNCB param3, ref int pscerr)
            {
                return false;
            }

            public static bool JtscAbortProg(ref int pscerr)
            {
                return false;
            }
            public static bool JtscSetMode(uint fsMode, ref int pscerr)
            {
                return false;
            }
            public static bool JtscGetMode(out uint pfsMode, ref int pscerr)
            {
                pfsMode = 0;
                return false;
            }
            public static bool JtscVerifyDvc([MarshalAs(UnmanagedType.LPStr)] string szdvc, int iscdvc, NativeTypes.PFNCB pfncb, ref int pscerr)
            {
                return false;
            }
            public static bool JtscEraseDvc([MarshalAs(UnmanagedType.LPStr)] string szdvc, int iscdvc, NativeTypes.PFNCB pfncb, ref int pscerr)
            {
                return false;
            }
            public static bool JtscGetIRLength(int iscdvc, ref int pcbitIrLength, ref int pscerr)
            {
                return false;
            }
        }


        /// <summary>
        /// Register codes passed as bAddr to DeppPutRegRepeat and DeppGetRegRepeat. LEDControl,
        /// PowerControl and SDIRegData work in both directions; a code handled on only one side
        /// returns false from the other.
        /// </summary>
        public static class Command
        {
            public static byte SetOscFamily = 0x31;
            public static byte RegmapPC2Device = 0x82;
            public static byte RegmapOsc2Device = 0x45;
            public static byte RegmapDevice2Osc = 0x41;
            public static byte BurnOTP = 0x43;
            public static byte SelectClock = 0x30;
            public static byte SelectDie = 0x32;
            public static byte LEDControl = 0x10;
            public static byte MeasureFrequency = 0x44;
            public static byte GetCurrent = 0x80;
            public static byte GetFrequency = 0x81;
            public static byte CompareBuffers = 0x46;
            public static byte GetSocketCode = 0x22;
            public static byte PowerControl = 0x20;
            public static byte SetVccOscVoltage = 0x00;
            public static byte SetVccBankVoltage = 0x01;
            public static byte DeviceStatus = 0xAA;
            public static byte WrapSDI = 0x55;
            public static byte ExecuteSDI = 0x56;
            public static byte Version = 0x77;
            public static byte GetSerialNumber = 0x78;
            public static byte UpdateFirmware = 0x79;
            public static byte SDIRegAddress = 0x50;
            public static byte SDIRegData = 0x51;
            public static byte RegOsc2Device = 0x52;

            /// <summary>
            /// Clamps to 1000–3500 and counts steps of 100 above 1000, so the code runs 0–25.
            /// Math.Round rounds halves to even: 3300 gives 23, 1850 gives 8.5 and so 8, 1950 gives
            /// 9.5 and so 10, and 800 clamps to 0.
            /// </summary>
            public static byte Voltage2Code(uint voltage)
            {
                if (voltage < 1000) voltage = 1000;
                else if (voltage > 3500) voltage = 3500;
                return ((byte)Math.Round((voltage - 1000.0) / 100.0));
            }
        }

        public static class Characteristics
        {
            public const int CommandBufferSize = 16;
            public const double MinDUTFrequency = 0.0;
            public const double MaxDUTFrequency = 460;
            public const int MinDUTVoltage = 1000;
            public const int MaxDUTVoltage = 3500;
            public const int MinDUTCurrent = 0;
            public const int MaxDUTCurrent = 0;
            public const bool OutKHz = true;
            public const bool Mosflex = false;
            public const bool MosflexClockWorks = false;
            public const DriveStrengthEnum DriveStrength = DriveStrengthEnum.ds15PF;
            public const TempRangeEnum TempRange = TempRangeEnum.trExtIndustrial;
            public const ToleranceEnum Tolerance = ToleranceEnum.t50PPM;
            public const bool IsDiffOutput = false;
            public const bool IsProgrammed = false;
            public const InputControlEnum InputControl = InputControlEnum.icOutputEnable;
            public const OutputStandardEnum OutputStandard = OutputStandardEnum.osCMOS;
            public const P5P6DriveStrengthEnum P5P6DriveStrength = P5P6DriveStrengthEnum.p5dsFast;
            public const P6DeviceTypeEnum P6DeviceType = P6DeviceTypeEnum.p6dt6001;
            public const ushort ClkOutputs = 1;
            public const string PartDatasheetUrl = "";
            public const double ProgramFrequency = 0.0;
            public const Dictionary<string, string> ClockWorksData = null;
            public const int DefaultBank = 0;
            public const double PpmError = -1;
            public const bool NeedInterposer = false;
        }

        /// <summary>
        /// Compared with the first byte of a device-status read. Unknown also covers reads that
        /// return nothing: ReadCommand leaves the preloaded 0xFF when no device is held, and the
        /// 0xAA read writes it when the send fails.
        /// </summary>
        public static class Status
        {
            public const byte OK = 0x00;
            public const byte Busy = 0x01;

            public const byte FailureTWI = 0xA0;
            public const byte FailureSDI = 0xA1;

            public const byte FailureOscPower = 0xC0;
            public const byte FailurePower = 0xC1;

            public const byte Timeout = 0xF0;

            public const byte EmptyCommandBuffer = 0xE0;

            public const byte Unknown = 0xFF;
        }

        /// <summary>
        /// A GUI instance writes 0 to its GuiIsActive value and leaves the power notifications.
        /// Every instance then calls DmgrFree, which closes SerCom's single connection rather than
        /// one belonging to this instance.
        /// </summary>
        ~Device()
        {
            if (isGui > 0)
            {
                GuiActive = 0;
                SystemEvents.PowerModeChanged -= OnPowerChange;
            }
            NativeMethods.DmgrFree();
        }

        /// <summary>
        /// A positive aIsGui writes that value to GuiActive and subscribes to power-mode changes;
        /// nothing is connected here.
        /// </summary>
        public Device(int aIsGui)
        {
            isGui = aIsGui;
            if (isGui > 0)
            {
                GuiActive = isGui;
                SystemEvents.PowerModeChanged += OnPowerChange;
            }
        }
        /// <summary>
        /// On suspend, inSuspend is set first so Poll stops. Then, if a device is held, all three
        /// LEDs are turned off, the device is disconnected and TimeFlashDisconnected is raised.
        /// Resume only clears the flag and leaves reconnection to Poll.
        /// </summary>
        private void OnPowerChange(object s, PowerModeChangedEventArgs e)
        {
            switch (e.Mode)
            {
                case PowerModes.Resume:
                    inSuspend = false;
                    break;
                case PowerModes.Suspend:
                    inSuspend = true;
                    if (IsPresent())
                    {
                        LEDControl(LEDColor.Yellow, LEDState.Off);
                        LEDControl(LEDColor.Blue, LEDState.Off);
                        LEDControl(LEDColor.Red, LEDState.Off);
                        if (Disconnect())
                            OnHardwareEvent(HardwareEventArgs.HardwareEventType.TimeFlashDisconnected);
                    }
                    break;
            }
        }

        public event EventHandler<HardwareEventArgs> HardwareEvent;
        /// <summary>
        /// Copies the delegate first, so a handler removed on another thread between the null test
        /// and the call cannot cause a null reference. Handlers run synchronously on the caller's
        /// thread; Poll raises its connect and disconnect events without holding rwLock, though
        /// pollLock is still held.
        /// </summary>
        protected virtual void OnHardwareEvent(HardwareEventArgs.HardwareEventType eventType)
        {
            EventHandler<HardwareEventArgs> handler = HardwareEvent;

            if (!ReferenceEquals(handler, null))
            {
                // Raise the HardwareEvent event with a new HardwareEventArgs
                // for the event type.
                handler(this, new HardwareEventArgs(eventType));
            }
        }


        public bool IsPresent()
        {
            bool present = false;
            rwLock.EnterReadLock();
            try
            {
                present = dvc.HasValue;

            }
            finally
            {
                rwLock.ExitReadLock();
            }

            return present;
        }
        /// <summary>
        /// Compares bits 20–31 with the product id and bits 8–19 with the variant, ignoring the low
        /// byte: 0xF020012A yields 0xF02 and 0x001 and matches whatever firmware id the low byte
        /// carries.
        /// </summary>
        private bool IsTimeFlash(uint pdid)
        {
            if (
                ((pdid >> 20) & 0xFFF) == TimeFlashProductId &&
                ((pdid >> 8) & 0xFFF) == TimeFlashVariant
                )
                return true;
            else
                return false;
        }
        /// <summary>
        /// Returns the GuiIsActive value only when it exists as a DWORD; a null key, a missing
        /// value or any other kind gives defValue.
        /// </summary>
        private int GetKeyValue(RegistryKey key, int defValue)
        {
            if (key != null)
            {
                object keyOb = key.GetValue(GuiIsActiveName);
                if (keyOb != null)
                {
                    RegistryValueKind valueKind = key.GetValueKind(GuiIsActiveName);
                    if (valueKind == RegistryValueKind.DWord)
                    {
                        return ((int)keyOb);
                    }
                }

            }
            return (defValue);
        }

        /// <summary>
        /// Without a key, creates the program's key path under HKEY_CURRENT_USER and writes there;
        /// an exception from the write is ignored.
        /// </summary>
        private void SetKeyValue(RegistryKey key, int value)
        {
            if (key == null)
            {
                key = Registry.CurrentUser.CreateSubKey(MicrochipKey);
                if (key == null)
                {
                    return;
                }
                key = key.CreateSubKey(TimeFlash2Key);
                if (key == null)
                {
                    return;
                }
            }
            try
            {
                key.SetValue(GuiIsActiveName, value);
            }
            catch
            {
            }
   
        }

        /// <summary>
        /// The GUI instance reads and writes only the current user's value. Other instances read
        /// the largest value among all hives under HKEY_USERS and write only to hives that already
        /// have the key, since a null key is skipped there. The setter first compares with the
        /// getter, so Poll's per-cycle GuiActive = 1 writes to the registry only when the value
        /// differs.
        /// </summary>
        public int GuiActive
        {
            get
            {
                if (isGui > 0)
                {
                    string keyName = MicrochipKey + "\\" + TimeFlash2Key;
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(keyName))
                        return GetKeyValue(key, 0);
                }
                else
                {
                    int maxActive = 0;
                    RegistryKey allUsers = Registry.Users;
                    foreach (string name in allUsers.GetSubKeyNames())
                    {
                        string keyName = name + "\\" + MicrochipKey + "\\" + TimeFlash2Key;
                        using (RegistryKey key = allUsers.OpenSubKey(keyName))
                            maxActive = Math.Max(GetKeyValue(key, 0), maxActive);
                    }
                    return maxActive;
                }
            }
            set
            {
                if (GuiActive == value) return;

                if (isGui > 0)
                {
                    string keyName = MicrochipKey + "\\" + TimeFlash2Key;
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(keyName, true))
                        SetKeyValue(key, value);
                }
                else
                {
                    RegistryKey allUsers = Registry.Users;
                    foreach (string name in allUsers.GetSubKeyNames())
                    {
                        string keyName = name + "\\" + MicrochipKey + "\\" + TimeFlash2Key;
                        using (RegistryKey key = allUsers.OpenSubKey(keyName, true))
                            if (key != null) SetKeyValue(key, value);
                    }
                }
            }
        }

        public string GetSN() // returns null if failure occurs, otherwise it will contain a serial number
        {
            // Code 0x78 sends "I" and, on success, stores the serial in NativeMethods; the
            // one-byte buffer receives the version byte from the same reply. A failed read returns
            // null even when an earlier read stored a serial.
            byte[] data = new byte[1];
            if (ReadCommand(Device.Command.GetSerialNumber, data))
            {
                return NativeMethods.SerialNumber();
            }
            return null;
        }

        public byte GetSocketCode()
        {
            // Codes 8 and above other than 15 mean an interposer, and only the low three bits name
            // the socket: 11 gives an interposer and returns 3, while 5 gives none and returns 5.
            // A failed send leaves 15, but a reply line that fails to parse is zeroed by
            // DeppGetResult and returns 0.
            byte[] data_in = new byte[1] { Device.defaultSocketCode };
            ReadCommand(Device.Command.GetSocketCode, data_in);
            haveInterposer = (data_in[0] != Device.defaultSocketCode) && (data_in[0] >= 8);
            if (haveInterposer) {
                return (byte)(data_in[0] & 0x07);
            }
            return data_in[0];
        }

        public bool HaveInterposer { 
            get { return haveInterposer; }
        }

        public byte GetStatus()
        {
            // Excuses one missed status: an Unknown right after OK is reported as OK and
            // lastStatus becomes Unknown, so a second Unknown in a row is reported. OK, Unknown,
            // Unknown read in turn report OK, OK, Unknown. Poll re-enumerates only on Unknown, so
            // one missed reply does not drop the device.
            byte[] data = new byte[1] { Device.Status.Unknown };
            ReadCommand(Device.Command.DeviceStatus, data);
            if ((data[0] == Device.Status.Unknown)&&(lastStatus == Device.Status.OK)) {
                data[0] = lastStatus;
                lastStatus = Device.Status.Unknown;
            }
            else lastStatus = data[0];
            return data[0];
        }

        // Method to program the device on the FPGA
        private bool ProgramDevice(NativeTypes.DVC dvc, string ConfigFileName)
        {
            int scerr = 0;  // Variable for returned error codes from the JTAG server library
            // Retrieve and initialize the JTAG server
            if (!NativeMethods.JtscInitScanChain(dvc.szConn, null, ref scerr))
            {
                return false;
            }
            // Get the chain count
            int devCount = 0;   // number of devices in the JTAG chain
            int devID = 0;  // variable to facilitate finding our device later in the JTAG chain, if present
            if (!NativeMethods.JtscGetScdvcCount(out devCount, ref scerr))
            {
                return false;
            }
            for (devID = 0; devID < devCount; devID++)
            {
                NativeTypes.JTDVC dvcT;
                NativeMethods.JtscGetJtdvc(devID, out dvcT, ref scerr);
                if (dvcT.szName == FPGAJTAGName)
                {
                    break;  // if we find our device, break from the loop
                }
            }
            // devID equals devCount only when the loop ran to the end without a name match, which
            // this turns into failure.
            if (devID >= devCount) return false;
            // set the programming parameters
            uint pfsMode;   // temporary variable to read programming mode parameters back to
            NativeMethods.JtscGetMode(out pfsMode, ref scerr);  // get the current programming mode parameters
            pfsMode &= ~(uint)0xC0;   // clear the security modes
            pfsMode |= NativeConstants.fsModeSecUnsec; // program the new mode access
            NativeMethods.JtscSetMode(pfsMode, ref scerr);  // set the new programming parameters
            // setup the device to program
            if (!NativeMethods.JtscSetConfigFile(ConfigFileName, devID, 0, ref scerr))
            {
                return false;
            }
            // program the device
            if (!NativeMethods.JtscProgramDvc(dvc.szConn, devID, null, ref scerr))
            {
                return false;
            }
            return true;
        }

        /*
            Note: Bind To Device policy requires that this library hold the communication function on one parameter.
            The meaning of the last parameter in any of the state functions can then be interpreted at this level,
            depending on the presence or lack of presence of the particular device being communicated with.  The
            functions here include enough preliminary testing that the GUI won't have to bother with the state of
            the device, or the meaning of variable levels of power it is in.
        */

#region Main Device Support Commands

        public bool WriteCommand(byte bCmdCode)
        {
            byte[] temp = new byte[1];
            return WriteCommand(bCmdCode, temp);
        }

        /// <summary>
        /// Returns false without sending when no device is held, and copies the NativeMethods error
        /// to lastDeviceError on failure. Holding the upgradeable lock keeps Disconnect from
        /// clearing dvc and hif during the exchange.
        /// </summary>
        public bool WriteCommand(byte bCmdCode, byte[] rgbData)
        {
            rwLock.EnterUpgradeableReadLock();
            try
            {
                if (!dvc.HasValue)
                {
                    return false;
                }
                bool result = NativeMethods.DeppPutRegRepeat(hif.Value, bCmdCode, rgbData, (uint)rgbData.Length, false);
                if (!result)
                {
                    lastDeviceError = NativeMethods.DmgrGetLastError();
                }
                return result;
            }
            finally
            {
                rwLock.ExitUpgradeableReadLock();
            }
        }

        /// <summary>
        /// Same locking and error copying as WriteCommand. rgbData must suit the code: one byte for
        /// most, three for GetCurrent, four for GetFrequency.
        /// </summary>
        public bool ReadCommand(byte bCmdCode, byte[] rgbData)
        {
            rwLock.EnterUpgradeableReadLock();
            try
            {
                if (!dvc.HasValue)
                {
                    return false;
                }
                bool result = NativeMethods.DeppGetRegRepeat(hif.Value, bCmdCode, rgbData, (uint)rgbData.Length, false);

                if (!result)
                {
                    lastDeviceError = NativeMethods.DmgrGetLastError();
                }
                return result;
            }
            finally
            {
                rwLock.ExitUpgradeableReadLock();
            }
        }
        public byte GetFirmwareVersion()
        {
            // Yields 0 when the read fails, because the buffer starts zeroed and DeppGetInfo
            // writes only on success.
            byte[] rgbData = new byte[1];
            ReadCommand(Device.Command.Version, rgbData);
            return rgbData[0];
        }

        public void UpgradeFirmware(uint hif = 0)
        {
            // When dvc is set, the UpdateFirmware code goes straight to DeppPutRegRepeat with the
            // given hif, outside ReadCommand and WriteCommand, so "U" reaches the device before
            // the script runs, and the port is closed in both outcomes. Without a device the
            // script runs directly. Only a failure returns early; success raises TimeFlashUpgraded
            // and then waits two seconds.
            if (IsPresent())
            {
                byte[] rgbData = new byte[1];
                if (!NativeMethods.DeppPutRegRepeat(hif, Device.Command.UpdateFirmware, rgbData, 1, false))
                {
                    NativeMethods.DeppDisable(hif);
                    NativeMethods.DmgrClose(hif);
                    OnHardwareEvent(HardwareEventArgs.HardwareEventType.TimeFlashUpgradeFailed);
                    return;
                }
                NativeMethods.DeppDisable(hif);
                NativeMethods.DmgrClose(hif);
            }
            else if (!NativeMethods.UpdateFirmware(hif))
            {
                OnHardwareEvent(HardwareEventArgs.HardwareEventType.TimeFlashUpgradeFailed);
                return;
            }

            OnHardwareEvent(HardwareEventArgs.HardwareEventType.TimeFlashUpgraded);
            Thread.Sleep(2000);
        }
#endregion

#region Actions

        /*
            Since there is no Attach message, the main GUI program polls the system many times per second
            to detect other software being connected or disconnected from the system.  This method does this
            replacement for the attach message, though the lack of USB events may produce other latencies.
        */
        public void Poll()
        {
            if (inSuspend)
            { // if we are suspending, don't continue polling the device
                return;
            }
            // TryEnter skips rather than waits when another thread is polling or Unload holds
            // pollLock.
            if (Monitor.TryEnter(pollLock))
            { // only one thread can be in the polling routine at a time
                try
                {
                    // The GUI is marked active on every poll; the setter writes only when the
                    // stored value differs.
                    if (isGui > 0)
                    {
                        GuiActive = 1;
                    }
                    // first check with the provider to see that it is Connected
                    if (GetStatus() == Device.Status.Unknown)
                    {

                        // if it is connected see if our FPGA device is connected
                        NativeMethods.DmgrClrFsadm(UInt32.MaxValue);
                        NativeMethods.DmgrSetFsadm(NativeConstants.fsadmEnumPrivPorts);  // Need privileged ports to get the  device ID and type
                        int pcdvc = 0;   // temp receiver variable for number of devices
                        // The pinned value is the expected PDID, 0xF020012A; pinning keeps its
                        // address fixed while the enumeration call holds the pointer, and the
                        // finally frees the handle even if that call throws.
                        GCHandle pinnedStuff = GCHandle.Alloc(((uint)TimeFlashProductId << 20) | ((uint)TimeFlashVariant << 8) | TimeFlashFirmwareId, // the device's expected PDID
                            GCHandleType.Pinned);
                        try
                        {
                            NativeMethods.DmgrEnumDevicesEx(ref pcdvc, 0, NativeConstants.dtpUSB, NativeConstants.dinfoPDID, pinnedStuff.AddrOfPinnedObject());
                        }
                        finally
                        {
                            pinnedStuff.Free();     // frees the dinfoSel index (prevents memory leak)
                        }
                        try
                        {
                            if (pcdvc > 0)
                            {
                                // if the device is connected, see if we can find one that matches the criteria we are looking for
                                NativeTypes.DVC tdvc = new NativeTypes.DVC();

                                // don't have an instance of the device, try to connect
                                if (false == NativeMethods.DmgrGetDvc(0, ref tdvc))
                                {
                                    return;
                                }
                                bool FPGAConnected = false;

                                rwLock.EnterUpgradeableReadLock();
                                try
                                {
                                    // A device already held on the same port while status came
                                    // back Unknown is dropped and reopened below. rwLock is
                                    // released around the event, so a handler calling ReadCommand
                                    // or WriteCommand on this thread is not a recursive lock
                                    // entry; the held state may change before the lock is taken
                                    // again.
                                    if (dvc.HasValue && (dvc.Value.szConn == tdvc.szConn))
                                    {
                                        Trace.WriteLine("Could not query programmer for status. Last Error = " + lastDeviceError.ToString(), "Hardware.Device");
                                        Disconnect();

                                        rwLock.ExitUpgradeableReadLock();
                                        OnHardwareEvent(HardwareEventArgs.HardwareEventType.TimeFlashDisconnected);
                                        rwLock.EnterUpgradeableReadLock();
                                    }
                                    int scerr = 0;
                                    if (!NativeMethods.JtscInit(ref scerr))  // initialize JTAG chain
                                    {
                                        return;
                                    }
                                    uint thif = 0;
                                    if (false == NativeMethods.DmgrOpen(ref thif, tdvc.szName))
                                    {
                                        return;
                                    }

                                    byte[] rgbData = new byte[1] { Device.Status.Unknown };
                                    byte[] rgbFW = new byte[1];
                                    // The device is connected only when the status read succeeds
                                    // and reports OK. Otherwise the port is closed and Poll sleeps
                                    // three seconds while holding pollLock and rwLock, so other
                                    // polls skip and commands wait for that time.
                                    if (!NativeMethods.DeppGetRegRepeat(thif, Device.Command.DeviceStatus, rgbData, 1, false) || (Device.Status.OK != rgbData[0]))
                                    {
                                        NativeMethods.DeppDisable(thif);
                                        NativeMethods.DmgrClose(thif);
                                        Thread.Sleep(3000);
                                        return;
                                    }
                                    if (!NativeMethods.DeppGetRegRepeat(thif, Device.Command.Version, rgbFW, 1, false))
                                    {
                                        NativeMethods.DeppDisable(thif);
                                        NativeMethods.DmgrClose(thif);
                                        return;
                                    }
                                    // For outdated firmware, a GUI instance closes the port and
                                    // returns on the first four such polls (bootCnt 0 to 3) and
                                    // upgrades on the fifth; a non-GUI instance passes this block
                                    // and connects with the old firmware.
                                    if (rgbFW[0] < Device.FirmwareVersion)
                                    {
                                        if (isGui > 0)
                                        {
                                            if (bootCnt++ < 4)
                                            {
                                                NativeMethods.DeppDisable(thif);
                                                NativeMethods.DmgrClose(thif);
                                                return;
                                            }
                                            else
                                            {
                                                bootCnt = 0;
                                                try
                                                {
                                                    // dvc is set only for the duration of
                                                    // UpgradeFirmware, so its IsPresent test takes the
                                                    // branch that sends "U" over the open port. The
                                                    // finally clears it again, leaving no device held
                                                    // for the next poll, and an exception from the
                                                    // upgrade ends this poll quietly.
                                                    dvc = tdvc;
                                                    UpgradeFirmware(thif);
                                                    return;
                                                }
                                                catch (Exception)
                                                {
                                                    return;
                                                }
                                                finally
                                                {
                                                    dvc = null;
                                                }
                                            }
                                        }
                                    }
                                    // The write lock publishes dvc and hif together; the connected
                                    // event is raised further down, after rwLock has been
                                    // released.
                                    rwLock.EnterWriteLock();
                                    dvc = tdvc;
                                    hif = thif;
                                    rwLock.ExitWriteLock();
                                    FPGAConnected = true;
                                }
                                finally
                                {
                                    rwLock.ExitUpgradeableReadLock();
                                }
                                if (FPGAConnected)
                                {
                                    // must be outside of the lock
                                    OnHardwareEvent(HardwareEventArgs.HardwareEventType.TimeFlashConnected);
                                }
                            }
                            else
                            {
                                // With no device found, the event is raised only when one was
                                // held, so repeated empty polls raise nothing.
                                if (Disconnect())
                                    OnHardwareEvent(HardwareEventArgs.HardwareEventType.TimeFlashDisconnected);
                            }
                        }
                        finally
                        {
                            NativeMethods.DmgrFreeDvcEnum();
                        }
                    }

                    byte[] socketCode = new byte[] { Device.defaultSocketCode };
                    // A failed read resets the remembered code to 15 without an event, so a card
                    // still fitted at the next successful read is reported as connected again.
                    if (!ReadCommand(Device.Command.GetSocketCode, socketCode)) connectedSocketCode = Device.defaultSocketCode;
                    else
                    {
                        // Only the low three bits of a card's code are compared, so taking out an
                        // interposer with the same socket raises no event. No card keeps the default.
                        byte code = (socketCode[0] == Device.defaultSocketCode) ? Device.defaultSocketCode : (byte)(socketCode[0] & 0x07);
                        // Readings of 11 and then 3 both reduce to 3 and raise nothing; 3 followed
                        // by 15 raises DaughterCardDisconnected.
                        if (code != connectedSocketCode)
                        {
                            if (code == Device.defaultSocketCode)
                            {
                                OnHardwareEvent(HardwareEventArgs.HardwareEventType.DaughterCardDisconnected);
                            }
                            else
                            {
                                OnHardwareEvent(HardwareEventArgs.HardwareEventType.DaughterCardConnected);
                            }
                            connectedSocketCode = code;
                        }
                    }
                }
                finally
                {
                    Monitor.Exit(pollLock);
                }
            } // if polling lock available
        } // Poll method

        /// <summary>
        /// Under the write lock, closes the port, calls JtscTerm and clears dvc and hif. Returns
        /// true only when a device was held, which callers use to raise TimeFlashDisconnected once.
        /// </summary>
        private bool Disconnect()
        {
            rwLock.EnterWriteLock();
            try
            {
                if (dvc.HasValue)
                {
                    uint thif = hif.Value;
                    NativeMethods.DeppDisable(thif);
                    NativeMethods.DmgrClose(thif);
                    int scerr = 0;
                    NativeMethods.JtscTerm(ref scerr);
                    dvc = null;
                    hif = null;
                    return true;
                }
                return false;
            }
            finally
            {
                rwLock.ExitWriteLock();
            }
        }

        public bool Unload()
        {

            // Unlike Poll, this waits for pollLock, so a running poll finishes first. The device
            // is then dropped without raising an event, every handler is removed, and the result
            // is true in all cases.
            Monitor.Enter(pollLock);
            try
            {
                Disconnect();
                if (HardwareEvent != null)
                {
                    foreach (EventHandler<HardwareEventArgs> e in HardwareEvent.GetInvocationList())
                    {
                        HardwareEvent -= e;
                    }
                }
            }
            finally
            {
                Monitor.Exit(pollLock);
            }
            return true;
        }

        // The Power On function first checks to see if the Osc power is already on, and
        // then powers it on if it is not
        public bool TurnOnVprog()
        {
            // Reads the cached power bits, since register 0x20 returns powerControl, sets bit 4
            // and writes it back, which sends "V 1" when bit 4 was clear. The status loop ends on
            // any value other than Busy, including Unknown once no device answers.
            byte[] rgbData = new byte[1];
            if (!ReadCommand(Command.PowerControl, rgbData)) return false;
            if (GetStatus() != Device.Status.OK) return false;
            rgbData[0] = (byte)(rgbData[0] | 0x10);
            if (!WriteCommand(Command.PowerControl, rgbData))
            {
                return false;
            }
            Thread.Sleep(1);
            byte rstat;
            do
            {
                rstat = GetStatus();
            } while (rstat == Device.Status.Busy);
            if (rstat != Device.Status.OK) return false;
            return true;
        }
        public bool TurnOffVProg()
        {
            // Mask 0xEF clears only bit 4, sending "V 0" when Vprog was on; unlike TurnOnVprog, it
            // returns once the write's reply is read, without waiting on status.
            byte[] rgbData = new byte[1];
            if (!ReadCommand(Command.PowerControl, rgbData)) return false;
            if (GetStatus() != Device.Status.OK) return false;
            rgbData[0] = (byte)(rgbData[0] & 0xEF);
            if (!WriteCommand(Command.PowerControl, rgbData))
            {
                return false;
            }
            return true;
        }

        // The Power On function first checks to see if the Power supply is already on, and
        // then powers it on if it is not
        public bool TurnOnVdd(uint voltage)
        {
            return TurnOnVdd(voltage, false);
        }
        public bool TurnOnVdd(uint voltage, bool fSendSecurityKey)
        {
            // Both supply-voltage registers get the same code. Register 0 stores it locally and
            // register 1 only acknowledges, so nothing reaches the device before the power-control
            // write.
            byte[] powerAction = new byte[1] { Command.Voltage2Code(voltage) };     // First, set the supply to the desired voltage.  It doesn't actually turn on.
            if (!WriteCommand(Command.SetVccOscVoltage, powerAction)) return false;
            if (!WriteCommand(Command.SetVccBankVoltage, powerAction)) return false;

            // power on the supplies
            powerAction[0] = 0;
            // The read replaces the zero with the cached power bits, which are then extended: bit
            // 0 in every case, plus 0x84 with the security key, so 0x00 becomes 0x01 or 0x85.
            if (!ReadCommand(Command.PowerControl, powerAction)) return false;
            if (GetStatus() != Device.Status.OK) return false;
            powerAction[0] = (byte)(powerAction[0] | 0x01);
            if (fSendSecurityKey) powerAction[0] = (byte)(powerAction[0] | 0x84);
            if (!WriteCommand(Command.PowerControl, powerAction))
            {
                return false;
            }
            byte rstat;
            do
            {
                rstat = GetStatus();
            } while (rstat == Device.Status.Busy);
            if (rstat != Device.Status.OK) return false;
            // With the security key, the write above already sent "P 2"; after a 100 ms pause the
            // method returns with bit 2 still clear.
            if (fSendSecurityKey)
            {
                System.Threading.Thread.Sleep(100);
                return true;
            }
            // Setting bit 2 changes neither bit 0 nor bit 4, so this write sends "E 0" and only
            // updates the cache (0x01 becomes 0x05); the status wait below checks the outcome.
            powerAction[0] = (byte)(powerAction[0] | 0x04);
            if (!WriteCommand(Command.PowerControl, powerAction))
            {
                return false;
            }

            // wait for a stable OK for the socket supply
            byte stat;
            do
            {
                stat = GetStatus();
            } while (stat == Device.Status.Busy);
            if (stat != Device.Status.OK) return false;
            return true;
        }
        public bool TurnOffVdd()
        {
            byte[] rgbData = new byte[1];
            if (!ReadCommand(Command.PowerControl, rgbData)) return false;
            if (GetStatus() != Device.Status.OK) return false;
            // Mask 0xFA clears bits 0 and 2 together, so the write sends "P 0" when Vdd was on;
            // because pwr is then 0, the cache drops those bits even if the reply fails.
            rgbData[0] = (byte)(rgbData[0] & 0xFA);
            if (!WriteCommand(Command.PowerControl, rgbData))
            {
                return false;
            }
            byte stat;
            do
            {
                stat = GetStatus();
            } while (stat == Device.Status.Busy);

            if (stat != Device.Status.OK) return false;
            return true;
        }

        public enum LEDColor
        {
            Yellow,
            Blue,
            Red
        }
        public enum LEDState
        {
            On,
            Off,
            Flash,
            Chase
        }

        // the controller is a 'little endian' unsigned 8 bit integer
        // each color is controlled by two bits in the bitfield, for a possible
        // four states.
        public bool LEDControl(LEDColor led, LEDState state)
        {
            // Read-modify-write of a two-bit field per LED: yellow at bits 4–5, blue 2–3, red 0–1,
            // with off 0, on 1, flash 2, chase 3. Example: a cached 0x11 with Blue set to Flash
            // clears bits 2–3 and ORs in 0x08, giving 0x19. Bits 6–7 are kept. The read returns
            // the cached ledState, and no device held means false.
            byte[] rgbData = new byte[1];
            if (!IsPresent())
            {
                return false;
            }
            if (!ReadCommand(Device.Command.LEDControl, rgbData))
            {
                return false;
            }
            byte ledShift = 0;
            switch (led)
            {
                case Device.LEDColor.Yellow:
                    ledShift = 4;
                    break;
                case Device.LEDColor.Blue:
                    ledShift = 2;
                    break;
                case Device.LEDColor.Red:
                    ledShift = 0;
                    break;
            }
            byte ledVal = 0;
            switch (state)
            {
                case Device.LEDState.On:
                    ledVal = 1;
                    break;
                case Device.LEDState.Off:
                    ledVal = 0;
                    break;
                case Device.LEDState.Flash:
                    ledVal = 2;
                    break;
                case Device.LEDState.Chase:
                    ledVal = 3;
                    break;
            }
            rgbData[0] &= (byte)(~(3 << ledShift));
            rgbData[0] |= (byte)(ledVal << ledShift);
            if (!WriteCommand(Device.Command.LEDControl, rgbData))
            {
                return false;
            }
            return true;
        }



        /// <summary>
        /// Only the file's existence is tested; the DLL is not loaded here.
        /// </summary>
        public static bool IsDeviceSupportPresent()
        {
            // Beside the program, whatever the current directory (UpdateFirmware changes it).
            return File.Exists(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "SerCom.dll"));
        }

#endregion
    }
}
