namespace Agilent.B1500.Library.Schema
{
    /// <summary>
    /// null Dbtransaction no change.
    /// </summary>
    public class NullDbTransaction : IDbTransaction
    {
        /// <summary>
        /// no change.
        /// </summary>
        public void Commit() { }

        /// <summary>
        /// no change.
        /// </summary>
        public void Rollback() { }
    }
}
