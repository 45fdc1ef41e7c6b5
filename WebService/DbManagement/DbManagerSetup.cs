/*
 * Runs named queries through the data-access object inherited from DbManagerBase and maps each
 * result set onto a row class from SelectResults. Every public method follows the same pattern:
 * look up the query by the caller's name, call GetData for its row type, write a trace on success,
 * and on any exception log the error and return null instead of throwing. Four methods also take a
 * Parameter array and pass it to GetData only when it is not null. The class keeps no state of its
 * own beyond what the base class provides.
 */
using System;
using WebService.DbManagement.SelectResults;
using FenriRio.DataAccess;
using System.Collections.Generic;



namespace WebService.DbManagement
{
    public class DbManagerSetup : DbManagerBase
    {
        /// <summary>
        /// Passed to DbManagerBase as its only constructor argument, so every query in this class
        /// runs through whatever the base sets up for this key.
        /// </summary>
        public const string PROVIDER = "CAMCENTRAL_SETUP";

        /// <summary>
        /// The base constructor runs before this body, so the trace below uses the m_log that the
        /// base already holds.
        /// </summary>
        public DbManagerSetup() : base(PROVIDER)
        {
            m_log.Trace("DbManagerSetup > Costruttore");
        }

        /// <summary>
        /// The caller must pass a query name that the data-access layer can resolve. A null return
        /// means the lookup or the fetch threw and was logged, so callers must check for null
        /// before enumerating.
        /// </summary>
        public IEnumerable<SelAnagTipoDispSlave> SelAnagTipiDispositiviOSlave(string queryName)
        {
            string methodName = "SelAnagTipiDispositiviOSlave";

            // Starts as null so that when an exception is caught, execution falls through to the
            // return and the caller gets null.
            IEnumerable<SelAnagTipoDispSlave> results = null;
            try
            {
                // Lookup and fetch are chained in one expression, so a failure in QueryByName or
                // in GetData lands in the same catch.
                results = m_dataAccess.QueryByName(queryName).GetData<SelAnagTipoDispSlave>();
                // Reached only when GetData returned without throwing.
                m_log.Trace(methodName + " > Select TIPI DISPOSITIVI/SLAVE ok");
            }
            catch (Exception e)
            {
                // Concatenating the exception writes its ToString text, including the stack trace,
                // and the exception is then swallowed rather than rethrown.
                m_log.Error(methodName + " > ECCEZIONE: " + e);
            }
            return results;
        }
        
        /// <summary>
        /// Same pattern as the other unparameterised selects: the named query is mapped to
        /// SelAnagAllarme rows, or null is returned after a logged error.
        /// </summary>
        public IEnumerable<SelAnagAllarme> SelAnagAllarmiQuery(string queryName)
        {
            string methodName = "SelAnagAllarmiQuery";

            IEnumerable<SelAnagAllarme> results = null;
            try
            {
                results = m_dataAccess.QueryByName(queryName).GetData<SelAnagAllarme>();
                m_log.Trace(methodName + " > Select ALLARMI ok");
            }
            catch (Exception e)
            {
                m_log.Error(methodName + " > ECCEZIONE: " + e);
            }
            return results;
        }        

        /// <summary>
        /// Returns SelAnagStatoOperativo rows for the named query, or null if the call threw.
        /// </summary>
        public IEnumerable<SelAnagStatoOperativo> SelAnagStatiOperativiQuery(string queryName)
        {
            string methodName = "SelAnagStatiOperativiQuery";

            IEnumerable<SelAnagStatoOperativo> results = null;
            try
            {
                results = m_dataAccess.QueryByName(queryName).GetData<SelAnagStatoOperativo>();
                m_log.Trace(methodName + " > Select STATI OPERATIVI ok");
            }
            catch (Exception e)
            {
                m_log.Error(methodName + " > ECCEZIONE: " + e);
            }
            return results;
        }

        /// <summary>
        /// Returns SelAnagVariabile rows for the named query, or null if the call threw.
        /// </summary>
        public IEnumerable<SelAnagVariabile> SelAnagVariabiliQuery(string queryName)
        {
            string methodName = "SelAnagVariabiliQuery";

            IEnumerable<SelAnagVariabile> results = null;
            try
            {
                results = m_dataAccess.QueryByName(queryName).GetData<SelAnagVariabile>();
                m_log.Trace(methodName + " > Select VARIABILI ok");
            }
            catch (Exception e)
            {
                m_log.Error(methodName + " > ECCEZIONE: " + e);
            }
            return results;
        }

