/*
 * Starts the updater client's Windows Forms window after reading two boolean settings from the
 * application config and parsing the command-line switches. Unless hosting mode is on, it first
 * looks for another process with the same executable name. If it finds one, it either restores
 * that process's main window or posts a custom message to a window titled "NextUpdate", and then
 * exits without opening a window of its own. When no other instance is found, or that check
 * throws, Main runs UpdaterMain with the silent, hosting, notify and read-from-key flags plus the
 * encrypted update address.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Forms;
using PelteMex.LiveUpdate.DataAccess;
using log4net; 
namespace PelteMex.LiveUpdate.LiveUpdateClient
{
    static class Program
    {
        /// <summary>
        /// Used by the catch blocks to record failures from the instance check and the window
        /// search.
        /// </summary>
        static readonly ILog logger = LogManager.GetLogger(typeof(Program));
        #region variables available only from code


        /// <summary>
        /// Only the numeric value reaches ShowWindowAsync, so names that share a number, such as
        /// SW_NORMAL and SW_SHOWNORMAL, behave the same.
        /// </summary>
        private enum ShowWindowConstants
        {
            SW_HIDE = 0,
            SW_SHOWNORMAL = 1,
            SW_NORMAL = 1,
            SW_SHOWMINIMIZED = 2,
            SW_SHOWMAXIMIZED = 3,
            SW_MAXIMIZE = 3,
            SW_SHOWNOACTIVATE = 4,
            SW_SHOW = 5,
            SW_MINIMIZE = 6,
            SW_SHOWMINNOACTIVE = 7,
            SW_SHOWNA = 8,
            SW_RESTORE = 9,
            SW_SHOWDEFAULT = 10,
            SW_FORCEMINIMIZE = 11,
            SW_MAX = 11
        }
        #endregion
        #region unmanaged code to handle the updater clients
        [DllImport("User32.dll")]
        private static extern int ShowWindowAsync([In]IntPtr hWnd, [In]int swCommand);

        /// <summary>
        /// SendNotifyMessage returns without waiting when the target window belongs to another
        /// thread.
        /// </summary>
        [DllImportAttribute("user32.dll", EntryPoint = "SendNotifyMessage", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int SendNotifyMessage([InAttribute]IntPtr hWnd, [InAttribute]uint Msg, [InAttribute]IntPtr wParam, [InAttribute]IntPtr lParam);
        /// <summary>
        /// With a zero parent, each call returns the next top-level window after hwndChildAfter
        /// that matches the title, or zero when none is left.
        /// </summary>
        [DllImport("User32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string strClassName,
            string strWindowName);
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern int GetWindowThreadProcessId(IntPtr hWnd, out int ProcessId);
        #endregion
        /// <summary>
        /// The main entry point for the application.
        /// </summary>

        [STAThread]
        static void Main(string[] args)
        {
            // Logging is configured before anything else so that errors raised later in startup
            // are recorded.
            log4net.Config.XmlConfigurator.Configure();

            object encryptedUpdateUri = null;
            bool silent = false;
            bool hostingMode = false;
            bool winUpdate = false;
            bool readFromKey = false;
            // A missing or empty setting leaves the flag false. A value other than a boolean text
            // makes Convert.ToBoolean throw, and nothing here catches it.
            String value = ConfigurationManager.AppSettings["hostingMode"];
            if (!string.IsNullOrEmpty(value))
                hostingMode = Convert.ToBoolean(value);
            else
                hostingMode = false;
            value = String.Empty;
            value = ConfigurationManager.AppSettings["readFromKey"];
            if (!string.IsNullOrEmpty(value))
                readFromKey = Convert.ToBoolean(value);
            else
                readFromKey = false;

            if (args.Length > 0)
            {
                for (int i = 0; i < args.Length; i++)
                {
                    // Unknown arguments are ignored. If "/u:" appears more than once, the last one
                    // wins. For example, "/U:abc" is lowercased to match the prefix, and then
                    // "abc" is encrypted.
                    String arg = args[i].ToLower();
                    if (arg == "/silent")
                        silent = true;
                    if (arg == "/notify")
                        winUpdate = true;
                    // Switches are lowercased before this check; the value after "/u:" is taken
                    // from the argument as typed before it is encrypted.
                    if (arg.StartsWith("/u:"))
                    {
                        value = args[i].Substring(3);
                        encryptedUpdateUri = CryptoUtility.EncryptString(value);
                    }

                }

            }
            // In hosting mode the instance check is skipped, so the window is always opened.
            bool launchMain = true;
            if (!hostingMode)
                launchMain = KillRunningProcesses();
            if (launchMain)
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Application.Run blocks until the UpdaterMain form closes.
                Application.Run(new UpdaterMain(silent, hostingMode, winUpdate,readFromKey, encryptedUpdateUri));
            }
        }
        private static int ShowWindowAsync(IntPtr hWnd, ShowWindowConstants command)
        {
            return ShowWindowAsync(hWnd, (int)command);
        }

        /// <summary>
        /// Returns false when another process with this executable's name exists and was signalled,
        /// so Main does not open a second window. Returns true when no other such process exists or
        /// any exception is thrown.
        /// </summary>
        private static bool KillRunningProcesses()
        {
            bool shouldContinue = true;
            try
            {
                // The list includes the current process, so a length above one means at least one
                // other instance is running.
                Process[] processes = Process.GetProcessesByName(System.Reflection.Assembly.GetExecutingAssembly().GetName().Name);
                if (processes.Length > 1)
                {
                    Process currentProcess = Process.GetCurrentProcess();
                    int currentProcessId = currentProcess.Id;
                    Process processToKill = null;
                    foreach (Process process in processes)
                    {
                        if (process.Id != currentProcessId)
                        {
                            processToKill = process;
                            // Only the first other instance found is handled.
                            break;
                        }
                    }
                    if (processToKill != null)
                    {
                        if (processToKill.MainWindowHandle != IntPtr.Zero)
                        {
                            // The window is minimized and then restored so that it reappears at
                            // its normal size.
                            ShowWindowAsync(processToKill.MainWindowHandle, ShowWindowConstants.SW_SHOWMINIMIZED);
                            ShowWindowAsync(processToKill.MainWindowHandle, ShowWindowConstants.SW_RESTORE);
                            shouldContinue = false;
                        }
                        else
                        {
                            // When the other process reports no main window handle, its window is
                            // looked up by title instead.
                            IntPtr hwnd = FindWindowHandleFromProcessId(processToKill.Id);
                            if (hwnd != IntPtr.Zero)
                            {
                                // 0x0400 is WM_USER, so this posts message 0x0415. Its meaning is
                                // defined by the receiving window.
                                SendNotifyMessage(hwnd, 0x0400 + 21, IntPtr.Zero, IntPtr.Zero);
                            }
                            // Main is stopped even if no matching window was found.
                            shouldContinue = false;
                        }
                    }

                }
            }
            catch (Win32Exception e)
            {
                shouldContinue = true;
                logger.Error(e);
            }
            catch (Exception ex)
            {
                shouldContinue = true;
                logger.Error(ex);
            }
            return shouldContinue;
        }
        /// <summary>
        /// Walks the top-level windows titled "NextUpdate" and returns the first one owned by
        /// processId. Returns zero if none matches or an exception occurs.
        /// </summary>
        private static IntPtr FindWindowHandleFromProcessId(int processId)
        {
            IntPtr targetHandle = IntPtr.Zero;
            IntPtr hwnd = IntPtr.Zero;
            int pid = 0;
            try
            {
                do
                {
                    // Passing the previous handle continues the search after it. The loop ends
                    // once FindWindowEx returns zero.
                    hwnd = FindWindowEx(IntPtr.Zero, hwnd, null,
                        "NextUpdate");
                    GetWindowThreadProcessId(hwnd, out pid);
                    if (pid == processId)
                    {
                        targetHandle = hwnd;
                        break;
                    }
                } while (!hwnd.Equals(IntPtr.Zero));
            }
            catch (Win32Exception e)
            {
                logger.Error(e);
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
            return targetHandle;
        }


    }
}
