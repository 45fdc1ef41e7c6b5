/*
 * A WPF dialog for editing an IPv4 address for Dalveria, a Uvix URI, and an MQTT broker IPv4
 * address and port. The constructor takes the current values, splits each address into four octet
 * strings, and makes the window its own DataContext so the XAML bindings resolve against these
 * properties. OK rebuilds both dotted addresses from the part properties and checks them in order,
 * closing with bNewSettingsOK set to true only when every check passes. The test button runs the
 * same MQTT checks, then asks the PacketsRouterMqtt singleton to test-publish and shows the
 * outcome on an LED.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Net;
using System.Net.Sockets;

namespace CyleLin
{
    /// <summary>
    /// Interaction logic for GeneralSettingsWindow.xaml
    /// </summary>
    public partial class GeneralSettingsWindow : Window
    {

        /// <summary>
        /// Full dotted address; OK overwrites it with the four part properties joined by dots.
        /// </summary>
        public string DalveriaAddressSetting { get; set; }
        /// <summary>
        /// Filled only by SetNetworkFields, and only when the incoming address is a valid IPv4
        /// address that splits into the expected number of parts; otherwise it stays null.
        /// </summary>
        public string DalveriaAddressSettingPart1 { get; set; }
        public string DalveriaAddressSettingPart2 { get; set; }
        public string DalveriaAddressSettingPart3 { get; set; }
        public string DalveriaAddressSettingPart4 { get; set; }
        public string UvixUriSetting { get; set; }
        /// <summary>
        /// Stays false until OK passes every check, so Cancel, the close image and any failed check
        /// all leave it false.
        /// </summary>
        public bool bNewSettingsOK { get; set; }
        public string MqttAddressSetting { get; set; }
        public string MqttAddressSettingPart1 { get; set; }
        public string MqttAddressSettingPart2 { get; set; }
        public string MqttAddressSettingPart3 { get; set; }
        public string MqttAddressSettingPart4 { get; set; }
        /// <summary>
        /// Kept as text so an invalid entry can be caught by int.TryParse in OK and in the test
        /// handler.
        /// </summary>
        public string MqttPortSetting { get; set; }
        public GeneralSettingsWindow(string dalveriaAddress,string uvixUri,  string mqttAddress, int mqttPort)
        {
            InitializeComponent();
            DataContext = this;
            DalveriaAddressSetting = dalveriaAddress;
            UvixUriSetting = uvixUri;
            MqttAddressSetting = mqttAddress;
            MqttPortSetting = mqttPort.ToString();
            // Must run after the full addresses are assigned, because it splits those strings into
            // the part properties.
            SetNetworkFields();
            bNewSettingsOK = false;
            // Each octet box passes focus forward once it is full; the two address groups form
            // separate chains.
            tBoxDalveriaAddress1.TextChanged += new System.Windows.Controls.TextChangedEventHandler(SelectNextField);
            tBoxDalveriaAddress2.TextChanged += new System.Windows.Controls.TextChangedEventHandler(SelectNextField);
            tBoxDalveriaAddress3.TextChanged += new System.Windows.Controls.TextChangedEventHandler(SelectNextField);
            tBoxDalveriaAddress4.TextChanged += new System.Windows.Controls.TextChangedEventHandler(SelectNextField);
            tBoxBrokerAddress1.TextChanged += new System.Windows.Controls.TextChangedEventHandler(SelectNextField);
            tBoxBrokerAddress2.TextChanged += new System.Windows.Controls.TextChangedEventHandler(SelectNextField);
            tBoxBrokerAddress3.TextChanged += new System.Windows.Controls.TextChangedEventHandler(SelectNextField);
            tBoxBrokerAddress4.TextChanged += new System.Windows.Controls.TextChangedEventHandler(SelectNextField);
            // Gray marks the untested state; the test handler turns it green or red.
            ledTestMqtt.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Gray);
            ledTestMqtt.ToolTip = "TEST MQTT CONNECTION";
            // Once the window is loaded, focus moves to the first focusable element in tab order.
            this.Loaded += (sender, e) =>
            {
                this.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            };
        }

        /// <summary>
        /// When the box that raised TextChanged holds exactly MaxLength characters, focus moves to
        /// the next box in the same group and its text is selected, so typing replaces it. A full
        /// fourth box matches no branch, so focus stays in it.
        /// </summary>
        private void SelectNextField(object sender, EventArgs e)
        {
            if (sender == tBoxDalveriaAddress1 && tBoxDalveriaAddress1.Text.Length == tBoxDalveriaAddress1.MaxLength)
            {
                tBoxDalveriaAddress2.Focus();
                tBoxDalveriaAddress2.SelectAll();
            }
            else if (sender == tBoxDalveriaAddress2 && tBoxDalveriaAddress2.Text.Length == tBoxDalveriaAddress2.MaxLength)
            {
                tBoxDalveriaAddress3.Focus();
                tBoxDalveriaAddress3.SelectAll();
            }
            else if (sender == tBoxDalveriaAddress3 && tBoxDalveriaAddress3.Text.Length == tBoxDalveriaAddress3.MaxLength)
            {
                tBoxDalveriaAddress4.Focus();
                tBoxDalveriaAddress4.SelectAll();
            }
            else if (sender == tBoxBrokerAddress1 && tBoxBrokerAddress1.Text.Length == tBoxBrokerAddress1.MaxLength)
            {
                tBoxBrokerAddress2.Focus();
                tBoxBrokerAddress2.SelectAll();
            }
            else if (sender == tBoxBrokerAddress2 && tBoxBrokerAddress2.Text.Length == tBoxBrokerAddress2.MaxLength)
            {
                tBoxBrokerAddress3.Focus();
                tBoxBrokerAddress3.SelectAll();
            }
            else if (sender == tBoxBrokerAddress3 && tBoxBrokerAddress3.Text.Length == tBoxBrokerAddress3.MaxLength)
            {
                tBoxBrokerAddress4.Focus();
                tBoxBrokerAddress4.SelectAll();
            }
        }

        private void SetNetworkFields()
        {
            // TryParse accepts more than the plain dotted form. For that reason the address is
            // split only after the family check, and only when the split count equals
            // Const.ADDRESS_PARTS_NUM.
            if(IPAddress.TryParse(DalveriaAddressSetting, out IPAddress addressDalveria))
            {
                // IPv6 addresses are skipped, so their parts remain unset.
                if(addressDalveria.AddressFamily == AddressFamily.InterNetwork)
                {
                    string[] ip = DalveriaAddressSetting.Split(Const.ADDRESS_PARTS_SEPARATOR);
                    if (ip.Length == Const.ADDRESS_PARTS_NUM)
                    {
                        DalveriaAddressSettingPart1 = ip[0];
                        DalveriaAddressSettingPart2 = ip[1];
                        DalveriaAddressSettingPart3 = ip[2];
                        DalveriaAddressSettingPart4 = ip[3];
                    }
                }
            }
            if (IPAddress.TryParse(MqttAddressSetting, out IPAddress addressBroker))
            {
                if (addressBroker.AddressFamily == AddressFamily.InterNetwork)
                {
                    string[] ip = MqttAddressSetting.Split(Const.ADDRESS_PARTS_SEPARATOR);
                    if (ip.Length == Const.ADDRESS_PARTS_NUM)
                    {
                        MqttAddressSettingPart1 = ip[0];
                        MqttAddressSettingPart2 = ip[1];
                        MqttAddressSettingPart3 = ip[2];
                        MqttAddressSettingPart4 = ip[3];
                    }
                }
            }
        }

        /// <summary>
        /// Writes the default octets into the text boxes directly rather than into the part
        /// properties.
        /// </summary>
        private void btnSetLocalhost_Click(object sender, RoutedEventArgs e)
        {
            tBoxDalveriaAddress1.Text = Const.DEF_DALVERIA_ADDRESS_PART_1;
            tBoxDalveriaAddress2.Text = Const.DEF_DALVERIA_ADDRESS_PART_2;
            tBoxDalveriaAddress3.Text = Const.DEF_DALVERIA_ADDRESS_PART_3;
            tBoxDalveriaAddress4.Text = Const.DEF_DALVERIA_ADDRESS_PART_4;
        }

        private void btnSetDefaultUri_Click(object sender, RoutedEventArgs e)
        {
            tBoxUvixUri.Text = Const.DEF_UVIX_URI;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // Null parts join as empty strings. With all four unset this gives "...", which
            // TryParse rejects, ending in the Dalveria warning at the bottom.
            DalveriaAddressSetting = DalveriaAddressSettingPart1 +"."+ DalveriaAddressSettingPart2 +"."+ DalveriaAddressSettingPart3 +"."+ DalveriaAddressSettingPart4;
            MqttAddressSetting = MqttAddressSettingPart1 + "." + MqttAddressSettingPart2 + "." + MqttAddressSettingPart3 + "." + MqttAddressSettingPart4;
            // The checks run in a fixed order: Dalveria address, Uvix URI, MQTT address, then MQTT
            // port. The first failure shows a warning and returns, leaving the dialog open.
            if (IPAddress.TryParse(DalveriaAddressSetting, out IPAddress address))
            {
                if (address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    MessageBox.Show(Const.MSGBOX_TEXT_DALVERIA_ADDRESS_FORMAT_NOT_OK, Const.MSGBOX_CAPTION_WARNING, MessageBoxButton.OK, MessageBoxImage.Warning); 
                    return;
                }
                else
                {
                    bool uvixUriOk = Uri.TryCreate(UvixUriSetting, UriKind.Absolute, out Uri uriResult)
                    && (uriResult.Scheme == Uri.UriSchemeHttp || uriResult.Scheme == Uri.UriSchemeHttps);
                    if(!uvixUriOk)
                    {
                        MessageBox.Show(Const.MSGBOX_TEXT_UVIX_URI_WRONG_FORMAT, Const.MSGBOX_CAPTION_WARNING, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // The port is parsed only to check its format, and any 32-bit integer passes.
                    // The setting itself stays a string.
                    int mqttPort = 0;
                    if (IPAddress.TryParse(MqttAddressSetting, out IPAddress mqttaddress))
                    {
                        if (mqttaddress.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                        {
                            MessageBox.Show(Const.MSGBOX_TEXT_MQTT_ADDRESS_FORMAT_NOT_OK, Const.MSGBOX_CAPTION_WARNING, MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }
                        if(int.TryParse(MqttPortSetting, out mqttPort))
                        {
                            // The flag is set before Close, so it is already true when the window
                            // has closed.
                            bNewSettingsOK = true;
                            this.Close();
                        }
                        else
                        {
                            MessageBox.Show(Const.MSGBOX_TEXT_MQTT_PORT_FORMAT_NOT_OK, Const.MSGBOX_CAPTION_WARNING, MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }
                    }
                    else
                    {
                        MessageBox.Show(Const.MSGBOX_TEXT_MQTT_ADDRESS_FORMAT_NOT_OK, Const.MSGBOX_CAPTION_WARNING, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                }
            }
            else
            {
                MessageBox.Show(Const.MSGBOX_TEXT_DALVERIA_ADDRESS_FORMAT_NOT_OK, Const.MSGBOX_CAPTION_WARNING, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Closes without changing bNewSettingsOK, which stays false.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// The button is disabled while the test runs, which prevents a second test from starting
        /// before the first finishes. It is re-enabled after whichever validation branch completes.
        /// </summary>
        private async void BtnTestMqtt_Click(object sender, RoutedEventArgs e)
        {
            // Rebuilt the same way as in OK, so the test uses the octets currently entered.
            MqttAddressSetting = MqttAddressSettingPart1 + "." + MqttAddressSettingPart2 + "." + MqttAddressSettingPart3 + "." + MqttAddressSettingPart4;
            btnTestMqtt.IsEnabled = false;
            ledTestMqtt.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Gray);
            ledTestMqtt.ToolTip = "TESTING..";
            // On any validation failure only a warning is shown, and the LED keeps the gray fill
            // and the "TESTING.." tooltip.
            if (IPAddress.TryParse(MqttAddressSetting, out IPAddress mqttaddress))
            {
                if (mqttaddress.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    MessageBox.Show(Const.MSGBOX_TEXT_MQTT_ADDRESS_FORMAT_NOT_OK, Const.MSGBOX_CAPTION_WARNING, MessageBoxButton.OK, MessageBoxImage.Warning);
                    
                }
                else
                {
                    int mqttPort = 0;
                    if (int.TryParse(MqttPortSetting, out mqttPort))
                    {
                        // The handler awaits the test publish against the entered address and
                        // port; true gives a green LED, false a red one.
                        if (await CalraLio.PacketsRouterMqtt.GetInstance().TestPublish(MqttAddressSetting, mqttPort))
                        {
                            ledTestMqtt.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Green);
                            ledTestMqtt.ToolTip = "TEST OK";

                        }
                        else
                        {
                            ledTestMqtt.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
                            ledTestMqtt.ToolTip = "TEST NOT OK";
                        }
                    }
                    else
                    {
                        MessageBox.Show(Const.MSGBOX_TEXT_MQTT_PORT_FORMAT_NOT_OK, Const.MSGBOX_CAPTION_WARNING, MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
            else
            {
                MessageBox.Show(Const.MSGBOX_TEXT_MQTT_ADDRESS_FORMAT_NOT_OK, Const.MSGBOX_CAPTION_WARNING, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            btnTestMqtt.IsEnabled = true;
        }

        /// <summary>
        /// Lets the window be dragged from anywhere on it. DragMove throws when the left button is
        /// no longer pressed, and the empty catch absorbs that.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                base.OnMouseLeftButtonDown(e);
                this.DragMove();
            }
            catch { }
        }
        private void imgClose_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Hover highlight for the close image; MouseLeave restores the white border and clears the
        /// background.
        /// </summary>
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
    }
}
