/*
 * Runs a WPF tool window that finds devices on a local Ethernet network, changes their IP
 * settings, sends them a server address and uploads firmware to them. NetIdent requests go out
 * through clsNetIdent on the chosen adapter, and replies are collected while a BackgroundWorker
 * runs a timed progress bar. A clsUDP endpoint exchanges semicolon-separated ASCII packets with
 * devices: it sends the server address, permanent network settings, reset and restart commands,
 * and lists the devices that answer. A ten-second timer ages out entries in that list. A TcpServer
 * collects connected clients, which take typed commands, boot commands and chunked firmware
 * uploads. The constructor creates the listeners and timers, and the event handlers then share
 * state through AdapterIP, SelectedDevice, the reply flags and _fwUpgradeRunning.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Input;
using NetIdentConfiguration;
using CyleLin;
using CyleLin.MsgBox;
using FenriRio.Core.Logging;
using System.Diagnostics;
using System.Reflection;

namespace EthernetConfig
{
    /// <summary>
    /// Interaction logic for EthernetDeviceConfig.xaml
    /// </summary>
    public partial class EthernetDeviceConfig : Window
    {


        #region Constants
        /// <summary>
        /// Local UDP port that InitializeUdpListener binds to. Devices send their replies to this
        /// port.
        /// </summary>
        private const int LOCAL_UDP_PORT = 4444;
        /// <summary>
        /// Remote UDP port that clsUDP targets for every broadcast and unicast packet built in this
        /// class.
        /// </summary>
        private const int DEVICE_UDP_PORT = 301;
        /// <summary>
        /// The IPv4 any-address, so the UDP listener is not tied to the adapter picked in
        /// cbCurrentNetwork and keeps working after the user switches adapters.
        /// </summary>
        private const string LOCAL_ETHERNET_IP_ALL_INTF = "0.0.0.0";

        /// <summary>
        /// Outcome reported by DevicesPresentInNetwork. SendUdpDalveriaParams uses it to choose the
        /// warning when no scanned device sits in the target network.
        /// </summary>
        private enum DEVICE_SCAN_RESULT
        {
            SCAN_OK = 0,
            SCAN_ERR_NO_DEVICE_FOUND = 1,
            SCAN_ERR_DEVICE_WITH_WRONG_IP = 2
        };

        /// <summary>
        /// Server port placed in the server-address packet when btnSendDalveriaIp is the sender.
        /// </summary>
        private const int DALVERIA_TCP_PORT_FOR_DEVICES = 1555;
        /// <summary>
        /// Port of the local TcpServer. It is also sent as the server port by both test-program
        /// buttons, so devices connect back to this window's listener.
        /// </summary>
        private const int GATEWAY_TCP_PORT_FOR_DEVICES = 55555;

        /// <summary>
        /// Interface type cast from a raw number. GetEthNetworkInterfaceIP accepts interfaces that
        /// report this type as well as plain Ethernet.
        /// </summary>
        private const NetworkInterfaceType PROP_VIRTUAL_INTERFACE_TYPE = (NetworkInterfaceType)53;

        #endregion

        #region Private Members

        /// <summary>
        /// NetIdent scan results, bound to dataGridNetIdentDevices. StartSearchDevices clears the
        /// list, and CNetIdent_NetIdentIdentifyReply fills it on the UI thread.
        /// </summary>
        private ObservableCollection<FieldbusDevice> _fbusDevices = new ObservableCollection<FieldbusDevice>();
        /// <summary>
        /// Set by CNetIdent_NetIdentSetAddrReply and read by
        /// ChangeAddressWorker_RunWorkerCompleted. NetIdentChangeAddress clears it before each
        /// request, so a reply to an earlier request is not counted.
        /// </summary>
        private bool ReceivedReplyNetIdentSetIp = false;
        /// <summary>
        /// True when the set-address reply had the wrong cookie or lacked any of the five validity
        /// flags. The user then gets a warning instead of a plain confirmation.
        /// </summary>
        private bool InvalidReplyNetIdentSetIp = false;

        /// <summary>
        /// Current NetIdent master, or null while stopped. StartNetIdentMaster replaces it and
        /// StopNetIdentMaster disposes it, so senders test it for null first.
        /// </summary>
        private NetIdentConfiguration.clsNetIdent cNetIdent;
        private clsUDP UdpClientServerForDevices;

        /// <summary>
        /// Devices heard over UDP, bound to dgridDalveriaConfiguration. DispatcherTimer_Tick
        /// removes rows whose LastMsgReceived is more than 30 s old.
        /// </summary>
        private ObservableCollection<UdpDevice> _fbusUdpDevices = new ObservableCollection<UdpDevice>();
        /// <summary>
        /// Ten-second housekeeping timer. InitializesTimers starts it and Window_Closed stops it.
        /// </summary>
        private DispatcherTimer _dispatcherTimer = new DispatcherTimer();

        /// <summary>
        /// Created once by InitializeTcpListener. Its client collection feeds both TCP grids.
        /// </summary>
        private ServerSocketComm.TcpServer _tcpServer = null;

		private const string LOGGER = "EthernetDeviceLogger";

		private NLogLogger _log = new NLogLogger(LOGGER);

        private string AdapterIP { get; set; }

		/// <summary>
		/// One-shot 15-second timeout for a server-address acknowledgement. It starts after a send
		/// and stops on any incoming UDP datagram; if it expires, its tick re-enables the send
		/// panel.
		/// </summary>
		private DispatcherTimer _dispatcherTimerDalveriaAddressAck = new DispatcherTimer();

        /// <summary>
        /// Full path of the chosen firmware image. It is null before any selection and empty after
        /// ClearFirmwarePath; both values are treated as no file.
        /// </summary>
        private string _firmwareUpdateFilename = null;

        /// <summary>
        /// True while BtnStartFwUpgrade_Click runs. While it is set, CUdp_DataRcvd drops datagrams
        /// and Window_Closing refuses to close the window.
        /// </summary>
        private bool _fwUpgradeRunning = false;

        /// <summary>
        /// Row last chosen in dataGridNetIdentDevices. The address-change and reset handlers read
        /// its IP and its NetIdent identity bytes.
        /// </summary>
        private FieldbusDevice SelectedDevice { get; set; }

        /// <summary>
        /// New IP and mask confirmed in BtnChangeAddress_Click. They are kept until
        /// ChangeAddressWorker_RunWorkerCompleted sends them as the permanent settings.
        /// </summary>
        private string _EthParIpAddressSelected = null;
        private string _EthParNetmaskSelected = null;

        /// <summary>
        /// False until the first cbCurrentNetwork selection change, so the selection made while the
        /// window is built does not start a scan.
        /// </summary>
        private bool _canScanNetworkWithNetIdent = false;

        /// <summary>
        /// Board ids that use the bootloader path. Filled by LoadBootLoaderBoardIds and compared
        /// against the leading characters of a serial number.
        /// </summary>
        private List<string> _bootLoaderBoardIdList = new List<string>();

        #endregion

        #region Public member
        /// <summary>
        /// Adapter entries offered to the user, one for each IPv4 address found on a qualifying
        /// interface.
        /// </summary>
        public ObservableCollection<CAdapters> ObsListOfAdapters { get; set; }
        
        /// <summary>
        /// A separate CAdapters instance made for the first adapter found. menuAdapter_Click
        /// changes only its text.
        /// </summary>
        public CAdapters SelectedAdapter { get; set; }
        
        /// <summary>
        /// Commands parsed from the command file, bound to cboxCommandTcp.
        /// </summary>
        public ObservableCollection<DriveCommands> ObsDriveCommands { get; set; }

        #endregion

        #region Constructors

        /// <summary>
        /// EthernetDeviceConfig constructor:
        /// Initializes UI elements,
        /// fetches the local network adapters,
        /// starts the UDP and TCP listeners and the timers.
        /// </summary>
        public EthernetDeviceConfig()
        {
            // InitializeComponent runs first because every later step touches named XAML controls.
            InitializeComponent();

            // Sets DataContext and the grid sources before adapters load, so the collections are
            // already attached when they are filled.
            InitializeUiControls();

            // Sets AdapterIP from the first adapter found and copies it into the server and device
            // IP boxes.
            LoadNetworkAdapters();

            InitializeUdpListener();

            // Must come before InitializesTimers, because each tick of the ten-second timer calls
            // _tcpServer.CheckAllConnections.
            InitializeTcpListener();

            InitializesTimers();

            // If the command file is missing or unreadable, the error is logged, the command list
            // stays empty and construction continues.
            LoadTcpCommands();

            LoadBootLoaderBoardIds();

			// Makes this window the owner of later CustomMessageBox dialogs. imgClose_MouseDown
			// clears the owner again before closing.
			CustomMessageBox.SetOwner(this);

		}

        /// <summary>
        /// Registers the single board id Const.BOARDID_FLOWMETER. Serial numbers that start with it
        /// take the bootloader branches in WaitForDeviceReadyAsync, BtnStartFwUpgrade_Click and
        /// OnNotifyUIBootloaderRequestActivation.
        /// </summary>
        private void LoadBootLoaderBoardIds()
        {
            _bootLoaderBoardIdList.Add(Const.BOARDID_FLOWMETER);
        }

        /// <summary>
        /// Builds ObsDriveCommands from file lines of the form "command - description". For
        /// example, "CMD - read state" becomes Command "CMD" and Description "CMD (read state)".
        /// Lines that do not split into exactly two tokens are skipped.
        /// </summary>
        private void LoadTcpCommands()
        {

            try
            {
                ObsDriveCommands = new ObservableCollection<DriveCommands>();

                List<string> strListCommands = LoadTcpCommandsFromFile().ToList();


                List<string> lstCmd = new List<string>();
                List<string> lstDescr = new List<string>();

                foreach (string strCommand in strListCommands)
                {
                    // Splits on every dash, so a dash inside either part gives more than two
                    // tokens and the line is dropped.
                    string[] arrTokens = strCommand.Split('-');

                    if (arrTokens.Length == 2)
                    {
                        lstCmd.Add(arrTokens[0].Trim());
                        lstDescr.Add(arrTokens[1]);

                        ObsDriveCommands.Add(new DriveCommands {
                            Command = arrTokens[0].Trim(),
                            Description = arrTokens[0].Trim() + " (" + arrTokens[1].Trim() + ")"
                        });
                    }
                }


                // Bound only after the whole file is parsed. If reading fails, the catch skips
                // this assignment.
                cboxCommandTcp.ItemsSource = ObsDriveCommands;

            }

            catch (Exception exp)
            {
                TraceMethodException(MethodBase.GetCurrentMethod().ToString(), exp);
            }
        }

        /// <summary>
        /// Reads the command file from a TcpCommands folder under the process's current directory,
        /// not the executable's folder, and returns its lines. A missing file makes StreamReader
        /// throw, and LoadTcpCommands catches the exception.
        /// </summary>
        private string[] LoadTcpCommandsFromFile()
        {
            string path = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), @"TcpCommands\Antares_config_test_seq.txt");
            string fileContent = "";
            using (System.IO.StreamReader sr = new System.IO.StreamReader(path))
            {
                fileContent = sr.ReadToEnd();
            }

            // Splits only on CRLF. A file with bare LF line endings would come back as a single
            // element.
            return System.Text.RegularExpressions.Regex.Split(fileContent, "\r\n");
        }

        private void InitializesTimers()
        {
            // Ten-second tick that ages out UDP rows and checks TCP connections. It starts
            // immediately and runs until Window_Closed.
            _dispatcherTimer.Tick += new EventHandler(DispatcherTimer_Tick);
            _dispatcherTimer.Interval = new TimeSpan(0, 0, 10); // 10s
            _dispatcherTimer.Start();

            // Only configured here. SendUdpDalveriaParams starts it after each confirmed send.
            _dispatcherTimerDalveriaAddressAck.Tick += new EventHandler(DispatcherTimerDalveriaAck_Tick);
            _dispatcherTimerDalveriaAddressAck.Interval = new TimeSpan(0, 0, 15);    // 15s
        }

        /// <summary>
        /// Timeout path for a server-address send. It runs 15 s after the timer starts unless a
        /// datagram stopped the timer first, disables itself so it fires once, and restores the
        /// send panel.
        /// </summary>
        private void DispatcherTimerDalveriaAck_Tick(object sender, EventArgs e)
        {
            try
            {
				_dispatcherTimerDalveriaAddressAck.IsEnabled = false;

				progressDalveriaConfig.Visibility = Visibility.Collapsed;
                progressDalveriaConfig.IsIndeterminate = false;
                dockPanelSendDalveriaParams.IsEnabled = true;
            }

            catch { }
        }

        /// <summary>
        /// Shared error logger: writes the caller's method signature, then the exception.
        /// </summary>
        private void TraceMethodException(string callerMethodName, Exception ex)
        {
			_log.Error("Exception in method " + callerMethodName);
			_log.ErrorException(ex);
		}
        #endregion Constructors

        /// <summary>
        /// Releases the UDP listener and the TCP server and stops the housekeeping timer when the
        /// window closes.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            if (UdpClientServerForDevices != null)
            {
                UdpClientServerForDevices.StopListener();
                // Set to null so that InitializeUdpListener would build a new listener if it were
                // called again.
                UdpClientServerForDevices = null;
            }

            if(_tcpServer != null)
            {
                _tcpServer.Dispose();
            }

            _dispatcherTimer.Stop();
        }
        
        /// <summary>
        /// Fills ObsListOfAdapters, takes the first IPv4 Ethernet address as AdapterIP and copies
        /// it into the IP boxes.
        /// </summary>
        private void LoadNetworkAdapters()
        {
 
            ObsListOfAdapters = new ObservableCollection<CAdapters>();

            AdapterIP = GetEthNetworkInterfaceIP();

            Update_DalveriaAndTestSw_DefaultIpAddresses();

            // Selecting the first adapter raises CbCurrentNetwork_SelectionChanged, which at this
            // point only arms _canScanNetworkWithNetIdent.
            cbCurrentNetwork.SelectedIndex = 0;
        }

        private void InitializeUiControls()
        {
            DataContext = this;

            // Loads the Poppins font from the Fonts folder in the application's pack resources.
            FontFamily = new System.Windows.Media.FontFamily(new Uri("pack://application:,,,/"), "./Fonts/#Poppins");


            _fbusDevices.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(_fbusDevices_CollectionChanged);
            dataGridNetIdentDevices.ItemsSource = _fbusDevices;

            dgridDalveriaConfiguration.ItemsSource = _fbusUdpDevices;

            // The first three octet boxes are locked so the user can edit only the last one.
            // Update_DalveriaAndTestSw_DefaultIpAddresses writes them from the adapter address,
            // which keeps server addresses on the adapter's network.
            maskedDalveriaIp.FirstBox.IsEnabled = false;
			maskedDalveriaIp.SecondBox.IsEnabled = false;
			maskedDalveriaIp.ThirdBox.IsEnabled = false;

			maskedTestProgrIp.FirstBox.IsEnabled = false;
			maskedTestProgrIp.SecondBox.IsEnabled = false;
			maskedTestProgrIp.ThirdBox.IsEnabled = false;

			maskedTestProgrIpFwUpgrade.FirstBox.IsEnabled = false;
			maskedTestProgrIpFwUpgrade.SecondBox.IsEnabled = false;
			maskedTestProgrIpFwUpgrade.ThirdBox.IsEnabled = false;

			lblScanInProgress.Visibility = Visibility.Hidden;
            tblockScanPercentage.Visibility = Visibility.Hidden;
            progrBar.Visibility = Visibility.Hidden;

            // These stay disabled until a scan finds at least one device.
            btnChangeAddress.IsEnabled = false;
            cbNetPermanent.IsEnabled = false;
            btnResetToFactory.IsEnabled = false;

            ProgressUpload.Visibility = Visibility.Collapsed;
            tblockUploadPercentage.Visibility = Visibility.Collapsed;
            tblockUploadInProgress.Visibility = Visibility.Collapsed;
		}

        /// <summary>
        /// Runs every ten seconds: drops UDP rows that have been silent for more than 30 s, then
        /// lets the TCP server check its connections. Each part has its own try, so a failure in
        /// one does not stop the other.
        /// </summary>
        private void DispatcherTimer_Tick(object sender, EventArgs e)
        {
            //Update list of Dalveria configuration from UDP
            try
            {
                // Iterates over a copy, because removing items from the collection being
                // enumerated would throw.
                List<UdpDevice> items = _fbusUdpDevices.ToList();
                foreach (var item in items.Where(item =>

                        (DateTime.Now.Subtract(item.LastMsgReceived).TotalSeconds > 30)
                    ))
                {
                    _fbusUdpDevices.Remove(item);
                }
            }

            catch(Exception exp)
            {
                TraceMethodException(MethodBase.GetCurrentMethod().ToString(), exp);
            }

			try
			{
				_tcpServer.CheckAllConnections();
			}

			catch (Exception exp)
			{
				TraceMethodException(MethodBase.GetCurrentMethod().ToString(), exp);
			}
		}
        

        private void SplitNetworkFieldsAndFillIpControls(string strIpAddress)
        {

            if (IPAddress.TryParse(strIpAddress, out IPAddress ipAddr))
            {

                if (ipAddr.AddressFamily == AddressFamily.InterNetwork)
                {
                    char cActual = '.';
                    // Splits the original text rather than the parsed address, so the boxes show
                    // exactly what the device reported.
                    string[] ipAddressComponents = strIpAddress.Split(cActual);

                    if (ipAddressComponents.Length == 4)
                    {
                        maskedNetIdentIp.FirstBox.Text = ipAddressComponents[0];
                        maskedNetIdentIp.SecondBox.Text = ipAddressComponents[1];
                        maskedNetIdentIp.ThirdBox.Text = ipAddressComponents[2];
                        maskedNetIdentIp.FourthBox.Text = ipAddressComponents[3];

                        maskedNetIdentSubetMask.FirstBox.Text = "255";
                        maskedNetIdentSubetMask.SecondBox.Text = "255";
                        maskedNetIdentSubetMask.ThirdBox.Text = "255";
                        maskedNetIdentSubetMask.FourthBox.Text = "0";
                    }

                }
            }
        }

        private void _fbusDevices_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Application.Current.Dispatcher.CheckAccess();

            if(e.Action == NotifyCollectionChangedAction.Add)
            {
                string message = string.Empty;

                foreach (object newItem in e.NewItems)
                {
                    FieldbusDevice fbusDevice = newItem as FieldbusDevice;
                    if(fbusDevice != null)
                        message = fbusDevice.DeviceName + " " + fbusDevice.IpAddress;
                }
            }
        }



		private void BtnSearch_Click(object sender, RoutedEventArgs e)
		{
			StartSearchDevices();
		}


        /// <summary>
        /// Starts a NetIdent scan: clears earlier results, locks the controls and runs a 3000 ms
        /// progress worker while replies arrive. The worker's completion stops the master, which
        /// closes the collection window.
        /// </summary>
        private void StartSearchDevices()
        {
            int sleepTime = 3000;      // ms

            _fbusDevices.Clear();

            ClearMaskedIpControls();

            lblScanInProgress.Visibility = Visibility.Visible;
            tblockScanPercentage.Visibility = Visibility.Visible;
            progrBar.Visibility = Visibility.Visible;
            dataGridNetIdentDevices.IsHitTestVisible = false;

            btnChangeAddress.IsEnabled = false;
            cbNetPermanent.IsEnabled = false;
            btnResetToFactory.IsEnabled = false;

            btnSearch.IsEnabled = false;
			btnSendDalveriaIp.IsEnabled = false;
			btnSendTestProgrIp.IsEnabled = false;
			btnSendCmdTcp.IsEnabled = false;
            cbCurrentNetwork.IsEnabled = false;
            panelUpgradeFw.IsEnabled = false;
            
            BackgroundWorker worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.DoWork += new DoWorkEventHandler(worker_DoWork);
            worker.ProgressChanged += new ProgressChangedEventHandler(worker_ProgressChanged);
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(Worker_RunWorkerCompleted);
            // With 3000 ms, the worker sleeps 30 ms at each of 101 steps and then one more second,
            // about 4 s in all, before Worker_RunWorkerCompleted runs.
            worker.RunWorkerAsync(sleepTime);

            // Disposes any master left from an earlier scan or address change before ScanNetIdent
            // creates a new one bound to the current AdapterIP.
            StopNetIdentMaster();
            ScanNetIdent();
        }
        
        /// <summary>
        /// Ends the scan: stops the master so later replies are not added, then unlocks the
        /// controls.
        /// </summary>
        private void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            StopNetIdentMaster();

            // The worker is started from the UI thread, so this completion runs there and the
            // check passes.
            if (Application.Current.Dispatcher.CheckAccess())
            {
                lblScanInProgress.Visibility = Visibility.Hidden;
                tblockScanPercentage.Visibility = Visibility.Hidden;
                progrBar.Visibility = Visibility.Hidden;
                dataGridNetIdentDevices.IsHitTestVisible = true;

                btnSearch.IsEnabled = true;
                btnSendDalveriaIp.IsEnabled = true;
				btnSendTestProgrIp.IsEnabled = true;
				btnSendCmdTcp.IsEnabled = true;
                cbCurrentNetwork.IsEnabled = true;
                panelUpgradeFw.IsEnabled = true;


                // Address change, the permanent flag and reset are offered only when the scan
                // found a device. Selecting row 0 raises DataGridNetIdentDevices_SelectionChanged,
                // which fills the IP boxes and SelectedDevice.
                if (dataGridNetIdentDevices.Items.Count > 0)
                {
                    // enable controls
                    btnChangeAddress.IsEnabled = true;
                    cbNetPermanent.IsEnabled = true;
                    btnResetToFactory.IsEnabled = true;

                    // select first row
                    dataGridNetIdentDevices.SelectedIndex = 0;

                    // set focus
                    maskedNetIdentIp.FirstBox.Focus();
                }
            }
        }

		/// <summary>
		/// Pure timing work on a pool thread: reports 0 to 100 percent, sleeping Argument/100 ms at
		/// each step, then sleeps one more second. It does not talk to devices.
		/// </summary>
		private void worker_DoWork(object sender, DoWorkEventArgs e)
		{
			Application.Current.Dispatcher.CheckAccess();

            // Integer division: 3000 gives 30 ms per step and 2000 gives 20 ms.
            var sleepTime = (int)e.Argument / 100;
            for (int i = 0; i <= 100; i++)
            {
                (sender as BackgroundWorker).ReportProgress(i);
                System.Threading.Thread.Sleep(sleepTime);
            }
            System.Threading.Thread.Sleep(1000);
		}

		/// <summary>
		/// Raised on the UI thread, so the progress bar can be set directly.
		/// </summary>
		private void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			Application.Current.Dispatcher.CheckAccess();

			progrBar.Value = e.ProgressPercentage;
		}


		/// <summary>
		/// Copies the newly selected device's IP into the edit boxes and remembers the device as
		/// SelectedDevice. A selection that only removes rows leaves both unchanged.
		/// </summary>
		private void DataGridNetIdentDevices_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (e.AddedItems.Count > 0)
			{
				FieldbusDevice fbusDevice = e.AddedItems[0] as FieldbusDevice;

				if (fbusDevice != null)
				{
					SplitNetworkFieldsAndFillIpControls(fbusDevice.IpAddress);

					SelectedDevice = fbusDevice;

					dataGridNetIdentDevices.Focus();
				}
			}
		}

        /// <summary>
        /// Lists every IPv4 unicast address on interfaces of type Ethernet or
        /// PROP_VIRTUAL_INTERFACE_TYPE, one CAdapters entry each, and returns the first address
        /// found. Only that first entry is created checked and mirrored into SelectedAdapter. When
        /// nothing qualifies, the method returns an empty string and ScanNetIdent later reports
        /// that no adapter is selected.
        /// </summary>
        private string GetEthNetworkInterfaceIP()
        {
            string returnVal = "";
            string current_netname = "";
            int net_count = 0;

            foreach (NetworkInterface ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet || 
                    ni.NetworkInterfaceType == PROP_VIRTUAL_INTERFACE_TYPE)
                {

                    // An interface with two IPv4 addresses yields two entries with the same
                    // description.
                    foreach (UnicastIPAddressInformation ip in ni.GetIPProperties().UnicastAddresses)
                    {
                        if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            bool isChecked = false;
                            current_netname = ip.Address.ToString();
                            string netDesc = ni.Description;

                            _log.Info("Found Ethernet interface " + netDesc + ": " + current_netname);

                            net_count++;

                            if (net_count == 1)
                            {
                                returnVal = current_netname;
                                isChecked = true;

                                SelectedAdapter = new CAdapters(netDesc, current_netname, isChecked);
                            }

                            ObsListOfAdapters.Add(new CAdapters(netDesc, current_netname, isChecked));
                        }
                    }

                }
            }

            return returnVal;
        }

        /// <summary>
        /// Checks the adapter whose text occurs in the clicked item's string and unchecks the rest.
        /// Matching uses Contains, so when several adapters match, AdapterIP ends up with the last
        /// match. It then refreshes the default IP boxes; no scan is started here.
        /// </summary>
        private void menuAdapter_Click(object sender, RoutedEventArgs e)
        {
            string ethNetDesc = sender.ToString();
            foreach (CAdapters  adap in ObsListOfAdapters)
            {
                if (ethNetDesc.Contains(adap.Text))
                {
                    adap.SetIsChecked(true);
                    AdapterIP = adap.IpAddress;
                    SelectedAdapter.SetText(adap.Text);
                }
                else
                {
                    adap.SetIsChecked(false);
                }
            }
            Update_DalveriaAndTestSw_DefaultIpAddresses();
        }

        
        /// <summary>
        /// Creates a NetIdent master bound to AdapterIP and hooks both reply events. Each call
        /// makes a new instance, so callers stop the previous one first.
        /// </summary>
        private void StartNetIdentMaster()
        {
            cNetIdent = new clsNetIdent(AdapterIP);
            cNetIdent.StartNetIdentMaster();

            cNetIdent.NetIdentIdentifyReply += CNetIdent_NetIdentIdentifyReply;
            cNetIdent.NetIdentSetAddrReply += CNetIdent_NetIdentSetAddrReply;

            _log.Info("NetIdent Master started on IP " + AdapterIP);
        }

        /// <summary>
        /// Handles identify replies. Packets with the cookie "HINI" are logged and added to
        /// _fbusDevices through the dispatcher; any other cookie is only logged. A clear validity
        /// flag only produces a warning, and the device is still added.
        /// </summary>
        private void CNetIdent_NetIdentIdentifyReply(cNetIdentStruct d_NetIdent)
        {
            Application.Current.Dispatcher.CheckAccess();

            if (d_NetIdent.dData.MagicCookie.Equals("HINI"))
            {
                _log.Info("Received IDENTIFY REPLY packet from client " + 
                    "with MAC " + d_NetIdent.dData.DevEthAddress + ", IP " + d_NetIdent.dData.DevIpAddress);
 
                if ((d_NetIdent.dData.Flags & 0x02) == 0)
                {
                    _log.Warn("WARNING: flag Device Type not set as valid");
                }

                if ((d_NetIdent.dData.Flags & 0x04) == 0)
                {
                    _log.Warn("WARNING: flag Serial Number not set as valid");
                }

                if ((d_NetIdent.dData.Flags & 0x08) == 0)
                {
                    _log.Warn("WARNING: flag Ethernet Address not set as valid");
                }

                if ((d_NetIdent.dData.Flags & 0x10) == 0)
                {
                    _log.Warn("WARNING: flag IP Address not set as valid");
                }

                // _fbusDevices is bound to a grid, so it is changed on the UI thread through
                // Dispatcher.Invoke.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    // Keeps copies of the raw serial, type and Ethernet address bytes, so
                    // NetIdentChangeAddress can target this exact device later.
                    _fbusDevices.Add(new FieldbusDevice
                    {
                        MacAddress = d_NetIdent.dData.DevEthAddress,
                        DeviceName = d_NetIdent.dData.DevName,
                        DeviceType = string.Format("{0} (SN={1})", d_NetIdent.dData.DevType, d_NetIdent.dData.SerialNumber),
                        IpAddress = d_NetIdent.dData.DevIpAddress,
                        Protocol = "NetIdent",

                        NetIdentSerialNumber = d_NetIdent.dStruct.D_serialNumber.ToArray(),
                        NetIdentDeviceType = d_NetIdent.dStruct.D_deviceType.ToArray(),
                        NetIdentEthernetAddress = d_NetIdent.dStruct.D_ethernetAddress.ToArray()
                    });
                }));
            }
            else
            {
                _log.Warn("Received IDENTIFY REPLY packet from client " +
                "with MAC " + d_NetIdent.dData.DevEthAddress + " " +
                "with unexpected MAGIC COOKIE field (" + d_NetIdent.dData.MagicCookie + ")");
            }
        }

        /// <summary>
        /// Handles the set-address reply. It records that a reply came and stops the master on the
        /// UI thread. The reply is marked invalid if the cookie differs or any of five validity
        /// flags is clear; ChangeAddressWorker_RunWorkerCompleted reads both flags.
        /// </summary>
        private void CNetIdent_NetIdentSetAddrReply(cNetIdentStruct d_NetIdent)
        {
            ReceivedReplyNetIdentSetIp = true;

            Application.Current.Dispatcher.Invoke(new Action(StopNetIdentMaster));


            if (d_NetIdent.dData.MagicCookie.Equals("HINI"))
            {
                _log.Info("Received SET IP ADDRESS REPLY packet from client with MAC " + d_NetIdent.dData.DevEthAddress + ", IP " + d_NetIdent.dData.DevIpAddress);

                if ((d_NetIdent.dData.Flags & 0x08) == 0)
                {
                    InvalidReplyNetIdentSetIp = true;
                    _log.Warn("WARNING: flag Ethernet Address not set as valid");
                }

                if ((d_NetIdent.dData.Flags & 0x10) == 0)
                {
                    InvalidReplyNetIdentSetIp = true;
                    _log.Warn("WARNING: flag IP Address not set as valid");
                }

                if ((d_NetIdent.dData.Flags & 0x01) == 0)
                {
                    InvalidReplyNetIdentSetIp = true;
                    _log.Warn("WARNING: flag Device Name not set as valid");
                }

                if ((d_NetIdent.dData.Flags & 0x02) == 0)
                {
                    InvalidReplyNetIdentSetIp = true;
                    _log.Warn("WARNING: flag Device Type not set as valid");
                }

                if ((d_NetIdent.dData.Flags & 0x04) == 0)
                {
                    InvalidReplyNetIdentSetIp = true;
                    _log.Warn("WARNING: flag Serial Number not set as valid");
                }
            }
            else
            {
                InvalidReplyNetIdentSetIp = true;

                _log.Warn("Received SET IP ADDRESS REPLY packet from client " +
                "with MAC " + d_NetIdent.dData.DevEthAddress + " " +
                "with unexpected MAGIC COOKIE field (" + d_NetIdent.dData.MagicCookie + ")");
            }
        }

        /// <summary>
        /// Does nothing when no master exists. Otherwise it disposes the master and clears
        /// cNetIdent, so the next start creates a fresh one.
        /// </summary>
        private void StopNetIdentMaster()
		{
            if (cNetIdent != null)
            {
				_log.Info("NetIdent Master stopped");

                cNetIdent.Dispose();
                cNetIdent = null;
            }
        }

        /// <summary>
        /// Sends one identify request from a new master on AdapterIP. Replies are gathered until
        /// Worker_RunWorkerCompleted stops the master. A blank AdapterIP only shows a warning.
        /// </summary>
        private void ScanNetIdent()
        {
            if (!string.IsNullOrWhiteSpace(AdapterIP))
            {
                StartNetIdentMaster();

                if (cNetIdent != null)
                {
                    cNetIdent.SendNetIdentIdentifyReqMessage();
                    _log.Info("NetIdent IDENTIFY REQUEST packet sent. Adapter: " + AdapterIP);
                }
                else
                {
                    CustomMessageBox.Show("NetIdent Master should be started ahead of performing the required action", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                }

            }
            else
            {
                CustomMessageBox.Show("No Ethernet adapter selected. Before taking any further actions check the PC Ethernet adapter settings and select a suitable adapter", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Validates the edited IP and mask, asks the user to confirm, then asks the device to take
        /// the new address. The checks run in order: valid IPv4, last octet not "255", address not
        /// used by another scanned device, valid IPv4 mask, address actually changed. Each failure
        /// shows a message, and the address checks also select the fourth box for editing.
        /// </summary>
        private void BtnChangeAddress_Click(object sender, RoutedEventArgs e)
        {
            char cActual = '.';
            IPAddress ipAddr;
            IPAddress ipMask;
            string strIpAddress = string.Format(
                maskedNetIdentIp.FirstBox.Text + cActual + maskedNetIdentIp.SecondBox.Text + cActual + maskedNetIdentIp.ThirdBox.Text + cActual + maskedNetIdentIp.FourthBox.Text);

            string strSubnetMask = string.Format(maskedNetIdentSubetMask.FirstBox.Text + cActual + maskedNetIdentSubetMask.SecondBox.Text + cActual + maskedNetIdentSubetMask.ThirdBox.Text + cActual + maskedNetIdentSubetMask.FourthBox.Text);

            if (IPAddress.TryParse(strIpAddress, out ipAddr))
            {
                if (ipAddr.AddressFamily != AddressFamily.InterNetwork)
                {
                    CustomMessageBox.Show("IP Address not in the correct format", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Compares the box text only, so just a literal "255" in the last octet is
                // refused.
                if(maskedNetIdentIp.FourthBox.Text == "255")
                {
                    CustomMessageBox.Show("Broacast addresses can't be assigned!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    maskedNetIdentIp.FourthBox.Focus();
                    maskedNetIdentIp.FourthBox.SelectAll();
                    return;
                }

                if (!IpAlreadyAssigned(strIpAddress))
                {
                    if (IPAddress.TryParse(strSubnetMask, out ipMask))
                    {
                        if (ipMask.AddressFamily != AddressFamily.InterNetwork)
                        {
                            CustomMessageBox.Show("Subnet Mask not in the correct format", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }

                        if (!SelectedDevice.IpAddress.Equals(strIpAddress))
                        {
                            string fromTo = "TEMPORARILY";
                            // Only changes the wording of the prompt.
                            // ChangeAddressWorker_RunWorkerCompleted sends the permanent step
                            // later when the box is checked.
                            if (cbNetPermanent.IsChecked == true) { fromTo = "PERMANENTLY"; }

                            if (CustomMessageBox.Show(string.Format(
                                "You are about to change " + fromTo + " the device Ip Address " + SelectedDevice.IpAddress + " with this new one: "
                                + strIpAddress + ". Would you like to go on?"), "Warning", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                            {
                                _EthParIpAddressSelected = strIpAddress;
                                _EthParNetmaskSelected = strSubnetMask;

                                // Clears the UDP rows because they hold current addresses, which
                                // are about to change.
                                _fbusUdpDevices.Clear();

                                NetIdentChangeAddress(ipAddr, ipMask);

                                try
                                {
                                    // Any exception here is ignored, so the address change already
                                    // sent is not reported as a failure.
                                    _tcpServer.CheckAllConnections();
								}
                                catch (Exception){}

							}
                            else
                            {
                                maskedNetIdentIp.FourthBox.Focus();
                                maskedNetIdentIp.FourthBox.SelectAll();
                                return;
                            }

                        }
                        else
                        {
                            CustomMessageBox.Show("Device Ip Address has not been modified (no changes detected)", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
                            maskedNetIdentIp.FourthBox.Focus();
                            maskedNetIdentIp.FourthBox.SelectAll();
                            return;
                        }
                    }
                    else
                    {
                        CustomMessageBox.Show("Subnet Mask not in the correct format", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                }
                else
                {
                    CustomMessageBox.Show("The Ip Address " + strIpAddress + " is already assigned to another device!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    maskedNetIdentIp.FourthBox.Focus();
                    maskedNetIdentIp.FourthBox.SelectAll();
                    return;
                }
            }
            else
            {
                CustomMessageBox.Show("IP Address not in the correct format", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }


        /// <summary>
        /// True when another scanned device already has ipAddressSetting. For example, with
        /// SelectedDevice at .10 and another device at .20, entering .20 returns true. Entering .10
        /// returns false, because the first condition fails for every item.
        /// </summary>
        private bool IpAlreadyAssigned(string ipAddressSetting)
        {
            return _fbusDevices.Where(item => 

                    (SelectedDevice.IpAddress != ipAddressSetting && item.IpAddress == ipAddressSetting)).Count() > 0;
        }

        /// <summary>
        /// Restarts the master, clears the reply flags, locks the UI and starts a 2000 ms worker:
        /// 20 ms times 101 steps plus 1 s, about 3 s. It then sends the set-address request with
        /// the device's Ethernet, serial and type bytes from its identify reply.
        /// ChangeAddressWorker_RunWorkerCompleted judges the result.
        /// </summary>
        private void NetIdentChangeAddress(IPAddress slaveIpAddress, IPAddress slaveNetMask)
        {
            StopNetIdentMaster();

            StartNetIdentMaster();

            if (cNetIdent != null)
            {
                try
                {

                    // Cleared before sending, because the reply handler can set the flags as soon
                    // as the request goes out.
                    ReceivedReplyNetIdentSetIp = false;
                    InvalidReplyNetIdentSetIp = false;

                    int sleepTime = 2000;      // ms

                    lblScanInProgress.Visibility = Visibility.Visible;
                    tblockScanPercentage.Visibility = Visibility.Visible;
                    progrBar.Visibility = Visibility.Visible;
                    
                    btnChangeAddress.IsEnabled = false;
                    cbNetPermanent.IsEnabled = false;
                    btnSearch.IsEnabled = false;
                    btnResetToFactory.IsEnabled = false;

					btnSendDalveriaIp.IsEnabled = false;
					btnSendTestProgrIp.IsEnabled = false;
					dataGridNetIdentDevices.IsHitTestVisible = false;
                    cbCurrentNetwork.IsEnabled = false;
                    panelUpgradeFw.IsEnabled = false;

					BackgroundWorker worker = new BackgroundWorker();
                    worker.WorkerReportsProgress = true;
                    worker.DoWork += new DoWorkEventHandler(worker_DoWork);
                    worker.ProgressChanged += new ProgressChangedEventHandler(worker_ProgressChanged);
                    worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(ChangeAddressWorker_RunWorkerCompleted);
                    worker.RunWorkerAsync(sleepTime);

                    // Sent after the worker starts, so even a fast reply falls inside the waiting
                    // period.
                    cNetIdent.SendNetIdentSetIpAddressReqMessage(
                        slaveIpAddress.GetAddressBytes(),
                        SelectedDevice.NetIdentEthernetAddress,
                        SelectedDevice.NetIdentSerialNumber,
                        SelectedDevice.NetIdentDeviceType,
                        slaveNetMask.GetAddressBytes());

                    _log.Info(string.Format("NetIdent SET IP ADDRESS REQUEST packet sent. IP={0}, Device={1}", slaveIpAddress, SelectedDevice.MacAddress));
                }

				catch (Exception exp)
				{
					TraceMethodException(MethodBase.GetCurrentMethod().ToString(), exp);
				}
			}
            else
            {
                CustomMessageBox.Show("NetIdent Master should be started ahead of performing the required action", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

        }

        /// <summary>
        /// Unlocks the UI after the wait of about 3 s and reports the outcome from the reply flags.
        /// If a reply came and the permanent box is checked, it sends the stored IP and mask over
        /// UDP. Any reply then triggers a rescan so the grid shows the new address. With no reply,
        /// nothing more is sent and no rescan happens.
        /// </summary>
        private void ChangeAddressWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            lblScanInProgress.Visibility = Visibility.Hidden;
            tblockScanPercentage.Visibility = Visibility.Hidden;
            progrBar.Visibility = Visibility.Hidden;

            btnChangeAddress.IsEnabled = true;
            cbNetPermanent.IsEnabled = true;
            btnSearch.IsEnabled = true;
            btnResetToFactory.IsEnabled = true;

			btnSendDalveriaIp.IsEnabled = true;
			btnSendTestProgrIp.IsEnabled = true;
			dataGridNetIdentDevices.IsHitTestVisible = true;
            cbCurrentNetwork.IsEnabled = true;
            panelUpgradeFw.IsEnabled = true;

            if (!ReceivedReplyNetIdentSetIp)
            {
				_log.Error("No NetIdent answer received from the device");
				CustomMessageBox.Show("No NetIdent answer received from the device", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {

                if (InvalidReplyNetIdentSetIp)
                {
					CustomMessageBox.Show("The device answered but some fields are invalid (See logs for details). A new scan will be done", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {

					CustomMessageBox.Show("The device answered! A new scan will be done", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
                }

                if (cbNetPermanent.IsChecked == true)
                {
                    // These sleeps block the UI thread: 500 ms before the UDP packet and 100 ms
                    // after it.
                    System.Threading.Thread.Sleep(500);
                    // Addressed to the new IP, so it relies on the device already answering on the
                    // temporary address.
                    SendUnicastNetworkParamsPermanent(_EthParIpAddressSelected, _EthParNetmaskSelected);
                    System.Threading.Thread.Sleep(100);
                }

                StartSearchDevices();
            }
        }

        /// <summary>
        /// After confirmation, sends the UDP reset packet to the selected device's current IP. The
        /// user is then asked to reboot the device and scan again. Nothing is sent to a device that
        /// already shows 0.0.0.0.
        /// </summary>
        private void BtnResetToFactory_Click(object sender, RoutedEventArgs e)
        {
            string targetIpAddress = "0.0.0.0";
            
            if (!SelectedDevice.IpAddress.Equals(targetIpAddress))
            {
                if (CustomMessageBox.Show(string.Format("You are about to reset Ip Address " + SelectedDevice.IpAddress 
                    + " of the slave with Mac Address " + SelectedDevice.MacAddress + ". Would you like to go on? (device reboot is needed)"), 
                    "Warning!", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {
                    _fbusUdpDevices.Clear();

                    SendUnicastResetNetworkParams(SelectedDevice.IpAddress);

					_tcpServer.CheckAllConnections();

					CustomMessageBox.Show("The reset command has been sent, please reboot the device and make a new scan", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
				}
            }
            else
            {
                CustomMessageBox.Show("The device IP is already 0.0.0.0", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Applies a new adapter choice: the matching adapter becomes checked and its IP becomes
        /// AdapterIP, the default IP boxes are refreshed and a new scan starts. The first call
        /// after construction only arms _canScanNetworkWithNetIdent.
        /// </summary>
        private void CbCurrentNetwork_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox comboBox = sender as ComboBox;
            if (comboBox != null)
            {
                if (_canScanNetworkWithNetIdent)
                {
                    string ethNetDesc = ((CAdapters)comboBox.SelectedItem).Text;
                    foreach (CAdapters adap in ObsListOfAdapters)
                    {
                        if (ethNetDesc.Contains(adap.Text))
                        {
                            adap.SetIsChecked(true);
                            AdapterIP = adap.IpAddress;
                        }
                        else
                        {
                            adap.SetIsChecked(false);
                        }
                    } 
                    Update_DalveriaAndTestSw_DefaultIpAddresses();
                    StartSearchDevices();
                }
                else
                    _canScanNetworkWithNetIdent = true;
            }
        }
         
        /// <summary>
        /// Empties the eight NetIdent IP and mask boxes before each scan.
        /// </summary>
        private void ClearMaskedIpControls()
        {
            maskedNetIdentIp.FirstBox.Text = string.Empty;
            maskedNetIdentIp.SecondBox.Text = string.Empty;
            maskedNetIdentIp.ThirdBox.Text = string.Empty;
            maskedNetIdentIp.FourthBox.Text = string.Empty;

            maskedNetIdentSubetMask.FirstBox.Text = string.Empty;
            maskedNetIdentSubetMask.SecondBox.Text = string.Empty;
            maskedNetIdentSubetMask.ThirdBox.Text = string.Empty;
            maskedNetIdentSubetMask.FourthBox.Text = string.Empty;
        }

        //// UDP DALVERIA configuration
        private void InitializeUdpListener()
        {
            // Builds the UDP endpoint once: it listens on LOCAL_UDP_PORT on all interfaces,
            // targets DEVICE_UDP_PORT and routes datagrams to CUdp_DataRcvd. The status LED is set
            // green or red from IsListening only here.
            if (UdpClientServerForDevices == null)
            {
                UdpClientServerForDevices = new clsUDP(LOCAL_UDP_PORT, DEVICE_UDP_PORT, LOCAL_ETHERNET_IP_ALL_INTF);
                UdpClientServerForDevices.DataRcvd += CUdp_DataRcvd;

                if (UdpClientServerForDevices.IsListening)
                {
                    _log.Info(string.Format("UDP Listener for devices started on {0}:{1}, remote port {2}", LOCAL_ETHERNET_IP_ALL_INTF, LOCAL_UDP_PORT, DEVICE_UDP_PORT));

                    LedUdpServerStatus.Fill = new SolidColorBrush(System.Windows.Media.Colors.LightGreen);
                    LedUdpServerStatus.ToolTip = "UDP Listener: OK";
                }
                else
                {
                    _log.Error(string.Format("UDP Listener for devices started on {0}:{1}", LOCAL_ETHERNET_IP_ALL_INTF, LOCAL_UDP_PORT));

                    LedUdpServerStatus.Fill = new SolidColorBrush(System.Windows.Media.Colors.Red);
                    LedUdpServerStatus.ToolTip = "UDP Listener: ERROR";
                }
            }
        }

        /// <summary>
        /// Compares the device IP text exactly.
        /// </summary>
        private bool DevicePresentInUdpList(string deviceAddress)
        {
            return _fbusUdpDevices.Where(item => item.IpAddress == deviceAddress).Count() > 0;
        }

        /// <summary>
        /// Returns the row index in _fbusUdpDevices, or -1 when the IP is absent. Callers check
        /// DevicePresentInUdpList first.
        /// </summary>
        private int GetIndexOfDeviceInUdpList(string deviceAddress)
        {
            return _fbusUdpDevices.ToList().FindIndex(item => item.IpAddress == deviceAddress);
        }

        /// <summary>
        /// Receives every device datagram, decodes it as ASCII and splits it on ';'. A four-field
        /// packet starting with "B" reports the device's server address in field 2 and port in
        /// field 3. A three-field packet starting with "U" is an acknowledgement. Nothing is
        /// processed while a firmware upgrade runs.
        /// </summary>
        private void CUdp_DataRcvd(byte[] DData, IPEndPoint RIpEndPoint)
        {
            if (!_fwUpgradeRunning)
            {
                string dataStr = Encoding.ASCII.GetString(DData, 0, DData.Length);
                byte[] remoteAddress = RIpEndPoint.Address.GetAddressBytes();
                // Builds dotted text from the first four bytes of the sender address.
                string remoteAddrStr = $"{remoteAddress[0]}.{remoteAddress[1]}.{remoteAddress[2]}.{remoteAddress[3]}";

                try
                {
                    string[] parameters = dataStr.Split(';');

                    if (parameters.Length == 4 && parameters[0] == "B")
                    {
                        _log.Info("UDP DALVERIA ADDRESS packet received from " + remoteAddrStr + ". Dalveria address=" + parameters[2] + ", Dalveria port=" + parameters[3]);

                        // The update runs synchronously on the UI thread, because _fbusUdpDevices
                        // is bound to a grid.
                        Application.Current.Dispatcher.Invoke(new Action(() => Update_UdpDevicesList_FromBroadcast(remoteAddrStr, parameters[2], parameters[3])));

                    }

                    else if (parameters.Length == 3 && parameters[0] == "U")
                    {
                        _log.Info("UDP ACK packet received from " + remoteAddrStr);

                        Application.Current.Dispatcher.Invoke(new Action(() => Update_UdpDevicesList_FromUnicast(remoteAddrStr)));
                    }
                }

                catch (Exception exp)
                {
                    TraceMethodException(MethodBase.GetCurrentMethod().ToString(), exp);
                }

                // Runs for every datagram, recognised or not, so any packet from a device ends the
                // wait for an acknowledgement and stops the 15 s timeout.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    progressDalveriaConfig.Visibility = Visibility.Collapsed;
                    progressDalveriaConfig.IsIndeterminate = false;
                    dockPanelSendDalveriaParams.IsEnabled = true;


                    _dispatcherTimerDalveriaAddressAck.Stop();
                }));
            }
        }

        /// <summary>
        /// Adds a row for a new sender, or updates the server address, port and timestamp of an
        /// existing one. It is called on the UI thread, where the nested Dispatcher.Invoke runs at
        /// once.
        /// </summary>
        private void Update_UdpDevicesList_FromBroadcast(string deviceIp, string dalveriaAddress, string dalveriaPort)
        {
            if (!DevicePresentInUdpList(deviceIp))
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    _fbusUdpDevices.Add(new UdpDevice
                    {
                        IpAddress = deviceIp,
                        DalveriaIpAddress = dalveriaAddress,
                        DalveriaPort = dalveriaPort,
                        AckReceived = string.Empty,
                        LastMsgReceived = DateTime.Now
                    });
                }));
            }

            else
            {
                int itemIndex = GetIndexOfDeviceInUdpList(deviceIp);
                var item = _fbusUdpDevices.ElementAt(itemIndex);

                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    item.DalveriaIpAddress = dalveriaAddress;
                    item.DalveriaPort = dalveriaPort;
                    item.LastMsgReceived = DateTime.Now;
                }));
            }
        }

        /// <summary>
        /// Works like the broadcast case but records only the acknowledgement time. A new row gets
        /// empty server fields.
        /// </summary>
        private void Update_UdpDevicesList_FromUnicast(string deviceIp)
        {
            if (!DevicePresentInUdpList(deviceIp))
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    _fbusUdpDevices.Add(new UdpDevice
                    {
                        IpAddress = deviceIp,
                        DalveriaIpAddress = string.Empty,
                        DalveriaPort = string.Empty,
                        AckReceived = GetInfoAckReceived(),
                        LastMsgReceived = DateTime.Now
                    });
                }));
            }

            else
            {
                int itemIndex = GetIndexOfDeviceInUdpList(deviceIp);
                var item = _fbusUdpDevices.ElementAt(itemIndex);

                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    item.AckReceived = GetInfoAckReceived();
                    item.LastMsgReceived = DateTime.Now;
                }));
            }
        }

        private void Update_DalveriaAndTestSw_DefaultIpAddresses()
        {
            if (IPAddress.TryParse(AdapterIP, out IPAddress adapterIpAddress))
            {
                byte[] addressBytes = adapterIpAddress.GetAddressBytes();

                maskedDalveriaIp.FirstBox.Text = addressBytes[0].ToString();
                maskedDalveriaIp.SecondBox.Text = addressBytes[1].ToString();
                maskedDalveriaIp.ThirdBox.Text = addressBytes[2].ToString();
                maskedDalveriaIp.FourthBox.Text = addressBytes[3].ToString();

                maskedTestProgrIp.FirstBox.Text = addressBytes[0].ToString();
                maskedTestProgrIp.SecondBox.Text = addressBytes[1].ToString();
                maskedTestProgrIp.ThirdBox.Text = addressBytes[2].ToString();
                maskedTestProgrIp.FourthBox.Text = addressBytes[3].ToString();

				maskedTestProgrIpFwUpgrade.FirstBox.Text = addressBytes[0].ToString();
				maskedTestProgrIpFwUpgrade.SecondBox.Text = addressBytes[1].ToString();
				maskedTestProgrIpFwUpgrade.ThirdBox.Text = addressBytes[2].ToString();
				maskedTestProgrIpFwUpgrade.FourthBox.Text = addressBytes[3].ToString();

				maskedDeviceIp.FirstBox.Text = addressBytes[0].ToString();
				maskedDeviceIp.SecondBox.Text = addressBytes[1].ToString();
				maskedDeviceIp.ThirdBox.Text = addressBytes[2].ToString();
				maskedDeviceIp.FourthBox.Text = "1";
			}
        }

        /// <summary>
        /// Broadcasts the server address and port as one ASCII packet to a network given as three
        /// octets. If the UDP endpoint is not listening, or an exception occurs, it logs and shows
        /// an error. No reply is awaited here.
        /// </summary>
        private void SendBroadcastServerTcpParamsToDevices(string serverIpAddress, string serverPort, string network)
        {
            string strPktToSend = string.Format(@"$I001|000;DALVERIA;123;" + serverIpAddress + ";" + serverPort + "#");

            try
            {
                if (UdpClientServerForDevices.IsListening)
                {
                    UdpClientServerForDevices.SendDataClassBroadcast(Encoding.ASCII.GetBytes(strPktToSend), network);

                    _log.Info("UDP DALVERIA ADDRESS packet sent broadcast: " + "Dalveria address=" + serverIpAddress + ", Dalveria port=" + serverPort + ", Network=" + network);

                }

                else
                {
                    _log.Error(string.Format("UDP Listener is not listening on port {0}", UdpClientServerForDevices.State.EndPoint.Port));
                    CustomMessageBox.Show("Listener not started", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

            catch (Exception exp)
            {
                TraceMethodException(MethodBase.GetCurrentMethod().ToString(), exp);
                CustomMessageBox.Show("Exception happened: " + exp.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }


        /// <summary>
        /// Sends the same packet as the broadcast form, but to one host.
        /// </summary>
        private void SendUnicastServerTcpParamsToDevices(string serverIpAddress, string serverPort, string host)
        {
            string strPktToSend = string.Format(@"$I001|000;DALVERIA;123;" + serverIpAddress + ";" + serverPort + "#");

            try
            {
                if (UdpClientServerForDevices.IsListening)
                {
                    UdpClientServerForDevices.SendDataUnicast(Encoding.ASCII.GetBytes(strPktToSend), host);

                    _log.Info("UDP DALVERIA ADDRESS packet sent unicast: " + "Dalveria address=" + serverIpAddress + ", Dalveria port=" + serverPort + ", Host=" + host);

                }

                else
                {
                    _log.Error(string.Format("UDP Listener is not listening on port {0}", UdpClientServerForDevices.State.EndPoint.Port));
                    CustomMessageBox.Show("Listener not started", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

            catch (Exception exp)
            {
                TraceMethodException(MethodBase.GetCurrentMethod().ToString(), exp);
                CustomMessageBox.Show("Exception happened: " + exp.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }


        /// <summary>
        /// Sends the NET packet with the IP and mask to deviceIpAddress. Used after a NetIdent
        /// change to make the new settings permanent.
        /// </summary>
        private void SendUnicastNetworkParamsPermanent(string deviceIpAddress, string deviceNetmask)
        {
            string strPktToSend = string.Format(@"$I001|000;NET;123;" + deviceIpAddress + ";" + deviceNetmask + "#");

            try
            {
                if (UdpClientServerForDevices.IsListening)
                {
                    UdpClientServerForDevices.SendDataUnicast(Encoding.ASCII.GetBytes(strPktToSend), deviceIpAddress);

                    _log.Info("UDP NET SET PERMANENT packet sent unicast: Device Ip=" + deviceIpAddress + ", NetMask=" + deviceNetmask);

                }

                else
                {
                    _log.Error(string.Format("UDP Listener is not listening on port {0}", UdpClientServerForDevices.State.EndPoint.Port));
                    CustomMessageBox.Show("Listener not started", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

            catch (Exception exp)
            {
                TraceMethodException(MethodBase.GetCurrentMethod().ToString(), exp);
                CustomMessageBox.Show("Exception happened: " + exp.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Sends the fixed RST packet to one device. The packet carries no address data.
        /// </summary>
        private void SendUnicastResetNetworkParams(string deviceIpAddress)
        {
            string strPktToSend = string.Format(@"$I001|000;RST;001#");

            try
            {
                if (UdpClientServerForDevices.IsListening)
                {
                    UdpClientServerForDevices.SendDataUnicast(Encoding.ASCII.GetBytes(strPktToSend), deviceIpAddress);

                    _log.Info("UDP NET CLEAR packet sent unicast: Device Ip=" + deviceIpAddress);

                }

                else
                {
                    _log.Error(string.Format("UDP Listener is not listening on port {0}", UdpClientServerForDevices.State.EndPoint.Port));
                    CustomMessageBox.Show("Listener not started", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

            catch (Exception exp)
            {
                TraceMethodException(MethodBase.GetCurrentMethod().ToString(), exp);
                CustomMessageBox.Show("Exception happened: " + exp.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Shared click handler for three send buttons. The sender selects the IP boxes and the
        /// port: DALVERIA_TCP_PORT_FOR_DEVICES for the first button, GATEWAY_TCP_PORT_FOR_DEVICES
        /// for both test-program buttons. Any other sender sends nothing.
        /// </summary>
        private void BtnSendDalveriaIp_Click(object sender, RoutedEventArgs e)
        {
            char cActual = '.';
            // The network prefix is always read from maskedDalveriaIp. All three server IP
            // controls receive the same adapter octets in their locked first three boxes.
            string strNetwork = string.Format(maskedDalveriaIp.FirstBox.Text + cActual + maskedDalveriaIp.SecondBox.Text + cActual + maskedDalveriaIp.ThirdBox.Text);
            string targetIpAddress = string.Empty;
            string targetPort = string.Empty;
            bool doSend = false;

            if ((Button)sender == btnSendDalveriaIp)
            {
                targetIpAddress = string.Format(maskedDalveriaIp.FirstBox.Text + cActual + maskedDalveriaIp.SecondBox.Text + cActual + maskedDalveriaIp.ThirdBox.Text + cActual + maskedDalveriaIp.FourthBox.Text);
                targetPort = DALVERIA_TCP_PORT_FOR_DEVICES.ToString();
                doSend = true;
            }
            else if ((Button)sender == btnSendTestProgrIp)
            {
				targetIpAddress = string.Format(maskedTestProgrIp.FirstBox.Text + cActual + maskedTestProgrIp.SecondBox.Text + cActual + maskedTestProgrIp.ThirdBox.Text + cActual + maskedTestProgrIp.FourthBox.Text);
				targetPort = GATEWAY_TCP_PORT_FOR_DEVICES.ToString();
                doSend = true;
			}
            else if ((Button)sender == btnSendTestProgrIpFwUpgrade)
            {
				targetIpAddress = string.Format(maskedTestProgrIpFwUpgrade.FirstBox.Text + cActual + maskedTestProgrIpFwUpgrade.SecondBox.Text + cActual + maskedTestProgrIpFwUpgrade.ThirdBox.Text + cActual + maskedTestProgrIpFwUpgrade.FourthBox.Text);
				targetPort = GATEWAY_TCP_PORT_FOR_DEVICES.ToString();
				doSend = true;
            }

            if(doSend)
            {
				SendUdpDalveriaParams(targetIpAddress, targetPort, strNetwork);
			}
        }

        private bool DevicesPresentInNetwork(string network, ref DEVICE_SCAN_RESULT scanRes)
        {
            bool rv = false;

            if (_fbusDevices.Count == 0)
            {
                scanRes = DEVICE_SCAN_RESULT.SCAN_ERR_NO_DEVICE_FOUND;
            }

            else
            {
                scanRes = DEVICE_SCAN_RESULT.SCAN_ERR_DEVICE_WITH_WRONG_IP;
                foreach (var item in _fbusDevices)
                {
                    if (item.IpAddress.StartsWith(network + "."))
                    {
                        scanRes = DEVICE_SCAN_RESULT.SCAN_OK;
                        rv = true;
                    }
                }
            }
            return rv;
        }


        /// <summary>
        /// Validates the server IP, clears the network's acknowledgements, broadcasts, then locks
        /// the send panel until an answer arrives. It does not start the timeout timer.
        /// </summary>
        private void SendUdpDalveriaParamsBroadcast(string ServerIpAddress, string ServerPort, string ServerNetwork)
        {
			if (IPAddress.TryParse(ServerIpAddress, out IPAddress dalveriaIpAddress))
			{
				ClearAllDevicesAcks(ServerNetwork);

				SendBroadcastServerTcpParamsToDevices(ServerIpAddress, ServerPort, ServerNetwork);

				// disable button (wait for ACK from device
				dockPanelSendDalveriaParams.IsEnabled = false;
				progressDalveriaConfig.Visibility = Visibility.Visible;
				progressDalveriaConfig.IsIndeterminate = true;
			}
			else
			{
				CustomMessageBox.Show("Server Ip Address " + ServerIpAddress + " is not valid!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}


		/// <summary>
		/// Unicast counterpart: both IPs must parse, and a bad device IP returns focus to the
		/// device IP box. The caller starts the timeout timer.
		/// </summary>
		private void SendUdpDalveriaParamsUnicast(string ServerIpAddress, string ServerPort, string ServerNetwork, string Host)
		{
			if (IPAddress.TryParse(ServerIpAddress, out IPAddress dalveriaIpAddress))
			{
				if (IPAddress.TryParse(Host, out IPAddress deviceIpAddress))
				{
					ClearAllDevicesAcks(ServerNetwork);

                    SendUnicastServerTcpParamsToDevices(ServerIpAddress, ServerPort, Host);

					// disable button (wait for ACK from device
					dockPanelSendDalveriaParams.IsEnabled = false;
					progressDalveriaConfig.Visibility = Visibility.Visible;
					progressDalveriaConfig.IsIndeterminate = true;
                }
				else
				{
					CustomMessageBox.Show("Device Ip Address " + Host + " is not valid!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
					maskedDeviceIp.FirstBox.Focus();
				}
			}
			else
			{
				CustomMessageBox.Show("Server Ip Address " + ServerIpAddress + " is not valid!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		/// <summary>
		/// Chooses how to deliver the server address. Without cbUseDeviceIp, it broadcasts when a
		/// scanned device is in the network; otherwise it unicasts to the row selected in the UDP
		/// grid, or else warns based on the scan result. With cbUseDeviceIp, it unicasts to the
		/// typed device IP. Confirmed sends start the 15 s acknowledgement timer.
		/// </summary>
		private void SendUdpDalveriaParams(string ServerIpAddress, string ServerPort, string ServerNetwork)
        {
            // A null (indeterminate) check state matches neither branch, so nothing is sent.
            if (cbUseDeviceIp.IsChecked == false)
            {
				DEVICE_SCAN_RESULT scanRes = DEVICE_SCAN_RESULT.SCAN_OK;
                if (DevicesPresentInNetwork(ServerNetwork, ref scanRes))
                {
                    if (CustomMessageBox.Show("The Server Address " + ServerIpAddress + " will be sent to all devices that belong to the selected network (" + ServerNetwork + "); would you like to proceed?",
						"Warning", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
						if (IPAddress.TryParse(ServerIpAddress, out IPAddress dalveriaIpAddress))
						{
							// Clears earlier acknowledgements in this network so the grid shows
							// only answers to this send.
							ClearAllDevicesAcks(ServerNetwork);

							SendBroadcastServerTcpParamsToDevices(ServerIpAddress, ServerPort, ServerNetwork);

							// disable button (wait for ACK from device
							dockPanelSendDalveriaParams.IsEnabled = false;
							progressDalveriaConfig.Visibility = Visibility.Visible;
							progressDalveriaConfig.IsIndeterminate = true;

							// The first incoming datagram or the timeout tick, whichever comes
							// first, unlocks the send panel again.
							_dispatcherTimerDalveriaAddressAck.Start();
						}
						else
						{
							CustomMessageBox.Show("Server Ip Address " + ServerIpAddress + " is not valid!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
						}
					}
					
				}

                // checks if a device is selected in the 'Dalveria configur. Devices' list
                else if (dgridDalveriaConfiguration.SelectedItem != null)
                {
					// Reached when no scanned device is in the network. A selected row in the UDP
					// grid still allows a unicast.
					if (dgridDalveriaConfiguration.SelectedItem is UdpDevice item)
					{
						string deviceIpAddress = item.IpAddress;

						if (CustomMessageBox.Show("Send the Uvix Address " + ServerIpAddress + " to device ip " + deviceIpAddress + " ?",
							"Warning", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
						{
							if (IPAddress.TryParse(deviceIpAddress, out IPAddress deviceIpAddr))
							{
								SendUdpDalveriaParamsUnicast(ServerIpAddress, ServerPort, ServerNetwork, deviceIpAddress);
                                _dispatcherTimerDalveriaAddressAck.Start();
                            }
							else
							{
								CustomMessageBox.Show("Server Ip Address " + deviceIpAddress + " is not valid!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
							}
						}
					}
				}

                else
                {
					string warnStr;

                    if(scanRes == DEVICE_SCAN_RESULT.SCAN_ERR_NO_DEVICE_FOUND)
                    {
						warnStr = "No devices have been found during scan of the selected network adapter. Please, choose a device from the 'Devices' list, or try with a new scan";
						_log.Warn(warnStr);
						CustomMessageBox.Show(warnStr, "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    else if (scanRes == DEVICE_SCAN_RESULT.SCAN_ERR_DEVICE_WITH_WRONG_IP)
                    {
						warnStr = "One or more devices have been found during scan, but their network class is different from the one of the selected network " + ServerNetwork;
						_log.Warn(warnStr);
						CustomMessageBox.Show(warnStr, "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
					}
					else
					{
						CustomMessageBox.Show("Unexcpected error", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
					}
				}
			}
			// send to the device Ip specified in the GUI edit box
			else if (cbUseDeviceIp.IsChecked == true)
            {
				// Built from the boxes without checks. SendUdpDalveriaParamsUnicast rejects it if
				// it does not parse.
				string deviceIpAddress = string.Format(maskedDeviceIp.FirstBox.Text + "." + maskedDeviceIp.SecondBox.Text + "." + maskedDeviceIp.ThirdBox.Text + "." + maskedDeviceIp.FourthBox.Text);

				string warnStr = "Send the Uvix Address " + ServerIpAddress + " to device ip " + deviceIpAddress + " ?";
                _log.Warn(warnStr);
				if (CustomMessageBox.Show(warnStr,
					"Warning", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
				{
					SendUdpDalveriaParamsUnicast(ServerIpAddress, ServerPort, ServerNetwork, deviceIpAddress);
                    _dispatcherTimerDalveriaAddressAck.Start();
                }
            }
		}

		// clear all Uvix Address received from the UI list of Dalveria configuration devices
        private void DgridDevicesConnections_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Asks for confirmation, then empties the UDP device list. Rows reappear as devices
            // send again.
            if(CustomMessageBox.Show("The list will be cleared. Would you like to proceed?", 
                "Warning", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                _fbusUdpDevices.Clear();
            }
        }

        /// <summary>
        /// Blanks the server address, port and acknowledgement time on the UDP rows in the given
        /// network. Does nothing when called off the UI thread.
        /// </summary>
        private void ClearAllDevicesAcks(string network)
        {
            if (Application.Current.Dispatcher.CheckAccess())
            {
                foreach (var item in _fbusUdpDevices)
                {
                    if (item.IpAddress.StartsWith(network + "."))
                    {
                        item.DalveriaIpAddress = string.Empty;
                        item.DalveriaPort = string.Empty;
                        item.AckReceived = string.Empty;
                    }
                }
            }
        }

        /// <summary>
        /// Acknowledgement time as 24-hour HH:mm:ss text.
        /// </summary>
        private string GetInfoAckReceived()
        {
            return DateTime.Now.ToString("HH:mm:ss");
        }



        //// TCP Server for test program and firmware upgrade

        private void InitializeTcpListener()
        {
            // Starts the TCP server on GATEWAY_TCP_PORT_FOR_DEVICES once. Both TCP grids and the
            // status indicators bind to this one instance.
            if(_tcpServer == null)
            {
                _tcpServer = new ServerSocketComm.TcpServer(GATEWAY_TCP_PORT_FOR_DEVICES);
                _tcpServer.StartListener();


                _tcpServer.NotifyUIBootloaderRequestActivation += OnNotifyUIBootloaderRequestActivation;

				dgridTcpConnections.ItemsSource = _tcpServer.ObsListOfTcpClient;
                dgridTcpConnectionsForUpgrade.ItemsSource = _tcpServer.ObsListOfTcpClient;

                LedTcpServerStatus.DataContext = _tcpServer.Status;
                LedTcpServerStatusForSwUpgrade.DataContext = _tcpServer.Status;

                lblTcpClientConnectedNr.DataContext = _tcpServer.Status;
            }
        }

        /// <summary>
        /// Switches the upgrade buttons for bootloader boards only. While bootloader activation is
        /// requested, only the boot-command button is shown; otherwise the start-upgrade and
        /// restart buttons are shown. The board id is the first Const.MSG_LEN_BOARD_ID characters
        /// of the serial number, and a shorter serial makes Substring throw.
        /// </summary>
        private void OnNotifyUIBootloaderRequestActivation(object sender, ServerSocketComm.UiBootCmdEventArgs e)
        {
            string boardId = e.SerialNumber.Substring(0, Const.MSG_LEN_BOARD_ID);

            if (_bootLoaderBoardIdList.Contains(boardId))
            {
                if (e.BootLoaderActivation)
                {
                    btnStartFwUpgrade.Visibility = Visibility.Collapsed;
                    btnRestartDevices.Visibility = Visibility.Collapsed;

                    btnSendBootCmd.Visibility = Visibility.Visible;
                }
                else
                {
                    btnStartFwUpgrade.Visibility = Visibility.Visible;
                    btnRestartDevices.Visibility = Visibility.Visible;

                    btnSendBootCmd.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Sends one ASCII command to the TCP client selected in dgridTcpConnections. A chosen list
        /// item takes precedence over text typed into the combo box. Exceptions are only logged.
        /// </summary>
        private void BtnSendCmdTcp_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string packetToSend = string.Empty;

                if (dgridTcpConnections.SelectedItem != null)
                {
                    if (dgridTcpConnections.SelectedItem is ServerSocketComm.TcpDevice item)
                    {
                        if (cboxCommandTcp.SelectedItem != null)
                        {
                            packetToSend = cboxCommandTcp.SelectedValue.ToString();

                            _tcpServer.SendASCIIPacket(packetToSend, item.EndPoint);
                        }

                        else if (!string.IsNullOrEmpty(cboxCommandTcp.Text))
                        {
                            packetToSend = cboxCommandTcp.Text;

                            _tcpServer.SendASCIIPacket(packetToSend, item.EndPoint);
                        }

                        else
                        {
                            CustomMessageBox.Show("Please select or enter a command to send", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                            cboxCommandTcp.Focus();
                        }
                    }
                }

                else
                {
                    CustomMessageBox.Show("Please select a device", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }

            catch (Exception exp)
            {
                TraceMethodException(MethodBase.GetCurrentMethod().ToString(), exp);
            }
        }

        private void BtnSelectFirmware_Click(object sender, RoutedEventArgs e)
        {
            if (SelFwFile())
                _log.Debug("btnSelectFirmware_Click> Firmware file selection performed");
            else
				_log.Info("btnSelectFirmware_Click> No firmware file selection performed");
		}

        /// <summary>
        /// Shows a file dialog and stores the chosen path. It returns true whenever a path is
        /// stored, which includes a file chosen earlier if this dialog is cancelled.
        /// </summary>
        private bool SelFwFile()
        {
            bool result = false;

            try
            {
                string strFilter = Const.DEF_FIRMWARE_MOTORDRIVES_FILE_FILTER;
                string strDialogTitle = Const.MSGBOX_TEXT_SELECT_FILE_TITLE;
                var fileDialog = new Microsoft.Win32.OpenFileDialog
                {
                    Filter = strFilter,
                    Title = strDialogTitle
                };

                if (fileDialog.ShowDialog() == true)
                {
                    _firmwareUpdateFilename = fileDialog.FileName;
                    tBoxNewFw.Text = System.IO.Path.GetFileName(_firmwareUpdateFilename);
                }

                if (!string.IsNullOrEmpty(_firmwareUpdateFilename))
                {
                    result = true;
                }
            }

            catch (Exception e)
            {
                _log.Error("SelFwFile> EXCEPTION:" + e);
            }

            return result;
        }

        /// <summary>
        /// Resets the firmware selection, so the next upgrade requires choosing a file again.
        /// </summary>
        private void ClearFirmwarePath()
        {
            _firmwareUpdateFilename = string.Empty;
            tBoxNewFw.Text = string.Empty;
        }

        private void BtnClearFirmwareFile_Click(object sender, RoutedEventArgs e)
        {
            ClearFirmwarePath();
        }

        /// <summary>
        /// Runs a firmware upgrade on the selected TCP client: confirm, StartFwUpgrade,
        /// WaitForDeviceReadyAsync, chunked transfer, StopFwUpgrade, then set the row result to OK
        /// or ERROR. _fwUpgradeRunning stays true for the whole handler, including its dialogs. The
        /// chosen file is cleared after each confirmed attempt.
        /// </summary>
        private async void BtnStartFwUpgrade_Click(object sender, RoutedEventArgs e)
        {
            _fwUpgradeRunning = true;

            try
            {
                if (dgridTcpConnectionsForUpgrade.SelectedItem != null)
                {
                    if (dgridTcpConnectionsForUpgrade.SelectedItem is ServerSocketComm.TcpDevice clientTcp)
                    {
                        if (!string.IsNullOrEmpty(_firmwareUpdateFilename))
                        {
                            if (CustomMessageBox.Show("Would you like to update the selected device (SN=" + clientTcp.SerialNumber + ") with firmware " + _firmwareUpdateFilename + "?", "Question", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                            {
                                clientTcp.FwUpgradeResult = "...";



                                _log.Info(string.Format("Start fw update: client {0}, file {1}", clientTcp.EndPoint, _firmwareUpdateFilename));

                                StartStopUpgradeFwProgressBar(true);


                                _tcpServer.StartFwUpgrade(clientTcp.EndPoint);

                                // If the device does not become ready, upgrade mode is stopped and
                                // no firmware data is sent.
                                if (await WaitForDeviceReadyAsync(clientTcp, clientTcp.SerialNumber))
                                {
                                    CyleLin.UpgradeFw.UpgradeFwTransferTcp fileTransfer = new CyleLin.UpgradeFw.UpgradeFwTransferTcp(_tcpServer, clientTcp.EndPoint, _log);
                                    fileTransfer.UpdateUIFwProgress += Transfer_UpdateUIFwProgress;

                                    string boardId = clientTcp.SerialNumber.Substring(0, Const.MSG_LEN_BOARD_ID);
                                    if (_bootLoaderBoardIdList.Contains(boardId))
                                    {
                                        // Bootloader boards get SetChunkSizeModulo32 before the
                                        // transfer. Other boards keep the transfer's default chunk
                                        // settings.
                                        fileTransfer.SetChunkSizeModulo32();
                                    }

                                    bool res = await fileTransfer.TransferFirmwareAsync(_firmwareUpdateFilename);
                                    
                                    // Upgrade mode is stopped after the transfer whether it
                                    // succeeded or not.
                                    _tcpServer.StopFwUpgrade(clientTcp.EndPoint);

                                    if (res)
                                    {
                                        clientTcp.FwUpgradeResult = "OK";

                                        _log.Info("Firmware update completed successfully");

                                        CustomMessageBox.Show("Firmware update completed successfully", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                                    }
                                    else
                                    {
                                        clientTcp.FwUpgradeResult = "ERROR";

                                        _log.Error("Firmware update aborted. See TCP log for details. Fw file: " + _firmwareUpdateFilename);

                                        CustomMessageBox.Show("Firmware update failed. See logs for details", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                                    }
                                }
                                else
                                {
                                    _tcpServer.StopFwUpgrade(clientTcp.EndPoint);
                                    
                                    clientTcp.FwUpgradeResult = "ERROR";

                                    _log.Error("Device not ready! See TCP log for details. Fw file: " + _firmwareUpdateFilename);

                                    CustomMessageBox.Show("Device not ready! See logs for details", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                                }

                                StartStopUpgradeFwProgressBar(false);

                                ClearFirmwarePath();
                            }
                        }
                        else
                        {
                            CustomMessageBox.Show("Please select a file for update", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                    }
                    else
                    {
                        CustomMessageBox.Show("No client TCP available for the selected device", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }

                else
                {
                    CustomMessageBox.Show("Please select a device", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }

            catch (Exception exp)
            {
                // On an exception the device leaves upgrade mode and the panels are unlocked. The
                // row result keeps whatever value it already had.
                TraceMethodException(MethodBase.GetCurrentMethod().ToString(), exp);

                if (dgridTcpConnectionsForUpgrade.SelectedItem is ServerSocketComm.TcpDevice clientTcp)
                    _tcpServer.StopFwUpgrade(clientTcp.EndPoint);
                StartStopUpgradeFwProgressBar(false);
            }

            // Reset after the catch, so an exception does not leave window closing and UDP
            // handling blocked.
            _fwUpgradeRunning = false;
        }

        /// <summary>
        /// Updates the progress bar only on every fifth chunk and on the last one. For example,
        /// with 40 chunks, chunk 35 gives 35*100/40 = 87 by integer division, chunk 37 gives no
        /// update and chunk 40 gives 100.
        /// </summary>
        private void Transfer_UpdateUIFwProgress(object sender, CyleLin.UpgradeFw.UiProgressEventArgs e)
        {
            if (e.CurrentChunk % 5 == 0 || e.CurrentChunk == e.TotalChunks)
            {
                long percentage = (e.CurrentChunk * 100) / e.TotalChunks;

                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    ProgressUpload.Value = percentage;
                }));
            }
        }

        /// <summary>
        /// With true, shows the upload bar at 0 and locks the listed panels and buttons. With
        /// false, hides the bar and unlocks them. The two upload labels follow the bar's
        /// visibility.
        /// </summary>
        private void StartStopUpgradeFwProgressBar(bool bStartBar)
        {
            bool panelEnabled = false;

            if (bStartBar)
            {
                panelEnabled = false;

                ProgressUpload.Value = 0;
                ProgressUpload.Visibility = Visibility.Visible;
            }
            else
            {
                panelEnabled = true;

                ProgressUpload.Visibility = Visibility.Collapsed;
            }

            tblockUploadPercentage.Visibility = ProgressUpload.Visibility;
            tblockUploadInProgress.Visibility = ProgressUpload.Visibility;

            dgridTcpConnectionsForUpgrade.IsEnabled = panelEnabled;
            cbCurrentNetwork.IsEnabled = panelEnabled;
            btnSearch.IsEnabled = panelEnabled;

            panelUpgradeFw.IsEnabled = panelEnabled;
            panelNetIdendParams.IsEnabled = panelEnabled;
            dockPanelSendDalveriaParams.IsEnabled = panelEnabled;
            panelSendTcpCommands.IsEnabled = panelEnabled;
            btnRestartDevices.IsEnabled = panelEnabled;
        }

        /// <summary>
        /// Prepares the device for upload with blocking TcpServer calls, each run on a task so the
        /// UI thread stays free. Every board must accept the unlock command. Other boards must then
        /// enter manual mode and report ready, each step only if the previous one succeeded.
        /// Bootloader boards return the unlock result alone.
        /// </summary>
        private async Task<bool> WaitForDeviceReadyAsync(ServerSocketComm.TcpDevice clientTcp, string serialNumber)
        {
            bool result = false;
            string boardId = serialNumber.Substring(0, Const.MSG_LEN_BOARD_ID);

            // unlock test sw commands
            await Task.Factory.StartNew(() =>
            {
                result = _tcpServer.SendReceiveUnlockTestCmd(clientTcp.EndPoint);
            });

            if (!_bootLoaderBoardIdList.Contains(boardId))
            {
                // change to manual mode
                if (result)
                {
                    await Task.Factory.StartNew(() =>
                    {
                        result = _tcpServer.SendReceiveSetManualModeCmd(clientTcp.EndPoint);
                    });
                }

                // wait device ready message
                if (result)
                {
                    await Task.Factory.StartNew(() =>
                    {
                        result = _tcpServer.SendReceiveDeviceReady(clientTcp.EndPoint);
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// Streams a firmware file in 200-byte chunks between a start message and an end message,
        /// and returns false if any exchange fails. Chunk numbers count down: a 450-byte file gives
        /// 3 chunks, a start message announcing 3, chunks numbered 2, 1 and 0, and progress values
        /// 1, 2 and 3 of 3. The end message carries the image checksum.
        /// </summary>
        private async Task<bool> TransferFirmwareAsync(string filePath, ServerSocketComm.TcpDevice clientTcp)
        {
            bool result = false;

            await Task.Factory.StartNew(() =>
            {
                ushort checksum = 0;
                int actualChunkSize = 0;
                ushort currentChunkNumber = 0;
                long fileSize = 0;
                int chunkCounter = 0;

                int chunkSize = 200;
                
                UpgradeFwManager.UpgradeFwPacketsBuilder pktBuilder = new UpgradeFwManager.UpgradeFwPacketsBuilder();

                // compute checksum
                using (System.IO.FileStream fs = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    // The file is read twice: whole here for the checksum, then again in chunks
                    // below.
                    using (System.IO.BinaryReader br = new System.IO.BinaryReader(fs))
                    {
                        byte[] fileInBytes = br.ReadBytes((int)fs.Length);

                        checksum = pktBuilder.ComputeImageChecksum(fileInBytes);

                        _log.Info(string.Format("IMAGE CKSUM: 0x{0:X4}", checksum));


                    }
                }

                // send fw file chunks
                using (System.IO.FileStream fs = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    using (System.IO.BinaryReader br = new System.IO.BinaryReader(fs))
                    {
                        byte[] chunkData = new byte[chunkSize];

                        fileSize = fs.Length;

                        long readBytes = 0;

                        // Rounds up: 450 / 200 gives 2, and the remainder adds a third chunk.
                        long totalChunksDbg = fileSize / chunkSize;
                        if (fileSize % chunkSize != 0)
                            totalChunksDbg++;

                        // Starts at the total and is decremented before each chunk is sent, so the
                        // last chunk is numbered 0.
                        currentChunkNumber = (ushort)totalChunksDbg;

                        _log.Debug(string.Format("File Size={0} (0x{1:X8}), Total Chunks={2}",
                            fileSize, fileSize, totalChunksDbg));

                        byte[] bufferToSend = pktBuilder.BuildStartTransfer((ushort)totalChunksDbg);

                        if (!_tcpServer.SendReceiveFwChunk(bufferToSend, clientTcp.EndPoint, currentChunkNumber))
                        {
                            // A failed exchange leaves result false and ends the task. The delay
                            // below still runs.
                            return;
                        }

                        while ((actualChunkSize = br.Read(chunkData, 0, chunkData.Length)) > 0)
                        {
                            readBytes += actualChunkSize;

                            chunkCounter++;
                            currentChunkNumber--;

                            // The short final chunk is copied into an array of exact length, so
                            // leftover bytes from the previous chunk are not sent.
                            if (actualChunkSize < chunkSize)
                            {
                                byte[] lastChunk = new byte[actualChunkSize];
                                Array.Copy(chunkData, lastChunk, actualChunkSize);
                                bufferToSend = pktBuilder.BuildChunkTransfer(currentChunkNumber, lastChunk);
                            }
                            else
                            {
                                bufferToSend = pktBuilder.BuildChunkTransfer(currentChunkNumber, chunkData);
                            }

                            if (!_tcpServer.SendReceiveFwChunk(bufferToSend, clientTcp.EndPoint, currentChunkNumber))
                            {
                                return;
                            }

                            UpdateUIFwProgress(totalChunksDbg, totalChunksDbg - currentChunkNumber);
                        }


                        bufferToSend = pktBuilder.BuildEndTransfer(checksum);

                        if (!_tcpServer.SendReceiveFwChunk(bufferToSend, clientTcp.EndPoint, currentChunkNumber))
                        {
                            return;
                        }

                        result = true;

                        _log.Debug(string.Format("File {0} transferred! Read Bytes={1}, Read Chunks={2}", System.IO.Path.GetFileName(filePath), readBytes, chunkCounter));
                    }
                }
            });

            // Waits 200 ms after the transfer task before returning its result.
            await Task.Delay(200);

            return result;
        }

        /// <summary>
        /// Same every-fifth-chunk throttle as Transfer_UpdateUIFwProgress, used by
        /// TransferFirmwareAsync.
        /// </summary>
        private void UpdateUIFwProgress(long totalChunks, long currentChunk)
        {
            if (currentChunk % 5 == 0 || currentChunk == totalChunks)
            {
                long percentage = (currentChunk * 100) / totalChunks;

                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    ProgressUpload.Value = percentage;
                }));
            }
        }
        
        /// <summary>
        /// Cancels the close while a firmware upgrade is running and tells the user to wait.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (_fwUpgradeRunning)
            {
                e.Cancel = true;

                CustomMessageBox.Show(string.Format("Firmware update is running, please wait for the end of operation"), "Info", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Broadcasts the restart command over UDP to a network given as three octets.
        /// </summary>
        private void SendBroadcastRebootToDevices(string network)
        {
            string strPktToSend = Const.MSG_RESTART_DEVICE_COMMAND;

            try
            {
                if (UdpClientServerForDevices.IsListening)
                {
                    UdpClientServerForDevices.SendDataClassBroadcast(Encoding.ASCII.GetBytes(strPktToSend), network);

                    _log.Info("UDP REBOOT packet sent broadcast");

                }

                else
                {
                    _log.Error(string.Format("UDP Listener is not listening on port {0}", UdpClientServerForDevices.State.EndPoint.Port));
                    CustomMessageBox.Show("Listener not started", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

            catch (Exception exp)
            {
                TraceMethodException(MethodBase.GetCurrentMethod().ToString(), exp);
                CustomMessageBox.Show("Exception happened: " + exp.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Sends the restart command over UDP to one device IP.
        /// </summary>
        private void SendUnicastRebootToDevices(string deviceIpAddress)
        {
            string strPktToSend = Const.MSG_RESTART_DEVICE_COMMAND;

            try
            {
                if (UdpClientServerForDevices.IsListening)
                {
                    UdpClientServerForDevices.SendDataUnicast(Encoding.ASCII.GetBytes(strPktToSend), deviceIpAddress);

                    _log.Info("UDP REBOOT packet sent unicast: Device Ip=" + deviceIpAddress);

                }

                else
                {
                    _log.Error(string.Format("UDP Listener is not listening on port {0}", UdpClientServerForDevices.State.EndPoint.Port));
                    CustomMessageBox.Show("Listener not started", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

            catch (Exception exp)
            {
                TraceMethodException(MethodBase.GetCurrentMethod().ToString(), exp);
                CustomMessageBox.Show("Exception happened: " + exp.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Restarts devices using only the first TCP client. Its IP gives the network, then the
        /// restart command goes out as a UDP broadcast, a UDP unicast to that client and a TCP
        /// packet to it. At least one connected client is needed, and a client IP that is not
        /// four-part dotted IPv4 sends nothing.
        /// </summary>
        private void BtnRestartDevices_Click(object sender, RoutedEventArgs e)
        {
            if (_tcpServer.ObsListOfTcpClient.Count > 0)
            {
                string deviceNetwork = "";
                ServerSocketComm.TcpDevice firstClient = _tcpServer.ObsListOfTcpClient.FirstOrDefault();
                if (firstClient != null)
                {
                    if (IPAddress.TryParse(firstClient.IpAddress, out IPAddress address))
                    {
                        string[] ipAddressComponents = firstClient.IpAddress.Split('.');

                        if (ipAddressComponents.Length == 4)
                        {
                            deviceNetwork = string.Format(ipAddressComponents[0] + "." + ipAddressComponents[1] + "." + ipAddressComponents[2]);

                            if (CustomMessageBox.Show(string.Format("All devices which received a firmware update will be restarted. Would you like to go on?"), "Warning", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                            {
                                SendBroadcastRebootToDevices(deviceNetwork);

                                SendUnicastRebootToDevices(firstClient.IpAddress);

                                try
                                {
                                    // send restart packet to device
                                    string packetToSend = Const.MSG_RESTART_DEVICE_COMMAND;
                                    _tcpServer.SendASCIIPacket(packetToSend, firstClient.EndPoint);
                                }

                                catch (Exception exp)
                                {
                                    TraceMethodException(MethodBase.GetCurrentMethod().ToString(), exp);
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                CustomMessageBox.Show("There are no connected devices", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        // use device ip
        private void CbUseDeviceIp_Click(object sender, RoutedEventArgs e)
        {
            // Flips the enabled state relative to its current value, not to the checkbox value, so
            // the checkbox and the box stay in step only if they start in step.
            maskedDeviceIp.IsEnabled = !maskedDeviceIp.IsEnabled;
		}

        /// <summary>
        /// Resets every tab header to white at 30 px, then makes the selected tab black at 37 px.
        /// </summary>
        private void tabCtrlMain_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SolidColorBrush blackBrush = new SolidColorBrush(System.Windows.Media.Colors.Black);
            SolidColorBrush whiteBrush = new SolidColorBrush(System.Windows.Media.Colors.White);

            tabItemEthConfig.Foreground = whiteBrush;
            tabItemUvixParams.Foreground = tabItemEthConfig.Foreground;
            tabItemSendCmd.Foreground = tabItemEthConfig.Foreground;
            tabItemFwUpgrade.Foreground = tabItemEthConfig.Foreground;

            tabItemEthConfig.Height = 30;
            tabItemUvixParams.Height = tabItemEthConfig.Height;
            tabItemSendCmd.Height = tabItemEthConfig.Height;
            tabItemFwUpgrade.Height = tabItemEthConfig.Height;





            if (tabItemEthConfig.IsSelected)
            {
                tabItemEthConfig.Foreground = blackBrush;
                tabItemEthConfig.Height = 37;
            }
            
            if (tabItemUvixParams.IsSelected)
            {
                tabItemUvixParams.Foreground = blackBrush;
                tabItemUvixParams.Height = 37;
            }
            
            if (tabItemSendCmd.IsSelected)
            {
                tabItemSendCmd.Foreground = blackBrush;
                tabItemSendCmd.Height = 37;
            }
            
            if (tabItemFwUpgrade.IsSelected)
            {
                tabItemFwUpgrade.Foreground = blackBrush;
                tabItemFwUpgrade.Height = 37;
            }
        }

        /// <summary>
        /// Clears the message-box owner before closing, so later dialogs are not tied to a closed
        /// window.
        /// </summary>
        private void imgClose_MouseDown(object sender, MouseButtonEventArgs e)
        {
			CustomMessageBox.SetOwner(null);

			this.Close();
        }

        private void imgClose_MouseEnter(object sender, MouseEventArgs e)
        {
            borderImgClose.BorderBrush = System.Windows.Media.Brushes.SandyBrown;
            borderImgClose.Background = System.Windows.Media.Brushes.SandyBrown;
        }

        private void imgClose_MouseLeave(object sender, MouseEventArgs e)
        {
            borderImgClose.BorderBrush = System.Windows.Media.Brushes.White;
            borderImgClose.Background = null;
        }

        /// <summary>
        /// Lets the window be dragged by a left-button press anywhere on it. DragMove throws when
        /// the button is no longer down, and the empty catch absorbs that.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                base.OnMouseLeftButtonDown(e);
                this.DragMove();
            }

            catch{}
        }

        /// <summary>
        /// Hides the settable device IP panel and the send-command tab. The panel comes back only
        /// when the app setting named by Const.CONF_PARAM_NAME_SHOW_PANEL_SETTABLE_DEVICE_IP
        /// converts to true. A missing setting converts to false, and a non-boolean string throws
        /// and is ignored, leaving the panel hidden. The tab stays hidden.
        /// </summary>
        private void cbUseDeviceIp_Loaded(object sender, RoutedEventArgs e)
        {
            panelGatewayUsb.Visibility = Visibility.Collapsed;
			tabItemSendCmd.Visibility = Visibility.Collapsed;

			try
            {
                if (Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings[Const.CONF_PARAM_NAME_SHOW_PANEL_SETTABLE_DEVICE_IP]))
                {
                    panelGatewayUsb.Visibility = Visibility.Visible;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Copies the selected UDP row's IP into the device IP boxes for a later unicast send. It
        /// ignores its arguments, so it can be called with nulls.
        /// </summary>
        private void dgridDalveriaConfiguration_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (dgridDalveriaConfiguration.SelectedItem != null)
            {
                if (dgridDalveriaConfiguration.SelectedItem is UdpDevice item)
                {
                    if (IPAddress.TryParse(item.IpAddress, out IPAddress deviceIpAddress))
                    {
                        byte[] addressBytes = deviceIpAddress.GetAddressBytes();

                        maskedDeviceIp.FirstBox.Text = addressBytes[0].ToString();
                        maskedDeviceIp.SecondBox.Text = addressBytes[1].ToString();
                        maskedDeviceIp.ThirdBox.Text = addressBytes[2].ToString();
                        maskedDeviceIp.FourthBox.Text = addressBytes[3].ToString();
                    }
                }
            }
        }

        /// <summary>
        /// Calling the selection handler on mouse down refills the boxes even when the already
        /// selected row is clicked, which raises no SelectionChanged.
        /// </summary>
        private void dgridDalveriaConfiguration_MouseDown(object sender, MouseButtonEventArgs e)
        {
            dgridDalveriaConfiguration_SelectionChanged(null, null);
        }

        /// <summary>
        /// Lets the user pick an executable and starts it. Cancelling does nothing, and errors are
        /// logged with the given prefix.
        /// </summary>
        private void LaunchProgramFromDialog(string dialogTitle, string dialogLogError)
        {
            try
            {
                string strFilter = Const.EXECUTABLE_FILE_FILTER;
                string strDialogTitle = dialogTitle;
                var fileDialog = new Microsoft.Win32.OpenFileDialog
                {
                    Filter = strFilter,
                    Title = strDialogTitle
                };

                if (fileDialog.ShowDialog() == true)
                {
                    Process.Start(fileDialog.FileName);
                }
            }

            catch (Exception e)
            {
                _log.Error(dialogLogError + e);
            }
        }

        /// <summary>
        /// Starts the external scan tool by trying, in order, the fixed installation folder, value
        /// names under the SharedDlls registry key that end in the tool's file name, and a file
        /// dialog. Each step runs only if the earlier ones did not start the tool.
        /// </summary>
        private void btnSearchExt_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string appProgram = "";
                string externalAppName = "ENDevCfgApp.exe";
				string standarInstallationPath = @"C:\Program Files (x86)\Hilscher\EthernetDeviceConfig";

                bool foundExternalTool = false;  // becomes true if the external tool is found either in the standard installation path or as registry key (this is useful in development phase)
                try
                {
					_log.Info("Launching External Tool from default installation path: " + standarInstallationPath);

					appProgram = System.IO.Path.Combine(standarInstallationPath, externalAppName);
					// Process.Start throws when the file is missing. The inner catch logs it and
					// leaves foundExternalTool false, so the registry is tried next.
					Process.Start(appProgram);
					foundExternalTool = true;

					_log.Info("External Tool Found in default installation path");
				}
				catch(Exception exp)
				{
					// don't show exception: this is a normal situation that can happen in development phase if the external tool is installed in a path different from the standard path
					_log.Error(string.Format("Search External Tool EXCEPTION: {0}", exp));
				}

                if (!foundExternalTool)
                {
					_log.Info("External Tool NOT Found in default installation path, trying from registry ..");

					var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\SharedDlls");
					if (key != null)
					{
						// Takes the first value name ending in the tool's file name and starts it
						// as a path.
						appProgram = key.GetValueNames().Where(x => x.EndsWith(externalAppName)).FirstOrDefault();
						if (!string.IsNullOrEmpty(appProgram))
						{
							foundExternalTool = true;
							Process.Start(appProgram);

							_log.Info("External Tool Found in Registry. Path: " + appProgram);
						}
					}
				}

				// launch Dialog box to select file path
				if (!foundExternalTool)
				{
					LaunchProgramFromDialog("Select External Scan Tool", "Search External Tool EXCEPTION: ");
				}
			}

            catch (Exception exp)
            {
                _log.Error(string.Format("Search External Tool EXCEPTION: {0}. Opening selection window ...", exp));

				// launch Dialog box to select file path
				LaunchProgramFromDialog("Select External Scan Tool", "Search External Tool EXCEPTION: ");
			}
        }

        /// <summary>
        /// After confirmation, sends the boot-mode command over TCP to the selected upgrade client.
        /// Send errors are logged, not shown to the user.
        /// </summary>
        private void btnSendBootCmd_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (dgridTcpConnectionsForUpgrade.SelectedItem != null)
                {
                    if (dgridTcpConnectionsForUpgrade.SelectedItem is ServerSocketComm.TcpDevice clientTcp)
                    {
                        if (CustomMessageBox.Show(string.Format("A Boot Mode command will be sent to the selected device (SN=" + clientTcp.SerialNumber + 
                            "), to start the device Bootloader. Would you like to go on?"), 
                            "Question", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                        {
                            try
                            {
                                string packetToSend = Const.MSG_BOOTMODE_COMMAND;

                                _tcpServer.SendASCIIPacket(packetToSend, clientTcp.EndPoint);

                                _log.Info("Sent Boot Mode Command to device " + clientTcp.SerialNumber);
							}
                            catch(Exception exp)
                            {
                                _log.Error("Error while sending Boot Mode Command to device " + clientTcp.SerialNumber + ": " + exp.Message);
							}
                        }
                    }

                    else
                    {
                        CustomMessageBox.Show("No client TCP available for the selected device", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }

                else
                {
                    CustomMessageBox.Show("Please select a device", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }

            catch (Exception exp)
            {
                TraceMethodException(MethodBase.GetCurrentMethod().ToString(), exp);
            }
        }
    }
}
