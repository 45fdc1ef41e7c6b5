/*
 * Shared constants for the gateway program: the WMI scope and query used to find virtual COM
 * ports, the board message templates (composite-format strings with {n} placeholders), timer
 * periods, configuration key names, message-box texts, defaults, serial-number field widths,
 * firmware-update file settings and four-character board identifiers. Three small enums for
 * gateway state, device selection and text-box colouring sit alongside. All values are
 * compile-time constants, so any change needs a rebuild of every assembly that reads them.
 */
namespace CyleLin
{
    public static class Const
    {
        /// <summary>
        /// WMI namespace in which VIRTUAL_COMS_QUERY runs.
        /// </summary>
        public const string VIRTUAL_COMS_SCOPE = @"root\CIMV2";
        /// <summary>
        /// The LIKE pattern matches any Plug and Play entity whose Name contains "(COM" followed by
        /// a digit, e.g. "USB Serial Device (COM3)"; a name like "COMx" without the parenthesis is
        /// not matched.
        /// </summary>
        public const string VIRTUAL_COMS_QUERY = "SELECT * FROM Win32_PnPEntity WHERE Name LIKE '%(COM[0-9]%'";
        /// <summary>
        /// Vendor token in the VID_xxxx form that appears inside Windows USB device instance IDs,
        /// which are read through the DeviceID field below.
        /// </summary>
        public const string VENDOR_ID_STR = "VID_0483";
        /// <summary>
        /// Property names read from each ManagementObject returned by the query; a rename must
        /// match the WMI class exactly.
        /// </summary>
        public const string MANAG_OBJ_NAME_FIELD = "Name";        //"Name"
        public const string MANAG_OBJ_DEV_ID_FIELD = "DeviceID";        //"DeviceID"
        /// <summary>
        /// "(COM" is the same marker the WMI query matches, so it locates the port name inside a
        /// device Name; the plain "COM" variant has no parenthesis.
        /// </summary>
        public const string STR_TO_SEARCH_FOR_PORT_NAME_FROM_DEV_DESCR = "(COM";
        public const string STR_TO_SEARCH_FOR_PORT_NAME_FROM_OPEN_COM_DESCR = "COM";
        public const string OPEN_COM_DESCR_SEPARATOR = ":";
        public const string TCP_CONN_DESCR_SEPARATOR = "<=>";
        /// <summary>
        /// Frame template: "$I", then three formatted parts, then "#". The body templates below all
        /// start with '|', the MSG_HEADER_BODY_SEPARATOR, so one of them is expected as a later
        /// argument.
        /// </summary>
        public const string MSG_BASE_CMD_TO_SEND = "$I{0}{1}{2}#";
        /// <summary>
        /// Body for writing Wi-Fi settings; string.Format must be given four arguments or it throws
        /// FormatException.
        /// </summary>
        public const string MSG_BASE_BODY_TO_SET_USB_WIFI_PARAM = @"|000;WNS;1;{0};{1};{2};{3}";
        public const string MSG_BODY_TO_GET_USB_WIFI_PARAM = @"|000;WNR;1";
        public const string MSG_BODY_USB_OFF = @"|000;USB;1;0";
        public const string MSG_BODY_USB_ON = @"|000;USB;1;1";
        /// <summary>
        /// Its single placeholder takes MSG_USB_DAC_SOURCE_VALUE_REG_PRESSURE ("0") or
        /// MSG_USB_DAC_SOURCE_VALUE_TARG_PRESSURE ("1").
        /// </summary>
        public const string MSG_BASE_BODY_TO_SET_USB_DAC_SOURCE = @"|000;DSS;1;{0}";
        public const string MSG_BODY_TO_GET_USB_SENSOR_PRESSURE = @"|000;PSR;1";
        public const string MSG_BODY_TO_GET_USB_ADC_OUTPUT = @"|000;AOR;1";
        public const string MSG_USB_DAC_SOURCE_VALUE_REG_PRESSURE = @"0";
        public const string MSG_USB_DAC_SOURCE_VALUE_TARG_PRESSURE = @"1";
        /// <summary>
        /// Unlike the bodies above, these three are complete frames already wrapped in '$' and '#',
        /// so they must not be passed through MSG_BASE_CMD_TO_SEND again.
        /// </summary>
        public const string MSG_NUMBERING_PROCEDURE = @"$I|000;FSE;1#";
        public const string MSG_BOOTMODE_COMMAND = @"$TBT#";
        public const string MSG_RESTART_DEVICE_COMMAND = @"$I001|000;REB;001#";

