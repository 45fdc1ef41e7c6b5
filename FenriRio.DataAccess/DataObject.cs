namespace FenriRio.DataAccess
{
    // Base of the classes a query's rows are read into (GetData<T>): each property marked with
    // [Field("COLUMN")] is filled from the column of that name.
    public abstract class DataObject
    {
    }
}
