/*
 * Drives a WPF dialog that upgrades device firmware in two stages: a device reached through one of
 * the main window's opened COM ports is first told to enter DFU boot mode, and a device that
 * WrapperDLL lists in DFU mode is then connected, flashed with a chosen hex file and disconnected.
 * RefreshLists fills the two list boxes. Each list's SelectionChanged handler clears the other
 * list, records the choice in _selDeviceStatus and fills the info labels. SetBtnBootmodeAndUpgrade
 * then relabels the single action button to match. Device type codes, display names and file
 * dialog filters come from an XML file read once at construction, with built-in defaults. The
 * shared fields _selDevType and _firmwareUpdateFilename carry the selected type and file from the
 * selection handlers into SelFwFile and the button click.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;
using Microsoft.Win32;
using CyleLin.MsgBox;
using FenriRio.Core.Logging;
using System.Threading.Tasks;
using STMCubeProgrammer;

namespace CyleLin {
    public partial class UpgradeDeviceWindow : Window {
        private const string LOGGER = "UpgradeDeviceLogger";
        /// <summary>
        /// Stays null until the constructor creates it; WriteToLog checks for null, so any logging
        /// before that point is dropped.
        /// </summary>
        private NLogLogger m_log;

        /// <summary>
        /// Owner window that supplies the opened COM list, the per-COM device queries and the boot
        /// mode command used by RefreshLists, SetDevInfos and the action button.
        /// </summary>
        private MainWindow _mainForm;

        /// <summary>
        /// Last result of WrapperDLL.ListDevicesConnected, replaced on every RefreshLists; its
        /// entries are also indexed by USB index in _mapBootModeDev.
        /// </summary>
        private List<DeviceInfoConnected> devicesConnected = new List<DeviceInfoConnected>();

        /// <summary>
        /// Full path of the chosen firmware file; null or empty means no file is chosen, which
        /// SelFwFile, SetBtnBootmodeAndUpgrade and the action button all test.
        /// </summary>
        private string _firmwareUpdateFilename;
        /// <summary>
        /// Maps each USB index string shown in lboxProgDevices to its device, so SetDevInfos can
        /// read the DFU version and serial number of the selected entry.
        /// </summary>
        private Dictionary<string, DeviceInfoConnected> _mapBootModeDev;
        /// <summary>
        /// Written by the background task in UpdateFirmwareTask and read on the UI thread only
        /// after that task has been awaited.
        /// </summary>
        private WrapperDLL.DLLError _fwUpdateResult;

        /// <summary>
        /// Filled by InitDevTypesMaps; GetSerNumInfos looks it up with the ID part of a DFU
        /// device's serial number.
        /// </summary>
        private Dictionary<string, string> _mapDevTypes;
        /// <summary>
        /// Maps an internal type code to the display text for lblTypeValue; used for both DFU and
        /// running devices.
        /// </summary>
        private Dictionary<string, string> _mapDevTypesToShow;
        /// <summary>
        /// Records which list holds the selection: SEL_NONE, SEL_RUNNING for the COM list or
        /// SEL_DFU for the DFU list. It decides the action button's label and what its click does.
        /// </summary>
        private SelDeviceStatus _selDeviceStatus;
        /// <summary>
        /// Internal type code of the selected device, set by GetSerNumInfos or SetDevInfos and
        /// reset to null by ClearDevInfos; SelFwFile uses it to pick the dialog filter.
        /// </summary>
        private string _selDevType;
        /// <summary>
        /// Maps an internal type code to an OpenFileDialog filter string; a missing entry makes
        /// SelFwFile fall back to Const.DEF_FIRMWARE_FILE_FILTER.
        /// </summary>
        private Dictionary<string, string> _mapfileFilter;

        /// <summary>
        /// Order matters here. InitializeComponent creates tBoxStatus and the list boxes used right
        /// after it. The callbacks are assigned before WrapperDLL.Init runs. _mainForm,
        /// _mapBootModeDev and the type maps must all exist before RefreshLists reads them.
        /// </summary>
        public UpgradeDeviceWindow(MainWindow form) {
            InitializeComponent();
            m_log = new NLogLogger(LOGGER);

            // Starts in the no-selection state; _selDeviceStatus is set to SEL_NONE further down
            // to match.
            SetStatusTBox(Const.MSGBOX_TEXT_MSG_WARN_NO_SEL_DEVICE);
            InitializeCallBack();
            WrapperDLL.Init();

            _mainForm = form;
            // Must be created before RefreshLists, whose Clear call on this map sits outside that
            // method's try block.
            _mapBootModeDev = new Dictionary<string, DeviceInfoConnected>();

            // Populate device types map
            InitDevTypesMaps();
            _selDeviceStatus = SelDeviceStatus.SEL_NONE;

            RefreshLists();

            //Imposta la MsgBox affinch abbia la finestra padre
            CustomMessageBox.SetOwner(this);
        }

        // Attach callback functions of the STM32CubeProgrammerAPI
        private void InitializeCallBack() {
            // The wrapper calls these delegates to report progress and messages; both handlers
            // only forward the text to the log.
            WrapperDLL.mUpdateProgress = PrintUpdate;
            WrapperDLL.mLogMessage = PrintMessageLog;
        }

        private void PrintUpdate(int progress, int total) {
            // Logged at Info level, so progress 3 of 10 becomes "Update progress: 3/10". Nothing
            // on screen changes, since the progress bar runs in indeterminate mode.
            WriteToLog("STM32CubeProgrammerAPI> Update progress: " + progress + "/" + total, LogLevel.Info);
        }

        private void PrintMessageLog(int type, string msg) {
            WriteToLog("STM32CubeProgrammerAPI> Log: " + type + " - " + msg, LogLevel.Info);
        }

        // Read XML file and create 3 maps:
        // - map for device types
        //		keys: 8 bit values of device type (before conversion to ASCII)
        //		values: ASCII value of device type
        // - map for device types to be shown (extracted from ASCII device types)
        //		keys: ASCII value of device types
        //		values: device types to be shown
        // - map for selecting update file in case of multiple different type devices
        //		keys: ASCII device type
        //		values: string for openFileDialog filter. Something like 'Hex files (CX4*.hex)|CX4*.hex'
        private void InitDevTypesMaps() {
            // Each map is created empty first, so the catch blocks below have an instance to Clear
            // and refill when the XML read fails.
            _mapDevTypes = new Dictionary<string, string>();
            _mapDevTypes.Clear();
            _mapDevTypesToShow = new Dictionary<string, string>();
            _mapDevTypesToShow.Clear();
            _mapfileFilter = new Dictionary<string, string>();
            _mapfileFilter.Clear();

            try {
                // Takes every element named by DEVS_UPGRADE_FILE_SECTION_DEV_TYPE anywhere in the
                // file, keyed by its key attribute with its text as the value. A missing file, bad
                // XML, a missing key attribute or a repeated key throws, and then the whole map
                // falls back to the defaults. The field is replaced only when ToDictionary
                // succeeds.
                _mapDevTypes = XDocument.Load(Const.DEVS_UPGRADE_FILE_XML).Descendants(Const.DEVS_UPGRADE_FILE_SECTION_DEV_TYPE).ToDictionary(d => (string)d.Attribute(Const.DEVS_UPGRADE_FILE_SECTION_ELEMENTS_KEY), d => (string)d);
            } catch {
                WriteToLog("InitDevTypesMaps> Errors retrieving list of device types from XML file, default will be used", LogLevel.Warn);
                // Loading default device types
                _mapDevTypes.Clear();
                // Several device IDs may share one type code: all three 013x IDs map to Cx04.
                _mapDevTypes.Add("0130", "Cx04");
                _mapDevTypes.Add("0131", "Cx04");
                _mapDevTypes.Add("0132", "Cx04");
                _mapDevTypes.Add("0118", "RegP");
                _mapDevTypes.Add("0159", "OpFc");
            }

            // Each section is loaded and parsed on its own, so one section can come from the XML
            // while another uses defaults.
            try {
                _mapDevTypesToShow = XDocument.Load(Const.DEVS_UPGRADE_FILE_XML).Descendants(Const.DEVS_UPGRADE_FILE_SECTION_DEV_TYPE_TO_SHOW).ToDictionary(d => (string)d.Attribute(Const.DEVS_UPGRADE_FILE_SECTION_ELEMENTS_KEY), d => (string)d);
            } catch {
                WriteToLog("InitDevTypesMaps> Errors retrieving list of device types to show from XML file, default will be used", LogLevel.Warn);
                // Loading default device types to show
                _mapDevTypesToShow.Clear();
                // With the defaults no device ID maps to Drcs, so this entry is only reached when
                // the main window's GetDeviceTypeFromCom returns it.
                _mapDevTypesToShow.Add("RegP", "Series PRE");
                _mapDevTypesToShow.Add("Cx04", "Series Cx4");
                _mapDevTypesToShow.Add("Drcs", "Series DRCS");
                _mapDevTypesToShow.Add("OpFc", "Open Frame Controller");
            }

            try {
                _mapfileFilter = XDocument.Load(Const.DEVS_UPGRADE_FILE_XML).Descendants(Const.DEVS_UPGRADE_FILE_SECTION_FILE_FILTER).ToDictionary(d => (string)d.Attribute(Const.DEVS_UPGRADE_FILE_SECTION_ELEMENTS_KEY), d => (string)d);
            } catch {
                WriteToLog("InitDevTypesMaps> Errors retrieving list of update file filters from XML file, default will be used", LogLevel.Warn);
                // Loading default filter types
                _mapfileFilter.Clear();
                // Only Cx04 and RegP have default filters, so any other type, such as OpFc, gets
                // Const.DEF_FIRMWARE_FILE_FILTER in SelFwFile. The text before the bar is the
                // label and the text after it is the wildcard pattern.
                _mapfileFilter.Add("Cx04", "Hex files (CX4*.hex)|CX4*.hex");
                _mapfileFilter.Add("RegP", "Hex files (PRE*.hex)|PRE*.hex");
            }
        }

        /*
		 * Populate the two list boxes:
		 * - 1st list box filled with running devices connections (COM1, COM2,...)
		 * - 2nd list box filled DFU mode devices (USB_Index values)
		 */
        private void RefreshLists() {
            // Clearing a list that has a selection drops that selection and raises its
            // SelectionChanged handler. The handler then falls back to SEL_NONE once neither list
            // has a selection.
            lboxProgOpenComs.Items.Clear();
            lboxProgDevices.Items.Clear();
            _mapBootModeDev.Clear();
            
            try {
                // Evaluate which COM is not related to DRVI type board (DrI-Ch, DrI-Py, DrI-Rm, DrO-Ch, DrO-Ly)

                for (int indexCOM = 0; indexCOM < _mainForm.lboxOpenedCOM.Items.Count; indexCOM++) {
                    string com = _mainForm.lboxOpenedCOM.Items[indexCOM].ToString();
                    // COM ports whose board ID passes IsDrviBoardId are left out of the list of
                    // upgradable devices.
                    string boardDeviceId = _mainForm.GetDeviceBoardIdFromCom(com);
                    
                    if (!_mainForm.IsDrviBoardId(boardDeviceId)) {
                        // Adds the port name text, the same string that later goes as selCom into
                        // the main window's queries and boot mode command.
                        lboxProgOpenComs.Items.Add(_mainForm.lboxOpenedCOM.Items[indexCOM].ToString());
                    }
                }

                // Evaluate which DFU devices are connected and fill _mapBootModeDev
                devicesConnected = WrapperDLL.ListDevicesConnected();

                if (devicesConnected.Count() > 0) {
                    for (int indexDfu = 0; indexDfu < devicesConnected.Count(); indexDfu++) {
                        // The USB index string is both the list box text and the map key, so
                        // SetDevInfos and ConnectToDevice can go from a selected entry back to its
                        // device.
                        string indexString = devicesConnected[indexDfu].GetUsbIndex();

                        lboxProgDevices.Items.Add(indexString);
                        // Dictionary.Add throws on a repeated USB index; the catch below logs it,
                        // and the lists stay filled only up to that device.
                        _mapBootModeDev.Add(indexString, devicesConnected[indexDfu]);
                    }
                }
            } catch (Exception e) {
                // Any failure, whether from the main window queries or from the wrapper, is only
                // logged; the lists keep whatever was added before it.
                WriteToLog("RefreshLists> EXCEPTION:" + e?.ToString(), LogLevel.Error);
            }
        }

        // Returns true, if device selected file firmware, else returns false.
        // It's possible to specify if to keep already selected file firmware, or to ask for a new file
        private bool SelFwFile(bool bKeepAlreadySelected) {
            // Ends up true whenever a file name is held afterwards, even if the dialog was
            // cancelled while an earlier choice remains.
            bool bFileFwSelected = false;

            try {
                // When bKeepAlreadySelected is true and a file is already chosen, no dialog opens;
                // this is how the action button reuses a file picked with btnSelectFirmware.
                // btnSelectFirmware passes false to always ask.
                if ((string.IsNullOrEmpty(_firmwareUpdateFilename)) || (bKeepAlreadySelected == false)) {

                    string fileFilter = null;
                    string fileDialogTitle;
                    switch(_selDeviceStatus) {
                        case SelDeviceStatus.SEL_NONE:
                            fileDialogTitle = Const.MSGBOX_TEXT_SELECT_FILE_TITLE;
                            break;
                        case SelDeviceStatus.SEL_RUNNING:
                            fileDialogTitle = "Select firmware file for running device";
                            break;
                        case SelDeviceStatus.SEL_DFU:
                            fileDialogTitle = "Select firmware file for DFU device";
                            break;
                        default:
                            fileDialogTitle = Const.MSGBOX_TEXT_SELECT_FILE_TITLE;
                            break;
                    }

                    // Search file filter of selected device
                    if (!string.IsNullOrEmpty(_selDevType)) {
                        // TryGetValue leaves fileFilter null on a miss. With the default map,
                        // _selDevType "Cx04" yields "Hex files (CX4*.hex)|CX4*.hex", while "OpFc"
                        // finds nothing and falls through to the default filter below.
                        _mapfileFilter.TryGetValue(_selDevType, out fileFilter);
                    }
                    if (string.IsNullOrEmpty(fileFilter)) {
                        string sDbg = string.Format("SelFwFile> Not found element in map of file filters (for devType '{0}'). Default is used", _selDevType);
                        WriteToLog(sDbg, LogLevel.Info);
                        fileFilter = Const.DEF_FIRMWARE_FILE_FILTER;
                    }

                    OpenFileDialog open = new OpenFileDialog() {
                        Filter = fileFilter, 
                        Title = fileDialogTitle
                    };

                    // ShowDialog returns a nullable bool, and only an explicit true replaces the
                    // file, so cancelling keeps any earlier selection.
                    if (open.ShowDialog() == true) {
                        _firmwareUpdateFilename = open.FileName;
                        tBoxNewFw.Text = GetFilenameFromPath(_firmwareUpdateFilename);

                        // The action button is enabled here only when a device is selected. For
                        // SEL_DFU it is already on; for SEL_RUNNING this is what turns it on once
                        // a file exists.
                        if (_selDeviceStatus != SelDeviceStatus.SEL_NONE) {
                            btnBootmodeCommand.IsEnabled = true;
                        }
                    }
                }

                if (string.IsNullOrEmpty(_firmwareUpdateFilename) == false)
                    bFileFwSelected = true;

            } catch (Exception e) {
                WriteToLog("SelFwFile> EXCEPTION:" + e?.ToString(), LogLevel.Error);
            }

            return bFileFwSelected;
        }
        
        /// <summary>
        /// Runs the blocking download on a thread pool thread so the UI thread can keep the
        /// progress bar animating. The result comes back through _fwUpdateResult rather than as a
        /// return value.
        /// </summary>
        private async Task UpdateFirmwareTask() {
            string binPath = "";                                            // Used for uploading an external SB(Secure Boot) binary file(empty string for non-SB devices)
            bool skipErase = false;                                         // Used to skip erase operation
            bool checkVerify = true;                                        // Used to verify download
            uint address = 0x08000000;                                      // Start download address for non executable files
            await Task.Run(() => {                                            // Run the update
                _fwUpdateResult = WrapperDLL.DownloadFileFirmware(_firmwareUpdateFilename, binPath, skipErase, checkVerify, address);
                // The wait happens inside the background task, so the progress bar and the
                // disabled buttons last until it ends as well.
                System.Threading.Thread.Sleep(Const.MSECS_WAIT_AFTER_FW_UPDATE);
            });
        }

        // Sets the progress bar when it's time to start an update
        private void StartStopUpdtProgressBar(bool bStartBar) {
            // The bar never shows real progress; it only spins while bStartBar is true.
            ProgressUpload.IsIndeterminate = bStartBar;

            bool bItemEnable;
            if (bStartBar) {
                bItemEnable = false;
                // Window_Closing checks this Visibility to refuse closing while an update runs, so
                // it doubles as the busy flag.
                ProgressUpload.Visibility = System.Windows.Visibility.Visible;
            } else {
                bItemEnable = true;
                ProgressUpload.Visibility = System.Windows.Visibility.Collapsed;
            }

            // Stopping re-enables all four buttons, including the action button, whatever the
            // selection state is; the two list boxes are never disabled.
            btnRefreshLists.IsEnabled = bItemEnable;
            btnBootmodeCommand.IsEnabled = bItemEnable;
            btnSelectFirmware.IsEnabled = bItemEnable;
            btnClearFirmwareFile.IsEnabled = bItemEnable;

        }

        // Extracts string for device type, and FW version from hex serial number
        //
        // AA - ID Product Family (AA = Automation Application)
        // 55 - ID Product Category (55 = Hardware Devices)
        // 11 - ID Product Type (11 = Open communication)
        private void GetSerNumInfos(string serNumber, out string strDevType, out string strFwVersion) {
            // Both outputs stay DEV_INFO_UNKNOWN unless every check passes. As a side effect,
            // _selDevType is overwritten by the lookup below and becomes null when the ID is not
            // in _mapDevTypes.
            strDevType = Const.DEV_INFO_UNKNOWN;
            strFwVersion = Const.DEV_INFO_UNKNOWN;

            // The serial number is read left to right: SER_NUM_TYPE_LEN characters that must equal
            // SER_NUM_TYPE_EXPECTED, then SER_NUM_VER_LEN characters of firmware version, then
            // SER_NUM_ID_LEN characters of device ID.
            if (serNumber.Length >= Const.SER_NUM_TOT_LEN) {
                if (serNumber.Substring(0, Const.SER_NUM_TYPE_LEN).Equals(Const.SER_NUM_TYPE_EXPECTED)) {
                    strFwVersion = serNumber.Substring(Const.SER_NUM_TYPE_LEN, Const.SER_NUM_VER_LEN);

                    // With the default maps, an ID part of "0131" gives _selDevType "Cx04" and
                    // strDevType "Series Cx4", while "0118" gives "RegP" and "Series PRE".
                    string hexDevType = serNumber.Substring(Const.SER_NUM_TYPE_LEN + Const.SER_NUM_VER_LEN, Const.SER_NUM_ID_LEN);

                    // Writes the shared field directly, so SelFwFile later picks its filter from
                    // this DFU device's type.
                    _mapDevTypes.TryGetValue(hexDevType, out _selDevType);

                    if (!string.IsNullOrEmpty(_selDevType)) {
                        // Search device type to show
                        string strTemp;
                        _mapDevTypesToShow.TryGetValue(_selDevType, out strTemp);

                        if (!string.IsNullOrEmpty(strTemp)) {
                            strDevType = strTemp;
                        } else {
                            string sDbg = string.Format("GetSerNumInfos> Not found element in map of device types to show (for devType '{0}'). Hex serial number: {1}",
                                        _selDevType, serNumber);
                            WriteToLog(sDbg, LogLevel.Warn);
                        }

                    } else {
                        string sDbg = string.Format("GetSerNumInfos> Not found element in map of device types (for hex devType '{0}'). Hex serial number: {1}",
                            hexDevType, serNumber);
                        WriteToLog(sDbg, LogLevel.Warn);
                    }
                } else {
                    string sDbg = string.Format("GetSerNumInfos> Unexpected value of device serial number. Hex serial number: {0}", serNumber);
                    WriteToLog(sDbg, LogLevel.Info);
                }
            } else {
                WriteToLog("GetSerNumInfos> Unexpected length of device serial number", LogLevel.Warn);
            }
        }

        // Clear info labels
        private void ClearDevInfos() {
            lblTypeValue.Content = "";
            lblFwVersionValue.Content = "";
            lblDfuVersionValue.Content = "";
            // Hidden rather than Collapsed, so the layout keeps the label's space.
            lblDfuVersion.Visibility = System.Windows.Visibility.Hidden;
            // Forgets the type too, so a file dialog opened with no selection uses the default
            // filter.
            _selDevType = null;
        }

        // FW version and device type are in common. DFU version is not
        private void SetDevInfos(string selUsbIndex) {
            // A non-null selUsbIndex means a DFU entry, which is looked up in _mapBootModeDev;
            // null means the selected COM entry, which is queried through the main window.
            string devType = "";
            string fwVersion = "";
            string dfuVersion = "";

            try {
                if (selUsbIndex != null) {
                    // Selected device is in DFU mode
                    lblDfuVersion.Visibility = System.Windows.Visibility.Visible;
                    // An index that is no longer in the map leaves all three values empty.
                    if (_mapBootModeDev.TryGetValue(selUsbIndex, out DeviceInfoConnected connectedDevInfo)) {
                        dfuVersion = connectedDevInfo.GetDFUVer().ToString();
                        // fwVersion comes back as hex text and is shown in decimal, so "1A"
                        // becomes "26". Text that is not valid hex makes int.Parse throw, which
                        // the catch logs, and the labels then show the values gathered so far with
                        // the version still in hex.
                        GetSerNumInfos(connectedDevInfo.GetSerialNumber().ToString(), out devType, out fwVersion);
                        if (fwVersion.Equals(Const.DEV_INFO_UNKNOWN) == false)
                            fwVersion = int.Parse(fwVersion, System.Globalization.NumberStyles.HexNumber).ToString();
                    }
                } else {
                    // Selected device is a running connection (COM1, COM2...)
                    string selCom = lboxProgOpenComs.SelectedItem.ToString();
                    // For running devices _selDevType comes from the main window, not from a
                    // serial number.
                    _selDevType = _mainForm.GetDeviceTypeFromCom(selCom);

                    if (!string.IsNullOrEmpty(_selDevType)) {
                        // On a miss devType becomes null, which shows as an empty label.
                        _mapDevTypesToShow.TryGetValue(_selDevType, out devType);
                    }

                    fwVersion = _mainForm.GetDeviceFwVersionFromCom(selCom);
                }
            } catch (Exception e) {
                WriteToLog("SetDevInfos> EXCEPTION:" + e?.ToString(), LogLevel.Error);
            }

            // The labels are set after the try, so they are updated even when an exception cut the
            // lookup short.
            lblTypeValue.Content = devType;
            lblFwVersionValue.Content = fwVersion;
            lblDfuVersionValue.Content = dfuVersion;
        }

        /// <summary>
        /// Keeps the text after the last backslash, so C:\fw\CX4_1.hex gives CX4_1.hex; a path with
        /// no backslash comes back whole.
        /// </summary>
        private string GetFilenameFromPath(string filePath) {
            string[] arrStrPath = filePath.Split('\\');
            return arrStrPath[arrStrPath.Length - 1];
        }

        // Refresh lists button click
        private void btnRefreshLists_Click(object sender, RoutedEventArgs e) {
            RefreshLists();
        }

        // Boot mode/Update button click
        private async void btnBootmodeCommand_Click(object sender, RoutedEventArgs e) {
            
            // In the running branch a file is chosen if none is held yet, the user confirms, and
            // the main window asks the device to switch to DFU boot mode. The device is not
            // flashed in this branch.
            if (_selDeviceStatus == SelDeviceStatus.SEL_RUNNING) {
                
                // Device selected is a running connection. Send USB boot mode activation to selected device
                if (lboxProgOpenComs.SelectedItems.Count == 0) {
                    CustomMessageBox.Show(Const.MSGBOX_TEXT_MSG_WARN_NO_SEL_RUNNING_DEVICE, Const.MSGBOX_CAPTION_WARNING, MessageBoxButton.OK, MessageBoxImage.Warning);
                } else {
                    string selCom = lboxProgOpenComs.SelectedItem.ToString();
                    // Passing true reuses a previously chosen file instead of reopening the
                    // dialog.
                    if (SelFwFile(true)) {
                        // Selected file firmware to update related selected running device
                        if(CustomMessageBox.Show(Const.MSGBOX_TEXT_MSG_SEND_BOOTMODE_COMMAND, Const.MSGBOX_CAPTION_QUESTION, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes) {

                            if (_mainForm.SendUsbBootmodeCommandForCom(selCom)) {
                                SetStatusTBox("DFU mode command sending OK", TBoxBackground.TBOX_BG_OK);
                                CustomMessageBox.Show(Const.MSGBOX_TEXT_MSG_SENT_TO_BOARD, Const.MSGBOX_CAPTION_INFORMATION, MessageBoxButton.OK, MessageBoxImage.Information);
                                // Disabled after a successful send, until a selection change or a
                                // new file choice enables it again.
                                btnBootmodeCommand.IsEnabled = false;
                            } else {
                                SetStatusTBox("DFU mode command sending failed", TBoxBackground.TBOX_BG_ERR);
                                CustomMessageBox.Show(Const.MSGBOX_TEXT_MSG_WARN_SEND_DFU_MODE_COMMAND, Const.MSGBOX_CAPTION_WARNING, MessageBoxButton.OK, MessageBoxImage.Warning);
                            }

                            // Refreshes after both success and failure, so a device that has
                            // switched to DFU mode can appear in the lower list.
                            RefreshLists();
                        }
                    } else {
                        CustomMessageBox.Show(Const.MSGBOX_TEXT_MSG_WARN_NO_SEL_FIRMWARE_FILE, Const.MSGBOX_CAPTION_WARNING, MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }

            } else if (_selDeviceStatus == SelDeviceStatus.SEL_DFU) {
                
                // Device selected is a DFU device
                if (lboxProgDevices.SelectedItems.Count == 0) {
                    CustomMessageBox.Show(Const.MSGBOX_TEXT_MSG_WARN_NO_SEL_DFU_DEVICE, Const.MSGBOX_CAPTION_WARNING, MessageBoxButton.OK, MessageBoxImage.Warning);
                } else {
                    // Selected file firmware to update related selected DFU device
                    string selDevice = lboxProgDevices.SelectedItem.ToString();
                    
                    // The DFU branch needs a file, a wrapper connection to the selected USB index
                    // and a confirmation before it flashes.
                    if (SelFwFile(true)) {
                        // The list text is passed unchanged as the connection identifier.
                        if (WrapperDLL.ConnectToDevice(selDevice) == WrapperDLL.DLLError.CUBEPROGRAMMER_NO_ERROR) {
                            SetStatusTBox("Connected successfully to " + selDevice);

                            // Update the firmware
                            if (CustomMessageBox.Show(string.Format(Const.MSGBOX_TEXT_MSG_QSTN_UPDATE_DEVICE_BASE, _firmwareUpdateFilename), Const.MSGBOX_CAPTION_QUESTION, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes) {
                                SetStatusTBox("Updating...");
                                // Disables the buttons and shows the spinner before the await. The
                                // await hands control back to the UI thread, and execution resumes
                                // here on that thread after the download.
                                StartStopUpdtProgressBar(true);

                                await UpdateFirmwareTask();

                                StartStopUpdtProgressBar(false);

                                // Read only after the await, when the background write has
                                // finished.
                                if (_fwUpdateResult == WrapperDLL.DLLError.CUBEPROGRAMMER_NO_ERROR) {
                                    WriteToLog("btnBootmodeCommand_Click> Firmware update completed successfully", LogLevel.Info);
                                    SetStatusTBox(Const.MSGBOX_TEXT_MSG_UPDATE_OK, TBoxBackground.TBOX_BG_OK);
                                    CustomMessageBox.Show(Const.MSGBOX_TEXT_MSG_UPDATE_OK, Const.MSGBOX_CAPTION_INFORMATION, MessageBoxButton.OK, MessageBoxImage.Information);

                                } else {
                                    WriteToLog("btnBootmodeCommand_Click> Update failed. Error: " + _fwUpdateResult.ToString(), LogLevel.Error);
                                    SetStatusTBox("Update failed", TBoxBackground.TBOX_BG_ERR);
                                    // string.Format inserts the error's enum name into the message
                                    // text.
                                    CustomMessageBox.Show(string.Format(Const.MSGBOX_TEXT_MSG_WARN_UPDATE_PROBLEM_BASE, _fwUpdateResult), Const.MSGBOX_CAPTION_WARNING, MessageBoxButton.OK, MessageBoxImage.Warning);
                                }
                            }

                            // Runs whether the update was confirmed or declined, and before
                            // Disconnect, so the list is rebuilt while the connection is still
                            // open.
                            RefreshLists();

                            // After a successful connect the closing steps are Disconnect, then
                            // DeleteInterfaceList; the failed-connect path below calls only
                            // Disconnect.
                            WrapperDLL.Disconnect();
                            WrapperDLL.DeleteInterfaceList();
                        } else {
                            SetStatusTBox("Unable to connect to " + selDevice, TBoxBackground.TBOX_BG_DEF);
                            CustomMessageBox.Show(Const.MSGBOX_TEXT_MSG_WARN_DFU_CONNECT_PROBLEM, Const.MSGBOX_CAPTION_WARNING, MessageBoxButton.OK, MessageBoxImage.Warning);
                            WrapperDLL.Disconnect();
                        }
                    } else {
                        CustomMessageBox.Show(Const.MSGBOX_TEXT_MSG_WARN_NO_SEL_FIRMWARE_FILE, Const.MSGBOX_CAPTION_WARNING, MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }

            } else {
                CustomMessageBox.Show(Const.MSGBOX_TEXT_MSG_WARN_NO_SEL_DEVICE, Const.MSGBOX_CAPTION_WARNING, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // Select firmware file button click
        private void btnSelectFirmware_Click(object sender, RoutedEventArgs e) {
            // Passing false forces the dialog even when a file is already chosen; the result is
            // only logged.
            if (SelFwFile(false)) {
                // User selected a firmware file
                WriteToLog("btnSelectFirmware_Click> No firmware file selection performed", LogLevel.Debug);
            } else {
                WriteToLog("btnSelectFirmware_Click> No firmware file selection performed", LogLevel.Info);
            }
        }

        // Clear firmware file button click
        private void btnClearFirmwareFile_Click(object sender, RoutedEventArgs e) {
            _firmwareUpdateFilename = null;
            tBoxNewFw.Text = "";
            
            // In DFU mode the action button stays enabled, because its click asks for a file when
            // none is set.
            if (_selDeviceStatus == SelDeviceStatus.SEL_RUNNING) {
                btnBootmodeCommand.IsEnabled = false;
            }
        }

        // Running devices list selection changed
        private void lboxProgOpenComs_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {

            // Clear device informations
            ClearDevInfos();

            // Check if item is selected
            if (lboxProgOpenComs.SelectedItems.Count > 0) {

                // Clear selection of DFU device list box
                lboxProgDevices.UnselectAll();

                string selCom = lboxProgOpenComs.SelectedItem.ToString();
                SetStatusTBox("Selected Running Dev (" + selCom + ")");

                // Selected Desc, Serial number and dev info to see info related to selected COM (USB_Index = null)
                SetDevInfos(null);

                // Set after SetDevInfos. The nested handler that UnselectAll ran above saw this
                // list still selected, so it left the status unchanged and only cleared the
                // labels, which SetDevInfos then refills.
                _selDeviceStatus = SelDeviceStatus.SEL_RUNNING;
            } else {
                // If nothing selected in the list below, set idle operation
                if (lboxProgDevices.SelectedItems.Count == 0) {
                    // Falls back to idle only when the other list is also empty, since this list
                    // is also cleared whenever the DFU list takes the selection.
                    SetStatusTBox(Const.MSGBOX_TEXT_MSG_WARN_NO_SEL_DEVICE);
                    _selDeviceStatus = SelDeviceStatus.SEL_NONE;
                }
            }

            // Runs in every case, so the button's label and enabled state follow _selDeviceStatus.
            SetBtnBootmodeAndUpgrade();

        }

        // DFU devices list selection changed
        private void lboxProgDevices_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {

            // Clear device informations
            ClearDevInfos();

            // Check if item is selected
            if (lboxProgDevices.SelectedItems.Count > 0) {

                // An exception here is logged and leaves _selDeviceStatus at its previous value,
                // since the status is assigned last.
                try {
                    // Clear selection of Running device list box
                    lboxProgOpenComs.UnselectAll();

                    string selUsbIndex = lboxProgDevices.SelectedItem.ToString();
                    SetStatusTBox("Selected DFU Dev (" + selUsbIndex + ")");

                    // Selected Desc, Serial number and dev info to see info related to selected COM (USB_Index =  devSelected)
                    SetDevInfos(selUsbIndex);
                    // Set after SetDevInfos, whose GetSerNumInfos call has already filled
                    // _selDevType for a later file dialog.
                    _selDeviceStatus = SelDeviceStatus.SEL_DFU;
                } catch (Exception ex) {
                    WriteToLog("lboxProgDevices_SelectionChanged> EXCEPTION:" + ex?.ToString(), LogLevel.Error);
                }
            } else {
                // If nothing selected in the list up, set idle operation
                if (lboxProgOpenComs.SelectedItems.Count == 0) {
                    // Mirrors the COM handler: the state goes idle only when neither list has a
                    // selection.
                    SetStatusTBox(Const.MSGBOX_TEXT_MSG_WARN_NO_SEL_DEVICE);
                    _selDeviceStatus = SelDeviceStatus.SEL_NONE;
                }
            }

            SetBtnBootmodeAndUpgrade();
        }

        // Configure btnBootmodeCommand (text and funcion) and btnUpgradeFw (enable button or not) related to selected device(RUNNING or DFU)
        private void SetBtnBootmodeAndUpgrade() {

            // A DFU selection enables the button even with no file chosen, because the click asks
            // for one; a running device needs a file before the button is enabled.
            switch(_selDeviceStatus) {
                case SelDeviceStatus.SEL_NONE:
                    btnBootmodeCommand.Content = "Boot mode";
                    btnBootmodeCommand.ToolTip = "Send Boot mode command";
                    btnBootmodeCommand.IsEnabled = false;
                    break;
                case SelDeviceStatus.SEL_RUNNING:
                    btnBootmodeCommand.Content = "Boot mode";
                    btnBootmodeCommand.ToolTip = "Send Boot mode command";
                    if (string.IsNullOrEmpty(_firmwareUpdateFilename)) {
                        btnBootmodeCommand.IsEnabled = false;
                    } else {
                        btnBootmodeCommand.IsEnabled = true;
                    }
                    break;
                case SelDeviceStatus.SEL_DFU:
                    btnBootmodeCommand.Content = "Update";
                    btnBootmodeCommand.ToolTip = "Launch device update";
                    btnBootmodeCommand.IsEnabled = true;
                    break;
            }
        }

        // Set status textbox
        private void SetStatusTBox(string newStatus, TBoxBackground background = TBoxBackground.TBOX_BG_DEF) {
            // Alpha 224 of 255 makes the green and red backgrounds slightly see-through, while the
            // default grey is opaque.
            tBoxStatus.Text = newStatus;
            switch(background) {
                case TBoxBackground.TBOX_BG_OK:
                    tBoxStatus.Background = new SolidColorBrush(Color.FromArgb(224, 0, 255, 0));              // Light green
                    break;
                case TBoxBackground.TBOX_BG_ERR:
                    tBoxStatus.Background = new SolidColorBrush(Color.FromArgb(224, 255, 0, 0));              // Light red
                    break;
                default:
                    tBoxStatus.Background = new SolidColorBrush(Color.FromArgb(255, 232, 234, 234));              // Light grey = #E8EAEA
                    break;
            }
        }

        /************************************ LOGGING AREA ****************************************/

        /// <summary>
        /// Write data to LOG
        /// </summary>
        protected void WriteToLog(string strMsg, LogLevel level) {
            // Levels not listed here are ignored, and nothing is written while m_log is null.
            switch (level) {
                case LogLevel.Fatal:
                    if (m_log != null) { m_log.Fatal(strMsg); }
                    break;
                case LogLevel.Error:
                    if (m_log != null) { m_log.Error(strMsg); }
                    break;
                case LogLevel.Warn:
                    if (m_log != null) { m_log.Warn(strMsg); }
                    break;
                case LogLevel.Info:
                    if (m_log != null) { m_log.Info(strMsg); }
                    break;
                case LogLevel.Debug:
                    if (m_log != null) { m_log.Debug(strMsg); }
                    break;
                case LogLevel.Trace:
                    if (m_log != null) { m_log.Trace(strMsg); }
                    break;
            }
        }

        /// <summary>
        /// Gestisce il click sull'icona di chiusura del dialog
        /// </summary>
        private void imgClose_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            //Ripristina la gestione dell'owner per MsgBox.CustomMessageBox
            CustomMessageBox.SetOwner(null);

            // Closing goes through Window_Closing, which can cancel it while an update is running.
            this.Close();
        }

        /// <summary>
        /// Gestisce il mouse enter sull'icona di chiusura del dialog
        /// </summary>
        private void imgClose_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e) {
            // Hover highlight; imgClose_MouseLeave undoes it by restoring a white border and no
            // background.
            this.borderImgClose.BorderBrush = System.Windows.Media.Brushes.SandyBrown;
            this.borderImgClose.Background = System.Windows.Media.Brushes.SandyBrown;
        }

        /// <summary>
        /// Gestisce il mouse leave sull'icona di chiusura del dialog
        /// </summary>
        private void imgClose_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e) {
            this.borderImgClose.BorderBrush = System.Windows.Media.Brushes.White;
            this.borderImgClose.Background = null;
        }

        /// <summary>
        /// Gestisce il drag and drop sulla Window
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            try {
                // Calls the base mouse handler before starting the drag.
                this.OnMouseLeftButtonDown(e);
                // DragMove throws InvalidOperationException when the left button is no longer
                // pressed, and the empty catch ignores that.
                this.DragMove();
            } catch { }
        }

        /// <summary>
        /// Gestisce la chiusura della finestra
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
            // Don't close window until the end of uploading
            if (ProgressUpload.Visibility == System.Windows.Visibility.Visible) {
                // The progress bar is Visible only between the two StartStopUpdtProgressBar calls
                // around the download, so this blocks closing exactly while an update runs.
                e.Cancel = true;
                CustomMessageBox.Show(Const.MSGBOX_TEXT_FIRMWARE_UPGRADE_RUNNING, Const.MSGBOX_CAPTION_INFORMATION, MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
    }
}