        /// <summary>
        /// Receive buffer capacity and read timeout in milliseconds.
        /// </summary>
        public const int MAX_DIM_RCV_BUFF = 2048;
        public const int MSECS_RCV_READ_TIMEOUT = 200;

        /// <summary>
        /// Units differ: the first two periods are milliseconds (100 ms refresh, 10000 ms = 10 s
        /// port rescan), the last is seconds.
        /// </summary>
        public const int MSECS_REFRESH_FORM_TIMER = 100;
        public const int MSECS_CHECK_VIRTUAL_PORTS_TIMER = 10000;
        public const int SECS_RCV_USB_TIMER = 30;

        /// <summary>
        /// Key names in the configuration file; renaming one makes values saved under the old key
        /// unreadable.
        /// </summary>
        public const string CONF_PARAM_NAME_DALVERIA_ADDRESS = "Dalveria_Address";
        public const string CONF_PARAM_NAME_DALVERIA_PORT = "Dalveria_Port";
        public const string CONF_PARAM_NAME_UVIX_URI = "Uvix_URI";
        public const string CONF_PARAM_NAME_NUMBERING_DEVTYPES = "Numbering_DevTypes";
        public const string CONF_PARAM_NAME_BROKER_MQTT_ADDRESS = "Mqtt_Address";
        public const string CONF_PARAM_NAME_BROKER_MQTT_PORT = "Mqtt_Port";
        public const string CONF_PARAM_NAME_SHOW_PANEL_SETTABLE_DEVICE_IP = "Show_Panel_Settable_Device_Ip";

        /// <summary>
        /// Separator and "ALL" wildcard for the Numbering_DevTypes setting.
        /// </summary>
        public const char NUMBERING_DEV_TYPES_SEPARATOR = '|';
        public const string NUMBERING_DEV_TYPES_ALL = "ALL";

        /// <summary>
        /// Same character that opens every body template above.
        /// </summary>
        public const char MSG_HEADER_BODY_SEPARATOR = '|';

        public const int MAX_MSG_LISTBOX_SIZE = 100;

        /// <summary>
        /// Seventeen characters, equal to MSG_LEN_DEV_ID, so it fills the identifier field exactly.
        /// </summary>
        public const string MSG_DEFAULT_DEVICE_ID = "00000000000000000";

        /// <summary>
        /// Fixed field widths of a framed message: with a one-character lead, the 17-character id
        /// sits at indexes 1-17, the 4-character body length at 18-21, the separator at 22 and the
        /// body starts at index 23.
        /// </summary>
        public const int MSG_LEN_PRE_DEV_ID_PART = 2;
        public const int MSG_LEN_DEV_ID = 17;       // 2 + 13 + 2
        public const int MSG_LEN_BODY_LENGTH = 4;
        public const int MSG_LEN_HEADER = 23;       //  1 + 17 + 4 + '|'
        public const int MSG_LEN_DEVICE_TYPE = 4;

