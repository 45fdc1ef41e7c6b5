/*
 * Enumerates twelve result kinds, scalar types plus Cursor, numbered 0 to 11 in declared order.
 */
namespace FenriRio.DataAccess
{
    public enum ResultType
    {
        Char,
        Byte,
        Short,
        Integer,
        Long,
        Single,
        Double,
        String,
        Boolean,
        Cursor,
        Decimal,
        DateTime
    }
}
