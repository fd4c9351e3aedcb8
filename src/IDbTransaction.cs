namespace Agilent.B1500.Library.Schema
{
    /// <summary>Transaction interface.</summary>
    public interface IDbTransaction
    {
        /// <summary>To settle a change ofr DB transaction.</summary>
        void Commit();

        /// <summary>To abort a change for DB from transaction.</summary>
        void Rollback();
    }
}
