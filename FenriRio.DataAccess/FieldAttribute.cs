/*
 * Names the result column a DataObject property is filled from; the match ignores case.
 */
using System;

namespace FenriRio.DataAccess
{
    [AttributeUsage(AttributeTargets.Property)]
    public class FieldAttribute : Attribute
    {
        public string Name { get; private set; }

        public FieldAttribute(string name)
        {
            Name = name;
        }
    }
}
