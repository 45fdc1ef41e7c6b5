/*
 * Keeps one PacketsRouter for each virtual COM port that a WMI query finds with the vendor id
 * string in its device id, and rescans on every DispatcherTimer tick and once at construction.
 * CheckVirtualPorts compares the ports found with _routers: it stops and drops the routers of
 * ports that are gone, starts a router for each new port with the DALVERIA address and port from
 * app settings, and lists the ports whose COM is open. Other windows reach a router through a
 * listed "open COM" string, which is mapped back to its port name. Saving new settings stops every
 * router, reloads the MQTT broker configuration and rescans, so the routers restart with the new
 * addresses.
 */
using CalraLio;
using CyleLin.LogPicker;
using CyleLin.MsgBox;
using EthernetConfig;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Management;
using System.Windows;
using System.Windows.Threading;

namespace CyleLin
{
    /// <summary>
    /// Main window: one PacketsRouter per USB virtual COM of the vendor (USB <-> DALVERIA TCP, fast mode to MQTT),
    /// and the menu opening the other windows
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Keyed by the port name extracted from the WMI device description (e.g. "COM3");
        /// GetRouterFromCom recovers the same key from a list box entry.
        /// </summary>
        private readonly Dictionary<string, PacketsRouter> _routers = new Dictionary<string, PacketsRouter>();
        private readonly DispatcherTimer _timerCheckPorts = new DispatcherTimer();
        /// <summary>
        /// While true, CheckVirtualPorts returns at once, so no router is created or stopped during
        /// a drive firmware upgrade.
        /// </summary>
        private bool _driveFwUpgradeRunning = false;

        public MainWindow()
        {
            InitializeComponent();

            // Checked once the window has loaded rather than in the constructor; routing is not
            // started while the address is missing.
            Loaded += (sender, e) =>
            {
                if (string.IsNullOrEmpty(ConfigurationManager.AppSettings[Const.CONF_PARAM_NAME_DALVERIA_ADDRESS]))
                    CustomMessageBox.Show(Const.MSGBOX_TEXT_DALVERIA_ADDRESS_NOT_SET, Const.MSGBOX_CAPTION_WARNING, MessageBoxButton.OK, MessageBoxImage.Warning);
            };
            _timerCheckPorts.Interval = TimeSpan.FromMilliseconds(Const.MSECS_CHECK_VIRTUAL_PORTS_TIMER);
            _timerCheckPorts.Tick += (sender, e) => CheckVirtualPorts();
            _timerCheckPorts.Start();
            // The first scan runs now instead of waiting one timer interval.
            CheckVirtualPorts();
        }

        // Starts a PacketsRouter for each new virtual COM, stops those of the COMs gone, lists the open ones
        private void CheckVirtualPorts()
        {
            string dalveriaAddress = ConfigurationManager.AppSettings[Const.CONF_PARAM_NAME_DALVERIA_ADDRESS];
            // Without a DALVERIA address the scan is skipped entirely, and the routers that
            // already exist are left as they are.
            if (_driveFwUpgradeRunning || string.IsNullOrEmpty(dalveriaAddress))
                return;
            // A missing port setting falls back to Const.DEF_WIFI_HOST_PORT; a non-numeric value
            // makes Convert.ToInt32 throw.
            int dalveriaPort = Convert.ToInt32(ConfigurationManager.AppSettings[Const.CONF_PARAM_NAME_DALVERIA_PORT] ?? Const.DEF_WIFI_HOST_PORT);

            // Maps port name to full device description; because the indexer overwrites, two
            // devices yielding the same port name keep only the last one, and a description
            // without the marker maps to the empty-string key.
            Dictionary<string, string> ports = new Dictionary<string, string>();
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(Const.VIRTUAL_COMS_SCOPE, Const.VIRTUAL_COMS_QUERY))
            {
                foreach (ManagementBaseObject mo in searcher.Get())
                {
                    string devName = mo[Const.MANAG_OBJ_NAME_FIELD]?.ToString() ?? string.Empty;
                    // Null WMI fields count as empty strings, so a device without an id is
                    // skipped.
                    if ((mo[Const.MANAG_OBJ_DEV_ID_FIELD]?.ToString() ?? string.Empty).Contains(Const.VENDOR_ID_STR))
                        ports[ExtractPortNameFromDevDescr(devName)] = devName;
                }
            }

