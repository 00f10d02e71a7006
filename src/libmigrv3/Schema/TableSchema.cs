namespace Agilent.B1500.Library.Schema
{
    /// <summary>
    /// properties has no declared type, so each value keeps the storage class it was inserted with.
    /// </summary>
    public class TableSchema
    {
        /// <summary>Tables of a profile.db: its modules and their dependencies. </summary>
        public const string ModuleTables =
            "CREATE TABLE modules(guid TEXT, class TEXT, properties, path TEXT, md5sum TEXT);" +
            "CREATE TABLE dependencies(parent TEXT, child TEXT);";
    }
}
