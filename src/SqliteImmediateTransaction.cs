/*
 * Wraps an IMMEDIATE SQLite transaction for use in a using block: construction begins it, Commit
 * or Rollback ends it once, and Dispose rolls back anything that was not committed.
 */
using Microsoft.Data.Sqlite;
using System;

namespace home_file_manager
{
    public class SqliteImmediateTransaction : IDisposable
    {
        private readonly SqliteConnection _connection;
        private bool _done = false;

        public SqliteImmediateTransaction(SqliteConnection connection)
        {
            // BEGIN runs before the field is assigned; if it throws, no instance exists to
            // dispose.
            SqliteUtil.ExecuteNonQuery(connection, "BEGIN IMMEDIATE TRANSACTION");
            _connection = connection;
        }

        public void Commit()
        {
            // _done makes any second ending a no-op, so Dispose after Commit does nothing.
            if (_connection == null || _done) return;
            SqliteUtil.ExecuteNonQuery(_connection, "COMMIT TRANSACTION");
            _done = true;
        }

        public void Rollback()
        {
            if (_connection == null || _done) return;
            SqliteUtil.ExecuteNonQuery(_connection, "ROLLBACK TRANSACTION");
            _done = true;
        }

        public void Dispose()
        {
            Rollback();
        }
    }
}
