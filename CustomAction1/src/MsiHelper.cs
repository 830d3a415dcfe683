/*
 * Windows interop helpers that the custom actions use to signal windows, kill processes, and stop
 * and delete services. SendMessage gathers up to ten top-level windows with a given title through
 * FindWindowEx and sends each one a message carrying a COPYDATASTRUCT. KillProces, StopService and
 * DeleteService each act on one name and catch all errors. DeleteService builds an "sc delete"
 * command line and hands it to API.ProcessStartUntilFinish, which starts it through CreateProcess
 * with output sent to an anonymous pipe when the window is hidden. The nested API class also holds
 * Win32 imports, constants, struct marshalling helpers and lookups of exports from a loaded DLL;
 * the structs mirror the native layouts those imports expect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.ServiceProcess;


namespace CustomAction1
{
    public class MsiHelper
    {
        public class API
        {
            /// <summary>
            /// Default message id for SendMessage when the caller passes none.
            /// </summary>
            internal const int WM_COPYDATA = 0x004A;

            private static int SC_RESTORE = 0xF122;

            /// <summary>
            /// API
            /// </summary>
            public delegate bool Decode(string sourceFileMp3, string destFileWav);

            /// <summary>
            /// API
            /// </summary>
            public delegate bool Encode(string sourceFileWav, string destFileMp3);

            /// <summary>
            /// API
            /// </summary>
            public delegate bool Split(string fileWavOut, double begin, double end, double in_time, double out_time);

            /// <summary>
            /// API
            /// </summary>
            public delegate bool Open(string fileWavName);

            /// <summary>
            /// API
            /// </summary>
            public delegate bool Close();

            /// <summary>
            /// API
            /// </summary>
            public delegate int GetPercent();

            /// <summary>
            /// API
            /// </summary>
            public delegate int GetDecodePercent();

            /// <summary>
            /// API
            /// </summary>
            public delegate double GetLValue(double secondTime);

            #region APIs

            /// <summary>
            /// Show-window values for STARTUPINFO.wShowWindow. Only SW_NORMAL and SW_HIDE are used
            /// here, and either takes effect only when STARTF_USESHOWWINDOW is set in dwFlags.
            /// </summary>
            public const int SW_HIDE = 0;
            public const int SW_SHOWNORMAL = 1;
            public const int SW_NORMAL = 1;
            public const int SW_SHOWMINIMIZED = 2;
            public const int SW_SHOWMAXIMIZED = 3;
            public const int SW_MAXIMIZE = 3;
            public const int SW_SHOWNOACTIVATE = 4;
            public const int SW_SHOW = 5;
            public const int SW_MINIMIZE = 6;
            public const int SW_SHOWMINNOACTIVE = 7;
            public const int SW_SHOWNA = 8;
            public const int SW_RESTORE = 9;
            public const int SW_SHOWDEFAULT = 10;
            public const int SW_FORCEMINIMIZE = 11;
            public const int SW_MAX = 11;

            /// <summary>
            /// API
            /// </summary>
            public const int NORMAL_PRIORITY_CLASS = 0x00000020;

            /// <summary>
            /// API
            /// </summary>
            public const int CREATE_NO_WINDOW = 0x08000000;

            /// <summary>
            /// API
            /// </summary>
            public const int STARTF_USESHOWWINDOW = 0x00000001;

            /// <summary>
            /// API
            /// </summary>
            public const int STARTF_USESIZE = 0x00000002;

            /// <summary>
            /// API
            /// </summary>
            public const int STARTF_USEPOSITION = 0x00000004;

            /// <summary>
            /// API
            /// </summary>
            public const int STARTF_USECOUNTCHARS = 0x00000008;

            /// <summary>
            /// API
            /// </summary>
            public const int STARTF_USEFILLATTRIBUTE = 0x00000010;

            /// <summary>
            /// API
            /// </summary>
            public const int STARTF_RUNFULLSCREEN = 0x00000020;

            /// <summary>
            /// API
            /// </summary>
            public const int STARTF_FORCEONFEEDBACK = 0x00000040;

            /// <summary>
            /// API
            /// </summary>
            public const int STARTF_FORCEOFFFEEDBACK = 0x00000080;

            /// <summary>
            /// Combined with STARTF_USESHOWWINDOW in the hidden case of ProcessStartUntilFinish, so
            /// the child's stdout and stderr go to the pipe and the hidden show state applies.
            /// </summary>
            public const int STARTF_USESTDHANDLES = 0x00000100;

            [DllImport("Kernel32.dll")]
            public static extern bool SetDllDirectory(string lpPathName);

            /// <summary>
            /// LoadLibrary returns the module handle that GetField, GetIndirect and GetAddress take
            /// as their first argument; FreeLibrary releases it.
            /// </summary>
            [DllImport("Kernel32.dll", EntryPoint = "LoadLibrary")]
            public static extern IntPtr LoadLibrary(string lpFileName);

            [DllImport("kernel32.dll")]
            public static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);

            [DllImport("kernel32.dll")]
            public static extern bool FreeLibrary(IntPtr hModule);

            [DllImport("kernel32.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern int GetLastError();

            [System.Runtime.InteropServices.DllImport("User32.dll")]
            public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

            /// <summary>
            /// CharSet.Unicode selects the wide-character variant. The SECURITY_ATTRIBUTES
            /// parameters are a class, so they are passed as pointers, and null means default
            /// security.
            /// </summary>
            [System.Runtime.InteropServices.DllImport("Kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
            public static extern bool CreateProcess(
            string lpApplicationName,
            string lpCommandLine,
            SECURITY_ATTRIBUTES lpProcessAttributes,
            SECURITY_ATTRIBUTES lpThreadAttributes,
            bool bInheritHandles,
            int dwCreationFlags,
            string lpEnvironment,
            string lpCurrentDirectory,
            ref STARTUPINFO lpStartupInfo,
            ref PROCESS_INFORMATION lpProcessInformation
            );

            /// <summary>
            /// Fills lpExitCode with the process's exit status; SetLastError lets
            /// Marshal.GetLastWin32Error report why a call failed.
            /// </summary>
            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern bool GetExitCodeProcess(
            IntPtr hProcess,         // handle to the process
            out uint lpExitCode       // address to receive termination status
            );

            [DllImport("Kernel32.dll", EntryPoint = "TerminateProcess")]
            public static extern bool TerminateProcess(IntPtr hProcess, uint exitCode);

            [DllImport("Kernel32.dll", EntryPoint = "CloseHandle")]
            public static extern bool CloseHandle(IntPtr hObject);

            /// <summary>
            /// Yields a read handle and a write handle. The attributes' bInheritHandle decides
            /// whether a child can inherit them, and nSize 0 asks for the default buffer size.
            /// </summary>
            [DllImport("kernel32.dll")]
            public static extern bool CreatePipe(ref IntPtr hReadPipe, ref IntPtr hWritePipe, SECURITY_ATTRIBUTES lpPipeAttributes, int nSize);

            [DllImport("kernel32.dll")]
            public static extern bool ReadFile(IntPtr hFile, byte[] lpBuffer, int nNumberOfBytesToRead, ref int lpNumberOfBytesRead, IntPtr lpOverlapped);

            [DllImport("kernel32.dll")]
            public static extern bool WriteFile(IntPtr hFile, byte[] lpBuffer, int nNumberOfBytesToWrite, ref int lpNumberOfBytesWrite, IntPtr lpOverlapped);

            #region ·â×°KERNEL32

            /// <summary>
            /// Each returns the length of the null-terminated string at ptr: the A form counts ANSI
            /// bytes, the W form counts UTF-16 characters, and the plain form follows CharSet.Auto.
            /// </summary>
            [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
            public static extern int lstrlenA(IntPtr ptr);

            [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
            public static extern int lstrlen(IntPtr ptr);

            [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
            public static extern int lstrlenW(IntPtr ptr);

            [DllImport("kernel32.dll", EntryPoint = "RtlMoveMemory", CharSet = CharSet.Unicode)]
            public static extern void CopyMemoryUni(StringBuilder pdst, IntPtr psrc, IntPtr sizetcb);
            #endregion

            /// <summary>
            /// Used only by FlashTaskBar, which fills the struct first.
            /// </summary>
            [DllImport("user32.dll")]
            public static extern bool FlashWindowEx(ref FLASHWINFO pwfi);
            #endregion

            #region CreateStructPtr

            /// <summary>
            /// Copies value into newly allocated COM task memory and returns its address. The
            /// caller owns that block and must release it with Marshal.FreeCoTaskMem. fDeleteOld is
            /// false because the block holds nothing to clean up yet.
            /// </summary>
            public static IntPtr CreateStructPtr<T>(T value) where T : struct
            {
                var hAddress = IntPtr.Zero;
                var dwSize = Marshal.SizeOf(typeof(T));
                hAddress = Marshal.AllocCoTaskMem(dwSize);
                Marshal.StructureToPtr(value, hAddress, false);

                return hAddress;
            }
            #endregion

            #region CreateStruct

            /// <summary>
            /// Reads a T back from hAddress, such as a block made by CreateStructPtr; the memory is
            /// left allocated.
            /// </summary>
            public static T CreateStruct<T>(IntPtr hAddress) where T : struct
            {
                var value = (T)Marshal.PtrToStructure(hAddress, typeof(T));

                return value;
            }
            #endregion

            #region GetValue

            /// <summary>
            /// Builds a number from character codes: each char becomes at least two hex digits, and
            /// the joined digits are parsed as base 16. Example: "AB" gives 41 and 42, so "4142",
            /// which is 16706. An empty string returns 0. A char above 0xFF adds three or four
            /// digits. More than 16 digits, e.g. nine ASCII chars, makes Convert.ToInt64 throw
            /// OverflowException, and 16 digits starting with 8 or higher wrap to a negative value.
            /// </summary>
            public static long GetValue(string strValue)
            {
                var returnValue = 0L;
                var hValue = new StringBuilder();
                foreach (char c in strValue.ToCharArray())
                {
                    hValue.Append(Convert.ToString(c, 16).PadLeft(2, '0'));
                }
                string strHexValue = hValue.ToString();
                if (strHexValue.Length > 0) returnValue = Convert.ToInt64(strHexValue, 16);
                return returnValue;
            }
            #endregion

            #region GetField
            /// <summary>
            /// Same as the three-argument overload with logging on.
            /// </summary>
            public static IntPtr GetField(IntPtr hDll, string strFieldName)
            {
                return GetField(hDll, strFieldName, true);
            }

            /// <summary>
            /// Treats the export as a variable: GetProcAddress finds its address and ReadIntPtr
            /// reads the pointer-sized value stored there. The result is zero when the module
            /// handle is zero, when the export is missing, or when the stored value itself is zero.
            /// </summary>
            public static IntPtr GetField(IntPtr hDll, string strFieldName, bool showLog)
            {
                var dwResult = IntPtr.Zero;

                if (hDll != IntPtr.Zero) dwResult = GetProcAddress(hDll, strFieldName);
                if (dwResult != IntPtr.Zero) dwResult = Marshal.ReadIntPtr(dwResult, 0);

                if (showLog)
                    Console.WriteLine(string.Format("GetField: {0} = {1}",
                        strFieldName, dwResult == IntPtr.Zero ? "IntPtr.Zero" : dwResult.ToString()));

                return dwResult;
            }

            /// <summary>
            /// Unlike GetField, returns the export's address itself rather than the value stored
            /// there, and logs only on failure.
            /// </summary>
            public static IntPtr GetIndirect(IntPtr hDll, string strConstName)
            {
                var dwResult = IntPtr.Zero;

                if (hDll != IntPtr.Zero) dwResult = GetProcAddress(hDll, strConstName);

                if (dwResult == IntPtr.Zero)
                    Console.WriteLine(string.Format("GetField: {0} is IntPtr.Zero", strConstName));

                return dwResult;
            }
            #endregion

            #region GetAddress

            /// <summary>
            /// Binds an export to a delegate of type t, which must be a delegate type matching the
            /// native signature, e.g. Open or GetPercent above. Returns null when the export is
            /// missing. The delegate stays usable only while the module remains loaded.
            /// </summary>
            public static Delegate GetAddress(IntPtr dllModule, string functionName, Type t)
            {
                IntPtr ptr = GetProcAddress(dllModule, functionName);
                if (ptr == IntPtr.Zero)
                    return null;
                else
                    return Marshal.GetDelegateForFunctionPointer(ptr, t);
            }
            #endregion

            #region FlashTaskBar

            /// <summary>
            /// cbSize must equal the struct's marshalled size for FlashWindowEx to accept it. The
            /// flags are the numeric value of the FlashType member, and the result is whatever
            /// FlashWindowEx returns.
            /// </summary>
            public static bool FlashTaskBar(IntPtr hWnd, FlashType type)
            {
                var pwfi = new FLASHWINFO();
                pwfi.cbSize = Convert.ToUInt32(Marshal.SizeOf(pwfi));
                pwfi.hwnd = hWnd;
                pwfi.dwFlags = Convert.ToUInt32(type);
                pwfi.uCount = 0;
                pwfi.dwTimeout = 0;

                return FlashWindowEx(ref pwfi);
            }
            #endregion

            #region ProcessStartUntilFinish

            /// <summary>
            /// Joins path and arrArgs into one command line and starts it through CreateProcess,
            /// returning as soon as the child exists. It does not wait for exit or read the pipe,
            /// and all handles are closed right after creation.
            /// </summary>
            public static void ProcessStartUntilFinish(string path, bool showWindow,
                Encoding encode, int timeoutSecond, params string[] arrArgs)
            {
                var outputInfo = new StringBuilder();

                try
                {
                    var si = new STARTUPINFO();
                    si.cb = Marshal.SizeOf(si);
                    // With showWindow set, dwFlags stays 0, so Windows ignores wShowWindow and the
                    // std handles, and the child gets its default window and console.
                    if (showWindow)
                    {
                        si.wShowWindow = API.SW_NORMAL;
                    }
                    else
                    {
                        //STARTF_USESHOWWINDOW
                        si.wShowWindow = API.SW_HIDE;
                        //STARTF_USESTDHANDLES
                        si.dwFlags = API.STARTF_USESTDHANDLES | API.STARTF_USESHOWWINDOW;
                    }

                    var strArgs = string.Empty;
                    // An empty arg becomes "", and URLs and paths that exist on disk are wrapped
                    // in quotes. Anything else goes in verbatim, so an arg with spaces that is not
                    // an existing path splits into several. Example: "/q" and "C:\My Dir", with
                    // that folder present, give /q "C:\My Dir".
                    if (arrArgs != null && arrArgs.Length > 0)
                    {
                        var builder = new StringBuilder();
                        foreach (var arg in arrArgs)
                        {
                            if (string.IsNullOrEmpty(arg))
                                builder.Append("\"\"");
                            else if (arg.ToLowerInvariant().StartsWith("http://") || arg.ToLowerInvariant().StartsWith("https://"))
                            {
                                builder.Append(string.Format("\"{0}\"", arg));
                            }
                            else if (System.IO.File.Exists(arg) || System.IO.Directory.Exists(arg))
                                builder.Append(string.Format("\"{0}\"", arg));
                            else
                                builder.Append(arg);
                            builder.Append(" ");
                        }

                        // TrimEnd drops the space appended after the last arg.
                        strArgs = builder.ToString().TrimEnd();
                    }

                    // bInheritHandle true makes both pipe ends inheritable, and CreateProcess
                    // passes them on because bInheritHandles is true below.
                    var sa = new SECURITY_ATTRIBUTES();
                    sa.nLength = Marshal.SizeOf(sa);
                    sa.lpSecurityDescriptor = null;
                    sa.bInheritHandle = true;

                    IntPtr hWritePipe = IntPtr.Zero, hReadPipe = IntPtr.Zero;

                    //including I and O
                    if (!API.CreatePipe(ref hReadPipe, ref hWritePipe, sa, 0))
                    {
                        // If the pipe cannot be made, nothing is started and the method returns
                        // silently.
                        return;
                    }
                    // The child's stderr and stdout both write to the same pipe end. These take
                    // effect only in the hidden case, where STARTF_USESTDHANDLES is set; hStdInput
                    // stays zero.
                    si.hStdError = hWritePipe;
                    si.hStdOutput = hWritePipe;

                    // start the program.
                    var pi = new PROCESS_INFORMATION();
                    // Example: DeleteService passes "sc delete \"Svc\"" with no args, so that
                    // string is the whole command line. With a null application name,
                    // CreateProcess takes the first token, sc, appends .exe and searches for it.
                    if (!string.IsNullOrEmpty(strArgs)) strArgs = " " + strArgs;
                    var strCmdLine = string.Format("{0}{1}", path, strArgs);

                    if (!API.CreateProcess(null, strCmdLine, null, null, true, API.NORMAL_PRIORITY_CLASS, null, null, ref si, ref pi))
                    {
                        API.CloseHandle(hReadPipe);
                        API.CloseHandle(hWritePipe);

                        return;
                    }
                    // The handles are closed at once, so the child runs on unobserved; once the
                    // read end is closed, the child's output to the pipe has no reader.
                    API.CloseHandle(pi.hProcess);
                    API.CloseHandle(pi.hThread);
                    API.CloseHandle(hReadPipe);
                    API.CloseHandle(hWritePipe);
                }
                catch (System.Exception)
                {

                }
            }
            #endregion
        }

        /// <summary>
        /// A class rather than a struct, so it marshals as a pointer and null can be passed.
        /// lpSecurityDescriptor marshals as a string pointer and is null here, meaning default
        /// security.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class SECURITY_ATTRIBUTES
        {
            public int nLength;
            public string lpSecurityDescriptor;
            public bool bInheritHandle;
        }

        /// <summary>
        /// CreateProcess fills this with the handles and ids of the new process and its main
        /// thread. IsEmpty is true only when all four fields are zero, as in a fresh instance.
        /// </summary>
        public struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public Int32 dwProcessId;
            public Int32 dwThreadId;

            public bool IsEmpty
            {
                get
                {
                    return (
                        (hProcess == IntPtr.Zero) &&
                        (hThread == IntPtr.Zero) &&
                        (dwProcessId == 0) &&
                        (dwThreadId == 0));
                }
            }
        }

        /// <summary>
        /// Payload for a WM_COPYDATA-style message: dwData is a caller-chosen value and cbData is
        /// the byte count of lpData. lpData marshals as a pointer to a null-terminated ANSI string.
        /// </summary>
        public struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            [MarshalAs(UnmanagedType.LPStr)]
            public string lpData;
        }

        /// <summary>
        /// Values go straight into FLASHWINFO.dwFlags through FlashTaskBar.
        /// </summary>
        public enum FlashType : uint
        {
            /// <summary>
            /// Stop flash.Undo the effects.
            /// </summary>
            FLASHW_STOP = 0,

            /// <summary>
            /// Flash the window caption.
            /// </summary>
            FALSHW_CAPTION = 1,

            /// <summary>
            ///  Flash the taskbar button.
            /// </summary>
            FLASHW_TRAY = 2,

            /// <summary>
            /// Flash both the window caption and taskbar button. This is equivalent to setting the FLASHW_CAPTION | FLASHW_TRAY flags.
            /// </summary>
            FLASHW_ALL = 3,

            /// <summary>
            /// Flash continuously, until the FLASHW_STOP flag is set.
            /// </summary>
            FLASHW_PARAM1 = 4,

            /// <summary>
            /// Flash continuously until the window comes to the foreground. 
            /// </summary>
            FLASHW_PARAM2 = 12,

            /// <summary>
            /// Flash continuously for the number of times specified by the uCount member.
            /// </summary>
            FLASHW_TIMER = 6,

            /// <summary>
            /// Flash continuously until the window comes to the foreground.
            /// </summary>
            FLASHW_TIMERNOFG = 14
        }

        /// <summary>
        /// Field order and sizes must match the native FLASHWINFO, because FlashWindowEx receives
        /// it by reference.
        /// </summary>
        public struct FLASHWINFO
        {
            public uint cbSize;

            //A handle to the window to be flashed. The window can be either opened or minimized.
            public IntPtr hwnd;

            //The flash status.
            public uint dwFlags;

            //The number of times to flash the window.
            public uint uCount;

            //The rate at which the window is to be flashed, in milliseconds. If dwTimeout is zero, the function uses the default cursor blink rate.
            public uint dwTimeout;
        };

        /// <summary>
        /// Mirrors the native STARTUPINFO field for field. cb must hold its marshalled size, which
        /// ProcessStartUntilFinish sets before use.
        /// </summary>
        public struct STARTUPINFO
        {
            public int cb;
            public IntPtr lpReserved;
            public IntPtr lpDesktop;
            public IntPtr lpTitle;
            public int dwX;
            public int dwY;
            public int dwXSize;
            public int dwYSize;
            public int dwXCountChars;
            public int dwYCountChars;
            public int dwFillAttribute;
            public int dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        /// <summary>
        /// Finds matching windows: with a zero parent, FindWindowEx searches top-level windows, and
        /// passing the last handle found as the second argument continues after it. The loop stops
        /// at the first zero or after ten windows. The title must match exactly; the class is not
        /// checked.
        /// </summary>
        public static bool SendMessage(string windowTitle, int Msg = API.WM_COPYDATA, int wParam = 61728)
        {
            bool isSuccess = false;
            try
            {
                System.Collections.Generic.List<IntPtr> windows = new System.Collections.Generic.List<IntPtr>();
                IntPtr winPtr = System.IntPtr.Zero;

                int MaxWindowCount = 10;
                int currentCount = 0;
                while (true)
                {
                    winPtr = FindWindowEx(System.IntPtr.Zero, winPtr, null, windowTitle);

                    if (winPtr == System.IntPtr.Zero)
                    {
                        break;
                    }

                    windows.Add(winPtr);
                    currentCount++;

                    if (currentCount >= MaxWindowCount)
                    {
                        break;
                    }
                }

                // Each window gets dwData 100 and an empty ANSI string. cbData is the byte count
                // plus one for the terminator, so 0 + 1 = 1. The result of each send is ignored.
                foreach (System.IntPtr puiWnd in windows)
                {
                    byte[] sarr = System.Text.Encoding.Default.GetBytes("");
                    int len = sarr.Length;
                    COPYDATASTRUCT cds;
                    cds.dwData = (System.IntPtr)100;
                    cds.lpData = "";
                    cds.cbData = len + 1;
                    SendMessage(puiWnd, Msg, wParam, ref cds);
                }

                // True means at least one window was found, not that any handled the message.
                isSuccess = windows.Count > 0;
            }
            catch (System.Exception)
            {

            }

            return isSuccess;
        }

        [DllImport("User32.dll")]
        public static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpClassName, string lpWindowName);

        /// <summary>
        /// Synchronous: returns only after the target window's procedure has handled the message,
        /// so a window that does not respond holds up the caller.
        /// </summary>
        [DllImport("User32.dll")]
        public static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, ref MsiHelper.COPYDATASTRUCT lParam);

        /// <summary>
        /// Kills every running process with this name, given without ".exe"; no match means nothing
        /// happens.
        /// </summary>
        public static void KillProces(string name)
        {
            try
            {
                Process[] pro = Process.GetProcessesByName(name);
                if (pro.Length > 0)
                {
                    foreach (Process p in pro)
                    {
                        // Kill is asynchronous and not awaited, so the process may still be
                        // exiting when the service calls run. One that cannot be killed does not
                        // stop the others.
                        try
                        {
                            p.Kill();
                        }
                        catch (System.Exception)
                        {

                        }
                    }
                }
            }
            catch (System.Exception)
            {

            }
        }

        /// <summary>
        /// Asks a running service to stop without waiting for it to reach Stopped. A service in any
        /// other state is left alone. A missing service makes Status throw, which is ignored. The
        /// using block disposes the controller.
        /// </summary>
        public static void StopService(string name)
        {
            try
            {
                using (ServiceController serv = new ServiceController(name))
                {
                    if (serv.Status == ServiceControllerStatus.Running)
                    {
                        serv.Stop();
                    }
                }
            }
            catch (System.Exception)
            {

            }
        }

        /// <summary>
        /// Runs "sc delete" for the name with no visible window. The call returns before sc
        /// finishes, and sc's exit code and output are never read.
        /// </summary>
        public static void DeleteService(string name)
        {
            try
            {
                // Quoting keeps a name with spaces, such as the underscore-converted names from
                // KillLauncher, as one argument to sc.
                string path = string.Format("sc delete \"{0}\"", name);
                API.ProcessStartUntilFinish(path, false, Encoding.Default, 0);
            }
            catch (System.Exception)
            {

            }
        }
    }
}
