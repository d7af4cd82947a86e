/*
 * Manages a SQLite file with a BackupSnapshot table of item records keyed by hash, holding
 * modification date, size, path and flags. CreateDB opens its own short-lived connection only to
 * create the table; every other method uses the shared _connection opened by ConnectDB. InsertInDB
 * needs ConnectDB and InitInsert to have run first. Wrapping the inserts between BeginTransaction
 * and EndTransaction commits them as one SQLite transaction. Failures come back as false rather
 * than as exceptions, except in InitInsert.
 */
using System;
using System.Data.SQLite;
using System.Data.Common;
using JalteTra;
using Dalvonia.CommonTypes;

namespace Dalvonia.RestoreManager
{
    class MiniDBManager
    {
        /// <summary>
        /// One row of BackupSnapshot; fields map in order to the hash, moddate, size, ItemPath and
        /// flags columns.
        /// </summary>
        public struct DBItem
        {
            public string Hash;
            public DateTime ModDate;
            public UInt64 Size;
            public string Path;
            public Int64 Flags;
        };

        private readonly string _dbPath = null;
        private SQLiteConnection _connection = null;

        /// <summary>
        /// Parameters bound to _insertCommand; InitInsert replaces them all, and InsertInDB refills
        /// them for each row.
        /// </summary>
        private SQLiteParameter _idParam = null;
        private SQLiteParameter _dateParam = null;
        private SQLiteParameter _sizeParam = null;
        private SQLiteParameter _flagsParam = null;
        private SQLiteParameter _pathParam = null;

        private SQLiteCommand _insertCommand = null;

        public MiniDBManager(string dbPath)
        {
            _dbPath = dbPath;
        }

        public bool CreateDB()
        {
            if (string.IsNullOrEmpty(_dbPath))
                return false;
            // Records whether Open succeeded so the failure path closes the connection only if it
            // was opened.
            bool connected = false;
            // Create SQLite Connection string builders
            DbConnectionStringBuilder connStr = new SQLiteConnectionStringBuilder();
            connStr.Add("Data Source", _dbPath);
            SQLiteConnection connection = new SQLiteConnection(connStr.ConnectionString);
            try
            {
                // Open the connection
                connection.Open();
                connected = true;

                // Create the table
                DbCommand sqlite_cmd = new SQLiteCommand(connection);
                // hash is the primary key, so each hash has at most one row; moddate is declared
                // TEXT, and the integer that InsertInDB supplies is stored as its decimal text
                // under SQLite's TEXT affinity.
                sqlite_cmd.CommandText = "CREATE TABLE IF NOT EXISTS BackupSnapshot (hash TEXT PRIMARY KEY , moddate TEXT, size INTEGER ,ItemPath TEXT, flags INTEGER)";
                sqlite_cmd.ExecuteNonQuery();

                connection.Close();

                return true;
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("Failed creating database: "+_dbPath, LogActionStatus.Error, LogActionType.File);
                CoreStaticMembers.ologger.LogToFile("Exception Message: " + e.Message, LogActionStatus.Error, LogActionType.File);
            }

            // Reached only after an exception; an opened connection is closed before reporting
            // failure.
            if (connected)
                connection.Close();
            return false;
        }

        public bool ConnectDB()
        {
            SQLiteConnectionStringBuilder connStr;
            try
            {
                connStr = new SQLiteConnectionStringBuilder();
                connStr.Add("Data Source", _dbPath);
                // Each call creates and opens a new connection and stores it in the field.
                _connection = new SQLiteConnection(connStr.ConnectionString);
                _connection.Open();
            }
            catch
            {
                return false;
            }
            return true;
        }

        public bool DisconnectDB()
        {
            try
            {
                // If ConnectDB never ran, _connection is null; the resulting exception is caught
                // and false is returned.
                _connection.Close();
            }
            catch
            {
                return false;
            }
            return true;
        }

        public bool BeginTransaction()
        {
            try
            {
                // BEGIN opens a deferred transaction on the shared connection; without it SQLite
                // commits each insert on its own.
                SQLiteCommand beginTransactionCommand = new SQLiteCommand("BEGIN", _connection);
                beginTransactionCommand.ExecuteNonQuery();
                beginTransactionCommand.Dispose();
            }
            catch
            {
                return false;
            }
            return true;
        }

        public bool EndTransaction()
        {
            try
            {
                // In SQLite, END is the same as COMMIT and makes all inserts since BEGIN durable
                // at once.
                SQLiteCommand beginTransactionCommand = new SQLiteCommand("END", _connection);
                beginTransactionCommand.ExecuteNonQuery();

                beginTransactionCommand.Dispose();
            }
            catch
            {
                return false;
            }
            return true;
        }

        public bool InitInsert()
        {
            // Values are positional in the table's column order; "insert or replace" makes a row
            // with an existing hash replace the old row instead of failing.
            _insertCommand = new SQLiteCommand("insert or replace into BackupSnapshot values(@hash,@moddate,@size ,@ItemPath, @flags)", _connection);

            _idParam = _insertCommand.CreateParameter();
            _idParam.ParameterName = "@hash";
            _insertCommand.Parameters.Add(_idParam);

            _dateParam = _insertCommand.CreateParameter();
            _dateParam.ParameterName = "@moddate";
            _insertCommand.Parameters.Add(_dateParam);

            _sizeParam = _insertCommand.CreateParameter();
            _sizeParam.ParameterName = "@size";
            _insertCommand.Parameters.Add(_sizeParam);

            _pathParam = _insertCommand.CreateParameter();
            _pathParam.ParameterName = "@ItemPath";
            _insertCommand.Parameters.Add(_pathParam);

            _flagsParam = _insertCommand.CreateParameter();
            _flagsParam.ParameterName = "@flags";
            _insertCommand.Parameters.Add(_flagsParam);

            return true;
        }

        public void DeInitInsert()
        {
            try
            {
                // Errors are ignored, including the null case when InitInsert never ran.
                _insertCommand.Dispose();
            }
            catch
            {

            }
        }

        public bool InsertInDB(DBItem item)
        {
            try
            {
                _idParam.Value = item.Hash;
                // Stored as a Windows file time, 100-nanosecond ticks since 1601-01-01 UTC, so
                // 1601-01-01 00:00 UTC becomes 0; a date before 1601 throws, and the method
                // returns false.
                _dateParam.Value = item.ModDate.ToFileTimeUtc();
                _sizeParam.Value = item.Size;
                _pathParam.Value = item.Path;
                _flagsParam.Value = item.Flags;
                // The same prepared command runs again with the values just set.
                _insertCommand.ExecuteNonQuery();

                return true;
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("Failed inserting into DB", LogActionStatus.Error, LogActionType.File);
                CoreStaticMembers.ologger.LogToFile("Exception: " + e.Message, LogActionStatus.Error, LogActionType.File);
            }
            return false;
        }
    }
}
