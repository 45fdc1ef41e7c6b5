/*
 * Pulls COM port names out of two forms of device description by ordinal substring search,
 * returning string.Empty when a marker is missing, and checks a board id against a fixed set of
 * DRVI board ids. MainWindow uses one extractor to key its routers and the other to find them
 * again from list box entries.
 */
using System;
using System.Linq;

namespace CyleLin
{
    // MainWindow's logic that needs no window: names of the virtual COM ports and the DRVI boards
    public partial class MainWindow
    {
        private static readonly string[] DrviBoardIds =
        {
            Const.BOARDID_DRVI_FOC_ANTARES, Const.BOARDID_DRVI_FOC_PN, Const.BOARDID_DRVI_FOC_EIP,
            Const.BOARDID_DRVI_FOC_ECAT, Const.BOARDID_DRVI_FOC_CO, Const.BOARDID_DRVI_FOC_PN_STO,
            Const.BOARDID_DRVI_FOC_EIP_STO, Const.BOARDID_DRVI_FOC_ECAT_STO, Const.BOARDID_DRVI_FOC_CO_STO
        };

        // "COM3: STMicroelectronics Virtual COM Port (COM3)" -> "COM3"
        public string ExtractPortNameFromOpenCOMDescr(string openComDescr)
        {
            int start = openComDescr.IndexOf(Const.STR_TO_SEARCH_FOR_PORT_NAME_FROM_OPEN_COM_DESCR, StringComparison.Ordinal);
            int end = start < 0 ? -1 : openComDescr.IndexOf(Const.OPEN_COM_DESCR_SEPARATOR, start, StringComparison.Ordinal);
            // The substring begins at the marker itself, so the marker's text is part of the
            // returned name; a missing marker or a missing separator gives string.Empty.
            return end < 0 ? string.Empty : openComDescr.Substring(start, end - start);
        }

        // "STMicroelectronics Virtual COM Port (COM3)" -> "COM3"
        public string ExtractPortNameFromDevDescr(string devDescr)
        {
            // The +1 moves past the first character of the match; a missing marker gives -1 + 1 =
            // 0, which the next line treats as not found.
            int start = devDescr.IndexOf(Const.STR_TO_SEARCH_FOR_PORT_NAME_FROM_DEV_DESCR, StringComparison.Ordinal) + 1;
            int end = start < 1 ? -1 : devDescr.IndexOf(')', start);
            return end < 0 ? string.Empty : devDescr.Substring(start, end - start);
        }

        public bool IsDrviBoardId(string boardId)
        {
            return DrviBoardIds.Contains(boardId);
        }
    }
}
