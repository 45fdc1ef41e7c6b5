/*
 * Result row that maps the MATRICOLA_DISPOSITIVO and VALORE_PARAMETRO columns onto two string
 * properties through Field attributes.
 */
using FenriRio.DataAccess;

namespace WebService.DbManagement.SelectResults
{
    public class SelMatricoleTimeout:DataObject
    {
        [Field("MATRICOLA_DISPOSITIVO")]
        public string Matricola { get; set; }

        [Field("VALORE_PARAMETRO")]
        public string Timeout { get; set; }
    }
}