        /// <summary>
        /// Captions and texts for message boxes; entries ending in _BASE carry a {0} placeholder to
        /// be filled with string.Format.
        /// </summary>
        public const string MSGBOX_CAPTION_QUESTION = "Question";
        public const string MSGBOX_CAPTION_WARNING = "Warning";
        public const string MSGBOX_CAPTION_INFORMATION = "Info";
        public const string MSGBOX_CAPTION_ERROR = "Error";
        public const string MSGBOX_TEXT_NO_SEL_COM = "No Open COM selected";
        public const string MSGBOX_TEXT_MSG_SENT_TO_BOARD = "Msg sent to board unit";
        public const string MSGBOX_TEXT_MSG_FIELD_MANDATORY = "The field must be filled";
        public const string MSGBOX_TEXT_MSG_FIELDS_MANDATORY = "All fields must be filled";
        public const string MSGBOX_TEXT_MSG_SEND_WIFI_CONFIRMATION = "This procedure will overwrite board wifi parameters. Go on anyway?";
        public const string MSGBOX_TEXT_MSG_CLEAR_LISTBOX_CONFIRMATION = "Clear listbox?";
        public const string MSGBOX_TEXT_MSG_COPY_LISTBOX_CONFIRMATION = "Copy all items of listbox to Clipboard?";
        public const string MSGBOX_TEXT_MSG_SEND_DAC_SOURCE_CONFIRMATION = "This procedure will overwrite board Dac Source. Go on anyway?";
        public const string MSGBOX_TEXT_MSG_SEND_NUMBERING_PROCEDURE = "This procedure will send Mapping message to selected board. Go on anyway?";
        public const string MSGBOX_TEXT_MSG_SEND_BOOTMODE_COMMAND = "This procedure will send DFU mode command to selected board. Go on anyway?";
        public const string MSGBOX_TEXT_MSG_WARN_SEND_DFU_MODE_COMMAND = "Error sending DFU mode command";
        public const string MSGBOX_TEXT_MSG_WARN_NO_SEL_FIRMWARE_FILE = "No firmware file selected";
        public const string MSGBOX_TEXT_MSG_WARN_NO_SEL_RUNNING_DEVICE = "No running device selected";
        public const string MSGBOX_TEXT_MSG_WARN_NO_SEL_DFU_DEVICE = "No DFU device selected";
        public const string MSGBOX_TEXT_MSG_WARN_NO_SEL_DEVICE = "No device selected";
        public const string MSGBOX_TEXT_MSG_QSTN_UPDATE_DEVICE_BASE = "Update device using firmware file {0}?";
        public const string MSGBOX_TEXT_MSG_UPDATE_OK = "Firmware update completed successfully";
        public const string MSGBOX_TEXT_MSG_WARN_UPDATE_PROBLEM_BASE = "Firmware update failed. Error: {0}";
        public const string MSGBOX_TEXT_MSG_WARN_DFU_CONNECT_PROBLEM = "Unable to connect to DFU device";
        public const string MSGBOX_TEXT_MSG_CLOSE_APPLICATION_CONFIRMATION =
            "Would you like to close the application ? (pressing \"No\" would keep it running in background)";
        public const string MSGBOX_TEXT_NO_DAC_SOURCE_SEL = "No Dac Source selected, message not sent";
        public const string MSGBOX_TEXT_DALVERIA_ADDRESS_NOT_SET =
            "Dalveria Address not set, go to \"Tools->Settings\" to set it, before starting GatewayUSB";
        public const string MSGBOX_TEXT_DALVERIA_ADDRESS_FORMAT_NOT_OK = "Dalveria Address not in the correct format";
        public const string MSGBOX_TEXT_CONFIG_PARAMETERS_NOT_SAVED = "Unable to save parameters in configuration file";
        public const string MSGBOX_TEXT_UVIX_URI_WRONG_FORMAT = "Wrong format for UVIX URI";
        public const string MSGBOX_TEXT_UVIX_OPENING_EXCEPTION = "Problems opening UVIX";
        public const string MSGBOX_TEXT_MQTT_ADDRESS_FORMAT_NOT_OK = "Mqtt Address Not in the correct format";
        public const string MSGBOX_TEXT_MQTT_PORT_FORMAT_NOT_OK = "Mqtt Port Not in the correct format";
        public const string MSGBOX_TEXT_SELECT_FILE = "Please select a file for update";
        public const string MSGBOX_TEXT_SELECT_FILE_TITLE = "Select firmware file";
        public const string MSGBOX_TEXT_FIRMWARE_UPGRADE_COMPLETE =
            "Firmware update completed successfully. Would you like to restart the device?";
        public const string MSGBOX_TEXT_RESTART_SENT = "Restart sent to the device";
        public const string MSGBOX_TEXT_FIRMWARE_UPGRADE_FAILURE = "Firmware update failed. See logs for details";
        public const string MSGBOX_TEXT_DEVICE_NOT_READY = "Device not ready";
        public const string MSGBOX_TEXT_FIRMWARE_UPGRADE_RUNNING =
            "Firmware update is running, please wait for the end of the operation";

        /// <summary>
        /// Default Wi-Fi host port kept as a string, as it is shown in a text field.
        /// </summary>
        public const string DEF_WIFI_HOST_PORT = "1555";

        /// <summary>
        /// An address is handled as four parts split on '.'; the four defaults form the loopback
        /// address 127.0.0.1.
        /// </summary>
        public const int ADDRESS_PARTS_NUM = 4;
        public const char ADDRESS_PARTS_SEPARATOR = '.';
        public const string DEF_DALVERIA_ADDRESS_PART_1 = "127";
        public const string DEF_DALVERIA_ADDRESS_PART_2 = "0";
        public const string DEF_DALVERIA_ADDRESS_PART_3 = "0";
        public const string DEF_DALVERIA_ADDRESS_PART_4 = "1";

