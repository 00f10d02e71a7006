/*
 * Wraps one SQLite connection that is opened when the object is built and closed on Dispose.
 * CreateNew is the only way to build one, and it creates the database file if it is absent.
 * Statements run through ExecuteNonQuery. BeginTransaction hands out an IDbTransaction whose
 * Commit or Rollback acts on that same connection, so the executor must outlive any transaction it
 * returns.
 */
namespace Agilent.B1500.Library.Schema
{
    using System;
    using Microsoft.Data.Sqlite;

    public class DbCommandExecutor : IDisposable
    {
        private readonly SqliteConnection connection;

        /// <summary>
        /// Private, so instances come only from CreateNew; the connection stays open for the
        /// object's whole lifetime.
        /// </summary>
        private DbCommandExecutor( string connectionString )
        {
            this.connection = new SqliteConnection(connectionString);
            this.connection.Open();
        }

        /// <summary>Creates a new database file at path and opens it. </summary>
        public static DbCommandExecutor CreateNew( string path )
        {
            SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder();
            builder.DataSource = path;
            builder.Mode       = SqliteOpenMode.ReadWriteCreate;
            // With pooling off, disposing the connection closes the file instead of returning it
            // to the pool, so the file can be moved or deleted afterwards.
            builder.Pooling    = false;
            return new DbCommandExecutor(builder.ToString());
        }

        /// <remarks>sql may hold several statements. CreateCommand joins the command to the
        /// connection's open transaction, if any. </remarks>
        public void ExecuteNonQuery( string sql )
        {
            using ( SqliteCommand command = this.connection.CreateCommand() )
            {
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }

        public IDbTransaction BeginTransaction()
        {
            // Callers see only Commit and Rollback, not the underlying SqliteTransaction.
            return new Transaction(this.connection.BeginTransaction());
        }

        public void Dispose()
        {
            // Closes the connection; any transaction still open on it is then neither committed
            // nor reusable.
            this.connection.Dispose();
        }

        private class Transaction : IDbTransaction
        {
            private readonly SqliteTransaction transaction;

            public Transaction( SqliteTransaction transaction )
            {
                this.transaction = transaction;
            }

            public void Commit()
            {
                this.transaction.Commit();
            }

            public void Rollback()
            {
                this.transaction.Rollback();
            }
        }
    }
}