            // ToList takes a snapshot of the difference first, because _routers cannot be changed
            // while it is being enumerated.
            foreach (string port in _routers.Keys.Except(ports.Keys).ToList())
            {
                _routers[port].StopRouting();
                _routers.Remove(port);
            }

            // The list is rebuilt from scratch on every scan.
            lboxOpenedCOM.Items.Clear();
            foreach (KeyValuePair<string, string> port in ports)
            {
                // On each scan an existing router is asked to check its USB opening; a new one is
                // initialised with the port's description, name and DALVERIA endpoint, started,
                // and only then recorded.
                if (_routers.TryGetValue(port.Key, out PacketsRouter pr))
                {
                    pr.CheckUSBOpening();
                }
                else
                {
                    pr = new PacketsRouter();
                    pr.Init(port.Value, port.Key, dalveriaAddress, dalveriaPort);
                    pr.StartRouting();
                    _routers.Add(port.Key, pr);
                }
                // Only open COMs are listed, as port + separator + " " + description, the form
                // that ExtractPortNameFromOpenCOMDescr parses back.
                if (pr.IsVirtualComOpen())
                    lboxOpenedCOM.Items.Add(port.Key + Const.OPEN_COM_DESCR_SEPARATOR + " " + port.Value);
            }
        }

        /// <summary>
        /// Every router is stopped and forgotten; the next CheckVirtualPorts creates new routers
        /// for the ports still present.
        /// </summary>
        public void StopAllRoutings()
        {
            foreach (PacketsRouter pr in _routers.Values)
                pr.StopRouting();
            _routers.Clear();
            lboxOpenedCOM.Items.Clear();
        }

        public void SetDriveFwUpgradeRunning(bool running)
        {
            _driveFwUpgradeRunning = running;
        }

        public bool IsDriveFwUpgradeRunning()
        {
            return _driveFwUpgradeRunning;
        }

        /// <summary>
        /// Null when the string holds no port name or no router exists for it, so the three getters
        /// below also return null.
        /// </summary>
        private PacketsRouter GetRouterFromCom(string openComDescr)
        {
            _routers.TryGetValue(ExtractPortNameFromOpenCOMDescr(openComDescr), out PacketsRouter pr);
            return pr;
        }

        public string GetDeviceBoardIdFromCom(string openComDescr)
        {
            return GetRouterFromCom(openComDescr)?.GetDeviceBoardId();
        }

        public string GetDeviceTypeFromCom(string openComDescr)
        {
            return GetRouterFromCom(openComDescr)?.GetDeviceType();
        }

        public string GetDeviceFwVersionFromCom(string openComDescr)
        {
            return GetRouterFromCom(openComDescr)?.GetDeviceFwVersion();
        }

        // The device leaves for its DFU bootloader: its router is not to send the USB-off message
        public bool SendUsbBootmodeCommandForCom(string openComDescr)
        {
            PacketsRouter pr = GetRouterFromCom(openComDescr);
            // Returns false without sending anything when there is no router or its COM is not
            // open.
            if ((pr == null) || !pr.IsVirtualComOpen())
                return false;
            pr.SkipUsbDisactivation(true);
            pr.SendUsbBootmodeCommand();
            return true;
        }

        /// <summary>
        /// Shows the window modally, owned by the main window; an exception thrown while creating
        /// or showing it is reported in a message box instead of propagating, and the message box
        /// owner is cleared both before that error box and afterwards in every case.
        /// </summary>
        private void ShowWindow(Func<Window> create)
        {
            try
            {
                Window window = create();
                window.Owner = this;
                window.ShowDialog();
            }
            catch (Exception ex)
            {
                CustomMessageBox.SetOwner(null);
                CustomMessageBox.Show(ex.Message, Const.MSGBOX_CAPTION_ERROR, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            CustomMessageBox.SetOwner(null);
        }

        private void MenuSettings_Click(object sender, RoutedEventArgs e)
        {
            // A missing UVIX URI falls back to the default; a missing MQTT port setting gives
            // Convert.ToInt32(null), which is 0.
            GeneralSettingsWindow settings = new GeneralSettingsWindow(
                ConfigurationManager.AppSettings[Const.CONF_PARAM_NAME_DALVERIA_ADDRESS],
                ConfigurationManager.AppSettings[Const.CONF_PARAM_NAME_UVIX_URI] ?? Const.DEF_UVIX_URI,
                ConfigurationManager.AppSettings[Const.CONF_PARAM_NAME_BROKER_MQTT_ADDRESS],
                Convert.ToInt32(ConfigurationManager.AppSettings[Const.CONF_PARAM_NAME_BROKER_MQTT_PORT]));
            ShowWindow(() => settings);
            // Nothing is saved or restarted unless the settings window set bNewSettingsOK.
            if (!settings.bNewSettingsOK)
                return;

            try
            {
                Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                KeyValueConfigurationCollection appSettings = config.AppSettings.Settings;
                foreach (KeyValuePair<string, string> setting in new Dictionary<string, string> {
                    { Const.CONF_PARAM_NAME_DALVERIA_ADDRESS, settings.DalveriaAddressSetting },
                    { Const.CONF_PARAM_NAME_UVIX_URI, settings.UvixUriSetting },
                    { Const.CONF_PARAM_NAME_BROKER_MQTT_ADDRESS, settings.MqttAddressSetting },
                    { Const.CONF_PARAM_NAME_BROKER_MQTT_PORT, settings.MqttPortSetting } })
                {
                    // Removing the key first makes Add store only the new value, even when the key
                    // already exists.
                    appSettings.Remove(setting.Key);
                    appSettings.Add(setting.Key, setting.Value);
                }
                config.Save(ConfigurationSaveMode.Modified);
                // Without the refresh, later ConfigurationManager.AppSettings reads, such as those
                // in CheckVirtualPorts, would return the cached old values.
                ConfigurationManager.RefreshSection("appSettings");
            }
            catch (Exception)
            {
                CustomMessageBox.Show(Const.MSGBOX_TEXT_CONFIG_PARAMETERS_NOT_SAVED, Const.MSGBOX_CAPTION_ERROR, MessageBoxButton.OK, MessageBoxImage.Error);
                // On a failed save the routers keep running with the old settings.
                return;
            }

            // the routers start again with the new DALVERIA and broker addresses
            StopAllRoutings();
            PacketsRouterMqtt.GetInstance().ReloadBrokerConfig();
            CheckVirtualPorts();
        }

        private void MenuUpgradeDevice_Click(object sender, RoutedEventArgs e)
        {
            // When no COM is listed as open, the user must confirm before the upgrade window
            // opens; otherwise it opens at once.
            if ((lboxOpenedCOM.Items.Count == 0) && (CustomMessageBox.Show(Const.MSGBOX_TEXT_OPEN_DEVICE_FW_WINDOW,
                Const.MSGBOX_CAPTION_QUESTION, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes))
                return;
            ShowWindow(() => new UpgradeDeviceWindow(this));
        }

        private void MenuUpgradeDrives_Click(object sender, RoutedEventArgs e)
        {
            ShowWindow(() => new UpgradeDrivesCam(this));
        }

        private void MenuEthernetDevices_Click(object sender, RoutedEventArgs e)
        {
            ShowWindow(() => new EthernetDeviceConfig());
        }

        private void MenuSaveLogs_Click(object sender, RoutedEventArgs e)
        {
            ShowWindow(() => new LogPickerWindow());
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // The timer is stopped first, so no tick can start new routers after all of them have
            // been stopped.
            _timerCheckPorts.Stop();
            StopAllRoutings();
        }
    }
}
