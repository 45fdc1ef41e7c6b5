/*
 * Opens and closes a connection through a named data-access provider, then runs named queries and
 * transactions on it. Failures are logged rather than thrown, so callers get sentinel results
 * instead of exceptions. Connect must run before any other call, because it is the only place
 * m_dataAccess is set. The first Connect in the whole process, counted across all instances, takes
 * the registered provider object itself; every later Connect works on a Clone of it. Insert
 * returns false on failure, while Update, Delete and the two selects return Utils.RES_QUERY_ERROR.
 * The transaction methods and IsConnected catch nothing.
 */
using FenriRio.Core.Logging;
using FenriRio.DataAccess;
using System;
using System.Linq;
using WebService.DbManagement.SelectResults;
using WebService.Utilities;




namespace WebService.DbManagement
{
    public class DbManagerBase
    {
        /// <summary>
        /// Key used to look up the provider in DataAccessManager.Default.Providers on each Connect.
        /// </summary>
        private string _provider = "";

        protected static NLogLogger m_log = new NLogLogger("DbManagerLogger");

        /// <summary>
        /// Stays null until Connect assigns it, so the transaction methods and IsConnected throw
        /// NullReferenceException if called before Connect.
        /// </summary>
        protected DataAccessProvider m_dataAccess;

        /// <summary>
        /// Static, so one flag is shared by every instance and reset by none of the shown code.
        /// </summary>
        private static bool _bIsFirstConnection = true;


        public DbManagerBase(string provider)
        {
            _provider = provider;
        }
        
        public bool Connect()
        {

            string p_Method = "Connect";

            bool bRet = false;
            try
            {
                // Interlocked.Exchange sets the flag to false and returns its old value in one
                // atomic step, so only one caller ever sees true, even when calls run
                // concurrently.
                if (System.Threading.Interlocked.Exchange(ref _bIsFirstConnection, false))
                {
                    m_dataAccess = DataAccessManager.Default.Providers[_provider];
                }
                else
                {
                    // After the first connection each instance gets its own clone instead of
                    // sharing the registered provider object.
                    m_dataAccess = DataAccessManager.Default.Providers[_provider].Clone();
                }

                // If opening fails, the error is logged, bRet stays false, and m_dataAccess keeps
                // the unopened provider.
                try
                {
                    m_dataAccess.OpenConnection();
                    m_log.Trace(p_Method + " > Connection opened");
                    bRet = true;
                }
                catch (Exception ex)
                {
                    m_log.Error(p_Method + " > ECCEZIONE:" + ex);
                }



            }
            catch (Exception ex)
            {
                // Catches failures in looking up or cloning the provider and returns false.
                m_log.Error(p_Method + " > ECCEZIONE:" + ex);
            }

            return bRet;
        }
        public void Disconnect()
        {
            string p_Method = "Disconnect";
            try
            {
                // Calling Disconnect before Connect only logs a warning.
                if (m_dataAccess != null)
                {
                    m_dataAccess.CloseConnection();
                    m_log.Trace(p_Method + " > Connection closed");
                }
                else
                {
                    m_log.Warn(p_Method + " > Tentativo di chiudere connessione su dataAccess a NULL");
                }
            }
            catch (Exception ex)
            {
                m_log.Error(p_Method + " > ECCEZIONE: " + ex);
            }

        }
        public void BeginTransaction()
        {
            // ReadUncommitted lets this transaction's reads see other transactions' uncommitted
            // changes.
            m_dataAccess.BeginTransaction(System.Data.IsolationLevel.ReadUncommitted);
        }
        public void CommitTransaction()
        {
            m_dataAccess.Commit();
        }
        public void RollbackTransaction()
        {
            m_dataAccess.Rollback();
        }
        /// <summary>
        /// Returns true only when Execute reports at least one affected row. A query that throws
        /// leaves nRes at 0, so a failure and a zero-row insert both give false.
        /// </summary>
        public bool InsertQuery(string queryName, Parameter[] arrayParam)
        {
            string pMethod = "InsertQuery";
            int nRes = 0;
            bool bRet = false;

            try
            {

                nRes = m_dataAccess.QueryByName(queryName).Execute(arrayParam);
                m_log.Trace(pMethod + " > Insert ok");
            }
            catch (Exception ex)
            {
                m_log.Error(pMethod + " > ECCEZIONE: " + ex);
            }
            if (nRes > 0)
            {
                bRet = true;
            }

            return bRet;

        }
        /// <summary>
        /// Returns the affected-row count, which is 0 when nothing matched, or RES_QUERY_ERROR when
        /// Execute throws.
        /// </summary>
        public int UpdateQuery(string queryName, Parameter[] arrayParam)
        {
            string pMethod = "UpdateQuery";
            int nRes = Utils.RES_QUERY_ERROR;

            try
            {
                nRes = m_dataAccess.QueryByName(queryName).Execute(arrayParam);
                m_log.Trace(pMethod + " > Update ok");
            }
            catch (Exception ex)
            {
                m_log.Error(pMethod + " > ECCEZIONE: " + ex);
            }


            return nRes;

        }
        /// <summary>
        /// Returns the affected-row count from Execute, or RES_QUERY_ERROR when it throws.
        /// </summary>
        public int DeleteQuery(string queryName, Parameter[] arrayParam)
        {
            string pMethod = "DeleteQuery";
            int nRes = Utils.RES_QUERY_ERROR;

            try
            {
                nRes = m_dataAccess.QueryByName(queryName).Execute(arrayParam);
                m_log.Trace(pMethod + " > Delete ok");
            }
            catch (Exception ex)
            {
                m_log.Error(pMethod + " > ECCEZIONE: " + ex);
            }


            return nRes;

        }
        /// <summary>
        /// Returns num from the first row only. A null or empty result keeps RES_QUERY_ERROR, so
        /// "no rows" and "query failed" look the same.
        /// </summary>
        public long SelCountQuery(string queryName, Parameter[] arrayParam)
        {
            string pMethod = "SelCountQuery";
            System.Collections.Generic.IEnumerable<SelCount> res = null;
            long lRet = Utils.RES_QUERY_ERROR;

            try
            {
                res = m_dataAccess.QueryByName(queryName).GetData<SelCount>(arrayParam);
                if (res != null && res.Any())
                {
                    lRet = res.First().num;
                }

                m_log.Trace(pMethod + " > Select COUNT ok");
            }
            catch (Exception ex)
            {
                m_log.Error(pMethod + " > ECCEZIONE: " + ex);
            }



            return lRet;


        }
        /// <summary>
        /// Runs the fixed query name "SelLastInsertRowid" with no parameters and returns the id of
        /// its first row, or RES_QUERY_ERROR when there is no row or the query throws.
        /// </summary>
        public long SelLastInsertRowidQuery()
        {
            string pMethod = "SelLastInsertRowidQuery";
            string queryName = "SelLastInsertRowid";
            System.Collections.Generic.IEnumerable<SelRowid> res = null;
            long lRet = Utils.RES_QUERY_ERROR;

            try
            {
                res = m_dataAccess.QueryByName(queryName).GetData<SelRowid>();
                if (res != null && res.Any())
                {
                    lRet = res.First().id;
                }

                m_log.Trace(pMethod + " > Select ROWID ok");
            }
            catch (Exception ex)
            {
                m_log.Error(pMethod + " > ECCEZIONE: " + ex);
            }


            return lRet;


        }


        /// <summary>
        /// Unlike the query methods, this does not catch, so an unconnected instance throws here.
        /// </summary>
        public bool IsConnected()
        {
            return m_dataAccess.IsConnected;
        }



    }
}
