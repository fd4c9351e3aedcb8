namespace Agilent.B1500.Library.Schema
{
    using System;

    /// <summary>
    /// This is an exception class which indicates a DB command execution has been faild.
    /// </summary>
    public class DbCommandExecutionException : System.SystemException
    {
        /// <summary>Yet another constructor.</summary>
        /// <param name="msg">String to store.</param>
        public DbCommandExecutionException(string msg) : base(msg) { }
    }

}
