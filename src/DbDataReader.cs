namespace Agilent.B1500.Library.Schema
{
    using System;
    using System.Data.SQLite;
    using System.Threading;
    
    /// <summary>
    /// Wrapper class for SQLiteDataReader.
    /// </summary>
    public class DbDataReader : IDisposable
    {
        /// <summary>
        /// SQLiteDataReader object instance.
        /// </summary>
        public readonly SQLiteDataReader reader;

        /// <summary>
        /// Disposed or not.
        /// </summary>
        private bool disposed;

        /// <summary>Yet another constructor.</summary>
        /// <param name="reader">SQLiteDataReader object.</param>
        public DbDataReader(SQLiteDataReader reader)
        {
            this.reader = reader;
            this.disposed = false;
        }


        #region Destructor and Methods for IDisposable Implementation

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
            if (this.disposed == false)                                                                                                       // If we haven't disposed yet.
            {
                if (disposing)                                                                                                                // If fired not by destructor.
                {
                    // Closing the reader releases the statement so the connection can run further
                    // commands or commit.
                    this.reader.Dispose();                                                                                                    // Disposing connection.
                }
            }

            this.disposed = true; 
        }

        #endregion

        /// <summary>Advances the DbDataReader to the next record.</summary>
        /// <returns>true if there is more row, otherwise false.</returns>
        public bool Read()
        {
            try
            {
                // Must be called once before reading the first row; the getters below read the
                // current row only.
                return this.reader.Read();
            }
            catch (SQLiteException ex)
            {
                throw new DbCommandExecutionException(ex.Message);                                                                            // Throw exception of Schema.Library.
            }
        }

        /// <summary>Return the object value is null or not.</summary>
        /// <param name="index">0-based index for JAGGED array- current row/column.</param>
        /// <returns>true if null, used for nullable types.</returns>
        public bool IsDBNull(int index)
        {
            try
            {
                // Call this before GetInt32 or GetString on nullable columns such as path, since
                // those getters do not return null-friendly values.
                return reader.IsDBNull(index);
            }
            catch (SQLiteException ex)
            {
                throw new DbCommandExecutionException(ex.Message);                                                                            // Throw exception of Schema.Library.
            }
        }

        /// <summary>Returns the value of the element in the current row as an int32 type object.</summary>
        /// <param name="index">0-based index for JAGGED array- current row/column.</param>
        /// <returns>Int32 value on the element.</returns>
        public int GetInt32(int index)
        {
            try
            {
                // Exceptions other than SQLiteException, such as a bad index or a failed cast, are
                // not translated and reach the caller as they are.
                return reader.GetInt32(index);
            }
            catch (SQLiteException ex)
            {
                throw new DbCommandExecutionException(ex.Message);                                                                            // Throw exception of Schema.Library.
            }
        }

        /// <summary>Returns the value of the element in the current row as an string object.</summary>
        /// <param name="index">0-based index for JAGGED array- current row/column.</param>
        /// <returns>String value on the element.</returns>
        public string GetString(int index)
        {
            try
            {
                return reader.GetString(index);
            }
            catch (SQLiteException ex)
            {
                throw new DbCommandExecutionException(ex.Message);                                                                            // Throw exception of Schema.Library.
            }
        }

        /// <summary>Return the managed thread number.</summary>
        /// <returns>The number.</returns>
        private int GetThreadNumber()
        {
            return Thread.CurrentThread.GetHashCode();
        }
    }
}
