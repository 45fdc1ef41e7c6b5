/*
 * Groups fixed command strings, the response strings matched against them and a reply timeout; it
 * holds only constants, so callers must send and compare these exact texts.
 */
namespace CyleLin.Drvi
{
    public class DrviConstants
    {
        //CMD_UNLOCK_TEST_MODE
        public const string CMD_UNLOCK_TEST_CMD = "$TULANT!22#";
        public const string CMD_UNLOCK_TEST_CMD_RESP = "$TUL;";

        //CMD_SET_STOP_DRIVE
        public const string CMD_SET_STOP_DRIVE = "$TDS1#";

        //CMD_GET_CMD_DRIVE_STATUS
        public const string CMD_GET_DRIVE_STATUS = "$TDS#";
        //CMD_SET_STOP_DRIVE_RESP
        public const string RESP_STOP_DRIVE_CMD_ACCEPTED = "$TDS;0";
        /// <summary>
        /// Both replies share one prefix and differ only in the final character, so a check must
        /// compare the whole string, not just its start.
        /// </summary>
        public const string RESP_STOP_DRIVE_STATUS_STOPPED = "$TDS;1";

        //CMD_SET_MANUAL_MODE
        public const string CMD_SET_MANUAL_MODE = "$TDM1#";
        public const string CMD_SET_MANUAL_MODE_RESP = "$TDM;1#";

        public const int CMD_WAIT_RESP_TIMEOUT = 10000;    //10 secondi
    }
}