        /// <summary>
        /// The first of four methods that accept query parameters. arrayParam may be null when the
        /// named query needs none.
        /// </summary>
        public IEnumerable<SelAnagComando> SelAnagComandiQuery(string queryName, Parameter[] arrayParam)
        {
            string methodName = "SelAnagComandiQuery";

            IEnumerable<SelAnagComando> results = null;
            try
            {
                // Only null selects the parameterless overload. For example, an empty array
                // (length 0) still takes this branch and is handed to GetData as is.
                if (arrayParam != null)
                {
                    results = m_dataAccess.QueryByName(queryName).GetData<SelAnagComando>(arrayParam);
                }
                else
                {
                    results = m_dataAccess.QueryByName(queryName).GetData<SelAnagComando>();
                }
                m_log.Trace(methodName + " > Select COMANDI ok");
            }
            catch (Exception e)
            {
                m_log.Error(methodName + " > ECCEZIONE: " + e);
            }
            return results;
        }        

        /// <summary>
        /// Same null-or-array dispatch as SelAnagComandiQuery, here mapped onto
        /// SelAnagLivelloProfilo rows.
        /// </summary>
        public IEnumerable<SelAnagLivelloProfilo> SelAnagLivelliProfili(string queryName, Parameter[] arrayParam)
        {
            string methodName = "SelAnagLivelliProfili";

            IEnumerable<SelAnagLivelloProfilo> results = null;
            try
            {
                if (arrayParam != null)
                {
                    results = m_dataAccess.QueryByName(queryName).GetData<SelAnagLivelloProfilo>(arrayParam);
                }
                else
                {
                    results = m_dataAccess.QueryByName(queryName).GetData<SelAnagLivelloProfilo>();
                }
                m_log.Trace(methodName + " > Select LIVELLI PROFILI ok");
            }
            catch (Exception e)
            {
                m_log.Error(methodName + " > ECCEZIONE: " + e);
            }
            return results;
        }

        /// <summary>
        /// Same null-or-array dispatch, mapped onto SelAnagEsitoComando rows. On failure the caller
        /// gets null, as in the other methods.
        /// </summary>
        public IEnumerable<SelAnagEsitoComando> SelAnagEsitiComandi(string queryName, Parameter[] arrayParam)
        {
            string methodName = "SelAnagEsitiComandi";

            IEnumerable<SelAnagEsitoComando> results = null;
            try
            {
                if (arrayParam != null)
                {
                    results = m_dataAccess.QueryByName(queryName).GetData<SelAnagEsitoComando>(arrayParam);
                }
                else
                {
                    results = m_dataAccess.QueryByName(queryName).GetData<SelAnagEsitoComando>();
                }
                m_log.Trace(methodName + " > Select LIVELLI PROFILI ok");
            }
            catch (Exception e)
            {
                m_log.Error(methodName + " > ECCEZIONE: " + e);
            }
            return results;
        }

        /// <summary>
        /// Same null-or-array dispatch, mapped onto SelAnagParametroSetup rows.
        /// </summary>
        public IEnumerable<SelAnagParametroSetup> SelAnagParametriSetup(string queryName, Parameter[] arrayParam)
        {
            string methodName = "SelAnagParametriSetup";

            IEnumerable<SelAnagParametroSetup> results = null;
            try
            {
                if (arrayParam != null)
                {
                    results = m_dataAccess.QueryByName(queryName).GetData<SelAnagParametroSetup>(arrayParam);
                }
                else
                {
                    results = m_dataAccess.QueryByName(queryName).GetData<SelAnagParametroSetup>();
                }
                m_log.Trace(methodName + " > Select PARAMETRI SETUP ok");
            }
            catch (Exception e)
            {
                m_log.Error(methodName + " > ECCEZIONE: " + e);
            }
            return results;
        }

