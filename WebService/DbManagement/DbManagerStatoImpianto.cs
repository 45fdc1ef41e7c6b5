/*
 * Reads and writes the plant-state database through queries looked up by name on the inherited
 * m_dataAccess, logging through the inherited m_log. Each Sel… method resolves one named query,
 * runs GetData to map rows to a result type, logs a trace on success, and turns any exception into
 * a logged error and a null result. The Dispositivi RT region works as a pair. SelDispositivoRt
 * gathers one device and its related slave, variable, parameter, state and alarm rows into a
 * DispositivoRt. InsDispositivoRt deletes every row stored under that device's matricola and
 * writes the bundle back one row at a time. The insert and delete methods have no try block, so
 * their exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using FenriRio.DataAccess;
using WebService.DbManagement;
using WebService.DbManagement.SelectResults;
using WebService.Models.WebClient;
using WebService.Models.WebClient.ClonaDispositivo;

namespace WebService.DbManagement
{
    /// <summary>
    /// Adds no state of its own: every method relies on m_dataAccess and m_log from DbManagerBase.
    /// The query names passed to QueryByName are lookup keys, not SQL text, so renaming one here
    /// must match the entry the data-access layer resolves.
    /// </summary>
    public class DbManagerStatoImpianto : DbManagerBase
    {
        /// <summary>
        /// Provider key handed to DbManagerBase by the constructor. Because it is a public const,
        /// its value is copied into every assembly that references it, so those assemblies must be
        /// rebuilt if it changes.
        /// </summary>
        public const string PROVIDER = "CAMCENTRAL_STATOIMPIANTO";

        /// <summary>
        /// Nothing in this class assigns m_dataAccess or m_log, so both must be ready once the base
        /// constructor has run with PROVIDER.
        /// </summary>
        public DbManagerStatoImpianto() : base(PROVIDER)
        {
            m_log.Trace("DbManagerStatoImpianto > Costruttore");
        }

        /// <summary>
        ///     Esegue una SELECT su TABELLA SLAVES
        /// </summary>
        /// <returns>Elenco degli elementi da SELECT</returns>
        /// <param name="queryName">Nome della query nel QueryDictionary</param>
        /// <param name="arrayParam">Array dei parametri da inserire nella query (posso essere opzionali!)</param>
        public IEnumerable<SelSlave> SelSlavesQuery(string queryName, Parameter[] arrayParam)
        {
            // Unlike most siblings, this passes arrayParam to GetData exactly as given, including
            // null, with no empty-array substitution. Any exception is logged and the method
            // returns null.
            string methodName = "SelSlavesQuery";
            IEnumerable<SelSlave> elements = null;

            try
            {
                // The sequence is returned without ToList, so the caller receives whatever object
                // GetData produced.
                elements = m_dataAccess.QueryByName(queryName).GetData<SelSlave>(arrayParam);
                m_log.Trace($"{methodName} > Select SLAVES ok");
            }
            catch (Exception e)
            {
                // The exception is swallowed, so null, not an empty sequence, is the only failure
                // signal. Callers must null-check before enumerating.
                m_log.Error($"{methodName} > ECCEZIONE: {e}");
            }

            return elements;
        }

        /// <summary>
        ///     Esegue una SELECT su TABELLA MACCHINE
        /// </summary>
        /// <returns>Elenco degli elementi da SELECT</returns>
        /// <param name="queryName">Nome della query nel QueryDictionary</param>
        /// <param name="arrayParam">Array dei parametri da inserire nella query (posso essere opzionali!)</param>
        public IEnumerable<SelMacchina> SelMacchineQuery(string queryName, Parameter[] arrayParam)
        {
            // Follows the common select pattern: resolve the named query, map rows to SelMacchina,
            // trace on success, and return null after logging any exception.
            string methodName = "SelMacchineQuery";
            IEnumerable<SelMacchina> elements = null;

            try
            {
                // A null arrayParam becomes an empty Parameter array, so GetData always receives
                // an array. Passing null is how a caller runs a query that needs no inputs.
                if (arrayParam != null)
                    elements = m_dataAccess.QueryByName(queryName).GetData<SelMacchina>(arrayParam);
                else
                    elements = m_dataAccess.QueryByName(queryName).GetData<SelMacchina>(new Parameter[0]);
                m_log.Trace($"{methodName} > Select MACCHINE ok");
            }
            catch (Exception e)
            {
                m_log.Error($"{methodName} > ECCEZIONE: {e}");
            }

            // Null here means the query threw. An empty result is whatever GetData returns for
            // zero rows.
            return elements;
        }

        /// <summary>
        ///     Esegue una SELECT su TABELLA DISPOSITIVI
        /// </summary>
        /// <returns>Elenco degli elementi da SELECT</returns>
        /// <param name="queryName">Nome della query nel QueryDictionary</param>
        /// <param name="arrayParam">Array dei parametri da inserire nella query (posso essere opzionali!)</param>
        public IEnumerable<SelDispositivo> SelDispositiviQuery(string queryName, Parameter[] arrayParam)
        {
            // Same pattern as SelMacchineQuery, mapping rows to SelDispositivo. SelDispositivoRt
            // does not use this method; it calls its own named query directly.
            string methodName = "SelDispositiviQuery";
            IEnumerable<SelDispositivo> elements = null;

            try
            {
                // The null-to-empty-array substitution lets callers pass null for parameterless
                // device queries.
                if (arrayParam != null)
                    elements = m_dataAccess.QueryByName(queryName).GetData<SelDispositivo>(arrayParam);
                else
                    elements = m_dataAccess.QueryByName(queryName).GetData<SelDispositivo>(new Parameter[0]);
                m_log.Trace($"{methodName} > Select DISPOSITIVI ok");
            }
            catch (Exception e)
            {
                m_log.Error($"{methodName} > ECCEZIONE: {e}");
            }

            return elements;
        }

        /// <summary>
        ///     Esegue una SELECT su TABELLA DISPOSITIVI
        /// </summary>
        /// <returns>Elenco dei timeout più basso di dispositivi per matricola (check su valore nullo)</returns>
        /// <param name="queryName">Nome della query nel QueryDictionary</param>
        public IEnumerable<SelMatricoleTimeout> SelMatricolaTimeoutDispositivi(string queryName)
        {
            // Maps rows to SelMatricoleTimeout. Any per-matricola grouping or null check happens
            // inside the named query, because this method only runs it and returns the rows.
            string methodName = "SelMatricolaTimeoutDispositivi";
            IEnumerable<SelMatricoleTimeout> elements = null;

            try
            {
                // Uses the parameterless GetData overload, so the named query must need no input
                // parameters.
                elements = m_dataAccess.QueryByName(queryName).GetData<SelMatricoleTimeout>();
                m_log.Trace($"{methodName} > Select DISPOSITIVI ok");
            }
            catch (Exception e)
            {
                m_log.Error($"{methodName} > ECCEZIONE: {e}");
            }

            return elements;
        }

        /// <summary>
        ///     Esegue una SELECT su TABELLA SLAVES
        /// </summary>
        /// <returns>Elenco degli elementi da SELECT</returns>
        /// <param name="queryName">Nome della query nel QueryDictionary</param>
        public IEnumerable<SelSlave> SelSlavesQuery(string queryName)
        {
            // Overload without parameters. A call such as SelSlavesQuery(name, null) binds to the
            // two-argument overload, not this one, because null converts to Parameter[].
            string methodName = "SelSlavesQuery";
            IEnumerable<SelSlave> elements = null;

            try
            {
                // The parameterless GetData call means no placeholders can be filled for this
                // query.
                elements = m_dataAccess.QueryByName(queryName).GetData<SelSlave>();
                m_log.Trace($"{methodName} > Select SLAVES ok");
            }
            catch (Exception e)
            {
                m_log.Error($"{methodName} > ECCEZIONE: {e}");
            }

            return elements;
        }

        /// <summary>
        ///     Esegue una SELECT su TABELLA RT_STATI_OPERATIVI_SLAVES
        /// </summary>
        /// <returns>Elenco degli elementi da SELECT</returns>
        /// <param name="queryName">Nome della query nel QueryDictionary</param>
        public IEnumerable<SelStatoOperativoSlave> SelStatiOperativiSlavesQuery(string queryName, Parameter[] arrayParam)
        {
            // Maps rows to SelStatoOperativoSlave. A null arrayParam is accepted and becomes an
            // empty array.
            string methodName = "SelStatiOperativiSlavesQuery";
            IEnumerable<SelStatoOperativoSlave> elements = null;

            try
            {
                // With a null array the named query runs with zero parameters. With an array, its
                // parameter names must match the query's placeholders.
                if (arrayParam != null)
                    elements = m_dataAccess.QueryByName(queryName).GetData<SelStatoOperativoSlave>(arrayParam);
                else
                    elements = m_dataAccess.QueryByName(queryName).GetData<SelStatoOperativoSlave>(new Parameter[0]);
                m_log.Trace($"{methodName} > Select STATI OPERATIVI SLAVES ok");
            }
            catch (Exception e)
            {
                m_log.Error($"{methodName} > ECCEZIONE: {e}");
            }

            return elements;
        }

        /// <summary>
        ///     Esegue una SELECT su TABELLA RT_VARIABILI
        /// </summary>
        /// <returns>Elenco degli elementi da SELECT</returns>
        /// <param name="queryName">Nome della query nel QueryDictionary</param>
        public IEnumerable<SelRtVariabile> SelRtVariabiliQuery(string queryName, Parameter[] arrayParam)
        {
            // Maps rows to SelRtVariabile with the same null-array handling and null-on-exception
            // result as the other selects.
            string methodName = "SelRtVariabiliQuery";
            IEnumerable<SelRtVariabile> elements = null;

            try
            {
                if (arrayParam != null)
                    elements = m_dataAccess.QueryByName(queryName).GetData<SelRtVariabile>(arrayParam);
                else
                    elements = m_dataAccess.QueryByName(queryName).GetData<SelRtVariabile>(new Parameter[0]);
                m_log.Trace($"{methodName} > Select VARIABILI RICEVUTE ok");
            }
            catch (Exception e)
            {
                m_log.Error($"{methodName} > ECCEZIONE: {e}");
            }

            return elements;
        }

        /// <summary>
        ///     Esegue una SELECT su TABELLA RT_ALLARMI
        /// </summary>
        /// <returns>Elenco degli elementi da SELECT</returns>
        /// <param name="queryName">Nome della query nel QueryDictionary</param>
        public IEnumerable<SelRtAllarme> SelRtAllarmiQuery(string queryName, Parameter[] arrayParam)
        {
            // Maps rows to SelRtAllarme. A failure is reported only through the error log and a
            // null return.
            string methodName = "SelRtAllarmiQuery";
            IEnumerable<SelRtAllarme> elements = null;

            try
            {
                if (arrayParam != null)
                    elements = m_dataAccess.QueryByName(queryName).GetData<SelRtAllarme>(arrayParam);
                else
                    elements = m_dataAccess.QueryByName(queryName).GetData<SelRtAllarme>(new Parameter[0]);
                m_log.Trace($"{methodName} > Select ALLARMI ATTIVI ok");
            }
            catch (Exception e)
            {
                m_log.Error($"{methodName} > ECCEZIONE: {e}");
            }

            return elements;
        }

        /// <summary>
        ///     Esegue una SELECT su TABELLA UTENTI
        /// </summary>
        /// <returns>Elenco degli elementi da SELECT</returns>
        /// <param name="queryName">Nome della query nel QueryDictionary</param>
        public IEnumerable<SelUtente> SelUtentiQuery(string queryName, Parameter[] arrayParam)
        {
            // Maps rows to SelUtente using the shared pattern: null parameters become an empty
            // array, and exceptions become null.
            string methodName = "SelUtentiQuery";
            IEnumerable<SelUtente> elements = null;

            try
            {
                if (arrayParam != null)
                    elements = m_dataAccess.QueryByName(queryName).GetData<SelUtente>(arrayParam);
                else
                    elements = m_dataAccess.QueryByName(queryName).GetData<SelUtente>(new Parameter[0]);
                m_log.Trace($"{methodName} > Select UTENTI ok");
            }
            catch (Exception e)
            {
                m_log.Error($"{methodName} > ECCEZIONE: {e}");
            }

            return elements;
        }

        /// <summary>
        ///     Esegue una SELECT su TABELLA RT_COMANDI
        /// </summary>
        /// <returns>Elenco degli elementi da SELECT</returns>
        /// <param name="queryName">Nome della query nel QueryDictionary</param>
        public IEnumerable<SelRtComando> SelRtComandiQuery(string queryName, Parameter[] arrayParam)
        {
            // Maps rows to SelRtComando. SelDispositivoRt does not read these rows, although
            // DelDispositivoRt deletes them for a device.
            string methodName = "SelRtComandiQuery";
            IEnumerable<SelRtComando> elements = null;

            try
            {
                if (arrayParam != null)
                    elements = m_dataAccess.QueryByName(queryName).GetData<SelRtComando>(arrayParam);
                else
                    elements = m_dataAccess.QueryByName(queryName).GetData<SelRtComando>(new Parameter[0]);
                m_log.Trace($"{methodName} > Select COMANDI ok");
            }
            catch (Exception e)
            {
                m_log.Error($"{methodName} > ECCEZIONE: {e}");
            }

            return elements;
        }

        /// <summary>
        ///     Esegue una SELECT su TABELLA RT_PARAMETRO_SETUP
        /// </summary>
        /// <returns>Elenco degli elementi da SELECT</returns>
        /// <param name="queryName">Nome della query nel QueryDictionary</param>
        public IEnumerable<SelRtParametroSetup> SelRtParametriSetupQuery(string queryName, Parameter[] arrayParam)
        {
            // Maps rows to SelRtParametroSetup. SelDispositivoRt fetches the same type through its
            // own fixed query key instead of calling this method.
            string methodName = "SelRtParametriSetupQuery";
            IEnumerable<SelRtParametroSetup> elements = null;

            try
            {
                if (arrayParam != null)
                    elements = m_dataAccess.QueryByName(queryName).GetData<SelRtParametroSetup>(arrayParam);
                else
                    elements = m_dataAccess.QueryByName(queryName).GetData<SelRtParametroSetup>(new Parameter[0]);
                m_log.Trace($"{methodName} > Select PARAMETRI SETUP ok");
            }
            catch (Exception e)
            {
                m_log.Error($"{methodName} > ECCEZIONE: {e}");
            }

            return elements;
        }

        /// <summary>
        ///     Esegue una SELECT su TABELLA RT_LOCK_DISPOSITIVI
        /// </summary>
        /// <returns>Elenco degli elementi da SELECT</returns>
        /// <param name="queryName">Nome della query nel QueryDictionary</param>
        public IEnumerable<SelRtLockDispositivo> SelRtLockDispositiviQuery(string queryName, Parameter[] arrayParam)
        {
            // Maps rows to SelRtLockDispositivo. SelDispositivoRt does not copy lock rows, but
            // DelDispositivoRt removes them through DelAllLockDispositivo.
            string methodName = "SelRtLockDispositiviQuery";
            IEnumerable<SelRtLockDispositivo> elements = null;

            try
            {
                if (arrayParam != null)
                    elements =
                        m_dataAccess.QueryByName(queryName).GetData<SelRtLockDispositivo>(arrayParam);
                else
                    elements = m_dataAccess.QueryByName(queryName).GetData<SelRtLockDispositivo>(new Parameter[0]);
                m_log.Trace($"{methodName} > Select LOCK DISPOSITIVI ok");
            }
            catch (Exception e)
            {
                m_log.Error($"{methodName} > ECCEZIONE: {e}");
            }

            return elements;
        }

        /// <summary>
        ///     Esegue una SELECT su TABELLA ASSOC_UTENTI_CATEGORIE_UNITAMISURA
        /// </summary>
        /// <returns>Elenco degli elementi da SELECT</returns>
        /// <param name="queryName">Nome della query nel QueryDictionary</param>
        public IEnumerable<SelAssocUtenteCategoriaUnitaMisura> SelAssocCategorieUnitaMisuraQuery(string queryName,
            Parameter[] arrayParam)
        {
            // Maps rows to SelAssocUtenteCategoriaUnitaMisura. The signature is wrapped over two
            // lines, but the body follows the shared select pattern.
            string methodName = "SelAssocCategorieUnitaMisuraQuery";
            IEnumerable<SelAssocUtenteCategoriaUnitaMisura> elements = null;

            try
            {
                if (arrayParam != null)
                    elements =
                        m_dataAccess.QueryByName(queryName).GetData<SelAssocUtenteCategoriaUnitaMisura>(arrayParam);
                else
                    elements = m_dataAccess.QueryByName(queryName).GetData<SelAssocUtenteCategoriaUnitaMisura>(new Parameter[0]);
                m_log.Trace($"{methodName} > Select CATEGORIE-UNITA' MISURA ok");
            }
            catch (Exception e)
            {
                m_log.Error($"{methodName} > ECCEZIONE: {e}");
            }

            return elements;
        }

        /// <summary>
        ///     Esegue una SELECT su TABELLA CONFIGURAZIONI
        /// </summary>
        /// <returns>Elenco degli elementi da SELECT</returns>
        /// <param name="queryName">Nome della query nel QueryDictionary</param>
        public IEnumerable<SelConfigurazione> SelConfigurazioniQuery(string queryName, Parameter[] arrayParam)
        {
            // Log lines from this method use the prefix assigned below rather than the method's
            // own name, so search the logs for that string.
            string methodName = "SelConfigurazioneQuery";
            IEnumerable<SelConfigurazione> elements = null;

            try
            {
                // Null arrayParam is replaced by an empty array before GetData is called.
                if (arrayParam != null)
                    elements = m_dataAccess.QueryByName(queryName).GetData<SelConfigurazione>(arrayParam);
                else
                    elements = m_dataAccess.QueryByName(queryName).GetData<SelConfigurazione>(new Parameter[0]);
                m_log.Trace($"{methodName} > Select CONFIGURAZIONI ok");
            }
            catch (Exception e)
            {
                m_log.Error($"{methodName} > ECCEZIONE: {e}");
            }

            return elements;
        }

        /// <summary>
        ///     Esegue una SELECT su TABELLA SLAVES_INFO E SLAVES_TIPO_DISPOSITIVO
        /// </summary>
        /// <returns>Elenco degli elementi da SELECT</returns>
        /// <param name="queryName">Nome della query nel QueryDictionary</param>
        public IEnumerable<SelSlaveInfoTipo> SelSlaveInfoTipoQuery(string queryName, Parameter[] arrayParam)
        {
            // Maps rows to SelSlaveInfoTipo. Its log prefix is the string below, and its success
            // trace text is the same as SelConfigurazioniQuery's, so only the prefix separates the
            // two in logs.
            string methodName = "SelSlaveInfoTipo";
            IEnumerable<SelSlaveInfoTipo> elements = null;

            try
            {
                if (arrayParam != null)
                    elements = m_dataAccess.QueryByName(queryName).GetData<SelSlaveInfoTipo>(arrayParam);
                else
                    elements = m_dataAccess.QueryByName(queryName).GetData<SelSlaveInfoTipo>(new Parameter[0]);
                m_log.Trace($"{methodName} > Select CONFIGURAZIONI ok");
            }
            catch (Exception e)
            {
                m_log.Error($"{methodName} > ECCEZIONE: {e}");
            }

            return elements;
        }

        /// <summary>
        ///     Esegue una SELECT su TABBELLA VERSIONI DB
        /// </summary>
        /// <returns>Elenco degli elementi da SELECT</returns>
        /// <param name="queryName">Nome della query nel QueryDictionary</param>
        public IEnumerable<SelVersioneDb> SelVersioniDb(string queryName)
        {
            // Maps rows to SelVersioneDb through the parameterless GetData. An exception is logged
            // and yields null.
            string methodName = "SelVersioniDb";
            IEnumerable<SelVersioneDb> elements = null;

            try
            {
                elements = m_dataAccess.QueryByName(queryName).GetData<SelVersioneDb>();
                m_log.Trace($"{methodName} > Select VERSIONI DB ok");
            }
            catch (Exception e)
            {
                m_log.Error($"{methodName} > ECCEZIONE: {e}");
            }

            return elements;
        }

        #region Dispositivi RT

        /// <summary>
        ///     Esegue una SELECT su TABELLE RT e restituisce un insieme di oggetti INSERABILI
        /// </summary>
        /// <returns>Oggetto DispositivoRt da SELECT</returns>
        /// <param name="arrayParam">Array dei parametri da inserire nelle query</param>
        public DispositivoRt SelDispositivoRt(Parameter[] arrayParam)
        {
            // Builds a DispositivoRt by running six fixed named queries with the same arrayParam.
            // Every one of those queries must therefore accept that same parameter set. Any
            // exception gives null, never a partly filled object.
            DispositivoRt dispositivoRt = null;
            string methodName = "SelDispositivoRt";

            try
            {
                // The object is created inside the try, so the catch below can discard it if a
                // later step fails.
                dispositivoRt = new DispositivoRt();
                // The first of six queries that all receive the same arrayParam. No null
                // substitution is done here, unlike in the Sel…Query methods.
                var dispositivi = m_dataAccess.QueryByName("SelDispositivoByMatricola").GetData<SelDispositivo>(arrayParam);
                // First() throws when the device query returns no rows, and the catch turns that
                // into a null result. For example, an unknown matricola gives null, not a
                // DispositivoRt with a missing Dispositivo.
                dispositivoRt.Dispositivo = dispositivi.First();
                // The copied device is detached from its macchina. When the bundle is passed to
                // InsDispositivoRt, the row is written with param_id_macchina = 0.
                dispositivoRt.Dispositivo.id_macchina = 0;
                // The ?. leaves the list null instead of throwing when GetData returns null, and
                // InsDispositivoRt skips null lists. ToList materialises the rows inside the try,
                // so errors raised while reading rows are also caught.
                dispositivoRt.Slaves =
                    m_dataAccess.QueryByName("SelSlavesDispositivo").GetData<SelSlave>(arrayParam)?.ToList();
                dispositivoRt.Variabili =
                    m_dataAccess.QueryByName("SelRtVariabiliByDisp").GetData<SelRtVariabile>(arrayParam)?.ToList();
                dispositivoRt.Parametri =
                    m_dataAccess.QueryByName("SelRtParametriSetupByDisp").GetData<SelRtParametroSetup>(arrayParam)?.ToList();
                // Operating states are read by a separate query from the slaves. InsDispositivoRt
                // writes them back after the slaves, parameters and variables.
                dispositivoRt.StatiOperativiSlaves = 
                    m_dataAccess.QueryByName("SelRtStatoOperativoByDisp")
                        .GetData<SelStatoOperativoSlave>(arrayParam)?.ToList();
                dispositivoRt.Allarmi =
                    m_dataAccess.QueryByName("SelRtAllarmiByDisp").GetData<SelRtAllarme>(arrayParam)?.ToList();
            }
            catch (Exception e)
            {
                m_log.Error($"{methodName} > ECCEZIONE: {e}");
                // Clears the partly built object, so callers see a single failure value of null
                // whatever step threw.
                dispositivoRt = null;
            }

            return dispositivoRt;
        }

        /// <summary>
        ///     Esegue una INSERT nella tabella RT_SLAVES
        /// </summary>
        /// <returns>
        ///     <c>true</c> se riuscita
        /// </returns>
        /// <param name="slave">Oggetto SELECT per il popolamento della tabella RT_SLAVES</param>
        public bool InsertSlaveRt(SelSlave slave)
        {
            // Writes one slave row. There is no try, so exceptions from the data layer reach the
            // caller. The result is true only when Execute returns a count above zero.
            var ret = false;
            // These parameter names are matched against the placeholders of the InsertSlaveRt
            // query, so they must stay in step with it.
            var liParams = new List<Parameter>
            {
                new Parameter("param_matricola_dispositivo", slave.matricola_dispositivo, ParameterDirection.Input),
                new Parameter("param_id_slave", slave.id_slave, ParameterDirection.Input),
                new Parameter("param_tipo_slave", slave.tipo_slave, ParameterDirection.Input),
                new Parameter("param_nome_slave", slave.nome_slave, ParameterDirection.Input)
            };

            // DBNull.Value is the ADO.NET marker for SQL NULL. A missing timestamp is stored as
            // NULL, which keeps the parameter present in the list.
            if (slave.ts_ultimo_aggiornamento != null)
                liParams.Add(new Parameter("param_ts_ultimo_aggiornamento", slave.ts_ultimo_aggiornamento,
                    ParameterDirection.Input));
            else
                liParams.Add(new Parameter("param_ts_ultimo_aggiornamento", DBNull.Value, ParameterDirection.Input));

            // A return of 0 from Execute gives false without an exception, for example when the
            // query affects no row.
            ret = m_dataAccess.QueryByName("InsertSlaveRt").Execute(liParams.ToArray()) > 0;
            return ret;
        }

        /// <summary>
        ///     Esegue una INSERT nella tabella RT_PARAMETRI
        /// </summary>
        /// <returns>
        ///     <c>true</c> se riuscita
        /// </returns>
        /// <param name="param">Oggetto SELECT per il popolamento della tabella RT_PARAMETRI</param>
        public bool InsertParametroRt(SelRtParametroSetup param)
        {
            // Writes one parameter-setup row with five fixed inputs and two optional timestamps.
            // Exceptions propagate to the caller.
            var ret = false;
            var liParams = new List<Parameter>
            {
                new Parameter("param_matricola_dispositivo", param.matricola_dispositivo, ParameterDirection.Input),
                new Parameter("param_id_slave", param.id_slave, ParameterDirection.Input),
                new Parameter("param_id_parametro", param.id_parametro, ParameterDirection.Input),
                new Parameter("param_valore_parametro", param.valore_parametro, ParameterDirection.Input),
                new Parameter("param_valore_setup", param.valore_setup, ParameterDirection.Input)
            };
            // A null receive timestamp is sent as DBNull.Value, so param_ts_ricezione is always
            // present.
            if (param.ts_ricezione != null)
                liParams.Add(new Parameter("param_ts_ricezione", param.ts_ricezione,
                    ParameterDirection.Input));
            else
                liParams.Add(new Parameter("param_ts_ricezione", DBNull.Value, ParameterDirection.Input));
            // Handled the same way, because ts_setup is independent of ts_ricezione and either can
            // be null alone.
            if (param.ts_setup != null)
                liParams.Add(new Parameter("param_ts_setup", param.ts_setup,
                    ParameterDirection.Input));
            else
                liParams.Add(new Parameter("param_ts_setup", DBNull.Value, ParameterDirection.Input));

            ret = m_dataAccess.QueryByName("InsertParametroRt").Execute(liParams.ToArray()) > 0;
            return ret;
        }

        /// <summary>
        ///     Esegue una INSERT nella tabella RT_VARIABILI
        /// </summary>
        /// <returns>
        ///     <c>true</c> se riuscita
        /// </returns>
        /// <param name="var">Oggetto SELECT per il popolamento della tabella RT_VARIABILI</param>
        public bool InsertVariabileRt(SelRtVariabile var)
        {
            // Writes one variable row. The parameter is named var, which C# allows here because
            // var is only a contextual keyword.
            var ret = false;
            var liParams = new List<Parameter>
            {
                new Parameter("param_matricola_dispositivo", var.matricola_dispositivo, ParameterDirection.Input),
                new Parameter("param_id_slave", var.id_slave, ParameterDirection.Input),
                new Parameter("param_id_variabile", var.id_variabile, ParameterDirection.Input),
                new Parameter("param_valore_variabile", var.valore_variabile, ParameterDirection.Input)
            };
            // Each optional timestamp is added separately, and a null becomes DBNull.Value. The
            // array always holds six parameters.
            if (var.ts_ricezione != null)
                liParams.Add(new Parameter("param_ts_ricezione", var.ts_ricezione,
                    ParameterDirection.Input));
            else
                liParams.Add(new Parameter("param_ts_ricezione", DBNull.Value, ParameterDirection.Input));
            // The send timestamp is optional in the same way as the receive one.
            if (var.ts_invio != null)
                liParams.Add(new Parameter("param_ts_invio", var.ts_invio,
                    ParameterDirection.Input));
            else
                liParams.Add(new Parameter("param_ts_invio", DBNull.Value, ParameterDirection.Input));

            ret = m_dataAccess.QueryByName("InsertVariabileRt").Execute(liParams.ToArray()) > 0;
            return ret;
        }

        /// <summary>
        ///     Esegue una INSERT nella tabella RT_DISPOSITIVI
        /// </summary>
        /// <returns>
        ///     <c>true</c> se riuscita
        /// </returns>
        /// <param name="dispositivo">Oggetto SELECT per il popolamento della tabella RT_DISPOSITIVI</param>
        public bool InsertDispositivoRt(SelDispositivo dispositivo)
        {
            // Writes the device row with 15 parameters: nine always taken from the object and six
            // that become DBNull.Value when null. The id_macchina value is sent as it is, which is
            // 0 for objects built by SelDispositivoRt.
            var ret = false;
            var liParams = new List<Parameter>
            {
                new Parameter("param_matricola_dispositivo", dispositivo.matricola_dispositivo, ParameterDirection.Input),
                new Parameter("param_nome", dispositivo.nome, ParameterDirection.Input),
                new Parameter("param_tipo_dispositivo", dispositivo.tipo_dispositivo, ParameterDirection.Input),
                new Parameter("param_id_macchina", dispositivo.id_macchina, ParameterDirection.Input),
                new Parameter("param_progressivo", dispositivo.progressivo, ParameterDirection.Input),
                new Parameter("param_stato_operativo", dispositivo.stato_operativo, ParameterDirection.Input),
                new Parameter("param_flag_disabilitato", dispositivo.flag_disabilitato, ParameterDirection.Input),
                new Parameter("param_flag_disconnesso", dispositivo.flag_disconnesso, ParameterDirection.Input),
                new Parameter("param_flag_dismesso", dispositivo.flag_dismesso, ParameterDirection.Input)
            };
            // The six optional fields follow, and each one is always added, either with its value
            // or with DBNull.Value, so the query always receives all 15 names.
            if (dispositivo.ts_prima_connessione != null)
                liParams.Add(new Parameter("param_ts_prima_connessione", dispositivo.ts_prima_connessione,
                    ParameterDirection.Input));
            else
                liParams.Add(new Parameter("param_ts_prima_connessione", DBNull.Value, ParameterDirection.Input));
            if (dispositivo.ts_ultimo_aggiornamento != null)
                liParams.Add(new Parameter("param_ts_ultimo_aggiornamento", dispositivo.ts_ultimo_aggiornamento,
                    ParameterDirection.Input));
            else
                liParams.Add(new Parameter("param_ts_ultimo_aggiornamento", DBNull.Value, ParameterDirection.Input));
            // State fields are handled the same way as timestamps, so a null diagnostic state or
            // macrostate is written as SQL NULL.
            if (dispositivo.stato_diagnostico != null)
                liParams.Add(new Parameter("param_stato_diagnostico", dispositivo.stato_diagnostico,
                    ParameterDirection.Input));
            else
                liParams.Add(new Parameter("param_stato_diagnostico", DBNull.Value, ParameterDirection.Input));
            if (dispositivo.macrostato != null)
                liParams.Add(new Parameter("param_macrostato", dispositivo.macrostato, ParameterDirection.Input));
            else
                liParams.Add(new Parameter("param_macrostato", DBNull.Value, ParameterDirection.Input));
            if (dispositivo.ts_invio_stato != null)
                liParams.Add(new Parameter("param_ts_invio_stato", dispositivo.ts_invio_stato,
                    ParameterDirection.Input));
            else
                liParams.Add(new Parameter("param_ts_invio_stato", DBNull.Value, ParameterDirection.Input));
            if (dispositivo.ts_ricezione_stato != null)
                liParams.Add(new Parameter("param_ts_ricezione_stato", dispositivo.ts_ricezione_stato,
                    ParameterDirection.Input));
            else
                liParams.Add(new Parameter("param_ts_ricezione_stato", DBNull.Value, ParameterDirection.Input));

            // The count from Execute decides the result. InsDispositivoRt inserts the child rows
            // only when this returns true.
            ret = m_dataAccess.QueryByName("InsertDispositivoRt").Execute(liParams.ToArray()) > 0;
            return ret;
        }

        /// <summary>
        ///     Esegue una INSERT nella tabella RT_STATI_OPERATIVI_SLAVES
        /// </summary>
        /// <returns>
        ///     <c>true</c> se riuscita
        /// </returns>
        /// <param name="stato">Oggetto SELECT per il popolamento della tabella RT_STATO_OPERATIVO_SLAVE</param>
        public bool InsertStatoOperativoSlaveRt(SelStatoOperativoSlave stato)
        {
            // Writes one slave operating-state row. Three inputs are always sent, and macrostate
            // and both timestamps become DBNull.Value when null.
            var ret = false;
            var liParams = new List<Parameter>
            {
                new Parameter("param_matricola_dispositivo", stato.matricola_dispositivo, ParameterDirection.Input),
                new Parameter("param_id_slave", stato.id_slave, ParameterDirection.Input),
                new Parameter("param_stato_operativo", stato.stato_operativo, ParameterDirection.Input)
            };
            // macrostato may be null independently of stato_operativo, which is always passed as
            // it is.
            if (stato.macrostato != null)
                liParams.Add(new Parameter("param_macrostato", stato.macrostato,
                    ParameterDirection.Input));
            else
                liParams.Add(new Parameter("param_macrostato", DBNull.Value, ParameterDirection.Input));
            if (stato.ts_ricezione != null)
                liParams.Add(new Parameter("param_ts_ricezione", stato.ts_ricezione,
                    ParameterDirection.Input));
            else
                liParams.Add(new Parameter("param_ts_ricezione", DBNull.Value, ParameterDirection.Input));
            if (stato.ts_invio != null)
                liParams.Add(new Parameter("param_ts_invio", stato.ts_invio,
                    ParameterDirection.Input));
            else
                liParams.Add(new Parameter("param_ts_invio", DBNull.Value, ParameterDirection.Input));

            // A count above zero means success. An exception is not caught here.
            ret = m_dataAccess.QueryByName("InsertStatoOperativoSlaveRt").Execute(liParams.ToArray()) > 0;
            return ret;
        }


        /// <summary>
        ///     Esegue una INSERT nella tabella RT_ALLARME
        /// </summary>
        /// <returns>
        ///     <c>true</c> se riuscita
        /// </returns>
        /// <param name="alarm">Oggetto SELECT per il popolamento della tabella RT_ALARM</param>
        public bool InsertAllarmiRt(SelRtAllarme alarm)
        {
            // Writes one active-alarm row identified by device matricola, slave and alarm id, with
            // two optional onset timestamps.
            var ret = false;
            var liParams = new List<Parameter>
            {
                new Parameter("param_matricola_dispositivo", alarm.matricola_dispositivo, ParameterDirection.Input),
                new Parameter("param_id_slave", alarm.id_slave, ParameterDirection.Input),
                new Parameter("param_id_allarme", alarm.id_allarme, ParameterDirection.Input)
            };
            // A null onset receive time is stored as SQL NULL.
            if (alarm.ts_ricezione_insorgenza != null)
                liParams.Add(new Parameter("param_ts_ricezione_insorgenza", alarm.ts_ricezione_insorgenza,
                    ParameterDirection.Input));
            else
                liParams.Add(new Parameter("param_ts_ricezione_insorgenza", DBNull.Value, ParameterDirection.Input));
            if (alarm.ts_invio_insorgenza != null)
                liParams.Add(new Parameter("param_ts_invio_insorgenza", alarm.ts_invio_insorgenza,
                    ParameterDirection.Input));
            else
                liParams.Add(new Parameter("param_ts_invio_insorgenza", DBNull.Value, ParameterDirection.Input));

            // The query key is the singular InsertAllarmeRt, although the method name is plural.
            ret = m_dataAccess.QueryByName("InsertAllarmeRt").Execute(liParams.ToArray()) > 0;
            return ret;
        }

        /// <summary>
        ///     Esegue una DELETE di un dispositivo e di tutte le tabelle ad esso associate
        /// </summary>
        /// <param name="matricola_dispositivo">Matricola del dispositivo da cancellare</param>
        public void DelDispositivoRt(string matricola_dispositivo)
        {
            // Deletes everything stored under one matricola with eight separate Execute calls.
            // Rows tied to the device go first and the device row goes last. Counts are ignored,
            // so deleting a device that has no rows does not report an error.
            m_dataAccess.QueryByName("DelStatiOpSlavesDispositivo")
                .Execute(new Parameter("param_matricola_dispositivo", matricola_dispositivo, ParameterDirection.Input));
            m_dataAccess.QueryByName("DelSlavesDispositivo")
                .Execute(new Parameter("param_matricola_dispositivo", matricola_dispositivo, ParameterDirection.Input));
            m_dataAccess.QueryByName("DelAlarmsDispositivo")
                .Execute(new Parameter("param_matricola_dispositivo", matricola_dispositivo, ParameterDirection.Input));
            m_dataAccess.QueryByName("DelVariabiliDispositivo")
                .Execute(new Parameter("param_matricola_dispositivo", matricola_dispositivo, ParameterDirection.Input));
            m_dataAccess.QueryByName("DelParametriDispositivo")
                .Execute(new Parameter("param_matricola_dispositivo", matricola_dispositivo, ParameterDirection.Input));
            // Commands and locks are deleted here, although SelDispositivoRt does not copy them.
            // After a read and re-insert through InsDispositivoRt, the device therefore has no
            // command or lock rows.
            m_dataAccess.QueryByName("DelComandiDispositivo")
                .Execute(new Parameter("param_matricola_dispositivo", matricola_dispositivo, ParameterDirection.Input));
            m_dataAccess.QueryByName("DelAllLockDispositivo")
                .Execute(new Parameter("param_matricola_dispositivo", matricola_dispositivo, ParameterDirection.Input));
            // The device row is removed only after all the tables keyed by its matricola have been
            // cleared.
            m_dataAccess.QueryByName("DelDispositivo")
                .Execute(new Parameter("param_matricola_dispositivo", matricola_dispositivo, ParameterDirection.Input));
        }

        /// <summary>
        ///     Esegue una INSERT nelle tabelle RT per un DispositivoRt
        /// </summary>
        /// <returns>
        ///     <c>true</c> se riuscita
        /// </returns>
        /// <param name="dispositivo">Oggetto DispositivoRt per il popolamento delle tabelle RT</param>
        public bool InsDispositivoRt(DispositivoRt dispositivo)
        {
            // Deleting first turns the insert into a replace. If the device insert that follows
            // fails or throws, the earlier rows for this matricola are already gone. A null
            // dispositivo or Dispositivo throws NullReferenceException here.
            DelDispositivoRt(dispositivo.Dispositivo.matricola_dispositivo);
            var retDisp = InsertDispositivoRt(dispositivo.Dispositivo);
            // Child rows are written only when the device insert reports an affected row.
            if (retDisp)
            {
                if (dispositivo.Slaves != null)
                    foreach (var slave in dispositivo.Slaves)
                    {
                        // Each child takes the parent's matricola before it is inserted. A caller
                        // that changes Dispositivo.matricola_dispositivo therefore gets every
                        // child stored under the new value.
                        slave.matricola_dispositivo = dispositivo.Dispositivo.matricola_dispositivo;
                        InsertSlaveRt(slave);
                    }
                if (dispositivo.Parametri != null)
                    foreach (var param in dispositivo.Parametri)
                    {
                        param.matricola_dispositivo = dispositivo.Dispositivo.matricola_dispositivo;
                        // The boolean result of each child insert is discarded. A child row that
                        // affects nothing does not change the method's return value.
                        InsertParametroRt(param);
                    }
                if (dispositivo.Variabili != null)
                    foreach (var variabile in dispositivo.Variabili)
                    {
                        variabile.matricola_dispositivo = dispositivo.Dispositivo.matricola_dispositivo;
                        InsertVariabileRt(variabile);
                    }
                if (dispositivo.StatiOperativiSlaves != null)
                    foreach (var stato in dispositivo.StatiOperativiSlaves)
                    {
                        // Operating states are inserted after slaves, parameters and variables, in
                        // the same order the lists are checked.
                        stato.matricola_dispositivo = dispositivo.Dispositivo.matricola_dispositivo;
                        InsertStatoOperativoSlaveRt(stato);
                    }
                if (dispositivo.Allarmi != null)
                    foreach (var alarm in dispositivo.Allarmi)
                    {
                        alarm.matricola_dispositivo = dispositivo.Dispositivo.matricola_dispositivo;
                        InsertAllarmiRt(alarm);
                    }
            }
            // Reports only the device insert. True means the device row was written, whatever
            // happened to the child rows.
            return retDisp;
        }

        #endregion
    }
}
