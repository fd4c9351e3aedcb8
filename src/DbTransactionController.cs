namespace Agilent.B1500.Library.Schema
{
    using System;

    /// <summary>
    /// DbTransaction management.
    /// </summary>
    public class DbTransactionController : IDisposable
    {
        /// <summary>
        /// connection.
        /// </summary>
        private readonly DbCommandExecutor executor;

        /// <summary>
        /// Indicate transaction was stared or not.
        /// </summary>
        private bool transacting;

        /// <summary>
        /// Indicate that this object was disposed or not.
        /// </summary>
        private bool disposed;

        /// <summary>Yet another constructor.</summary>
        /// <param name="executor">Executor object.</param>
        public DbTransactionController(DbCommandExecutor executor)
        {
            this.executor = executor;
            this.transacting = false;
            this.disposed = false;                                                                                                            // Mark as not disposed.
        }

        #region IDisposable Members and Destructor

        /// <summary>Release resources.</summary>
        public void Dispose()
        {
            this.Dispose(true);                                                                                                               // Release managed/unmanaged resources.
            System.GC.SuppressFinalize(this);                                                                                                 // Tell not to call destructor. Suppress to call destructor.
        }

        /// <summary>Disposing the object.</summary>
        /// <param name="disposing">true if managed resource , otherwise false.</param>
        private void Dispose(bool disposing)                                                                                                  // Clear resouces by its parameter value.
        {
            this.disposed = true; 
        }

        #endregion

        /// <summary>
        /// Start transaction or return a NullDbTransaction.
        /// </summary>
        /// <returns>transaction object.</returns>
        public IDbTransaction Transact()
        {
            // Locking makes the check and set of transacting atomic, so two threads cannot both
            // start a real transaction on the shared connection.
            lock(this)
            {
                if (this.transacting == true)
                {
                    // A nested request gets a no-op transaction instead of a second BEGIN, which
                    // SQLite would reject inside an open transaction.
                    return new NullDbTransaction();
                }
                else
                {
                    // Marked only once BEGIN succeeded, so a refused BEGIN leaves the slot free.
                    var transaction = new DbTransaction(this.executor);
                    this.transacting = true;
                    transaction.Transacted += new EventHandler(this.TransactedEventHandler);
                    return transaction;
                }
            }
        }

        /// <summary>
        /// Event handler added at Transact method.
        /// </summary>
        /// <param name="sender">transaction type under controll.</param>
        /// <param name="e">event args.</param>
        private void TransactedEventHandler(object sender, EventArgs e)
        {
            lock(this)
            {
                // Raised after commit or rollback, in either outcome, so the next Transact call
                // starts a real transaction again.
                this.transacting = false; 
            }
        }
    }
}
