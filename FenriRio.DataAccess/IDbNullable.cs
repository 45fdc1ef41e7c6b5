/*
 * Lets a nullable value copy itself with a new value and report its underlying type.
 */
using System;

namespace FenriRio.DataAccess
{
    public interface IDbNullable
    {
        IDbNullable CopyWithNewValue(object value);
        Type GetUnderlyingType();
    }
}
