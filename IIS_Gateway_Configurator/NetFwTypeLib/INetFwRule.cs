/*
 * Empty base interface that INetFwRule2 extends and that INetFwRules.Add accepts.
 */
using System;
using System.Runtime.InteropServices;

namespace NetFwTypeLib
{
    [ComImport]
    [Guid("AF230D27-BABA-4E42-ACED-F524F22CFCE2")]
    [TypeIdentifier]
    public interface INetFwRule
    {
    }
}
