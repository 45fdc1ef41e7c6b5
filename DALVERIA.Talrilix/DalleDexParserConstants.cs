/*
 * Holds fixed field widths and length limits as enum values, and each size is read by casting a
 * member to int.
 */
using Newtonsoft.Json;

namespace DALVERIA.Talrilix
{
    #region Enums
    public enum DalleDexParserConstants
    {
        LEN_DEV_TYPE = 4,
        LEN_DEV_ID = 17,
        MAX_BODY_LEN = 1440,
        /// <summary>
        /// Several members share a value, such as 3 here, so converting a number back to its name
        /// can return any of those members.
        /// </summary>
        MAX_VAR_ID_LEN = 3,
        MAX_VAR_VALUE_LEN = 40,
        MAX_ALRM_LEN = 16,
        MAX_CMD_ID_LEN = 3,
        MAX_CMD_PROG_LEN = 4,
        MAX_PAR_CMD_LEN = 10,
        MAX_CMD_PARAMETERS = 5,
        BODY_LEN_FIELD_LEN = 4,
        NUM_CON_SLAVES_FIELD_LEN = 3,
        SLAVE_TYPE_FIELD_LEN = 3,
        DEVICE_DIAG_STATUS_FIELD_LEN = 2,
        SLAVE_ID_FIELD_LEN = 3,
        SLAVE_OP_MACROSTATUS_FIELD_LEN = 1,
        SLAVE_OP_STATUS_FIELD_LEN = 1,
        MAX_BODY_LENGTH = 300
    }
    #endregion

}
