/*
 * Result row as a DataObject that Newtonsoft serializes in full, since no property carries
 * JsonIgnore; each property maps by FieldAttribute to its upper-case column.
 */
using System;
using FenriRio.DataAccess;
using Newtonsoft.Json;

namespace WebService.DbManagement.SelectResults
{
    /// <summary>
    /// With the default opt-out member serialization of JsonObject, every public property is
    /// written to JSON.
    /// </summary>
    [JsonObject]
    public class SelDispositivo : DataObject
    {
        [FieldAttribute("MATRICOLA_DISPOSITIVO")]
        public String matricola_dispositivo { get; set; }
        [FieldAttribute("NOME")]
        public String nome { get; set; }
        [FieldAttribute("TIPO_DISPOSITIVO")]
        public String tipo_dispositivo { get; set; }
        /// <summary>
        /// Int64, the same type as SelMacchina.id.
        /// </summary>
        [FieldAttribute("ID_MACCHINA")]
        public Int64 id_macchina { get; set; }
        [FieldAttribute("PROGRESSIVO")]
        public Int32 progressivo { get; set; }
        /// <summary>
        /// Each DateTime in this class is nullable, so a row may lack any of them.
        /// </summary>
        [FieldAttribute("TS_PRIMA_CONNESSIONE")]
        public DateTime? ts_prima_connessione { get; set; }
        [FieldAttribute("TS_ULTIMO_AGGIORNAMENTO")]
        public DateTime? ts_ultimo_aggiornamento { get; set; }
        /// <summary>
        /// Nullable Int32, unlike the three flag columns at the end, which cannot be null.
        /// </summary>
        [FieldAttribute("STATO_DIAGNOSTICO")]
        public Int32? stato_diagnostico { get; set; }
        [FieldAttribute("MACROSTATO")]
        public Int32? macrostato { get; set; }
        [FieldAttribute("STATO_OPERATIVO")]
        public String stato_operativo { get; set; }
        [FieldAttribute("TS_INVIO_STATO")]
        public DateTime? ts_invio_stato { get; set; }
        [FieldAttribute("TS_RICEZIONE_STATO")]
        public DateTime? ts_ricezione_stato { get; set; }
        [FieldAttribute("FLAG_DISCONNESSO")]
        public Int32 flag_disconnesso { get; set; }
        [FieldAttribute("FLAG_DISABILITATO")]
        public Int32 flag_disabilitato { get; set; }
        [FieldAttribute("FLAG_DISMESSO")]
        public Int32 flag_dismesso { get; set; }
    }
}