        /// <summary>
        /// Unparameterised select mapped onto SelAnagSottotipoDispSlave rows. It pairs with
        /// SelAnagTipiDispositiviOSlave, but each method runs its own named query independently.
        /// </summary>
        public IEnumerable<SelAnagSottotipoDispSlave> SelAnagSottotipiDispositiviOSlave(string queryName)
        {
            string methodName = "SelAnagSottotipiDispositiviOSlave";

            IEnumerable<SelAnagSottotipoDispSlave> results = null;
            try
            {
                results = m_dataAccess.QueryByName(queryName).GetData<SelAnagSottotipoDispSlave>();
                m_log.Trace(methodName + " > Select SOTTOTIPI DISPOSITIVI/SLAVE ok");
            }
            catch (Exception e)
            {
                m_log.Error(methodName + " > ECCEZIONE: " + e);
            }
            return results;
        }

        /// <summary>
        /// Returns SelAnagUnitaMisura rows for the named query, or null after a logged error.
        /// </summary>
        public IEnumerable<SelAnagUnitaMisura> SelAnagUnitaMisuraQuery(string queryName)
        {
            string methodName = "SelAnagUnitaMisuraQuery";

            IEnumerable<SelAnagUnitaMisura> results = null;
            try
            {
                results = m_dataAccess.QueryByName(queryName).GetData<SelAnagUnitaMisura>();
                m_log.Trace(methodName + " > Select UNITA\' MISURA ok");
            }
            catch (Exception e)
            {
                m_log.Error(methodName + " > ECCEZIONE: " + e);
            }
            return results;
        }

        /// <summary>
        /// Returns SelAnagCategoria rows for the named query, or null after a logged error.
        /// </summary>
        public IEnumerable<SelAnagCategoria> SelAnagCategorieQuery(string queryName)
        {
            string methodName = "SelAnagCategorieQuery";

            IEnumerable<SelAnagCategoria> results = null;
            try
            {
                results = m_dataAccess.QueryByName(queryName).GetData<SelAnagCategoria>();
                m_log.Trace(methodName + " > Select CATEGORIE ok");
            }
            catch (Exception e)
            {
                m_log.Error(methodName + " > ECCEZIONE: " + e);
            }
            return results;
        }

        /// <summary>
        /// Returns SelAssocCategoriaUnitaMisura rows for the named query. The caller supplies the
        /// query name, so this class does not control which association rows are read.
        /// </summary>
        public IEnumerable<SelAssocCategoriaUnitaMisura> SelAssocCategorieUnitaMisuraQuery(string queryName)
        {
            string methodName = "SelAssocCategorieUnitaMisuraQuery";

            IEnumerable<SelAssocCategoriaUnitaMisura> results = null;
            try
            {
                results = m_dataAccess.QueryByName(queryName).GetData<SelAssocCategoriaUnitaMisura>();
                m_log.Trace(methodName + " > Select CATEGORIE-UNITA\' MISURA ok");
            }
            catch (Exception e)
            {
                m_log.Error(methodName + " > ECCEZIONE: " + e);
            }
            return results;
        }

        /// <summary>
        /// Returns SelVersioneDb rows for the named query. As elsewhere, null signals a failed call
        /// rather than an empty result.
        /// </summary>
        public IEnumerable<SelVersioneDb> SelVersioniDb(string queryName)
        {
            string methodName = "SelVersioniDb";

            IEnumerable<SelVersioneDb> results = null;
            try
            {
                results = m_dataAccess.QueryByName(queryName).GetData<SelVersioneDb>();
                m_log.Trace(methodName + " > Select VERSIONI DB ok");
            }
            catch (Exception e)
            {
                m_log.Error(methodName + " > ECCEZIONE: " + e);
            }
            return results;
        }
        
        /// <summary>
        /// The last unparameterised select, mapped onto SelAnagValoreParametroCondizionante rows,
        /// with the same catch-log-return-null handling.
        /// </summary>
        public IEnumerable<SelAnagValoreParametroCondizionante> SelAnagValoriParametriCondizionantiQuery(string queryName)
        {
            string methodName = "SelAnagValoriParametriCondizionantiQuery";

            IEnumerable<SelAnagValoreParametroCondizionante> results = null;
            try
            {
                results = m_dataAccess.QueryByName(queryName).GetData<SelAnagValoreParametroCondizionante>();
                m_log.Trace(methodName + " > Select VALORI PARAMETRI CONDIZIONANTI ok");
            }
            catch (Exception e)
            {
                m_log.Error(methodName + " > ECCEZIONE: " + e);
            }
            return results;
        }
    }
}
