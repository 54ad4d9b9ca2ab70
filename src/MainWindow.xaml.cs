/*
 * Runs a WPF window that writes a firmware image from a .bin file into the NVM of a TBT controller
 * chosen from a list. The constructor builds absolute paths next to the executable and ends the
 * process unless the OS is 64-bit Windows 10. It then preselects the first .bin file in that
 * folder, loads the controllers and builds flashTask; Window_Loaded fills the list and validates
 * the preselected image. The Flash button starts timer2, which shows simulated progress, and
 * flashTask, whose continuation CheckFlashResult reports the outcome, restores the controls and
 * offers a restart. The steps share state through fields: CurrentControllerID, bin_file,
 * FlashingResult, counter and bFlashed.
 */
using dmLib.PowerFunc;
using FwUpdateApiSample;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Cursors = System.Windows.Input.Cursors;


namespace FlashTBT_100
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// EnableCloseButton pairs SC_CLOSE with MF_ENABLED or MF_GRAYED; MF_BYCOMMAND is 0, so
        /// SC_CLOSE is read as a command ID rather than a menu position.
        /// </summary>
        internal const uint SC_CLOSE = 0xF060;  // from winuser.h
        internal const uint MF_ENABLED = 0x00000000;
        internal const uint MF_GRAYED = 0x00000001;
        internal const uint MF_DISABLED = 0x00000002;
        internal const uint MF_BYCOMMAND = 0x00000000;
        internal const uint ERROR_INVALID_OPERATION = 4317;
        internal const uint ERROR_INVALID_FUNCTION = 1;
        internal const uint ERROR_SUCCESS = 0;

        const string msgTitle = "FlashTBT";

        private delegate void ShwMsgCallback(string msg);
        private delegate void ShwPrgCallback(string prg);
        private delegate void UpdPreparMsgCallback(string pmsg);

        /// <summary>
        /// Set by lstbx_ctrller_SelectionChanged. CurrentController indexes the dictionary
        /// directly, so a null ID throws ArgumentNullException and an unknown ID throws
        /// KeyNotFoundException.
        /// </summary>
        public string CurrentControllerID { get; set; }   // a key of 'controllers'
        public SdkTbtController CurrentController => controllers[CurrentControllerID];

        private LogFile eLog = new LogFile("FlashTBT");

        /// <summary>
        /// Last percent written to the progress line: timer2 raises it by one per tick, and
        /// delg_ShwPrg uses it to find the previous percent text to replace.
        /// </summary>
        private int counter = 0; // for counting during flash
        /// <summary>
        /// Number of dots timer1 has appended to the prepare text since the last reset; it runs
        /// 0..5.
        /// </summary>
        private int iDot = 0;

        private uint flash_result = 99;
        private int iTBTCtrlState = -1;
        private int tCount = 2;
        private int FlashCount = 1;
        private double dbNewFwVer = 0;
        private double dbCurFwVer = 0;
        /// <summary>
        /// Byte count SaveFwToFile asks the controller to read, starting at offset 0.
        /// </summary>
        private long binSize = 0;
        /// <summary>
        /// Folder of the executable, ending in a backslash; the constructor prefixes it to the file
        /// names below.
        /// </summary>
        private string CurrentPath = "";
        private string cur_fw_ver = "";
        private string new_fw_ver = "";
        private string bin_file = "";
        private string PreRun = "PreRun.exe";
        private string lfpow = "lfpow.exe";
        private string modelXml = "model.xml";
        private string FlashingResult = "";
        private string modelName = "";
        private string confIni = "config.ini";
        private bool bFlashed = false;
        private bool IsDuringFWUpdate = false;
        private bool bIsX64 = false;
        private bool bIsWin7 = false;
        private bool bForcePow = false;
        private bool bForceUpd = false;
        private bool bControllerExist = false;
        private bool bNotifyRestart = false;
        private bool bCheckVer = false;
        private bool bIsUS3 = false;
        private bool bIsUS6 = false;
        private bool bIsUS9 = true;
        private bool bBinNotMatch = false;
        private bool bCur_NE_Status = false;
        private bool bBin_NE_Status = false;
        private bool bTBTControllerExist = false;

        private OSTYPE OsType;

        /// <summary>
        /// Replaced as a whole by LoadControllers; its keys are the entries of lstbx_ctrller.
        /// </summary>
        private Dictionary<string, SdkTbtController> controllers = new Dictionary<string, SdkTbtController>();
        /// <summary>
        /// Both are DispatcherTimers, so their Tick handlers run on the UI thread: timer1 (500 ms)
        /// animates the prepare text and timer2 (700 ms) advances the flash percent.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer timer1 = new System.Windows.Threading.DispatcherTimer();
        private System.Windows.Threading.DispatcherTimer timer2 = new System.Windows.Threading.DispatcherTimer();

        /// <summary>
        /// Built but not started by ConfigPrepareTask and ConfigFlashTask; a Task can be started
        /// only once, which is why a second Flash click closes the window instead.
        /// </summary>
        private Task prepareTask;
        private Task flashTask;

        public MainWindow()
        {
            int lType = 0;

            InitializeComponent();

            System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
            CurrentPath = asm.Location;   // 得到執行檔的絕對路徑
            // Keeps everything up to and including the last backslash, e.g. C:\Tools\FlashTBT.exe
            // gives C:\Tools\.
            int iLen = CurrentPath.LastIndexOf('\\');
            CurrentPath = CurrentPath.Substring(0, iLen + 1);
            // Insert at index 0 turns each bare file name into a path inside the executable's
            // folder.
            PreRun = PreRun.Insert(0, CurrentPath);
            lfpow = lfpow.Insert(0, CurrentPath);
            modelXml = modelXml.Insert(0, CurrentPath);
            confIni = confIni.Insert(0, CurrentPath);
            eLog.mLogFile = CurrentPath + "eventlog.txt";
            // The native call fills lType; any value other than WIN10_64 ends the process with
            // code 1 before any controller is touched.
            App.piGetKnownOsType_v2(ref lType);
            OsType = (OSTYPE)lType;
            if(OsType != OSTYPE.WIN10_64)
            {
                MessageBox.Show("This tool supported Windows Windows 10(x64) only.", msgTitle, MessageBoxButton.OK, MessageBoxImage.Hand);
                Environment.Exit(1);
            }
            // The buffer holds up to 16 characters; key "fu" in section "config" defaults to "n",
            // and only "y" in either case sets bForceUpd.
            var iMax = 16;
            System.Text.StringBuilder sbs = new System.Text.StringBuilder(iMax);
            if (File.Exists(confIni))
            {
                App.GetPrivateProfileString("config", "fu", "n", sbs, iMax, confIni);
                if (sbs.ToString().ToLower() == "y")
                {
                    bForceUpd = true;
                }
            }
            // The order Directory.GetFiles returns is not guaranteed, so with several .bin files
            // any one of them may be preselected; with none, bin_file stays "" and Window_Loaded
            // skips validation.
            string[] binFiles = Directory.GetFiles(CurrentPath, "*.bin");
            if (binFiles.Length > 0)
            {
                txb_selectBin.Text = bin_file = binFiles[0];
            }
            
            // If no controller is found, the process exits here, as it does for an unsupported OS.
            // A window closed inside its constructor can't be shown afterwards.
            try
            {
                // LoadControllers either returns a non-empty dictionary or throws, and the throw
                // leads to the exit below. ConfigFlashTask only captures a lambda, so
                // CurrentController is not read until the task runs, after a selection exists.
                var tbtControllers = LoadControllers();
                var devs = LoadDevices().Values.ToList();
                ConfigFlashTask();
            }
            catch (Exception)
            {
                MessageBox.Show("Can't find TBT Controller", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                Environment.Exit(1);
            }

            // The timers are only configured here; timer2 starts in btn_Flash_Click, and
            // ShowForcePowResult stops timer1.
            timer1.Interval = new TimeSpan(0, 0, 0, 0, 500);    //Time interval 0.5s
            timer1.Tick += new EventHandler(timer1_handler);

            timer2.Interval = new TimeSpan(0, 0, 0, 0, 700);
            timer2.Tick += new EventHandler(timer2_handler);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            string eMsg = "";

            // Setting SelectedIndex to 0 raises SelectionChanged, which sets CurrentControllerID;
            // CurrentController further down depends on that happening first.
            foreach (KeyValuePair<string, SdkTbtController> c in controllers)
            {
                lstbx_ctrller.Items.Add(c.Key);
            }
            lstbx_ctrller.SelectedIndex = 0;

            canv_Flash.Visibility = Visibility.Visible;
            gd_Prepare.Visibility = Visibility.Hidden;
            if (bin_file != "")
            {
                // Any throw from ValidateImage, reading the image version or converting it skips
                // enabling btn_Flash and shows the message. GetCurNVMVer catches its own errors,
                // so a failure there does not stop this chain.
                try
                {
                    CurrentController.ValidateImage(bin_file);
                    SafeModeWarning();
                    GetCurNVMVer();
                    new_fw_ver = Utilities.GetImageFullNvmVersion(bin_file);
                    dbNewFwVer = Convert.ToDouble(new_fw_ver);
                    // The native enumeration setting of the running controller and of the image
                    // are logged side by side; neither value changes what happens next.
                    bCur_NE_Status = CurrentController.OsNativePciEnumeration;
                    eMsg = bCur_NE_Status == true ? "Enabled": "Disabled";
                    eLog.wrLog("Current Native Express Mode: " + eMsg, false);
                    bBin_NE_Status = Utilities.GetImageOsNativePciEnumerationStatus(bin_file);
                    eMsg = bBin_NE_Status == true ? "Enabled" : "Disabled";
                    eLog.wrLog("File Native Express Mode: " + eMsg, false);
                    delg_ShwMsg("Current NVM verion : " + cur_fw_ver);
                    delg_ShwMsg("It will flash NVM to version: " + new_fw_ver);
                    btn_Flash.IsEnabled = true;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, msgTitle, MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
        }
        private void Window_ContentRendered(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Starts Exe through the shell. With bWait it blocks until the process exits and returns
        /// its exit code; otherwise it returns 0 if Start reported true and 1 if not. A launch
        /// exception shows a message and returns 1, so callers can't tell that case apart from a
        /// process that exited with code 1.
        /// </summary>
        int LaunchApp(string Exe, string strCmd, bool bWait = true)
        {
            int lResult = 0;
            bool bReturn = true;
            System.Diagnostics.Process myProcess = new System.Diagnostics.Process();
            System.Diagnostics.ProcessStartInfo myProcessStartInfo = new System.Diagnostics.ProcessStartInfo();

            myProcessStartInfo.FileName = Exe;
            myProcessStartInfo.Arguments = strCmd;
            myProcessStartInfo.CreateNoWindow = true;
            myProcessStartInfo.UseShellExecute = true;
            myProcessStartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Normal;
            myProcess.StartInfo = myProcessStartInfo;
            try
            {
                bReturn = myProcess.Start();
                if (bWait == true)
                {
                    myProcess.WaitForExit();
                    lResult = myProcess.ExitCode;
                }
                else
                {
                    lResult = bReturn == true ? 0 : 1;
                }
            }
            catch (Exception)
            {
                MessageBox.Show("Launch lfpow.exe fail.", "FlashTBT_100.exe", MessageBoxButton.OK, MessageBoxImage.Hand);
                lResult = 1;
            }
            myProcess.Close();
            return lResult;
        }

        private void CheckModel()
        {
        }

        /// <summary>
        /// Builds the task that runs lfpow.exe and waits for it to finish. A result of 1 shows an
        /// error and ends the process through the UI thread; any other result goes on to
        /// ShowForcePowResult, still on the worker thread.
        /// </summary>
        private void ConfigPrepareTask()
        {
            prepareTask = new Task(() => {
                if (LaunchApp(lfpow, "") == 1)
                {
                    Dispatcher.Invoke(() => {
                        MessageBox.Show("Launch lfpow.exe fail.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                        Environment.Exit(1);
                    });
                }

                ShowForcePowResult();
            });

        }

        private void ConfigFlashTask()
        {
            // The body runs on the thread pool and turns every outcome into the FlashingResult
            // string that CheckFlashResult compares against the resource texts.
            flashTask = new Task(() =>
            {
                try
                {
                    CurrentController.UpdateFirmwareFromFile(bin_file);

                    FlashingResult = FwUpdateApiSample.Resources.FWUpdateSuccessMessage;
                }
                catch (TbtException tbtEx)
                {
                    FlashingResult = tbtEx.TbtMessage;
                }
                catch (Exception ex)
                {
                    var exString = new TbtException(TbtStatus.FatalAppError, ex.Message).Message;
                    // Any() is false only for an empty message; the HResult is then appended so
                    // the result text is not blank.
                    if (!ex.Message.Any())
                        exString += "\n" + ex.HResult;

                    FlashingResult = exString;
                }
            });

            // The body catches every exception, so the task ends normally and this continuation
            // runs for every outcome. It does not run on the UI thread, which is why
            // CheckFlashResult goes through Dispatcher.Invoke.
            flashTask.ContinueWith(task =>
            {
                CheckFlashResult();
            });
        }

        /// <summary>
        /// Stops timer2 and closes the progress line at 100% with a failure message. CheckAccess
        /// decides between a direct call on the UI thread and Dispatcher.Invoke from a worker.
        /// </summary>
        void flash_fail()
        {
            ShwMsgCallback delg1 = new ShwMsgCallback(delg_ShwMsg);
            ShwPrgCallback delg2 = new ShwPrgCallback(delg_ShwPrg);
            timer2.Stop();
            if (Dispatcher.CheckAccess())
            {
                delg_ShwPrg("100%");
                delg_ShwMsg("Firmware update fail.");
            }
            else
            {
                Dispatcher.Invoke(delg2, "100%");
                Dispatcher.Invoke(delg1, "Firmware update fail.");
            }
        }
        /// <summary>
        /// Treats both the success text and the timeout text as possible success and lets a fresh
        /// controller search decide. For example, a timeout followed by the controller reappearing
        /// on the third try is reported as success and offers a restart.
        /// </summary>
        private void CheckFlashResult()
        {
            ShwMsgCallback delg1 = new ShwMsgCallback(delg_ShwMsg);
            ShwPrgCallback delg2 = new ShwPrgCallback(delg_ShwPrg);

            if (FlashingResult == FwUpdateApiSample.Resources.FWUpdateSuccessMessage || FlashingResult == FwUpdateApiSample.Resources.FWUpdateTimeout)
            {
                // 檢查是否有TBT Controller
                Task.Factory.StartNew(() =>
                {
                    bTBTControllerExist = FindTBTController();
                }).Wait();

                if (bTBTControllerExist)
                {
                    timer2.Stop();
                    Dispatcher.Invoke(delg2, "100%");
                    Dispatcher.Invoke(delg1, "Firmware update successfully.");
                    bNotifyRestart = true;
                    // Pauses the worker for 3 s before the UI is restored and the restart dialog
                    // opens.
                    Thread.Sleep(3000);
                }
                else
                {
                    flash_fail();
                }
            }
            else
            {
                // The failure line is written first, then the SDK's own message text below it.
                flash_fail();
                Dispatcher.Invoke(delg1, FlashingResult);
            }

            // restore close button, show flash button
            Dispatcher.Invoke(() =>
            {
                EnableCloseButton(new WindowInteropHelper(Application.Current.MainWindow).Handle, true);
                btn_Flash.IsEnabled = true;
                btn_selectBin.IsEnabled = true;
                bFlashed = true;
                btn_Flash.Content = "Finish";
                Cursor = Cursors.Arrow;
                // bNotifyRestart is set only on the success path. The dialog returning true calls
                // PwrFun(1); false or null closes the window.
                if (bNotifyRestart == true)
                {
                    FinishWnd dialog = new FinishWnd();
                    var res = dialog.ShowDialog() ?? false;
                    if (res == true)
                    {
                        //do restart
                        PwrFunc.PwrFun(1);
                    }
                    else
                    {
                        Close();
                    }
                }
            });
        }

        /// <summary>
        /// Does nothing when bIsUS3 is set. Otherwise, if piForcePow succeeds, it polls
        /// piFindTBTController once per second up to 15 times and stops as soon as bControllerExist
        /// is true; the loop is skipped if the flag is already true.
        /// </summary>
        private void ForcePow_TBTController()
        {
            int icount = 15;

            if(bIsUS3)
            {
                return;
            }
                
            bForcePow = App.piForcePow(true);

            if (bForcePow == true)
            {
                while (icount > 0 && bControllerExist == false)
                {
                    Thread.Sleep(1000);
                    bControllerExist = App.piFindTBTController();
                    icount--;
                }
            }
        }

        private void ShowSelectCtrllerPage()
        {
            // The selection grid is used only when more than one controller was found.
            if (controllers.Count > 1)  // show page when find > 1 controller
            {
                gd_SelectCtrller.Visibility = Visibility;
                gd_Prepare.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Items are appended, not replaced, so each call adds every key again next to entries
        /// already in the list.
        /// </summary>
        private void AddCtrllerToList()
        {
            foreach (KeyValuePair<string, SdkTbtController> c in controllers)
            {
                lstbx_ctrller.Items.Add(c.Key);
            }
            lstbx_ctrller.SelectedIndex = 0;
        }

        private void ShowFlashPage()
        {
        }

        private void GetCheckVerFlag()
        {
        }

        /// <summary>
        /// Writes CheckVer as DWORD 1 or 0 under HKLM. A missing subkey makes OpenSubKey return
        /// null and nothing is written; a write opened without administrator rights throws and is
        /// shown in a message.
        /// </summary>
        private void SetCheckVerFlag(bool bSet)
        {
            RegistryKey ikey = Registry.LocalMachine;
            string subKey = @"Software\ExampleVendor\FlashTBT_100s";
            int ival = 0;

            try
            {
                ikey = ikey.OpenSubKey(subKey, true);

                if (ikey != null)
                {
                    if (bSet == true)
                    {
                        ival = 1;
                    }
                    ikey.SetValue("CheckVer", ival, RegistryValueKind.DWord);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("[ex54]: " + ex.Message, msgTitle, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            finally
            {
                if (ikey != null)
                {
                    ikey.Close();
                }
            }
        }

        /// <summary>
        /// Returns false only when an exception is caught; a missing subkey writes nothing and
        /// still returns true.
        /// </summary>
        private bool WrFwVer(int iVer)
        {
            //new FW version
            RegistryKey ikey = Registry.LocalMachine;
            string subKey = @"Software\ExampleVendor\FlashTBT_100s";
            bool bResult = true;
            try
            {
                ikey = ikey.OpenSubKey(subKey, true);

                if (ikey != null)
                {
                    ikey.SetValue("NewFwVer", iVer, RegistryValueKind.DWord);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("[ex56]: " + ex.Message, msgTitle, MessageBoxButton.OK, MessageBoxImage.Hand);
                bResult = false;
            }
            finally
            {
                if (ikey != null)
                {
                    ikey.Close();
                }
            }
            return bResult;
        }

        /// <summary>
        /// Maps SDK status codes to text: 1–9, 109 and 256–264 have entries, and any other code,
        /// e.g. 10, gives "Unknown error.".
        /// </summary>
        private string GetErrString(uint err_code)
        {
            string err_str = "Unknown error.";

            switch (err_code)
            {
                case 1:
                    err_str = "Authentication failed.";
                    break;
                case 2:
                    err_str = "Access to resticted area.";
                    break;
                case 3:
                    err_str = "General error.";
                    break;
                case 4:
                    err_str = "Authentication in progress.";
                    break;
                case 5:
                    err_str = "No key for the specified UID.";
                    break;
                case 6:
                    err_str = "Authentication key failed.";
                    break;
                case 7:
                    err_str = "Authentication bonded UUID failed.";
                    break;
                case 8:
                    err_str = "Unused.";
                    break;
                case 9:
                    err_str = "Host controller in safe mode.";
                    break;
                case 256:
                    err_str = "Firmwae responese timed out.";
                    break;
                case 257:
                    err_str = "Invalid image size.";
                    break;
                case 258:
                    err_str = "Internal error.";
                    break;
                case 259:
                    err_str = "Power cycle failed.";
                    break;
                case 260:
                    err_str = "Operation isn't available when the host controller is in safe-mode.";
                    break;
                case 261:
                    err_str = "Platform or controller is not supported.";
                    break;
                case 262:
                    err_str = "Invalid argument.";
                    break;
                case 263:
                    err_str = "Device is not supported.";
                    break;
                case 264:
                    err_str = "Host controller is not supported.";
                    break;
                case 109:
                    err_str = "SDK is in use.";
                    break;
            }
            return err_str;
        }

        /// <summary>
        /// Returns "" when the subkey or value is missing or on any error. A non-string value makes
        /// the cast throw InvalidCastException, which is caught and shown.
        /// </summary>
        private string GetRegControllerValue()
        {
            var rootKey = Registry.LocalMachine;
            string subKey = @"Software\ExampleVendor\FlashTBT_100s";
            string strResult = "";

            try
            {
                rootKey = rootKey.OpenSubKey(subKey, true);
                if (rootKey != null)
                {
                    strResult = (string)rootKey.GetValue("Controller", "");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("[ex154]: " + ex.Message, msgTitle, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            finally
            {
                if (rootKey != null)
                {
                    rootKey.Close();
                }
            }
            return strResult;
        }

        /// <summary>
        /// Returns true only when the value was actually written.
        /// </summary>
        private bool SetRegControllerValue(string strVal)
        {
            var rootKey = Registry.LocalMachine;
            string subKey = @"Software\ExampleVendor\FlashTBT_100s";
            bool bResult = false;

            try
            {
                rootKey = rootKey.OpenSubKey(subKey, true);
                if (rootKey != null)
                {
                    rootKey.SetValue("Controller", strVal, RegistryValueKind.String);
                    bResult = true;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("[ex155]: " + ex.Message, msgTitle, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            finally
            {
                if (rootKey != null)
                {
                    rootKey.Close();
                }
            }
            return bResult;
        }

        /// <summary>
        /// Stops the prepare animation, then probes once plus up to 4 retries 2 s apart, about 8 s
        /// at most. With bIsUS3 set it returns right after stopping timer1.
        /// </summary>
        private void ShowForcePowResult()
        {
            int icount = 4;
            string szMsg = "";

            timer1.Stop();
            if (bIsUS3)
            {
                return;
            }
            bControllerExist = App.piFindTBTController();
            while (icount > 0 && bControllerExist == false)
            {
                Thread.Sleep(2000);
                bControllerExist = App.piFindTBTController();
                icount--;
            }
 
            // Reached on the prepare task's worker thread. ShowTryAgainMsg marshals its text
            // change itself, and the message box opens from the worker.
            if (!bControllerExist)
            {
                ShowTryAgainMsg();
                MessageBox.Show("controller not found");
            }
            else
            {
                // List and text changes must run on the UI thread, so the whole found-controller
                // branch is marshalled in one Invoke.
                Dispatcher.Invoke(() =>
                {
                    ShowSelectCtrllerPage();
                    AddCtrllerToList();
                    GetCurNVMVer();
                    delg_ShwMsg("Current firmware verion : " + cur_fw_ver);
                    delg_ShwMsg("Please select a bin file to start flash.");
                    if (controllers.Count < 2)
                    {
                        ShowFlashPage();
                    }
                });
            }
        }

        private void ShowTryAgainMsg()
        {
            Dispatcher.Invoke(() => {
                txb_prepare.Text = "Prepare for flash fail, please try again."; 
            });
        }


        /// <summary>
        /// Writes the full PreRun path under HKLM RunOnce, so Windows runs it once at a later start
        /// and removes the entry. Flush commits the value before the key is closed.
        /// </summary>
        private void SetRunOnce()
        {
            var rKey = Registry.LocalMachine;
            try
            {
                rKey = rKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce", true);    //windows 7/10,64bit
                if (rKey == null)
                {
                    MessageBox.Show("SetRunOnce() - OpenSubKey return null", "FlashTBT_100.exe", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }

                rKey.SetValue("PreRun", PreRun, RegistryValueKind.String);
                rKey.Flush();
            }
            catch (Exception ex)
            {
                MessageBox.Show("[ex34]: " + ex.Message, "FlashTBT_100.exe", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            finally
            {
                if (rKey != null)
                {
                    rKey.Close();
                }
            }
        }

        /// <summary>
        /// Retries as long as the user answers OK to the no-controller prompt; Cancel falls
        /// through. Every path other than returning a non-empty dictionary ends in the final
        /// message and the throw, which the constructor turns into an exit. A ManagementException
        /// is reported as the required software being missing.
        /// </summary>
        Dictionary<string, SdkTbtController> LoadControllers()
        {
            try
            {
                MessageBoxResult res;

                do
                {
                    controllers = SdkTbtController.GetControllers();
                    if (controllers.Count != 0)
                        return controllers;

                    res = MessageBox.Show(
                        FwUpdateApiSample.Resources.NoControllerStringPart0 + "\n" +
                            FwUpdateApiSample.Resources.NoDeviceStringPart1 + "\n" +
                            FwUpdateApiSample.Resources.NoDeviceStringPart2GUI, msgTitle,
                        MessageBoxButton.OKCancel,
                        MessageBoxImage.Warning);
                }
                while (res == MessageBoxResult.OK);
            }
            catch (System.Management.ManagementException)
            {
                MessageBox.Show(FwUpdateApiSample.Resources.SWNotInstalled, msgTitle, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, msgTitle, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            // The OK/Cancel answer to this message is not read; the throw follows either way.
            MessageBox.Show("Can not find ThunderBolt controller.", msgTitle, MessageBoxButton.OKCancel, MessageBoxImage.Hand);
            throw new Exception();
        }

        Dictionary<string, SdkTbtDevice> LoadDevices()
        {
            return SdkTbtDevice.GetDevices();
        }
         
        /// <summary>
        /// Errors are shown, not thrown. If the version is read but does not parse, cur_fw_ver
        /// already holds the new string while dbCurFwVer keeps its old value.
        /// </summary>
        private void GetCurNVMVer()
        {
            try
            {
                cur_fw_ver = Utilities.SafeGetVersion(() => CurrentController.GetCurrentFullNvmVersion());
                eLog.wrLog("Current NVM Version is : " + cur_fw_ver, false);
                dbCurFwVer = Convert.ToDouble(cur_fw_ver);
            }
            catch (Exception ex)
            {
                MessageBox.Show("[ex596]: Get Current FW Version fail, " + ex.Message);
            }
        }

        void SafeModeWarning()
        {
            // Only informs the user; the caller goes on with validation and flashing either way.
            if (CurrentController != null && CurrentController.IsInSafeMode)
                MessageBox.Show(
                    FwUpdateApiSample.Resources.MinimalValidationInSafeMode, msgTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
        }

        #region UI creator
        /// <summary>
        /// Touches the TextBox directly, so it must run on the UI thread; background callers wrap
        /// it in a ShwMsgCallback and Dispatcher.Invoke.
        /// </summary>
        void delg_ShwMsg(string msg)
        {
            txb_msg.Text = txb_msg.Text + msg + "\r\n";
            txb_msg.CaretIndex = txb_msg.Text.Length;
            txb_msg.ScrollToEnd();
            txb_msg.Focus();
        }
        /// <summary>
        /// Acts only after btn_Flash_Click has written the " ...." progress line. timer2 raises
        /// counter before calling, so the text to replace is counter-1, e.g. counter 4 turns "3%"
        /// into "4%". For "100%" the old text is counter itself: counter 0 turns "0%" into "100%".
        /// Replace changes every match in the whole text, not only the progress line.
        /// </summary>
        void delg_ShwPrg(string prg)
        { 
            int idx = txb_msg.Text.IndexOf(" ....");
            if (idx != -1)
            {
                int idx_s = 0;
                string cur_prg = "";
                if (prg.Contains("100%")) { idx_s = counter; }
                else { idx_s = counter-1; }
                cur_prg = idx_s.ToString() + "%";
                txb_msg.Text = txb_msg.Text.Replace(cur_prg, prg);

                txb_msg.CaretIndex = txb_msg.Text.Length;
                txb_msg.ScrollToEnd();
                txb_msg.Focus();
            }
        }

        /// <summary>
        /// Called through Dispatcher.Invoke from timer1_handler and from the "please wait" reset.
        /// </summary>
        void delg_UpdPreparMsg(string strmsg)
        {
            txb_prepare.Text = strmsg;
        }

        #endregion

        #region Window event

        /// <summary>
        /// bin_file is updated before validation, so after a failed validation it holds the
        /// rejected file while btn_Flash stays disabled and the error is appended to the log.
        /// </summary>
        private void btn_selectBin_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog Openfiledlg = new OpenFileDialog();
            Openfiledlg.Filter = "Bin file|*.bin" + "|All files(*.*)|*.*";

            if (Openfiledlg.ShowDialog() == true)
            {
                try
                {
                    Cursor = Cursors.Wait;
                    txb_selectBin.Text = bin_file = Openfiledlg.FileName;
                    CurrentController.ValidateImage(bin_file);
                    SafeModeWarning();
                    new_fw_ver = Utilities.GetImageFullNvmVersion(bin_file);
                    dbNewFwVer = Convert.ToDouble(new_fw_ver);
                    delg_ShwMsg("It will flash NVM to version: " + new_fw_ver);
                    btn_Flash.IsEnabled = true;
                    Cursor = Cursors.Arrow;
                }
                catch (Exception ex)
                {
                    btn_Flash.IsEnabled = false;
                    delg_ShwMsg(ex.Message);
                    if (Cursor == Cursors.Wait)
                        Cursor = Cursors.Arrow;
                }
            }
        }

        /// <summary>
        /// On the first click the close button is disabled, timer2 starts before flashTask so
        /// progress begins at once, and CheckFlashResult re-enables the controls later. Once
        /// bFlashed is true, the button only closes the window.
        /// </summary>
        private void btn_Flash_Click(object sender, RoutedEventArgs e)
        {
            if (bFlashed == false)
            {
                Cursor = Cursors.Wait;
                EnableCloseButton(new WindowInteropHelper(Application.Current.MainWindow).Handle, false); // disable close button
                btn_Flash.IsEnabled = false;
                btn_selectBin.IsEnabled = false;
                delg_ShwMsg("Start flash progress, please don't power off or close the program.");
                delg_ShwMsg("Firmware update in progress .... 0%");
                IsDuringFWUpdate = true;
                timer2.Start();
                flashTask.Start();
            }
            else
            {
                Close();
            }
        }

        /// <summary>
        /// Clears the message log and switches from the controller selection grid back to the flash
        /// canvas.
        /// </summary>
        private void btn_Next_Click(object sender, RoutedEventArgs e)
        {
            txb_msg.Text = "";
            btn_Flash.Content = "Flash";
            gd_SelectCtrller.Visibility = Visibility.Hidden;
            canv_Flash.Visibility = Visibility.Visible;
            delg_ShwMsg("Current firmware verion : " + cur_fw_ver);
            delg_ShwMsg("Please select a bin file to start flash.");
        }
        #endregion

        #region Other Fuctions

        /// <summary>
        /// GetSystemMenu with false returns the window's current system menu; EnableMenuItem grays
        /// or enables the Close command and so also the title-bar close button.
        /// </summary>
        internal static void EnableCloseButton(IntPtr hWnd, bool bEnabled)
        {
            System.IntPtr hMenu = App.GetSystemMenu(hWnd, false /* Revert */);
            App.EnableMenuItem(hMenu, SC_CLOSE, bEnabled ? MF_ENABLED : MF_GRAYED);
        }
        /// <summary>
        /// Tries up to 5 times with a fixed argument to the native lookup, returning true on the
        /// first result of 1. After each miss it asks for a hardware rescan and waits 3 s, e.g. a
        /// hit on the third try returns after about 6 s.
        /// </summary>
        private bool FindTBTController()
        {
            int iCount = 5;
            while(iCount > 0)
            {
                if (App.piFindTBTController_V2(367755398) == 1)
                {
                    return true;
                }
                App.piScanForHardwareChanges();
                Thread.Sleep(3000);
                iCount--;
            }
            return false;
        }
        #endregion

        /// <summary>
        /// The output file is created before the read. If the read fails, the file is left empty.
        /// </summary>
        private void SaveFwToFile(int iTimes)
        {
            string fileName;
            FileStream fStream;
            BinaryWriter bWriter;

            // E.g. iTimes 2 gives CurrentPath + "savBin2.bin"; FileMode.Create overwrites an
            // existing file of that name.
            fileName = CurrentPath + "savBin" + iTimes.ToString() + ".bin";
            fStream = new FileStream(fileName, FileMode.Create, FileAccess.Write);
            bWriter = new BinaryWriter(fStream);
            try
            {
                // binSize must fit in uint for the read.
                byte[] arrByteAry = CurrentController.ReadFirmware(0, (uint)binSize);
                bWriter.Write(arrByteAry);
            }
            catch (Exception ex)
            {
                MessageBox.Show("[ex529]: Read FW fail, " + ex.Message);
            }
            finally
            {
                bWriter.Close();
                fStream.Close();
            }
        }

        /// <summary>
        /// Items are the controller keys; with no selection SelectedValue is null, and the next
        /// CurrentController access would then throw.
        /// </summary>
        private void lstbx_ctrller_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            CurrentControllerID = (sender as ListBox).SelectedValue as string;
        }

        #region Timer
        /// <summary>
        /// Appends a dot on each tick up to five, then resets the base text on the sixth, e.g.
        /// "please wait ....." becomes "please wait " again. The tick already runs on the UI
        /// thread, so Invoke calls the delegate synchronously.
        /// </summary>
        private void timer1_handler(object sender, EventArgs e)
        {
            string strmsg;
            UpdPreparMsgCallback delgPrepar = new UpdPreparMsgCallback(delg_UpdPreparMsg);

            if (iDot < 5)
            {
                strmsg = txb_prepare.Text;
                strmsg = strmsg + ".";
                Dispatcher.Invoke(delgPrepar, strmsg);
                iDot++;
            }
            else
            {
                Dispatcher.Invoke(delgPrepar, "Preparing for flash, please wait ");
                iDot = 0;
            }
        }

        /// <summary>
        /// Advances only while IsDuringFWUpdate is set and stops at 99, so 100% comes only from
        /// flash_fail or CheckFlashResult. At 700 ms per step, 99% is reached after about 69 s and
        /// then holds.
        /// </summary>
        private void timer2_handler(object sender, EventArgs e)
        {
            ShwPrgCallback delg2 = new ShwPrgCallback(delg_ShwPrg);

            if(IsDuringFWUpdate == true)
            {
                if (counter < 99)
                {
                    counter++;
                    Dispatcher.Invoke(delg2, counter.ToString() + "%");
                }
            }
        }
        #endregion

    }
}
