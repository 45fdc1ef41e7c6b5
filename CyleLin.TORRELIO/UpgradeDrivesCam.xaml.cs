/*
 * Lets the user pick a firmware file and send it over USB to one of the devices already open in
 * the main window. A timer rebuilds the device list every two seconds from the main window's open
 * ports, keeping only those whose board id passes IsDrviBoardId. The timer is paused while an
 * upgrade runs. Starting an upgrade checks the file and port, asks for confirmation, and then
 * ExecuteUsbFwUpgrade runs a new PacketsRouter and UpgradeFwTransferUsb. The main window's running
 * flag is the shared state: it suppresses list refreshes and blocks closing this window until a
 * finally block clears it.
 */
using CyleLin.MsgBox;
using CyleLin.UpgradeFw;
using Microsoft.Win32;
using FenriRio.Core.Logging;
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace CyleLin
{
    /// <summary>
    /// Logica di interazione per UpgradeDrivesCam.xaml
    /// </summary>
    public partial class UpgradeDrivesCam : Window
    {
        /// <summary>
        /// Writes the caller name and then the exception to this window's logger; the handlers that
        /// swallow exceptions call it so failures reach the log.
        /// </summary>
        private void TraceMethodException(string callerMethodName, Exception ex)
        {
            _log.Error("Exception in method " + callerMethodName);
            _log.ErrorException(ex);
        }

        /// <summary>
        /// Owns the open-port list, the upgrade-running flag and the device queries; assigned once
        /// in the constructor.
        /// </summary>
        private MainWindow _mainForm;
        /// <summary>
        /// Full path of the chosen firmware file; null or empty means nothing is chosen, which both
        /// the start handler and ExecuteUsbFwUpgrade check.
        /// </summary>
        private string _firmwareUpdateFilename;

        private const string LOGGER = "UpgradeDrivesCamLogger";
        private NLogLogger _log = new NLogLogger(LOGGER);

        /// <summary>
        /// Ticks on the UI thread, so a tick cannot run before this constructor returns; it is
        /// disabled during a transfer and stopped when the window closes.
        /// </summary>
        DispatcherTimer _timerRefreshOpenComs = new System.Windows.Threading.DispatcherTimer();

        public UpgradeDrivesCam(MainWindow mainForm)
        {
            InitializeComponent();

            _mainForm = mainForm;

            _timerRefreshOpenComs.IsEnabled = true;
            _timerRefreshOpenComs.Interval = TimeSpan.FromMilliseconds(2000);
            _timerRefreshOpenComs.Tick += _timerRefreshOpenComs_Tick;

            HideFwUpgradeUiControls();

            // Fills the list now rather than leaving it empty until the first tick, two seconds
            // later.
            RefreshOpenComs();
            // Message boxes get this window as owner; imgClose_MouseDown resets this to null.
            CustomMessageBox.SetOwner(this);
        }

        private void _timerRefreshOpenComs_Tick(object sender, EventArgs e)
        {
            // Skips the rebuild while an upgrade runs, so the list is not rewritten under an
            // active transfer.
            if (_mainForm.IsDriveFwUpgradeRunning() == false)
            {
                // Clearing the items drops the selection, so the selected string is kept and set
                // again afterwards; both steps raise SelectionChanged, which re-reads the firmware
                // version.
                object deviceName = lboxProgOpenComs.SelectedItem;
                RefreshOpenComs();
                if (deviceName != null)
                {
                    lboxProgOpenComs.SelectedItem = deviceName;
                }
            }
        }

        private void ClearDevInfos()
        {
            lblFwVersionValue.Content = "";
        }

        /// <summary>
        /// Any failure, including a null SelectedItem, is logged and leaves the label showing an
        /// empty version.
        /// </summary>
        private void SetDevInfos()
        {
            string fwVer = "";
            try
            {
                string deviceName = lboxProgOpenComs.SelectedItem.ToString();
                fwVer = _mainForm.GetDeviceFwVersionFromCom(deviceName);
            }
            catch (Exception ex)
            {
                _log.Error("SetDevInfos> EXCEPTION:" + ex?.ToString());
            }
            lblFwVersionValue.Content = fwVer;
        }

        /// <summary>
        /// The bar, its caption and its percentage text always share one visibility.
        /// </summary>
        private void HideFwUpgradeUiControls()
        {
            ProgressUpload.Visibility = Visibility.Hidden;
            tblockUploadInProgress.Visibility = ProgressUpload.Visibility;
            tblockUploadPercentage.Visibility = ProgressUpload.Visibility;
        }


        private void BtnSelectFirmware_Click(object sender, RoutedEventArgs e)
        {
            SelFwFile();
        }
        private void BtnClearFirmwareFile_Click(object sender, RoutedEventArgs e)
        {
            ClearFwFile();
        }

        /// <summary>
        /// As an async void handler it catches everything, including exceptions from the awaited
        /// upgrade, and logs them so they do not reach the dispatcher.
        /// </summary>
        private async void BtnStartUpgrade_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!string.IsNullOrEmpty(_firmwareUpdateFilename))
                {
                    if (lboxProgOpenComs.Items.Count == 0)
                    {
                        CustomMessageBox.Show(Const.MSGBOX_TEXT_NO_SEL_COM,
                            Const.MSGBOX_CAPTION_WARNING, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    else if (lboxProgOpenComs.Items.Count == 1)
                    {
                        lboxProgOpenComs.SelectedItem = lboxProgOpenComs.Items[0];
                    }

                    if (lboxProgOpenComs.SelectedItems.Count == 0)
                    {
                        CustomMessageBox.Show(Const.MSGBOX_TEXT_NO_SEL_COM,
                            Const.MSGBOX_CAPTION_WARNING, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // The list entry is the full port description; the extracted port name goes
                    // into the prompt, and both strings go to ExecuteUsbFwUpgrade.
                    string portNameAndInfos = lboxProgOpenComs.SelectedItem.ToString();
                    string portName = _mainForm.ExtractPortNameFromOpenCOMDescr(portNameAndInfos);

                    if (CustomMessageBox.Show($@"Would you like to update the selected device ({portName}) with fw {_firmwareUpdateFilename} ?", Const.MSGBOX_CAPTION_QUESTION,
                        MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        await ExecuteUsbFwUpgrade(portNameAndInfos, portName);
                    }
                }
                else
                {
                    CustomMessageBox.Show(Const.MSGBOX_TEXT_SELECT_FILE,
                        Const.MSGBOX_CAPTION_WARNING, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                TraceMethodException(MethodBase.GetCurrentMethod().ToString(), ex);
            }
        }

        private async Task<bool> ExecuteUsbFwUpgrade(string deviceName, string portName)
        {
            bool result = false;

            if (!string.IsNullOrEmpty(_firmwareUpdateFilename))
            {
                // Set first so that the timer and Window_Closing see the upgrade as running for
                // the whole sequence, including the delays.
                _mainForm.SetDriveFwUpgradeRunning(true);

                _log.Info("FwUpgrade starting ..");

                _mainForm.StopAllRoutings();
                _log.Info("StopAllRoutings called ..");

                // Waits 200 ms after StopAllRoutings before a new router opens the port.
                await Task.Delay(200);

                // A fresh router serves only this upgrade and is stopped in the finally block.
                PacketsRouter pr = new PacketsRouter();
                pr.Init(deviceName, portName, "", 0);
                try
                {
                    pr.StartUsbFwUpgrade();
                    _log.Info("pr.StartUsbFwUpgrade() called: deviceName=" + deviceName + ", portName=" + portName);

                    // Shows the bar at zero and disables the buttons and the refresh timer until
                    // the finally block.
                    StartStopUpgradeFwProgressBar(true);

                    await Task.Delay(20);

                    // The firmware is sent only if the drive reports ready; otherwise the
                    // device-not-ready error is shown.
                    if (await pr.WaitForDriveReadyAsync() == true)
                    {
                        UpgradeFwTransferUsb transfer = new UpgradeFwTransferUsb(pr, _log);
                        transfer.UpdateUIFwProgress += Transfer_UpdateUIFwProgress;

                        if (await transfer.TransferFirmwareAsync(_firmwareUpdateFilename) == true)
                        {
                            // After a successful transfer, Yes sends a reboot command and confirms
                            // it was sent; No leaves the device as it is.
                            if (CustomMessageBox.Show(Const.MSGBOX_TEXT_FIRMWARE_UPGRADE_COMPLETE, Const.MSGBOX_CAPTION_INFORMATION,
                                        MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                            {
                                pr.SendDeviceReboot();

                                CustomMessageBox.Show(Const.MSGBOX_TEXT_RESTART_SENT, Const.MSGBOX_CAPTION_INFORMATION,
                                    MessageBoxButton.OK, MessageBoxImage.Information);
                            }
                        }
                        else
                        {
                            CustomMessageBox.Show(Const.MSGBOX_TEXT_FIRMWARE_UPGRADE_FAILURE, Const.MSGBOX_CAPTION_ERROR,
                                    MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                    else
                    {
                        CustomMessageBox.Show(Const.MSGBOX_TEXT_DEVICE_NOT_READY, Const.MSGBOX_CAPTION_ERROR,
                                        MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                finally
                {
                    // Runs on success, failure or exception: it leaves upgrade mode, restores the
                    // UI and clears the file, so the next upgrade needs a new selection. The
                    // running flag is released last.
                    pr.StopUsbFwUpgrade();

                    StartStopUpgradeFwProgressBar(false);

                    ClearFwFile();

                    _mainForm.SetDriveFwUpgradeRunning(false);
                }
            }

            return result;
        }

        private void Transfer_UpdateUIFwProgress(object sender, UiProgressEventArgs e)
        {
            // Updates the UI only on every fifth chunk and on the last one. For example, chunk 45
            // of 200 gives 45*100/200 = 22, and chunk 200 gives 100.
            if (e.CurrentChunk % 5 == 0 || e.CurrentChunk == e.TotalChunks)
            {
                long percentage = ((e.CurrentChunk * 100) / e.TotalChunks);
                // The blocking Invoke writes the value on the UI thread, whichever thread raises
                // the event.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    ProgressUpload.Value = percentage;
                });
            }
        }

        /// <summary>
        /// True shows the bar at 0 and disables the buttons and the timer; false hides the bar and
        /// enables them again.
        /// </summary>
        private void StartStopUpgradeFwProgressBar(bool bStartBar)
        {
            bool bStartButtons;

            // Forced to determinate so that Value controls the bar.
            ProgressUpload.IsIndeterminate = false;
            if (bStartBar == true)
            {
                bStartButtons = false;
                ProgressUpload.Value = 0;
                ProgressUpload.Visibility = Visibility.Visible;
            }
            else
            {
                bStartButtons = true;
                ProgressUpload.Visibility = Visibility.Hidden;
            }

            tblockUploadInProgress.Visibility = ProgressUpload.Visibility;
            tblockUploadPercentage.Visibility = ProgressUpload.Visibility;

            btnStartUpgrade.IsEnabled = bStartButtons;
            btnSelectFirmware.IsEnabled = bStartButtons;
            btnClearFirmwareFile.IsEnabled = bStartButtons;
            _timerRefreshOpenComs.IsEnabled = bStartButtons;
        }

        /// <summary>
        /// Called by the clear button and after every upgrade attempt.
        /// </summary>
        private void ClearFwFile()
        {
            _firmwareUpdateFilename = string.Empty;
            tBoxNewFw.Text = string.Empty;
        }

        /// <summary>
        /// Returns true whenever a file is set after the dialog closes; on cancel, a file chosen
        /// earlier is kept and still counts.
        /// </summary>
        private bool SelFwFile()
        {
            bool result = false;
            try
            {
                string filter = Const.DEF_FIRMWARE_MOTORDRIVES_FILE_FILTER;
                string strCaption = Const.MSGBOX_TEXT_SELECT_FILE_TITLE;

                OpenFileDialog openDialogUploadFirmwareFile = new OpenFileDialog
                {
                    Filter = filter,
                    Title = strCaption
                };
                // ShowDialog returns a nullable bool, and a null result is treated like a cancel.
                if (openDialogUploadFirmwareFile.ShowDialog().GetValueOrDefault())
                {
                    _firmwareUpdateFilename = openDialogUploadFirmwareFile.FileName;
                    // Only the file name is shown, while the field keeps the full path.
                    tBoxNewFw.Text = Path.GetFileName(_firmwareUpdateFilename);
                }

                if (!string.IsNullOrEmpty(_firmwareUpdateFilename))
                {
                    result = true;
                }
            }
            catch (Exception ex)
            {
                TraceMethodException(MethodBase.GetCurrentMethod().ToString(), ex);
            }

            return result;
        }

        private void RefreshOpenComs()
        {
            // Cleared before the try block, so if a query throws, the list keeps only the entries
            // added before the failure.
            lboxProgOpenComs.Items.Clear();

            try
            {
                for (int i = 0; i < _mainForm.lboxOpenedCOM.Items.Count; i++)
                {
                    string deviceName = _mainForm.lboxOpenedCOM.Items[i].ToString();
                    // Each open port is queried for its board id, and only ports accepted by
                    // IsDrviBoardId are listed, using the same description string.
                    string deviceBoardId = _mainForm.GetDeviceBoardIdFromCom(deviceName);
                    if (_mainForm.IsDrviBoardId(deviceBoardId))
                    {
                        lboxProgOpenComs.Items.Add(_mainForm.lboxOpenedCOM.Items[i].ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                TraceMethodException(MethodBase.GetCurrentMethod().ToString(), ex);
            }
        }

        /// <summary>
        /// Refuses to close while the upgrade flag is set; otherwise it stops the timer, so the
        /// main window is no longer queried once this window is gone.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_mainForm.IsDriveFwUpgradeRunning() == true)
            {
                e.Cancel = true;
                CustomMessageBox.Show(
                    Const.MSGBOX_TEXT_FIRMWARE_UPGRADE_RUNNING,
                    Const.MSGBOX_CAPTION_INFORMATION, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                _timerRefreshOpenComs.Stop();
            }
        }

        private void LboxProgOpenComs_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Cleared first, so the label stays empty when the selection is removed, for example
            // when the list is rebuilt.
            ClearDevInfos();

            if (lboxProgOpenComs.SelectedItems.Count > 0)
            {
                SetDevInfos();
            }
        }

        private void imgClose_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Resets the message box owner that the constructor set to this window.
            CustomMessageBox.SetOwner(null);
            Close();
        }

        /// <summary>
        /// Hover highlight for the close image; MouseLeave restores the white border and the empty
        /// background.
        /// </summary>
        private void imgClose_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.borderImgClose.BorderBrush = Brushes.SandyBrown;
            this.borderImgClose.Background = Brushes.SandyBrown;
        }

        private void imgClose_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.borderImgClose.BorderBrush = Brushes.White;
            this.borderImgClose.Background = null;
        }

        private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove lets the window be dragged by any point. It throws if the left button is no
            // longer pressed, and the empty catch ignores that.
            try
            {
                base.OnMouseLeftButtonDown(e);
                this.DragMove();
            }
            catch { }
        }
    }
}
