/*
 * A database-independent parameter that providers rename and bind when they build a command.
 */
using System.Data;

namespace FenriRio.DataAccess
{
    public class Parameter
    {
        public DbType DbType { get; set; }

        /// <summary>
        /// Defaults to Input; the three-argument constructor sets it explicitly.
        /// </summary>
        public ParameterDirection Direction { get; set; } = ParameterDirection.Input;

        public string ParameterName { get; set; }

        // -1: no limit (a provider cuts string and binary values to a Size of 0 or more).
        public int Size { get; set; } = -1;

        public string SourceColumn { get; set; }

        public bool SourceColumnNullMapping { get; set; }

        public object Value { get; set; }

        /// <summary>
        /// The name is given bare, for example param_x, and the provider adds its own prefix.
        /// </summary>
        public Parameter(string name, object value)
        {
            ParameterName = name;
            Value = value;
        }

        public Parameter(string name, object value, ParameterDirection direction) : this(name, value)
        {
            Direction = direction;
        }
    }
}
