/*
 * Creates a database at the one given path, adds three modules and two dependency rows in one
 * committed transaction, reopens the file to print every module and the revision, then compacts
 * it. A DbCommandExecutionException at any step prints a one-line error and returns 1.
 */
namespace ModuleList
{
    using System;
    using Agilent.B1500.Library.Schema;

    /// <summary>
    /// Creates a module database, lists its modules and compacts the file.
    /// </summary>
    public static class Program
    {
        /// <summary>Run the example.</summary>
        /// <param name="args">Path of a new database file.</param>
        /// <returns>0 on success, otherwise 1.</returns>
        public static int Main(string[] args)
        {
            // Exactly one argument is accepted; none or several print usage and return 1.
            if (args.Length != 1)
            {
                Console.WriteLine("usage: dotnet run --project examples/ModuleList -- <path of a new database file>");
                return 1;
            }

            try
            {
                // This executor is disposed before Open below, so the reopened file already holds
                // the committed rows.
                using (DbCommandExecutor exec = DbCommandExecutor.CreateNew(args[0]))
                {
                    exec.ExecuteNonQuery(TableSchema.ModuleTables);
                    IDbTransaction transaction = exec.BeginTransaction();
                    // g-3 names only four columns, so its path stays NULL; both dependency rows
                    // point at g-3.
                    exec.ExecuteNonQuery(@"INSERT INTO modules VALUES('g-1', 'TestDefinition', 1, 'tests/idvd.xml', 'a1');
                                           INSERT INTO modules VALUES('g-2', 'TestDefinition', 3, 'tests/vth.xml', 'b2');
                                           INSERT INTO modules(guid, class, properties, md5sum) VALUES('g-3', 'Library', 0, 'c3');
                                           INSERT INTO dependencies VALUES('g-1', 'g-3');
                                           INSERT INTO dependencies VALUES('g-2', 'g-3');");
                    transaction.Commit();
                }

                using (DbCommandExecutor exec = DbCommandExecutor.Open(args[0]))
                {
                    using (DbDataReader reader = exec.ExecuteQuery("SELECT guid, class, properties, path FROM modules ORDER BY guid;"))
                    {
                        while (reader.Read())
                        {
                            // A NULL path prints as "(none)", giving "g-3 Library 0 (none)" for
                            // the last row.
                            string path = reader.IsDBNull(3) ? "(none)" : reader.GetString(3);
                            Console.WriteLine("{0} {1} {2} {3}", reader.GetString(0), reader.GetString(1), reader.GetInt32(2), path);
                        }
                    }

                    Console.WriteLine("revision {0}", exec.ExecuteScalar("SELECT value FROM metainfo WHERE key = 'revision';"));
                }

                DbCommandExecutor.Compact(args[0]);
                return 0;
            }
            catch (DbCommandExecutionException ex)
            {
                // Newlines in the message become spaces, so the error stays on one console line.
                Console.WriteLine("error: {0}", ex.Message.Replace(Environment.NewLine, " "));
                return 1;
            }
        }
    }
}