        /// <summary>
        /// Default UVIX endpoint on loopback, port 8080.
        /// </summary>
        public const string DEF_UVIX_URI = "http://127.0.0.1:8080";

        /// <summary>
        /// File-dialog filter in the "description|pattern" form; the '|' inside is the filter
        /// syntax, not the message separator.
        /// </summary>
        public const string DEF_FIRMWARE_FILE_FILTER = "Hex files (*.hex)|*.hex";
        /// <summary>
        /// Pause after a firmware update, in milliseconds (2 s).
        /// </summary>
        public const int MSECS_WAIT_AFTER_FW_UPDATE = 2000;

        public const string DEV_INFO_UNKNOWN = "unknown";
        /// <summary>
        /// Serial number layout: 6-character type, 2-character version and 4-character id, summing
        /// to SER_NUM_TOT_LEN (6 + 2 + 4 = 12); SER_NUM_TYPE_EXPECTED has the 6-character type
        /// width.
        /// </summary>
        public const string SER_NUM_TYPE_EXPECTED = "AA5511";
        public const int SER_NUM_TYPE_LEN = 6;
        public const int SER_NUM_VER_LEN = 2;
        public const int SER_NUM_ID_LEN = 4;
        public const int SER_NUM_TOT_LEN = 12;

        /// <summary>
        /// XML file name and the element and attribute names read from it; they must match the file
        /// on disk.
        /// </summary>
        public const string DEVS_UPGRADE_FILE_XML = "DevsUpgrade.xml";
        public const string DEVS_UPGRADE_FILE_SECTION_DEV_TYPE = "devType";
        public const string DEVS_UPGRADE_FILE_SECTION_DEV_TYPE_TO_SHOW = "devTypeToShow";
        public const string DEVS_UPGRADE_FILE_SECTION_FILE_FILTER = "fileFilter";
        public const string DEVS_UPGRADE_FILE_SECTION_ELEMENTS_KEY = "key";
        public const string DEF_FIRMWARE_MOTORDRIVES_FILE_FILTER = "Bin files (*.bin)|*.bin";
        public const string EXECUTABLE_FILE_FILTER = "Exe files (*.exe)|*.exe";

        /// <summary>
        /// Each board identifier below is a four-character string, matching MSG_LEN_BOARD_ID.
        /// </summary>
        public const int MSG_LEN_BOARD_ID = 4;
        public const string BOARDID_DRVI_FOC_ANTARES = "0168";
        public const string BOARDID_DRVI_FOC_PN = "0239";
        public const string BOARDID_DRVI_FOC_EIP = "0240";
        public const string BOARDID_DRVI_FOC_ECAT = "0241";
        public const string BOARDID_DRVI_FOC_CO = "0208";
        public const string BOARDID_DRVI_FOC_PN_STO = "0242";
        public const string BOARDID_DRVI_FOC_EIP_STO = "0243";
        public const string BOARDID_DRVI_FOC_ECAT_STO = "0244";
        public const string BOARDID_DRVI_FOC_CO_STO = "0245";

        public const string MSGBOX_TEXT_ONE_INSTANCE_APP = "An instance of program GatewayUSB is already running";
        public const string MSGBOX_TEXT_OPEN_DEVICE_FW_WINDOW = "No Open Com detected, do you want to open the Device fw update window anyway?";
        public const string BOARDID_FLOWMETER = "0271";


        public const string BOOT_LOADER_ACTIVATION_REQUEST_VAR_ID = "999";

        /// <summary>
        /// Status texts shown while a mapping request is waiting or accepted.
        /// </summary>
        public const string MSG_REQUIRE_MAPPING_WAITING = "Wait..";
        public const string MSG_REQUIRE_MAPPING_DONE = "";
        public const string MSG_REQUIRE_MAPPING_ACCEPTED = "Pending";


        /// <summary>
        /// Whether the gateway is currently running or stopped.
        /// </summary>
        public enum GatewayStatus
        {
            RUNNING, STOPPED
        }

    }

    /// <summary>
    /// Which kind of device is selected: none, a running board, or a device in DFU mode.
    /// </summary>
    enum SelDeviceStatus
    {
        SEL_NONE,
        SEL_RUNNING,
        SEL_DFU
    }

    /// <summary>
    /// Text-box background states; the default is pinned to 0 so a zero-initialised value means the
    /// default colour.
    /// </summary>
    enum TBoxBackground
    {
        TBOX_BG_DEF = 0,
        TBOX_BG_OK,
        TBOX_BG_ERR
    }
}
