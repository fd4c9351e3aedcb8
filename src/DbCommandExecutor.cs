namespace Agilent.B1500.Library.Schema
{
    using System;
    using System.Data.SQLite;
    using System.IO;
    using System.Threading;
    /// <summary>
    /// Execute database commands.
    /// </summary>
    /// <remarks>
    /// SQLite3 Syntax
    /// - http://www.sqlite.org/lang.html
    /// </remarks>
    public class DbCommandExecutor : IDisposable
    {
        #region Free List Count Limit

        /// <summary>
        /// free page count
        /// </summary>
        private const int FREELIST_COUNT_LIMIT = 1024;

        #endregion

        #region Private Fields

        /// <summary>
        /// SQlite DB connection.
        /// </summary>
        private readonly SQLiteConnection connection;

        /// <summary>
        /// DB transaction controller.
        /// </summary>
        private readonly DbTransactionController transactor;

        #region Notifications

        /// <summary>
        /// Fires on Transaction begining.
        /// </summary>
        private EventHandler transacted;

        /// <summary>
        /// Fires on Commit executing.
        /// </summary>
        private EventHandler committed;

        /// <summary>
        /// Fires on Rollback executing.
        /// </summary>
        private EventHandler rollbacked;

        #endregion

        /// <summary>
        /// Disposed or not.
        /// </summary>
        private bool disposed;

        #endregion

        /// <summary>Yet another constructor.</summary>
        /// <param name="connection">A SQLite database connection.</param>
        private DbCommandExecutor(SQLiteConnection connection)
        {
            this.connection = connection;
            this.transactor = new DbTransactionController(this);

            // Handlers start as a no-op so the events can be raised without a null check even when
            // nobody subscribed.
            this.transacted = Fallback;
            this.committed = Fallback;
            this.rollbacked = Fallback;

            this.disposed = false;                                                                                                            // Mark as not disposed.
        }


        #region Destructor and Methods for IDisposable Implementation


        #region Events


        /// <summary>
        /// Register the fire to this event if you want to fire on Transaction beginning.
        /// </summary>
        public event EventHandler Transacted
        {
            add { this.transacted += value; }
            remove { this.transacted -= value; }
        }

        /// <summary>
        /// Register the fire to this event if you want to fire on Transaction commiting.
        /// </summary>
        public event EventHandler Committed
        {
            add { this.committed += value; }
            remove { this.committed -= value; }
        }

        /// <summary>
        /// Register the fire to this event if you want to fire on Transaction rollbacking.
        /// </summary>
        public event EventHandler Rollbacked
        {
            add { this.rollbacked += value; }
            remove { this.rollbacked -= value; }
        }

        #endregion

        /// <summary>
        /// Release unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);                                                                                                               // Release managed/unmanaged resources.
            System.GC.SuppressFinalize(this);                                                                                                 // Tell not to call destructor. Suppress to call destructor.
        }

        /// <summary>Disposing the database connection and the object.</summary>
        /// <param name="disposing">true if managed resource , otherwise false.</param>
        private void Dispose(bool disposing)                                                                                                  // Clear resouces by its parameter value.
        {
            // Repeated Dispose calls are harmless; the controller is released before the
            // connection it depends on.
            if (this.disposed == false)                                                                                                       // If we haven't disposed yet.
            {
                if (disposing)                                                                                                                // If fired not by destructor.
                {
                    this.transactor.Dispose();
                    this.connection.Dispose();                                                                                                // Disposing connection.
                }
            }

            this.disposed = true; 
        }

        #endregion

        #region Execute Command


        /// <summary>Execute SQL command.</summary>
        /// <param name="sqlcommand">Command string to execute.</param>
        public void ExecuteNonQuery(string sqlcommand)
        {
            try                                                                                                                               // If there's no exception.
            {
                using (SQLiteCommand command = this.connection.CreateCommand())
                {
                    command.CommandText = sqlcommand;                                                                                         // Set SQL.
                    command.ExecuteNonQuery();                                                                                                // Execute the command.
                }
            }
            catch (SQLiteException ex)                                                                                                        // If an exception is fired.
            {
                // Only SQLiteException is translated; other exceptions, such as a null command
                // text, pass through unchanged.
                throw new DbCommandExecutionException(ex.Message);                                                                            // Throw exception of Schema.Library.
            }
        }

        /// <summary>Execute select query.</summary>
        /// <param name="sqlcommand">Command string to execute.</param>
        /// <returns>Resulted record X attribute table.</returns>
        /// <remarks>
        /// Do not forget to dispose the returned DataReader.
        /// </remarks>
        public DbDataReader ExecuteQuery(string sqlcommand)
        {
            try
            {
                using (SQLiteCommand command = this.connection.CreateCommand())
                {
                    command.CommandText = sqlcommand;                                                                                         // Set SQL.
                    // The reader outlives the disposed command and keeps the connection busy until
                    // the caller disposes the returned DbDataReader.
                    return new DbDataReader(command.ExecuteReader());                                                                                 // Execute the command.
                }
            }
            catch (SQLiteException ex)                                                                                                        // If an exception is fired.
            {
                throw new DbCommandExecutionException(ex.Message);                                                                            // Throw exception of Schema.Library.
            }
        }

        /// <summary>Execute the command to retrieve the value of a field.</summary>
        /// <param name="sqlcommand">Command string to execute.</param>
        /// <returns>Object type instance to be cast.</returns>
        public object ExecuteScalar(string sqlcommand)
        {
            try                                                                                                                               // If there's no exception.
            {
                using (SQLiteCommand command = this.connection.CreateCommand())
                {
                    command.CommandText = sqlcommand;                                                                                         // Set SQL.
                    // Returns null when the query yields no rows; callers cast or convert the
                    // result themselves.
                    return command.ExecuteScalar();                                                                                           // Execute the command.
                }
            }
            catch (SQLiteException ex)                                                                                                        // If an exception is fired.
            {
                throw new DbCommandExecutionException(ex.Message);                                                                            // Throw exception of Schema.Library.
            }
        }

        #endregion

        #region Transaction Control

        /// <summary>
        /// Begin Transaction.
        /// </summary>
        /// <returns>Created transaction.</returns>
        public IDbTransaction BeginTransaction()
        {
            var result = this.transactor.Transact();                                                                                          // Call the method of controller and remain the result.

            // A NullDbTransaction means another transaction is already open; it raises no events
            // and its Commit and Rollback do nothing, so the outer transaction alone decides the
            // outcome.
            if (result is DbTransaction)                                                                                                      // If the returned instance is a DbTransaction type.
            {
                DbTransaction transaction = result as DbTransaction;
                try
                {
                    // The transaction is already open in the database here, so a throwing
                    // Transacted handler must roll it back; otherwise the controller would stay
                    // marked as transacting and every later BeginTransaction would get a
                    // NullDbTransaction.
                    this.transacted(this, new EventArgs());
                }
                catch
                {
                    transaction.Rollback();
                    throw;
                }

                // Commit and rollback notices are wired only after Transacted succeeded, so a
                // transaction rolled back above never raises Rollbacked through this executor.
                transaction.Committed += new EventHandler(this.CommittedEventHandler);                                                        // Register handler on Commit action.
                transaction.Rollbacked += new EventHandler(this.RollbackedEventHandler);                                                      // Register handler on Rollback action.
            }

            return result;                                                                                                                    // Sync returning with calling.
        }

        /// <summary>Reserved for internal usage.</summary>
        /// <param name="sender">Sender object.</param>
        /// <param name="e">Event Objects.</param>
        private void CommittedEventHandler(object sender, EventArgs e)
        {
            this.committed(sender, e);
        }

        /// <summary>Reserved for internal usage.</summary>
        /// <param name="sender">Sender object.</param>
        /// <param name="e">Event Objects.</param>
        private void RollbackedEventHandler(object sender, EventArgs e)
        {
            this.rollbacked(sender, e);
        }

        #endregion

        #region Static Methods

        /// <summary>Open the Sql Lite DB file.</summary>
        /// <param name="dbpath">Full path to the file.</param>
        /// <returns>The DbCommandExecutor type instance.</returns>
        /// <exception cref="FileNotFoundException">No filer found in the specified place.</exception>
        /// <exception cref="DbCommandExecutionException">Failed in db opening.</exception>
        public static DbCommandExecutor Open(string dbpath)
        {
            // The existence check comes first because New=False alone does not stop the provider
            // from creating an empty file at a wrong path.
            if (!File.Exists(dbpath))
            {
                throw new FileNotFoundException(dbpath);                                                                                      // Throw exception of System.IO.
            }

            // Cache Size is given in pages, so the resulting memory depends on the file's page
            // size.
            var connectionString = string.Format("Data Source={0};Version=3;New=False;Cache Size=16000;", dbpath);                           // Foromat the connection string.

            SQLiteConnection connection = null;
            try
            {
                connection = new SQLiteConnection(connectionString);
                connection.Open();
                return new DbCommandExecutor(connection);                                                                                     // Create DbCommandExecutor.
            }
            catch (SQLiteException ex)
            {
                if (connection != null) { connection.Dispose(); }
                throw new DbCommandExecutionException(ex.Message);                                                                            // Throw exception of Schema.Library.
            } 
        }

        /// <summary>CReate a new Sql Lite DB file.</summary>
        /// <param name="dbpath">Full path to the database file.</param>
        /// <returns>The DbCommandExecutor type instance.</returns>
        /// <exception cref="DbCommandExecutionException">Failed in db opening.</exception>
        public static DbCommandExecutor CreateNew(string dbpath)
        {
            // No existence check here; opening a path that already holds a database is left to the
            // provider's handling of New=True.
            var connectionString = string.Format("Data Source={0};Version=3;New=True;Cache Size=16000;", dbpath);                            // Foromat the connection string.

            SQLiteConnection connection = null;
            try
            {
                connection = new SQLiteConnection(connectionString);
                connection.Open();
                return new DbCommandExecutor(connection);                                                                                     // Create DbCommandExecutor.

            }
            catch (SQLiteException ex)
            {
                if (connection != null) { connection.Dispose(); }
                throw new DbCommandExecutionException(ex.Message);                                                                            // Throw exception of Schema.Library.
            } 
        }

        /// <summary>
        /// Compact DB when the free page count exceeds the limit.
        /// </summary>
        /// <param name="dbpath">DB full path.</param>
        public static void Compact(string dbpath)
        {
            using (DbCommandExecutor exec = DbCommandExecutor.Open(dbpath))
            {
                // freelist_count is the number of unused pages in the file; with the limit of 1024
                // and, say, 4096-byte pages, compaction starts only once more than 4 MiB is free.
                var freelistCount = Convert.ToInt32(exec.ExecuteScalar("PRAGMA freelist_count"));
                if (freelistCount <= FREELIST_COUNT_LIMIT) { return; }
                // VACUUM rewrites the whole file and cannot run inside an open transaction, so
                // Compact opens its own short-lived connection.
                exec.ExecuteNonQuery("VACUUM;");
            }
        }

        /// <summary>Customized Fallback EventHander.</summary>
        /// <param name="sender">Dummy object.</param>
        /// <param name="e">Dummy object.</param>
        private static void Fallback(object sender, EventArgs e) { }

        #endregion

        /// <summary>Return the managed thread number.</summary>
        /// <returns>The number.</returns>
        private int GetThreadNumber()
        {
            // The hash code of a Thread object equals its managed thread id, which is why it
            // serves as a thread number.
            return Thread.CurrentThread.GetHashCode();
        }
    }
}
