/*
 * Opens SQLite connections with shared cache, WAL journaling, NORMAL synchronous mode and
 * incremental auto-vacuum, and wraps single statements, free-page counts, incremental vacuum and
 * round-trip date text.
 */
using Microsoft.Data.Sqlite;
using NLog;
using System;
using System.Data.Common;
using System.Globalization;

namespace home_file_manager
{
    public static class SqliteUtil
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// defaultTimeout goes into the connection string's DefaultTimeout, in seconds.
        /// </summary>
        public static SqliteConnection OpenConnection(string dataSource, int defaultTimeout = 5 /*[sec]*/)
        {
            SqliteConnection connection = null;
            try
            {
                connection = new SqliteConnection(new SqliteConnectionStringBuilder
                {
                    DataSource = dataSource,
                    DefaultTimeout = defaultTimeout, // コネクションの取得のタイムアウト時間 default: 30 [sec]
                    Mode = SqliteOpenMode.ReadWriteCreate,
                    Cache = SqliteCacheMode.Shared, // 複数スレッドで共有するため
                }.ToString());
                connection.Open();

                // https://www.sqlite.org/pragma.html
                ExecuteScalar(connection, "PRAGMA journal_mode = WAL");
                ExecuteNonQuery(connection, "PRAGMA synchronous = NORMAL");
                ExecuteNonQuery(connection, "PRAGMA auto_vacuum = INCREMENTAL");

                return connection;
            }
            catch (Exception e)
            {
                _logger.ForErrorEvent()
                    .Exception(e)
                    .Log();
                // Closes a connection that was created or half opened, then rethrows the original
                // exception with its stack intact.
                connection?.Close();
                throw;
            }
        }

        // https://www.sqlite.org/pragma.html
        public static void ExecuteNonQuery(SqliteConnection connection, string sqlText)
        {
            // Each call creates and disposes its own command, so callers share only the
            // connection.
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sqlText;
                command.ExecuteNonQuery();
            }
        }

        public static object ExecuteScalar(SqliteConnection connection, string sqlText)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sqlText;
                return command.ExecuteScalar();
            }
        }

        public static object PragmaFreelistCount(SqliteConnection connection)
        {
            // Returns the number of unused pages as a boxed value from ExecuteScalar.
            return ExecuteScalar(connection, "PRAGMA freelist_count");
        }

        // n can be 0.
        public static void PragmaIncrementalVacuum(SqliteConnection connection, long n)
        {
            // With n of 0, SQLite frees the whole freelist.
            ExecuteNonQuery(connection, $"PRAGMA incremental_vacuum({n})");
        }

        // .NET の Date は UTC にする
        public static string DateTimeToText(DateTime dateTime)
        {
            // The "o" round-trip format keeps the Kind: a UTC value ends in "Z" and a local value
            // carries its offset.
            return dateTime.ToString("o");
        }

        public static DateTime DateTimeFromText(string text)
        {
            // AdjustToUniversal returns UTC: text with a "+09:00" offset comes back nine hours
            // earlier with Kind Utc.
            return DateTime.ParseExact(text, "o", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
        }
    }
}
