/*
 * Lets callers commit or roll back work begun on a DbCommandExecutor's connection.
 */
namespace Agilent.B1500.Library.Schema
{
    public interface IDbTransaction
    {
        void Commit();
        void Rollback();
    }
}
