/*
 * Reads a device's current configuration and checks a submitted configuration against it, turning
 * the setup parameters of whatever matches into NorleVia packets. LeggiSlavesInfoTipo reads type,
 * subtype and firmware for the device row (slave MASTER_SLAVE_ID) and each slave.
 * LeggiConfigurazione then adds the stored parameters and the string-represented variables.
 * ConfrontaCompatibilita compares the two configurations, and AggiungiPacchetto builds one packet
 * per compatible target. Every database read opens and disconnects its own connection, and the
 * only shared state is the logger. Each public method logs any exception and returns null, so a
 * caller cannot tell "not found" from a failure.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DALVERIA.Talrilix;
using FenriRio.Core;
using FenriRio.Core.Logging;
using FenriRio.DataAccess;
using WebService.DbManagement;
using WebService.DbManagement.SelectResults;
using WebService.Models.WebClient.CheckCompatibilitaConfigurazione;
using WebService.Models.WebClient.ConfigurazioneManage;
using WebService.Models.WebClient.GetParametriDaInviareSlavesCompatibili;
using WebService.Models.WebClient.GetSlavesCompatibili;

namespace WebService.Utilities
{
    /// <summary>
    /// Gestione delle configurazioni: lettura della configurazione di un dispositivo, controllo di compatibilità
    /// di una configurazione con un dispositivo e pacchetti NorleVia dei parametri di setup da inviare.
    /// Il dispositivo è trattato come slave MASTER_SLAVE_ID (0).
    /// </summary>
    public static class UtilsConfigurations
    {
        /// <summary>
        /// Stored query names passed to the DbManager select methods; the first three take the
        /// device serial as param_matricola_dispositivo, while the registry query runs with no
        /// parameter.
        /// </summary>
        public const string QUERY_SEL_SLAVES_INFO_TIPO = "SelSlaveInfoTipo";
        public const string QUERY_SEL_PARAMETRI_SETUP = "SelRtParametriSetupByDisp";
        public const string QUERY_SEL_VARIABILI = "SelRtVariabiliByDisp";
        public const string QUERY_SEL_ANAG_VARIABILI = "SelAnagVariabili";

        private static NLogLogger _logger = new NLogLogger("UtilsConfigurationsLogger");

        /// <summary>
        /// ConfrontaCompatibilita tests type, subtype, firmware and then variables, returning the
        /// first mismatch; SLAVE_NOT_FOUND is set only by
        /// CheckCompatibilitaConfigurazioneDispositivo, when a configured slave id is absent from
        /// the current configuration.
        /// </summary>
        public enum COMPATIBILITY_RESULT
        {
            COMPATIBLE,
            SLAVE_NOT_FOUND,
            DIFFERENT_TYPE,
            DIFFERENT_SUBTYPE,
            DIFFERENT_FIRMWARE,
            DIFFERENT_VARIABLES
        };

        /// <summary>
        /// Configurazione attuale di un dispositivo: compatibilità e parametri di setup del dispositivo e dei suoi slaves.
        /// </summary>
        /// <returns>La configurazione, null se il dispositivo non esiste o in caso di errore</returns>
        public static Configurazione GetConfigurazioneByDispositivo(string matricola)
        {
            Configurazione configurazione = null;

            try
            {
                List<SelSlaveInfoTipo> slavesInfo = LeggiSlavesInfoTipo(matricola);
                // slavesInfo is null when the connection fails. The device's own row is required:
                // without it LeggiConfigurazione would leave dispositivo null, and the later
                // attuale.dispositivo access in CheckCompatibilitaConfigurazioneDispositivo would
                // throw.
                if (slavesInfo != null && slavesInfo.Any(s => s.id_slave == Utils.MASTER_SLAVE_ID))
                {
                    configurazione = LeggiConfigurazione(matricola, slavesInfo);
                }
                else
                {
                    _logger.Error($"GetConfigurazioneByDispositivo > Dispositivo {matricola} non trovato");
                }
            }
            catch (Exception e)
            {
                _logger.Error($"GetConfigurazioneByDispositivo > ECCEZIONE: {e}");
                configurazione = null;
            }

            return configurazione;
        }

        /// <summary>
        /// Confronta una configurazione con la configurazione attuale di un dispositivo.
        /// </summary>
        /// <returns>Compatibilità di dispositivo e slaves e pacchetti dei parametri da inviare a quanto compatibile,
        /// null se il dispositivo non esiste o in caso di errore</returns>
        public static CheckCompatibilitaConfigurazioneDispResp CheckCompatibilitaConfigurazioneDispositivo(Configurazione configurazione, string matricola)
        {
            CheckCompatibilitaConfigurazioneDispResp resp = null;

            try
            {
                // Runs its own database reads; a null here covers both an unknown device and a
                // read error.
                Configurazione attuale = GetConfigurazioneByDispositivo(matricola);
                if (configurazione != null && attuale != null)
                {
                    // Computed once so every packet of this response carries the same timestamp.
                    int timeStamp = (int)DateTimeUtils.DateTimeToTimeStamp(DateTime.Now);

                    resp = new CheckCompatibilitaConfigurazioneDispResp();
                    resp.compatibilita_slaves = new List<CompatibilitaSlave>();
                    resp.parametri_da_inviare = new List<NorleVia>();

                    // A configuration without dispositivo yields null here, which
                    // ConfrontaCompatibilita reports as DIFFERENT_TYPE; attuale.dispositivo is
                    // non-null because GetConfigurazioneByDispositivo required the master row.
                    resp.compatibilita_dispositivo = ConfrontaCompatibilita(configurazione.dispositivo?.compatibilita, attuale.dispositivo.compatibilita);
                    if (resp.compatibilita_dispositivo == COMPATIBILITY_RESULT.COMPATIBLE)
                    {
                        // Parameters go only to compatible targets, and AggiungiPacchetto adds
                        // nothing for an empty list, so parametri_da_inviare may hold fewer
                        // packets than there are compatible entries.
                        AggiungiPacchetto(resp.parametri_da_inviare, matricola, Utils.MASTER_SLAVE_ID, configurazione.dispositivo.parametri, timeStamp);
                    }

                    // Only slaves named in the submitted configuration are checked; slaves the
                    // device has but the configuration omits are not reported.
                    if (configurazione.slaves != null)
                    {
                        foreach (ConfigSlave slaveConf in configurazione.slaves)
                        {
                            COMPATIBILITY_RESULT risultato = COMPATIBILITY_RESULT.SLAVE_NOT_FOUND;
                            // attuale.slaves is always a list, never null, since
                            // LeggiConfigurazione creates it; with duplicate ids the first match
                            // wins.
                            ConfigSlave slaveDisp = attuale.slaves.FirstOrDefault(s => s.slave_id == slaveConf.slave_id);
                            if (slaveDisp != null)
                            {
                                risultato = ConfrontaCompatibilita(slaveConf.compatibilita, slaveDisp.compatibilita);
                            }
                            // One result per configured slave, in configuration order, duplicates
                            // included.
                            resp.compatibilita_slaves.Add(new CompatibilitaSlave(slaveConf.slave_id, risultato));

                            if (risultato == COMPATIBILITY_RESULT.COMPATIBLE)
                            {
                                AggiungiPacchetto(resp.parametri_da_inviare, matricola, slaveConf.slave_id, slaveConf.parametri, timeStamp);
                            }
                        }
                    }

                    _logger.Trace($"CheckCompatibilitaConfigurazioneDispositivo > Dispositivo {matricola}: compatibilità {resp.compatibilita_dispositivo}, pacchetti da inviare {resp.parametri_da_inviare.Count}");
                }
                else
                {
                    _logger.Error($"CheckCompatibilitaConfigurazioneDispositivo > Configurazione assente o dispositivo {matricola} non trovato");
                }
            }
            catch (Exception e)
            {
                _logger.Error($"CheckCompatibilitaConfigurazioneDispositivo > ECCEZIONE: {e}");
                resp = null;
            }

            return resp;
        }

        /// <summary>
        /// Slaves del dispositivo dello stesso tipo, sottotipo e firmware dello slave indicato.
        /// </summary>
        /// <returns>Gli slaves compatibili, null se dispositivo o slave non esistono o in caso di errore</returns>
        public static GetSlavesCompatibiliResp GetSlavesCompatibili(string matricola, int slave_id)
        {
            GetSlavesCompatibiliResp resp = null;

            try
            {
                List<SelSlaveInfoTipo> slavesInfo = LeggiSlavesInfoTipo(matricola);
                // CercaSlave never returns the device row, so asking for slave_id equal to
                // MASTER_SLAVE_ID, or a failed read (null list), ends in the not-found branch.
                SelSlaveInfoTipo riferimento = CercaSlave(slavesInfo, slave_id);
                if (riferimento != null)
                {
                    resp = new GetSlavesCompatibiliResp();
                    // May be an empty list when no other slave shares the reference's type,
                    // subtype and firmware.
                    resp.slaves_compatibili = SlavesCompatibili(slavesInfo, riferimento);
                }
                else
                {
                    _logger.Error($"GetSlavesCompatibili > Slave {slave_id} del dispositivo {matricola} non trovato");
                }
            }
            catch (Exception e)
            {
                _logger.Error($"GetSlavesCompatibili > ECCEZIONE: {e}");
                resp = null;
            }

            return resp;
        }

        /// <summary>
        /// Pacchetti che copiano i parametri di setup dello slave indicato sugli slaves compatibili dello stesso dispositivo.
        /// </summary>
        /// <returns>Pacchetti e slaves compatibili, null se dispositivo o slave non esistono o in caso di errore</returns>
        public static GetParametriDaInviareSlavesCompatibiliResp GetParametriDaInviareSlavesCompatibili(string matricola, int slave_id)
        {
            GetParametriDaInviareSlavesCompatibiliResp resp = null;

            try
            {
                List<SelSlaveInfoTipo> slavesInfo = LeggiSlavesInfoTipo(matricola);
                SelSlaveInfoTipo riferimento = CercaSlave(slavesInfo, slave_id);
                // The configuration is read only once the reference slave is known to exist; a
                // null from either step falls into the else branch.
                Configurazione attuale = riferimento != null ? LeggiConfigurazione(matricola, slavesInfo) : null;
                if (attuale != null)
                {
                    int timeStamp = (int)DateTimeUtils.DateTimeToTimeStamp(DateTime.Now);
                    // Cannot fail: riferimento is a non-master row of slavesInfo, and
                    // LeggiConfigurazione adds a ConfigSlave for each such row.
                    ConfigSlave sorgente = attuale.slaves.First(s => s.slave_id == slave_id);

                    resp = new GetParametriDaInviareSlavesCompatibiliResp();
                    resp.informazioni_slaves = SlavesCompatibili(slavesInfo, riferimento);
                    resp.parametri_da_inviare = new List<NorleVia>();
                    foreach (SlaveInfoTipo slave in resp.informazioni_slaves)
                    {
                        // Each target gets the source's parameters under its own slave id; if the
                        // source has no stored parameters, no packets are added although
                        // informazioni_slaves still lists the targets.
                        ConfigSlave copia = sorgente.GetCopy();
                        copia.slave_id = slave.id_slave;
                        AggiungiPacchetto(resp.parametri_da_inviare, matricola, copia.slave_id, copia.parametri, timeStamp);
                    }
                }
                else
                {
                    _logger.Error($"GetParametriDaInviareSlavesCompatibili > Slave {slave_id} del dispositivo {matricola} non trovato o errore di lettura");
                }
            }
            catch (Exception e)
            {
                _logger.Error($"GetParametriDaInviareSlavesCompatibili > ECCEZIONE: {e}");
                resp = null;
            }

            return resp;
        }

        // Tipo, sottotipo e firmware del dispositivo (slave 0) e dei suoi slaves; null in caso di errore
        private static List<SelSlaveInfoTipo> LeggiSlavesInfoTipo(string matricola)
        {
            List<SelSlaveInfoTipo> slavesInfo = null;
            DbManagerStatoImpianto db = new DbManagerStatoImpianto();

            try
            {
                // A failed connection leaves the result null; a throwing query propagates to the
                // public caller's catch after the finally block disconnects.
                if (db.Connect())
                {
                    Parameter[] pars = { new Parameter("param_matricola_dispositivo", matricola, ParameterDirection.Input) };
                    // A null query result stays null instead of becoming an empty list.
                    slavesInfo = db.SelSlaveInfoTipoQuery(QUERY_SEL_SLAVES_INFO_TIPO, pars)?.ToList();
                }
                else
                {
                    _logger.Error("LeggiSlavesInfoTipo > Connessione a DB fallita");
                }
            }
            finally
            {
                db.Disconnect();
            }

            return slavesInfo;
        }

        // Configurazione attuale: parametri di setup ricevuti (VALORE_PARAMETRO) e variabili di compatibilità,
        // cioè le variabili ricevute rappresentate come stringa in anagrafica; null in caso di errore
        private static Configurazione LeggiConfigurazione(string matricola, List<SelSlaveInfoTipo> slavesInfo)
        {
            List<SelRtParametroSetup> parametri = null;
            List<SelRtVariabile> variabili = null;
            List<SelAnagVariabile> anagVariabili = null;

            // Parameters and variables come from the plant-state database, while the variable
            // registry comes from the setup database on a second connection.
            DbManagerStatoImpianto db = new DbManagerStatoImpianto();
            try
            {
                if (db.Connect())
                {
                    Parameter[] pars = { new Parameter("param_matricola_dispositivo", matricola, ParameterDirection.Input) };
                    parametri = db.SelRtParametriSetupQuery(QUERY_SEL_PARAMETRI_SETUP, pars)?.ToList();
                    variabili = db.SelRtVariabiliQuery(QUERY_SEL_VARIABILI, pars)?.ToList();
                }
            }
            finally
            {
                db.Disconnect();
            }

            DbManagerSetup dbSetup = new DbManagerSetup();
            try
            {
                if (dbSetup.Connect())
                {
                    anagVariabili = dbSetup.SelAnagVariabiliQuery(QUERY_SEL_ANAG_VARIABILI)?.ToList();
                }
            }
            finally
            {
                dbSetup.Disconnect();
            }

            // Failed connections are not logged above, so a null from any of the three reads is
            // reported only here.
            if (parametri == null || variabili == null || anagVariabili == null)
            {
                _logger.Error($"LeggiConfigurazione > Errore in lettura parametri, variabili o anagrafica variabili (dispositivo {matricola})");
                return null;
            }

            Configurazione configurazione = new Configurazione();
            configurazione.ts_creazione = DateTime.Now;
            configurazione.slaves = new List<ConfigSlave>();
            // One entry per slavesInfo row: the master row becomes dispositivo and every other row
            // becomes a ConfigSlave; without a master row dispositivo stays null, which the public
            // callers check for beforehand.
            foreach (SelSlaveInfoTipo info in slavesInfo)
            {
                Compatibilita compatibilita = new Compatibilita();
                compatibilita.tipo = info.tipo_slave;
                compatibilita.sottotipo = info.sottotipo_slave;
                compatibilita.firmware = info.firmware;
                // A variable is kept only if the registry has a row for this slave's type with the
                // same variable id and representation VAR_ID_RAPPRESENTAZIONE_STRING. Example: a
                // type 3 slave reports variables 10 and 12, and the registry marks only 12 as
                // string for type 3, so variabili is [12]. The list is sorted by id.
                compatibilita.variabili = variabili
                    .Where(v => v.id_slave == info.id_slave && anagVariabili.Any(a => a.id_tipo_dispositivo_o_slave == info.tipo_slave &&
                                a.id_variabile == v.id_variabile && a.id_rappresentazione == Utils.VAR_ID_RAPPRESENTAZIONE_STRING))
                    .OrderBy(v => v.id_variabile)
                    .Select(v => new ValueIdPair(v.id_variabile, v.valore_variabile))
                    .ToList();

                // Parameters with a null value are dropped, and the rest are sorted by id, so an
                // empty list means no packet for this target.
                List<ValueIdPair> parametriSlave = parametri
                    .Where(p => p.id_slave == info.id_slave && p.valore_parametro != null)
                    .OrderBy(p => p.id_parametro)
                    .Select(p => new ValueIdPair(p.id_parametro, p.valore_parametro))
                    .ToList();

                if (info.id_slave == Utils.MASTER_SLAVE_ID)
                {
                    configurazione.dispositivo = new ConfigDispositivo();
                    configurazione.dispositivo.compatibilita = compatibilita;
                    configurazione.dispositivo.parametri = parametriSlave;
                }
                else
                {
                    ConfigSlave slave = new ConfigSlave();
                    slave.slave_id = info.id_slave;
                    slave.compatibilita = compatibilita;
                    slave.parametri = parametriSlave;
                    configurazione.slaves.Add(slave);
                }
            }

            return configurazione;
        }

        // Slave (escluso il dispositivo stesso) per id, null se non trovato
        private static SelSlaveInfoTipo CercaSlave(List<SelSlaveInfoTipo> slavesInfo, int slave_id)
        {
            return slavesInfo?.FirstOrDefault(s => s.id_slave == slave_id && s.id_slave != Utils.MASTER_SLAVE_ID);
        }

        // Altri slaves dello stesso tipo, sottotipo e firmware dello slave di riferimento
        private static List<SlaveInfoTipo> SlavesCompatibili(List<SelSlaveInfoTipo> slavesInfo, SelSlaveInfoTipo riferimento)
        {
            // Excludes both the device row and the reference itself. Example: slaves 1, 2 and 3,
            // where 1 and 3 share type, subtype and firmware; reference 1 gives [3].
            return slavesInfo
                .Where(s => s.id_slave != Utils.MASTER_SLAVE_ID && s.id_slave != riferimento.id_slave &&
                            s.tipo_slave == riferimento.tipo_slave && s.sottotipo_slave == riferimento.sottotipo_slave &&
                            s.firmware == riferimento.firmware)
                .Select(s => new SlaveInfoTipo { id_slave = s.id_slave, tipo_slave = s.tipo_slave, sottotipo_slave = s.sottotipo_slave, firmware = s.firmware })
                .ToList();
        }

        // Confronto della compatibilità richiesta da una configurazione con quella attuale
        private static COMPATIBILITY_RESULT ConfrontaCompatibilita(Compatibilita richiesta, Compatibilita attuale)
        {
            // A null request counts as a different type; attuale must not be null, as its fields
            // are read without checks.
            if (richiesta == null || richiesta.tipo != attuale.tipo)
                return COMPATIBILITY_RESULT.DIFFERENT_TYPE;
            if (richiesta.sottotipo != attuale.sottotipo)
                return COMPATIBILITY_RESULT.DIFFERENT_SUBTYPE;
            if (richiesta.firmware != attuale.firmware)
                return COMPATIBILITY_RESULT.DIFFERENT_FIRMWARE;
            // A null request list skips the variable check, and an empty one passes. Each
            // requested pair must appear in the current list with the same id and value, while
            // extra current variables are ignored. Example: current {5:"A", 7:"B"} with request
            // {5:"A"} is COMPATIBLE, but request {5:"B"} gives DIFFERENT_VARIABLES.
            if (richiesta.variabili != null &&
                !richiesta.variabili.All(r => attuale.variabili.Any(a => a.id == r.id && a.valore == r.valore)))
                return COMPATIBILITY_RESULT.DIFFERENT_VARIABLES;

            return COMPATIBILITY_RESULT.COMPATIBLE;
        }

        // Pacchetto NorleVia che imposta i parametri su dispositivo/slave (nessun pacchetto senza parametri)
        private static void AggiungiPacchetto(List<NorleVia> pacchetti, string matricola, int slave_id, List<ValueIdPair> parametri, int timeStamp)
        {
            // A null or empty parameter list adds nothing to pacchetti.
            if (parametri != null && parametri.Any())
            {
                NorleVia pacchetto = new NorleVia();
                pacchetto.DeviceIdCode = matricola;
                pacchetto.TimeStamp = timeStamp;
                // Slave id and parameter ids are sent as decimal strings; values pass through
                // unchanged.
                pacchetto.SlaveIdDest = slave_id.ToString();
                pacchetto.Params = parametri.Select(p => new Param { parId = p.id.ToString(), parValue = p.valore }).ToList();
                pacchetti.Add(pacchetto);
            }
        }
    }
}
