// Stand-in for GDALib, the data access library that the converter was written against and that can't
// be had here. It holds only the members that SQLConverter calls, and does their work on MariaDB, which
// stands in for SQL Server, through MySqlConnector.
using System;
using System.Collections.Generic;
using System.Data;
using System.Text.RegularExpressions;
using System.Threading;
using MySqlConnector;

namespace GDALib
{
    /// <summary>
    /// What a cached command returns.
    /// </summary>
    public enum SqlCommandType
    {
        Scalar,
        NonQuery
    }

    /// <summary>
    /// Describes a failed execution.
    /// </summary>
    public class DatabaseAccessorEventArgs : EventArgs
    {
        public DatabaseAccessorEventArgs(string sql, Exception exception)
        {
            Sql = sql;
            Exception = exception;
        }

        /// <summary>
        /// SQL that failed.
        /// </summary>
        public string Sql { get; private set; }

        /// <summary>
        /// Error that it raised.
        /// </summary>
        public Exception Exception { get; private set; }
    }

    /// <summary>
    /// Runs SQL Server statements on MariaDB: at once, queued on a background thread, from a cache of
    /// named commands, or as a bulk of rows in one transaction. A synchronous call first waits for the
    /// statements queued before it, so statements run in the order they are given.
    /// </summary>
    public class DatabaseAccessor
    {
        private static Regex parameterRegex = new Regex("@\\w+", RegexOptions.Compiled);
        private static Regex identityRegex = new Regex("IDENTITY\\s*\\(\\s*1\\s*,\\s*1\\s*\\)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        private static Regex rebuildRegex = new Regex("ALTER\\s+INDEX\\s+ALL\\s+ON\\s+(.+?)\\s+REBUILD", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        private static Regex singleUserRegex = new Regex("ALTER\\s+DATABASE\\s+.+?\\s+SET\\s+SINGLE_USER\\s+WITH\\s+ROLLBACK\\s+IMMEDIATE\\s*;", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        private Queue<KeyValuePair<string, string>> asyncQueries = new Queue<KeyValuePair<string, string>>();
        private Dictionary<string, KeyValuePair<MySqlCommand, SqlCommandType>> cachedCommands = new Dictionary<string, KeyValuePair<MySqlCommand, SqlCommandType>>();
        private MySqlConnection cacheConnection;
        private string cacheConnectionString;
        private MySqlConnection bulkConnection;
        private MySqlTransaction bulkTransaction;
        private MySqlCommand bulkCommand;
        private List<object[]> bulkRows;
        private bool bulkStopOnError;

        /// <summary>
        /// Raised for each bulk row that fails.
        /// </summary>
        public event EventHandler<DatabaseAccessorEventArgs> BulkExecError;

        /// <summary>
        /// Raised for each queued statement that fails.
        /// </summary>
        public event EventHandler<DatabaseAccessorEventArgs> AsyncExecError;

        /// <summary>
        /// SQL Server connection string; Initial Catalog=Master means the server with no database chosen.
        /// </summary>
        public string ConnectionString { get; set; }

        public DatabaseAccessor(string connectionString)
        {
            ConnectionString = connectionString;
            Thread asyncThread = new Thread(RunAsyncQueries);
            asyncThread.IsBackground = true;
            asyncThread.Start();
        }

        /// <summary>
        /// Runs a query at once.
        /// </summary>
        /// <param name="sql">Query to run.</param>
        /// <returns>Rows that it returns.</returns>
        public DataTable ExecuteReader(string sql)
        {
            WaitForAsyncQueries();
            using (MySqlConnection connection = Open(ConnectionString))
            using (MySqlCommand command = CreateCommand(sql, connection))
            using (MySqlDataReader reader = command.ExecuteReader())
            {
                DataTable table = new DataTable();
                table.Load(reader);
                return table;
            }
        }

        /// <summary>
        /// Runs a statement at once.
        /// </summary>
        /// <param name="sql">Statement to run.</param>
        public void ExecuteNonQuery(string sql)
        {
            WaitForAsyncQueries();
            using (MySqlConnection connection = Open(ConnectionString))
            using (MySqlCommand command = CreateCommand(sql, connection))
            {
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Queues a statement to run on the connection string in force now.
        /// </summary>
        /// <param name="sql">Statement to run.</param>
        public void ExecuteNonQueryAsync(string sql)
        {
            lock (asyncQueries)
            {
                asyncQueries.Enqueue(new KeyValuePair<string, string>(ConnectionString, sql));
                Monitor.PulseAll(asyncQueries);
            }
        }

        /// <summary>
        /// Returns when every queued statement has run.
        /// </summary>
        public void WaitForAsyncQueries()
        {
            lock (asyncQueries)
            {
                while (asyncQueries.Count > 0)
                    Monitor.Wait(asyncQueries);
            }
        }

        /// <summary>
        /// Keeps a command under a name. Its parameters are the @names of the SQL in order of first appearance.
        /// </summary>
        /// <param name="name">Name of the command.</param>
        /// <param name="sql">SQL of the command.</param>
        /// <param name="type">What the command returns.</param>
        public void CacheCommand(string name, string sql, SqlCommandType type)
        {
            DeleteCachedCommand(name);
            cachedCommands[name] = new KeyValuePair<MySqlCommand, SqlCommandType>(CreateCommand(sql, null), type);
        }

        /// <summary>
        /// Runs a cached command.
        /// </summary>
        /// <param name="name">Name of the command.</param>
        /// <param name="result">The scalar, null when no row comes back, or the count of rows affected.</param>
        /// <param name="values">Parameter values, in the order of the parameters.</param>
        public void ExecuteCachedCommand(string name, ref object result, params object[] values)
        {
            KeyValuePair<MySqlCommand, SqlCommandType> cached = cachedCommands[name];
            WaitForAsyncQueries();
            if (cacheConnection == null || cacheConnectionString != ConnectionString)
            {
                EmptyCacheConnection();
                cacheConnection = Open(ConnectionString);
                cacheConnectionString = ConnectionString;
            }
            cached.Key.Connection = cacheConnection;
            Bind(cached.Key, values);
            if (cached.Value == SqlCommandType.Scalar)
                result = cached.Key.ExecuteScalar();
            else
                result = cached.Key.ExecuteNonQuery();
        }

        /// <summary>
        /// Drops a cached command.
        /// </summary>
        /// <param name="name">Name of the command.</param>
        public void DeleteCachedCommand(string name)
        {
            KeyValuePair<MySqlCommand, SqlCommandType> cached;
            if (cachedCommands.TryGetValue(name, out cached))
            {
                cached.Key.Dispose();
                cachedCommands.Remove(name);
            }
        }

        /// <summary>
        /// Drops every cached command and closes their connection.
        /// </summary>
        public void EmptyCache()
        {
            foreach (string name in new List<string>(cachedCommands.Keys))
                DeleteCachedCommand(name);
            EmptyCacheConnection();
        }

        private void EmptyCacheConnection()
        {
            if (cacheConnection != null)
                cacheConnection.Dispose();
            cacheConnection = null;
        }

        /// <summary>
        /// Opens a connection and a transaction for rows of one statement.
        /// </summary>
        /// <param name="sql">Statement that each row runs.</param>
        /// <param name="isolationLevel">Isolation level of the transaction.</param>
        /// <param name="stopOnError">Whether the first failing row rolls the transaction back.</param>
        /// <returns>False if the transaction can't be opened.</returns>
        public bool BeginBulkExecTrans(string sql, IsolationLevel isolationLevel, bool stopOnError)
        {
            WaitForAsyncQueries();
            try
            {
                bulkConnection = Open(ConnectionString);
                bulkTransaction = bulkConnection.BeginTransaction(isolationLevel);
            }
            catch (Exception)
            {
                CloseBulk();
                return false;
            }
            bulkCommand = CreateCommand(sql, bulkConnection);
            bulkCommand.Transaction = bulkTransaction;
            bulkRows = new List<object[]>();
            bulkStopOnError = stopOnError;
            return true;
        }

        /// <summary>
        /// Queues one row for the open bulk.
        /// </summary>
        /// <param name="values">Parameter values, in the order of the parameters.</param>
        public void EnqueForBulkExec(params object[] values)
        {
            bulkRows.Add(values);
        }

        /// <summary>
        /// Runs the queued rows and commits, or drops them and rolls back. Does nothing when no bulk is open.
        /// </summary>
        /// <param name="rollback">True to drop the rows.</param>
        public void EndBulkExec(bool rollback)
        {
            if (bulkConnection == null)
                return;
            try
            {
                for (int i = 0; !rollback && i < bulkRows.Count; i++)
                {
                    try
                    {
                        Bind(bulkCommand, bulkRows[i]);
                        bulkCommand.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        if (BulkExecError != null)
                            BulkExecError(this, new DatabaseAccessorEventArgs(bulkCommand.CommandText, ex));
                        rollback = bulkStopOnError;
                    }
                }
                if (rollback)
                    bulkTransaction.Rollback();
                else
                    bulkTransaction.Commit();
            }
            finally
            {
                CloseBulk();
            }
        }

        /// <summary>
        /// Closes every pooled connection.
        /// </summary>
        public void ClearAllConnectionPools()
        {
            MySqlConnection.ClearAllPools();
        }

        private void CloseBulk()
        {
            if (bulkConnection != null)
                bulkConnection.Dispose();
            bulkConnection = null;
            bulkTransaction = null;
            bulkCommand = null;
            bulkRows = null;
        }

        /// <summary>
        /// Runs the queued statements one by one, each on its own connection string.
        /// </summary>
        private void RunAsyncQueries()
        {
            while (true)
            {
                KeyValuePair<string, string> query;
                lock (asyncQueries)
                {
                    while (asyncQueries.Count == 0)
                        Monitor.Wait(asyncQueries);
                    query = asyncQueries.Peek();
                }
                try
                {
                    using (MySqlConnection connection = Open(query.Key))
                    using (MySqlCommand command = CreateCommand(query.Value, connection))
                    {
                        command.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    if (AsyncExecError != null)
                        AsyncExecError(this, new DatabaseAccessorEventArgs(query.Value, ex));
                }
                lock (asyncQueries)
                {
                    asyncQueries.Dequeue();
                    Monitor.PulseAll(asyncQueries);
                }
            }
        }

        /// <summary>
        /// Opens a MariaDB connection, in MSSQL mode, for a SQL Server connection string; Initial Catalog=Master
        /// becomes no database.
        /// </summary>
        private static MySqlConnection Open(string connectionString)
        {
            MySqlConnectionStringBuilder builder = new MySqlConnectionStringBuilder(connectionString);
            if (string.Equals(builder.Database, "Master", StringComparison.OrdinalIgnoreCase))
                builder.Database = string.Empty;
            MySqlConnection connection = new MySqlConnection(builder.ConnectionString);
            connection.Open();
            using (MySqlCommand command = new MySqlCommand("SET SESSION sql_mode='MSSQL,STRICT_ALL_TABLES'", connection))
            {
                command.ExecuteNonQuery();
            }
            return connection;
        }

        /// <summary>
        /// Turns the T-SQL that MariaDB lacks into its own, and adds the @names as parameters.
        /// </summary>
        private static MySqlCommand CreateCommand(string sql, MySqlConnection connection)
        {
            sql = singleUserRegex.Replace(sql, string.Empty);
            sql = rebuildRegex.Replace(sql, "OPTIMIZE TABLE $1");
            sql = identityRegex.Replace(sql, "AUTO_INCREMENT");
            MySqlCommand command = new MySqlCommand(sql, connection);
            foreach (Match match in parameterRegex.Matches(sql))
            {
                if (!command.Parameters.Contains(match.Value))
                    command.Parameters.Add(new MySqlParameter(match.Value, null));
            }
            return command;
        }

        private static void Bind(MySqlCommand command, object[] values)
        {
            for (int i = 0; i < values.Length; i++)
                command.Parameters[i].Value = values[i];
        }
    }
}
