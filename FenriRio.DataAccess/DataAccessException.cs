/*
 * Raised for data access errors such as unknown queries or closed connections.
 */
using System;

namespace FenriRio.DataAccess
{
    public class DataAccessException : Exception
    {
        public DataAccessException(string message) : base(message)
        {
        }
    }
}
