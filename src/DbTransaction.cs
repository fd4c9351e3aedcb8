namespace Agilent.B1500.Library.Schema
{
    using System;

    /// <summary>Transaction type.</summary>
    /// <remarks>
    /// This class is for DB transacion.<br/>
    /// It operates only when executor object reference is not null.
    /// </remarks>
    public class DbTransaction : IDbTransaction
    {
        /// <summary>
        /// Command executor.
        /// </summary>
        private readonly DbCommandExecutor executor;

        /// <summary>
        /// evnet commited.
        /// </summary>
        private EventHandler committed = null;

        /// <summary>
        /// event rollbacked.
        /// </summary>
        private EventHandler rollbacked = null;

        /// <summary>
        /// event transacted.
        /// </summary>
        private EventHandler transacted = null;

        /// <summary>
        /// indicate now is transacting or not.
        /// </summary>
        private bool transacting;

        /// <summary>Yet another constructor.</summary>
        /// <param name="executor">Target to be transacted.</param>
        public DbTransaction(DbCommandExecutor executor)
        {
            this.executor = executor;
            // The BEGIN runs in the constructor, so a DbTransaction is open from the moment it
            // exists; if this throws, transacting stays unset and no object is returned.
            this.executor.ExecuteNonQuery("BEGIN TRANSACTION;");
            this.transacting = true;

            this.committed = Fallback;
            this.rollbacked = Fallback;
            this.transacted = Fallback;
        }

        #region Methods

        /// <summary>
        /// Register dummy committed eventhadler for activate a event model.
        /// </summary>
        public event EventHandler Committed
        {
            // Adding to a null delegate already yields the value alone, so both branches give the
            // same result.
            add { this.committed = this.committed != null ? this.committed + value : value; }
            remove { this.committed -= value; }
        }

        /// <summary>
        /// Register dummy rollbacked eventhandler for activate a event model.
        /// </summary>
        public event EventHandler Rollbacked
        {
            add { this.rollbacked = this.rollbacked != null ? this.rollbacked + value : value; }
            remove { this.rollbacked -= value; }
        }

        /// <summary>
        /// Register dummy transacted eventhadler for activate a event model.
        /// </summary>
        public event EventHandler Transacted
        {
            add { this.transacted = this.transacted != null ? this.transacted + value : value; }
            remove { this.transacted -= value; }
        }

        #endregion

        #region IDbTransaction Members

        /// <summary>
        /// Commit current transaction only once.
        /// </summary>
        public void Commit()
        {
            // Commit and Rollback act only once; after either, both calls return at once.
            if (!this.transacting) { return; }
            // If COMMIT fails, the transaction stays open and no event is raised, so the caller
            // can still roll it back.
            this.executor.ExecuteNonQuery("COMMIT TRANSACTION;");
            try
            {
                this.committed(this, new EventArgs());

            }
            finally
            {
                this.transacting = false;
                // Transacted is raised on both commit and rollback; the controller uses it to
                // release its single-transaction slot.
                this.transacted(this, new EventArgs()); 
            }
        }

        /// <summary>
        /// Rollback current transaction only once.
        /// </summary>
        public void Rollback()
        {
            if (!this.transacting) { return; }
            try
            {
                this.executor.ExecuteNonQuery("ROLLBACK TRANSACTION;");
                this.rollbacked(this, new EventArgs());
            }
            finally
            {
                this.transacting = false;
                this.transacted(this, new EventArgs());
            }
        }

        #endregion

        /// <summary>Customized Fallback EventHander.</summary>
        /// <param name="sender">Dummy object.</param>
        /// <param name="e">Dummy object.</param>
        private static void Fallback(object sender, EventArgs e) { }
    }
}
